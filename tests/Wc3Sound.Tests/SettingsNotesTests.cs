/*
 * Checks that the chosen install folder and per-entry notes persist through their files. The
 * folder is found again, a note appears on the next load, and notes that contain '=' or are set to
 * empty round-trip.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Wc3Sound.Tests
{
    public class SettingsNotesTests
    {
        [Fact]
        public void ChosenFolderIsFoundAgainFromTheSettingsFile()
        {
            War3Fixture.Select();   // 和「指定魔兽目录…」一样：Settings.War3Path = 选中的目录
            Assert.Contains("War3Path=" + War3Fixture.Dir, File.ReadAllLines(Settings.FilePath));
            Assert.Equal(War3Fixture.Dir, GameData.DetectInstallPath());
        }

        [Fact]
        public void NoteComesBackOnTheNextLoad()
        {
            // The note is set between two loads and must appear in the second load as both Alias
            // and Display.
            War3Fixture.Load().Dispose();
            Notes.Set("WaterfallLoop", "我的瀑布");
            GameData d = War3Fixture.Load();
            SoundEntry e = d.Entries.Single(x => x.EnglishName == "WaterfallLoop");
            Assert.Equal("我的瀑布", e.Alias);
            Assert.Equal("我的瀑布", e.Display);
            Notes.Set("WaterfallLoop", "");
            d.Dispose();
        }

        [Fact]
        public void EmptyNoteClearsAndEqualsSignStays()
        {
            Notes.Load();
            Notes.Set("FootmanYes", "a=b=c");
            Notes.Load();
            Assert.Equal("a=b=c", Notes.Get("FootmanYes"));
            int count = Notes.Count;
            Notes.Set("FootmanYes", "");
            Notes.Load();
            Assert.Null(Notes.Get("FootmanYes"));
            // The count drops by one, so an emptied note is removed rather than stored as empty.
            Assert.Equal(count - 1, Notes.Count);
        }
    }
}

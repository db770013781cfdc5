/*
 * Checks loading of the fixture install and the layers beneath it. It covers entry names per sound
 * table, archive priority when reading files, SLK parsing, encrypted MPQ files read back whole by
 * both MpqArchive and StormLib, and null results for missing archives or files.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Wc3Sound.Tests
{
    public class GameDataTests
    {
        [Fact]
        public void LoadListsEveryTableWithChineseNames()
        {
            GameData d = War3Fixture.Load();
            // ToDictionary throws on a repeated English name, so this also requires the names to
            // be unique.
            var names = d.Entries.ToDictionary(e => e.EnglishName, e => e.Category + "|" + e.Group + "|" + e.ChineseName);
            Assert.Equal("单位语音|人族|破法者 · 选择（语音）", names["SpellBreakerWhat"]);   // 单位字符串，补丁包优先
            Assert.Equal("战斗音效|金属|金属重砍击（肉体）", names["MetalHeavyChopFlesh"]);
            Assert.Equal("技能音效|循环|暴风雪 · 循环", names["BlizzardLoop"]);               // 技能字符串
            Assert.Equal("界面音效|人族|金矿枯竭（人族）", names["GoldMineLowHuman"]);        // PKWARE 表，经 StormLib
            Assert.Equal("环境音效|环境/装饰物|瀑布循环", names["WaterfallLoop"]);
            Assert.Equal("战役对话|人族战役 01|人族战役01 · 阿尔萨斯 · 03", names["H01Arthas03"]);
            Assert.Equal("背景音乐|地形环境音乐（MIDI）|灰谷（白天）", names["AshenvaleDay"]);
            Assert.Equal("背景音乐|战役/菜单音乐（MP3）|人族战役音乐 1", names["Human1"]);
            Assert.Equal(9, d.Entries.Count);
            // war3.mpq holds this same path with Wav800 content, yet Read returns PatchWav and
            // names war3patch.mpq, so the patch archive wins.
            Assert.Equal(War3Fixture.PatchWav, d.Read(War3Fixture.ChopFile));
            Assert.Equal("war3patch.mpq", d.SourceOf(War3Fixture.ChopFile));
            // The managed reader flags its extract of this table as incomplete, while the
            // interface-sound name above, which its comment says is read through StormLib, still
            // loaded.
            using (MpqArchive x = new MpqArchive(Path.Combine(War3Fixture.Dir, "War3x.mpq")))
            {
                x.Extract(@"UI\SoundInfo\UISounds.slk");
                Assert.True(x.LastIncomplete);
            }
            d.Dispose();
        }

        [Fact]
        public void SlkCarriesRowAndColumnAndKeepsValuesAsText()
        {
            // Row 1 gives the keys Name, Value and Note. A C record without Y stays on the current
            // row, and the F record between them does not move it, since Note still lands in row
            // 1.
            string text = "ID;PWXL;N;E\r\nB;Y3;X3;D0\r\nC;Y1;X1;K\"Name\"\r\nC;X2;K\"Value\"\r\nF;Y9;X9\r\nC;X3;K\"Note\"\r\n"
                + "C;Y2;X1;K\"a;;b\"\r\nC;X2;K42\r\nC;Y3;X1;K\"c\"\r\nC;X3;K\"n\"\r\nE\r\n";
            var rows = Slk.Parse(Encoding.UTF8.GetBytes(text)).Rows;
            // The header row becomes the keys, leaving two data rows: a;;b unescapes to a;b, 42
            // stays the text 42, and the last row has no Value key because that cell is empty.
            Assert.Equal(2, rows.Count);
            Assert.Equal(new[] { "Name=a;b", "Value=42" }, rows[0].Select(kv => kv.Key + "=" + kv.Value).OrderBy(s => s));
            Assert.Equal(new[] { "Name=c", "Note=n" }, rows[1].Select(kv => kv.Key + "=" + kv.Value).OrderBy(s => s));
        }

        [Fact]
        public void EncryptedFilesReadBackWhole()
        {
            string war3 = Path.Combine(War3Fixture.Dir, "war3.mpq");
            using (MpqArchive a = new MpqArchive(war3))
            using (StormLib storm = new StormLib())
            {
                Assert.Equal(War3Fixture.Wav800, a.Extract(War3Fixture.ChopFile));       // 存储 + 加密
                Assert.Equal(War3Fixture.Wav800, a.Extract(War3Fixture.BlizzardFile));   // zlib + 加密
                Assert.Equal(War3Fixture.Wav800, storm.Extract(war3, War3Fixture.BlizzardFile));
            }
            // 比一个扇区长的存储 + 加密文件：每个扇区各用自己的密钥
            byte[] big = Enumerable.Range(0, 9000).Select(i => (byte)(i * 7)).ToArray();
            string path = Path.Combine(War3Fixture.Dir, "..", "sectors.mpq");
            // 9000 bytes span three 4096-byte sectors, the last one 808 bytes long.
            MpqWriter.Write(path, new MpqFile("big.wav", big, Pack.Stored, true));
            using (MpqArchive a = new MpqArchive(path))
            using (StormLib storm = new StormLib())
            {
                Assert.Equal(big, storm.Extract(path, "big.wav"));
                Assert.Equal(big, a.Extract("big.wav"));
            }
        }

        [Fact]
        public void MissingArchiveOrFileGivesNull()
        {
            using (StormLib storm = new StormLib())
            {
                // Requires the native StormLib to be loadable.
                Assert.True(storm.Available);
                Assert.Null(storm.Extract(Path.Combine(War3Fixture.Dir, "nothere.mpq"), War3Fixture.ChopFile));
                Assert.Null(storm.Extract(Path.Combine(War3Fixture.Dir, "war3.mpq"), @"Sound\NoSuch.wav"));
            }
            GameData d = War3Fixture.Load();
            Assert.Null(d.Read(@"Sound\NoSuch.wav"));
            d.Dispose();
        }
    }
}

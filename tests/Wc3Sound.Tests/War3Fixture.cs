/*
 * Builds a throwaway Warcraft III install of four MPQ archives in a fresh temp folder, once, when
 * the class is first used, and gives tests helpers to point the app at it and load it. The static
 * constructor sets XDG_CONFIG_HOME before writing anything. Slk, Row and Wav produce the table and
 * audio bytes handed to MpqWriter. Load chains Select, GameData.DetectInstallPath and
 * GameData.Load.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Wc3Sound.Tests
{
    /// 测试用的魔兽目录：四个包，含各类声音表、单位 / 技能字符串、(listfile) 和音频；
    /// 设置和备注写到临时目录（XDG_CONFIG_HOME），不碰真正的用户目录
    internal static class War3Fixture
    {
        public static readonly string Dir;
        /// <summary>
        /// Field initializers run before the static constructor body, so both arrays exist when the
        /// archives are written; PatchWav carries 1000 data bytes against 800 so its reads can be
        /// told apart.
        /// </summary>
        public static readonly byte[] PatchWav = Wav(1000), Wav800 = Wav(800);
        public const string UnitAckTable = @"UI\SoundInfo\UnitAckSounds.slk";
        public const string ChopFile = @"Sound\Units\Combat\MetalHeavyChopFlesh1.wav";
        public const string BlizzardFile = @"Abilities\Spells\Human\Blizzard\BlizzardLoop1.wav";
        /// <summary>
        /// Column order matches the eight values Row returns.
        /// </summary>
        public static readonly string[] Header = { "SoundName", "FileNames", "DirectoryBase", "Volume", "Priority", "Channel", "MinDistance", "MaxDistance" };

        static War3Fixture()
        {
            // A new GUID per run keeps separate test runs from sharing or clobbering one folder.
            string root = Path.Combine(Path.GetTempPath(), "wc3sound-tests-" + Guid.NewGuid().ToString("N"));
            // Set before any archive or setting is written, so config files land under the same
            // temp root as the game folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            Dir = Path.Combine(root, "war3");
            Directory.CreateDirectory(Dir);

            MpqWriter.Write(Path.Combine(Dir, "war3.mpq"),
                new MpqFile(@"Units\HumanUnitStrings.txt", Utf8("[hspt]\r\nName=旧破法者\r\n")),
                new MpqFile(@"Units\HumanAbilityStrings.txt", Utf8("[AHbz]\r\nName=暴风雪\r\n"), Pack.Stored, true),
                new MpqFile(@"Units\UnitData.slk", Slk(new[] { "unitID", "race", "comment(s)" }, new[] { "hspt", "human", "SpellBreaker" })),
                new MpqFile(@"Units\unitUI.slk", Slk(new[] { "unitUIID", "unitSound", "file" },
                    new[] { "hspt", "SpellBreaker", @"units\human\BloodElfSpellThief\BloodElfSpellThief.mdl" })),
                new MpqFile(@"Units\AbilityData.slk", Slk(new[] { "code", "comments" }, new[] { "AHbz", "Human-Blizzard" })),
                new MpqFile(UnitAckTable, Slk(Header,
                    Row("SpellBreakerWhat", "SpellBreakerWhat1.wav,SpellBreakerWhat2.wav", @"Units\Human\BloodElfSpellThief\"),
                    Row("FootmanYes", "FootmanYes1.wav", @"Units\Human\Footman\"))),
                new MpqFile(@"UI\SoundInfo\UnitCombatSounds.slk", Slk(Header, Row("MetalHeavyChopFlesh", "MetalHeavyChopFlesh1.wav", @"Sound\Units\Combat\")), Pack.Stored),
                new MpqFile(@"UI\SoundInfo\AbilitySounds.slk", Slk(Header, Row("BlizzardLoop", "BlizzardLoop1.wav", @"Abilities\Spells\Human\Blizzard\")), Pack.Zlib, true),
                new MpqFile(@"UI\SoundInfo\AmbienceSounds.slk", Slk(Header, Row("WaterfallLoop", "Waterfall.wav", @"Sound\Ambient\"))),
                new MpqFile(@"UI\SoundInfo\DialogSounds.slk", Slk(Header, Row("H01Arthas03", "H01Arthas03.mp3", @"Sound\Dialogue\HumanCampaign\Human01\"))),
                new MpqFile(@"UI\SoundInfo\MIDISounds.slk", Slk(new[] { "SoundLabel", "MIDIFileName", "DirectoryBase", "Volume" },
                    new[] { "AshenvaleDay", "Ashenvale.mid", @"Sound\Music\", "100" })),
                new MpqFile(@"Units\Human\BloodElfSpellThief\SpellBreakerWhat1.wav", Wav800, Pack.Stored),
                new MpqFile(@"Units\Human\BloodElfSpellThief\SpellBreakerWhat2.wav", Wav(900)),
                new MpqFile(ChopFile, Wav800, Pack.Stored, true),
                new MpqFile(BlizzardFile, Wav800, Pack.Zlib, true),
                new MpqFile(@"Sound\Ambient\Waterfall.wav", Wav800),
                new MpqFile(@"Sound\Dialogue\HumanCampaign\Human01\H01Arthas03.mp3", Encoding.ASCII.GetBytes("ID3").Concat(new byte[300]).ToArray()),
                new MpqFile(@"Sound\Music\Ashenvale.mid", Encoding.ASCII.GetBytes("MThd").Concat(new byte[] { 0, 0, 0, 6, 0, 0, 0, 1, 0, 0x60 }).ToArray(), Pack.Stored));
            // The patch archive repeats two paths from war3.mpq with different content: a renamed
            // unit and the 1000-byte chop sound.
            MpqWriter.Write(Path.Combine(Dir, "war3patch.mpq"),
                new MpqFile(@"Units\HumanUnitStrings.txt", Utf8("[hspt]\r\nName=破法者\r\n")),
                new MpqFile(ChopFile, PatchWav, Pack.Stored));
            // 界面音效表用 PKWARE 压缩：MpqArchive 解不了，只能经 StormLib 读出
            MpqWriter.Write(Path.Combine(Dir, "War3x.mpq"),
                new MpqFile(@"UI\SoundInfo\UISounds.slk", Slk(Header, Row("GoldMineLowHuman", "GoldMineLow.wav", @"Sound\Interface\"))
                    .Concat(Enumerable.Repeat((byte)'\n', 300)).ToArray(), Pack.Pkware),
                new MpqFile(@"Sound\Interface\GoldMineLow.wav", Wav800));
            // Holds a file that no table lists.
            MpqWriter.Write(Path.Combine(Dir, "War3xLocal.mpq"),
                new MpqFile(@"Sound\Music\mp3Music\Human1.mp3", Encoding.ASCII.GetBytes("ID3").Concat(new byte[500]).ToArray(), Pack.Stored));
        }

        /// 让 DetectInstallPath 找到这个目录
        public static void Select()
        {
            Settings.Load();
            // Assigned after Settings.Load so the fixture folder is the value in effect.
            Settings.War3Path = Dir;
        }

        public static GameData Load()
        {
            Select();
            GameData d = new GameData();
            d.Load(GameData.DetectInstallPath());
            return d;
        }

        public static string[] Row(string name, string files, string dir)
        {
            // Volume 127, priority 5, channel 0, min distance 600 and max distance 10000, in
            // Header order.
            return new[] { name, files, dir, "127", "5", "0", "600", "10000" };
        }

        /// 每格一条 C 记录的 SYLK 表
        public static byte[] Slk(params string[][] rows)
        {
            // The opening ID record starts the SYLK text.
            StringBuilder sb = new StringBuilder("ID;PWXL;N;E\r\n");
            // X and Y are 1-based, so rows[0][1] becomes C;X2;Y1;K"FileNames" and row 0 is the
            // header line.
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                    sb.AppendFormat("C;X{0};Y{1};K\"{2}\"\r\n", x + 1, y + 1, rows[y][x]);
            // The closing E record ends the table.
            return Utf8(sb.Append("E\r\n").ToString());
        }

        private static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s); }

        /// 8 位单声道 8 kHz 的 PCM WAV
        private static byte[] Wav(int n)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // The RIFF size is total length minus 8, the 44-byte header plus n data bytes.
            // Wav(800) is 844 bytes with size 836.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // fmt chunk of 16 bytes: PCM format 1, one channel, 8000 Hz, byte rate 8000, block
            // align 1, 8 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n);
            // Sample i is i*7 truncated to a byte, so i=40 gives 280 mod 256 = 24.
            for (int i = 0; i < n; i++) w.Write((byte)(i * 7));
            return ms.ToArray();
        }
    }
}

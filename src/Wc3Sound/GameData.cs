/*
 * Finds a game install, opens its MPQ archives in a fixed priority order, builds name lookups from
 * the unit and ability tables, and turns the sound tables into a flat list of SoundEntry records.
 * Load must run first: it fills _mpq and _storm, which Read depends on. It then runs
 * BuildDictionary to fill Ctx and the private race and ability maps, hands the directory map to
 * Naming, builds the entries from Ctx, and finally attaches notes by EnglishName. Every file
 * lookup goes through Read, which walks Order and falls back to StormLib when the managed
 * extractor returns nothing or an incomplete result. GetAudio joins an entry's DirBase and file
 * name into an archive path for Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Wc3Sound
{
    // --------------------------------------------------------------
    // 每一条声音
    // --------------------------------------------------------------
    internal sealed class SoundEntry
    {
        public string Category;        // 单位语音 / 战斗音效 / 技能音效 / 界面音效 / 环境音效 / 动画音效 / 背景音乐 / 战役对话
        public string Group;           // 风格 / 备注 / 类别
        public string EnglishName;     // 表格里的原名 = 搜索和「我的备注」认的 key
        public string ChineseName;     // 自动猜的中文名
        /// <summary>
        /// Archive folder that the names in Files are relative to; GetAudio joins the two with one
        /// backslash.
        /// </summary>
        public string DirBase;
        /// <summary>
        /// In the shown builders this is never empty: table rows without files are skipped, and
        /// music entries carry exactly one name.
        /// </summary>
        public string[] Files;
        public string Detail;          // 音量、优先级……备查
        /// <summary>
        /// Set only by the MIDI and MP3 music builders.
        /// </summary>
        public bool IsMusic;
        public string Alias;   // —— 你的备注；空=还没写

        /// <summary>
        /// An empty note counts as none, so the guessed Chinese name is shown instead.
        /// </summary>
        public string Display { get { return string.IsNullOrEmpty(Alias) ? ChineseName : Alias; } }
    }

    // --------------------------------------------------------------
    // 游戏数据根：在若干 MPQ 里按 Order 的顺序查文件
    // --------------------------------------------------------------
    internal sealed class GameData
    {
        /// <summary>
        /// Opened archives keyed by base name, e.g. "war3patch"; archives missing on disk or
        /// failing to open have no key.
        /// </summary>
        private readonly Dictionary<string, MpqArchive> _mpq = new Dictionary<string, MpqArchive>(StringComparer.OrdinalIgnoreCase);
        public readonly List<SoundEntry> Entries = new List<SoundEntry>();
        public string LoadReport = "";
        public string InstallPath { get; private set; }
        public NameContext Ctx = new NameContext();
        /// <summary>
        /// Filled from UnitData.slk and read while indexing unitUI.slk, so UnitData must be parsed
        /// first.
        /// </summary>
        private readonly Dictionary<string, string> _raceByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ability code to English name; the first string file that names a code wins.
        /// </summary>
        private readonly Dictionary<string, string> _abilityByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private StormLib _storm;
        public bool StormAvailable { get { return _storm != null && _storm.Available; } }

        // 查找顺序：排在前面的包优先，补丁包最先
        private static readonly string[] Order = { "war3patch", "War3xLocal", "War3x", "war3" };

        // ----- 自动找游戏安装目录 -----
        public static string DetectInstallPath()
        {
            // Loads saved settings so that a configured path is the first candidate tried.
            Settings.Load();
            // Candidates are tested in insertion order: saved path, registry values, the program's
            // folder and its neighbours, then common folder names on each fixed drive.
            List<string> cand = new List<string>();

            string config = Settings.War3Path;
            if (!string.IsNullOrEmpty(config)) cand.Add(config);

            string[] regRoots = {
                @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Blizzard Entertainment\Warcraft III",
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Blizzard Entertainment\Warcraft III",
                @"HKEY_CURRENT_USER\SOFTWARE\Blizzard Entertainment\Warcraft III" };
            foreach (string root in regRoots)
                try
                {
                    foreach (string name in new[] { "InstallPath", "War3CD", "Program" })
                    {
                        // GetValue returns null for a missing key or value, and a non-string value
                        // becomes null through "as"; both are skipped.
                        string v = Microsoft.Win32.Registry.GetValue(root, name, null) as string;
                        if (!string.IsNullOrEmpty(v)) cand.Add(v);
                    }
                }
                catch { }

            // 程序自己放在魔兽目录下/旁边，也试一次
            try
            {
                string here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                // Adds the program folder, its parent folder and each of its subfolders.
                cand.Add(here); cand.Add(Path.GetDirectoryName(here));
                foreach (string sub in SafeDirs(here)) cand.Add(sub);
            }
            catch { }

            // 每个固定磁盘下的常见目录名
            foreach (string root in SafeDrives())
            {
                foreach (string h in new[] { "Warcraft III Frozen Throne", "Warcraft III", "War3", "war3", "魔兽争霸3", "魔兽争霸", "魔兽", "Games\\Warcraft III", "Games\\War3" })
                    cand.Add(Path.Combine(root, h));
            }

            // The first candidate containing war3.mpq wins, with its trailing backslash removed.
            foreach (string raw in cand)
            {
                if (IsWar3(raw)) return raw.TrimEnd('\\');
            }

            // 驱动器根下的一级子目录里搜 war3.mpq（不进目录过多的地方）
            foreach (string root in SafeDrives())
            {
                // Slow last resort that checks every first-level and second-level folder on each
                // fixed drive.
                foreach (string dir in SafeDirs(root))
                {
                    if (IsWar3(dir)) return dir;
                    // A folder with more than 400 subfolders is still tested itself on the line
                    // above; only its children are skipped.
                    if (SafeDirs(dir).Count > 400) continue;   // 目录太大跳过，省时间
                    foreach (string sub in SafeDirs(dir))
                        if (IsWar3(sub)) return sub;
                }
            }
            // Null tells the caller that no install was found.
            return null;
        }

        /// <summary>
        /// A folder counts as an install only if it directly contains war3.mpq; bad path characters
        /// or access errors count as no.
        /// </summary>
        private static bool IsWar3(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            try { return File.Exists(Path.Combine(dir, "war3.mpq")); }
            catch { return false; }
        }

        private static List<string> SafeDrives()
        {
            List<string> a = new List<string>();
            try
            {
                foreach (DriveInfo di in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Only fixed drives that are ready are kept, so removable, network and
                        // empty optical drives are never scanned; roots are stored without their
                        // trailing backslash.
                        if (di.DriveType == DriveType.Fixed && di.IsReady) a.Add(di.RootDirectory.FullName.TrimEnd('\\'));
                    }
                    catch { }
                }
            }
            catch { }
            return a;
        }

        private static List<string> SafeDirs(string root)
        {
            List<string> a = new List<string>();
            try
            {
                foreach (string d in Directory.GetDirectories(root))
                {
                    string nm = Path.GetFileName(d);
                    // Skips names starting with "$" or ".", along with system, package-cache and
                    // localized user folders; a folder that cannot be listed yields an empty list.
                    if (nm.StartsWith("$") || nm.StartsWith(".") || nm.Equals("Windows", StringComparison.OrdinalIgnoreCase)
                        || nm.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)
                        || nm.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)
                        || nm.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase)
                        || nm.Equals("node_modules", StringComparison.OrdinalIgnoreCase)
                        || nm.Equals("用户", StringComparison.OrdinalIgnoreCase))
                        continue;
                    a.Add(d);
                }
            }
            catch { }
            return a;
        }

        // ----- 打开并建立名字词典 -----
        public void Load(string installPath)
        {
            // Kept so the StormLib fallbacks can rebuild each archive's full path.
            InstallPath = installPath;
            foreach (string n in Order)
            {
                string p = Path.Combine(installPath, n + ".mpq");
                if (File.Exists(p))
                {
                    // A failed open is noted in LoadReport, and that archive is left out of the
                    // managed search.
                    try { _mpq[n] = new MpqArchive(p); }
                    catch (Exception ex) { LoadReport += "打开失败 " + n + "：" + ex.Message + "\r\n"; }
                }
            }
            LoadReport += "已载入：" + string.Join("、", _mpq.Keys.ToArray()) + "\r\n";

            // 底层解压兜底（StormLib）
            _storm = new StormLib();
            LoadReport += _storm.Available
                ? "音频解压兜底：stormlib.dll 已就绪（Huffman/ADPCM 压缩的音频靠它解）\r\n"
                : "注意：没找到 stormlib.dll，音频里用 Huffman/ADPCM 压缩的那部分可能放不出声\r\n";

            // The sound entries are built after the dictionary because they are named from Ctx.
            BuildDictionary();
            Naming.SetDialogNames(Ctx.UnitByDir);      // 兵种名映射必须在这之后
            BuildSoundEntries();

            Notes.Load();
            // Each entry's note is looked up by its English name, the key that notes are stored
            // under.
            foreach (SoundEntry e in Entries) e.Alias = Notes.Get(e.EnglishName);

            LoadReport += string.Format("共 {0} 条声音条目（你的备注 {1} 条）\r\n", Entries.Count, Notes.Count);
        }

        // 按 Order 的顺序取一个文件
        public byte[] Read(string internalPath)
        {
            // For each archive in turn: a complete managed extraction is returned first; failing
            // that, StormLib tries the same archive; failing that, a partial managed result is
            // accepted. Only an archive with no data at all moves the search on. For example, if
            // war3patch gives incomplete bytes and StormLib fails, those partial bytes are
            // returned and war3.mpq is never tried.
            foreach (string n in Order)
            {
                MpqArchive a;
                if (!_mpq.TryGetValue(n, out a)) continue;
                byte[] d = null;
                // An extraction exception is treated as "not in this archive".
                try { d = a.Extract(internalPath); } catch { }
                if (d != null && d.Length > 0 && !a.LastIncomplete) return d;
                // 不全 / 取不到 → 试 StormLib 兜底
                if (_storm != null && _storm.Available)
                {
                    byte[] d2 = _storm.Extract(Path.Combine(InstallPath, n + ".mpq"), internalPath);
                    if (d2 != null && d2.Length > 0) return d2;
                }
                if (d != null && d.Length > 0) return d;   // 实在没兜底就返回部分
            }
            // 上面都没取到：单靠 StormLib 再按顺序扫一遍
            if (_storm != null && _storm.Available)
            {
                foreach (string n in Order)
                {
                    byte[] d = _storm.Extract(Path.Combine(InstallPath, n + ".mpq"), internalPath);
                    if (d != null && d.Length > 0) return d;
                }
            }
            // Null means no archive yielded any bytes for the path.
            return null;
        }

        /// <summary>
        /// Names the first opened archive in Order that has the path, or returns an empty string;
        /// archives only StormLib can read are never reported.
        /// </summary>
        public string SourceOf(string internalPath)
        {
            foreach (string n in Order)
            {
                MpqArchive a;
                if (!_mpq.TryGetValue(n, out a)) continue;
                try { if (a.Has(internalPath)) return n + ".mpq"; } catch { }
            }
            return "";
        }

        // 诊断用：按 Order 列出每个含这个文件的包里的块表信息
        public string BlockInfo(string internalPath)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string n in Order)
            {
                MpqArchive a;
                if (!_mpq.TryGetValue(n, out a)) continue;
                // Null means this archive lacks the file; each hit is prefixed with its archive
                // name.
                string info = a.BlockInfo(internalPath);
                if (info != null) sb.Append(n + ".mpq  " + info);
            }
            return sb.Length > 0 ? sb.ToString() : "各包里都没有 " + internalPath + "\r\n";
        }

        // ----- 解析名字词典 -----
        private void BuildDictionary()
        {
            // Unit display names from the string files, keyed by section (unit code); the first
            // file to define a code wins, so list order sets priority.
            string[] unitFiles = { @"Units\HumanUnitStrings.txt", @"Units\OrcUnitStrings.txt", @"Units\UndeadUnitStrings.txt",
                @"Units\NightElfUnitStrings.txt", @"Units\NeutralUnitStrings.txt", @"Units\CampaignUnitStrings.txt" };
            foreach (string f in unitFiles)
            {
                byte[] data = Read(f);
                if (data == null) continue;
                foreach (KeyValuePair<string, Dictionary<string, string>> sec in ParseIni(data))
                {
                    string nm;
                    if (sec.Value.TryGetValue("Name", out nm) && !string.IsNullOrWhiteSpace(nm) && !Ctx.UnitByCode.ContainsKey(sec.Key))
                        Ctx.UnitByCode[sec.Key] = nm.Trim();
                }
            }

            // Records each unit's race and maps its "comment(s)" text to the unit name, but only
            // for codes that already have a name.
            byte[] ud = Read(@"Units\UnitData.slk");
            if (ud != null)
            {
                foreach (Dictionary<string, string> row in Slk.Parse(ud).Rows)
                {
                    string code = Get(row, "unitID"); if (code.Length == 0) continue;
                    string race = Get(row, "race");
                    if (race.Length > 0) _raceByCode[code] = race;
                    string sounds = Get(row, "comment(s)");
                    string nname;
                    if (sounds.Length > 0 && !Ctx.UnitBySoundSet.ContainsKey(sounds) && Ctx.UnitByCode.TryGetValue(code, out nname))
                        Ctx.UnitBySoundSet[sounds] = nname;
                }
            }

            // Links each unit's sound set and model name to the unit name; the ContainsKey checks
            // let earlier mappings from UnitData win.
            byte[] uu = Read(@"Units\unitUI.slk");
            if (uu != null)
            {
                foreach (Dictionary<string, string> row in Slk.Parse(uu).Rows)
                {
                    string code = Get(row, "unitUIID"); if (code.Length == 0) continue;
                    string nname;
                    Ctx.UnitByCode.TryGetValue(code, out nname);
                    string race;
                    _raceByCode.TryGetValue(code, out race);
                    string sound = Get(row, "unitSound");
                    if (sound.Length > 0 && nname != null && !Ctx.UnitBySoundSet.ContainsKey(sound))
                    {
                        Ctx.UnitBySoundSet[sound] = nname;
                        if (race != null) Ctx.RaceBySoundSet[sound] = race;
                    }
                    string file = Get(row, "file");
                    if (file.Length > 0 && nname != null)
                    {
                        // Example: model "units/human/Footman/Footman.mdx" gives the key
                        // "Footman".
                        string dir = DirOfModel(file);
                        if (dir.Length > 0 && !Ctx.UnitByDir.ContainsKey(dir))
                        {
                            Ctx.UnitByDir[dir] = nname;
                            if (race != null) Ctx.RaceByDir[dir] = race;
                        }
                    }
                }
            }

            // 技能名（英文）
            string[] abFiles = { @"Units\HumanAbilityStrings.txt", @"Units\OrcAbilityStrings.txt", @"Units\UndeadAbilityStrings.txt",
                @"Units\NightElfAbilityStrings.txt", @"Units\NeutralAbilityStrings.txt", @"Units\CampaignAbilityStrings.txt",
                @"Units\CommonAbilityStrings.txt", @"Units\ItemAbilityStrings.txt" };
            foreach (string f in abFiles)
            {
                byte[] data = Read(f);
                if (data == null) continue;
                foreach (KeyValuePair<string, Dictionary<string, string>> sec in ParseIni(data))
                {
                    string nm;
                    if (sec.Value.TryGetValue("Name", out nm) && !string.IsNullOrWhiteSpace(nm) && !_abilityByCode.ContainsKey(sec.Key))
                        _abilityByCode[sec.Key] = nm.Trim();
                }
            }
            // Keys each named ability by a normalized tail of its comments column, skipping keys
            // shorter than 3 characters and keeping the first ability per key.
            byte[] ad = Read(@"Units\AbilityData.slk");
            if (ad != null)
            {
                foreach (Dictionary<string, string> row in Slk.Parse(ad).Rows)
                {
                    string code = Get(row, "code"); if (code.Length == 0) continue;
                    string nm;
                    if (!_abilityByCode.TryGetValue(code, out nm)) continue;
                    string comment = Get(row, "comments"); if (comment.Length == 0) continue;
                    // 取注释里最后一个 "-" 后面那段作为 key
                    string tail = comment;
                    int di = comment.LastIndexOf('-');
                    // Example: the comment "Orc - War Stomp" gives the tail " War Stomp", which
                    // normalizes to "warstomp".
                    if (di >= 0) tail = comment.Substring(di + 1);
                    string key = Normalize(tail);
                    if (key.Length >= 3 && !Ctx.AbilityByEnglish.ContainsKey(key)) Ctx.AbilityByEnglish[key] = nm;
                }
            }
        }

        /// <summary>
        /// Returns the last path segment without its extension; a model name with no separator is
        /// returned whole, extension included.
        /// </summary>
        private static string DirOfModel(string model)
        {
            string m = model.Replace('/', '\\').TrimEnd('\\');
            int i = m.LastIndexOf('\\');
            if (i < 0) return m;
            string leaf = m.Substring(i + 1);
            int dot = leaf.LastIndexOf('.');
            if (dot > 0) leaf = leaf.Substring(0, dot);
            return leaf;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased, so "War Stomp!" becomes "warstomp".
        /// </summary>
        private static string Normalize(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Tries an exact key first, then a case-insensitive match on trimmed column names; values
        /// come back trimmed, and a missing column gives "" so callers can test Length.
        /// </summary>
        private static string Get(Dictionary<string, string> row, string key)
        {
            string v;
            if (row.TryGetValue(key, out v)) return (v ?? "").Trim();
            foreach (KeyValuePair<string, string> kv in row)
                if (string.Equals(kv.Key.Trim(), key, StringComparison.OrdinalIgnoreCase)) return (kv.Value ?? "").Trim();
            return "";
        }

        private static Dictionary<string, Dictionary<string, string>> ParseIni(byte[] data)
        {
            Dictionary<string, Dictionary<string, string>> d = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // 先按 UTF-8 解，出现乱码（含 U+FFFD）再退回 GBK
            string text = Encoding.UTF8.GetString(data);
            // U+FFFD appears where bytes are not valid UTF-8; the data is then re-decoded with
            // code page 936, and the UTF-8 text is kept if that encoding is unavailable.
            if (text.IndexOf('\uFFFD') >= 0)
            {
                try { text = Encoding.GetEncoding(936).GetString(data); } catch { }
            }
            Dictionary<string, string> cur = null;
            foreach (string raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string ln = raw.TrimEnd();
                if (ln.Length == 0) continue;
                // A header needs a non-empty name before "]"; a malformed header leaves the
                // current section unchanged.
                if (ln[0] == '[')
                {
                    int e = ln.IndexOf(']');
                    if (e > 1)
                    {
                        string name = ln.Substring(1, e - 1).Trim();
                        // A repeated section name merges into the first section with that name.
                        if (!d.ContainsKey(name)) d[name] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        cur = d[name];
                    }
                }
                else if (cur != null)
                {
                    int eq = ln.IndexOf('=');
                    // Lines before any section, without "=", or starting with "=" are ignored; for
                    // a repeated key the first value wins.
                    if (eq > 0)
                    {
                        string k = ln.Substring(0, eq).Trim();
                        string v = ln.Substring(eq + 1).Trim();
                        // Strips one pair of surrounding quotes, so "\"abc\"" becomes "abc".
                        if (v.Length >= 2 && v.StartsWith("\"") && v.EndsWith("\"")) v = v.Substring(1, v.Length - 2);
                        if (!cur.ContainsKey(k)) cur[k] = v;
                    }
                }
            }
            return d;
        }

        private void BuildSoundEntries()
        {
            // The call order here sets the order of Entries: categories first, then MIDI music,
            // then MP3 music.
            AddSoundTable(@"UI\SoundInfo\UnitAckSounds.slk", "单位语音");
            AddSoundTable(@"UI\SoundInfo\UnitCombatSounds.slk", "战斗音效");
            AddSoundTable(@"UI\SoundInfo\AbilitySounds.slk", "技能音效");
            AddSoundTable(@"UI\SoundInfo\UISounds.slk", "界面音效");
            AddSoundTable(@"UI\SoundInfo\AmbienceSounds.slk", "环境音效");
            AddSoundTable(@"UI\SoundInfo\AnimSounds.slk", "动画音效");
            AddSoundTable(@"UI\SoundInfo\DialogSounds.slk", "战役对话");
            AddMusicTable(@"UI\SoundInfo\MIDISounds.slk");
            AddMp3Music();
        }

        private void AddSoundTable(string path, string category)
        {
            byte[] data = Read(path);
            if (data == null) { LoadReport += "缺少表：" + path + "\r\n"; return; }
            foreach (Dictionary<string, string> row in Slk.Parse(data).Rows)
            {
                string name = Get(row, "SoundName"); if (name.Length == 0) continue;
                // FileNames is comma-separated; blank items from ",," or a trailing comma are
                // dropped.
                string[] files = Get(row, "FileNames").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(delegate(string s) { return s.Trim(); }).Where(delegate(string s) { return s.Length > 0; }).ToArray();
                if (files.Length == 0) continue;
                SoundEntry e = new SoundEntry
                {
                    Category = category,
                    EnglishName = name,
                    DirBase = Get(row, "DirectoryBase"),
                    Files = files,
                    Detail = string.Format("音量 {0}｜优先级 {1}｜声道 {2}｜3D距离 {3}~{4}",
                        Get(row, "Volume"), Get(row, "Priority"), Get(row, "Channel"), Get(row, "MinDistance"), Get(row, "MaxDistance"))
                };
                Naming.Fill(e, Ctx);
                Entries.Add(e);
            }
        }

        private void AddMusicTable(string path)
        {
            byte[] data = Read(path);
            if (data == null) { LoadReport += "缺少表：" + path + "\r\n"; return; }
            foreach (Dictionary<string, string> row in Slk.Parse(data).Rows)
            {
                string label = Get(row, "SoundLabel");
                string file = Get(row, "MIDIFileName");
                if (label.Length == 0 || file.Length == 0) continue;
                // Music rows skip Naming.Fill; their Chinese name comes only from the label.
                Entries.Add(new SoundEntry
                {
                    Category = "背景音乐",
                    Group = "地形环境音乐（MIDI）",
                    EnglishName = label,
                    ChineseName = Naming.MusicLabel(label),
                    DirBase = Get(row, "DirectoryBase"),
                    Files = new[] { file },
                    Detail = "MIDI 音乐（地形环境）· 音量 " + Get(row, "Volume"),
                    IsMusic = true
                });
            }
        }

        private void AddMp3Music()
        {
            // Sorted and case-insensitive, so a track listed in several archives appears once and
            // entries come out in alphabetical order.
            SortedSet<string> names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in Order)
            {
                MpqArchive a;
                byte[] l = null;
                if (_mpq.TryGetValue(n, out a))
                {
                    try { l = a.Extract("(listfile)"); } catch { }
                }
                if (l == null || l.Length == 0)
                {
                    // Falls back to StormLib when the managed reader lacks the archive or its
                    // listfile.
                    if (_storm != null && _storm.Available) l = _storm.Extract(Path.Combine(InstallPath, n + ".mpq"), "(listfile)");
                }
                if (l == null || l.Length == 0) continue;
                string text = Encoding.GetEncoding(28591).GetString(l);
                foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = line.Trim();
                    if (t.Length == 0) continue;
                    // Keeps .mp3 and .wav paths under Sound\Music\mp3Music, subfolders included;
                    // the capture is the path relative to that folder, e.g.
                    // "Sound\Music\mp3Music\Menu.mp3" gives "Menu.mp3".
                    Match m = Regex.Match(t, @"^Sound\\Music\\mp3Music\\(.+?\.(?:mp3|wav))$", RegexOptions.IgnoreCase);
                    if (m.Success) names.Add(m.Groups[1].Value);
                }
            }

            foreach (string name in names)
            {
                // EnglishName drops the extension, while Files keeps the relative name so GetAudio
                // can rebuild the full archive path.
                string bare = Path.GetFileNameWithoutExtension(name);
                Entries.Add(new SoundEntry
                {
                    Category = "背景音乐",
                    Group = "战役/菜单音乐（MP3）",
                    EnglishName = bare,
                    ChineseName = Naming.Mp3MusicLabel(bare),
                    DirBase = @"Sound\Music\mp3Music",
                    Files = new[] { name },
                    Detail = "MP3 音乐（战役 / 主菜单）",
                    IsMusic = true
                });
            }
        }

        public byte[] GetAudio(SoundEntry e, string file)
        {
            // Trailing backslashes are trimmed so the join has exactly one; an empty DirBase means
            // the file name is used as the full archive path.
            string b = (e.DirBase ?? "").TrimEnd('\\');
            return Read((b.Length > 0 ? b + "\\" : "") + file);
        }

        /// <summary>
        /// Releases every opened archive and the StormLib wrapper; GameData does not implement
        /// IDisposable, so callers must call this themselves.
        /// </summary>
        public void Dispose()
        {
            foreach (MpqArchive a in _mpq.Values) a.Dispose();
            if (_storm != null) _storm.Dispose();
        }
    }
}

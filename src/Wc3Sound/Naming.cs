/*
 * Turns a sound entry's English name into a Chinese display name and a filter group, and also
 * builds Chinese labels for music tracks. Fill dispatches on the entry's category to one parser
 * per naming scheme. Each parser strips known prefixes or suffixes, looks the pieces up in the
 * NameContext tables and in the static tables here, and falls back to TranslateWords, which splits
 * camel case and translates word by word. The dialogue-name table is shared static state, so
 * SetDialogNames must run before Fill for unit and dialogue lookups to see it. Lookups return null
 * on a miss so they can be chained with ??.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Wc3Sound
{
    /// <summary>中文命名器：单位/技能/音效 → 直白中部分。</summary>
    static class Naming
    {
        /// <summary>
        /// 设置从过场对话英文录音文件生成的“比赛/战役”人物中文表。
        /// key 是 sounds\\dialogue\\... 的目录前缀，如 HCMAG74B / NIP01_vsAen05；
        /// value 只保存反推出的显示名，例如 山丘之王、Keeper Illidan。
        /// </summary>
        public static void SetDialogNames(Dictionary<string, string> unitByDir)
        {
            // The reference is replaced, not merged, so the caller's dictionary and its key
            // comparer are used from then on. A null argument is tolerated because Lookup treats a
            // null table as a miss.
            _dialogUnits = unitByDir;
        }

        /* ===================== 入口 ===================== */

        public static void Fill(SoundEntry e, NameContext ctx)
        {
            // Category strings must equal these literals exactly. Any other category gets only a
            // word-by-word translation of the English name, and its group is filled by the
            // fallback below.
            switch (e.Category)
            {
                case "单位语音":
                    FillAck(e, ctx);
                    break;
                case "战斗音效":
                    FillCombat(e);
                    break;
                case "技能音效":
                    FillAbility(e, ctx, isAbilityTable: true);
                    break;
                case "界面音效":
                    FillUi(e);
                    break;
                case "环境音效":
                    FillAmbience(e, ctx);
                    break;
                case "动画音效":
                    // Animation sounds share the ability parser with the flag off, so they get an
                    // empty group that the fallback below turns into 其他.
                    FillAbility(e, ctx, isAbilityTable: false);
                    break;
                case "战役对话":
                    FillDialog(e);
                    break;
                default:
                    e.ChineseName = TranslateWords(e.EnglishName);
                    break;
            }
            // A parser can leave the name empty, because TranslateWords returns "" for empty
            // input, so the English name is the final fallback. An empty group likewise becomes
            // 其他.
            if (string.IsNullOrEmpty(e.ChineseName)) e.ChineseName = e.EnglishName;
            if (string.IsNullOrEmpty(e.Group)) e.Group = "其他";
        }

        // 单位语音：[种族+]单位英文名 + 事件词
        static readonly string[] AckEvents = { "What", "YesAttack", "Yes", "Ready", "Pissed", "Warcry" };
        /// <summary>
        /// Keys equal the AckEvents entries exactly. FillAck stores the canonical entry rather than
        /// the matched text, so AckEventCn[ev] cannot miss even though the suffix test there
        /// ignores case.
        /// </summary>
        static readonly Dictionary<string, string> AckEventCn = new Dictionary<string, string>
        {
            {"What","选择（语音）"}, {"Yes","命令确认"}, {"YesAttack","攻击确认"},
            {"Ready","就绪"}, {"Pissed","被激怒（连点）"}, {"Warcry","战斗呐喊"}
        };

        // 种族目录 → 中文
        static readonly Dictionary<string, string> RaceCn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"human","人族"},{"orc","兽族"},{"undead","亡灵"},{"nightelf","暗夜精灵"},{"naga","纳迦"},
            {"demon","恶魔"},{"creeps","野外生物"},{"critter","小动物"},{"neutral","中立"},{"commoner","平民"},
            {"other","其他"}
        };

        /// <summary>
        /// Builds "unit · event" for unit acknowledgement sounds. For example, FootmanYesAttack
        /// becomes 步兵 · 攻击确认, and the group is the race's Chinese name.
        /// </summary>
        static void FillAck(SoundEntry e, NameContext ctx)
        {
            string en = e.EnglishName;
            string ev = "";
            // Only the first matching event suffix is removed. A name with no event suffix keeps
            // its full text and ev stays empty, which later yields the generic 语音.
            foreach (string p in AckEvents)
            {
                if (e.EnglishName.EndsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    en = e.EnglishName.Substring(0, e.EnglishName.Length - p.Length);
                    ev = p;
                    break;
                }
            }
            // DirOf keeps only the last folder of the entry's directory, and that folder is the
            // key for both directory-based tables.
            string dir = DirOf(e.DirBase);
            // Name sources in priority order: the built-in character table by stripped name, the
            // context's sound-set table, then the context and dialogue tables keyed by folder. The
            // first non-null result wins.
            string unitCn = Lookup(ExtraNames, en)
                         ?? Lookup(ctx.UnitBySoundSet, en)
                         ?? Lookup(ctx.UnitByDir, dir)
                         ?? Lookup(_dialogUnits, dir);
            if (unitCn == null)
            {
                // Fallback for names that carry a race prefix. HumanPeasant is retried as Peasant,
                // which ExtraNames maps to 农民. If the remainder is unknown, the prefix and the
                // remainder are translated separately and joined. Only the first matching prefix
                // is tried.
                foreach (string pref in new[] { "Human", "Orc", "Undead", "NightElf", "Naga", "Goblin", "Creep" })
                {
                    if (en.StartsWith(pref, StringComparison.OrdinalIgnoreCase) && en.Length > pref.Length)
                    {
                        string rest = en.Substring(pref.Length);
                        unitCn = Lookup(ExtraNames, rest) ?? Lookup(ctx.UnitBySoundSet, rest)
                               ?? (TranslateWords(pref) + TranslateWords(rest));
                        break;
                    }
                }
            }
            // Race comes from the context tables first, then from a substring guess over the full
            // directory path. RaceCnOf maps it ignoring case, and any race it cannot map lands in
            // 其他.
            string race = Lookup(ctx.RaceBySoundSet, en) ?? Lookup(ctx.RaceByDir, dir) ?? GuessRace(e.DirBase);

            e.Group = RaceCnOf(race) ?? "其他";
            string eventCn = ev.Length > 0 ? AckEventCn[ev] : "语音";
            // When no table produced a unit name, the stripped name is translated word by word,
            // which may return the English text unchanged.
            string un = unitCn ?? TranslateWords(en);
            e.ChineseName = un + " · " + eventCn;
        }

        // 战斗音效：材质 + 轻重 + 动作 + （目标）
        static readonly Dictionary<string, string> CombatMaterial = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"Axe","斧"},{"Metal","金属"},{"Rock","石头"},{"Wood","木头"}
        };
        static readonly Dictionary<string, string> CombatWeight = new Dictionary<string, string>
        {
            {"Light","轻"},{"Medium","中"},{"Heavy","重"}
        };
        static readonly Dictionary<string, string> CombatAction = new Dictionary<string, string>
        {
            {"Bash","打击"},{"Chop","砍击"},{"Slice","切割"}
        };
        static readonly Dictionary<string, string> CombatTarget = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"Ethereal","虚灵"},{"Flesh","肉体"},{"Metal","金属"},{"Stone","石头"},{"Wood","木头"}
        };

        /// <summary>
        /// Parses material, weight and action as case-sensitive prefixes in sequence and treats
        /// whatever remains as the target. For example, MetalHeavyChopFlesh gives 金属重砍击（肉体） with
        /// group 金属. The first complete chain found returns at once.
        /// </summary>
        static void FillCombat(SoundEntry e)
        {
            // 格式参考：MetalHeavyChopFlesh
            string en = e.EnglishName;
            foreach (var m in CombatMaterial.Keys)
            {
                if (en.StartsWith(m, StringComparison.Ordinal))
                {
                    string a = en.Substring(m.Length);
                    foreach (var w in CombatWeight.Keys)
                    {
                        if (a.StartsWith(w, StringComparison.Ordinal))
                        {
                            string b = a.Substring(w.Length);
                            foreach (var ac in CombatAction.Keys)
                            {
                                if (b.StartsWith(ac, StringComparison.Ordinal))
                                {
                                    string c = b.Substring(ac.Length);
                                    string tgt;
                                    // Unknown targets are translated word by word instead of being
                                    // dropped.
                                    if (!CombatTarget.TryGetValue(c, out tgt)) tgt = TranslateWords(c);
                                    e.ChineseName = CombatMaterial[m] + CombatWeight[w] + CombatAction[ac]
                                                  + "（" + tgt + "）";
                                    e.Group = CombatMaterial[m];
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            // A name that breaks the chain at any level falls through to a plain translation under
            // 其他.
            e.ChineseName = TranslateWords(en);
            e.Group = "其他";
        }

        // 技能音效 / 单位动画音效：尝试识别详细的前缀技能名
        static void FillAbility(SoundEntry e, NameContext ctx, bool isAbilityTable)
        {
            string en = e.EnglishName;

            // 用 x_Abilities 的中文名表匹配最长前缀
            string bestKey = null, bestCn = null;
            // Finds the longest key in the context's English ability table that is a prefix of the
            // name. Keys shorter than four characters are skipped, and keys longer than the name
            // cannot match. On equal lengths the first key enumerated is kept.
            foreach (var kv in ctx.AbilityByEnglish)
            {
                if (kv.Key.Length < 4 || kv.Key.Length > en.Length) continue;
                // A MatchPrefixLen result equal to the key length means every character of the key
                // matched.
                if (MatchPrefixLen(en, kv.Key) >= kv.Key.Length)
                {
                    if (bestKey == null || kv.Key.Length > bestKey.Length) { bestKey = kv.Key; bestCn = kv.Value; }
                }
            }
            if (bestKey != null)
            {
                // Text after the ability name becomes a detail appended after " · ". If the table
                // has the key blizzard, BlizzardTarget leaves Target, which becomes · 目标.
                string rest = en.Substring(bestKey.Length);
                e.ChineseName = bestCn + (rest.Length > 0 ? " · " + TranslateWords(rest) : "");
                // For the ability table the translated remainder also becomes the group, so sounds
                // with the same remainder across abilities share a group. For animation sounds the
                // empty group is filled later by Fill.
                e.Group = isAbilityTable ? (rest.Length > 0 ? TranslateWords(rest) : "其他") : "";
                return;
            }
            // Reached only when no ability key matched.
            e.ChineseName = TranslateWords(en);
            e.Group = isAbilityTable ? "其他" : "";
        }

        // 界面音效
        static readonly Dictionary<string, string> UiEvents = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"InterfaceClick","界面点击"},{"InterfaceError","界面错误音"},{"ErrorMessage","错误提示"},
            {"ItemDrop","物品丢弃"},{"ItemGet","物品获得"},{"RallyPointPlace","集结旗放置"},
            {"WayPoint","路径点点击"},{"ChatroomTimerTick","聊天室计时"},{"CreepAggro","野怪警戒"},
            {"UpkeepLevel","维护费等级变化"},{"GlueScreenClick","主菜单点击"},{"MenuButtonClick","菜单按钮点击"},
            {"ScoreScreenTabClick","结算界面标签"},{"MapPing","地图信号"},{"PauseGame","暂停游戏"},
            {"AutoCastButtonClick","自动施法按钮"},{"GameFound","找到游戏"},
            {"GoodJob","干得好"},{"Hint","提示"},{"ItemReward","物品奖励"},{"SecretFound","发现秘密"},
            {"InGameChatWhat","游戏内聊天"},{"QuestLogModified","任务日志变更"},{"QuestCompleted","任务完成"},
            {"QuestFailed","任务失败"},{"QuestNew","新任务"},{"QuestUpdate","任务更新"},
            {"Warning","警告"},{"Rescue","获救"},
            {"SubGroupSelectionChange","子组切换"},{"NewTournament","新锦标赛"},
            {"ArrangedTeamInvitation","组队邀请"},{"ClanInvitation","公会邀请"},
            {"GoldMineCollapse","金矿坍塌"},{"JobDoneSound","工作完成"},{"UpgradeComplete","升级完成"},
            {"ResearchComplete","研究完成"},{"PlaceBuildingDefault","放置建筑"},
            {"ConstructingBuilding","建造中"},
            {"UnderAttack","遭到攻击"},{"NoFood","人口不足"},{"NoGold","金币不足"},{"NoLumber","木材不足"},
            {"GoldMineLow","金矿枯竭"},{"TownAttack","城镇遭袭"},{"HeroDies","英雄阵亡"},
            {"AllyHeroDies","盟友英雄阵亡"},{"AllyUnderAttack","盟友遭袭"},{"AllyTownUnderAttack","盟友城镇遭袭"},
            {"NoMana","魔法不足"},{"InventoryFull","物品栏已满"},{"CantPlace","无法放置"},
            {"OffBlight","离开腐化之地"},{"CantRoot","无法扎根"}
        };

        /// <summary>
        /// Strips a race suffix only when text remains before it. For example, UnderAttackHuman
        /// gives 遭到攻击（人族） grouped under 人族. Generic becomes 通用 rather than a race, and sounds with
        /// no race suffix are grouped under 通用/特殊.
        /// </summary>
        static void FillUi(SoundEntry e)
        {
            string en = e.EnglishName;
            string race = null;
            foreach (string r in new[] { "NightElf", "Undead", "Human", "Orc", "Naga", "Generic" })
                if (en.EndsWith(r, StringComparison.Ordinal) && en.Length > r.Length)
                {
                    race = r;
                    en = en.Substring(0, en.Length - r.Length);
                    break;
                }
            string ev;
            // Event lookup is exact and case-sensitive on the stripped name. A miss gets a
            // word-by-word translation.
            if (!UiEvents.TryGetValue(en, out ev)) ev = TranslateWords(en);
            // RaceCnOf ignores case, so NightElf maps through the key nightelf. A race missing
            // from RaceCn is shown in English.
            string raceCn = race == null ? null : (race == "Generic" ? "通用" : (RaceCnOf(race) ?? race));
            e.ChineseName = raceCn == null ? ev : ev + "（" + raceCn + "）";
            e.Group = raceCn ?? "通用/特殊";
        }

        // 环境音效
        static void FillAmbience(SoundEntry e, NameContext ctx)
        {
            string en = e.EnglishName;
            // A unit name followed by Movement, ConstructionLoop or GrowingLoop is labelled as
            // that unit's loop. For example, WindmillConstructionLoop gives 风车 · 建造音循环 when
            // neither table knows Windmill. Everything else is treated as an environment or doodad
            // sound.
            foreach (string suf in new[] { "Movement", "ConstructionLoop", "GrowingLoop" })
            {
                if (en.EndsWith(suf, StringComparison.Ordinal) && en.Length > suf.Length)
                {
                    string unit = en.Substring(0, en.Length - suf.Length);
                    // The sound-set table is checked before ExtraNames here, which is the reverse
                    // of the order in FillAck.
                    string unitCn = Lookup(ctx.UnitBySoundSet, unit) ?? Lookup(ExtraNames, unit) ?? TranslateWords(unit);
                    e.ChineseName = unitCn + " · " + TranslateWords(suf);
                    e.Group = "单位/建筑环境音";
                    return;
                }
            }
            e.ChineseName = TranslateWords(en);
            e.Group = "环境/装饰物";
        }

        // 战役对话 sounds\\dialogue\\<战役前缀><关号><台词>(N<n>).mp3 → 战役名 + 关号 + 人物名
        static readonly Dictionary<string, string> DialogChapter = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"H","人族战役"},{"O","兽族战役"},{"U","亡灵战役"},{"N","暗夜精灵战役"},{"A","血精灵战役"},
            {"S","额外战役"},{"L","亡灵（资料片）战役"},{"T","教学关"},{"D","过场对话"},{"X","过场对话"}
        };

        // 战役人物补充
        static readonly Dictionary<string, string> ExtraNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Arthas","阿尔萨斯"},{"Uther","乌瑟尔"},{"Antonidas","安东尼达斯"},{"Jaina","吉安娜"},
            {"Thrall","萨尔"},{"Grom","格罗姆"},{"Illidan","伊利丹"},{"Tyrande","泰兰德"},
            {"Malfurion","玛法里奥"},{"Medivh","麦迪文"},{"KelThuzad","克尔苏加德"},
            {"VillagerC","村民（孩童）"},{"VillagerF","村民（女）"},{"VillagerM","村民（男）"},
            {"Grunt","兽人步兵"},{"Knight","骑士"},{"Bandit","强盗"},{"WolfRider","狼骑兵"},
            {"Peasant","农民"},{"Footman","步兵"},{"Rifleman","火枪手"},{"Sorceress","女巫"},
            {"Priest","牧师"},{"Dragonhawk","龙鹰"},
            {"HeroPaladin","圣骑士"},{"HeroArchMage","大法师"},{"HeroMountainKing","山丘之王"},
            {"HeroBladeMaster","剑圣"},{"HeroFarSeer","先知"},{"HeroTaurenChieftain","牛头人酋长"},
            {"HeroDeathKnight","死亡骑士"},{"HeroLich","巫妖"},{"HeroCryptLord","地穴领主"},
            {"HeroDemonHunter","恶魔猎手"},{"HeroKeeperOfTheGrove","丛林守护者"},
            {"HeroPriestess","月之女祭司"},{"HeroWarden","守望者"},{"HeroBloodMage","血魔法师"},
            {"HeroShadowHunter","暗影猎手"}
        };

        // 战役人物反推表：key = 目录名完整前缀（如 HCMAG74B / NIP01_vsAen05），value = 中文显示。
        static Dictionary<string, string> _dialogUnits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static void FillDialog(SoundEntry e)
        {
            string en = e.EnglishName;
            // 格式：[A-Z]\d{2}.*  例如 H01Abraham2210 / O02Shaman1G1
            // 取首个大写字母作为战役标识；后接 2 位数字为关卡号；再剩余文本进一步识别
            var m = Regex.Match(en, @"^([A-Z])(\d{2})(.*)$");
            // A name that does not start with one capital letter followed by two digits keeps only
            // a translation and goes under 其他.
            if (!m.Success)
            {
                e.ChineseName = TranslateWords(en);
                e.Group = "其他";
                return;
            }
            string campPrefix = m.Groups[1].Value;
            string stage = m.Groups[2].Value;            // "01" "02" …
            string rest = m.Groups[3].Value;

            string chapter;
            // An unknown campaign letter still forms a group, such as 战役Q.
            if (!DialogChapter.TryGetValue(campPrefix, out chapter)) chapter = "战役" + campPrefix;
            e.Group = chapter + " " + stage;

            // 把 rest 进一步拆成 Name + 后缀数字
            var m2 = Regex.Match(rest, @"^(.*?)(\d+)$");
            string namePart = m2.Success ? m2.Groups[1].Value : rest;
            string numberPart = m2.Success ? m2.Groups[2].Value : "";

            // 先查常见角色表，再查目录反推出的人物名
            string unitCn = Lookup(ExtraNames, namePart) ?? Lookup(_dialogUnits, namePart);
            string person = unitCn ?? namePart;

            // Example: H01Abraham2210 becomes 人族战役01 · Abraham · 2210, with group 人族战役 01 set
            // above.
            e.ChineseName = chapter + stage + " · " + person + (numberPart.Length > 0 ? " · " + numberPart : "");
        }

        /* ===================== 音乐 ===================== */

        // MIDI 地形环境音乐的英文→中文映射表
        static readonly Dictionary<string, string> TerrainCn = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"Ashenvale","灰谷"},{"Barrens","贫瘠之地"},{"CityScape","城邦"},{"LordaeronFall","洛丹伦之秋"},
            {"LordaeronSummer","洛丹伦之夏"},{"LordaeronWinter","洛丹伦之冬"},{"Northrend","诺森德"},
            {"Felwood","费伍德森林"},{"DalaranRuins","达拉然废墟"},{"Dalaran","达拉然"},
            {"VillageFall","村庄之秋"},{"Village","村庄"},{"Dungeon","地下城"},{"SunkenRuins","沉没的废墟"},
            {"BlackCitadel","黑石要塞"},{"IceCrown","冰冠冰川"},{"WIND","风"}
        };

        // 音乐变体后缀
        static readonly Dictionary<string, string> MusicVariant = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"WithBirds","带鸟鸣"},{"Day","白天"},{"Night","夜晚"},{"TEST","测试"}
        };

        // 音乐筛选分类统一为地形环境音乐
        public static string MusicGroup(string label)
        {
            return "地形环境音乐（MIDI）";
        }

        // MP3 音乐名中文表
        static readonly Dictionary<string, string> Mp3MusicCn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Credits","制作人员名单"},
            {"Mainscreen","主菜单"},
            {"HeroicVictory","英雄的胜利"},
            {"HumanVictory","人族胜利"},
            {"OrcVictory","兽族胜利"},
            {"NightElfVictory","暗夜精灵胜利"},
            {"UndeadVictory","亡灵胜利"},
            {"DarkVictory","黑暗的胜利"},
            {"NightElfDefeat","暗夜精灵失败"},
            {"UndeadDefeat","亡灵失败"},
            {"OrcDefeat","兽族失败"},
            {"HumanDefeat","人族失败"},
            {"DarkAgents","黑暗代理人"},
            {"Doom","末日"},
            {"War2IntroMusic","魔兽争霸2 开场音乐"},
            {"War3XMainScreen","冰封王座主菜单"},
            {"TragicConfrontation","悲剧的对峙"},
            {"SadMystery","忧伤的谜团"},
            {"Tension","紧张"},
            {"NagaTheme","纳迦主题"},
            {"LichKingTheme","巫妖王主题"},
            {"IllidansTheme","伊利丹主题"},
            {"PursuitTheme","追逐主题"},
            {"BloodElfTheme","血精灵主题"},
            {"ArthasTheme","阿尔萨斯主题"},
            {"OrcTheme","兽族主题"},
            {"Comradeship","战友情谊"},
            {"PH1","占位音乐（PH1）"},
            {"Human1","人族战役音乐 1"},
            {"Human2","人族战役音乐 2"},
            {"Human3","人族战役音乐 3"},
            {"Orc1","兽族战役音乐 1"},
            {"Orc2","兽族战役音乐 2"},
            {"Orc3","兽族战役音乐 3"},
            {"NightElf1","暗夜精灵战役音乐 1"},
            {"NightElf2","暗夜精灵战役音乐 2"},
            {"NightElf3","暗夜精灵战役音乐 3"},
            {"Undead1","亡灵战役音乐 1"},
            {"Undead2","亡灵战役音乐 2"},
            {"Undead3","亡灵战役音乐 3"},
            {"HumanX1","人族（资料片）音乐 1"},
            {"OrcX1","兽族（资料片）音乐 1"},
            {"NightElfX1","暗夜精灵（资料片）音乐 1"},
            {"UndeadX1","亡灵（资料片）音乐 1"}
        };

        public static string Mp3MusicLabel(string label)
        {
            string known;
            // Exact match against the known track names, ignoring case. Any other label falls back
            // to word translation.
            if (Mp3MusicCn.TryGetValue(label, out known)) return known;
            return TranslateWords(label);
        }

        /// <summary>
        /// Splits off at most one variant suffix, then looks for a terrain name at the start of
        /// what remains. For example, AshenvaleNight gives 灰谷（夜晚）.
        /// </summary>
        public static string MusicLabel(string label)
        {
            string rest = label, variant = "";
            foreach (var v in MusicVariant.Keys)
            {
                if (label.EndsWith(v, StringComparison.Ordinal) && label.Length > v.Length)
                {
                    variant = MusicVariant[v];
                    rest = label.Substring(0, label.Length - v.Length);
                    break;
                }
            }
            string baseName = null;
            // Terrain keys are tried longest first, so DalaranRuins wins over Dalaran and
            // VillageFall over Village. Any text after the terrain prefix is dropped.
            foreach (var t in TerrainCn.Keys.OrderByDescending(x => x.Length))
                if (rest.StartsWith(t, StringComparison.Ordinal)) { baseName = TerrainCn[t]; break; }
            // Without a known terrain, the whole label is translated word by word, variant
            // included.
            if (baseName == null) return TranslateWords(label);
            return baseName + (variant.Length > 0 ? "（" + variant + "）" : "");
        }

        /* ===================== 英译中 ===================== */

        static readonly Dictionary<string, string> Compounds = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"nightelf","暗夜精灵"},{"humanfire","人族火焰"},{"nightelffire","暗夜火焰"},{"undeadfire","亡灵火焰"},
            {"orcishfire","兽族火焰"},{"bristleback","钢背兽"},{"cryptfiend","地穴恶魔"},{"humansteamtank","人族蒸汽坦克"},
            {"druidofthetalon","猛禽德鲁伊"},{"druidoftheclaw","利爪德鲁伊"},{"chimaeraacid","双头龙酸液"},{"coldarrow","寒冰之箭"},
            {"cannontower","炮塔"},{"flashback","回忆闪回"},{"testfootstep","测试脚步声"},{"deepfootstep","深水脚步声"},
            {"bigwaterstep","大水花脚步声"},{"waterstep","涉水脚步声"},{"herocinematicstep","英雄过场脚步"},{"fiendstep","地穴恶魔脚步"},
            {"ancestralspirit","先祖之魂"},{"bloodlust","嗜血术"},{"windwalk","疾风步"}
        };

        /// <summary>
        /// Keys are lowercase because TranslateWords lowercases each token before lookup. Filler
        /// words map to empty strings, so they count as hits but add no text. Entries such as king
        /// → 之王 and moon → 月之 are fragments that read correctly only when joined with neighbouring
        /// tokens, e.g. Mountain King gives 山之王.
        /// </summary>
        static readonly Dictionary<string, string> Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"human","人族"},{"orc","兽族"},{"undead","亡灵"},{"nightelf","暗夜精灵"},{"naga","纳迦"},{"goblin","地精"},
            {"movement","移动音"},{"construction","建造音"},{"growing","生长音"},{"building","建筑"},{"glue","主菜单"},
            {"screen","界面"},{"exp","资料片"},{"expansion","资料片"},{"tutorial","教学"},
            {"wind","风声"},{"snow","雪"},{"rain","雨声"},{"waterfall","瀑布"},{"stream","溪流"},{"waves","海浪"},
            {"lake","湖泊"},{"flies","苍蝇"},{"rooster","公鸡"},{"wolf","狼嚎"},{"seagull","海鸥"},{"fountain","喷泉"},
            {"tavern","酒馆"},{"stable","马厩"},{"windmill","风车"},{"cauldron","大锅"},{"crystal","水晶"},{"lamp","灯"},
            {"lampglow","灯辉"},{"brazier","火盆"},{"obelisk","方尖碑"},{"cathedral","大教堂"},{"battleship","战舰"},
            {"runes","符文"},{"magic","魔法"},{"magical","魔法"},
            {"door","门"},{"gate","大门"},{"slam","冲击"},{"open","开启"},{"close","关闭"},{"elevator","升降机"},{"switch","开关"},{"torch","火炬"},
            {"thunder","雷声"},{"rolling","滚动的"},{"earthquake","地震"},{"rocks","碎石"},{"bridge","桥"},{"stone","石头"},
            {"volcano","火山"},{"fire","火焰"},{"blue","蓝色"},{"burst","迸发"},{"shimmering","闪光"},
            {"portal","传送门"},{"entrance","入口"},{"city","城镇"},
            {"hoofsteps","蹄声"},{"steps","脚步"},{"footstep","脚步声"},{"step","脚步"},{"big","大"},{"deep","深"},
            {"hero","英雄"},{"cinematic","过场"},{"test","测试"},{"sleep","睡眠"},{"snore","鼾声"},{"creep","野怪"},
            {"ambient","环境"},{"sound","音效"},{"loop","循环"},{"wave","施放"},{"cast","施法"},{"small","小"},
            {"medium","中"},{"large","大"},{"birth","诞生"},{"death","消亡"},{"hit","命中"},{"missile","投射物"},
            {"target","目标"},{"caster","施法者"},{"done","完成"},{"morph","变形"},{"alternate","替换形态"},{"ready","就绪"},{"horn","号角"},
            {"of",""},{"the",""},{"with",""},{"and",""},
            {"birds","鸟鸣"},{"frostmourne","霜之哀伤"},{"cenarius","塞纳留斯"},{"archimonde","阿克蒙德"},
            {"uther","乌瑟尔"},{"sargeras","萨格拉斯"},{"lichking","巫妖王"},{"dream","梦境"},{"laugh","大笑"},{"roar","咆哮"},
            {"chant","吟唱"},{"freaky","诡异"},{"forest","森林"},{"doom","末日"},{"guard","守卫"},{"huh","低吼"},{"flash","闪回"},{"back","回忆"},
            {"second","秒"},{"half","半"},{"eye","之眼"},{"enchanted","魔法"},{"cell","牢笼"},{"rising","升起的"},{"malfurion","玛法里奥"},
            {"kael","凯尔萨斯"},{"ladyvashj","瓦丝琪"},{"drum","战鼓"},
            {"left","左"},{"right","右"},{"receive","获得"},{"gold","金币"},{"lumber","木材"},{"load","装载"},{"unload","卸载"},
            {"mine","矿"},{"burrow","地洞"},{"battle","战斗"},{"stations","站"},{"townhall","城镇大厅"},
            {"call","呼叫"},{"to","到"},{"arms","武装"},{"walk","行走"},{"inner","心灵"},{"hippogryph","角鹰兽"},
            {"taming","驯服"},{"tranquility","宁静"},{"wisp","小精灵"},{"harvest","采集"},
            {"renew","恢复"},{"restore","恢复"},{"unsummon","解散"},{"soul","灵魂"},{"preservation","保存"},
            {"decay","凋零"},{"flare","闪耀"},{"cloud","云雾"},{"fog","雾"},{"banish","放逐"},{"swarm","蝗群"},
            {"locust","蝗虫"},{"liquid","液态"},{"tornado","龙卷风"},{"stampede","践踏"},{"monsoon","季风"},
            {"drain","吸取"},{"aerial","空中"},{"shackles","枷锁"},{"siphon","吸取"},{"mana","魔法"},{"storm","风暴"},
            {"earth","大地"},{"powerup","增益"},{"spiritwalker","灵魂行者"},{"spirit","灵魂"},{"touch","之触"},
            {"submerge","潜入水下"},{"shield","护盾"},{"impale","穿刺"},{"disenchant","驱散"},
            {"penguin","企鹅"},{"squeek","吱叫"},{"squeak","吱叫"},{"gryphon","狮鹫"},{"rider","骑士"},{"gyrocopter","直升机"},
            {"zeppelin","飞艇"},{"catapult","投石车"},{"steamtank","蒸汽坦克"},{"knight","骑士"},{"shade","阴影"},
            {"water","水"},{"school","鱼群"},{"swordsman","剑士"},{"launch","发射"},{"acid","酸液"},{"cold","寒冰"},
            {"arrow","箭"},{"bolt","闪电"},{"cannon","加农炮"},{"tower","塔"},{"banshee","女妖"},{"chimaera","双头龙"},
            {"crypt","地穴"},{"fiend","恶魔"},{"druid","德鲁伊"},{"talon","猛禽"},{"claw","利爪"},{"night","暗夜"},{"elf","精灵"},
            {"steam","蒸汽"},{"tank","坦克"},{"bristle","钢背"},{"tide","潮汐"},{"hunter","猎手"},{"witch","女巫"},
            {"doctor","巫医"},{"shaman","萨满"},{"walker","行者"},{"tauren","牛头人"},{"kodo","科多兽"},{"beast","野兽"},
            {"wyvern","双足飞龙"},{"windrider","风骑士"},{"batrider","蝙蝠骑士"},{"peon","苦工"},{"grunt","兽人步兵"},
            {"headhunter","猎头者"},{"raider","掠夺者"},{"gargoyle","石像鬼"},{"abomination","憎恶"},{"necromancer","亡灵巫师"},
            {"skeleton","骷髅"},{"warsong","战歌"},{"peasant","农民"},{"militia","民兵"},{"rifleman","火枪手"},{"mortar","迫击炮"},
            {"sorceress","女巫"},{"spell","法术"},{"breaker","破法者"},{"priest","牧师"},{"dragonhawk","龙鹰"},{"griffon","狮鹫"},
            {"gryphonrider","狮鹫骑士"},{"gyro","旋翼机"},{"lich","巫妖"},{"meatwagon","绞肉车"},{"turtle","海龟"},
            {"siren","海妖"},{"myrmidon","深海夜鬼"},{"couatl","飞蛇"},
            {"mountain","山"},{"giant","巨人"},{"king","之王"},{"lord","领主"},{"arch","大"},{"mage","法师"},{"demon","恶魔"},{"dissipate","消散"},
            {"priestess","女祭司"},{"moon","月之"},{"ridden","骑乘"},{"sentinel","哨兵"},{"keeper","守护者"},{"grove","丛林"},
            {"warden","守望者"},{"ranger","游侠"},{"blademaster","剑圣"},{"chieftain","酋长"},{"farseer","先知"},
            {"shadow","暗影"},{"dark","黑暗"},{"wood","木"},{"metal","金属"},{"rock","石"},{"meat","肉"},{"tusk","獠牙"},
        };

        /* ===================== 工具 ===================== */

        static string DirOf(string dirBase)
        {
            // Trailing backslashes are trimmed first, so a\b\c\ and a\b\c both give c. Only the
            // backslash counts as a separator, and a path without one is returned whole.
            if (string.IsNullOrEmpty(dirBase)) return "";
            string t = dirBase.TrimEnd('\\');
            int i = t.LastIndexOf('\\');
            return i < 0 ? t : t.Substring(i + 1);
        }

        static string Lookup(Dictionary<string, string> d, string key)
        {
            // A null table or an empty key returns null instead of throwing, so a ?? chain falls
            // through to the next source.
            if (d == null || string.IsNullOrEmpty(key)) return null;
            string v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        static string RaceCnOf(string race)
        {
            // An empty race returns null, which callers turn into 其他 or the English race.
            if (string.IsNullOrEmpty(race)) return null;
            string v;
            return RaceCn.TryGetValue(race, out v) ? v : null;
        }

        static string GuessRace(string dirBase)
        {
            if (string.IsNullOrEmpty(dirBase)) return null;
            // Matches by substring on the lowercased path, and the first hit in this order wins: a
            // path containing both human and orc counts as human. Critter is checked before creep,
            // and creep maps to creeps, the matching RaceCn key.
            string d = dirBase.ToLowerInvariant();
            string[] order = { "human", "orc", "undead", "nightelf", "naga", "critter", "creep" };
            foreach (string k in order) if (d.Contains(k)) return k == "creep" ? "creeps" : k;
            return null;
        }

        /// <summary>把一段英文名拆成中文连贯词：先查复合词，再逐词翻译；命中不足半数则原样返回。</summary>
        public static string TranslateWords(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string whole;
            // Whole-string compounds are checked before splitting because per-word output differs.
            // NightElfFire gives 暗夜火焰 here instead of 暗夜精灵火焰 from night, elf and fire.
            if (Compounds.TryGetValue(s.ToLowerInvariant(), out whole)) return whole;
            var parts = Split(s);
            if (parts.Count == 0) return s;
            var sb = new StringBuilder();
            int hits = 0, total = 0;
            foreach (var part in parts)
            {
                string cn;
                // Split breaks at every capital letter, so multi-capital names such as KelThuzad
                // or HeroPaladin never match ExtraNames as a single token here. Only
                // single-capital names like Arthas can.
                if (Words.TryGetValue(part.ToLowerInvariant(), out cn)) { hits++; sb.Append(cn); }
                else if (ExtraNames.TryGetValue(part, out cn)) { hits++; sb.Append(cn); }
                else sb.Append(part);
                total++;
            }
            // At least half of the tokens must translate, or the original string is returned
            // untouched. NightElfMovement, with 3 of 3 hits, gives 暗夜精灵移动音, while one known word
            // among three tokens stays English. In a mixed result, untranslated tokens are kept in
            // English.
            if (hits == 0 || hits * 2 < total) return s;
            string result = sb.ToString();
            // If every hit was a filler word mapped to an empty string, the result is empty and
            // the input is returned instead.
            return result.Length == 0 ? s : result;
        }

        static List<string> Split(string s)
        {
            var list = new List<string>();
            var cur = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Non-alphanumeric characters end a token and are dropped, and an uppercase letter
                // starts a new token. Digits and lowercase letters stay attached, so Human1 is one
                // token, while an all-capitals run like HCMAG becomes five one-letter tokens.
                if (!char.IsLetterOrDigit(c))
                {
                    if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); }
                    continue;
                }
                if (char.IsUpper(c) && cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); }
                cur.Append(c);
            }
            if (cur.Length > 0) list.Add(cur.ToString());
            return list;
        }

        static int MatchPrefixLen(string name, string key)
        {
            int i = 0;
            while (i < name.Length && i < key.Length && char.ToLowerInvariant(name[i]) == key[i]) i++;
            return i;
        }
    }
}

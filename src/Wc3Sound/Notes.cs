/*
 * Keeps a case-insensitive in-memory map from English entry names to user notes. The map is read
 * from notes.txt in the settings folder and written back through the Settings file helpers, and
 * every Set rewrites the whole file immediately.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Wc3Sound
{
    /// 你的备注：英文条目名 → 自己熟悉的叫法。存在设置文件旁边的 notes.txt，一行一个 英文名=备注
    internal static class Notes
    {
        /// <summary>
        /// Load replaces this dictionary outright rather than merging into it.
        /// </summary>
        private static Dictionary<string, string> _notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// 备注文件的完整路径
        public static string FilePath { get { return Path.Combine(Settings.Folder, "notes.txt"); } }

        public static int Count { get { return _notes.Count; } }

        /// 重新读一遍备注文件
        public static void Load() { _notes = Settings.ReadFile(FilePath); }

        /// 没有备注时返回 null
        public static string Get(string englishName)
        {
            string v;
            return _notes.TryGetValue(englishName, out v) ? v : null;
        }

        /// 空值 = 删掉这条备注；改完立刻存盘
        public static void Set(string englishName, string value)
        {
            if (string.IsNullOrEmpty(value)) _notes.Remove(englishName);
            else _notes[englishName] = value;
            // Writes every note, not only the changed one, so the file always mirrors the
            // dictionary.
            Settings.WriteFile(FilePath, _notes);
        }
    }
}

/*
 * Stores program settings as a case-insensitive key=value map in a UTF-8 file under the user's
 * application-data folder. Load reads the file into memory, the getters consult only that copy,
 * and setting War3Path rewrites the whole file. Notes shares ReadFile and WriteFile for its own
 * file in the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Wc3Sound
{
    /// 程序设置：用户应用数据目录下 Wc3Sound\settings.txt，UTF-8，一行一个 key=value。
    /// War3Path = 魔兽目录，UpdateUrl = 更新清单地址。文件不存在 = 还没设置过
    internal static class Settings
    {
        private static Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// 设置文件和备注文件所在的文件夹（第一次写入时才建）
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Wc3Sound"); }
        }

        public static string FilePath { get { return Path.Combine(Folder, "settings.txt"); } }

        /// 重新读一遍设置文件
        public static void Load() { _values = ReadFile(FilePath); }

        /// 魔兽目录；设置后立刻存盘
        public static string War3Path
        {
            get { return Get("War3Path"); }
            set
            {
                // A null path is stored as an empty string, which Get reports back as null.
                _values["War3Path"] = value ?? "";
                WriteFile(FilePath, _values);
            }
        }

        /// 更新清单的地址；没设置时为 null
        public static string UpdateUrl { get { return Get("UpdateUrl"); } }

        private static string Get(string key)
        {
            string v;
            // An empty value counts as unset, so a line "UpdateUrl=" behaves like a missing key.
            return _values.TryGetValue(key, out v) && v.Length > 0 ? v : null;
        }

        /// 读 key=value 文件；只按第一个 '=' 分开，值里可以再有 '='
        internal static Dictionary<string, string> ReadFile(string path)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return d;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                // Lines with no '=' or a leading '=' are skipped, keys are trimmed but values are
                // not, and a later duplicate key wins; "UpdateUrl = a=b" gives key "UpdateUrl" and
                // value " a=b".
                if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
            }
            return d;
        }

        internal static void WriteFile(string path, Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The folder is created here on the first save, and the file is written without a
            // byte-order mark.
            File.WriteAllLines(path, values.Select(kv => kv.Key + "=" + kv.Value), new UTF8Encoding(false));
        }
    }
}

/*
 * Parses a SYLK table into rows keyed by column name. A first pass keeps only C records that carry
 * a K value, placing each in a row-sorted grid at the current X/Y position, which carries over
 * between records. A second pass takes row 1 as column names and turns each later row into a
 * name-to-value dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Wc3Sound
{
    /// 魔兽的 .slk 表（SYLK 文本）：一行一条记录，字段用 ';' 分开，第一个字段是记录类型。
    /// 只有 C（单元格）记录带数据：X 列、Y 行、K 值。第 1 行是列名，之后每行变成「列名 → 值」
    internal sealed class Slk
    {
        /// <summary>
        /// Ordered by ascending source row number; each dictionary holds only the columns that have
        /// a name in row 1.
        /// </summary>
        public readonly List<Dictionary<string, string>> Rows = new List<Dictionary<string, string>>();

        public static Slk Parse(byte[] data)
        {
            // 行号 → (列号 → 值)，按行号排序
            SortedDictionary<int, Dictionary<int, string>> cells = new SortedDictionary<int, Dictionary<int, string>>();
            // Shared across lines so a record without X or Y reuses the previous position; a
            // failed number parse sets the coordinate to 0.
            int x = 0, y = 0;
            string text = Encoding.UTF8.GetString(data);
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                List<string> fields = SplitFields(line);
                // fields[0] always exists because SplitFields adds a final field even when a line
                // has no ';'.
                if (fields[0] != "C") continue;   // ID、B、F、E 等记录跳过
                string value = null;
                for (int i = 1; i < fields.Count; i++)
                {
                    string f = fields[i];
                    if (f.Length == 0) continue;
                    // 没写 X / Y 的单元格沿用上一条记录的行列
                    if (f[0] == 'X') int.TryParse(f.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out x);
                    else if (f[0] == 'Y') int.TryParse(f.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out y);
                    else if (f[0] == 'K') value = Unquote(f.Substring(1));
                }
                // A C record without K still moves x and y for the records after it, but stores
                // nothing.
                if (value == null) continue;
                Dictionary<int, string> row;
                if (!cells.TryGetValue(y, out row)) cells[y] = row = new Dictionary<int, string>();
                // A second value at the same position replaces the first.
                row[x] = value;
            }

            Slk slk = new Slk();
            Dictionary<int, string> names;
            // Without a row 1 there are no column names, so the result has no rows.
            if (!cells.TryGetValue(1, out names)) return slk;
            foreach (KeyValuePair<int, Dictionary<int, string>> r in cells)
            {
                // Skips the header row and any row numbered 0 or below.
                if (r.Key <= 1) continue;
                Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<int, string> c in r.Value)
                {
                    string name;
                    if (names.TryGetValue(c.Key, out name)) row[name] = c.Value;
                }
                slk.Rows.Add(row);
            }
            return slk;
        }

        /// 按 ';' 切字段，值里的 ';;' 代表一个 ';'
        private static List<string> SplitFields(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder cur = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] != ';') { cur.Append(line[i]); continue; }
                // For C;K"a;;b" this yields the fields C and K"a;b".
                if (i + 1 < line.Length && line[i + 1] == ';') { cur.Append(';'); i++; continue; }
                fields.Add(cur.ToString());
                cur.Clear();
            }
            fields.Add(cur.ToString());
            return fields;
        }

        /// K 值：带引号的字符串去掉引号，数字原样保留文本
        private static string Unquote(string v)
        {
            // A lone '"' is shorter than two characters and is returned unchanged.
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"') return v.Substring(1, v.Length - 2);
            return v;
        }
    }
}

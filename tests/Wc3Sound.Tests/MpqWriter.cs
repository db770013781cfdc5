/*
 * Writes small MPQ archives whose contents the tests know in advance. Write adds a (listfile) and
 * packs each file into one blob, recording its offset, packed size, original size and flags. It
 * then fills a linear-probing hash table, encrypts both tables, and writes the header, blobs, hash
 * table and block table in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Wc3Sound.Tests
{
    internal enum Pack { Stored, Zlib, Pkware }

    internal sealed class MpqFile
    {
        public string Name;
        public byte[] Data;
        public Pack Pack;
        public bool Encrypted;

        public MpqFile(string name, byte[] data, Pack pack = Pack.Zlib, bool encrypted = false)
        {
            Name = name; Data = data; Pack = pack; Encrypted = encrypted;
        }
    }

    /// 测试用的 MPQ（格式 1）写入器，参照 shared/mpq_writer.py：存储 / zlib / PKWARE 扇区，
    /// FIX_KEY 加密，哈希表和块表加密，附带 (listfile)。加密就是 MpqArchive.Decrypt 反过来做
    internal static class MpqWriter
    {
        private const int Sector = 4096;   // 扇区位移 3
        /// <summary>
        /// Reads MpqArchive's private Crypt table by reflection so writer and reader share one
        /// table; if that field is renamed, every Write call fails.
        /// </summary>
        private static readonly uint[] Crypt =
            (uint[])typeof(MpqArchive).GetField("Crypt", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public static void Write(string path, params MpqFile[] entries)
        {
            List<MpqFile> files = entries.ToList();
            string names = string.Join("\r\n", files.Select(f => f.Name)) + "\r\n";
            // The listfile names each caller file, separated by CRLF, and is itself added last as
            // an unencrypted zlib entry.
            files.Add(new MpqFile("(listfile)", Encoding.ASCII.GetBytes(names)));

            MemoryStream body = new MemoryStream();
            List<uint> blocks = new List<uint>();
            uint offset = 32;
            foreach (MpqFile f in files)
            {
                uint flags = 0x80000000;
                // The key hashes only the name after the last backslash. Encrypted files then mix
                // in the block offset and data length, so the same file at another offset gets
                // another key.
                uint key = MpqArchive.HashString(f.Name.Substring(f.Name.LastIndexOf('\\') + 1), 3);
                if (f.Encrypted)
                {
                    flags |= 0x00010000 | 0x00020000;
                    key = (key + offset) ^ (uint)f.Data.Length;
                }
                byte[] blob;
                if (f.Pack == Pack.Stored)
                {
                    blob = (byte[])f.Data.Clone();   // 加密时每个扇区各用 key + 扇区号
                    // For a 9000-byte file this means sectors at 0, 4096 and 8192; Encrypt changes
                    // only whole 4-byte words, so a tail shorter than a word would stay plain.
                    for (int i = 0; f.Encrypted && i < blob.Length; i += Sector)
                        Encrypt(blob.Skip(i).Take(Sector).ToArray(), key + (uint)(i / Sector)).CopyTo(blob, i);
                }
                else
                {
                    flags |= 0x00000200;
                    List<byte[]> sectors = new List<byte[]>();
                    for (int i = 0; i < f.Data.Length; i += Sector)
                    {
                        byte[] raw = f.Data.Skip(i).Take(Sector).ToArray();
                        // A one-byte method tag precedes each compressed sector; when the tagged
                        // data is not smaller than the raw sector, the raw bytes are kept instead.
                        byte[] c = new[] { f.Pack == Pack.Zlib ? (byte)0x02 : (byte)0x08 }
                            .Concat(f.Pack == Pack.Zlib ? Zlib(raw) : Implode(raw)).ToArray();
                        sectors.Add(c.Length < raw.Length ? c : raw);
                    }
                    // The offset table begins with its own length: sectors of 100, 120 and 80
                    // bytes give 16, 116, 236 and 316, the last being the blob size.
                    List<uint> table = new List<uint> { (uint)(4 * (sectors.Count + 1)) };
                    foreach (byte[] s in sectors) table.Add(table[table.Count - 1] + (uint)s.Length);
                    byte[] head = Words(table);
                    if (f.Encrypted)
                    {
                        head = Encrypt(head, key - 1);
                        sectors = sectors.Select((s, i) => Encrypt(s, key + (uint)i)).ToList();
                    }
                    blob = head.Concat(sectors.SelectMany(s => s)).ToArray();
                }
                blocks.AddRange(new[] { offset, (uint)blob.Length, (uint)f.Data.Length, flags });
                body.Write(blob, 0, blob.Length);
                offset += (uint)blob.Length;
            }

            // The slot count is the smallest power of two at least twice the file count, so one
            // data file plus the listfile gives 4.
            uint size = 1;
            while (size < 2 * files.Count) size *= 2;
            List<uint> hash = Enumerable.Repeat(0xFFFFFFFFu, (int)size * 4).ToList();
            for (int i = 0; i < files.Count; i++)
            {
                uint n = MpqArchive.HashString(files[i].Name, 0) % size;
                while (hash[(int)n * 4 + 3] != 0xFFFFFFFF) n = (n + 1) % size;
                hash[(int)n * 4] = MpqArchive.HashString(files[i].Name, 1);
                hash[(int)n * 4 + 1] = MpqArchive.HashString(files[i].Name, 2);
                hash[(int)n * 4 + 2] = 0;   // 语言 0、平台 0
                hash[(int)n * 4 + 3] = (uint)i;
            }
            byte[] ht = Encrypt(Words(hash), MpqArchive.HashString("(hash table)", 3));
            byte[] bt = Encrypt(Words(blocks), MpqArchive.HashString("(block table)", 3));
            // The hash table follows the data and the block table follows the hash table, so the
            // second header word equals the total file length.
            uint blockOff = offset + (uint)ht.Length;
            // 3u << 16 puts the sector shift 3 of the 4096-byte Sector in the high half and leaves
            // the low half zero.
            byte[] header = Encoding.ASCII.GetBytes("MPQ\x1A")
                .Concat(Words(new List<uint> { 32, blockOff + (uint)bt.Length, 3u << 16, offset, blockOff, size, (uint)files.Count }))
                .ToArray();
            File.WriteAllBytes(path, header.Concat(body.ToArray()).Concat(ht).Concat(bt).ToArray());
        }

        private static byte[] Words(List<uint> words)
        {
            return words.SelectMany(BitConverter.GetBytes).ToArray();
        }

        private static byte[] Encrypt(byte[] data, uint key)
        {
            byte[] d = (byte[])data.Clone();
            uint seed = 0xEEEEEEEE;
            for (int i = 0; i < d.Length / 4; i++)
            {
                seed += Crypt[0x400 + (key & 0xFF)];
                uint plain = BitConverter.ToUInt32(d, i * 4);
                BitConverter.GetBytes(plain ^ (key + seed)).CopyTo(d, i * 4);
                key = ((~key << 21) + 0x11111111) | (key >> 11);
                // Advancing the seed with the plaintext word is what makes this the inverse of
                // decryption.
                seed = plain + seed + (seed << 5) + 3;
            }
            return d;
        }

        private static byte[] Zlib(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using (DeflateStream z = new DeflateStream(ms, CompressionMode.Compress, true)) z.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            // Adler-32 of the uncompressed bytes, written big-endian by reversing BitConverter's
            // little-endian output.
            ms.Write(BitConverter.GetBytes((b << 16) | a).Reverse().ToArray(), 0, 4);
            return ms.ToArray();
        }

        /// PKWARE DCL（二进制字面量、1 KiB 字典）：每字节一个 0 位加 8 位；
        /// 重复上一字节 264 次以上时用长度码 15（七个 0 位 + 8 位）配距离 1（11 + 四个 0 位）；以长度 519 结束
        private static byte[] Implode(byte[] data)
        {
            List<bool> bits = new List<bool>();
            Action<int, int> put = (v, n) => { for (int i = 0; i < n; i++) bits.Add(((v >> i) & 1) != 0); };
            // 300 copies of one byte give one literal, then a run of 299 coded with extra value
            // 35. The 518 cap keeps the extra value at most 254, which leaves 255 for the end
            // marker.
            for (int i = 0; i < data.Length; )
            {
                int run = 0;
                while (i > 0 && i + run < data.Length && run < 518 && data[i + run] == data[i - 1]) run++;
                if (run >= 264) { put(1, 1); put(0, 7); put(run - 264, 8); put(3, 2); put(0, 4); i += run; }
                else { put(0, 1); put(data[i], 8); i++; }
            }
            put(1, 1); put(0, 7); put(255, 8);
            byte[] packed = new byte[(bits.Count + 7) / 8];
            for (int i = 0; i < bits.Count; i++) if (bits[i]) packed[i / 8] |= (byte)(1 << (i % 8));
            // Bits are packed least-significant first, and the two leading bytes choose literal
            // mode and dictionary size as described above.
            return new byte[] { 0, 4 }.Concat(packed).ToArray();
        }
    }
}

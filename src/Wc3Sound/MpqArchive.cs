/*
 * Reads files out of an MPQ archive without modifying it. The constructor finds the header at
 * offset 0, 512 or 1024 and loads the hash table and block table, decrypting either one when its
 * sanity check fails. Find turns a name into a block-table index through three name hashes.
 * Extract takes that index, reads the 16-byte block entry and derives the file key from the bare
 * file name. It then decrypts and decompresses the data as one unit, as raw bytes, or sector by
 * sector through a sector offset table. BlockInfo follows the same path for diagnostics and then
 * calls Extract, and every read goes through the single shared FileStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Wc3Sound
{
    /// MPQ 只读读取：在 0 / 512 / 1024 偏移处找 "MPQ\x1A" 文件头，
    /// 读出哈希表和块表（必要时解密），再按名字提取文件
    internal sealed class MpqArchive : IDisposable
    {
        /// <summary>
        /// Stays open for the object's lifetime; ReadAt seeks it before every read, so all reads
        /// share one stream position.
        /// </summary>
        private readonly FileStream _fs;
        /// <summary>
        /// Header position in the file; the hash-table, block-table and file-data offsets are all
        /// relative to it and get this added.
        /// </summary>
        private readonly long _base;
        /// <summary>
        /// Sector size is 512 shifted by the header's shift field, e.g. shift 3 gives 4096 bytes.
        /// </summary>
        private readonly uint _blockSize;
        private readonly uint _hashTableSize;
        private readonly uint _blockTableSize;
        /// <summary>
        /// Hash table as 16-byte entries, already decrypted: name checks at +0 and +4, language at
        /// +10, block index at +12.
        /// </summary>
        private readonly byte[] _hashTable;
        private readonly byte[] _blockTable;
        public string Path { get; private set; }

        // ---------- 加密表：5 × 256 项，种子从 0x00100001 起算 ----------
        private static readonly uint[] Crypt = BuildCrypt();

        /// <summary>
        /// Builds five 256-entry groups, group j starting at j*0x100; i is the outer loop, so one
        /// seed sequence fills slot i of all five groups before moving to i+1, and reordering the
        /// loops changes every value.
        /// </summary>
        private static uint[] BuildCrypt()
        {
            uint[] t = new uint[0x500];
            uint seed = 0x00100001;
            for (int i = 0; i < 256; i++)
            {
                int idx = i;
                for (int j = 0; j < 5; j++)
                {
                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    // Each entry joins two successive seed steps: the low 16 bits of the first
                    // become the high half, the low 16 bits of the second the low half.
                    uint a = (seed & 0xFFFF) << 16;
                    seed = (seed * 125 + 3) % 0x2AAAAB;
                    t[idx] = a | (seed & 0xFFFF);
                    idx += 0x100;
                }
            }
            return t;
        }

        /// 名字哈希。类型 0 定位哈希表槽位，1、2 做校验，3 用作解密密钥
        internal static uint HashString(string s, uint type)
        {
            // Type selects table group type*256, so types 0 to 3 read groups 0 to 3; Decrypt alone
            // uses group 4.
            uint seed1 = 0x7FED7FED;
            uint seed2 = 0xEEEEEEEE;
            // 查找时先大写化、斜杠归一为反斜杠
            s = s.ToUpperInvariant().Replace('/', '\\');
            foreach (char c in s)
            {
                // Only the low byte of each character enters the hash, so characters with the same
                // low byte hash the same.
                uint ch = (uint)c & 0xFF;
                seed1 = Crypt[(type << 8) + ch] ^ (seed1 + seed2);
                seed2 = ch + seed1 + seed2 + (seed2 << 5) + 3;
            }
            return seed1;
        }

        /// 按 4 字节为单位解密表或数据块
        private static byte[] Decrypt(byte[] buf, uint key)
        {
            // Works on a copy so the caller's buffer is unchanged; 1 to 3 trailing bytes beyond a
            // multiple of 4 are copied through undecrypted.
            byte[] d = (byte[])buf.Clone();
            int n = d.Length >> 2;
            uint seed = 0xEEEEEEEE;
            uint k = key;
            for (int i = 0; i < n; i++)
            {
                // Seed and key both advance per word, and the seed update folds in the decrypted
                // word, so words must be decrypted in order from the buffer start.
                seed += Crypt[0x400 + (k & 0xFF)]; // 解密用的是 0x400 之后那 256 个
                uint word = BitConverter.ToUInt32(d, i * 4) ^ (k + seed);
                BitConverter.GetBytes(word).CopyTo(d, i * 4);
                k = ((~k << 21) + 0x11111111) | (k >> 11);
                seed = word + seed + (seed << 5) + 3;
            }
            return d;
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; at end of file it stops and leaves
        /// the rest zero, so the array is always len long.
        /// </summary>
        private byte[] ReadAt(long off, int len)
        {
            byte[] b = new byte[len];
            _fs.Seek(off, SeekOrigin.Begin);
            int got = 0;
            while (got < len)
            {
                int n = _fs.Read(b, got, len - got);
                if (n <= 0) break;
                got += n;
            }
            return b;
        }

        public MpqArchive(string path)
        {
            Path = path;
            // 允许其它程序同时打开读写这个文件
            _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long len = _fs.Length;
            long pos = -1;
            // Stops as soon as a 32-byte header would not fit, so small files skip the later
            // offsets.
            foreach (long off in new long[] { 0, 512, 1024 })
            {
                if (off + 32 > len) break;
                byte[] hdr = ReadAt(off, 32);
                if (Encoding.ASCII.GetString(hdr, 0, 4) == "MPQ\x1A") { pos = off; break; }
            }
            // The constructor throws before the object exists, so the stream is disposed here;
            // Dispose will never be called on it.
            if (pos < 0) { _fs.Dispose(); throw new IOException("不是 MPQ 文件：" + path); }

            byte[] h = ReadAt(pos, 32);
            _base = pos;
            ushort sectorShift = BitConverter.ToUInt16(h, 14);
            // Rejecting shifts above 22 keeps 512 << shift within uint: the largest allowed, 22,
            // gives 2^31.
            if (sectorShift > 22) { _fs.Dispose(); throw new IOException("MPQ 扇区大小无效：" + path); }
            _blockSize = 512u << sectorShift;
            uint hashOff = BitConverter.ToUInt32(h, 16);
            uint blockOff = BitConverter.ToUInt32(h, 20);
            _hashTableSize = BitConverter.ToUInt32(h, 24);
            _blockTableSize = BitConverter.ToUInt32(h, 28);

            // Each table entry is 16 bytes; comparing against the file length rejects sizes larger
            // than the whole file before anything is allocated.
            long hashBytes = (long)_hashTableSize * 16;
            long blockBytes = (long)_blockTableSize * 16;
            if (hashBytes > len || blockBytes > len) { _fs.Dispose(); throw new IOException("MPQ 表大小无效：" + path); }

            byte[] ht = ReadAt(hashOff + _base, (int)hashBytes);
            byte[] bt = ReadAt(blockOff + _base, (int)blockBytes);
            // Each table is first tried as plaintext and decrypted only if its check fails; the
            // keys are type-3 hashes of fixed names.
            _hashTable = SaneHash(ht) ? ht : Decrypt(ht, HashString("(hash table)", 3));
            _blockTable = SaneBlock(bt) ? bt : Decrypt(bt, HashString("(block table)", 3));
        }

        /// 看前 8 个哈希表项是否自洽：已占用的槽块指针在界内、语言字段合法。
        /// 自洽就当作未加密
        private bool SaneHash(byte[] t)
        {
            // Only the first min(8, size) entries are checked, so an empty table counts as
            // plaintext.
            int n = (int)Math.Min(8u, _hashTableSize);
            for (int i = 0; i < n; i++)
            {
                ushort lang = BitConverter.ToUInt16(t, i * 16 + 10);
                uint block = BitConverter.ToUInt32(t, i * 16 + 12);
                // 0xFFFFFFFF marks an empty slot and carries no block index to check.
                if (block == 0xFFFFFFFF) continue;
                if (block >= _blockTableSize || lang > 2) return false;
            }
            return true;
        }

        /// 看前 8 个块表项的大小字段是否落在 (0, 2³¹] 内，是就当作未加密
        private bool SaneBlock(byte[] t)
        {
            // Reads the dword at +8 of each entry; zero or anything above 2^31 is taken as a sign
            // of encryption.
            int n = (int)Math.Min(8u, _blockTableSize);
            for (int i = 0; i < n; i++)
            {
                uint csize = BitConverter.ToUInt32(t, i * 16 + 8);
                if (csize == 0 || csize > 2147483648u) return false;
            }
            return true;
        }

        /// 按名字找块索引。先按步长探测，再线性探测，都没找到就全表扫描
        public int Find(string name)
        {
            // h1 and h2 must both match the entry's words at +0 and +4; h0 only picks the starting
            // slot.
            uint h1 = HashString(name, 1);
            uint h2 = HashString(name, 2);
            uint h0 = HashString(name, 0);
            uint sz = _hashTableSize;
            if (sz == 0) return -1;
            uint start = h0 % sz;
            // Step lies in 1..sz-1; e.g. sz=16, h0=37 gives start 5 and step 1+37%15=8, so probing
            // visits 5, 13, 5, … until an empty slot, a match or sz iterations.
            uint step = sz > 1 ? 1 + (h0 % (sz - 1)) : 1;

            // ① 按步长探测
            uint cur = start;
            for (uint i = 0; i < sz; i++)
            {
                int off = (int)cur * 16;
                uint blockPos = BitConverter.ToUInt32(_hashTable, off + 12);
                // An empty slot ends this probe chain.
                if (blockPos == 0xFFFFFFFF) break;
                if (BitConverter.ToUInt32(_hashTable, off) == h1 &&
                    BitConverter.ToUInt32(_hashTable, off + 4) == h2) return (int)blockPos;
                cur = (cur + step) % sz;
            }

            // ② 从槽位线性探测
            for (uint i = 0; i < sz; i++)
            {
                // Walks forward from the same start slot with wraparound, stopping at an empty
                // slot.
                int off = (int)((start + i) % sz) * 16;
                uint blockPos = BitConverter.ToUInt32(_hashTable, off + 12);
                if (blockPos == 0xFFFFFFFF) break;
                if (BitConverter.ToUInt32(_hashTable, off) == h1 &&
                    BitConverter.ToUInt32(_hashTable, off + 4) == h2) return (int)blockPos;
            }

            // ③ 慢路：全表扫描
            for (uint i = 0; i < sz; i++)
            {
                // Last resort: visits every slot, skips empty ones and returns the first match in
                // slot order, so a miss costs up to three passes.
                int off = (int)i * 16;
                if (BitConverter.ToUInt32(_hashTable, off + 12) == 0xFFFFFFFF) continue;
                if (BitConverter.ToUInt32(_hashTable, off) == h1 &&
                    BitConverter.ToUInt32(_hashTable, off + 4) == h2) return (int)BitConverter.ToUInt32(_hashTable, off + 12);
            }
            return -1;
        }

        public bool Has(string name) { return Find(name) >= 0; }

        /// 上一次 Extract 解出的数据是否比应有长度短
        public bool LastIncomplete { get; private set; }

        /// 诊断用：列出块表项信息和前几个扇区的解压情况
        public string BlockInfo(string name)
        {
            // Unlike Extract, no exists-flag check, so entries whose high flag bit is clear are
            // still described; null only when no index is found.
            int idx = Find(name);
            if (idx < 0 || (uint)idx >= _blockTableSize) return null;

            // MPQ 块表项：DWORD 偏移 + DWORD 压缩大小 + DWORD 未压缩大小 + DWORD 标志。
            int b = idx * 16;
            uint offset = BitConverter.ToUInt32(_blockTable, b);
            uint csize = BitConverter.ToUInt32(_blockTable, b + 4);
            uint usize = BitConverter.ToUInt32(_blockTable, b + 8);
            uint flags = BitConverter.ToUInt32(_blockTable, b + 12);
            bool enc = (flags & 0x00010000) != 0;
            bool fixk = (flags & 0x00020000) != 0;
            bool single = (flags & 0x01000000) != 0;
            bool comp = (flags & 0x00000200) != 0 || (flags & 0x00000100) != 0;

            long dataPos = offset + _base;
            // Reads at most csize bytes and never past the end of the file; an offset beyond the
            // end yields an empty array.
            byte[] raw = ReadAt(dataPos, (int)Math.Min(csize, Math.Max(0L, _fs.Length - dataPos)));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("flags=0x{0:X8} compSize={1} fileSize={2} 加密={3} FIX_KEY={4} 压缩={5} 单块={6}",
                flags, csize, usize, enc, fixk, comp, single));
            // 密钥用的是不含路径的文件名
            string key = name;
            // Only backslash splits the path here, although HashString treats '/' as '\\' when
            // hashing.
            int slash = name.LastIndexOf('\\');
            if (slash >= 0) key = name.Substring(slash + 1);
            uint key2 = HashString(key, 3);
            // e.g. hash 0x100, offset 0x20, usize 0x5 gives (0x120) ^ 0x5 = 0x125.
            if (fixk) key2 = (key2 + offset) ^ usize;
            sb.AppendLine(string.Format("    文件名key=0x{0:X8}（FIX 后）", key2));

            if (single || !comp)
            {
                sb.AppendLine("    非分扇区存储，直接解");
                return sb.ToString();
            }
            // Ceiling division, e.g. usize 10000 with 4096-byte sectors gives 3 sectors and a
            // 16-byte offset table (one entry per sector plus an end entry).
            long sectors = ((long)usize + _blockSize - 1) / _blockSize;
            long sotLong = 4 * (sectors + 1);
            if (sotLong > raw.Length)
            {
                sb.AppendLine(string.Format("    扇区数={0} 表长={1} 超出数据长度 {2}", sectors, sotLong, raw.Length));
                return sb.ToString();
            }
            int sot = (int)sotLong;
            // The offset table is decrypted with key2-1, while sector k uses key2+k.
            byte[] tbl = enc ? Decrypt(Sub(raw, 0, sot), key2 - 1) : Sub(raw, 0, sot);
            sb.AppendLine(string.Format("    扇区数={0} 表长={1} 块大小={2}", sectors, sot, _blockSize));
            for (long k = 0; k < sectors && k < 8; k++)
            {
                uint si = BitConverter.ToUInt32(tbl, (int)(k * 4));
                uint sn = BitConverter.ToUInt32(tbl, (int)(k * 4 + 4));
                byte[] d = Sub(raw, (int)si, (int)(sn - si));
                if (enc) d = Decrypt(d, key2 + (uint)k);
                // The last sector holds the remainder, e.g. 10000 - 2*4096 = 1808.
                int expect = (int)Math.Min(_blockSize, usize - k * _blockSize);
                byte first = d.Length > 0 ? d[0] : (byte)0;
                byte[] dec = Decompress(d, flags, expect);
                sb.AppendLine(string.Format("    扇区{0}: 压缩后={1} 期望={2} 首字节=0x{3:X2} 前4字节={4} -> 解出 {5}",
                    k, d.Length, expect, first, BitConverter.ToString(d, 0, Math.Min(4, d.Length)).Replace("-", " "), dec.Length));
            }
            // Runs the real extraction as well, which also resets and updates LastIncomplete.
            byte[] full = Extract(name);
            sb.AppendLine(string.Format("    整体解出 {0} 字节（文件里写着 {1}）", full == null ? -1 : full.Length, usize));
            return sb.ToString();
        }

        /// 按名字提取文件内容；找不到或已删除时返回 null
        public byte[] Extract(string name)
        {
            // Cleared first so the flag always describes this call only.
            LastIncomplete = false;
            int idx = Find(name);
            if (idx < 0 || (uint)idx >= _blockTableSize) return null;

            // MPQ 块表项：DWORD 偏移 + DWORD 压缩大小 + DWORD 未压缩大小 + DWORD 标志。
            int b = idx * 16;
            uint offset = BitConverter.ToUInt32(_blockTable, b);
            uint csize = BitConverter.ToUInt32(_blockTable, b + 4);
            uint usize = BitConverter.ToUInt32(_blockTable, b + 8);
            uint flags = BitConverter.ToUInt32(_blockTable, b + 12);

            // The high flag bit must be set; without it the entry counts as absent or deleted.
            if ((flags & 0x80000000) == 0) return null; // 不存在/删除
            // Needed because usize is later cast to int for Trim and the expected lengths.
            if (usize > int.MaxValue) return null;

            bool enc = (flags & 0x00010000) != 0;
            bool fixk = (flags & 0x00020000) != 0; // FIX_KEY：密钥先加 blockOffset 再异或 usize
            bool single = (flags & 0x01000000) != 0;
            bool comp = (flags & 0x00000200) != 0 || (flags & 0x00000100) != 0;

            long dataPos = offset + _base;
            byte[] raw = ReadAt(dataPos, (int)Math.Min(csize, Math.Max(0L, _fs.Length - dataPos)));
            // 密钥用的是不含路径的文件名
            string key = name;
            int slash = name.LastIndexOf('\\');
            if (slash >= 0) key = name.Substring(slash + 1);
            uint key2 = HashString(key, 3);
            if (fixk) key2 = (key2 + offset) ^ usize;

            // 非压缩文件：分扇区存储时每个扇区用 key2 + 扇区号解密
            if (!comp && enc && !single)
            {
                MemoryStream us = new MemoryStream();
                for (long i = 0; i * _blockSize < raw.Length; i++)
                {
                    byte[] s = Decrypt(Sub(raw, (int)(i * _blockSize), (int)_blockSize), key2 + (uint)i);
                    us.Write(s, 0, s.Length);
                }
                return Trim(us.ToArray(), (int)usize);
            }
            // Uncompressed, stored in one piece: decrypted as a whole with key2, then cut to
            // usize.
            if (!comp) return Trim(enc ? Decrypt(raw, key2) : raw, (int)usize);
            // 非分扇区存储（FLAG_SINGLE_UNIT=0x01000000）：整块一次解压
            if (single)
            {
                // Compressed as a single unit with no sector table; the whole block is decrypted
                // with key2 and expanded once.
                byte[] blk = Decompress(enc ? Decrypt(raw, key2) : raw, flags, (int)usize);
                if (blk.Length < usize) LastIncomplete = true;
                return blk;
            }

            long sectors = ((long)usize + _blockSize - 1) / _blockSize;
            long sotLong = 4 * (sectors + 1);
            // A sector table longer than the bytes actually read cannot be used, so extraction
            // fails with null.
            if (sotLong > raw.Length) return null;
            int sot = (int)sotLong;
            byte[] tbl = enc ? Decrypt(Sub(raw, 0, sot), key2 - 1) : Sub(raw, 0, sot);

            List<byte[]> parts = new List<byte[]>();
            for (long i = 0; i < sectors; i++)
            {
                uint start = BitConverter.ToUInt32(tbl, (int)(i * 4));
                uint end = BitConverter.ToUInt32(tbl, (int)(i * 4 + 4));
                // Sub clamps bad ranges, so a corrupt table gives a short or empty sector instead
                // of an exception.
                byte[] d = Sub(raw, (int)start, (int)(end - start));
                if (enc) d = Decrypt(d, key2 + (uint)i);
                int expect = (int)Math.Min(_blockSize, usize - i * _blockSize);
                // end-start 不小于这个扇区应有的长度意味「这个扇区没压缩」
                if (end - start >= expect) { parts.Add(Trim(d, expect)); continue; }
                byte[] dec = Decompress(d, flags, expect);
                if (dec.Length < expect) LastIncomplete = true;
                parts.Add(dec);
            }
            // Sectors are concatenated in order and the result is cut to usize.
            MemoryStream ms = new MemoryStream();
            foreach (byte[] p in parts) ms.Write(p, 0, p.Length);
            return Trim(ms.ToArray(), (int)usize);
        }

        /// <summary>
        /// Clamps off into [0, length] and shortens len to what remains, e.g. 10 bytes, off 8, len
        /// 5 gives 2 bytes; bad ranges never throw.
        /// </summary>
        private static byte[] Sub(byte[] b, int off, int len)
        {
            if (off < 0) off = 0;
            if (off > b.Length) off = b.Length;
            if (len < 0 || (long)off + len > b.Length) len = Math.Max(0, b.Length - off);
            byte[] r = new byte[len];
            Array.Copy(b, off, r, 0, len);
            return r;
        }

        private static byte[] Trim(byte[] b, int len)
        {
            // Returns the same array when lengths already match; a shorter input is never padded.
            if (b.Length == len) return b;
            byte[] r = new byte[Math.Min(len, b.Length)];
            Array.Copy(b, r, r.Length);
            return r;
        }

        /// 按首字节选择解压方式：0x02=deflate, 0x08=PKWARE Implode；
        /// 只有 IMPLODE 标志（0x100）时扇区没有首字节，整段按 PKWARE 解。
        /// 解不出来时原样返回（截到期望长度）
        private static byte[] Decompress(byte[] buf, uint flags, int expect)
        {
            if (buf.Length == 0) return new byte[0];
            // Without the 0x200 flag there is no method byte, and the whole buffer is treated as
            // method 0x08.
            bool implode = (flags & 0x00000200) == 0;
            byte method = implode ? (byte)0x08 : buf[0];
            byte[] body = implode ? buf : Sub(buf, 1, buf.Length - 1);
            try
            {
                // The two bytes after the method byte are skipped as the zlib header; no trailing
                // checksum is checked.
                if (method == 0x02)
                {
                    // 跳过 2 字节 zlib 头，用 DeflateStream 解 raw deflate
                    using (MemoryStream ms = new MemoryStream(Sub(body, 2, body.Length - 2)))
                    using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                    {
                        MemoryStream outs = new MemoryStream();
                        byte[] chunk = new byte[4096];
                        int n;
                        // Asks only for the bytes still missing, so output never exceeds expect
                        // even if the stream holds more.
                        while (outs.Length < expect &&
                               (n = ds.Read(chunk, 0, (int)Math.Min(chunk.Length, expect - outs.Length))) > 0)
                            outs.Write(chunk, 0, n);
                        return Trim(outs.ToArray(), expect);
                    }
                }
                if (method == 0x08)
                {
                    // A null result falls through to the raw-bytes fallback below.
                    byte[] r = PkwareExplode(body, expect);
                    if (r != null) return r;
                }
            }
            catch { }
            // Any exception or unknown method returns the input (method byte included) cut to
            // expect, so callers always get an array, never null.
            return Sub(buf, 0, Math.Min(expect, buf.Length));
        }

        /// PKWARE Implode 解压：目前只读取头部和码长表，不产出数据，
        /// 始终返回 null，由调用方回退
        private static byte[] PkwareExplode(byte[] input, int expect)
        {
            int cap = Math.Max(expect, 1);
            byte[] outBuf = new byte[cap];
            int inPos = 0;
            int bitBuf = 0, bitCnt = 0;

            // Takes bits least-significant first from each input byte; -1 means input is
            // exhausted.
            Func<int> getBit = () =>
            {
                if (bitCnt == 0)
                {
                    if (inPos >= input.Length) return -1;
                    bitBuf = input[inPos++];
                    bitCnt = 8;
                }
                int r = bitBuf & 1;
                bitBuf >>= 1;
                bitCnt--;
                return r;
            };
            // Builds an n-bit value low bit first; running out of input throws, and the catch
            // below turns that into null.
            Func<int, int> getN = n =>
            {
                int v = 0;
                for (int i = 0; i < n; i++)
                {
                    int bit = getBit();
                    if (bit < 0) throw new EndOfStreamException();
                    v |= bit << i;
                }
                return v;
            };

            try
            {
                // Header order: one flag bit that decides whether the 256 literal lengths are
                // present, then 8 bits of dictionary size.
                bool lit = getBit() == 1;
                int dictBits = getN(8);
                if (dictBits < 4 || dictBits > 6) return null; // 字典位数只允许 4~6

                // 16 组码长，每组 2 bit
                int[] lenB = new int[16];
                int lenCount = 0;
                for (int i = 0; i < 16; i++) { lenB[i] = getN(2) + 1; lenCount += lenB[i]; }

                // literal 码长表（仅 lit==1）
                int[] litLen = new int[256];
                if (lit)
                {
                    for (int i = 0; i < 256; i++) litLen[i] = getN(2) + 1;
                }

                int[] distLen = new int[64];
                int distN = 0;
                for (int i = 0; i < 64; i++) { distLen[i] = getN(2) + 1; distN += distLen[i]; }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Exceptions from closing the stream are swallowed, so Dispose never throws.
        /// </summary>
        public void Dispose() { try { _fs.Dispose(); } catch { } }
    }
}

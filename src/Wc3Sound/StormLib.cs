/*
 * Wraps native StormLib calls to read whole files out of MPQ archives. The constructor probes
 * whether the library loads. Extract opens each archive on first use, caches its handle, then
 * opens, sizes, reads and closes the inner file. Archive handles stay open across calls until
 * Dispose closes every non-zero one and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Wc3Sound
{
    /// 调用原生 StormLib（stormlib.dll；Linux 上是 Debian 的 libstorm9）解 MpqArchive 解不了的文件：
    /// PKWARE Implode、Huffman、ADPCM、bzip2。打开过的包一直开着，直到 Dispose
    internal sealed class StormLib : IDisposable
    {
        private const uint ReadOnly = 0x00000100;   // STREAM_FLAG_READ_ONLY
        /// <summary>
        /// Search scope telling SFileOpenFileEx to look inside the given archive.
        /// </summary>
        private const uint FromMpq = 0;             // SFILE_OPEN_FROM_MPQ

        // 包路径在 Windows 版里是 UTF-16，在 Linux 版里是 UTF-8：CharSet.Auto 各取所需
        [DllImport("stormlib.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileOpenArchive(string mpqName, uint priority, uint flags, out IntPtr mpq);

        /// <summary>
        /// Inner file names are passed as ANSI strings on every platform.
        /// </summary>
        [DllImport("stormlib.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileOpenFileEx(IntPtr mpq, string fileName, uint searchScope, out IntPtr file);

        /// <summary>
        /// Returns the low 32 bits of the size and puts the high 32 bits in fileSizeHigh.
        /// </summary>
        [DllImport("stormlib.dll")]
        private static extern uint SFileGetFileSize(IntPtr file, out uint fileSizeHigh);

        [DllImport("stormlib.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileReadFile(IntPtr file, byte[] buffer, uint toRead, out uint read, IntPtr overlapped);

        [DllImport("stormlib.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileCloseFile(IntPtr file);

        [DllImport("stormlib.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SFileCloseArchive(IntPtr mpq);

        // 包路径 → 句柄；打不开的包记为 IntPtr.Zero，不再重试
        private readonly Dictionary<string, IntPtr> _archives = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When false, Extract returns null for every call.
        /// </summary>
        public bool Available { get; private set; }

        public StormLib()
        {
            // 关一个空句柄只会返回 false；载不进库时这里抛 DllNotFoundException / EntryPointNotFoundException
            try { SFileCloseArchive(IntPtr.Zero); Available = true; }
            catch (Exception) { Available = false; }
        }

        /// 取出整个文件；包或文件打不开时返回 null
        public byte[] Extract(string mpqPath, string internalPath)
        {
            if (!Available) return null;
            IntPtr mpq;
            if (!_archives.TryGetValue(mpqPath, out mpq))
            {
                // 不存在的包不交给 StormLib：libstorm 9.22 打开失败时会关掉 0 号文件描述符，Mono 随后打开文件就崩溃
                if (!File.Exists(mpqPath) || !SFileOpenArchive(mpqPath, 0, ReadOnly, out mpq)) mpq = IntPtr.Zero;
                // Failures are cached as well, so an archive that was missing or unopenable stays
                // unreadable for this instance even if it appears later.
                _archives[mpqPath] = mpq;
            }
            IntPtr file;
            // An open failure returns here, before the try, so the finally only closes handles
            // that were actually opened.
            if (mpq == IntPtr.Zero || !SFileOpenFileEx(mpq, internalPath, FromMpq, out file)) return null;
            try
            {
                uint high;
                uint size = SFileGetFileSize(file, out high);
                // 0xFFFFFFFF is the size function's failure value; a non-zero high part means the
                // file is 4 GiB or larger, which is also rejected.
                if (size == 0xFFFFFFFF || high != 0) return null;
                byte[] buf = new byte[size];
                uint read;
                // A short read counts as failure, so partial data is never returned.
                if (!SFileReadFile(file, buf, size, out read, IntPtr.Zero) || read != size) return null;
                return buf;
            }
            finally { SFileCloseFile(file); }
        }

        public void Dispose()
        {
            foreach (IntPtr mpq in _archives.Values)
                if (mpq != IntPtr.Zero) SFileCloseArchive(mpq);
            // Emptying the cache keeps a second Dispose from closing handles twice.
            _archives.Clear();
        }
    }
}

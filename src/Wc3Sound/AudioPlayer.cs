/*
 * Plays one sound at a time from a byte buffer: WAV data goes straight from memory to SoundPlayer,
 * and any other extension is first written to a uniquely named temp file. That file is opened
 * through MCI (mciSendString), or through WPF MediaPlayer if the MCI open fails. Play always calls
 * Stop first, and Stop tears down whatever player, MCI alias and temp file the instance fields
 * hold, so those fields describe only the current sound. Backend records which path started
 * playback. The static Test opens a file through MCI and MediaPlayer separately, without playing
 * it, and returns a text report.
 */
using System;
using System.IO;
using System.Text;
using System.Media;
using System.Runtime.InteropServices;

namespace Wc3Sound
{
    // --------------------------------------------------------------
    // 音频播放器
    //     .wav            → SoundPlayer（.NET 自带，直接从内存放）
    //   其它格式先写成磁盘临时文件再播：
    //     .mid / .mp3 / .m4a  → Windows 多媒体控制接口 mciSendString
    //     万一不行          → WPF 的 MediaPlayer（能放，但偶尔不支持 MIDI）
    // --------------------------------------------------------------
    internal sealed class AudioPlayer : IDisposable
    {
        /// <summary>
        /// Base MCI alias; each MCI open in Play appends the next number from _seq, so the third
        /// open in the process uses "wc3sb3".
        /// </summary>
        private const string Alias = "wc3sb";
        /// <summary>
        /// Static and never reset, so aliases stay distinct across all instances for the life of
        /// the process.
        /// </summary>
        private static int _seq;
        /// <summary>
        /// Alias used by the latest MCI open, which Stop closes; before any open it is the bare
        /// base alias.
        /// </summary>
        private string _alias = Alias;
        private SoundPlayer _sp;
        private System.Windows.Media.MediaPlayer _mp;
        /// <summary>
        /// Temp file of the current non-WAV sound, or null when there is none; Stop deletes it and
        /// clears this field.
        /// </summary>
        private string _temp;
        /// <summary>
        /// Label of the backend that last started playback, for display; Stop leaves it unchanged.
        /// </summary>
        public string Backend = "";

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string cmd, StringBuilder ret, int retLen, IntPtr hwnd);

        /// <summary>
        /// Maps an extension to an MCI device type, ignoring case and treating null as empty; any
        /// extension not listed also falls through to mpegvideo.
        /// </summary>
        public static string MciTypeOf(string ext)
        {
            ext = (ext ?? "").ToLowerInvariant();
            if (ext == ".mid" || ext == ".midi") return "sequencer";  // MIDI
            if (ext == ".wav") return "waveaudio";
            if (ext == ".mp3" || ext == ".m4a" || ext == ".wma" || ext == ".aac") return "mpegvideo";
            return "mpegvideo";
        }

        /// <summary>传进来的是 Read() 取出的数据和内部路径。返回空串=没报错（可能仍没声音，用诊断按钮看）。</summary>
        public string Play(byte[] bytes, string fileName)
        {
            // Releases the previous sound's player, MCI alias and temp file before anything new is
            // opened.
            Stop();
            if (bytes == null || bytes.Length == 0)
                return "文件是空的";
            string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();

            // WAV：直接从内存放
            if (ext == ".wav")
            {
                try
                {
                    // SoundPlayer reads directly from the MemoryStream, so WAV playback needs no
                    // temp file.
                    _sp = new SoundPlayer(new MemoryStream(bytes));
                    _sp.Play();
                    Backend = "wav(内存)";
                    return "";
                }
                catch (Exception ex) { return "WAV 播放失败：" + ex.Message; }
            }

            // 其它：写临时文件再播
            try
            {
                // Eight hex characters from a new GUID keep successive plays from reusing a file
                // name, and the original extension is kept on the file, e.g. "wc3sb_1a2b3c4d.mid".
                _temp = Path.Combine(Path.GetTempPath(), "wc3sb_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);
                File.WriteAllBytes(_temp, bytes);
            }
            catch (Exception ex) { return "写临时文件失败：" + ex.Message; }

            string type = MciTypeOf(ext);

            // 1) mciSendString
            {
                // The shared counter is incremented before use, so the first open in the process
                // gets "wc3sb1".
                _alias = Alias + ++_seq;
                // The path is quoted because temp paths can contain spaces; a return of 0 means
                // MCI opened the device, and any other value is its error code.
                int r = mciSendString("open \"" + _temp + "\" type " + type + " alias " + _alias, null, 0, IntPtr.Zero);
                if (r == 0)
                {
                    // Without "wait", play returns at once, and the sound keeps going until Stop
                    // closes the alias.
                    mciSendString("play " + _alias, null, 0, IntPtr.Zero);
                    Backend = "MCI/" + type;
                    return "";
                }
                // Saved so that, if the fallback also throws, the message still carries the MCI
                // error code.
                string mciError = "MCI(" + type + ") 打开失败 err=" + r + "；";

                // 2) WPF MediaPlayer 兜底（它能解 mp3/m4a，对 MIDI 不一定行）
                try
                {
                    _mp = new System.Windows.Media.MediaPlayer();
                    // Open and Play return before the media has loaded, so the empty result below
                    // only means no exception was thrown.
                    _mp.Open(new Uri(_temp));
                    _mp.Play();
                    Backend = "MediaPlayer";
                    return "";
                }
                catch (Exception ex) { return mciError + "MediaPlayer 也不行：" + ex.Message; }
            }
        }

        /// <summary>
        /// Each teardown step has its own try/catch, so one backend that throws cannot stop the
        /// others or keep the temp file from being deleted.
        /// </summary>
        public void Stop()
        {
            try { if (_sp != null) { _sp.Stop(); _sp.Dispose(); _sp = null; } } catch { }
            try { if (_mp != null) { _mp.Stop(); _mp.Close(); _mp = null; } } catch { }
            try
            {
                // Runs even if no MCI device was opened; MCI then just returns an error code,
                // which is ignored.
                mciSendString("stop " + _alias, null, 0, IntPtr.Zero);
                mciSendString("close " + _alias, null, 0, IntPtr.Zero);
                // When the current alias is numbered, the bare base alias is also stopped and
                // closed.
                if (_alias != Alias) { mciSendString("stop " + Alias, null, 0, IntPtr.Zero); }
                if (_alias != Alias) { mciSendString("close " + Alias, null, 0, IntPtr.Zero); }
            }
            catch { }
            // Delete failures are swallowed; the file then stays in the temp folder, but _temp is
            // still cleared.
            try { if (_temp != null && File.Exists(_temp)) File.Delete(_temp); } catch { }
            _temp = null;
        }

        public void Dispose() { Stop(); }

        /// <summary>诊断：把一个文件用各种方式试一遍，返回可读结果。</summary>
        public static string Test(byte[] bytes, string fileName)
        {
            // Report lines: name and size, then the MCI result with its length and mode status,
            // then the MediaPlayer result with its duration.
            StringBuilder sb = new StringBuilder();
            string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            sb.AppendLine("文件 " + fileName + "  " + (bytes == null ? 0 : bytes.Length) + " 字节");
            if (bytes == null || bytes.Length == 0) { sb.AppendLine("  (取不到数据)"); return sb.ToString(); }

            // A fixed file name and the fixed alias "wc3sbtest" differ from the names Play uses,
            // so a test does not touch the sound now playing.
            string tmp = Path.Combine(Path.GetTempPath(), "wc3sbtest" + ext);
            File.WriteAllBytes(tmp, bytes);
            string type = MciTypeOf(ext);

            int r = mciSendString("open \"" + tmp + "\" type " + type + " alias wc3sbtest", null, 0, IntPtr.Zero);
            if (r == 0)
            {
                StringBuilder ln = new StringBuilder(128);
                // Status replies are written into the 128-character buffers; their return codes
                // are not checked, so a failed query prints as empty text.
                mciSendString("status wc3sbtest length", ln, 128, IntPtr.Zero);
                StringBuilder md = new StringBuilder(128);
                mciSendString("status wc3sbtest mode", md, 128, IntPtr.Zero);
                sb.AppendLine("  MCI/" + type + " : OK   length=" + ln + "  方式=" + md);
                mciSendString("close wc3sbtest", null, 0, IntPtr.Zero);
            }
            else sb.AppendLine("  MCI/" + type + " : 失败 err=" + r);

            try
            {
                var mp = new System.Windows.Media.MediaPlayer();
                mp.Open(new Uri(tmp));
                DateTime start = DateTime.Now;
                // Polls for up to 1500 ms, because NaturalDuration only has a TimeSpan after the
                // asynchronous open has finished.
                while (!mp.NaturalDuration.HasTimeSpan && (DateTime.Now - start).TotalMilliseconds < 1500)
                {
                    // 边等边处理消息：MediaPlayer 的异步打开要靠本线程的消息循环才能完成
                    System.Windows.Forms.Application.DoEvents();
                    // The short sleep keeps the wait loop from spinning at full CPU between
                    // message pumps.
                    System.Threading.Thread.Sleep(10);
                }
                sb.AppendLine("  MediaPlayer : " + (mp.NaturalDuration.HasTimeSpan ? "OK  时长=" + mp.NaturalDuration.TimeSpan.TotalSeconds.ToString("0.0") + "s" : "打不开（拿不到时长）"));
                mp.Close();
            }
            catch (Exception ex) { sb.AppendLine("  MediaPlayer : 异常 " + ex.Message); }
            try { File.Delete(tmp); } catch { }

            return sb.ToString();
        }
    }
}

/*
 * Checks for a newer version by downloading a plain-text manifest from the UpdateUrl setting and
 * comparing its first line with the assembly version. CheckInteractively runs on the calling
 * thread and reports every outcome in a dialog. AttachToForm fetches on a thread-pool thread and
 * marshals only a newer-version result back to the form. Both reload settings first, and Offer
 * opens the download page only after a Yes.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Wc3Sound
{
    /// 检查更新：设置文件里 UpdateUrl 指向一个纯文本清单，第一行是最新版本号，第二行是下载页地址
    internal static class Updater
    {
        private const string Caption = "检查更新";

        /// 正在运行的版本 = 程序集版本
        private static Version Current { get { return typeof(Updater).Assembly.GetName().Version; } }

        /// 取清单：返回最新版本号，page 是下载页（清单没写就用清单地址）
        private static Version Fetch(string url, out string page)
        {
            string[] m;
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
                m = wc.DownloadString(url).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            page = m.Length > 1 ? m[1].Trim() : url;
            // Text that is not a version, such as "v1.2", throws here and is caught by the
            // callers.
            return new Version(m[0].Trim());
        }

        /// 「检查更新」按钮：结果总用对话框告诉用户
        public static void CheckInteractively(IWin32Window owner)
        {
            // Reloads so that a URL added to the file while the program runs is picked up.
            Settings.Load();
            string url = Settings.UpdateUrl;
            if (url == null)
            {
                MessageBox.Show(owner, "还没有设置更新地址：在设置文件里加一行 UpdateUrl=清单地址。\r\n\r\n设置文件：" + Settings.FilePath,
                    Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string page;
            Version latest;
            try
            {
                latest = Fetch(url, out page);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "检查更新失败：" + ex.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (latest > Current) Offer(owner, latest, page);
            else MessageBox.Show(owner, "已经是最新版本（" + Current + "）。", Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// 窗口显示后在后台悄悄查一次；只有发布了新版本才在窗口线程上问一次，失败不打扰
        public static void AttachToForm(Form form)
        {
            Settings.Load();
            string url = Settings.UpdateUrl;
            if (url == null) return;
            // Any network or parse failure is swallowed by the empty catch, so the background
            // check stays silent.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string page;
                    Version latest = Fetch(url, out page);
                    if (latest > Current)
                        form.BeginInvoke((MethodInvoker)delegate { Offer(form, latest, page); });
                }
                catch { }
            });
        }

        private static void Offer(IWin32Window owner, Version latest, string page)
        {
            string text = string.Format("有新版本 {0}（当前 {1}）。\r\n\r\n打开下载页吗？\r\n{2}", latest, Current, page);
            if (MessageBox.Show(owner, text, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            // Hands the page text to the shell, so a URL opens in the default browser.
            try { Process.Start(page); }
            catch (Exception ex) { MessageBox.Show(owner, "打不开下载页：" + ex.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}

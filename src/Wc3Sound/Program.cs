/*
 * Starts the app by setting up UI scaling, then runs the main window, passing whether any argument
 * equals /noupdate, ignoring case.
 */
using System;
using System.Windows.Forms;

namespace Wc3Sound
{
    internal static class Program
    {
        /// 入口：Wc3Sound.exe [/noupdate]（/noupdate = 启动时不悄悄检查更新）
        [STAThread]
        private static void Main(string[] args)
        {
            UiScale.Init();
            Application.EnableVisualStyles();
            bool noUpdate = Array.Exists(args, a => string.Equals(a, "/noupdate", StringComparison.OrdinalIgnoreCase));
            Application.Run(new MainForm(noUpdate));
        }
    }
}

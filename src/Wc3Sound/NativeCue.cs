/*
 * Puts grey placeholder text into a WinForms TextBox by sending a Win32 edit-control message to
 * its window handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Wc3Sound
{
    /// 文本框的占位提示文字
    internal static class NativeCue
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// EM_SETCUEBANNER=0x1501：空框里的暗色提示，wParam=1 时获得焦点也显示
        public static void SetCue(TextBox box, string text)
        {
            // Any failure, such as user32 being unavailable, is swallowed and the box simply shows
            // no cue.
            try { SendMessage(box.Handle, 0x1501, (IntPtr)1, text); } catch { }
        }
    }
}

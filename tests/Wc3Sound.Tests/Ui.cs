/*
 * All yields every control below a root in pre-order; Find and Button filter that sequence and
 * throw when nothing matches. WaitFor and OnModal keep the test on the UI thread, either pumping
 * messages or using a WinForms timer that fires inside the modal loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Wc3Sound.Tests
{
    /// 窗口测试都在这一个不并行的集合里（Xvfb 下的 Mono WinForms）
    [CollectionDefinition("Window", DisableParallelization = true)]
    public class WindowCollection { }

    /// 在 Controls 树里找控件、等事件处理完、应答模态框
    internal static class Ui
    {
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            return All(root).OfType<T>().First(c => match == null || match(c));
        }

        public static Button Button(Control root, string text)
        {
            return Find<Button>(root, b => b.Text == text);
        }

        public static void WaitFor(Func<bool> done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Pumps messages every 20 ms for up to 15 seconds, then asserts, so a timeout fails
            // the test instead of hanging it.
            while (!done() && sw.ElapsedMilliseconds < 15000) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(done());
        }

        /// 执行 open；其间第一个弹出的模态窗交给 act 处理。返回它的文字（消息框是消息正文）
        public static string OnModal(Action open, Action<Form> act)
        {
            string text = null;
            // A WinForms timer ticks on the UI thread, so it still fires while open() sits inside
            // the modal dialog's message loop.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible);
                if (f == null) return;
                t.Stop();
                // A form with a private msgbox_text field is treated as a message box and its body
                // is returned; any other form gives its title.
                FieldInfo msg = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                text = msg != null ? (string)msg.GetValue(f) : f.Text;
                act(f);
            };
            t.Start();
            open();
            // By the time open returns the modal is closed; text is still null if no modal
            // appeared, and that fails the assertion.
            t.Dispose();
            Assert.NotNull(text);
            return text;
        }

        /// 消息框按「否」关掉
        public static string MessageOf(Action open)
        {
            return OnModal(open, f => f.DialogResult = DialogResult.No);
        }
    }
}

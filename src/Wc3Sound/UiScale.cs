/*
 * Derives one process-wide factor and uses it to convert font sizes and control geometry. Init
 * sets Factor once: it uses the WMC_UI_SCALE variable if that parses to a positive number,
 * otherwise the screen DPI, and clamps the result to 1–2.5. Factor stays 1 until Init runs.
 * LayoutScale is derived from Pt and drives Zoom and ZoomForm.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Wc3Sound
{
    /// 高 DPI / 文字缩放自适应。以 96dpi 为基准算出一个整体倍率，
    /// 字体和控件尺寸都经过它换算。
    internal static class UiScale
    {
        private static bool _done;
        public static float Factor = 1f;

        /// 进程未声明 DPI 感知时系统会虚拟化 DPI，此时直接按 1 倍处理
        [DllImport("shcore.dll")]
        private static extern int GetProcessDpiAwareness(IntPtr h, out int v);

        public static void Init()
        {
            if (_done) return;
            _done = true;
            float f = 0f;
            try
            {
                string env = Environment.GetEnvironmentVariable("WMC_UI_SCALE");
                if (!string.IsNullOrEmpty(env))
                    float.TryParse(env, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
            }
            catch { }
            // An absent, unparsable or non-positive override leaves f at 0 or below, so control
            // goes to the DPI path.
            if (f <= 0f)
            {
                // 环境变量没给出倍率时，按屏幕 DPI 计算
                try
                {
                    int dpi;
                    // A DPI-aware process on a 144 dpi screen gets 144/96 = 1.5; any exception,
                    // such as shcore.dll being missing, falls back to 1.
                    if (GetProcessDpiAwareness(IntPtr.Zero, out dpi) == 0 && dpi == 0) { f = 1f; }
                    else { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { f = g.DpiX / 96f; } }
                }
                catch { f = 1f; }
            }
            if (f < 1f) f = 1f;
            if (f > 2.5f) f = 2.5f;
            Factor = f;
        }

        /// 给文字用的有效点数。≤9.6 的小字号多长 1 个点，
        /// 再整体乘上 DPI 倍率。
        public static float Pt(float pt)
        {
            // At Factor 1.5, 9pt becomes (9+1)*1.5 = 15 and 12pt becomes 12*1.5 = 18.
            return (pt <= 9.6f ? pt + 1f : pt) * Factor;
        }

        /// 给「不是字体」的尺寸用的倍率：图标、控件间距这些按 9pt 文字的放大比例一起变大
        public static float LayoutScale { get { return Pt(9f) / 9f; } }

        /// 按 Pt 换算点数后创建字体
        public static Font F(string family, float pt)
        {
            return new Font(family, Pt(pt));
        }

        public static Font F(string family, float pt, FontStyle style)
        {
            return new Font(family, Pt(pt), style);
        }

        /// 按 LayoutScale 递归缩放所有子控件的位置和尺寸
        public static void Zoom(Control root)
        {
            // At Factor 1.5, LayoutScale is 15/9 ≈ 1.667, so a child at x=18 moves to 30. Bounds
            // are parent-relative, so each control is scaled before its own children, and a
            // failure on one control still lets its children be scaled.
            if (root == null || LayoutScale == 1f) return;
            foreach (Control c in root.Controls)
            {
                try
                {
                    c.Bounds = new Rectangle(
                        (int)Math.Round(c.Left * LayoutScale),
                        (int)Math.Round(c.Top * LayoutScale),
                        (int)Math.Round(c.Width * LayoutScale),
                        (int)Math.Round(c.Height * LayoutScale));
                }
                catch { }
                Zoom(c);
            }
        }

        /// 窗口本身的宽高一并缩放，再缩放它的子控件
        public static void ZoomForm(Form f)
        {
            if (f == null || LayoutScale == 1f) return;
            f.Width = (int)Math.Round(f.Width * LayoutScale);
            f.Height = (int)Math.Round(f.Height * LayoutScale);
            Zoom(f);
        }
    }
}

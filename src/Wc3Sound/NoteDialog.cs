/*
 * A fixed-size modal form for typing, keeping or clearing one entry's note, which reports the
 * outcome through DialogResult and Value. The constructor places controls at unscaled pixel
 * positions with fonts already scaled by UiScale.F, and OnLoad then scales the window and control
 * geometry. Callers should read Value only after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Wc3Sound
{
    /// 给一个条目设置/清除备注名。
    /// 备注是**本地 UI 层**的东西，不动英文名、不动索引
    internal sealed class NoteDialog : Form
    {
        private readonly TextBox _box;

        /// 用户点「确定」之后这个才有值；空字符串表示「确定但清掉」
        public string Value { get; private set; }

        /// <summary>
        /// english appears in the title and the info label, chinese only in the label, and current
        /// prefills the box, with null shown as empty.
        /// </summary>
        public NoteDialog(string english, string chinese, string current)
        {
            Text = "设置备注 —— " + english;
            // WinForms auto-scaling is off, so the UiScale zoom in OnLoad is the only thing that
            // enlarges the geometry.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;

            // 字体统一经 UiScale.F 换算
            Font = UiScale.F("Microsoft YaHei UI", 9f);
            BackColor = Color.White;
            ClientSize = new Size(460, 176);

            var eng = new Label { Text = "英文条目名：" + english + "      原始中文名：" + chinese,
                AutoSize = true, ForeColor = Color.FromArgb(110, 118, 129), Location = new Point(16, 14) };
            var lab = new Label { Text = "备注名（优先于中文翻译显示；留空并确定 = 取消备注）",
                AutoSize = true, Location = new Point(16, 42) };
            _box = new TextBox { Location = new Point(18, 68), Width = 424, Font = UiScale.F("Microsoft YaHei UI", 10f),
                Text = current ?? "" };
            var note = new Label { Text = "提示：备注只是你本地的叫法，不动英文名；搜索框对备注 / 中文 / 英文都能命中。",
                AutoSize = true, ForeColor = Color.FromArgb(110, 118, 129), Location = new Point(16, 100) };

            var ok = new Button { Text = "确定", Width = 92, Height = 28, Location = new Point(258, 132),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(47, 111, 237), ForeColor = Color.White,
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            ok.FlatAppearance.BorderSize = 0;

            var clear = new Button { Text = "清除备注", Width = 92, Height = 28, Location = new Point(158, 132),
                FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(28, 31, 35),
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            clear.FlatAppearance.BorderColor = Color.FromArgb(222, 226, 230);

            var cancel = new Button { Text = "取消", Width = 92, Height = 28, Location = new Point(356, 132),
                FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(28, 31, 35),
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(222, 226, 230);

            // OK, which Enter also fires, trims the text, so a blank or whitespace-only box gives
            // an empty Value, the same result as the clear button.
            ok.Click += (s, e) => { Value = _box.Text.Trim(); DialogResult = DialogResult.OK; Close(); };
            clear.Click += (s, e) => { Value = ""; DialogResult = DialogResult.OK; Close(); };
            // Cancel, Escape or closing the window leave Value null, and the caller can tell that
            // apart from an empty Value after OK.
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { eng, lab, _box, note, clear, ok, cancel });

            // 显示后让输入框获得焦点并全选
            Shown += (s, e) => { _box.Focus(); _box.SelectAll(); };
        }

        /// <summary>
        /// The zoom runs before the form first appears; at LayoutScale 1.667 the text box at x=18
        /// moves to x=30.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // 窗口尺寸和子控件按同一倍率缩放
            UiScale.ZoomForm(this);
        }
    }
}

/*
 * Browses the sound entries of a Warcraft III install: it loads them into a GameData, shows them
 * as a category tree and a filtered list, plays the selected entry, lets the user attach a
 * personal note, and copies names to the clipboard. Startup runs on Shown: LoadData calls
 * EnsureWar3, then GameData.Load, then BuildTree, ApplyTreeFilter and RefreshList. After that,
 * list selection drives ShowDetail. Every action finds its entry through Current(), which maps the
 * list's selected index into _view. For that to work, _view and the ListView rows must always be
 * rebuilt together, in the same order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Wc3Sound {
    // 界面
    internal sealed class MainForm : Form {
        /// <summary>
        /// This runs after the constructor has already built every control in BuildUi, so
        /// UiScale.ZoomForm sees the complete control tree when it rescales the form.
        /// </summary>
        protected override void OnLoad(EventArgs e) { base.OnLoad(e); UiScale.ZoomForm(this); }
        /// <summary>
        /// Shared palette. Line draws the one-pixel separators under the panels and shows through
        /// the one-pixel splitter gaps. Accent and Accent2 colour the solid buttons and icon dots.
        /// Dim is used for secondary text and Ink for primary text.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(243, 244, 246);
        private static readonly Color Line = Color.FromArgb(222, 226, 230);
        private static readonly Color Accent = Color.FromArgb(47, 111, 237);
        private static readonly Color Accent2 = Color.FromArgb(22, 143, 92);
        private static readonly Color Dim = Color.FromArgb(110, 118, 129);
        private static readonly Color Ink = Color.FromArgb(28, 31, 35);

        /// <summary>
        /// Null until a load succeeds. LoadData disposes and clears it before every reload, and
        /// FormClosing disposes it. Most actions return early while it is null.
        /// </summary>
        private GameData _data;
        /// <summary>
        /// When true, the Shown handler skips Updater.AttachToForm. The manual "check for updates"
        /// button still works either way.
        /// </summary>
        private readonly bool _noUpdate;
        /// <summary>
        /// Used only by PlayCurrent, to choose which file plays first when an entry has several.
        /// </summary>
        private readonly Random _rnd = new Random();
        private readonly Font _catFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);   // 分类节点的粗体，每次重建树都共用这一个
        /// <summary>
        /// Disposed in FormClosing, inside its own try so that a failure there still lets _data be
        /// disposed.
        /// </summary>
        private AudioPlayer _player = new AudioPlayer();
        /// <summary>
        /// Holds the filtered entries in exactly the order of _list.Items. Current() uses the
        /// list's selected index as an index into this list, so RefreshList replaces both together.
        /// </summary>
        private List<SoundEntry> _view = new List<SoundEntry>();

        // 界面控件
        private Label _hint;
        private TextBox _search;
        private Button _btnPlay, _btnStop, _btnCopy, _btnReload, _btnUpdate, _btnWar3;
        private TreeView _tree;
        private ListView _list;
        private TextBox _detail;
        private Panel _detailHead;
        private Label _detailTitle;
        private StatusStrip _status;
        private ToolStripStatusLabel _stLeft, _stMid, _stRight;
        private SplitContainer _splitMain, _splitRight;
        private ImageList _treeIcons, _listIcons;

        // 当前筛选
        private string _curFilterCat;     // 节点级：分类
        private string _curFilterGroup;   // 节点级：分组

        /// <summary>
        /// The window size is taken from the primary screen and the UI is built immediately. Data
        /// loading is deferred to Shown, so the window is already visible before any MPQ reading or
        /// "directory not found" dialogs happen.
        /// </summary>
        public MainForm(bool noUpdate) {
            _noUpdate = noUpdate;
            Text = "魔兽声音浏览器";
            // Automatic WinForms scaling is turned off because sizes are scaled explicitly through
            // UiScale (fonts via UiScale.F, the whole form via ZoomForm, the splitter via
            // LayoutScale).
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg;
            Font = UiScale.F("Microsoft YaHei UI", 9f);
            var wa = Screen.PrimaryScreen.WorkingArea;
            // The client size is 72% × 82% of the working area, capped at 1520 × 940. For a 1920 ×
            // 1040 working area: min(1520, 1382) = 1382 wide and min(940, 852) = 852 high. For
            // 2560 × 1400, both caps apply, giving 1520 × 940.
            ClientSize = new Size(Math.Min(1520, (int)(wa.Width * 0.72)), Math.Min(940, (int)(wa.Height * 0.82)));
            MinimumSize = new Size(960, 600);
            DoubleBuffered = true;
            BuildUi();
            // Order of steps: fix the splitter, set the search box's cue text, load the data
            // (which may raise dialogs owned by this form), then attach the updater unless it was
            // disabled.
            Shown += (s, e) => {
                // Example: with a LayoutScale of 1.5, the tree pane is set to round(438.0) = 438
                // pixels wide.
                _splitMain.SplitterDistance = (int)Math.Round(292 * UiScale.LayoutScale); // 初始化时容器还没有宽度，292 被压窄了；缩放后再按倍率放回
                NativeCue.SetCue(_search, "中文名 / 备注名 / 英文条目名 / 文件名，回车播放");
                LoadData();
                if (!_noUpdate) { Updater.AttachToForm(this); }
            };
            // The player's Dispose is wrapped in its own try/catch so that an exception there does
            // not stop the data from being disposed or block the close.
            FormClosing += (s, e) => { try { _player.Dispose(); } catch { } if (_data != null) _data.Dispose(); };
        }

        // 构建界面
        private void BuildUi() {
            // ---------------- 顶部标题 ----------------
            var head = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.White, Padding = new Padding(18, 10, 18, 0) };
            // Draws a one-pixel bottom border at Height − 1. The same pattern is used for the
            // toolbar and the detail header.
            head.Paint += (s, e) => { using (var p = new Pen(Line)) e.Graphics.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1); };
            var title = new Label {
                Text = "魔兽声音浏览器", Font = new Font("Microsoft YaHei UI", 13.5f, FontStyle.Bold), ForeColor = Ink,
                AutoSize = true, Location = new Point(18, 10)
            };
            // LoadData rewrites this hint when no install is found and restores this same text
            // after a successful load.
            _hint = new Label { Text = "魔兽争霸自带声音 · 左侧分类 = 编辑器的「声音 / 音乐」页 · 选中按播放键试听 · 右键复制英文条目名",
                                Font = UiScale.F("Microsoft YaHei UI", 8.5f), ForeColor = Dim, AutoSize = true, Location = new Point(20, 36) };
            _btnUpdate = FlatButton("检查更新", Accent2, 96, (s, e) => Updater.CheckInteractively(this));
            _btnUpdate.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnWar3 = FlatButton("指定魔兽目录…", Color.White, 130, (s, e) => PickWar3());
            _btnWar3.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            head.Controls.AddRange(new Control[] { title, _hint, _btnUpdate, _btnWar3 });
            // The two header buttons are placed by hand on every layout pass, so they follow
            // resizes. The update button sits 18 px from the right edge, and the directory button
            // sits 10 px to its left.
            head.Layout += (s, e) => { _btnUpdate.Location = new Point(head.Width - _btnUpdate.Width - 18, 16); _btnWar3.Location = new Point(_btnUpdate.Left - _btnWar3.Width - 10, 16); };

            // ---------------- 工具条 ----------------
            var bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.White };
            bar.Paint += (s, e) => { using (var p = new Pen(Line)) e.Graphics.DrawLine(p, 0, bar.Height - 1, bar.Width, bar.Height - 1); };
            var sl = new Label { Text = "搜索", AutoSize = true, ForeColor = Dim, Location = new Point(20, 15) };
            _search = new TextBox { Location = new Point(62, 11), Width = 320, Font = UiScale.F("Microsoft YaHei UI", 9.5f) };
            // Fires on every keystroke. As soon as the trimmed text is non-empty, RefreshList
            // ignores the tree filter entirely.
            _search.TextChanged += (s, e) => RefreshList();
            // Enter plays whatever list row is still selected. RefreshList keeps the previous
            // selection if an entry with the same English name survives the new filter.
            _search.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) PlayCurrent(); };
            _btnPlay = FlatButton("▶  播放", Accent, 86, (s, e) => PlayCurrent(), true);
            _btnStop = FlatButton("■  停止", Color.White, 76, (s, e) => { _player.Stop(); SetStatus("已停止"); });
            _btnCopy = FlatButton("复制英文名", Accent2, 104, (s, e) => CopyEnglish(), true);
            _btnReload = FlatButton("重新载入", Color.White, 86, (s, e) => LoadData());
            bar.Controls.AddRange(new Control[] { sl, _search, _btnPlay, _btnStop, _btnCopy, _btnReload });
            // Play, Stop and Copy flow left to right, starting 14 px after the search box with 8
            // px gaps between them. Reload is pinned 18 px from the right edge.
            bar.Layout += (s, e) => {
                var x = _search.Right + 14;
                foreach (var b in new[] { _btnPlay, _btnStop, _btnCopy }) { b.Location = new Point(x, 9); x = b.Right + 8; }
                _btnReload.Location = new Point(bar.Width - _btnReload.Width - 18, 9);
            };

            // ---------------- 状态栏 ----------------
            _status = new StatusStrip { SizingGrip = false, BackColor = Color.White, ForeColor = Dim };
            // Spring makes the left label take all spare width. _stMid later shows the install
            // directory and _stRight shows the "shown / total" count.
            _stLeft = new ToolStripStatusLabel("正在载入…") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            _stMid = new ToolStripStatusLabel(""); _stRight = new ToolStripStatusLabel("");
            _status.Items.AddRange(new ToolStripItem[] { _stLeft, _stMid, _stRight });

            // ---------------- 主体：左树 + 右（列表 / 详情） ----------------
            _splitMain = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = 1, SplitterDistance = 292, BackColor = Line, FixedPanel = FixedPanel.Panel1, Panel1MinSize = 200 };
            // Horizontal orientation puts the list above and the detail panel below.
            _splitRight = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 1, SplitterDistance = 430, BackColor = Line };

            MakeTreeIcons();
            _tree = new TreeView {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ShowLines = false, ShowPlusMinus = true, ShowRootLines = true,
                HideSelection = false, ImageList = _treeIcons, ItemHeight = 22, BackColor = Color.White,
                Font = UiScale.F("Microsoft YaHei UI", 9f), FullRowSelect = false, Indent = 14
            };
            // The filter fields must be recomputed from the new node before RefreshList reads
            // them.
            _tree.AfterSelect += (s, e) => { ApplyTreeFilter(); RefreshList(); };

            MakeListIcons();
            _list = new ListView {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, GridLines = false,
                BorderStyle = BorderStyle.None, BackColor = Color.White, SmallImageList = _listIcons,
                Font = UiScale.F("Microsoft YaHei UI", 9f), HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            // Column order must match the row array built in RefreshList: Display, EnglishName,
            // Group, then the joined file names.
            _list.Columns.Add("中文名", 320);                 // 中文优先：「城门已损毁」等直接可读
            _list.Columns.Add("声音条目（英文 · 编辑器里搜这个）", 250);  // 二级：编辑器里要搜的英文条目名
            _list.Columns.Add("分组", 150);
            _list.Columns.Add("文件", 320);
            _list.SelectedIndexChanged += (s, e) => ShowDetail();
            _list.DoubleClick += (s, e) => PlayCurrent();
            // Handled is set so the ListView does not also run its own processing for Enter, F2 or
            // Ctrl+C.
            _list.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return) { PlayCurrent(); e.Handled = true; }
                if (e.KeyCode == Keys.F2) { SetNote(); e.Handled = true; }
                if (e.Control && e.KeyCode == Keys.C) { CopyEnglish(); e.Handled = true; }
            };
            // Every menu command acts on Current(). Each handler deals with "nothing selected"
            // itself, either by doing nothing or by asking in the status bar.
            var menu = new ContextMenuStrip();
            menu.Items.Add("▶  播放这个声音", null, (s, e) => PlayCurrent());
            menu.Items.Add("诊断（放不出声时看这里）", null, (s, e) => Diagnose());
            menu.Items.Add(new ToolStripSeparator());
            var miNote = new ToolStripMenuItem("✎  设置备注（改成我熟悉的名字）…", null, (s, e) => SetNote()) { Font = new Font(menu.Font, FontStyle.Bold) };
            // This only shows the shortcut text in the menu; the actual F2 key is handled in
            // _list.KeyDown.
            miNote.ShortcutKeyDisplayString = "F2";
            menu.Items.Add(miNote);
            menu.Items.Add("✖  清除这条备注", null, (s, e) => ClearNote());
            menu.Items.Add("打开备注文件所在文件夹", null, (s, e) => OpenNotesFolder());
            menu.Items.Add(new ToolStripSeparator());
            var miEng = new ToolStripMenuItem("复制英文条目名（去编辑器里搜）", null, (s, e) => CopyEnglish()) { Font = new Font(menu.Font, FontStyle.Bold) };
            menu.Items.Add(miEng);
            menu.Items.Add("复制文件名", null, (s, e) => CopyFileName());
            menu.Items.Add("复制中文名", null, (s, e) => CopyChinese());
            menu.Items.Add("复制完整内部路径", null, (s, e) => CopyFullPath());
            _list.ContextMenuStrip = menu;

            // 详情面板
            var detailBox = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            _detailHead = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(248, 249, 250) };
            _detailHead.Paint += (s, e) => { using (var p = new Pen(Line)) e.Graphics.DrawLine(p, 0, _detailHead.Height - 1, _detailHead.Width, _detailHead.Height - 1); };
            _detailTitle = new Label { Text = "详情", Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), ForeColor = Dim, AutoSize = true, Location = new Point(14, 6) };
            _detailHead.Controls.Add(_detailTitle);
            // Word wrap is off so the padded labels in ShowDetail stay in columns.
            // ShortcutsEnabled still lets the user select and copy text from this read-only box.
            _detail = new TextBox {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, ForeColor = Ink,
                Font = UiScale.F("Microsoft YaHei UI", 9.5f), WordWrap = false, ScrollBars = ScrollBars.Both, ShortcutsEnabled = true
            };
            var detailPad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 8, 8), BackColor = Color.White };
            detailPad.Controls.Add(_detail);
            // The Fill panel is added before the Top header. WinForms docks starting from the last
            // control in the collection, so the header claims its strip first and the padded text
            // box fills the rest.
            detailBox.Controls.Add(detailPad);
            detailBox.Controls.Add(_detailHead);

            _splitRight.Panel1.Controls.Add(_list);
            _splitRight.Panel2.Controls.Add(detailBox);
            _splitMain.Panel1.Controls.Add(_tree);
            _splitMain.Panel2.Controls.Add(_splitRight);

            // Same docking rule as above: the status strip takes the bottom first, then head takes
            // the top, bar sits below head, and the split container fills what remains.
            Controls.Add(_splitMain);
            Controls.Add(bar);
            Controls.Add(head);
            Controls.Add(_status);
        }

        // 通用按钮
        private Button FlatButton(string text, Color back, int width, EventHandler onClick, bool solid = false) {
            var b = new Button {
                Text = text, Width = width, Height = 28, FlatStyle = FlatStyle.Flat,
                BackColor = solid ? back : Color.White, ForeColor = solid ? Color.White : Ink,
                Font = UiScale.F("Microsoft YaHei UI", 9f), Cursor = Cursors.Hand, UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize = solid ? 0 : 1;
            b.FlatAppearance.BorderColor = Line;
            // For solid buttons, hover darkens the fill by 8% and pressing darkens it by 16%.
            b.FlatAppearance.MouseOverBackColor = solid ? ControlPaint.Dark(back, .08f) : Color.FromArgb(240, 244, 255);
            b.FlatAppearance.MouseDownBackColor = solid ? ControlPaint.Dark(back, .16f) : Color.FromArgb(228, 236, 252);
            if (onClick != null) b.Click += onClick;
            return b;
        }

        // 画个圆点当图标
        private static Bitmap Dot(Color c, int size = 16) {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (var br = new SolidBrush(c)) g.FillEllipse(br, size / 2 - 4, size / 2 - 4, 8, 8);
            }
            return bmp;
        }
        /// <summary>
        /// These string keys are what BuildTree assigns through ImageKey and SelectedImageKey.
        /// </summary>
        private void MakeTreeIcons() {
            _treeIcons = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
            _treeIcons.Images.Add("sound", Dot(Accent, 16));
            _treeIcons.Images.Add("music", Dot(Color.FromArgb(196, 122, 24), 16));
            _treeIcons.Images.Add("cat", Dot(Color.FromArgb(120, 128, 140), 16));
            _treeIcons.Images.Add("grp", Dot(Color.FromArgb(200, 205, 212), 16));
        }
        /// <summary>
        /// Insertion order matters here: IconOf returns plain indices, with 0 = wav, 1 = mp3 and 2
        /// = mid.
        /// </summary>
        private void MakeListIcons() {
            _listIcons = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
            _listIcons.Images.Add("wav", Dot(Accent, 16));
            _listIcons.Images.Add("mp3", Dot(Accent2, 16));
            _listIcons.Images.Add("mid", Dot(Color.FromArgb(196, 122, 24), 16));
        }

        /// <summary>
        /// Only the first file's extension is checked, case-insensitively. For example, "Theme.MP3"
        /// gives 1. No files, or any extension other than .mp3 or .mid, gives 0.
        /// </summary>
        private static int IconOf(SoundEntry e) {
            string f = (e.Files != null && e.Files.Length > 0) ? e.Files[0].ToLowerInvariant() : "";
            if (f.EndsWith(".mp3")) return 1;
            if (f.EndsWith(".mid")) return 2;
            return 0;
        }

        // 载入数据
        private void LoadData() {
            Cursor = Cursors.WaitCursor;
            SetStatus("正在读取魔兽 MPQ…");
            // Lets the wait cursor and status text paint before the blocking load starts.
            Application.DoEvents();
            try {
                // Disposed before the install check, so a cancelled check or a failed load leaves
                // _data null rather than stale.
                if (_data != null) { _data.Dispose(); _data = null; }
                if (!EnsureWar3()) {
                    SetStatus("未找到魔兽目录，已停止载入（可用右上角「指定魔兽目录…」选一次）");
                    _hint.Text = "未找到魔兽目录 · 点右上角「指定魔兽目录…」手动选一次（绿色版魔兽、装在别的盘都能用）";
                    Cursor = Cursors.Default; return;
                }
                // The path is queried again here because EnsureWar3 only reports success; when the
                // user picked a folder, it stored the choice in Settings.War3Path.
                string install = GameData.DetectInstallPath();
                var d = new GameData();
                d.Load(install);
                // Assigned only after Load returns, so an exception inside Load leaves _data null.
                _data = d;

                // BuildTree clears the old nodes and resets the filter fields, so ApplyTreeFilter
                // then sees whichever node is selected (or none) before the list is rebuilt.
                BuildTree();
                ApplyTreeFilter();
                RefreshList();
                _stMid.Text = "魔兽目录：" + install;
                _hint.Text = "魔兽争霸自带声音 · 左侧分类 = 编辑器的「声音 / 音乐」页 · 选中按播放键试听 · 右键复制英文条目名";

                // This is a fixed list of archive names used for the status text; it is not read
                // back from what was actually loaded.
                string srcs = string.Join("、", new[] { "war3patch", "War3xLocal", "War3x", "war3" });
                SetStatus(string.Format("已载入 {0} 条声音条目（{1}）", _data.Entries.Count, srcs));
            } catch (Exception ex) {
                MessageBox.Show("载入失败：" + ex.Message, "出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("载入失败：" + ex.Message);
            } finally { Cursor = Cursors.Default; }
        }

        private void BuildTree() {
            _tree.BeginUpdate();
            _tree.Nodes.Clear();

            // 第一层：声音 / 音乐（对应编辑器「声音」「音乐」两个标签页）
            var nSound = new TreeNode("声音（编辑器「声音」标签页的内容）") { ImageKey = "sound", SelectedImageKey = "sound" };
            var nMusic = new TreeNode("音乐（编辑器「音乐」标签页的内容）") { ImageKey = "music", SelectedImageKey = "music" };

            // 声音里按官方分类
            var catOrder = new[] { "单位语音", "战斗音效", "技能音效", "界面音效", "环境音效", "动画音效", "战役对话" };
            foreach (var cat in catOrder) {
                var sub = _data.Entries.Where(x => x.Category == cat).ToList();
                if (sub.Count == 0) continue;
                var node = new TreeNode(string.Format("{0}（{1}）", cat, sub.Count)) { Tag = cat, ImageKey = "cat", SelectedImageKey = "cat", NodeFont = _catFont };
                // Sound groups are sorted by name. The music groups below keep the order in which
                // each group first appears, since GroupBy preserves it.
                foreach (var grp in sub.GroupBy(x => x.Group).OrderBy(g => g.Key))
                    node.Nodes.Add(new TreeNode(string.Format("{0}（{1}）", grp.Key, grp.Count())) { Tag = cat + "\u0001" + grp.Key, ImageKey = "grp", SelectedImageKey = "grp" });
                nSound.Nodes.Add(node);
            }
            // 背景音乐：按分组列出
            var musics = _data.Entries.Where(x => x.IsMusic).ToList();
            if (musics.Count > 0) {
                var node = new TreeNode(string.Format("背景音乐（{0}）", musics.Count)) { Tag = "背景音乐", ImageKey = "cat", SelectedImageKey = "cat", NodeFont = _catFont };
                foreach (var grp in musics.GroupBy(x => x.Group))
                    node.Nodes.Add(new TreeNode(string.Format("{0}（{1}）", grp.Key, grp.Count())) { Tag = "背景音乐\u0001" + grp.Key, ImageKey = "grp", SelectedImageKey = "grp" });
                nMusic.Nodes.Add(node);
            }

            _tree.Nodes.Add(nSound);
            _tree.Nodes.Add(nMusic);
            nSound.Expand();
            // The old nodes are gone, so any filter taken from them is cleared.
            _curFilterCat = null; _curFilterGroup = null;
            _tree.EndUpdate();
        }

        // 把树选择翻译成筛选条件
        private void ApplyTreeFilter() {
            var n = _tree.SelectedNode;
            _curFilterCat = null; _curFilterGroup = null;
            if (n == null) return;
            // Only the two roots are untagged, and they are told apart by the first characters of
            // their text.
            if (n.Tag == null) {
                if (n.Text.StartsWith("声音")) _curFilterCat = "SOUND";      // 整个声音页
                else if (n.Text.StartsWith("音乐")) _curFilterCat = "MUSIC"; // 整个音乐页
                return;
            }
            var parts = ((string)n.Tag).Split('\u0001');
            _curFilterCat = parts[0];
            _curFilterGroup = parts.Length > 1 ? parts[1] : null;
        }

        // 刷新列表
        private void RefreshList() {
            if (_data == null) return;
            string q = _search.Text.Trim().ToLowerInvariant();
            IEnumerable<SoundEntry> items = _data.Entries;

            if (q.Length == 0) {
                // 树筛选
                if (_curFilterCat == "SOUND") items = items.Where(x => !x.IsMusic);
                else if (_curFilterCat == "MUSIC") items = items.Where(x => x.IsMusic);
                else if (_curFilterCat != null) items = items.Where(x => x.Category == _curFilterCat);
                if (_curFilterGroup != null) items = items.Where(x => x.Group == _curFilterGroup);
            } else {
                items = items.Where(x =>
                    (x.Display ?? "").ToLowerInvariant().Contains(q) ||
                    (x.Alias ?? "").ToLowerInvariant().Contains(q) ||
                    (x.ChineseName ?? "").ToLowerInvariant().Contains(q) ||
                    (x.EnglishName ?? "").ToLowerInvariant().Contains(q) ||
                    string.Join(",", x.Files).ToLowerInvariant().Contains(q));
            }
            // The selected English name is captured before _view is replaced, because Current()
            // indexes the old _view.
            string keepKey = (Current() == null) ? null : Current().EnglishName;
            _view = items.ToList();

            _list.BeginUpdate();
            _list.Items.Clear();
            int restore = -1;
            foreach (var e in _view) {
                string[] row = new[] { e.Display, e.EnglishName, e.Group, string.Join("、", e.Files) };
                var it = new ListViewItem(row, IconOf(e));
                // Music rows are drawn brown and rows with a user note green; music takes
                // precedence.
                if (e.IsMusic) it.ForeColor = Color.FromArgb(160, 96, 10);
                else if (!string.IsNullOrEmpty(e.Alias)) it.ForeColor = Accent2;   // 你的备注条目用绿色
                _list.Items.Add(it);
                // Only the first row whose English name matches, case-insensitively, is
                // reselected. Selecting it raises SelectedIndexChanged, which refreshes the detail
                // pane.
                if (keepKey != null && restore < 0 && string.Equals(e.EnglishName, keepKey, StringComparison.OrdinalIgnoreCase))
                    restore = _list.Items.Count - 1;
            }
            _list.EndUpdate();
            if (restore >= 0) { _list.Items[restore].Selected = true; _list.Items[restore].EnsureVisible(); }
            _stRight.Text = string.Format("{0} 条 / 共 {1}", _view.Count, _data.Entries.Count);
        }

        /// <summary>
        /// The bounds check returns null instead of throwing if the list and _view ever disagree in
        /// length.
        /// </summary>
        private SoundEntry Current() {
            if (_list.SelectedIndices.Count == 0) return null;
            int i = _list.SelectedIndices[0];
            if (i < 0 || i >= _view.Count) return null;
            return _view[i];
        }

        /// <summary>
        /// Builds padded "label value" lines for the selected entry. The "from" line appears only
        /// when SourceOf returns a non-empty string.
        /// </summary>
        private void ShowDetail() {
            var e = Current();
            if (e == null) { _detail.Text = ""; _detailTitle.Text = "详情"; return; }
            if (_data == null) { _detail.Text = ""; _detailTitle.Text = "详情 · " + e.Display; return; }
            // Trailing backslashes are trimmed from DirBase before joining. For example,
            // "Sound\Units\" and "A.wav" become "Sound\Units\A.wav", and a null DirBase gives
            // "\A.wav".
            string full = (e.DirBase ?? "").TrimEnd('\\') + "\\" + e.Files[0];
            string src = _data.SourceOf(full);
            var sb = new StringBuilder();
            sb.AppendLine("显示名        " + e.Display + (string.IsNullOrEmpty(e.Alias) ? "" : "        (你的备注)"));
            sb.AppendLine();
            if (!string.IsNullOrEmpty(e.Alias)) sb.AppendLine("原始中文名    " + e.ChineseName);
            sb.AppendLine("英文条目名    " + e.EnglishName + "        ◀ 编辑器声音编辑器里搜这个");
            sb.AppendLine();
            sb.AppendLine("分类 / 分组   " + e.Category + " / " + e.Group);
            sb.AppendLine("内部目录      " + e.DirBase);
            sb.AppendLine("文件          " + string.Join("、", e.Files));
            sb.AppendLine("明细          " + e.Detail);
            if (src.Length > 0) sb.AppendLine("来自          " + src);
            if (string.IsNullOrEmpty(e.Alias)) sb.AppendLine("\r\n（右键 → 设置备注，可以把它改成你自己熟悉的名字；搜索时备注/中文/英文都能命中）");
            _detail.Text = sb.ToString();
            _detailTitle.Text = "详情 · " + e.Display;
        }

        // 备注
        private void SetNote() {
            var e = Current();
            if (e == null) { SetStatus("先在列表里选一个声音"); return; }
            using (var dlg = new NoteDialog(e.EnglishName, e.ChineseName, e.Alias)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Notes.Set(e.EnglishName, dlg.Value);
                e.Alias = Notes.Get(e.EnglishName);
                RefreshList(); ShowDetail();
                SetStatus(string.IsNullOrEmpty(e.Alias)
                    ? "已清除备注（恢复用中文翻译名）"
                    : "备注已保存：" + e.EnglishName + "  →  " + e.Alias + "   （备注文件：" + Notes.FilePath + "）");
            }
        }
        /// <summary>
        /// Stores an empty note for this English name and clears the in-memory alias, so the entry
        /// goes back to its Chinese name on the next refresh.
        /// </summary>
        private void ClearNote() {
            var e = Current();
            if (e == null) return;
            if (string.IsNullOrEmpty(e.Alias)) { SetStatus("这条没有备注"); return; }
            Notes.Set(e.EnglishName, "");
            e.Alias = null;
            RefreshList(); ShowDetail();
            SetStatus("已清除备注：" + e.EnglishName);
        }
        private void OpenNotesFolder() {
            // Explorer's /select switch opens the containing folder with the notes file
            // highlighted. The path is quoted so spaces survive.
            try { Process.Start("explorer.exe", "/select,\"" + Notes.FilePath + "\""); }
            catch (Exception ex) { SetStatus("打不开备注文件：" + ex.Message); }
        }

        // 魔兽目录
        private bool EnsureWar3() {
            for (int i = 0; i < 6; i++) {
                if (GameData.DetectInstallPath() != null) return true;
                var r = MessageBox.Show(this,
                    "没找到魔兽争霸目录（需要里面的 war3.mpq / War3x.mpq / War3xLocal.mpq / war3patch.mpq）。\r\n\r\n" +
                    "· 「是」＝ 我手动选一个魔兽文件夹（绿色版、装在别的盘都行）\r\n· 「否」＝ 再自动扫一遍所有硬盘\r\n· 「取消」＝ 退出",
                    "未找到魔兽目录", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (r == DialogResult.Cancel) return false;
                if (r == DialogResult.No) continue;
                using (var dlg = new FolderBrowserDialog { Description = "选择魔兽争霸目录（里面要有 war3.mpq）" }) {
                    if (dlg.ShowDialog(this) != DialogResult.OK) continue;
                    if (!File.Exists(Path.Combine(dlg.SelectedPath, "war3.mpq"))) {
                        MessageBox.Show(this, "这个文件夹里没有 war3.mpq，请选魔兽的安装目录（不是 data 或 Maps 子目录）。", "目录不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        continue;
                    }
                    Settings.War3Path = dlg.SelectedPath;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The picker starts in the loaded install, or else in the saved path, provided that
        /// directory exists. A valid choice is saved and triggers a full reload.
        /// </summary>
        private void PickWar3() {
            using (var dlg = new FolderBrowserDialog { Description = "选择魔兽争霸目录（里面要有 war3.mpq）" }) {
                string cur = (_data != null && !string.IsNullOrEmpty(_data.InstallPath)) ? _data.InstallPath : Settings.War3Path;
                if (!string.IsNullOrEmpty(cur) && Directory.Exists(cur)) dlg.SelectedPath = cur;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (!File.Exists(Path.Combine(dlg.SelectedPath, "war3.mpq"))) {
                    MessageBox.Show(this, "这个文件夹里没有 war3.mpq，请选魔兽的安装目录。", "目录不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Settings.War3Path = dlg.SelectedPath;
                LoadData();
            }
        }

        // 播放 / 复制
        private void SetStatus(string s) { _stLeft.Text = s; }

        private void PlayCurrent() {
            var e = Current();
            if (e == null) { SetStatus("先在列表里选一个声音"); return; }
            if (_data == null) return;
            // 一个条目里有几个 .wav 时"随机挑"：被挑中的排到最前面，其余的作为后备；单文件条目原样返回（OrderBy 稳定排序）
            string pick = e.Files[_rnd.Next(e.Files.Length)];
            // Example: for Files [a, b, c] with pick = b, the order becomes [b, a, c]; the others
            // keep their relative order as fallbacks.
            var order = (e.Files.Length == 1)
                ? e.Files.ToArray()
                : e.Files.OrderBy(x => x == pick ? 0 : 1).ToArray();

            string lastFail = null;
            // The loop stops at the first file that plays. A file counts as played when Play
            // returns an empty string; otherwise its message, or a "not found in the archives"
            // note, becomes the error reported if every file fails.
            foreach (string f in order) {
                byte[] bytes = _data.GetAudio(e, f);
                if (bytes == null || bytes.Length == 0) { lastFail = "包里找不到 " + f; continue; }
                string ret = _player.Play(bytes, f);
                if (ret.Length == 0) {
                    string extra = e.IsMusic && f.EndsWith(".mid", StringComparison.OrdinalIgnoreCase)
                        ? "   ｜ 地形音乐走系统 MIDI 合成器，卡顿多半是默认播放设备/合成器的问题（可先用「战役/菜单音乐（MP3）」那组）"
                        : (e.IsMusic ? "   ｜ MP3 音乐" : "");
                    SetStatus(string.Format("正在播放：{0}   [{1} · {2:N0} 字节 · {3}]{4}", e.ChineseName, f, bytes.Length, _player.Backend, extra));
                    // Rewrites the count label in the same format RefreshList uses.
                    _stRight.Text = string.Format("{0} 条 / 共 {1}", _view.Count, _data.Entries.Count);
                    return;
                }
                lastFail = ret;
            }
            SetStatus("播放失败（" + (e.Files.Length == 1 ? e.Files[0] : "该条目的文件") + "）：" + (lastFail ?? "未知原因"));
        }
        // 诊断：载入报告 + 各包里的块表信息 + 各种播放方式的试放结果，显示在详情面板
        private void Diagnose() {
            var e = Current();
            if (e == null) { SetStatus("先在列表里选一个声音"); return; }
            if (_data == null) return;
            // Diagnoses only the first file. The report replaces the detail text until the next
            // selection change calls ShowDetail.
            string full = (e.DirBase ?? "").TrimEnd('\\') + "\\" + e.Files[0];
            _detail.Text = _data.LoadReport + "\r\n" + _data.BlockInfo(full) + "\r\n"
                + AudioPlayer.Test(_data.GetAudio(e, e.Files[0]), e.Files[0]);
            _detailTitle.Text = "诊断 · " + e.Display;
        }
        private void CopyEnglish() {
            var e = Current();
            if (e == null) { SetStatus("先在列表里选一个声音"); return; }
            if (!TrySetClipboard(e.EnglishName)) return;
            SetStatus("已复制英文条目名：" + e.EnglishName + "   → 到编辑器「模块 → 声音编辑器(F5)」里搜索它");
        }
        private void CopyFileName() {
            var e = Current();
            if (e == null) return;
            // File names are joined with commas here, while the list and detail pane join them
            // with 、.
            if (!TrySetClipboard(string.Join(",", e.Files))) return;
            SetStatus("已复制文件名：" + string.Join(",", e.Files));
        }
        private void CopyChinese() {
            var e = Current();
            if (e == null) return;
            if (!TrySetClipboard(e.ChineseName)) return;
            SetStatus("已复制中文名：" + e.ChineseName);
        }
        private void CopyFullPath() {
            var e = Current();
            if (e == null) return;
            // The path is built the same way as in ShowDetail and Diagnose.
            string full = (e.DirBase ?? "").TrimEnd('\\') + "\\" + e.Files[0];
            if (!TrySetClipboard(full)) return;
            SetStatus("已复制路径：" + full);
        }
        /// <summary>
        /// First tries SetText. If that throws, it tries SetDataObject with copy set to true. If
        /// both fail, it reports in the status bar and returns false, so the caller skips its
        /// success message.
        /// </summary>
        private bool TrySetClipboard(string s) {
            try { Clipboard.SetText(s); }
            catch {
                // 剪贴板被别的程序占着时，用数据对象再试一次
                try { Clipboard.SetDataObject(s, true); } catch { SetStatus("复制失败：剪贴板被别的程序占着，请稍后再试"); return false; }
            }
            return true;
        }
    }
}

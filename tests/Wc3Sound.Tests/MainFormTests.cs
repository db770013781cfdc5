/*
 * Drives the main window through its own controls and checks the category tree, tree filtering,
 * search, the detail pane, playback status, clipboard copies, notes and diagnostics. Each test
 * gets a fresh form that is shown and fully loaded before any control is looked up, and Dispose
 * closes it afterwards. The helpers select rows by English name, click context-menu items by text
 * and pick tree nodes by prefix.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Wc3Sound.Tests
{
    /// 主窗口的各项功能：和 Program.Main 一样建 MainForm（真的 AudioPlayer，Mono 下用 stubs 里的替身），在测试目录上载入
    [Collection("Window")]
    public class MainFormTests : IDisposable
    {
        private readonly MainForm _form;
        private readonly ListView _list;
        private readonly TreeView _tree;
        private readonly TextBox _search, _detail;
        private readonly StatusStrip _status;

        public MainFormTests()
        {
            War3Fixture.Select();
            UiScale.Init();
            _form = new MainForm(true);
            _form.Show();
            _status = Ui.Find<StatusStrip>(_form);
            // Controls are looked up only after WaitFor has pumped messages, for up to 15 seconds,
            // until the status reports that loading is done.
            Ui.WaitFor(() => Status.StartsWith("已载入"));
            _list = Ui.Find<ListView>(_form);
            _tree = Ui.Find<TreeView>(_form);
            // Single-line versus multiline tells the search box from the detail pane; each lookup
            // takes the first match in control-tree order.
            _search = Ui.Find<TextBox>(_form, t => !t.Multiline);
            _detail = Ui.Find<TextBox>(_form, t => t.Multiline);
        }

        public void Dispose()
        {
            _form.Close();
            _form.Dispose();
        }

        private string Status { get { return _status.Items[0].Text; } }

        /// <summary>
        /// Column 1 of each row holds the English name, and both Listed and Select match on it.
        /// </summary>
        private string[] Listed()
        {
            return _list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).ToArray();
        }

        private void Select(string english)
        {
            foreach (ListViewItem it in _list.Items) it.Selected = it.SubItems[1].Text == english;
            // DoEvents lets the selection handlers run, so the detail pane and status reflect the
            // new selection before the test asserts.
            Application.DoEvents();
        }

        private void Menu(string text)
        {
            // Matches by substring and clicks the first hit, so the given text must not also occur
            // in an earlier menu item.
            _list.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text.Contains(text)).PerformClick();
        }

        private TreeNode Node(TreeNodeCollection nodes, string start)
        {
            // Uses a prefix match because node text carries a count suffix such as （2）.
            return nodes.Cast<TreeNode>().First(n => n.Text.StartsWith(start));
        }

        [Fact]
        public void StartOpensTheWindowAndListsEveryCategory()
        {
            Assert.Equal("魔兽声音浏览器", _form.Text);
            Assert.StartsWith("已载入 9 条声音条目", Status);
            // The six category counts 2+1+1+1+1+1 add up to the 7 entries listed when the first
            // root is selected.
            Assert.Equal(new[] { "单位语音（2）", "战斗音效（1）", "技能音效（1）", "界面音效（1）", "环境音效（1）", "战役对话（1）" },
                _tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal("背景音乐（2）", _tree.Nodes[1].Nodes[0].Text);
            Assert.Equal(9, _list.Items.Count);
            Assert.True(_tree.Width >= Ui.Find<SplitContainer>(_form).Panel1MinSize);
        }

        [Fact]
        public void HeaderButtonsStandAtTheRightEdge()
        {
            Button update = Ui.Button(_form, "检查更新"), war3 = Ui.Button(_form, "指定魔兽目录…"), reload = Ui.Button(_form, "重新载入");
            Assert.Equal(18, update.Parent.Width - update.Right);
            Assert.Equal(10, update.Left - war3.Right);
            Assert.Equal(18, reload.Parent.Width - reload.Right);
            Assert.True(war3.Left > Ui.Button(_form, "复制英文名").Left);
        }

        [Fact]
        public void TreeFiltersTheList()
        {
            _tree.SelectedNode = _tree.Nodes[0];
            Assert.Equal(7, _list.Items.Count);
            _tree.SelectedNode = _tree.Nodes[1];
            Assert.Equal(new[] { "AshenvaleDay", "Human1" }, Listed());
            _tree.SelectedNode = Node(_tree.Nodes[0].Nodes, "单位语音");
            // The list keeps load order, not alphabetical order: SpellBreakerWhat comes before
            // FootmanYes.
            Assert.Equal(new[] { "SpellBreakerWhat", "FootmanYes" }, Listed());
            _tree.SelectedNode = Node(_tree.Nodes[1].Nodes[0].Nodes, "战役/菜单音乐（MP3）");
            Assert.Equal(new[] { "Human1" }, Listed());
        }

        [Fact]
        public void SearchFindsNamesAndFilesAndClearingRestoresTheTree()
        {
            _tree.SelectedNode = _tree.Nodes[0];
            Select("BlizzardLoop");
            _search.Text = "loop";
            // Matching ignores case, and search is not limited to the selected root: AshenvaleDay
            // is found below even though the first root is selected.
            Assert.Equal(new[] { "BlizzardLoop", "WaterfallLoop" }, Listed());
            Assert.True(_list.Items[0].Selected);   // 选中的条目还选着
            _search.Text = "暴风雪";
            Assert.Equal(new[] { "BlizzardLoop" }, Listed());
            _search.Text = "Ashenvale.mid";
            Assert.Equal(new[] { "AshenvaleDay" }, Listed());
            // Clearing the search returns to the tree filter, which gives 7 entries for the first
            // root rather than all 9.
            _search.Text = "";
            Assert.Equal(7, _list.Items.Count);
        }

        [Fact]
        public void DetailShowsTheEntryAndItsArchive()
        {
            Select("MetalHeavyChopFlesh");
            Assert.Contains("显示名        金属重砍击（肉体）", _detail.Text);
            Assert.Contains("英文条目名    MetalHeavyChopFlesh", _detail.Text);
            Assert.Contains("分类 / 分组   战斗音效 / 金属", _detail.Text);
            Assert.Contains("文件          MetalHeavyChopFlesh1.wav", _detail.Text);
            Assert.Contains("来自          war3patch.mpq", _detail.Text);
        }

        [Fact]
        public void PlayAndStop()
        {
            Button play = Ui.Button(_form, "▶  播放");
            play.PerformClick();
            // Without a selection, Play only writes a prompt to the status bar.
            Assert.Equal("先在列表里选一个声音", Status);
            Select("WaterfallLoop");
            play.PerformClick();
            Assert.StartsWith("正在播放：瀑布循环", Status);
            // The status names the playback route for each file type: WAV from memory, MP3 through
            // MCI mpegvideo, MIDI through MCI sequencer.
            Assert.Contains("wav(内存)", Status);
            Select("Human1");
            play.PerformClick();
            Assert.Contains("MCI/mpegvideo", Status);
            Select("AshenvaleDay");
            play.PerformClick();
            Assert.Contains("MCI/sequencer", Status);
            Ui.Button(_form, "■  停止").PerformClick();
            Assert.Equal("已停止", Status);
            Select("FootmanYes");
            play.PerformClick();
            // FootmanYes is listed but its file is absent from the archives, so playing it reports
            // the failure in the status bar.
            Assert.Equal("播放失败（FootmanYes1.wav）：包里找不到 FootmanYes1.wav", Status);
        }

        [Fact]
        public void CopyPutsEachTextOnTheClipboard()
        {
            Select("BlizzardLoop");
            Ui.Button(_form, "复制英文名").PerformClick();
            Assert.Equal("BlizzardLoop", Clipboard.GetText());
            Menu("复制文件名");
            Assert.Equal("BlizzardLoop1.wav", Clipboard.GetText());
            Menu("复制中文名");
            Assert.Equal("暴风雪 · 循环", Clipboard.GetText());
            Menu("复制完整内部路径");
            Assert.Equal(War3Fixture.BlizzardFile, Clipboard.GetText());
        }

        [Fact]
        public void NoteFromTheDialogIsFoundAndKeptAcrossReload()
        {
            Select("WaterfallLoop");
            // OnModal answers the note dialog opened from the context menu by typing the note and
            // pressing OK.
            Ui.OnModal(() => Menu("设置备注"), f =>
            {
                Ui.Find<TextBox>(f).Text = "我的瀑布";
                Ui.Button(f, "确定").PerformClick();
            });
            Assert.Contains("显示名        我的瀑布        (你的备注)", _detail.Text);
            Assert.Contains("原始中文名    瀑布循环", _detail.Text);
            // The note survives a full reload, stays searchable and gives the row its own text
            // colour.
            Ui.Button(_form, "重新载入").PerformClick();
            Assert.StartsWith("已载入 9 条声音条目", Status);
            _search.Text = "我的瀑布";
            Assert.Equal(new[] { "WaterfallLoop" }, Listed());
            Assert.Equal(System.Drawing.Color.FromArgb(22, 143, 92), _list.Items[0].ForeColor);
            Select("WaterfallLoop");
            Menu("清除这条备注");
            Assert.Equal("已清除备注：WaterfallLoop", Status);
            // Clearing the note leaves nothing stored, so later tests start without it.
            Assert.Null(Notes.Get("WaterfallLoop"));
        }

        [Fact]
        public void DiagnoseShowsReportBlocksAndPlaybackTrial()
        {
            Menu("诊断");
            Assert.Equal("先在列表里选一个声音", Status);
            Select("MetalHeavyChopFlesh");
            Menu("诊断");
            // The report lists the loaded archives in search order, each with its flag word, plus
            // a trial MCI playback.
            Assert.Contains("已载入：war3patch、War3xLocal、War3x、war3", _detail.Text);
            Assert.Contains("war3patch.mpq  flags=0x80000000", _detail.Text);
            Assert.Contains("war3.mpq  flags=0x80030000", _detail.Text);
            Assert.Contains("MCI/waveaudio : OK", _detail.Text);
        }
    }
}

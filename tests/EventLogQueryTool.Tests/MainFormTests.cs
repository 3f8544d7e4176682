/*
 * Drives MainForm on the shared STA thread and finds its controls by the names that
 * InitializeComponent gives them. Query sets both pickers, clicks the query button and pumps
 * messages until the button is enabled again. That also works for cache hits, since the button is
 * only disabled on a miss. Grid events are raised by invoking the grid's protected On methods
 * through reflection instead of real mouse input.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EventLogQueryTool.Properties;
using Xunit;

namespace EventLogQueryTool.Tests
{
    public class MainFormTests
    {
        public MainFormTests()
        {
            ConfigManagerTests.ResetConfig();
            TestEventLog.Write();
        }

        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        private static void Query(MainForm form, DateTime startDate, DateTime endDate)
        {
            Find<DateTimePicker>(form, "dtpStart").Value = startDate;
            Find<DateTimePicker>(form, "dtpEnd").Value = endDate;
            Find<Button>(form, "btnQuery").PerformClick();
            // PerformClick runs the handler up to its await, so on a miss the button is already
            // disabled when pumping starts.
            TestEventLog.PumpUntil(() => Find<Button>(form, "btnQuery").Enabled);
        }

        private static int[] ShownIds(MainForm form) =>
            Find<DataGridView>(form, "dgvEvents").Rows.Cast<DataGridViewRow>().Select(r => (int)r.Cells["EventId"].Value).ToArray();

        private static void Invoke(DataGridView grid, string method, EventArgs args) =>
            typeof(DataGridView).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { args });

        [Fact]
        public void WindowBoundsComeFromTheSettingsAndAreSavedOnClose()
        {
            // Set before the form exists, since its constructor reads them.
            Settings.Default.WindowSize = new Size(900, 650);
            Settings.Default.WindowLocation = new Point(40, 30);
            Settings.Default.WindowMaximized = false;
            TestEventLog.RunOnStaThread(() =>
            {
                var form = new MainForm();
                form.Show();
                Assert.Equal(new Size(900, 650), form.Size);
                Assert.Equal(new Point(40, 30), form.Location);
                Assert.Equal(new LogReader().GetPrivilegeWarningMessage(), Find<Label>(form, "lblStatus").Text);

                // Resized in the normal state, so OnFormClosing saves Bounds.
                form.Size = new Size(1000, 700);
                form.Close();
            });
            // Reload rereads the stored settings, which shows that Close saved them.
            Settings.Default.Reload();
            Assert.Equal(new Size(1000, 700), Settings.Default.WindowSize);
        }

        [Fact]
        public void QueryListsTheEventsThatTypeSearchAndSortThenNarrowFromTheCache()
        {
            TestEventLog.RunOnStaThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    var status = Find<Label>(form, "lblStatus");
                    Query(form, DateTime.Today, DateTime.Today);
                    // Both sides are sorted because the first row order is not asserted.
                    Assert.Equal(new[] { 1000, 12 }.OrderBy(id => id), ShownIds(form).OrderBy(id => id));
                    Assert.StartsWith("显示 2 / 2 条事件", status.Text);

                    // CheckedChanged redraws from the cache with no new query, so the total stays
                    // 2.
                    Find<CheckBox>(form, "chkError").Checked = false;
                    Assert.Equal(new[] { 12 }, ShownIds(form));
                    Assert.StartsWith("显示 1 / 2 条事件", status.Text);
                    Find<CheckBox>(form, "chkError").Checked = true;

                    Find<TextBox>(form, "txtSearch").Text = "应用程序";
                    Assert.Equal(new[] { 1000 }, ShownIds(form));
                    Find<TextBox>(form, "txtSearch").Text = "";

                    var grid = Find<DataGridView>(form, "dgvEvents");
                    // Row -1 marks a header cell.
                    var header = new DataGridViewCellMouseEventArgs(grid.Columns["EventId"].Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                    // The first click only selects the column and keeps the filter's starting
                    // direction, which puts 1000 first; the second click flips it.
                    Invoke(grid, "OnColumnHeaderMouseClick", header);
                    Assert.Equal(new[] { 1000, 12 }, ShownIds(form));
                    Invoke(grid, "OnColumnHeaderMouseClick", header);
                    Assert.Equal(new[] { 12, 1000 }, ShownIds(form));

                    // A third event in the log: the same range again comes from the cache, until
                    // the cache is cleared.
                    System.Diagnostics.EventLog.WriteEntry("Application Error", "错误应用程序名称: other.exe", System.Diagnostics.EventLogEntryType.Error, 1001);
                    Query(form, DateTime.Today, DateTime.Today);
                    // Still two rows, because the same range is served from the cache without
                    // reading the new entry.
                    Assert.Equal(2, ShownIds(form).Length);
                    // The cache statistics still count only the first query's miss.
                    Assert.Contains("未命中: 1", status.Text);

                    Find<Button>(form, "btnClearCache").PerformClick();
                    Assert.Contains("未命中: 0", status.Text);
                    Query(form, DateTime.Today, DateTime.Today);
                    // After clearing, the query misses and reads all three entries.
                    Assert.Equal(3, ShownIds(form).Length);
                }
            });
        }

        [Fact]
        public void DoubleClickingARowOpensItsDetails()
        {
            string details = null;
            TestEventLog.RunOnStaThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    Query(form, DateTime.Today, DateTime.Today);
                    var grid = Find<DataGridView>(form, "dgvEvents");
                    // The row is found by id because row order is not fixed.
                    int row = Array.IndexOf(ShownIds(form), 12);

                    // ShowDialog blocks the double-click call, so a UI-thread timer polls for the
                    // dialog, reads its text box and closes it, which lets the call return.
                    var timer = new Timer { Interval = 100 };
                    timer.Tick += (s, e) =>
                    {
                        var detailForm = Application.OpenForms.OfType<EventDetailForm>().FirstOrDefault();
                        if (detailForm == null) return;
                        timer.Stop();
                        details = detailForm.Controls.OfType<TextBox>().Single().Text;
                        detailForm.Close();
                    };
                    timer.Start();
                    Invoke(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, row));
                }
            });

            Assert.Contains("事件ID: 12", details);
            Assert.Contains("来源: 系统启动", details);
            Assert.Contains("类型: 启动", details);
            Assert.Contains("描述: 系统已启动，操作系统已加载完成", details);
        }

        [Fact]
        public void StartDateAfterEndDateShowsNoRows()
        {
            TestEventLog.RunOnStaThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    Query(form, DateTime.Today, DateTime.Today.AddDays(-1));
                    // The rejected range clears the grid and shows the message instead of
                    // querying.
                    Assert.Empty(ShownIds(form));
                    Assert.Equal("开始日期不能晚于结束日期", Find<Label>(form, "lblStatus").Text);
                }
            });
        }
    }
}

/*
 * Shows event-log entries for a chosen date range in a grid. The query button reads the range on a
 * background task and stores the result in CacheManager under a key for that range. ShowEvents
 * then takes filtered, sorted rows from the manager's smart cache. The checkboxes, search box and
 * column headers each change the one shared _filter and call ShowEvents, which draws nothing until
 * a query has set _queried and the stored range. Window bounds come from Settings at construction
 * and are saved on closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EventLogQueryTool.Properties;

namespace EventLogQueryTool
{
    public class MainForm : Form
    {
        private readonly LogReader _logReader = new LogReader();
        private readonly CacheManager _cacheManager = new CacheManager();
        private readonly CacheKeyGenerator _keyGenerator = new CacheKeyGenerator();
        private readonly Dictionary<EventType, CheckBox> _typeCheckBoxes = new Dictionary<EventType, CheckBox>();
        private bool _queried = false;
        private DateTime _queryStart;
        private DateTime _queryEnd;
        /// <summary>
        /// Mutated in place, so the sort column and direction carry over to new queries.
        /// </summary>
        private readonly SmartCacheManager.EventFilter _filter = new SmartCacheManager.EventFilter();
        private DateTimePicker dtpStart;
        private DateTimePicker dtpEnd;
        private Button btnQuery;
        private Button btnClearCache;
        private TextBox txtSearch;
        private DataGridView dgvEvents;
        private Label lblStatus;

        public MainForm()
        {
            InitializeComponent();
            LoadWindowSettings();
            lblStatus.Text = _logReader.GetPrivilegeWarningMessage();
        }

        /// <summary>
        /// The grid is added before the top panel and the status label, so it is docked last and
        /// fills only the space they leave.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "系统日志查询工具";
            MinimumSize = new Size(700, 400);
            Font = new Font("微软雅黑", 9F);

            dtpStart = new DateTimePicker { Name = "dtpStart", Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today.AddDays(-6) };
            dtpEnd = new DateTimePicker { Name = "dtpEnd", Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };

            btnQuery = new Button { Name = "btnQuery", Text = "查询", AutoSize = true };
            btnQuery.Click += BtnQuery_Click;

            btnClearCache = new Button { Name = "btnClearCache", Text = "清除缓存", AutoSize = true };
            btnClearCache.Click += BtnClearCache_Click;

            var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(5) };
            panel.Controls.Add(new Label { Text = "开始日期:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            panel.Controls.Add(dtpStart);
            panel.Controls.Add(new Label { Text = "结束日期:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            panel.Controls.Add(dtpEnd);
            panel.Controls.Add(btnQuery);
            panel.Controls.Add(btnClearCache);
            panel.SetFlowBreak(btnClearCache, true);

            foreach (var kvp in EventTypeDisplay.DisplayNames)
            {
                var checkBox = new CheckBox { Name = "chk" + kvp.Key, Text = kvp.Value, Checked = true, AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
                checkBox.CheckedChanged += (s, e) => ShowEvents();
                _typeCheckBoxes[kvp.Key] = checkBox;
                panel.Controls.Add(checkBox);
            }

            txtSearch = new TextBox { Name = "txtSearch", Width = 200 };
            txtSearch.TextChanged += (s, e) => ShowEvents();
            panel.Controls.Add(new Label { Text = "搜索:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            panel.Controls.Add(txtSearch);

            dgvEvents = new DataGridView
            {
                Name = "dgvEvents",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                BackgroundColor = SystemColors.Window
            };
            AddColumn("Time", "时间", "Time", 140).DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
            AddColumn("EventId", "事件ID", "EventId", 60);
            AddColumn("Level", "级别", "Level", 80);
            AddColumn("Source", "来源", "Source", 120);
            AddColumn("Type", "类型", "TypeDisplayName", 70);
            AddColumn("Description", "描述", "Description", 300).AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgvEvents.ColumnHeaderMouseClick += DgvEvents_ColumnHeaderMouseClick;
            dgvEvents.CellDoubleClick += DgvEvents_CellDoubleClick;

            lblStatus = new Label { Name = "lblStatus", Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft, BorderStyle = BorderStyle.Fixed3D };

            Controls.Add(dgvEvents);
            Controls.Add(panel);
            Controls.Add(lblStatus);
        }

        /// <summary>
        /// Programmatic sort mode stops the grid from sorting on its own; a header click instead
        /// puts the column Name into _filter.SortColumn.
        /// </summary>
        private DataGridViewColumn AddColumn(string name, string headerText, string propertyName, int width)
        {
            var column = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = headerText,
                DataPropertyName = propertyName,
                Width = width,
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
            dgvEvents.Columns.Add(column);
            return column;
        }

        private void LoadWindowSettings()
        {
            StartPosition = FormStartPosition.Manual;
            Size = Settings.Default.WindowSize;
            Location = Settings.Default.WindowLocation;
            if (Settings.Default.WindowMaximized)
                WindowState = FormWindowState.Maximized;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // When the window is maximized or minimized, RestoreBounds holds the normal-state
            // rectangle, so the saved size stays usable.
            var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            Settings.Default.WindowSize = bounds.Size;
            Settings.Default.WindowLocation = bounds.Location;
            Settings.Default.WindowMaximized = WindowState == FormWindowState.Maximized;
            Settings.Default.Save();
            _cacheManager.Dispose();
            base.OnFormClosing(e);
        }

        private async void BtnQuery_Click(object sender, EventArgs e)
        {
            // The range covers whole days, as CacheManager's "yyyyMMdd_yyyyMMdd" keys do.
            var start = dtpStart.Value.Date;
            // This is the last second of the end day, e.g. an end date D gives D 23:59:59.
            var end = dtpEnd.Value.Date.AddDays(1).AddSeconds(-1);
            // True only when the start day is after the end day, e.g. today at 00:00 against
            // yesterday at 23:59:59.
            if (start > end)
            {
                _queried = false;
                dgvEvents.DataSource = null;
                lblStatus.Text = "开始日期不能晚于结束日期";
                return;
            }

            string key = _keyGenerator.GenerateBaseKey(start, end);
            if (_cacheManager.Get(key) == null)
            {
                btnQuery.Enabled = false;
                lblStatus.Text = "正在查询...";
                var events = await Task.Run(() => _logReader.ReadEvents(start, end));
                _cacheManager.Add(key, events);
                btnQuery.Enabled = true;
            }

            _queryStart = start;
            _queryEnd = end;
            _queried = true;
            ShowEvents();
        }

        private void ShowEvents()
        {
            if (!_queried) return;

            _filter.SelectedTypes = new HashSet<EventType>(_typeCheckBoxes.Where(kvp => kvp.Value.Checked).Select(kvp => kvp.Key));
            _filter.SearchText = txtSearch.Text;
            var smartCache = _cacheManager.GetSmartCache();
            int total = 0;
            // This is null when there is no smart cache, which leaves total at 0 and the status at
            // 0 / 0.
            var rows = smartCache?.GetEvents(_queryStart, _queryEnd, _filter, out total);

            dgvEvents.DataSource = rows;
            lblStatus.Text = $"显示 {rows?.Count ?? 0} / {total} 条事件 | {smartCache?.GetStatistics()}";
        }

        private void DgvEvents_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            string column = dgvEvents.Columns[e.ColumnIndex].Name;
            // A repeat click on the same column flips the direction; a new column keeps the
            // current direction.
            if (column == _filter.SortColumn)
                _filter.SortAscending = !_filter.SortAscending;
            _filter.SortColumn = column;
            ShowEvents();
        }

        private void DgvEvents_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            // The rows are EventItem objects bound through DataSource, and the cast relies on
            // that.
            using (var detailForm = new EventDetailForm((EventItem)dgvEvents.Rows[e.RowIndex].DataBoundItem))
            {
                detailForm.ShowDialog(this);
            }
        }

        private void BtnClearCache_Click(object sender, EventArgs e)
        {
            // The grid keeps its rows; only the next query reads the log again.
            _cacheManager.Clear();
            lblStatus.Text = $"缓存已清除 | {_cacheManager.GetSmartCache()?.GetStatistics()}";
        }
    }
}

/*
 * Shows one event's fields as read-only text in a dialog and can open a web search for the event
 * with the configured search engine.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace EventLogQueryTool
{
    public class EventDetailForm : Form
    {
        private EventItem _event;
        private TextBox txtDetails;
        private Button btnSearch;
        private Button btnClose;

        public EventDetailForm(EventItem evt)
        {
            _event = evt;
            // Must run before LoadEventDetails, which writes into the text box created here.
            InitializeComponent();
            LoadEventDetails();
        }

        /// <summary>
        /// The Fill text box is added before the Bottom panel, so the panel docks first and the
        /// text box takes the space above it. The button label reads the engine name once, when the
        /// form is built.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "事件详细信息";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(600, 400);
            Size = new Size(700, 500);
            BackColor = SystemColors.Window;
            Font = new Font("微软雅黑", 9F);

            txtDetails = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Both,
                WordWrap = true,
                Dock = DockStyle.Fill,
                Font = new Font("微软雅黑", 9F),
                BackColor = SystemColors.Window,
                ForeColor = SystemColors.WindowText
            };

            btnSearch = new Button
            {
                Text = "联网搜索 (使用" + ConfigManager.GetCurrentSearchEngineName() + ")",
                AutoSize = true,
                Location = new Point(10, 10),
                Size = new Size(150, 30),
                Font = new Font("微软雅黑", 9F)
            };
            btnSearch.Click += BtnSearch_Click;

            btnClose = new Button
            {
                Text = "关闭",
                AutoSize = true,
                Location = new Point(170, 10),
                Size = new Size(80, 30),
                Font = new Font("微软雅黑", 9F)
            };
            btnClose.Click += (s, e) => Close();

            var panel = new Panel { Height = 45, Dock = DockStyle.Bottom, BackColor = SystemColors.Control };
            panel.Controls.Add(btnSearch);
            panel.Controls.Add(btnClose);

            Controls.Add(txtDetails);
            Controls.Add(panel);
        }

        private void LoadEventDetails()
        {
            string details = 
                $"时间: {_event.Time:yyyy-MM-dd HH:mm:ss}\r\n" +
                $"事件ID: {_event.EventId}\r\n" +
                $"级别: {_event.Level}\r\n" +
                $"来源: {_event.Source}\r\n" +
                $"类型: {EventTypeDisplay.GetDisplayName(_event.Type)}\r\n" +
                $"描述: {_event.Description}\r\n";

            txtDetails.Text = details;
        }

        private void BtnSearch_Click(object sender, EventArgs e)
        {
            string keyword = $"Windows 事件ID {_event.EventId} {_event.Source} {_event.Description}";
            // 使用配置的搜索引擎
            string url = ConfigManager.GetSearchEngineUrl(keyword); 

            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开浏览器: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

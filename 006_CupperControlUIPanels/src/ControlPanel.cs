/*
 * A settings-free control strip with two rows of status labels and buttons, one row for the storm
 * process and one for the agent, plus a service button and two info labels. Each button click is
 * re-raised as a public event, so the host decides what every button does. The host pushes state
 * back in through UpdateState, SetServiceState, the log-enable setters and the info setters; the
 * panel holds no state of its own beyond its controls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CupperControl.UI.Panels
{
    public class ControlPanel : UserControl
    {
        /// <summary>
        /// Every event is raised with this panel as the sender, not the button, so handlers cannot
        /// tell the buttons apart by sender.
        /// </summary>
        public event EventHandler? StormStartClicked;
        public event EventHandler? StormStopClicked;
        public event EventHandler? AgentStartClicked;
        public event EventHandler? AgentStopClicked;
        public event EventHandler? StormLogClicked;
        public event EventHandler? AgentLogClicked;
        public event EventHandler? ServiceToggleClicked;

        public ControlPanel()
        {
            InitializeComponent();
            // With no subscriber, the null-conditional call drops the click silently.
            _btnStormStart.Click += (_, e) => StormStartClicked?.Invoke(this, e);
            _btnStormStop.Click += (_, e) => StormStopClicked?.Invoke(this, e);
            _btnAgentStart.Click += (_, e) => AgentStartClicked?.Invoke(this, e);
            _btnAgentStop.Click += (_, e) => AgentStopClicked?.Invoke(this, e);
            _btnStormLog.Click += (_, e) => StormLogClicked?.Invoke(this, e);
            _btnAgentLog.Click += (_, e) => AgentLogClicked?.Invoke(this, e);
            _btnService.Click += (_, e) => ServiceToggleClicked?.Invoke(this, e);
        }

        #region Designer生成コード

        private IContainer components = null;

        // 区切り線
        private Panel _separator;

        // CupperStorm
        private Label _lblStormTitle;
        private Label _lblStormStatus;
        private Button _btnStormStart;
        private Button _btnStormStop;

        // CupperAgent
        private Label _lblAgentTitle;
        private Label _lblAgentStatus;
        private Button _btnAgentStart;
        private Button _btnAgentStop;
        private TableLayoutPanel tableLayoutPanel1;
        private Label lblAgentInfo;
        private Label lblStormInfo;
        private Button _btnAgentLog;
        private Button _btnStormLog;
        private Button _btnService;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The initial Enabled values match what UpdateState gives with every flag false: only the
        /// storm start button is on.
        /// </summary>
        private void InitializeComponent()
        {
            _separator = new Panel();
            _lblStormTitle = new Label();
            _lblStormStatus = new Label();
            _btnStormStart = new Button();
            _btnStormStop = new Button();
            _lblAgentTitle = new Label();
            _lblAgentStatus = new Label();
            _btnAgentStart = new Button();
            _btnAgentStop = new Button();
            tableLayoutPanel1 = new TableLayoutPanel();
            _btnService = new Button();
            _btnAgentLog = new Button();
            _btnStormLog = new Button();
            lblAgentInfo = new Label();
            lblStormInfo = new Label();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // _separator
            // 
            _separator.BackColor = SystemColors.ControlDark;
            _separator.Dock = DockStyle.Top;
            _separator.Location = new Point(0, 0);
            _separator.Name = "_separator";
            _separator.Size = new Size(700, 1);
            _separator.TabIndex = 4;
            // 
            // _lblStormTitle
            // 
            _lblStormTitle.Dock = DockStyle.Fill;
            _lblStormTitle.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            _lblStormTitle.Location = new Point(5, 5);
            _lblStormTitle.Margin = new Padding(5);
            _lblStormTitle.Name = "_lblStormTitle";
            _lblStormTitle.Size = new Size(140, 25);
            _lblStormTitle.TabIndex = 0;
            _lblStormTitle.Text = "CupperStorm";
            _lblStormTitle.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _lblStormStatus
            // 
            _lblStormStatus.Dock = DockStyle.Fill;
            _lblStormStatus.Font = new Font("Yu Gothic UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 128);
            _lblStormStatus.ForeColor = Color.Gray;
            _lblStormStatus.Location = new Point(155, 5);
            _lblStormStatus.Margin = new Padding(5);
            _lblStormStatus.Name = "_lblStormStatus";
            _lblStormStatus.Size = new Size(70, 25);
            _lblStormStatus.TabIndex = 1;
            _lblStormStatus.Text = "停止中";
            _lblStormStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // _btnStormStart
            // 
            _btnStormStart.Dock = DockStyle.Fill;
            _btnStormStart.Font = new Font("Yu Gothic UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 128);
            _btnStormStart.Location = new Point(233, 3);
            _btnStormStart.Name = "_btnStormStart";
            _btnStormStart.Size = new Size(84, 29);
            _btnStormStart.TabIndex = 2;
            _btnStormStart.Text = "▶ 起動";
            // 
            // _btnStormStop
            // 
            _btnStormStop.Dock = DockStyle.Fill;
            _btnStormStop.Enabled = false;
            _btnStormStop.Font = new Font("Yu Gothic UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 128);
            _btnStormStop.Location = new Point(323, 3);
            _btnStormStop.Name = "_btnStormStop";
            _btnStormStop.Size = new Size(84, 29);
            _btnStormStop.TabIndex = 3;
            _btnStormStop.Text = "■ 停止";
            // 
            // _lblAgentTitle
            // 
            _lblAgentTitle.Dock = DockStyle.Fill;
            _lblAgentTitle.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            _lblAgentTitle.Location = new Point(5, 40);
            _lblAgentTitle.Margin = new Padding(5);
            _lblAgentTitle.Name = "_lblAgentTitle";
            _lblAgentTitle.Size = new Size(140, 25);
            _lblAgentTitle.TabIndex = 4;
            _lblAgentTitle.Text = "CupperAgent";
            _lblAgentTitle.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _lblAgentStatus
            // 
            _lblAgentStatus.Dock = DockStyle.Fill;
            _lblAgentStatus.Font = new Font("Yu Gothic UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 128);
            _lblAgentStatus.ForeColor = Color.Gray;
            _lblAgentStatus.Location = new Point(155, 40);
            _lblAgentStatus.Margin = new Padding(5);
            _lblAgentStatus.Name = "_lblAgentStatus";
            _lblAgentStatus.Size = new Size(70, 25);
            _lblAgentStatus.TabIndex = 5;
            _lblAgentStatus.Text = "停止中";
            _lblAgentStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // _btnAgentStart
            // 
            _btnAgentStart.Dock = DockStyle.Fill;
            _btnAgentStart.Enabled = false;
            _btnAgentStart.Font = new Font("Yu Gothic UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 128);
            _btnAgentStart.Location = new Point(233, 38);
            _btnAgentStart.Name = "_btnAgentStart";
            _btnAgentStart.Size = new Size(84, 29);
            _btnAgentStart.TabIndex = 6;
            _btnAgentStart.Text = "▶ 起動";
            // 
            // _btnAgentStop
            // 
            _btnAgentStop.Dock = DockStyle.Fill;
            _btnAgentStop.Enabled = false;
            _btnAgentStop.Font = new Font("Yu Gothic UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 128);
            _btnAgentStop.Location = new Point(323, 38);
            _btnAgentStop.Name = "_btnAgentStop";
            _btnAgentStop.Size = new Size(84, 29);
            _btnAgentStop.TabIndex = 7;
            _btnAgentStop.Text = "■ 停止";
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 7;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(_btnAgentLog, 4, 1);
            tableLayoutPanel1.Controls.Add(_btnStormLog, 4, 0);
            tableLayoutPanel1.Controls.Add(lblAgentInfo, 6, 1);
            tableLayoutPanel1.Controls.Add(lblStormInfo, 6, 0);
            tableLayoutPanel1.Controls.Add(_btnAgentStop, 3, 1);
            tableLayoutPanel1.Controls.Add(_btnAgentStart, 2, 1);
            tableLayoutPanel1.Controls.Add(_btnStormStop, 3, 0);
            tableLayoutPanel1.Controls.Add(_btnStormStart, 2, 0);
            tableLayoutPanel1.Controls.Add(_lblStormStatus, 1, 0);
            tableLayoutPanel1.Controls.Add(_lblStormTitle, 0, 0);
            tableLayoutPanel1.Controls.Add(_lblAgentStatus, 1, 1);
            tableLayoutPanel1.Controls.Add(_lblAgentTitle, 0, 1);
            tableLayoutPanel1.Controls.Add(_btnService, 5, 0);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 1);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 3;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Size = new Size(700, 149);
            tableLayoutPanel1.TabIndex = 6;
            // 
            // _btnService
            // 
            _btnService.Font = new Font("Yu Gothic UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 128);
            _btnService.Location = new Point(503, 3);
            _btnService.Name = "_btnService";
            _btnService.Size = new Size(104, 29);
            _btnService.TabIndex = 12;
            _btnService.Text = "サービス登録";
            // 
            // _btnAgentLog
            // 
            _btnAgentLog.Dock = DockStyle.Fill;
            _btnAgentLog.Enabled = false;
            _btnAgentLog.Font = new Font("Yu Gothic UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 128);
            _btnAgentLog.Location = new Point(413, 38);
            _btnAgentLog.Name = "_btnAgentLog";
            _btnAgentLog.Size = new Size(84, 29);
            _btnAgentLog.TabIndex = 11;
            _btnAgentLog.Text = "ログ";
            // 
            // _btnStormLog
            // 
            _btnStormLog.Dock = DockStyle.Fill;
            _btnStormLog.Enabled = false;
            _btnStormLog.Font = new Font("Yu Gothic UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 128);
            _btnStormLog.Location = new Point(413, 3);
            _btnStormLog.Name = "_btnStormLog";
            _btnStormLog.Size = new Size(84, 29);
            _btnStormLog.TabIndex = 10;
            _btnStormLog.Text = "ログ";
            // 
            // lblAgentInfo
            // 
            lblAgentInfo.Dock = DockStyle.Fill;
            lblAgentInfo.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblAgentInfo.Location = new Point(615, 40);
            lblAgentInfo.Margin = new Padding(5);
            lblAgentInfo.Name = "lblAgentInfo";
            lblAgentInfo.Size = new Size(80, 25);
            lblAgentInfo.TabIndex = 9;
            lblAgentInfo.Text = "CupperAgent Info";
            lblAgentInfo.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblStormInfo
            // 
            lblStormInfo.Dock = DockStyle.Fill;
            lblStormInfo.Font = new Font("Segoe UI", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblStormInfo.Location = new Point(615, 5);
            lblStormInfo.Margin = new Padding(5);
            lblStormInfo.Name = "lblStormInfo";
            lblStormInfo.Size = new Size(80, 25);
            lblStormInfo.TabIndex = 8;
            lblStormInfo.Text = "CupperStorm Info";
            lblStormInfo.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // ControlPanel
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel1);
            Controls.Add(_separator);
            Name = "ControlPanel";
            Size = new Size(700, 150);
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        // ---- 公開メソッド ----

        /// <summary>
        /// サービスボタンの表示と有効状態を更新する。
        /// </summary>
        public void SetServiceState(bool installed, bool isAdmin)
        {
            _btnService.Text = installed ? "サービス解除" : "サービス登録";
            // This depends only on isAdmin, so a non-admin sees the button disabled whether or not
            // the service is installed.
            _btnService.Enabled = isAdmin;
        }

        public void SetStormLogEnabled(bool enabled) => _btnStormLog.Enabled = enabled;
        public void SetAgentLogEnabled(bool enabled) => _btnAgentLog.Enabled = enabled;

        public void UpdateState(bool stormReady, bool stormAlive, bool agentAlive, bool serviceInstalled, bool isAdmin)
        {
            // Once a service is installed, storm start and stop need admin rights: installed=true
            // and isAdmin=false gives false, disabling both storm buttons. Agent buttons ignore
            // this flag.
            bool adminOrNoSvc = !serviceInstalled || isAdmin;
            // The label shows running only when stormReady is true, so a process that is alive but
            // not ready still reads as stopped.
            SetStatus(_lblStormStatus, stormReady);
            _btnStormStart.Enabled = !stormReady && !stormAlive && adminOrNoSvc;
            // With stormReady=false and stormAlive=true, start is off and stop is on, so a process
            // still starting up can be stopped.
            _btnStormStop.Enabled = (stormReady || stormAlive) && adminOrNoSvc;

            SetStatus(_lblAgentStatus, agentAlive);
            // The agent can only start once storm is ready.
            _btnAgentStart.Enabled = stormReady && !agentAlive;
            _btnAgentStop.Enabled = agentAlive;
        }

        /// <summary>
        /// CupperStorm 情報ラベルを更新する。
        /// </summary>
        public void SetStormInfo(string text) => lblStormInfo.Text = text;

        /// <summary>
        /// CupperAgent 情報ラベルを更新する。
        /// </summary>
        public void SetAgentInfo(string text) => lblAgentInfo.Text = text;

        private static void SetStatus(Label lbl, bool running)
        {
            // A running status is shown in dark green; a stopped status is shown in gray.
            lbl.Text = running ? "実行中" : "停止中";
            lbl.ForeColor = running
                ? Color.FromArgb(0, 140, 0)
                : Color.Gray;
        }
    }
}

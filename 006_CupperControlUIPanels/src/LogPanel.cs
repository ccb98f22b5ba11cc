/*
 * A read-only, multi-line log view with a header row holding a clear button. The host calls
 * AppendLine to add text. ClearLog empties the box and is called both by the button and by the
 * host.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CupperControl.UI.Panels
{
    public class LogPanel : UserControl
    {
        public LogPanel()
        {
            InitializeComponent();
            _btnClearLog.Click += (_, _) => ClearLog();
        }

        public void AppendLine(string text)
        {
            _logBox.AppendText(text + Environment.NewLine);
            // AppendText leaves the caret at the end, so this keeps the newest line in view.
            _logBox.ScrollToCaret();
        }

        public void ClearLog() => _logBox.Clear();

        #region Designer生成コード

        private IContainer components = null;
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private Label _lblLog;
        private Button _btnClearLog;
        /// <summary>
        /// WordWrap is off, so long lines scroll horizontally instead of wrapping.
        /// </summary>
        private TextBox _logBox;
        private TableLayoutPanel tableLayoutPanel1;

        private void InitializeComponent()
        {
            _lblLog = new Label();
            _btnClearLog = new Button();
            _logBox = new TextBox();
            tableLayoutPanel1 = new TableLayoutPanel();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // _lblLog
            // 
            _lblLog.Dock = DockStyle.Fill;
            _lblLog.Location = new Point(5, 5);
            _lblLog.Margin = new Padding(5);
            _lblLog.Name = "_lblLog";
            _lblLog.Size = new Size(610, 20);
            _lblLog.TabIndex = 2;
            _lblLog.Text = "ログ";
            _lblLog.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _btnClearLog
            // 
            _btnClearLog.Dock = DockStyle.Fill;
            _btnClearLog.Location = new Point(623, 3);
            _btnClearLog.Name = "_btnClearLog";
            _btnClearLog.Size = new Size(74, 24);
            _btnClearLog.TabIndex = 4;
            _btnClearLog.Text = "クリア";
            // 
            // _logBox
            // 
            _logBox.BackColor = Color.FromArgb(210, 210, 210);
            _logBox.BorderStyle = BorderStyle.FixedSingle;
            tableLayoutPanel1.SetColumnSpan(_logBox, 2);
            _logBox.Dock = DockStyle.Fill;
            _logBox.Font = new Font("Consolas", 11F);
            _logBox.ForeColor = Color.FromArgb(20, 20, 20);
            _logBox.Location = new Point(3, 33);
            _logBox.Multiline = true;
            _logBox.Name = "_logBox";
            _logBox.ReadOnly = true;
            _logBox.ScrollBars = ScrollBars.Both;
            _logBox.Size = new Size(694, 464);
            _logBox.TabIndex = 3;
            _logBox.WordWrap = false;
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            tableLayoutPanel1.Controls.Add(_lblLog, 0, 0);
            tableLayoutPanel1.Controls.Add(_logBox, 0, 1);
            tableLayoutPanel1.Controls.Add(_btnClearLog, 1, 0);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            tableLayoutPanel1.Size = new Size(700, 500);
            tableLayoutPanel1.TabIndex = 5;
            // 
            // LogPanel
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel1);
            Name = "LogPanel";
            Size = new Size(700, 500);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
    }
}

/*
 * Top-most, dark-red crash notice form whose text, button and layout come from public properties.
 * OnLoad applies CompactMode and calls Refresh, which copies the properties onto the labels and
 * the button. Clicks on the button are re-raised as ActionButtonClicked.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GenLib.Utils
{
    public class CrashReportMessageBox : Form
    {
        public CrashReportMessageBox()
        {
            InitializeComponent();
        }

        public string TitleMessage { get; set; }

        public string DetailMessage { get; set; }

        public string ActionButtonText { get; set; }

        public bool ActionButtonVisible { get; set; }

        public bool CompactMode { get; set; }

        public event EventHandler ActionButtonClicked;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            btnAction.Click += BtnAction_Click;

            // The compact layout hides the title, lets the detail label fill the form and docks
            // the button on the right, for a one-line strip.
            if(CompactMode)
            {
                labDetail.Dock = DockStyle.Fill;
                btnAction.Dock = DockStyle.Right;
                labTitle.Visible = false;
            }

            Refresh();
        }

        /// <summary>
        /// Properties changed after the form is shown take effect only when Refresh is called
        /// again, on the form's own thread.
        /// </summary>
        public override void Refresh()
        {
            labTitle.Text = TitleMessage;
            labDetail.Text = DetailMessage;
            btnAction.Visible = ActionButtonVisible;
            btnAction.Text = ActionButtonText;

            base.Refresh();
        }

        private void BtnAction_Click(object sender, EventArgs e)
        {
            // The null check skips raising the event when nothing is subscribed.
            if(ActionButtonClicked != null)
            {
                ActionButtonClicked(this, EventArgs.Empty);
            }
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label labTitle;
        private System.Windows.Forms.Label labDetail;
        private System.Windows.Forms.Button btnAction;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labTitle = new System.Windows.Forms.Label();
            this.labDetail = new System.Windows.Forms.Label();
            this.btnAction = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labTitle
            // 
            this.labTitle.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.labTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labTitle.ForeColor = System.Drawing.Color.White;
            this.labTitle.Location = new System.Drawing.Point(16, 13);
            this.labTitle.Name = "labTitle";
            this.labTitle.Size = new System.Drawing.Size(481, 45);
            this.labTitle.TabIndex = 0;
            this.labTitle.Text = "APP CRASHED";
            // 
            // labDetail
            // 
            this.labDetail.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labDetail.ForeColor = System.Drawing.Color.White;
            this.labDetail.Location = new System.Drawing.Point(16, 58);
            this.labDetail.Name = "labDetail";
            this.labDetail.Size = new System.Drawing.Size(481, 147);
            this.labDetail.TabIndex = 1;
            this.labDetail.Text = "APP CRASHED";
            // 
            // btnAction
            // 
            this.btnAction.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnAction.Location = new System.Drawing.Point(20, 208);
            this.btnAction.Name = "btnAction";
            this.btnAction.Size = new System.Drawing.Size(143, 39);
            this.btnAction.TabIndex = 2;
            this.btnAction.Text = "button1";
            this.btnAction.UseVisualStyleBackColor = true;
            // 
            // CrashReportMessageBox
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.DarkRed;
            this.ClientSize = new System.Drawing.Size(513, 263);
            this.ControlBox = false;
            this.Controls.Add(this.btnAction);
            this.Controls.Add(this.labDetail);
            this.Controls.Add(this.labTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "CrashReportMessageBox";
            this.Padding = new System.Windows.Forms.Padding(4);
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);

        }
    }
}

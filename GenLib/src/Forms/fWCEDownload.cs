/*
 * A fixed, top-most dialog without a control box, centred on screen, whose single label fills it;
 * SetText replaces both its caption and the centred message.
 */
using System.Windows.Forms;

namespace GenLib.Forms
{
    /// <summary>
    /// Shows which file is being downloaded.
    /// </summary>
    public class fWCEDownload : Form
    {
        public fWCEDownload()
        {
            InitializeComponent();
        }

        public void SetText(string title, string text)
        {
            this.Text = title;
            this.labText.Text = text;
        }

        private System.Windows.Forms.Label labText;

        private void InitializeComponent()
        {
            this.labText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labText
            // 
            this.labText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labText.Name = "labText";
            this.labText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // fWCEDownload
            // 
            this.ClientSize = new System.Drawing.Size(240, 80);
            this.ControlBox = false;
            this.Controls.Add(this.labText);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "fWCEDownload";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}

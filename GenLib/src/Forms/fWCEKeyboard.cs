/*
 * A modal on-screen keyboard. InitializeComponent builds one button per character of Keys, and
 * each button holds its character in Tag. Key_Click appends that Tag, Back drops the last
 * character, and OK or Cancel close the dialog through their DialogResult, which GetInput reads.
 */
using System;
using System.Windows.Forms;

namespace GenLib.Forms
{
    /// <summary>
    /// An on-screen keyboard: letters, digits, space, backspace, OK and Cancel.
    /// </summary>
    public class fWCEKeyboard : Form
    {
        /// <summary>
        /// The buttons follow the order of this string; the space character gets a wider button
        /// labelled Space.
        /// </summary>
        private static readonly string Keys = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 ";

        public fWCEKeyboard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// OK gives true and the edited text; Cancel gives false and leaves the text.
        /// </summary>
        public bool GetInput(string title, ref string text)
        {
            this.Text = title;
            this.txtInput.Text = text;
            if (this.ShowDialog() != DialogResult.OK)
            {
                return false;
            }
            text = this.txtInput.Text;
            return true;
        }

        /// <summary>
        /// Opens with an empty title and writes back to the text box only on OK.
        /// </summary>
        public bool GetInput(TextBox textBox)
        {
            string text = textBox.Text;
            if (!GetInput("", ref text))
            {
                return false;
            }
            textBox.Text = text;
            return true;
        }

        private void Key_Click(object sender, EventArgs e)
        {
            // The Tag is appended, not the label, so the Space button adds a real space.
            this.txtInput.Text += (string)((Button)sender).Tag;
        }

        private void BtnBackspace_Click(object sender, EventArgs e)
        {
            if (this.txtInput.Text.Length > 0)
            {
                this.txtInput.Text = this.txtInput.Text.Substring(0, this.txtInput.Text.Length - 1);
            }
        }

        private System.Windows.Forms.TextBox txtInput;
        private System.Windows.Forms.FlowLayoutPanel panKeys;
        private System.Windows.Forms.Button btnBackspace;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        private void InitializeComponent()
        {
            this.txtInput = new System.Windows.Forms.TextBox();
            this.panKeys = new System.Windows.Forms.FlowLayoutPanel();
            this.btnBackspace = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtInput
            // 
            this.txtInput.Dock = System.Windows.Forms.DockStyle.Top;
            this.txtInput.Name = "txtInput";
            // 
            // panKeys: one button a key
            // 
            this.panKeys.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panKeys.Name = "panKeys";
            foreach (char key in Keys)
            {
                Button button = new Button();
                button.Size = new System.Drawing.Size(key == ' ' ? 84 : 40, 36);
                button.Tag = key.ToString();
                button.Text = key == ' ' ? "Space" : key.ToString();
                button.Click += new System.EventHandler(this.Key_Click);
                this.panKeys.Controls.Add(button);
            }
            // 
            // btnBackspace
            // 
            this.btnBackspace.Size = new System.Drawing.Size(84, 36);
            this.btnBackspace.Text = "Back";
            this.btnBackspace.Click += new System.EventHandler(this.BtnBackspace_Click);
            this.panKeys.Controls.Add(this.btnBackspace);
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Size = new System.Drawing.Size(84, 36);
            this.btnOK.Text = "OK";
            this.panKeys.Controls.Add(this.btnOK);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Size = new System.Drawing.Size(84, 36);
            this.btnCancel.Text = "Cancel";
            this.panKeys.Controls.Add(this.btnCancel);
            // 
            // fWCEKeyboard
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(460, 260);
            this.Controls.Add(this.panKeys);
            this.Controls.Add(this.txtInput);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "fWCEKeyboard";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}

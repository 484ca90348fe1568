/*
 * Shows the stored program path in a text box that Browse... can fill from a file picker. OK
 * passes the box's text to SetExecutePath, which the P1 and P2 dialogs override to call their
 * delegate, and both OK and Cancel then close the form.
 */
using System;
using System.Windows.Forms;

namespace WPFOSD
{
    /// <summary>
    /// Body of the P1 and P2 setting dialogs: the stored program's path, Browse..., OK and Cancel.
    /// OK hands the path to the key's own dialog, which hands it to its caller.
    /// </summary>
    public class SettingWnd : Form
    {
        private TextBox PathTextBox;
        private Button BrowseButton;
        private Button OKButton;
        private Button CancelSettingButton;

        protected SettingWnd(string Title, string ExecutePath)
        {
            InitializeComponent();
            this.Text = Title;
            this.PathTextBox.Text = ExecutePath;
        }

        /// <summary>
        /// Does nothing here, so the path reaches a caller only through a subclass's override.
        /// </summary>
        protected virtual void SetExecutePath(string ExecutePath)
        {
        }

        /// <summary>
        /// AcceptButton and CancelButton make Enter click OK and Esc click Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.PathTextBox = new System.Windows.Forms.TextBox();
            this.BrowseButton = new System.Windows.Forms.Button();
            this.OKButton = new System.Windows.Forms.Button();
            this.CancelSettingButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // PathTextBox
            // 
            this.PathTextBox.Location = new System.Drawing.Point(12, 12);
            this.PathTextBox.Name = "PathTextBox";
            this.PathTextBox.Size = new System.Drawing.Size(300, 21);
            // 
            // BrowseButton
            // 
            this.BrowseButton.Location = new System.Drawing.Point(318, 11);
            this.BrowseButton.Name = "BrowseButton";
            this.BrowseButton.Size = new System.Drawing.Size(75, 23);
            this.BrowseButton.Text = "Browse...";
            this.BrowseButton.Click += new System.EventHandler(this.BrowseButton_Click);
            // 
            // OKButton
            // 
            this.OKButton.Location = new System.Drawing.Point(237, 45);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size(75, 23);
            this.OKButton.Text = "OK";
            this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
            // 
            // CancelSettingButton
            // 
            this.CancelSettingButton.Location = new System.Drawing.Point(318, 45);
            this.CancelSettingButton.Name = "CancelSettingButton";
            this.CancelSettingButton.Size = new System.Drawing.Size(75, 23);
            this.CancelSettingButton.Text = "Cancel";
            this.CancelSettingButton.Click += new System.EventHandler(this.CancelSettingButton_Click);
            // 
            // SettingWnd
            // 
            this.AcceptButton = this.OKButton;
            this.CancelButton = this.CancelSettingButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(405, 80);
            this.Controls.Add(this.PathTextBox);
            this.Controls.Add(this.BrowseButton);
            this.Controls.Add(this.OKButton);
            this.Controls.Add(this.CancelSettingButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingWnd";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ProgramDialog = new OpenFileDialog())
            {
                ProgramDialog.Filter = "Programs (*.exe)|*.exe|All files (*.*)|*.*";
                if (ProgramDialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.PathTextBox.Text = ProgramDialog.FileName;
                }
            }
        }

        private void OKButton_Click(object sender, EventArgs e)
        {
            // Whatever the box holds, an empty string included, is handed on, and this happens
            // before Close.
            SetExecutePath(this.PathTextBox.Text);
            this.Close();
        }

        private void CancelSettingButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}

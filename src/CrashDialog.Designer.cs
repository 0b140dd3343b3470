using System.Drawing;
using System.Windows.Forms;

namespace IxreLix
{
    partial class CrashDialog
    {
        private System.ComponentModel.IContainer components = null;
        private Label messageLabel;
        private TextBox detailsTextBox;
        private Button stopButton;
        private Button continueButton;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.messageLabel = new System.Windows.Forms.Label();
            this.detailsTextBox = new System.Windows.Forms.TextBox();
            this.stopButton = new System.Windows.Forms.Button();
            this.continueButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.BackColor = System.Drawing.Color.Transparent;
            this.messageLabel.Location = new System.Drawing.Point(92, 12);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(440, 32);
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "IxreLix met an error. Visual Studio carries on; you can stop IxreLix for the rest of this session.";
            // 
            // detailsTextBox
            // 
            this.detailsTextBox.Location = new System.Drawing.Point(92, 48);
            this.detailsTextBox.Multiline = true;
            this.detailsTextBox.Name = "detailsTextBox";
            this.detailsTextBox.ReadOnly = true;
            this.detailsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.detailsTextBox.Size = new System.Drawing.Size(440, 220);
            this.detailsTextBox.TabIndex = 1;
            this.detailsTextBox.WordWrap = false;
            // 
            // stopButton
            // 
            this.stopButton.DialogResult = System.Windows.Forms.DialogResult.Abort;
            this.stopButton.Location = new System.Drawing.Point(316, 280);
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size(105, 23);
            this.stopButton.TabIndex = 2;
            this.stopButton.Text = "Stop IxreLix";
            this.stopButton.UseVisualStyleBackColor = true;
            // 
            // continueButton
            // 
            this.continueButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.continueButton.Location = new System.Drawing.Point(427, 280);
            this.continueButton.Name = "continueButton";
            this.continueButton.Size = new System.Drawing.Size(105, 23);
            this.continueButton.TabIndex = 3;
            this.continueButton.Text = "Carry on";
            this.continueButton.UseVisualStyleBackColor = true;
            // 
            // CrashDialog
            // 
            this.AcceptButton = this.continueButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.continueButton;
            this.ClientSize = new System.Drawing.Size(544, 315);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.detailsTextBox);
            this.Controls.Add(this.stopButton);
            this.Controls.Add(this.continueButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CrashDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "IxreLix";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.CrashDialog_Paint);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}

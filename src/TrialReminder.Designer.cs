using System.Drawing;
using System.Windows.Forms;

namespace IxreLix
{
    partial class TrialReminder
    {
        private System.ComponentModel.IContainer components = null;
        private Label mustBuyLabel;
        private Button okButton;
        private Button buyNowButton;
        private Label daysLabel;
        private Label countLabel;
        private Label label1;
        private PictureBox pictureBox1;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrialReminder));
            this.mustBuyLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.buyNowButton = new System.Windows.Forms.Button();
            this.daysLabel = new System.Windows.Forms.Label();
            this.countLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // mustBuyLabel
            // 
            this.mustBuyLabel.BackColor = System.Drawing.Color.Transparent;
            this.mustBuyLabel.Location = new System.Drawing.Point(104, 127);
            this.mustBuyLabel.Name = "mustBuyLabel";
            this.mustBuyLabel.Size = new System.Drawing.Size(197, 19);
            this.mustBuyLabel.TabIndex = 9;
            this.mustBuyLabel.Text = "You must buy a license to continue.";
            this.mustBuyLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.mustBuyLabel.Visible = false;
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.okButton.Location = new System.Drawing.Point(122, 152);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 10;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // buyNowButton
            // 
            this.buyNowButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buyNowButton.Location = new System.Drawing.Point(208, 152);
            this.buyNowButton.Name = "buyNowButton";
            this.buyNowButton.Size = new System.Drawing.Size(75, 23);
            this.buyNowButton.TabIndex = 11;
            this.buyNowButton.Text = "Buy now";
            this.buyNowButton.UseVisualStyleBackColor = true;
            this.buyNowButton.Click += new System.EventHandler(this.buyNowButton_Click);
            // 
            // daysLabel
            // 
            this.daysLabel.BackColor = System.Drawing.Color.Transparent;
            this.daysLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.daysLabel.Location = new System.Drawing.Point(104, 103);
            this.daysLabel.Name = "daysLabel";
            this.daysLabel.Size = new System.Drawing.Size(197, 19);
            this.daysLabel.TabIndex = 8;
            this.daysLabel.Text = "free trial days left.";
            this.daysLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // countLabel
            // 
            this.countLabel.BackColor = System.Drawing.Color.Transparent;
            this.countLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.countLabel.Location = new System.Drawing.Point(104, 53);
            this.countLabel.Name = "countLabel";
            this.countLabel.Size = new System.Drawing.Size(197, 44);
            this.countLabel.TabIndex = 7;
            this.countLabel.Text = "10";
            this.countLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(104, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(197, 23);
            this.label1.TabIndex = 6;
            this.label1.Text = "You have";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(16, 17);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(59, 50);
            this.pictureBox1.TabIndex = 24;
            this.pictureBox1.TabStop = false;
            // 
            // TrialReminder
            // 
            this.AcceptButton = ((System.Windows.Forms.IButtonControl)(this.buyNowButton));
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = ((System.Windows.Forms.IButtonControl)(this.okButton));
            this.ClientSize = new System.Drawing.Size(336, 206);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.mustBuyLabel);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.buyNowButton);
            this.Controls.Add(this.daysLabel);
            this.Controls.Add(this.countLabel);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TrialReminder";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "IxreLix";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.TrialReminder_Paint);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}

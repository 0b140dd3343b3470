using System.Drawing;
using System.Windows.Forms;

namespace IxreLix
{
    partial class ConfigForm
    {
        private System.ComponentModel.IContainer components = null;
        private CheckBox enabledCheckBox;
        private CheckBox hoverPopupsCheckBox;
        private CheckBox showRawPointersCheckBox;
        private Label maxWidthLabel;
        private NumericUpDown maxWidthUpDown;
        private CheckBox limitDecimalsCheckBox;
        private NumericUpDown limitDecimalsToUpDown;
        private Label substitutionsLabel;
        private TextBox substitutionsTextBox;
        private Label accessorsLabel;
        private TextBox accessorsTextBox;
        private Label formatsLabel;
        private TextBox formatsTextBox;
        private LinkLabel licenseLinkLabel;
        private Label serialLabel;
        private TextBox licenseKeyTextBox;
        private Label licenseErrorLabel;
        private Button okButton;
        private Button cancelButton;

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
            this.enabledCheckBox = new System.Windows.Forms.CheckBox();
            this.hoverPopupsCheckBox = new System.Windows.Forms.CheckBox();
            this.showRawPointersCheckBox = new System.Windows.Forms.CheckBox();
            this.maxWidthLabel = new System.Windows.Forms.Label();
            this.maxWidthUpDown = new System.Windows.Forms.NumericUpDown();
            this.limitDecimalsCheckBox = new System.Windows.Forms.CheckBox();
            this.limitDecimalsToUpDown = new System.Windows.Forms.NumericUpDown();
            this.substitutionsLabel = new System.Windows.Forms.Label();
            this.substitutionsTextBox = new System.Windows.Forms.TextBox();
            this.accessorsLabel = new System.Windows.Forms.Label();
            this.accessorsTextBox = new System.Windows.Forms.TextBox();
            this.formatsLabel = new System.Windows.Forms.Label();
            this.formatsTextBox = new System.Windows.Forms.TextBox();
            this.licenseLinkLabel = new System.Windows.Forms.LinkLabel();
            this.serialLabel = new System.Windows.Forms.Label();
            this.licenseKeyTextBox = new System.Windows.Forms.TextBox();
            this.licenseErrorLabel = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.maxWidthUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.limitDecimalsToUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // enabledCheckBox
            // 
            this.enabledCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.enabledCheckBox.Location = new System.Drawing.Point(92, 12);
            this.enabledCheckBox.Name = "enabledCheckBox";
            this.enabledCheckBox.Size = new System.Drawing.Size(200, 20);
            this.enabledCheckBox.TabIndex = 0;
            this.enabledCheckBox.Text = "Show inline values";
            // 
            // hoverPopupsCheckBox
            // 
            this.hoverPopupsCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.hoverPopupsCheckBox.Location = new System.Drawing.Point(92, 34);
            this.hoverPopupsCheckBox.Name = "hoverPopupsCheckBox";
            this.hoverPopupsCheckBox.Size = new System.Drawing.Size(200, 20);
            this.hoverPopupsCheckBox.TabIndex = 1;
            this.hoverPopupsCheckBox.Text = "Show popups on hover";
            // 
            // showRawPointersCheckBox
            // 
            this.showRawPointersCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.showRawPointersCheckBox.Location = new System.Drawing.Point(92, 56);
            this.showRawPointersCheckBox.Name = "showRawPointersCheckBox";
            this.showRawPointersCheckBox.Size = new System.Drawing.Size(200, 20);
            this.showRawPointersCheckBox.TabIndex = 2;
            this.showRawPointersCheckBox.Text = "Show raw pointers";
            // 
            // maxWidthLabel
            // 
            this.maxWidthLabel.BackColor = System.Drawing.Color.Transparent;
            this.maxWidthLabel.Location = new System.Drawing.Point(310, 14);
            this.maxWidthLabel.Name = "maxWidthLabel";
            this.maxWidthLabel.Size = new System.Drawing.Size(150, 20);
            this.maxWidthLabel.TabIndex = 3;
            this.maxWidthLabel.Text = "Maximum value width:";
            // 
            // maxWidthUpDown
            // 
            this.maxWidthUpDown.Location = new System.Drawing.Point(466, 12);
            this.maxWidthUpDown.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.maxWidthUpDown.Minimum = new decimal(new int[] { 8, 0, 0, 0 });
            this.maxWidthUpDown.Name = "maxWidthUpDown";
            this.maxWidthUpDown.Size = new System.Drawing.Size(60, 20);
            this.maxWidthUpDown.TabIndex = 4;
            // 
            // limitDecimalsCheckBox
            // 
            this.limitDecimalsCheckBox.BackColor = System.Drawing.Color.Transparent;
            this.limitDecimalsCheckBox.Location = new System.Drawing.Point(310, 36);
            this.limitDecimalsCheckBox.Name = "limitDecimalsCheckBox";
            this.limitDecimalsCheckBox.Size = new System.Drawing.Size(150, 20);
            this.limitDecimalsCheckBox.TabIndex = 5;
            this.limitDecimalsCheckBox.Text = "Limit decimals to:";
            // 
            // limitDecimalsToUpDown
            // 
            this.limitDecimalsToUpDown.Location = new System.Drawing.Point(466, 34);
            this.limitDecimalsToUpDown.Maximum = new decimal(new int[] { 15, 0, 0, 0 });
            this.limitDecimalsToUpDown.Name = "limitDecimalsToUpDown";
            this.limitDecimalsToUpDown.Size = new System.Drawing.Size(60, 20);
            this.limitDecimalsToUpDown.TabIndex = 6;
            // 
            // substitutionsLabel
            // 
            this.substitutionsLabel.BackColor = System.Drawing.Color.Transparent;
            this.substitutionsLabel.Location = new System.Drawing.Point(92, 86);
            this.substitutionsLabel.Name = "substitutionsLabel";
            this.substitutionsLabel.Size = new System.Drawing.Size(440, 18);
            this.substitutionsLabel.TabIndex = 7;
            this.substitutionsLabel.Text = "Substitutions (text, replacement), one a line, columns separated by tabs:";
            // 
            // substitutionsTextBox
            // 
            this.substitutionsTextBox.AcceptsReturn = true;
            this.substitutionsTextBox.AcceptsTab = true;
            this.substitutionsTextBox.Location = new System.Drawing.Point(92, 106);
            this.substitutionsTextBox.Multiline = true;
            this.substitutionsTextBox.Name = "substitutionsTextBox";
            this.substitutionsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.substitutionsTextBox.Size = new System.Drawing.Size(440, 80);
            this.substitutionsTextBox.TabIndex = 8;
            this.substitutionsTextBox.WordWrap = false;
            // 
            // accessorsLabel
            // 
            this.accessorsLabel.BackColor = System.Drawing.Color.Transparent;
            this.accessorsLabel.Location = new System.Drawing.Point(92, 194);
            this.accessorsLabel.Name = "accessorsLabel";
            this.accessorsLabel.Size = new System.Drawing.Size(440, 18);
            this.accessorsLabel.TabIndex = 9;
            this.accessorsLabel.Text = "Accessors (type, accessor, member format):";
            // 
            // accessorsTextBox
            // 
            this.accessorsTextBox.AcceptsReturn = true;
            this.accessorsTextBox.AcceptsTab = true;
            this.accessorsTextBox.Location = new System.Drawing.Point(92, 214);
            this.accessorsTextBox.Multiline = true;
            this.accessorsTextBox.Name = "accessorsTextBox";
            this.accessorsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.accessorsTextBox.Size = new System.Drawing.Size(440, 80);
            this.accessorsTextBox.TabIndex = 10;
            this.accessorsTextBox.WordWrap = false;
            // 
            // formatsLabel
            // 
            this.formatsLabel.BackColor = System.Drawing.Color.Transparent;
            this.formatsLabel.Location = new System.Drawing.Point(92, 302);
            this.formatsLabel.Name = "formatsLabel";
            this.formatsLabel.Size = new System.Drawing.Size(440, 18);
            this.formatsLabel.TabIndex = 11;
            this.formatsLabel.Text = "Formats (type, format, full format):";
            // 
            // formatsTextBox
            // 
            this.formatsTextBox.AcceptsReturn = true;
            this.formatsTextBox.AcceptsTab = true;
            this.formatsTextBox.Location = new System.Drawing.Point(92, 322);
            this.formatsTextBox.Multiline = true;
            this.formatsTextBox.Name = "formatsTextBox";
            this.formatsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.formatsTextBox.Size = new System.Drawing.Size(440, 80);
            this.formatsTextBox.TabIndex = 12;
            this.formatsTextBox.WordWrap = false;
            // 
            // licenseLinkLabel
            // 
            this.licenseLinkLabel.BackColor = System.Drawing.Color.Transparent;
            this.licenseLinkLabel.Location = new System.Drawing.Point(92, 410);
            this.licenseLinkLabel.Name = "licenseLinkLabel";
            this.licenseLinkLabel.Size = new System.Drawing.Size(300, 18);
            this.licenseLinkLabel.TabIndex = 13;
            this.licenseLinkLabel.Text = "Trial license (click to enter license key)";
            this.licenseLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.licenseLinkLabel_LinkClicked);
            // 
            // serialLabel
            // 
            this.serialLabel.BackColor = System.Drawing.Color.Transparent;
            this.serialLabel.Location = new System.Drawing.Point(400, 410);
            this.serialLabel.Name = "serialLabel";
            this.serialLabel.Size = new System.Drawing.Size(132, 18);
            this.serialLabel.TabIndex = 14;
            this.serialLabel.Text = "(Trial license)";
            // 
            // licenseKeyTextBox
            // 
            this.licenseKeyTextBox.AcceptsReturn = true;
            this.licenseKeyTextBox.Location = new System.Drawing.Point(92, 430);
            this.licenseKeyTextBox.Multiline = true;
            this.licenseKeyTextBox.Name = "licenseKeyTextBox";
            this.licenseKeyTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.licenseKeyTextBox.Size = new System.Drawing.Size(440, 60);
            this.licenseKeyTextBox.TabIndex = 15;
            this.licenseKeyTextBox.Visible = false;
            this.licenseKeyTextBox.WordWrap = false;
            // 
            // licenseErrorLabel
            // 
            this.licenseErrorLabel.BackColor = System.Drawing.Color.Transparent;
            this.licenseErrorLabel.ForeColor = System.Drawing.Color.DarkRed;
            this.licenseErrorLabel.Location = new System.Drawing.Point(92, 494);
            this.licenseErrorLabel.Name = "licenseErrorLabel";
            this.licenseErrorLabel.Size = new System.Drawing.Size(440, 60);
            this.licenseErrorLabel.TabIndex = 16;
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(376, 562);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 17;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(457, 562);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 18;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // ConfigForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(544, 597);
            this.Controls.Add(this.enabledCheckBox);
            this.Controls.Add(this.hoverPopupsCheckBox);
            this.Controls.Add(this.showRawPointersCheckBox);
            this.Controls.Add(this.maxWidthLabel);
            this.Controls.Add(this.maxWidthUpDown);
            this.Controls.Add(this.limitDecimalsCheckBox);
            this.Controls.Add(this.limitDecimalsToUpDown);
            this.Controls.Add(this.substitutionsLabel);
            this.Controls.Add(this.substitutionsTextBox);
            this.Controls.Add(this.accessorsLabel);
            this.Controls.Add(this.accessorsTextBox);
            this.Controls.Add(this.formatsLabel);
            this.Controls.Add(this.formatsTextBox);
            this.Controls.Add(this.licenseLinkLabel);
            this.Controls.Add(this.serialLabel);
            this.Controls.Add(this.licenseKeyTextBox);
            this.Controls.Add(this.licenseErrorLabel);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "IxreLix: Configure";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.ConfigForm_Paint);
            ((System.ComponentModel.ISupportInitialize)(this.maxWidthUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.limitDecimalsToUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}

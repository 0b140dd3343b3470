/*
 * Shows the trial reminder dialog with the remaining day count. The "Buy now" button opens the
 * purchase page, and the background is painted by Utils.PaintDialogBackground.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace IxreLix
{
    public partial class TrialReminder : Form
    {
        public TrialReminder(int days)
        {
            InitializeComponent();

            // The count shown is one less than days and never below zero. For example, days 2
            // shows "1 free trial day left.", and days 0 shows 0 along with the must-buy label.
            int count = Math.Max(0, days - 1);
            countLabel.Text = count.ToString();
            if (count == 1)
            {
                daysLabel.Text = daysLabel.Text.Replace("days", "day");
            }
            if (days == 0)
            {
                mustBuyLabel.Visible = true;
            }
        }

        private void buyNowButton_Click(object sender, EventArgs e)
        {
            Process.Start("http://inlinewatch.example/buynow.html");
        }

        private void TrialReminder_Paint(object sender, PaintEventArgs e)
        {
            Utils.PaintDialogBackground(sender, e);
        }
    }
}

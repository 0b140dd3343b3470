using System;
using System.Windows.Forms;

namespace IxreLix
{
    /// <summary>
    /// Reports an exception that a handler caught, and lets the user stop IxreLix for the rest of
    /// the session.
    /// </summary>
    public partial class CrashDialog : Form
    {
        /// <summary>
        /// Once set, every handler returns at once and nothing more is shown.
        /// </summary>
        public static bool emergencyStop = false;

        private CrashDialog(Exception e)
        {
            InitializeComponent();
            detailsTextBox.Text = e.ToString() + "\r\n\r\nRecent log:\r\n" + Logger.GetShortLog();
        }

        public static void ShowCrashDialog_NonFatal(Exception e)
        {
            Logger.Log(string.Format("Non-fatal exception: {0}", e));
            if (emergencyStop)
                return;
            if (Utils.ShowModalDialog(new CrashDialog(e)) == DialogResult.Abort)
            {
                emergencyStop = true;
            }
        }

        public static bool emergencyStopWithWarning()
        {
            if (emergencyStop)
            {
                MessageBox.Show("IxreLix was stopped after an error and stays off until Visual Studio is restarted.", "IxreLix");
            }
            return emergencyStop;
        }

        private void CrashDialog_Paint(object sender, PaintEventArgs e)
        {
            Utils.PaintDialogBackground(sender, e);
        }
    }
}

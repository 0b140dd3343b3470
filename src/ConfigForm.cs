/*
 * Copies the stored options into the dialog's controls and, on OK, writes them back and saves. The
 * constructor clamps each stored number into its up-down range and shows each rule list as
 * tab-separated lines. The OK handler checks the licence key first, and only if it passes does it
 * store every option and rule list and call Settings.Save. ShowConfigForm loads Settings before
 * building the form so that the controls show the stored values. Rule text goes through
 * RulesToText and TextToRules, with Settings.GetRuleList applied on both the way in and the way
 * out, using the same arguments for each list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace IxreLix
{
    /// <summary>
    /// The Configure dialog: the options and rule lists that Settings keeps, and the licence.
    /// Rules are edited one a line, with their columns separated by tabs.
    /// </summary>
    public partial class ConfigForm : Form
    {
        private ConfigForm()
        {
            InitializeComponent();
            enabledCheckBox.Checked = Settings.isEnabled;
            hoverPopupsCheckBox.Checked = Settings.hoverPopups;
            showRawPointersCheckBox.Checked = Settings.showRawPointers;
            // A NumericUpDown throws when Value is set outside its Minimum..Maximum, so the stored
            // width is clamped first; a stored 2000 shows as 1000, and a stored 3 shows as 8.
            maxWidthUpDown.Value = Math.Min(maxWidthUpDown.Maximum, Math.Max(maxWidthUpDown.Minimum, Settings.maxWidth));
            limitDecimalsCheckBox.Checked = Settings.limitDecimals;
            // The same clamp for the decimal count, into 0..15.
            limitDecimalsToUpDown.Value = Math.Min(limitDecimalsToUpDown.Maximum, Math.Max(limitDecimalsToUpDown.Minimum, Settings.limitDecimalsTo));
            substitutionsTextBox.Text = RulesToText(Settings.GetRuleList(Settings.substitutions, 2, 0));
            accessorsTextBox.Text = RulesToText(Settings.GetRuleList(Settings.accessors, 3, 0));
            formatsTextBox.Text = RulesToText(Settings.GetRuleList(Settings.formats, 1, 2));
            licenseLinkLabel.Text = Settings.license_label;
            serialLabel.Text = Settings.serial;
            licenseKeyTextBox.Text = Settings.key;
        }

        public static void ShowConfigForm()
        {
            Settings.Load();
            Utils.ShowModalDialog(new ConfigForm());
        }

        private static string RulesToText(List<List<string>> rules)
        {
            // The lines are joined with CRLF because a multiline Windows TextBox shows a bare "\n"
            // as no line break.
            return string.Join("\r\n", rules.Select(rule => string.Join("\t", rule)));
        }

        private static List<List<string>> TextToRules(string text)
        {
            // Splits on either line ending and drops blank or whitespace-only lines, so
            // "a\tb\r\n\r\nc" gives [[a, b], [c]]. A line with no tab becomes a one-column rule,
            // and empty text gives an empty list.
            return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                       .Where(line => line.Trim() != "")
                       .Select(line => line.Split('\t').ToList())
                       .ToList();
        }

        private void licenseLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The key box starts hidden and is shown only when the link is clicked.
            licenseKeyTextBox.Visible = true;
            licenseKeyTextBox.Focus();
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // A key is checked only when it differs from the stored one after trimming. An emptied
            // key is stored without any check.
            string key = licenseKeyTextBox.Text.Trim();
            if (key != Settings.key.Trim())
            {
                string label, serial, error;
                if (key != "" && !Licensing.readLicense(key, out label, out serial, out error))
                {
                    licenseErrorLabel.Text = error;
                    // Returning here leaves DialogResult unset, so the dialog stays open with the
                    // error shown and nothing saved.
                    return;
                }
                Settings.key = key;
            }

            // These options are stored only after the key check has passed, so a rejected key
            // saves none of them.
            Settings.SetEnabled(enabledCheckBox.Checked);
            Settings.hoverPopups = hoverPopupsCheckBox.Checked;
            Settings.showRawPointers = showRawPointersCheckBox.Checked;
            Settings.maxWidth = (int)maxWidthUpDown.Value;
            Settings.limitDecimals = limitDecimalsCheckBox.Checked;
            Settings.limitDecimalsTo = (int)limitDecimalsToUpDown.Value;
            Settings.SetSubstitutions(Settings.GetRuleList(TextToRules(substitutionsTextBox.Text), 2, 0));
            Settings.SetAccessors(Settings.GetRuleList(TextToRules(accessorsTextBox.Text), 3, 0));
            Settings.SetFormats(Settings.GetRuleList(TextToRules(formatsTextBox.Text), 1, 2));
            Settings.Save();
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }

        private void ConfigForm_Paint(object sender, PaintEventArgs e)
        {
            Utils.PaintDialogBackground(sender, e);
        }
    }
}

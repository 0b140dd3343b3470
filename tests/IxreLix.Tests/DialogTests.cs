/*
 * Covers the crash dialog and the configuration form. Each test first registers an answer with
 * Dialogs for the next form of a given type, then triggers the code that shows that form, so the
 * answer runs while the form is open. The crash tests make the package's debugger event handler
 * throw by storing an unreadable trial count, then check either the details shown or the emergency
 * stop it can set. The config tests open the form through the configure command and check what OK,
 * Cancel and a refused licence key leave in Settings and in the settings file.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;
using Xunit;

namespace IxreLix.Tests
{
    public class CrashDialogTests : IDisposable
    {
        private static readonly Guid sessionDestroyed = new Guid("{f199b2c2-88fe-4c5d-a0fd-aa046b0dc0dc}");

        public void Dispose()
        {
            // Clears the stop flag and stores a fresh 30-day trial, so a crash test leaves neither
            // the handlers stopped nor the registry value broken.
            CrashDialog.emergencyStop = false;
            TrialTests.Store(30, DateTime.Now);
        }

        /// <summary>
        /// Ends a debug session while the stored trial count is unreadable, so the trial check in
        /// the debugger event handler throws.
        /// </summary>
        private static void EndSessionWithBrokenTrialStore()
        {
            TrialTests.Store(5, DateTime.Now);
            // The stored value is overwritten with text whose count part is not a number, so the
            // trial check throws a FormatException when it reads it.
            Registry.SetValue(TrialTests.KeyPath, TrialTests.KeyName, "brokenf0");
            Settings.valueShown = true;
            Guid riid = sessionDestroyed;
            // The event id is passed by ref, as the debugger interface requires, so a local copy
            // of the static GUID is used.
            PackageImpl.Instance.Event(null, null, null, null, null, ref riid, 0);
        }

        [Fact]
        public void AHandlersExceptionIsShownWithTheLog()
        {
            string details = null;
            Dialogs.Answer<CrashDialog>(form =>
            {
                details = Dialogs.Control<TextBox>(form, "detailsTextBox").Text;
                Dialogs.Control<Button>(form, "continueButton").PerformClick();
            });

            EndSessionWithBrokenTrialStore();

            Assert.Contains("System.FormatException", details);
            // The log names the handler and the event id it was handling.
            Assert.Contains("IxreLixPackage.Event() for " + sessionDestroyed + " crashed.", details);
            // Continue leaves the handlers running, unlike Stop in the next test.
            Assert.False(CrashDialog.emergencyStop);
        }

        [Fact]
        public void TheShortLogIsReadWhileAnotherThreadLogs()
        {
            // Constructs a Logger before the static log is used from two threads.
            new Logger();
            bool done = false;
            var writer = new System.Threading.Thread(() => { while (!done) Logger.Log("busy"); });
            writer.Start();
            try
            {
                for (var watch = System.Diagnostics.Stopwatch.StartNew(); watch.ElapsedMilliseconds < 1000; )
                    Assert.True(Logger.GetShortLog().Split('\n').Length <= 500);
            }
            finally
            {
                // The writer loops until done is set, so the finally block stops it and joins it
                // even when an assertion fails.
                done = true;
                writer.Join();
            }
        }

        [Fact]
        public void OnceStoppedHandlersReturnAndTheToggleIsRefused()
        {
            var toggle = (OleMenuCommand)CommandTests.Find(CommandTests.StartPackage(), Command.IxreLixToggleDisplay);
            Dialogs.Answer<CrashDialog>(form => Dialogs.Control<Button>(form, "stopButton").PerformClick());
            EndSessionWithBrokenTrialStore();
            // Stop sets emergencyStop; after that, the toggle shows some form and leaves the
            // setting alone.
            Assert.True(CrashDialog.emergencyStop);

            bool before = Settings.isEnabled;
            bool warned = false;
            // Disposing the registration stops it from answering forms shown after the toggle.
            using (Dialogs.Answer<Form>(form => { warned = true; form.Close(); }))
                toggle.Invoke();

            Assert.True(warned);
            Assert.Equal(before, Settings.isEnabled);
        }
    }

    public class ConfigFormTests
    {
        private static string SettingsText()
        {
            return File.ReadAllText(CommandTests.settingsFile);
        }

        private static void Configure(Action<ConfigForm> edit)
        {
            // The answer is registered first, because invoking the configure command shows the
            // form and runs the edit while it is open.
            Dialogs.Answer(edit);
            CommandTests.Find(CommandTests.StartPackage(), Command.IxreLixConfigure).Invoke();
        }

        [Fact]
        public void OkSavesTheEditedOptionsAndRules()
        {
            Configure(form =>
            {
                Dialogs.Control<CheckBox>(form, "limitDecimalsCheckBox").Checked = true;
                Dialogs.Control<NumericUpDown>(form, "maxWidthUpDown").Value = 33;
                Dialogs.Control<TextBox>(form, "accessorsTextBox").Text = "Vec\tsize\t{n}";
                // Each line is one rule with tab-separated fields: "Hidden" has a name alone and
                // so gets an empty format, while "bad" has four fields and is not kept as a rule.
                Dialogs.Control<TextBox>(form, "formatsTextBox").Text = "Point\t{x}, {y}\r\nHidden\r\nbad\ta\tb\tc";
                Dialogs.Control<Button>(form, "okButton").PerformClick();
            });

            Settings.Load();
            Assert.Contains("<maxWidth>33</maxWidth>", SettingsText());
            Assert.True(Settings.limitDecimals);
            // The accessor rule for "Vec" also matches "Vec<int>".
            Assert.Equal("{n}", Settings.GetAccessorMember("Vec<int>", "size"));
            Assert.Equal("{x}, {y}", Settings.GetFormat("Point", false));
            Assert.Equal("", Settings.GetFormat("Hidden", false));
            Assert.Null(Settings.GetFormat("bad", false));
        }

        [Fact]
        public void CancelSavesNothing()
        {
            // Saving first makes the file match the current settings, so any write caused by
            // Cancel would show up in the comparison.
            Settings.Save();
            string before = SettingsText();
            Configure(form =>
            {
                Dialogs.Control<NumericUpDown>(form, "maxWidthUpDown").Value = 99;
                Dialogs.Control<Button>(form, "cancelButton").PerformClick();
            });

            Assert.Equal(before, SettingsText());
        }

        [Fact]
        public void ARefusedKeyShowsWhyAndStaysOnTrial()
        {
            string shown = null;
            Configure(form =>
            {
                Dialogs.Control<TextBox>(form, "licenseKeyTextBox").Text = LicenceTests.ForeignSignedBlock();
                Dialogs.Control<Button>(form, "okButton").PerformClick();
                // The label is read after OK is pressed and the key is refused; the form is still
                // open, so Cancel closes it.
                shown = Dialogs.Control<Label>(form, "licenseErrorLabel").Text;
                Dialogs.Control<Button>(form, "cancelButton").PerformClick();
            });

            Assert.Equal("License signature validation failed.", shown);
            Assert.Equal("Trial license (click to enter license key)", Settings.license_label);
            // The refused key is not kept, so Settings.key does not hold the block text.
            Assert.DoesNotContain("License Block", Settings.key);
        }
    }
}

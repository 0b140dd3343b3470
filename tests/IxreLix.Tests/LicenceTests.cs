/*
 * Covers licence key parsing and the trial countdown. License blocks are base64 XML wrapped in
 * header and footer lines, and readLicense reports why it refused one. TrialTests writes the
 * stored trial count straight into the registry value that Settings reads, then calls
 * ensureSettings to count down, expire or show the reminder form. Dispose puts back a fresh 30-day
 * trial so that later tests start from the same state.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace IxreLix.Tests
{
    public class LicenceTests
    {
        private const string header = "--- IxreLix License Block ---";
        private const string footer = "--- End of IxreLix License Block ---";

        private static string Block(string body)
        {
            // The body sits between the header and footer on its own CRLF-separated line.
            return header + "\r\n" + body + "\r\n" + footer;
        }

        /// <summary>
        /// A licence signed with a key made here and thrown away, so it can't verify against the
        /// shipped public key.
        /// </summary>
        internal static string ForeignSignedBlock()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<license><name>Someone</name><serial>42</serial><count>1</count></license>");
            // A new 1024-bit RSA key signs the document and is disposed with the using block; its
            // public key is never kept.
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                var signed = new SignedXml(doc) { SigningKey = rsa };
                var reference = new Reference("");
                // The enveloped-signature transform with an empty reference signs the whole
                // document minus the signature element that is appended below.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signed.AddReference(reference);
                signed.ComputeSignature();
                doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            }
            // The signed XML is UTF-8 encoded, then base64 encoded, the same form readLicense
            // decodes.
            return Block(Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml)));
        }

        [Theory]
        [InlineData("no markers", "Your license key is not valid.")]
        [InlineData(footer + " " + header, "Your license key is not valid.")]
        [InlineData(header + " not*base64 " + footer, "License failed to decode: ")]
        [InlineData(header + " bm90IHhtbA== " + footer, "License decoded OK, but failed to parse XML: ")]
        [InlineData(header + " PGxpY2Vuc2U+PC9saWNlbnNlPg== " + footer, "License decoded and XML parsed, but failed to validate: ")]
        public void ReadLicenseRefusesWithItsReason(string block, string reason)
        {
            Assert.False(Licensing.readLicense(block, out string name, out string serial, out string error));
            Assert.StartsWith(reason, error);
        }

        [Fact]
        public void ReadLicenseRefusesASignatureMadeWithAnotherKey()
        {
            Assert.False(Licensing.readLicense(ForeignSignedBlock(), out string name, out string serial, out string error));
            Assert.Equal("License signature validation failed.", error);
            // The serial is still read out of the XML even though the signature check fails.
            Assert.Equal("42", serial);
        }

        [Fact]
        public void NoKeyKeepsTheTrialLabel()
        {
            Settings.key = "";
            Settings.Save();
            Assert.False(Settings.isLicensed);
            Assert.Equal("Trial license (click to enter license key)", Settings.license_label);
            Assert.Equal("(Trial license)", Settings.serial);
        }
    }

    public class TrialTests : IDisposable
    {
        /// <summary>
        /// Stores a trial count as the registry holds it, and makes Settings read it again.
        /// </summary>
        internal static void Store(int days, DateTime lastActivity)
        {
            Settings.daysRemaining = days;
            // ensureSettings runs before the registry value is written, and daysRemaining is then
            // set to 999, so a later read must take the count from the registry.
            Settings.ensureSettings(false, false);
            // The value is the count times 1979, an "f", and the last activity in ticks; for 6
            // days it begins "11874f".
            Registry.SetValue(KeyPath, KeyName, (days * 1979) + "f" + lastActivity.Ticks);
            Settings.daysRemaining = 999;
        }

        internal static string KeyPath => Field("_keyPath");
        internal static string KeyName => Field("_keyName");

        internal static string Stored()
        {
            return (string)Registry.GetValue(KeyPath, KeyName, null);
        }

        private static string Field(string name)
        {
            return (string)typeof(Settings).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        public void Dispose()
        {
            Store(30, DateTime.Now);
            Settings.ensureSettings(false, false);
        }

        [Fact]
        public void CountsDownOnceADayAndStoresTheCount()
        {
            Store(6, DateTime.Now.AddDays(-1));

            // With last activity a day ago the count drops from 6 to 5 and is written back; the
            // second call on the same day leaves it at 5.
            Settings.ensureSettings(true, false);
            Assert.Equal(5, Settings.daysRemaining);
            Assert.StartsWith((5 * 1979) + "f", Stored());

            Settings.ensureSettings(true, false);
            Assert.Equal(5, Settings.daysRemaining);

            Settings.daysRemaining = 999;
            // Rereading with daysRemaining set to 999 gives 5 again, so the decremented count was
            // stored.
            Settings.ensureSettings(false, false);
            Assert.Equal(5, Settings.daysRemaining);
            Assert.False(Settings.isExpired);
        }

        [Fact]
        public void ExpiresAtZeroAndNeverCountsBelow()
        {
            Store(1, DateTime.Now.AddDays(-1));

            // The count goes from 1 to 0, and zero marks the trial expired; a further countdown
            // call keeps it at 0.
            Settings.ensureSettings(true, false);
            Assert.True(Settings.isExpired);
            Settings.ensureSettings(true, false);
            Assert.Equal(0, Settings.daysRemaining);
            Assert.True(Settings.isExpired);
        }

        [Theory]
        [InlineData(11, "10", "free trial days left.", false)]
        [InlineData(2, "1", "free trial day left.", false)]
        [InlineData(0, "0", "free trial days left.", true)]
        public void RemindsWithTheDaysLeft(int days, string count, string daysText, bool mustBuy)
        {
            Store(days, DateTime.Now);
            string shownCount = null, shownDays = null;
            bool shownMustBuy = false;
            Dialogs.Answer<TrialReminder>(form =>
            {
                shownCount = Dialogs.Control<Label>(form, "countLabel").Text;
                shownDays = Dialogs.Control<Label>(form, "daysLabel").Text;
                shownMustBuy = Dialogs.Control<Label>(form, "mustBuyLabel").Visible;
                form.Close();
            });

            Settings.ensureSettings(false, true);

            Assert.Equal(count, shownCount);
            Assert.Equal(daysText, shownDays);
            Assert.Equal(mustBuy, shownMustBuy);
        }

        [Fact]
        public void NoReminderBetweenTheReminderDays()
        {
            Store(8, DateTime.Now);
            bool shown = false;
            using (Dialogs.Answer<TrialReminder>(form => { shown = true; form.Close(); }))
            {
                Settings.ensureSettings(false, true);
                // DoEvents lets any form already queued be shown while the answer is still
                // registered, so that a reminder would have set shown.
                Application.DoEvents();
            }

            Assert.False(shown);
        }
    }
}

/*
 * Decides whether the extension may run without a license. getLicensing checks the stored key
 * through DisplayTools.Check and sets the license fields. Without a license, checkForTrialStatus
 * keeps a trial day counter in the registry, lowers it at most once per calendar day, and sets
 * licenseInvalid at zero. The counter is stored as days times 1979, then a separator, then the
 * tick count of the last decrement.
 */
using System;
using Microsoft.Win32;

namespace IxreLix
{
	partial class Var
	{
		static				DateTime lastLicenseChecked = DateTime.Now.Subtract(new TimeSpan(6, 0, 0));
		static				DateTime lastAttempt = new DateTime(2000, 1, 1);

		// pieces of the registry location of the evaluation counter
		private static string myFirstParagraph = DisplayTools.BuildKey("Q UQ ,Ul g8 Tkt L PkdNWE5MPks.");
		private static string mySecondParagraph = DisplayTools.BuildKey("VQ..");
		private static string myThirdParagraph = DisplayTools.BuildKey("TG hf bXBaa14.");
		private static string myFourthParagraph = DisplayTools.BuildKey("VQ..");
		private static string myFifthParagraph = DisplayTools.BuildKey("Rm Jca2hsaF9t");
		private static string mySixthParagraph = DisplayTools.BuildKey("VQ..");
		private static string mySeventhParagraph = DisplayTools.BuildKey("U GJnXWhwbA..");
		private static string myEighthParagraph = DisplayTools.BuildKey("VQ..");
		private static string myNinthParagraph = DisplayTools.BuildKey("PG5 ra1 5 nbQ..");
		private static string myTenthParagraph = DisplayTools.BuildKey("T1 5rb G JoZw..");
		private static string myHundredsParagraph = DisplayTools.BuildKey("dCo.");
		private static string myTensParagraph = DisplayTools.BuildKey("L C0wXFwp");
		private static string myOnesParagraph = DisplayTools.BuildKey("LiYvMQ..");
		private static string myPoundParagraph = DisplayTools.BuildKey("LS4mLTA.");
		private static string myTothParagraph = DisplayTools.BuildKey("MF wmW14.");
		private static string myFirstDate = DisplayTools.BuildKey("KSkmWis.");
		private static string mySecondDate = DisplayTools.BuildKey("XS 0vXCt eWzA.");
		private static string myThirdDate = DisplayTools.BuildKey("Mi92");
		/// <summary>
		/// Null until checkForTrialStatus assembles them; a null myTextAnalog is the test for that.
		/// </summary>
		private static string mySubParagraph = null;
		private static string myTextAnalog = null;

		// read the license key and update the license status
		private static void getLicensing()
		{
			string name, num, userError;
			
			// key is the license text loaded from the settings file.
			if (DisplayTools.Check(key, out name, out num, out userError))
			{
				licenseFound = true;
				licenseFoundString = DisplayTools.BuildKey("RWJc X mdsXl0ZbWgZ") + name;
				licenseRegisteredTo = num;
				return;
			}
			
			// Failure restores the same texts the static constructor sets and drops any license
			// found earlier.
			licenseFound = false;
			licenseFoundString = DisplayTools.BuildKey("TW tiWmU ZZWJcX mdsX h khXGV iXGQZbWg ZX mdt XmsZ Z WJcXmdsXhlkXnIi");
			licenseRegisteredTo = DisplayTools.BuildKey("IU1rYlplGWV iX F5nbF4i");
		}
		
		// counts down the evaluation days once per day and shows a reminder near the end
		public static void checkForTrialStatus(bool update, bool message) 
		{
			if (licenseFound)
			{
				licenseInvalid = false;
				return;
			}
		
			// new date
			DateTime now = DateTime.Now;
			
			// assemble the registry location once
			if (myTextAnalog == null)
			{
				mySubParagraph = myFirstParagraph + mySecondParagraph + myThirdParagraph + myFourthParagraph + myFifthParagraph + mySixthParagraph + mySeventhParagraph + myEighthParagraph + myNinthParagraph + myTenthParagraph;
				myTextAnalog = myHundredsParagraph + myTensParagraph + myOnesParagraph + myPoundParagraph + myTothParagraph + myFirstDate + mySecondDate + myThirdDate;
			}
			
			// 999 is the initial value, so the registry is read only until the first load replaces
			// it.
			if (daysLeft == 999)
			{
				// original out-of-the-box value
				string orig = 63328.ToString() + DisplayTools.BuildKey("Xw..") + now.Ticks.ToString();
				
				// GetValue returns orig when the value is absent, giving 63328 / 1979 = 32 days
				// with today as the last attempt; a value that does not split on 'f' into exactly
				// two parts falls back to the same.
				string[] split = ((string)Registry.GetValue(mySubParagraph, myTextAnalog, orig)).Split(new char[]{'f'});
				if (split.Length != 2)
					split = new string[]{ 63328.ToString(), now.Ticks.ToString() };
				
				// load the remaining days
				daysLeft = int.Parse(split[0]) / 1979;
				
				// load the date
				lastAttempt = new DateTime( long.Parse(split[1]) );
			}
			
			// count down once per new day
			if (update && daysLeft != 0)
			    if (daysLeft == 32
			        || now.Year != lastAttempt.Year
			        || now.DayOfYear != lastAttempt.DayOfYear)
			{
				// Reached when update is set, days remain, and either the count is the untouched
				// 32 or the calendar day differs from the last decrement; the 32 case makes a
				// fresh trial drop to 31 on its first update, even on the same day.
				lastAttempt = now;
				daysLeft -= 1;
				
				// Scaled and stamped: 31 days is written as 61349, then the separator and the
				// current ticks.
				string value = (daysLeft * 1979).ToString() + DisplayTools.BuildKey("X w..") + lastAttempt.Ticks.ToString();
				Registry.SetValue(mySubParagraph, myTextAnalog, value);
			}

			// reload settings (and with them the license) when asked or when the trial ran out
			if (message || daysLeft == 0)
			{
				// loadSettings re-reads the key and calls getLicensing, so a license entered since
				// the last check ends the trial here.
				loadSettings();
				
				if (licenseFound)
				{
					licenseInvalid = false;
					return;
				}
			}
			
			// The reminder counts one day fewer than daysLeft: daysLeft 11, 6, or 3 and below show
			// 10, 5, or 2 and under.
			int shownDays = Math.Max(0, daysLeft - 1);
			
			// Reminders appear only when message is set, and TrialReminder gets the unadjusted
			// daysLeft.
			if (message && (shownDays == 10 || shownDays == 5 || shownDays <= 2))
				Utils.ShowModalDialog(new TrialReminder(daysLeft));
			
			// without a license the extension stops once no days are left
			licenseInvalid = (daysLeft == 0);
		}
	}
}

/*
 * Keeps the extension's settings in static fields, saves them as XML under the user's
 * application-data folder, and builds lookup maps from the rule lists. Save copies the statics
 * into a _Settings object and serializes it. Load deserializes, copies the values back, applies
 * one-time format and accessor upgrades, rebuilds the maps and license state, then saves again if
 * an upgrade was pending. Both hold a named mutex around file access. ensureSettings keeps a trial
 * day counter in the registry and may call Load to notice a newly entered license.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using EnvDTE;
using System.Threading;

namespace IxreLix
{
	/// <summary>
	/// Serializable mirror of the persisted statics. XmlSerializer writes each public field as an
	/// element named after the field, so renaming a field means older files no longer fill it on
	/// load.
	/// </summary>
	public class _Settings
	{
		public string key = "";
		public bool isFirstRun = true;
		public bool isEnabled;
		public bool showRawPointers;
		public bool done086Upgrade;
		public bool done095Upgrade;
		public int maxWidth = 20;
		public bool limitDecimals;
		public int limitDecimalsTo = 4;
		public bool hoverPopups = true;
		/// <summary>
		/// Flat list on disk; Load regroups it by each popup's scope.
		/// </summary>
		public List<PinnedPopup> pinnedPopups = new List<PinnedPopup>();
		/// <summary>
		/// Each inner list is one rule, and GetRuleList filters rules by how many items they hold.
		/// </summary>
		public List<List<string>> substitutions = new List<List<string>>();
		public List<List<string>> accessors = new List<List<string>>();
		public List<List<string>> formats = new List<List<string>>();
	}
	
	public class PinnedPopup
	{
		public string scope;
		public string identifier;
		public bool isUserEntered;
		public int x, y, width, height;
	}
	
	class Settings
	{
		#region Native Settings
		private static string pathname = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "IxreLix" + Path.DirectorySeparatorChar + "IxreLixSettings.xml";

		public static string key = "";
		public static bool isFirstRun = true;
		public static bool isEnabled = true;
		public static bool showRawPointers = false;
		public static bool done086Upgrade = false;
		public static bool done095Upgrade = false;
		public static int maxWidth = 20;
		public static bool limitDecimals = false;
		public static int limitDecimalsTo = 4;
		public static bool hoverPopups = true;
		public static List<List<string>> substitutions = new List<List<string>>();
		public static List<List<string>> accessors = new List<List<string>>();
		/// <summary>
		/// Rebuilt by _deriveAccessorMap. The map is keyed "type:accessor", and the set holds just
		/// the accessor names.
		/// </summary>
		public static HashSet<string> accessorNames = new HashSet<string>();
		public static Dictionary<string,string> accessorMap = new Dictionary<string,string>();
		public static List<List<string>> formats = new List<List<string>>();
		/// <summary>
		/// Keyed by the type expression with spaces removed; the full-value map only gets entries
		/// from rules that have a third item.
		/// </summary>
		public static Dictionary<string,string> valueFormatMap = new Dictionary<string,string>();
		public static Dictionary<string,string> fullValueFormatMap = new Dictionary<string,string>();
		/// <summary>
		/// Keyed by scope, then by identifier. PinnedPopupDictionaryFactory ignores its key and
		/// always returns an empty inner dictionary.
		/// </summary>
		public static ConcurrentDictionary<string, Dictionary<string,PinnedPopup>> pinnedPopups = new ConcurrentDictionary<string, Dictionary<string,PinnedPopup>>();

		public static bool isExpired = false;
		public static bool isLicensed = false;
		public static bool valueShown = false;
		public static string license_label = "Trial license (click to enter license key)";
		public static string serial = "(Trial license)";

		private static string _keyPath1 = "HKEY_CURRENT_USER";
		private static string _keyPath2 = "\\";
		private static string _keyPath3 = "Software";
		private static string _keyPath4 = "\\";
		private static string _keyPath5 = "Microsoft";
		private static string _keyPath6 = "\\";
		private static string _keyPath7 = "Windows";
		private static string _keyPath8 = "\\";
		private static string _keyPath9 = "Current";
		private static string _keyPath10 = "Version";
		private static string _keyName1 = "{1";
		private static string _keyName2 = "347cc0";
		private static string _keyName3 = "5-68";
		private static string _keyName4 = "45-47";
		private static string _keyName5 = "7c-be";
		private static string _keyName6 = "00-a2";
		private static string _keyName7 = "d46c2eb7";
		private static string _keyName8 = "96}";
		/// <summary>
		/// Filled on the first ensureSettings call by joining the pieces above, and reused
		/// afterwards.
		/// </summary>
		private static string _keyPath = null;
		private static string _keyName = null; 
		private static DateTime _lastBetaWarning = DateTime.Now.Subtract(new System.TimeSpan(6, 0, 0)); // So, the warning will show the first time
		private static DateTime _lastActivityDate = new DateTime(2000, 1, 1);
		/// <summary>
		/// 999 means the counter has not been read from the registry yet; ensureSettings replaces
		/// it on first use.
		/// </summary>
		public static int daysRemaining = 999;

		public static int CodeDomFuckupCount = 0;
		#endregion
		
		/// <summary>
		/// Named, so every process that opens this name shares one lock around the XML file.
		/// </summary>
		private static Mutex _settingsDotXMLMutex = new Mutex(false, "IxreLix_Settings_Mutex");
		
		/// <summary>
		/// Matches a brace group with no nested braces. The two regexes below match braces that
		/// have no backslash in front of them.
		/// </summary>
		private static Regex memberRE085 = new Regex(@"\{([^{}]+)\}");
		private static Regex unescapedOpen = new Regex(@"(?<!\\){");
		private static Regex unescapedClose = new Regex(@"(?<!\\)}");
		
		#region Factories
	  public static Dictionary<string,PinnedPopup> PinnedPopupDictionaryFactory(string unusedKey)
	  {
	  	return new Dictionary<string,PinnedPopup>();
	  }
	  #endregion

		#region Load/Save
		public static void Save()
		{
			_grabSettingsMutex();
			try
			{
				// output is set to null once closed, so the finally block only closes a writer
				// that failed partway.
				StreamWriter output = null;
				try
				{
					// Create the directory if it's not already there
					string directory = System.IO.Path.GetDirectoryName(pathname);
					if (!Directory.Exists(directory))
					{
						Directory.CreateDirectory(directory);
					}
					output = new StreamWriter(pathname);
					
					_Settings settings = new _Settings();
					settings.key = key;
					// Always written as false, so the next Load no longer treats the run as the
					// first.
					settings.isFirstRun = false;
					settings.isEnabled = isEnabled;
					settings.showRawPointers = showRawPointers;
					settings.done086Upgrade = done086Upgrade;
					settings.done095Upgrade = done095Upgrade;
					settings.maxWidth = maxWidth;
					settings.limitDecimals = limitDecimals;
					settings.limitDecimalsTo = limitDecimalsTo;
					settings.hoverPopups = hoverPopups;
					// Flattened without the scope keys, because each PinnedPopup carries its own
					// scope for Load to regroup by.
					foreach (KeyValuePair<string,Dictionary<string,PinnedPopup>> pair in pinnedPopups)
					{
						foreach (KeyValuePair<string,PinnedPopup> pair2 in pair.Value)
						{
							settings.pinnedPopups.Add(pair2.Value);
						}
					}
					settings.substitutions = substitutions;
					settings.accessors = accessors;
					settings.formats = formats;
					
					XmlSerializer serializer = new XmlSerializer(typeof(_Settings));
					serializer.Serialize(output, settings);
					// Closed before _deriveLicenseInfo so the file is complete even if license
					// parsing throws.
					output.Close(); output = null;
		
					_deriveLicenseInfo();
				}
				finally
				{
					if (output != null) output.Close();
					_releaseSettingsMutex();
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "IxreLix");
			}
			
			// Runs even after a failed save, so the package is always refreshed or reset to match
			// the in-memory settings.
			if (isEnabled && !isExpired)
			{
				PackageImpl.Instance.FireFakeStatementChangedEvent();
			}
			else
			{
				PackageImpl.Instance.HardReset();
			}
		}
		
		public static void Load()
		{
			_grabSettingsMutex();
			try
			{
				StreamReader input = null;
				try
				{
					// The early return still runs the finally block, so the mutex is released and
					// the default field values stay in place.
					try { input = new StreamReader(pathname); } catch (IOException) { return; } // If the file doesn't exist, just use the defaults (set above)

					XmlSerializer serializer = new XmlSerializer(typeof(_Settings));
					_Settings settings = (_Settings) serializer.Deserialize(input);
					input.Close(); input = null;
		
					// XML parsing turns CRLF into LF. This strips any CR and then turns each LF
					// back into CRLF, so "a\r\nb" ends up as "a\r\nb" again.
					key = settings.key.Replace("\r", "").Replace("\n", "\r\n");
					isFirstRun = settings.isFirstRun;
					isEnabled = settings.isEnabled;
					showRawPointers = settings.showRawPointers;
					done086Upgrade = settings.done086Upgrade;
					done095Upgrade = settings.done095Upgrade;
					// Clamps to at least 8, so a stored width of 5 loads as 8.
					maxWidth = Math.Max(8, settings.maxWidth);
					limitDecimals = settings.limitDecimals;
					limitDecimalsTo = settings.limitDecimalsTo;
					hoverPopups = settings.hoverPopups;
					pinnedPopups.Clear();
					foreach (PinnedPopup pinnedPopup in settings.pinnedPopups)
					{
						// If two popups share a scope and identifier, the later one in the file
						// replaces the earlier.
						if (!pinnedPopups.ContainsKey(pinnedPopup.scope))
						{
							pinnedPopups[pinnedPopup.scope] = new Dictionary<string, PinnedPopup>();
						}
						pinnedPopups[pinnedPopup.scope][pinnedPopup.identifier] = pinnedPopup;
					}
					substitutions = settings.substitutions;
					accessors = settings.accessors;
					formats = settings.formats;
					
					// Read before _deriveAccessorMap and _deriveFormatMap run, because both set
					// their upgrade flags to true.
					bool save = !done086Upgrade || !done095Upgrade;
					if (!done095Upgrade && maxWidth == 15) maxWidth = 20; // Prior to 0.9.5, the default max width was 15
					
					_deriveAccessorMap();
					_deriveFormatMap();
					_deriveLicenseInfo();
					
					// Called while this thread still holds the mutex. A Mutex can be re-entered by
					// its owning thread, and each grab is matched by its own release.
					if (save) Save();
				}
				finally
				{
					if (input != null) input.Close();
	  			_releaseSettingsMutex();
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "IxreLix");
				// Continue on with the current settings
			}
		}
		#endregion
		
		#region Called at end of solution load
	  public static void OnSolutionOpened()
	  {
	  	CodeDomFuckupCount = 0;
	  }
	  #endregion
	  
	  #region External API
	  /// <summary>
	  /// Does nothing if the value is unchanged. An expired trial forces a hard reset right away;
	  /// otherwise the view only updates when Save runs.
	  /// </summary>
	  public static void SetEnabled(bool isEnabled)
	  {
	  	if (Settings.isEnabled != isEnabled)
	  	{
	  		Settings.isEnabled = isEnabled;
		  	if (isExpired)
		  	{
					PackageImpl.Instance.HardReset();
		  	}
  			// Don't fire a fake event until Save() is clicked
	  	}
	  }
	  
		/// <summary>
		/// Keeps sublists whose item count lies between length and length + optional, so (1, 2)
		/// keeps rules of 1 to 3 items. The inner lists are not copied, so changes to them change
		/// the stored settings.
		/// </summary>
		public static List<List<string>> GetRuleList(List<List<string>> setting, int length, int optional)
		{
			List<List<string>> list = new List<List<string>>();
			foreach (List<string> sublist in setting)
			{
				if (sublist.Count >= length && sublist.Count <= length + optional) list.Add(sublist);
			}
			return list;
		}
		
		public static void SetSubstitutions(List<List<string>> newSubstitutions)
		{
			// Substitutions have no derived map here, so only the line ranges are refreshed.
			Settings.substitutions = newSubstitutions;
			PackageImpl.Instance.RefreshLineRanges();
		}
		
		public static void SetAccessors(List<List<string>> newAccessors)
		{
			Settings.accessors = newAccessors;
			_deriveAccessorMap();
			PackageImpl.Instance.RefreshLineRanges();
		}
		
		/// <summary>
		/// Tries the exact type first, then the part before '&lt;'. For example,
		/// "vector&lt;int&gt;" with "size" tries "vector&lt;int&gt;:size" and then "vector:size",
		/// and returns null if neither exists. A type that starts with '&lt;' gets no fallback.
		/// </summary>
		public static string GetAccessorMember(string type, string accessor)
		{
			string value;
			if (!accessorMap.TryGetValue(type + ":" + accessor, out value))
			{
				int genericIndex = type.IndexOf('<');
				if (genericIndex > 0)
				{
					string genericType = type.Substring(0, genericIndex);
					accessorMap.TryGetValue(genericType + ":" + accessor, out value);
				}
			}
			return value;
		}
		
		public static bool HaveAccessorRuleFor(string accessor)
		{
			return accessorNames.Contains(accessor);
		}
		
		private static void _deriveAccessorMap()
		{
			accessorMap.Clear();
			accessorNames.Clear();
			// Only rules of exactly three items count: type, accessor name and member expression.
			// The third item is rewritten in place by the upgrade.
			foreach (List<string> rule in GetRuleList(accessors, 3, 0))
			{
				rule[2] = ensure095Upgrade(rule[2]);
				accessorMap[rule[0] + ":" + rule[1]] = rule[2];
				accessorNames.Add(rule[1]);
			}
			// Set after the loop so that every rule in this pass is upgraded; later rebuilds leave
			// the rules as they are.
			done095Upgrade = true;
		}
		
		public static void SetFormats(List<List<string>> newFormats)
		{
			Settings.formats = newFormats;
			_deriveFormatMap();
			PackageImpl.Instance.RefreshLineRanges();
		}
		
		/// <summary>
		/// Same exact-then-generic fallback as GetAccessorMember. The map keys had spaces removed,
		/// so type is compared against that form.
		/// </summary>
		public static string GetFormat(string type, bool isFullValue)
		{
			string format;
			var map = isFullValue ? fullValueFormatMap : valueFormatMap;
			if (!map.TryGetValue(type, out format))
			{
				int genericIndex = type.IndexOf('<');
				if (genericIndex > 0)
				{
					string genericType = type.Substring(0, genericIndex);
					map.TryGetValue(genericType, out format);
				}
			}
			return format;
		}
		
		private static void _deriveFormatMap()
		{
			valueFormatMap.Clear();
			fullValueFormatMap.Clear();
			foreach (List<string> rule in GetRuleList(formats, 1, 2))
			{
				string expression = rule[0].Replace(" ", "");
				// A one-item rule is padded with an empty format. This changes the stored rule,
				// and it skips the upgrade.
				if (rule.Count == 1) rule.Add("");
				else rule[1] = ensure086Upgrade(rule[1]);
				valueFormatMap[expression] = rule[1];
				// Only rules with a third item get a full-value format; GetFormat returns null for
				// full values otherwise.
				if (rule.Count >= 3) fullValueFormatMap[expression] = rule[2];
			}
			done086Upgrade = true;
		}
		
		/// <summary>
		/// Keeps brace groups as member references and escapes every other lone brace. For example,
		/// "x={a} {" becomes "x=\na\t {", then "x=\na\t \{", then "x={a} \{". The newline and tab
		/// hold the kept braces so the escaping steps don't touch them.
		/// </summary>
		private static string ensure086Upgrade(string format)
		{
			if (!done086Upgrade)
			{
				format = memberRE085.Replace(format, "\n" + "$1" + "\t"); // We have to use placeholder characters because any prior escapes would interfere
				format = unescapedOpen.Replace(format, @"\{");
				format = unescapedClose.Replace(format, @"\}");
				format = format.Replace("\n", "{").Replace("\t", "}");
			}
			return format;
		}

		/// <summary>
		/// An accessor with no brace is wrapped whole, so "size()" becomes "{size()}".
		/// </summary>
		private static string ensure095Upgrade(string accessor)
		{
			if (!done095Upgrade && accessor.IndexOf("{") == -1)
			{
				accessor = "{" + accessor + "}";
			}
			return accessor;
		}
		
		/// <summary>
		/// A licensed user returns at once. Otherwise the counter is read from the registry once,
		/// using the value built here as a default if the entry is missing. When update is set, it
		/// drops by at most one per calendar day and is written back. When a message is requested
		/// or the counter has reached 0, settings are reloaded first.
		/// </summary>
		public static void ensureSettings(bool update, bool message)
		{
			if (isLicensed)
			{
				isExpired = false;
				return;
			}
			
			DateTime now = DateTime.Now;
			
			if (_keyName == null)
			{
				_keyPath = _keyPath1 + _keyPath2 + _keyPath3 + _keyPath4 + _keyPath5 + _keyPath6 + _keyPath7 + _keyPath8 + _keyPath9 + _keyPath10;
				_keyName = _keyName1 + _keyName2 + _keyName3 + _keyName4 + _keyName5 + _keyName6 + _keyName7 + _keyName8;
			}
			
			if (daysRemaining == 999)
			{
				string value = "63328" + "f" + now.Ticks.ToString();

				// Fetch the days remaining and the last activity date from the registry
				string[] split = ((string) Registry.GetValue(_keyPath, _keyName, value)).Split(new char[] { 'f' });
	
				// Extract the days remaining and the last activity date					
				if (split.Length != 2) split = new string[] { "63328", now.Ticks.ToString() };
				// The stored number is the counter multiplied by 1979, so integer division gives
				// the counter back; writing the entry must use the same factor.
				daysRemaining = Int32.Parse(split[0]) / 1979; // So, not just monkeying with the registry entries won't do you any good - you'll need to *know* about this divisor, too
				_lastActivityDate = new DateTime(Int64.Parse(split[1]));
			}
			
			// Get the current date, and store that as the last activity date. Possibly decrement the counter.
			if (update && daysRemaining != 0)
			{
				// Also decrements whenever the counter equals 32, whatever the stored date.
				if (daysRemaining == 32 || now.Year != _lastActivityDate.Year || now.DayOfYear != _lastActivityDate.DayOfYear)
				{
					_lastActivityDate = now;
					--daysRemaining;
					
					// ...and write it to the registry
					string value = "" + (daysRemaining * 1979) + "f" + _lastActivityDate.Ticks.ToString();
					Registry.SetValue(_keyPath, _keyName, value);
				}
			}
			
			// If we're in trial mode, show a message if it's time
			if (message || daysRemaining == 0)
			{
				// Check the saved settings, in case we've gone from trial to licensed since we launched
				Load();
				if (isLicensed)
				{
					isExpired = false;
					return;
				}
			}
			// Never below 0. A counter of 3 gives 2, and a counter of 0 gives 0.
			int daysRemainingIncludingToday = Math.Max(0, daysRemaining - 1);
			if (message)
			{
				if (daysRemainingIncludingToday == 10 || daysRemainingIncludingToday == 5 || daysRemainingIncludingToday <= 2)
				{
					Utils.ShowModalDialog(new TrialReminder(daysRemaining));
				}
			}
			
			// Expired only once the counter has reached exactly 0.
			isExpired = (daysRemaining == 0);
		}
		
		private static void _deriveLicenseInfo()
		{
			// The local serial hides the static field, hence the Settings.serial qualifier below.
			string label, serial, message;
			if (Licensing.readLicense(key, out label, out serial, out message))
			{
				isLicensed = true;
				license_label = "Licensed to " + label;
				Settings.serial = serial;
			}
			else
			{
				isLicensed = false;
				license_label = "Trial license (click to enter license key)";
				Settings.serial = "(Trial license)";
			}
		}
		
		/// <summary>
		/// When AbandonedMutexException is thrown, this thread still gains ownership, so the
		/// matching release must still run.
		/// </summary>
		private static void _grabSettingsMutex()
		{
			try
			{
				_settingsDotXMLMutex.WaitOne();
			}
			catch (AbandonedMutexException)
			{
				// Probably okay
			}
		}
		
		/// <summary>
		/// ReleaseMutex throws if this thread does not own the mutex, so each call must follow a
		/// _grabSettingsMutex on the same thread.
		/// </summary>
		private static void _releaseSettingsMutex()
		{
			_settingsDotXMLMutex.ReleaseMutex();
		}
		#endregion
	}
}

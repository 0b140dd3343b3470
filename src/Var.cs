using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace IxreLix
{
    partial class Var
    {
		/// <summary>
		/// Full path of the XML settings file; it is set once in the static constructor under the
		/// roaming application data folder.
		/// </summary>
		private static string settingsFile;
		
		
		// ********** GENERAL SETTINGS **********
		public static string key;                               // license key
		public static bool isFirstRun;                          // true if this is the first time running
		public static bool isEnabled;                           // true if enabled (default)
		public static bool showRawPointers;                     // enables under-the-hood memory address
		public static bool done086Upgrade;                      // performs one-time updates on Factory Setting arrays
		public static bool done095Upgrade;                      //		updates 20
		public static int  maxWidth;                            // maximum allowed length of a popup
		public static bool limitDecimals;                       // if true, limits displayed decimal length
		public static int limitDecimalsTo;						// length of displayed decimals if above is true
		public static bool hoverPopups;							// if false, disables popup on mouse hover (and disables substitutions)
		// ********** SAVED INLINE WATCHES ***************
		public static List<List<string>> substitutions;
		public static List<List<string>> accessors;
		public static List<List<string>> formats;
		// ********** TEMPORARY STUFF **********
		public static ConcurrentDictionary<string, Dictionary<string, PinnedPopup>> pinnedPopups;
		
		
		// ********** RECOGNITION STUFF **********
		public static bool licenseSupercedesTrial;
		public static bool licenseFound;
		public static bool licenseInvalid;
		public static string licenseFoundString;
		public static string licenseRegisteredTo;
		
		
		// ********** ACCESSOR MAP **********
		public static HashSet<string> accessorIndex;
		public static Dictionary<string, string> accessorMap;
		
		// ********** FORMAT MAP **********
		public static Dictionary<string, string> settableFormatTypeMap;
		public static Dictionary<string, string> settableFormatFullValueTypeMap;
		
		// ********** SAVE **********
		public static void saveSettings()
		{
			// keep other instances away from the settings file while writing
			setMutex();
			
			try
			{
				// Set to null after a normal close so the finally block does not close the writer
				// a second time.
				StreamWriter writer = null;
				
				try
				{
					// make sure directory exists first
					string dir = Path.GetDirectoryName(settingsFile);
					
					if (!Directory.Exists(dir))
						Directory.CreateDirectory(dir);
					
					// create the serializer
					writer = new StreamWriter(settingsFile);
					
					// load preferences into class with default settings
					_Settings save = new _Settings();
					save.key = key;
					// Always saved as false, so every later load sees this as not being the first
					// run.
					save.isFirstRun = false;
					save.isEnabled = isEnabled;
					save.showRawPointers = showRawPointers;
					save.done086Upgrade = done086Upgrade;
					save.done095Upgrade = done095Upgrade;
					save.maxWidth = maxWidth;
					save.limitDecimals = limitDecimals;
					save.limitDecimalsTo = limitDecimalsTo;
					save.hoverPopups = hoverPopups;
					
					// Flattens the scope-to-identifier maps into one list. loadSettings regroups
					// it using each popup's own scope and identifier.
					foreach (KeyValuePair<string, Dictionary<string, PinnedPopup>> scope in pinnedPopups)
						foreach (KeyValuePair<string, PinnedPopup> popup in scope.Value)
							save.pinnedPopups.Add(popup.Value);
					
					save.substitutions = substitutions;
					save.accessors = accessors;
					save.formats = formats;
					
					// main event: do the serialization
					XmlSerializer serializer = new XmlSerializer(typeof(_Settings));
					serializer.Serialize(writer, save);
					
					// close the file
					writer.Close();
					// Marks the writer as already closed for the finally block.
					writer = null;
					
					// now that the XML is saved, update the licensing data
					getLicensing();
				}
				finally
				{
					// prevents an exception from "overriding" our message by preventing this from closing
					if (writer != null)
						writer.Close();
					
					// cleanup: allow other instances to reference these settings again
					releaseMutex();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, DisplayTools.BuildKey("Pmdt a2JaZx l CZ 2ViZ 14ZUFptXGE."));
			}
			
			// only listen to debugger events while enabled and the license is not invalid
			if (isEnabled && !licenseInvalid)
				PackageImpl.Instance.FireFakeStatementChangedEvent();
			else
				PackageImpl.Instance.HardReset();
		}
		
		
		// ********** LOAD **********
		public static void loadSettings()
		{
			setMutex();

			try
			{
				StreamReader reader = null;
				
				try
				{
					// if file is missing, return now
					try { reader = new StreamReader(settingsFile); }
					catch (System.IO.IOException) { return; }
					
					// create the serializer
					var serializer = new XmlSerializer(typeof(_Settings));
					
					// main event: do the deserialization
					_Settings load = (_Settings)serializer.Deserialize(reader);
					
					// close the file
					reader.Close();
					// Marks the reader as already closed for the finally block.
					reader = null;
					
					// loaded key overwrites if it exists
					key = load.key.Replace(DisplayTools.BuildKey("Bg.."), "").Replace(DisplayTools.BuildKey("Aw.."), DisplayTools.BuildKey("BgM."));
					
					// load the values
					isFirstRun = load.isFirstRun;
					isEnabled = load.isEnabled;							// true if enabled (default)
					showRawPointers = load.showRawPointers;             // enables under-the-hood memory address
					done086Upgrade = load.done086Upgrade;               // performs one-time updates on Factory Setting arrays
					done095Upgrade = load.done095Upgrade;               //		updates 20
					// Widths below 8 are raised to 8. For example, a stored 0 loads as 8.
					maxWidth = Math.Max(8, load.maxWidth);              // maximum allowed length of a popup
					limitDecimals = load.limitDecimals;                 // if true, limits displayed decimal length
					limitDecimalsTo = load.limitDecimalsTo;				// length of displayed decimals if above is true
					hoverPopups = load.hoverPopups;                     // if false, disables popup on mouse hover (and disables substitutions)
					
					// rebuild the pinned popups by scope
					pinnedPopups.Clear();
					// A duplicate scope and identifier pair keeps the popup that was read last.
					foreach (PinnedPopup popup in load.pinnedPopups)
					{
						if (!pinnedPopups.ContainsKey(popup.scope))
							pinnedPopups[popup.scope] = new Dictionary<string, PinnedPopup>();
						
						pinnedPopups[popup.scope][popup.identifier] = popup;
					}
					
					substitutions = load.substitutions;
					accessors = load.accessors;
					formats = load.formats;
					
					// depending on version, might need to update our factory settings to the newest default
					bool refreshVersionInXml = (!done086Upgrade) || (!done095Upgrade);
					
					// Before the 095 upgrade, a width of exactly 15 is moved to the new default of
					// 20. Any other value is kept.
					if (!done095Upgrade && maxWidth == 15)
					{
						maxWidth = 20;
					}
					
					// Both maps rewrite stored strings only while their upgrade flag is still
					// false. That is why they run after the flags are loaded and before the save
					// below.
					loadAccessorMap();
					loadFormatMap();
					
					// now get the licensing ready
					getLicensing();
					
					// refresh
					if (refreshVersionInXml)
						saveSettings();
				}
				finally
				{
					// prevents an exception from "overriding" our message by preventing this from closing
					if (reader != null)
						reader.Close();
					
					// cleanup: allow other instances to reference these settings again
					releaseMutex();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, DisplayTools.BuildKey("Pmdt a 2JaZxlC Z2ViZ14ZUFptXGE."));
			}
		}

		// ********** ONCE PER INSTALLATION **********
		public static void resetVersionCount() { invalidCount = 0; }


		// ********** SUBSTITUTIONS **********
		public static void setEnabled(bool isEnabled)
		{
			if (Var.isEnabled != isEnabled)
			{
				Var.isEnabled = isEnabled;
				
				if (licenseInvalid)
					PackageImpl.Instance.HardReset();
			}
		}
		

		// keep only the rows whose length lies in the desired range
		public static List<List<string>> filterSubsetMappings(List<List<string>> setting, int length, int optional)
		{
			List<List<string>> ret = new List<List<string>>();
			
			foreach (List<string> rule in setting)
				if (rule.Count >= length && rule.Count <= length + optional)
					ret.Add(rule);
			
			return ret;
		}
		
		
		public static void setSubstitutionList(List<List<string>> newSubstitutions)
		{
			substitutions = newSubstitutions;
			PackageImpl.Instance.RefreshLineRanges();
		}

		public static void setAccessorList(List<List<string>> newAccessors)
		{
			accessors = newAccessors;
			loadAccessorMap();
			PackageImpl.Instance.RefreshLineRanges();
		}
		
		
		
		
		// ********** LOOK UP (ACCESSOR) **********
		public static string lookupAsAccessor(string type, string accessor)
		{
			string value;
			
			// exact match first
			if (!accessorMap.TryGetValue(type + DisplayTools.BuildKey("Mw..") + accessor, out value))
			{
				// angle bracket children types of generics might not show up in the map, so let's try the parent
				int pos = type.IndexOf('<');
				// pos > 0 skips the fallback when the name starts with '<', since that would leave
				// an empty parent name.
				if (pos > 0)
				{
					string parentType = type.Substring(0, pos);
					accessorMap.TryGetValue(parentType + DisplayTools.BuildKey("Mw..") + accessor, out value);
				}
			}
			
			return value;
		}
		

		// ********** SEE IF ACCESSOR EVEN EXISTS AT ALL **********
		public static bool lookupOnlyAccessor(string accessor)
		{
			return accessorIndex.Contains(accessor);
		}

		
		// ********** LOAD ARRAY INTO USABLE STRUCTURE **********
		private static void loadAccessorMap()
		{
			// The map is rebuilt from scratch, so accessors that were removed do not remain.
			accessorMap.Clear();
			accessorIndex.Clear();
			
			// Only rows of exactly 3 items count: type, accessor name and format. The row's format
			// string is replaced in place, so the saved list also holds the upgraded text.
			foreach (List<string> rule in filterSubsetMappings(accessors, 3, 0))
			{
				rule[2] = processAccessorFormatString( rule[2] );		// wrap text if not wrapped
				
				accessorMap[rule[0] + DisplayTools.BuildKey("Mw..") + rule[1]] = rule[2];
				accessorIndex.Add(rule[1]);
			}
			
			// Set after the loop so each stored format is wrapped at most once.
			done095Upgrade = true;
		}

		
		
		// ********** FORMAT **********
		public static void setFormatList(List<List<string>> newFormats)
		{
			formats = newFormats;
			loadFormatMap();
			PackageImpl.Instance.RefreshLineRanges();
		}
		
		
		// ********** LOOK UP (VALUE) **********
		public static string lookupFormat(string type, bool isFullValue)
		{			
			string value;
			Dictionary<string, string> map = (isFullValue ? settableFormatFullValueTypeMap : settableFormatTypeMap);
			
			if (!map.TryGetValue(type, out value))
			{
				// angle bracket children types of generics might not show up in the map, so let's try the parent
				int pos = type.IndexOf('<');
				if (pos > 0)
				{
					string parentType = type.Substring(0, pos);
					map.TryGetValue(parentType, out value);
				}
			}
			
			return value;
		}
		
		
		// ********** LOAD ARRAY INTO USABLE STRUCTURE **********
		private static void loadFormatMap()
		{
			settableFormatTypeMap.Clear();
			settableFormatFullValueTypeMap.Clear();
			
			// Rows of 1 to 3 items. A one-item row gains an empty format in place, so it maps the
			// type to "".
			foreach (List<string> rule in filterSubsetMappings(formats, 1, 2))
			{
				string type = rule[0].Replace(DisplayTools.BuildKey("G Q.."), "");
				
				if (rule.Count == 1)
					rule.Add("");
				else
					rule[1] = processFormatFormatString( rule[1] );
				
				settableFormatTypeMap[type] = rule[1];
				
				if (rule.Count >= 3)
					settableFormatFullValueTypeMap[type] = rule[2];
			}
			
			// Set after the loop so the older format rewrites are applied only once per stored
			// list.
			done086Upgrade = true;									// always set true after a load
		}
		
		
		private static string processFormatFormatString(string format)
		{
			// upgrade older format strings once
			if (!done086Upgrade)
			{
				format = upgradeRegex1.Replace(format, DisplayTools.BuildKey("Ax0qAg.."));
				format = upgradeRegex2.Replace(format, DisplayTools.BuildKey("VXQ."));
				format = upgradeRegex3.Replace(format, DisplayTools.BuildKey("VXY."));
				format = format.Replace(DisplayTools.BuildKey("Aw.."), DisplayTools.BuildKey("dA..")).Replace(DisplayTools.BuildKey("Ag.."), DisplayTools.BuildKey("d g.."));
			}
			
			return format;
		}
		
		private static string processAccessorFormatString(string accessor)
		{
			// wrap if not present (done095upgrade)
			if (!done095Upgrade && accessor.IndexOf(DisplayTools.BuildKey("dA..")) == -1)
				accessor = DisplayTools.BuildKey("d A..") + accessor + DisplayTools.BuildKey("dg..");
			
			return accessor;
		}
		

		
		// ********** VERSION STUFF **********
		public static int daysLeft = 999;
		/// <summary>
		/// Reset to zero by resetVersionCount.
		/// </summary>
		public static int invalidCount = 0;
		
		/// <summary>
		/// A named system mutex, so every process that uses these settings serializes file access
		/// on it.
		/// </summary>
		private static Mutex mutex;
		private static Regex upgradeRegex1;
		private static Regex upgradeRegex2;
		private static Regex upgradeRegex3;
		
		// static constructor: defaults
		static Var()
		{
			// settings file location
			settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + DisplayTools.BuildKey("Pmdta2JaZxlCZ 2ViZ14Z U FptXGE.") + Path.DirectorySeparatorChar + DisplayTools.BuildKey("P mdt a2JaZ0 JnZWJn XlBabVxhTF5t b WJnYGwncWZl");
			
			// default settings
			key = "";
			isFirstRun = true;
			isEnabled = true;
			showRawPointers = false;
			done086Upgrade = false;
			done095Upgrade = false;
			maxWidth = 20;
			limitDecimals = false;
			limitDecimalsTo = 4;
			hoverPopups = true;
			substitutions = new List<List<string>>();
			accessors = new List<List<string>>();
			accessorIndex = new HashSet<string>();
			accessorMap = new Dictionary<string, string>();
			formats = new List<List<string>>();
			settableFormatTypeMap = new Dictionary<string, string>();
			settableFormatFullValueTypeMap = new Dictionary<string, string>();
			pinnedPopups = new ConcurrentDictionary<string, Dictionary<string, PinnedPopup>>();
			
			// licensing defaults
			licenseInvalid = false;
			licenseFound = false;
			licenseSupercedesTrial = false;
			licenseFoundString = DisplayTools.BuildKey("TWtiWmU ZZWJcXmd sXhkhXG ViXG Q Z bWgZ X mdtX msZZW JcXmdsXhlkXnIi");
			licenseRegisteredTo = DisplayTools.BuildKey("IU 1rYlplGWViXF5nbF4i");
			
			// mutex object
			mutex = new System.Threading.Mutex(false, DisplayTools.BuildKey("Pmdta2JaZ0JnZWJnXlBabVx hW ExebW1iZ2BsWEZ ubV5x"));
			
			// targeting regexes
			upgradeRegex1		= new Regex(DisplayTools.BuildKey("VXQhVF d0dl YkIlV2"));
			upgradeRegex2		= new Regex(DisplayTools.BuildKey("IT g1G l VVInQ."));
			upgradeRegex3		= new Regex(DisplayTools.BuildKey("I Tg1GlVV InY."));
		}
		// creates an empty popup dictionary for a scope
		public static Dictionary<string, PinnedPopup> pinnedPopupDictionaryFactory(string unusedKey)
		{
			return new Dictionary<string, PinnedPopup>();
		}
		
		
		// ********** EXCEPTION-SAFE MUTEX **********
		private static void setMutex()
		{
			// An abandoned mutex still passes ownership to this thread, so the wait counts as
			// acquired.
			try { mutex.WaitOne(); }
			catch (AbandonedMutexException) { }
		}
		private static void releaseMutex() { mutex.ReleaseMutex(); }
	}
}

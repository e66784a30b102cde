using System;
using System.Collections.ObjectModel;
using Microsoft.Win32;

namespace DataVisualizerLib
{
	/// <summary>
	/// This class is handling the loading and writing of registry items
	/// </summary>
	public class RegistrySettings
	{
		private static string RegistryRoot = "Software\\Teltarex";

		#region Registry Get Functions

		/// <summary>
		/// Loads a value from the registry
		/// </summary>
		public static bool GetRegistrySetting(string moduleName, string key, bool defaultValue)
		{
			// Stored as an integer, so any positive value reads as true and zero or a negative
			// value reads as false.
			return GetRegistrySetting(moduleName, key, defaultValue ? 1 : 0) > 0 ? true : false;
		}

		/// <summary>
		/// Loads an integer value from the registry
		/// </summary>
		public static int GetRegistrySetting(string moduleName, string key, int defaultValue)
		{
			try
			{
				// If the root key is absent, OpenSubKey returns null and the next call throws; the
				// catch then falls back to the default value.
				RegistryKey teltarexKey = Registry.CurrentUser.OpenSubKey(RegistryRoot);
				RegistryKey subKey = teltarexKey.OpenSubKey(moduleName);
				if (subKey != null)
				{
					object val = subKey.GetValue(key, defaultValue);
					// Only a DWORD value is accepted; a value of any other registry type is
					// ignored and the default is returned.
					if ((val != null) && (val.GetType() == typeof(int)))
						return (int)val;
					subKey.Close();
				}
			}
			catch (Exception ex) { }
			return defaultValue;
		}

		/// <summary>
		/// Loads a double value from the registry
		/// </summary>
		public static double GetRegistrySetting(string moduleName, string key, double defaultValue)
		{
			try
			{
				RegistryKey teltarexKey = Registry.CurrentUser.OpenSubKey(RegistryRoot);
				RegistryKey subKey = teltarexKey.OpenSubKey(moduleName);
				if (subKey != null)
				{
					object val = subKey.GetValue(key, defaultValue);
					// Doubles are written as QWORD bit patterns by the matching setter, so only an
					// Int64 value is decoded back; a DWORD here yields the default.
					if ((val != null) && (val.GetType() == typeof(Int64)))
						return BitConverter.Int64BitsToDouble((Int64)val);
					subKey.Close();
				}
			}
			catch (Exception ex) { }
			return defaultValue;
		}

		/// <summary>
		/// Loads a string value from the registry
		/// </summary>
		public static string GetRegistrySetting(string moduleName, string key, string defaultValue)
		{
			try
			{
				RegistryKey teltarexKey = Registry.CurrentUser.OpenSubKey(RegistryRoot);
				if (teltarexKey == null)
					return defaultValue;

				RegistryKey subKey = teltarexKey.OpenSubKey(moduleName);
				if (subKey == null)
					return defaultValue;

				// No default is passed here, so a missing value gives null and falls through to
				// the default below.
				object val = subKey.GetValue(key);
				if ((val != null) && (val.GetType() == typeof(string)))
					return (string)val;
				subKey.Close();
			}
			catch (Exception ex) {}
			return defaultValue;
		}

		/// <summary>
		/// Loads an MRU list from the registry
		/// </summary>
		public static MruList GetRegistryMruList(string moduleName, string key, int maxItems)
		{
			MruList value = new MruList(maxItems);
			try
			{
				RegistryKey teltarexKey = Registry.CurrentUser.OpenSubKey(RegistryRoot);
				RegistryKey subKey = teltarexKey.OpenSubKey(moduleName);
				if (subKey != null)
				{
					// Open the MRU key
					RegistryKey mruKey = subKey.OpenSubKey(key);
					if (mruKey != null)
					{
						// Entries are read as File1 through FileN in order, and gaps are skipped.
						// The setter writes them in this same order, so the order survives a round
						// trip.
						for (int nItem = 1; nItem <= maxItems; ++nItem)
						{
							object val = mruKey.GetValue(string.Format("File{0}", nItem));
							// Add is the plain collection add, so maxItems here is the only limit
							// on the count and duplicates are kept as stored.
							if ((val != null) && (val.GetType() == typeof(string)))
								value.Add(val as string);
						}
						mruKey.Close();
					}
					subKey.Close();
				}
			}
			catch (Exception ex) { }
			return value;
		}

		#endregion

		#region Registry Set Functions

		/// <summary>
		/// Saves a value to the registry
		/// </summary>
		public static bool SetRegistrySetting(string moduleName, string key, bool value)
		{
			try
			{
				// The root and module keys are created when missing.
				RegistryKey teltarexKey = Registry.CurrentUser.CreateSubKey(RegistryRoot);
				RegistryKey subKey = teltarexKey.CreateSubKey(moduleName);
				// A bool is stored as a DWORD so that the integer getter, and through it the bool
				// getter, can read it back.
				subKey.SetValue(key, value, RegistryValueKind.DWord);
				subKey.Close();
				return true;
			}
			catch (Exception ex) { }
			return false;
		}

		/// <summary>
		/// Saves an integer value to the registry
		/// </summary>
		public static bool SetRegistrySetting(string moduleName, string key, int value)
		{
			try
			{
				RegistryKey teltarexKey = Registry.CurrentUser.CreateSubKey(RegistryRoot);
				RegistryKey subKey = teltarexKey.CreateSubKey(moduleName);
				subKey.SetValue(key, value, RegistryValueKind.DWord);
				subKey.Close();
				return true;
			}
			catch (Exception ex) { }
			return false;
		}

		/// <summary>
		/// Saves a string value to the registry
		/// </summary>
		public static bool SetRegistrySetting(string moduleName, string key, string value)
		{
			try
			{
				RegistryKey teltarexKey = Registry.CurrentUser.CreateSubKey(RegistryRoot);
				RegistryKey subKey = teltarexKey.CreateSubKey(moduleName);
				subKey.SetValue(key, value, RegistryValueKind.String);
				subKey.Close();
				return true;
			}
			catch (Exception ex) { }
			return false;
		}

		/// <summary>
		/// Saves a value to the registry
		/// </summary>
		public static bool SetRegistrySetting(string moduleName, string key, double value)
		{
			try
			{
				RegistryKey teltarexKey = Registry.CurrentUser.CreateSubKey(RegistryRoot);
				RegistryKey subKey = teltarexKey.CreateSubKey(moduleName);
				// The raw bit pattern is stored so the double reads back exactly, with no
				// culture-dependent text formatting.
				subKey.SetValue(key, BitConverter.DoubleToInt64Bits(value), RegistryValueKind.QWord);
				subKey.Close();
				return true;
			}
			catch (Exception ex) { }
			return false;
		}

		/// <summary>
		/// Saves an MRU list to the registry
		/// </summary>
		public static bool SetRegistryMruList(string moduleName, string key, MruList list)
		{
			try
			{
				RegistryKey teltarexKey = Registry.CurrentUser.CreateSubKey(RegistryRoot);
				RegistryKey subKey = teltarexKey.CreateSubKey(moduleName);

				// Create the MRU key
				RegistryKey mruKey = subKey.CreateSubKey(key);

				// Numbering starts at 1 to match the File1..FileN names the loader reads.
				int nIndex = 1;
				foreach (string item in list)
				{
					mruKey.SetValue(string.Format("File{0}", nIndex++), item, RegistryValueKind.String);
				}
				subKey.Close();
				return true;
			}
			catch (Exception ex) { }
			return false;
		}

		#endregion
	}

	/// <summary>
	/// A recent-items list ordered newest first, with at most Length entries when it is filled
	/// through AddToList.
	/// </summary>
	public class MruList : ObservableCollection<string>
	{
		private readonly int Length;
		public MruList(int length)
		{
			this.Length = length;
		}

		public void AddToList(string element)
		{
			foreach (string x in this)
			{
				if (x == element)
				{
					// Removing before the size check means re-adding an existing item moves it to
					// the front and does not push out another entry.
					this.Remove(x);
					break;
				}
			}

			// This uses >= so that one free slot is left for the insert below; the list then holds
			// at most Length items.
			while (this.Count >= this.Length)
				this.RemoveAt(this.Count - 1);
			this.Insert(0, element);
		}
	}
}

/*
 * Holds the JTAG daisy-chain settings for a tool interface and converts them to and from
 * string-keyed property dictionaries, with every key prefixed "InterfaceProperties/". Which keys
 * are read or written depends on DaisyChainAutoDetect on the passed interface's DaisyChain. With
 * auto-detect on, the keys are the device count, the selected index and the per-device name and
 * IR-length lists. With it off, they are the device and instruction-bit counts before and after.
 * Both modes carry the in-chain flag. Two static helpers convert a row collection to and from a
 * nested dictionary keyed "DaisyChainDevice-N".
 */
using System;
using System.Linq;
using Teltarex.Studio.Services.Tool;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Teltarex.VsIde.AvrStudio.Services.TargetService.UI.Helpers
{
	public class JtagDaisyChainOptions
	{
		#region Constants

		/// <summary>
		/// Base prefix; each static key below adds a suffix to it, e.g.
		/// "InterfaceProperties/JtagInChain".
		/// </summary>
		public const string TOOL_PROP_INTERFACE_PROPS = "InterfaceProperties";
		public static readonly string TOOL_PROP_JTAG_IN_CHAIN = TOOL_PROP_INTERFACE_PROPS + "/JtagInChain";
		public static readonly string TOOL_PROP_JTAG_DEVS_BEFORE = TOOL_PROP_INTERFACE_PROPS + "/JtagDevicesBefore";
		public static readonly string TOOL_PROP_JTAG_DEVS_AFTER = TOOL_PROP_INTERFACE_PROPS + "/JtagDevicesAfter";
		public static readonly string TOOL_PROP_JTAG_IBITS_BEFORE = TOOL_PROP_INTERFACE_PROPS + "/JtagInstrBitsBefore";
		public static readonly string TOOL_PROP_JTAG_IBITS_AFTER = TOOL_PROP_INTERFACE_PROPS + "/JtagInstrBitsAfter";
		public static readonly string TOOL_PROP_JTAG_TOTAL_DEVICES_CHAINED = TOOL_PROP_INTERFACE_PROPS + "/JtagTotalDevicesChained";
		public static readonly string TOOL_PROP_JTAG_SEL_DEVICE_INDEX_CHAIN = TOOL_PROP_INTERFACE_PROPS + "/JtagSelectedDeviceIndexInChain";

		public static readonly string TOOL_INTERFACE_JTAG_DAISYCHAIN_DEVICE_LIST = TOOL_PROP_INTERFACE_PROPS + "/JtagDaisyChainDeviceList";
		public static readonly string TOOL_PROP_JTAG_DAISYCHAIN_IRLENGTH_LIST = TOOL_PROP_INTERFACE_PROPS + "/JtagIsDaisyChainIRLengthList";
		#endregion Constants

		/// <summary>
		/// Filled only by SetPropertyValues in auto-detect mode, where they are replaced by new
		/// list instances rather than filled in place; GetReadOnlyProperties hands these lists out
		/// by reference.
		/// </summary>
		private List<string>	_deviceNameList;
		private List<long>		_IrLengthList;

		/// <summary>
		/// The same collection instance is cleared and refilled by SetPropertyValues, so anything
		/// bound to it sees the updates.
		/// </summary>
		public ObservableCollection<DaisyChainAutoConfigRow> DaisyChainAutoConfigRows { get; set; }

		public bool?	IsDevicesChained { get; set; }

		public int?		TotalDevicesChained { get; set; }

		public int?		SelectedDeviceIndexInChain { get; set; }
		
		public int		DevicesBefore { get; set; }

		public int		DevicesAfter { get; set; }
		
		public int		BitsAfter { get; set; }

		public int		BitsBefore { get; set; }		
		
		/// <summary>
		/// Starts as not chained, with all counts zero and empty collections, so either getter can
		/// run before any SetPropertyValues call.
		/// </summary>
		public JtagDaisyChainOptions()
		{
			DevicesBefore = 0;
			DevicesAfter = 0;
			BitsAfter = 0;
			BitsBefore = 0;
			
			IsDevicesChained = false;

			TotalDevicesChained = 0;
			SelectedDeviceIndexInChain = 0;
			
			_deviceNameList = new List<string>();
			_IrLengthList = new List<long>();
			DaisyChainAutoConfigRows = new ObservableCollection<DaisyChainAutoConfigRow>();
		}

		/// <summary>
		/// Returns a collection of properties to be sent to tool
		/// </summary>
		public IDictionary<string, object> GetReadOnlyProperties(IJtagInterface jtagInterface)
		{
			IDictionary<string, object> propCol = new Dictionary<string, object>();
			// A null DaisyChain yields an empty dictionary. The auto-detect branch reports the
			// detected count and lists in addition to the values that GetWriteProperties sends.
			if (jtagInterface.DaisyChain != null)
			{
				if (jtagInterface.DaisyChain.DaisyChainAutoDetect)
				{
					propCol.Add(TOOL_PROP_JTAG_SEL_DEVICE_INDEX_CHAIN, SelectedDeviceIndexInChain);
					propCol.Add(TOOL_PROP_JTAG_TOTAL_DEVICES_CHAINED, TotalDevicesChained);
					propCol.Add(TOOL_INTERFACE_JTAG_DAISYCHAIN_DEVICE_LIST, _deviceNameList);
					propCol.Add(TOOL_PROP_JTAG_DAISYCHAIN_IRLENGTH_LIST, _IrLengthList);
					propCol.Add(TOOL_PROP_JTAG_IN_CHAIN, IsDevicesChained);
				}
				else
				{
					propCol.Add(TOOL_PROP_JTAG_IN_CHAIN, IsDevicesChained);
					propCol.Add(TOOL_PROP_JTAG_DEVS_BEFORE, DevicesBefore);
					propCol.Add(TOOL_PROP_JTAG_DEVS_AFTER, DevicesAfter);
					propCol.Add(TOOL_PROP_JTAG_IBITS_BEFORE, BitsBefore);
					propCol.Add(TOOL_PROP_JTAG_IBITS_AFTER, BitsAfter);
				}
			}
			return propCol;
		}

		/// <summary>
		/// Returns a collection of properties to be sent to tool
		/// </summary>
		public IDictionary<string, object> GetWriteProperties(IJtagInterface jpi)
		{
			IDictionary<string, object> propCol = new Dictionary<string, object>();
			if (jpi.DaisyChain != null)
			{
				// In auto-detect mode only the chain flag and the chosen index are written back;
				// the detected layout is not sent.
				if (jpi.DaisyChain.DaisyChainAutoDetect)
				{
					propCol.Add(TOOL_PROP_JTAG_IN_CHAIN, IsDevicesChained);
					propCol.Add(TOOL_PROP_JTAG_SEL_DEVICE_INDEX_CHAIN, SelectedDeviceIndexInChain);
				}
				else
				{
					propCol.Add(TOOL_PROP_JTAG_IN_CHAIN, IsDevicesChained);
					propCol.Add(TOOL_PROP_JTAG_DEVS_BEFORE, DevicesBefore);
					propCol.Add(TOOL_PROP_JTAG_DEVS_AFTER, DevicesAfter);
					propCol.Add(TOOL_PROP_JTAG_IBITS_BEFORE, BitsBefore);
					propCol.Add(TOOL_PROP_JTAG_IBITS_AFTER, BitsAfter);
				}
			}
			return propCol;
		}

		/// <summary>
		/// Sets all property values from the passed containers.
		/// </summary>
		/// <param name="propertyCollection">The received collection of properites</param>
		public void SetPropertyValues(IDictionary<string, object> propertyCollection, IJtagInterface jtagInterface)
		{
			// A null DaisyChain leaves every field as it was.
			if (jtagInterface.DaisyChain != null)
			{
				if (jtagInterface.DaisyChain.DaisyChainAutoDetect)
				{
					// GetValue returns null for a missing key, and Convert turns null into false
					// or 0, so absent keys read as not chained and zero.
					IsDevicesChained = Convert.ToBoolean(GetValue(TOOL_PROP_JTAG_IN_CHAIN, propertyCollection));
					// Old rows and lists are cleared first so that nothing from a previous chain
					// survives the reload.
					DaisyChainAutoConfigRows.Clear();
					_deviceNameList.Clear();
					_IrLengthList.Clear();
					TotalDevicesChained = Convert.ToInt32(GetValue(TOOL_PROP_JTAG_TOTAL_DEVICES_CHAINED, propertyCollection));
					// With zero or one device, no rows are built and SelectedDeviceIndexInChain
					// keeps its earlier value.
					if (TotalDevicesChained > 1)
					{
						var devName = GetValue(TOOL_INTERFACE_JTAG_DAISYCHAIN_DEVICE_LIST, propertyCollection);
						var irLength = GetValue(TOOL_PROP_JTAG_DAISYCHAIN_IRLENGTH_LIST, propertyCollection);

						// Returning here leaves the rows and lists empty and the index unchanged,
						// while TotalDevicesChained already holds the new count.
						if (irLength == null || devName == null)
							return;

						// Both values must be List<object>; Cast<long> unboxes, so the IR lengths
						// must be boxed longs.
						_deviceNameList = (devName as List<object>).Cast<string>().ToList();
						_IrLengthList = (GetValue(TOOL_PROP_JTAG_DAISYCHAIN_IRLENGTH_LIST, propertyCollection) as List<object>).Cast<long>().ToList();
						// Row i pairs name i with IR length i and uses i as its position; e.g. a
						// count of 2 with names [A, B] and lengths [4, 8] gives rows (0, A, 4) and
						// (1, B, 8).
						for (var i = 0;	i < TotalDevicesChained; i++)
						{
							DaisyChainAutoConfigRows.Add(new DaisyChainAutoConfigRow { IRLength = Convert.ToInt32(_IrLengthList[i]), Position = i, Name = _deviceNameList[i] });
						}
						SelectedDeviceIndexInChain = Convert.ToInt32(GetValue(TOOL_PROP_JTAG_SEL_DEVICE_INDEX_CHAIN, propertyCollection));
					}
				}
				else
				{								
					// Manual mode: the user-entered counts before and after the target device.
					IsDevicesChained = Convert.ToBoolean(GetValue(TOOL_PROP_JTAG_IN_CHAIN, propertyCollection));
					DevicesBefore = Convert.ToInt32(GetValue(TOOL_PROP_JTAG_DEVS_BEFORE, propertyCollection));
					DevicesAfter = Convert.ToInt32(GetValue(TOOL_PROP_JTAG_DEVS_AFTER, propertyCollection));
					BitsBefore = Convert.ToInt32(GetValue(TOOL_PROP_JTAG_IBITS_BEFORE, propertyCollection));
					BitsAfter = Convert.ToInt32(GetValue(TOOL_PROP_JTAG_IBITS_AFTER, propertyCollection));
				}
			}
		}

		/// <summary>
		/// Returns null instead of throwing when the dictionary is null or lacks the key.
		/// </summary>
		private object GetValue(string propertyKey, IDictionary<string, object> propertyCollection)
		{
			if (propertyCollection != null)
			{
				if (propertyCollection.ContainsKey(propertyKey))
					return propertyCollection[propertyKey];				
			}
			return null;
		}

		/// <summary>
		/// Any argument that is not a Dictionary&lt;string, object&gt; yields an empty collection.
		/// Outer keys are ignored, and rows follow the order in which the dictionary enumerates its
		/// values.
		/// </summary>
		public static ObservableCollection<DaisyChainAutoConfigRow> GetDaisyChainConfigs(object daisyChainConfigDict)
		{
			var daisyAutoConfigDict = daisyChainConfigDict as Dictionary<string, object>;
			if (daisyAutoConfigDict != null)
			{
				var daisyChainAutoConfig = new ObservableCollection<DaisyChainAutoConfigRow>();
				foreach (var d in daisyAutoConfigDict.Values)
				{
					// Inner values that are not dictionaries are skipped.
					var daisyConfig = d as Dictionary<string, object>;
					if (daisyConfig != null)
					{
						var daisyChainAutoConfigRow = new DaisyChainAutoConfigRow();
						
						int	tempVal = 0;

						// Values are parsed from ToString, so both a boxed 8 and the string "8"
						// work; a missing or unparsable IRLength or Position becomes 0.
						if (!daisyConfig.ContainsKey("IRLength") || !int.TryParse(daisyConfig["IRLength"].ToString(), out tempVal))
							tempVal = 0;
						daisyChainAutoConfigRow.IRLength = tempVal;

						if (!daisyConfig.ContainsKey("Position") || !int.TryParse(daisyConfig["Position"].ToString(), out tempVal))
							tempVal = 0;
						daisyChainAutoConfigRow.Position = tempVal;

						// A missing Name becomes an empty string.
						if (!daisyConfig.ContainsKey("Name"))
							daisyChainAutoConfigRow.Name = string.Empty;
						else
							daisyChainAutoConfigRow.Name = daisyConfig["Name"].ToString();

						daisyChainAutoConfig.Add(daisyChainAutoConfigRow);
					}
				}

				return daisyChainAutoConfig;
			}
			return new ObservableCollection<DaisyChainAutoConfigRow>();
		}

		/// <summary>
		/// Inverse of GetDaisyChainConfigs. The outer key comes from the row's list index, not its
		/// Position, so two rows give "DaisyChainDevice-0" and "DaisyChainDevice-1". Null input
		/// gives an empty dictionary.
		/// </summary>
		public static Dictionary<string, object> GetDaisyChainDictionary(ObservableCollection<DaisyChainAutoConfigRow> daisyChainAutoConfigRows)
		{
			Dictionary<string, object> daisyChainAutoConfigDictionary = new Dictionary<string, object>();

			if (daisyChainAutoConfigRows == null)
				return daisyChainAutoConfigDictionary;

			for (var i = 0; i < daisyChainAutoConfigRows.Count; i++)
			{
				var item = new Dictionary<string, object>
				{
					{ "Position", daisyChainAutoConfigRows[i].Position } ,
					{ "Name", daisyChainAutoConfigRows[i].Name },
					{ "IRLength", daisyChainAutoConfigRows[i].IRLength}
				};
				daisyChainAutoConfigDictionary.Add(string.Format("DaisyChainDevice-{0}", i.ToString()), item);
			}
			return daisyChainAutoConfigDictionary;
		}
	}

	/// <summary>
	/// One device in the chain: its position, name and instruction-register length.
	/// </summary>
	public class DaisyChainAutoConfigRow
	{
		public int Position { get; set; }

		public string Name { get; set; }

		public int IRLength { get; set; }
	}
}

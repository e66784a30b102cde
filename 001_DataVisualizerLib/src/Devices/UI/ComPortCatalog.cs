/*
 * Sorts an observable collection in place and lets port records be ordered by the number after
 * "COM" in their names, so that COM2 sorts before COM10.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace DataVisualizerLib.Devices.UI
{
	internal static class ObservableCollectionExtensions
	{
		public static void Sort<T>(this ObservableCollection<T> collection) where T : IComparable
		{
			List<T> list = collection.OrderBy((T x) => x).ToList<T>();
			for (int i = 0; i < list.Count<T>(); i++)
			{
				// Each Move puts the i-th smallest item at index i, so positions before i are
				// already in their sorted order.
				collection.Move(collection.IndexOf(list[i]), i);
			}
		}
	}

	public class PortInstance : IComparable
	{
		public int CompareTo(object obj)
		{
			// A null obj or one that is not a PortInstance throws here, before the try block.
			string text = ((PortInstance)obj).Name;
			if (string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(text))
			{
				return 0;
			}
			int result;
			try
			{
				// For "USB Serial (COM12)" this gives "12". A name without a match gives an empty
				// string, which int.Parse rejects, so the catch reports the two ports as equal.
				string value = Regex.Match(Name, "COM(?<number>\\d+)").Groups["number"].Value;
				string value2 = Regex.Match(text, "COM(?<number>\\d+)").Groups["number"].Value;
				int num = int.Parse(value);
				result = num.CompareTo(int.Parse(value2));
			}
			catch (Exception)
			{
				result = 0;
			}
			return result;
		}

		public string Name { get; set; } = string.Empty;

		public string Caption { get; set; } = string.Empty;

		public string Serial { get; set; } = string.Empty;
	}
}

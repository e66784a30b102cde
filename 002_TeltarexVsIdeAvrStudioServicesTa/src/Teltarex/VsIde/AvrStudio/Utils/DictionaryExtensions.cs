using System;
using System.Collections.Generic;

namespace Teltarex.VsIde.AvrStudio.Utils
{
	/// <summary>
	/// Dictionary helpers that the framework lacks.
	/// </summary>
	public static class DictionaryExtensions
	{
		/// <summary>
		/// The value under the key, or <paramref name="defaultValue"/> when the key is absent.
		/// </summary>
		public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
		{
			TValue value;
			return dictionary.TryGetValue(key, out value) ? value : defaultValue;
		}

		/// <summary>
		/// Runs the action on every entry, over a copy, so the action may change the dictionary.
		/// </summary>
		public static void ForEach<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Action<KeyValuePair<TKey, TValue>> action)
		{
			foreach (KeyValuePair<TKey, TValue> entry in new List<KeyValuePair<TKey, TValue>>(dictionary))
				action(entry);
		}
	}
}

/*
 * Exposes only the IReadOnlyDictionary members of a wrapped IDictionary, each forwarding straight
 * to it. No data is copied, so readers see every later change, while whoever holds the wrapped
 * dictionary can still write to it.
 */
using System.Collections;
using System.Collections.Generic;

namespace Melvezo
{
	/// <summary>A read-only view of a dictionary; it follows the changes of the wrapped one.</summary>
	public class ReadOnlyDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
	{
		readonly IDictionary<TKey, TValue> dic;

		public ReadOnlyDictionary(IDictionary<TKey, TValue> dic)
		{
			this.dic = dic;
		}

		/// <summary>
		/// Throws as the wrapped dictionary does for a missing key; TryGetValue is the non-throwing
		/// lookup.
		/// </summary>
		public TValue this[TKey key] { get { return dic[key]; } }
		public int Count { get { return dic.Count; } }
		public IEnumerable<TKey> Keys { get { return dic.Keys; } }
		public IEnumerable<TValue> Values { get { return dic.Values; } }
		public bool ContainsKey(TKey key) { return dic.ContainsKey(key); }
		public bool TryGetValue(TKey key, out TValue value) { return dic.TryGetValue(key, out value); }
		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() { return dic.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return dic.GetEnumerator(); }
	}
}

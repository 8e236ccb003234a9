/*
 * Small extension helpers for strings, dictionaries, lists, reflection members and enums. Each
 * method stands alone and keeps no state, and the list and dictionary helpers change the
 * collection passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Melvezo
{
	public static class StringExtMethod
	{
		public static bool IsNullOrEmpty(this string s)
		{
			return string.IsNullOrEmpty(s);
		}

		/// <summary>A null, empty or non-numeric text gives def.</summary>
		public static int ToInt(this string s, int def)
		{
			int value;
			// For example "42" gives 42, while "4.2" or a number beyond int.MaxValue gives def.
			return int.TryParse(s, out value) ? value : def;
		}

		public static string ToPlatformPath(this string path)
		{
			// Both separators first become '/' and then the platform separator, so "a\b/c" turns
			// into "a/b/c" on Linux or macOS and "a\b\c" on Windows.
			return path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
		}

		public static string ToWebPath(this string path)
		{
			return path.Replace('\\', '/');
		}

		/// <summary>Lines separated by '\n'; an empty text has none.</summary>
		public static int LineCount(this string s)
		{
			if (string.IsNullOrEmpty(s))
				return 0;
			// Counting starts at one, so "a\nb" gives 2, and a trailing newline adds an empty last
			// line: "a\n" also gives 2.
			int count = 1;
			foreach (char c in s)
				if (c == '\n') count++;
			return count;
		}
	}

	public static class DictionaryExtMethod
	{
		public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dic, TKey key)
		{
			TValue value;
			// A missing key yields default(TValue), so it looks the same as a stored default
			// value.
			return dic.TryGetValue(key, out value) ? value : default(TValue);
		}

		public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dic, TKey key, TValue value)
		{
			dic[key] = value;
		}
	}

	public static class ListExtMethod
	{
		public static T RemoveLast<T>(this List<T> list)
		{
			// On an empty list last is -1, and the indexer throws ArgumentOutOfRangeException.
			int last = list.Count - 1;
			T item = list[last];
			list.RemoveAt(last);
			return item;
		}

		/// <summary>Moves the last item into the removed slot: O(1), the order is not kept.</summary>
		public static void SwitchingRemoveAt<T>(this List<T> list, int index)
		{
			int last = list.Count - 1;
			// For [a, b, c, d] and index 1 the list becomes [a, d, c]. When index is the last one,
			// the item is copied onto itself and then removed.
			list[index] = list[last];
			list.RemoveAt(last);
		}

		/// <summary>Appends default items until the list holds count.</summary>
		public static void FillTo<T>(this List<T> list, int count)
		{
			while (list.Count < count)
				list.Add(default(T));
		}

		public static bool AddIfNotExist<T>(this List<T> list, T item)
		{
			// Contains uses default equality and scans the whole list, so each call takes linear
			// time.
			if (list.Contains(item))
				return false;
			list.Add(item);
			return true;
		}
	}

	public static class MemberInfoExtMethod
	{
		public static string DumpString(this MemberInfo info)
		{
			if (info == null)
				return "(null)";
			var method = info as MethodBase;
			if (method == null)
				return info.DeclaringType + "." + info.Name;
			var ps = method.GetParameters();
			var names = new string[ps.Length];
			for (int i = 0; i < ps.Length; i++)
				names[i] = ps[i].ParameterType.Name + " " + ps[i].Name;
			// A method prints as, say, "Foo.Bar(Int32 x, String s)", and any other member as its
			// declaring type, a dot and its name.
			return method.DeclaringType + "." + method.Name + "(" + string.Join(", ", names) + ")";
		}

		public static T GetAttribute<T>(this MemberInfo info, bool inherit) where T : Attribute
		{
			var attrs = info.GetCustomAttributes(typeof(T), inherit);
			return attrs.Length > 0 ? (T)attrs[0] : null;
		}
	}

	public static class EnumExtMethod
	{
		/// <summary>The value of an enum whose underlying type fits in 32 bits.</summary>
		public static int Enum32ToInt<T>(this T value) where T : struct
		{
			return Convert.ToInt32(value);
		}
	}
}

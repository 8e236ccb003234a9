using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace Melvezo
{
	public static class Separator
	{
		public static readonly char[] COMMA_SEPARATORS = { ',' };
		public static readonly char[] BAR_SEPARATORS = { '|' };
		public static readonly char[] LINE_SEPARATORS = { '\r', '\n' };
	}

	public static class EnumEx
	{
		public static object Parse(Type enumType, string value, bool ignoreCase)
		{
			return Enum.Parse(enumType, value, ignoreCase);
		}
	}

	public static class TypeEx
	{
		public static readonly Type[] ZERO_TYPE_ARRAY = Type.EmptyTypes;
	}

	public static class ExecutionContextEx
	{
		/// <summary>Stops the execution context flowing into threads started later; once is enough.</summary>
		public static void SuppressFlow()
		{
			if (!ExecutionContext.IsFlowSuppressed())
				ExecutionContext.SuppressFlow();
		}
	}

	public static class StringConv
	{
		/// <summary>The enum value named by text (case ignored), else def.</summary>
		public static T ToEnum<T>(this string text, T def) where T : struct
		{
			T value;
			if (string.IsNullOrEmpty(text) || !Enum.TryParse(text.Trim(), true, out value))
				return def;
			return value;
		}

		/// <summary>The enum value named exactly by text; throws when none is.</summary>
		public static T ToEnum<T>(this string text) where T : struct
		{
			return (T)Enum.Parse(typeof(T), text);
		}
	}

	public static class Number
	{
		/// <summary>Maps t from the range a..b onto c..d.</summary>
		public static float Proportion(float a, float t, float b, float c, float d)
		{
			return c + (t - a) * (d - c) / (b - a);
		}
	}

	/// <summary>Measures the time since it was made.</summary>
	public class Timer
	{
		readonly Stopwatch watch = Stopwatch.StartNew();

		public TimeSpan Elapsed { get { return watch.Elapsed; } }
	}

	/// <summary>
	/// Formats with the current culture, and lets a Korean particle follow an argument:
	/// "{0:은}" writes the argument then 은 or 는 as its last syllable asks (이/가, 을/를, 과/와, 으로/로,
	/// 아/야, 이나/나 likewise).
	/// </summary>
	public class KoreanFormatter : IFormatProvider, ICustomFormatter
	{
		public static readonly KoreanFormatter CurrentInfo = new KoreanFormatter();

		static readonly string[][] Particles =
		{
			new[] { "은", "는" }, new[] { "이", "가" }, new[] { "을", "를" }, new[] { "과", "와" },
			new[] { "으로", "로" }, new[] { "아", "야" }, new[] { "이나", "나" },
		};

		public object GetFormat(Type formatType)
		{
			return formatType == typeof(ICustomFormatter) ? this : CultureInfo.CurrentCulture.GetFormat(formatType);
		}

		public string Format(string format, object arg, IFormatProvider formatProvider)
		{
			foreach (var pair in Particles)
			{
				if (format != pair[0] && format != pair[1])
					continue;
				string text = Convert.ToString(arg, CultureInfo.CurrentCulture);
				return text + Particle(text, pair);
			}
			var formattable = arg as IFormattable;
			if (formattable != null)
				return formattable.ToString(format, CultureInfo.CurrentCulture);
			return arg != null ? arg.ToString() : "";
		}

		static string Particle(string text, string[] pair)
		{
			if (string.IsNullOrEmpty(text))
				return pair[1];
			char last = text[text.Length - 1];
			if (last < 0xAC00 || last > 0xD7A3)
				return pair[1];
			int final = (last - 0xAC00) % 28;
			// 으로/로: a final ㄹ (8) takes 로.
			if (final == 0 || (pair[0] == "으로" && final == 8))
				return pair[1];
			return pair[0];
		}
	}
}

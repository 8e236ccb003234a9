/*
 * Holds a comparable value bounded by MinValue and MaxValue. Assigning Value clamps it first, then
 * raises ValueChanged with the old and new values only when the clamped result differs from the
 * stored one.
 */
using System;

namespace Melvezo {

public class OptionRangeVariable<T> where T : IComparable<T>
{
	public event Action<T, T> ValueChanged;
	private T rawValue;

	public T MinValue;
	public T MaxValue;
	
	public T Value {
		get { return rawValue; }
		set {
			var clamped = Clamp(value);
			if (!rawValue.Equals(clamped))
			{
				var lastValue = rawValue;
				rawValue = clamped;
				if (ValueChanged != null) ValueChanged(lastValue, rawValue);
			}
		}
	}

	public OptionRangeVariable(T minValue, T initialValue, T maxValue) {
		this.MinValue = minValue;
		// initialValue is stored as given, without going through Clamp.
		this.rawValue = initialValue;
		this.MaxValue = maxValue;
	}

	/// <summary>
	/// Both bounds are inclusive: with range 0..10, 5 returns 5, 12 returns 10, and 0 returns
	/// MinValue.
	/// </summary>
	public T Clamp(T value) {
        if (MinValue.CompareTo(value) >= 0) {
			return MinValue;
		}
	    else if (value.CompareTo(MaxValue) >= 0) {
			return MaxValue;
		}

		return value;
	}

	public static implicit operator T(OptionRangeVariable<T> variable) {
		return variable.rawValue;
	}
}
}

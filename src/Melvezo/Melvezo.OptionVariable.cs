/*
 * Wraps a value and raises ValueChanged with the old and new values when an assignment differs by
 * Equals. It converts implicitly to T.
 */
using System;

namespace Melvezo {

public class OptionVariable<T>
{
	public event Action<T, T> ValueChanged;
	private T rawValue;

	public T Value {
		get { return rawValue; }
		set {
			if (!value.Equals(rawValue))
			{
				var lastValue = rawValue;
				rawValue = value;
				if (ValueChanged != null) ValueChanged(lastValue, rawValue);
			}
		}
	}

	public OptionVariable() {
		rawValue = default(T);
	}

	public OptionVariable(T value) {
		rawValue = value;
	}

	public static implicit operator T(OptionVariable<T> box) {
		return box.rawValue;
	}
}

}

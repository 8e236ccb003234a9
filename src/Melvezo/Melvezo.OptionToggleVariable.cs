/*
 * Stores a boolean that selects between TrueValue and FalseValue. Value reads the selected one,
 * and assigning any value other than TrueValue selects false. ValueChanged fires with the
 * previously and newly selected values only when the boolean flips.
 */
using System;

namespace Melvezo {

public class OptionToggleVariable<T>
{
	public event Action<T, T> ValueChanged;
	private bool toggleValue;

	public bool ToggleValue {
		get { return toggleValue; }
		set {
			if (!toggleValue.Equals(value))
			{
				var lastValue = Value;
				toggleValue = value;
				if (ValueChanged != null) ValueChanged(lastValue, Value);
			}
		}
	}
	
	public T Value {
		get { return toggleValue ? TrueValue : FalseValue; }
		// Equality is tested against TrueValue only, so a value equal to neither TrueValue nor
		// FalseValue turns the toggle off.
		set { ToggleValue = TrueValue.Equals(value); }
	}

	public T TrueValue;
	public T FalseValue;

	public OptionToggleVariable(bool initial, T trueValue, T falseValue) {
		ToggleValue = initial;
		TrueValue = trueValue;
		FalseValue = falseValue;
	}

	/// <summary>
	/// initial counts as on only if it equals trueValue; any other value selects FalseValue.
	/// </summary>
	public OptionToggleVariable(T initial, T trueValue, T falseValue) {
		ToggleValue = initial.Equals(trueValue);
		TrueValue = trueValue;
		FalseValue = falseValue;
	}

	/// <summary>
	/// Returns the state after flipping, so a toggle that was false returns true.
	/// </summary>
	public bool Toggle() {
		ToggleValue = !ToggleValue;
		return toggleValue;
	}

	public static implicit operator T(OptionToggleVariable<T> toggle) {
		return toggle.Value;
	}

	public static implicit operator bool(OptionToggleVariable<T> toggle) {
		return toggle.toggleValue;
	}
}

}

/*
 * Binds an NGUI toggle found at parent/child to an option variable in both directions. It uses the
 * same selfTriggered guard as the sliders against echoed change events. Toggle writes a bool
 * variable directly. VariableToggle goes through the variable's ToggleValue, so a typed option
 * value is shown and set as on or off.
 */
using UnityEngine;

namespace Melvezo.Legacy.OptionUI
{
	public class Toggle
	{
		BoolVariable variable;
		public BoolVariable Variable
		{
			get
			{
				return variable;
			}
			// Swaps the ValueChanged subscription so that only the current variable refreshes this
			// toggle.
			set
			{
				if (variable != null)
				{
					variable.ValueChanged -= Variable_ValueChanged;
				}
				variable = value;
				if (variable != null)
				{
					variable.ValueChanged += Variable_ValueChanged;
				}
			}
		}

		UIToggle uiToggle;
		public UIToggle UIToggle
		{
			get
			{
				return uiToggle;
			}
			set
			{
				if (uiToggle != null)
				{
					EventDelegate.Remove(uiToggle.onChange, Toggle_OnChange);
				}
				uiToggle = value;
				if (uiToggle != null)
				{
					EventDelegate.Add(uiToggle.onChange, Toggle_OnChange);
				}
			}
		}
		
		/// <summary>
		/// Uses the child label named Label, not Desc as the sliders do; the getter gives an empty
		/// string when the toggle or the label is missing.
		/// </summary>
		public string Desc
		{
			get
			{
				if (uiToggle != null)
				{
					var desc = GameObjectExtMethod.FindChild<UILabel>(uiToggle.gameObject, "Label");
					if (desc != null)
					{
						return desc.text;
					}
				}
				return string.Empty;
			}
			set
			{
				if (uiToggle != null)
				{
					var desc = GameObjectExtMethod.FindChild<UILabel>(uiToggle.gameObject, "Label");
					if (desc != null)
					{
						desc.text = value;
					}
				}
			}
		}

		private bool selfTriggered;

		/// <summary>
		/// When no toggle is found, the error is logged and Refresh is skipped, so the variable
		/// stays subscribed but is never shown.
		/// </summary>
		public Toggle(string parent, string child, BoolVariable variable_)
		{
			Variable = variable_;

			UIToggle = GameObjectEx.Find<UIToggle>(parent + "/" + child);
			if (this.UIToggle == null)
			{
				Debug.LogError("toggle.toggle(): Can't fine the NGUI toggle: " + parent + " / " + child);
				return;
			}

			Refresh();
		}

		public void Refresh()
		{
			// Assigning uiToggle.value can raise onChange; the flag stops Toggle_OnChange from
			// writing that value back.
			selfTriggered = true;

			if (uiToggle != null && variable != null)
			{
				uiToggle.value = variable.Value;
			}

			selfTriggered = false;
		}

		public bool Get()
		{
			return variable.Value;
		}

		public void Set(bool value)
		{
			variable.Value = value;
		}

		private void Variable_ValueChanged(bool oldValue, bool newValue)
		{
			if (selfTriggered == false)
			{
				Refresh();
			}
		}

		private void Toggle_OnChange()
		{
			var newValue = UIToggle.current.value;

			if (selfTriggered == false)
			{
				selfTriggered = true;
				if (variable != null)
				{
					variable.Value = newValue;
				}
				selfTriggered = false;
			}
		}
	}

	public class VariableToggle<T>
	{
		OptionToggleVariable<T> variable;
		public OptionToggleVariable<T> Variable
		{
			get
			{
				return variable;
			}
			set
			{
				if (variable != null)
				{
					variable.ValueChanged -= Variable_ValueChanged;
				}
				variable = value;
				if (variable != null)
				{
					variable.ValueChanged += Variable_ValueChanged;
				}
			}
		}

		UIToggle uiToggle;
		public UIToggle UIToggle
		{
			get
			{
				return uiToggle;
			}
			set
			{
				if (uiToggle != null)
				{
					EventDelegate.Remove(uiToggle.onChange, Toggle_OnChange);
				}
				uiToggle = value;
				if (uiToggle != null)
				{
					EventDelegate.Add(uiToggle.onChange, Toggle_OnChange);
				}
			}
		}
		
		private bool selfTriggered;

		public VariableToggle(string parent, string child, OptionToggleVariable<T> variable_)
		{
			Variable = variable_;

			UIToggle = GameObjectEx.Find<UIToggle>(parent + "/" + child);
			if (this.UIToggle == null)
			{
				Debug.LogError("VariableToggle.VariableToggle(): Can't fine the UIToggle: " + parent + " / " + child);
				return;
			}

			Refresh();
		}

		public void Refresh()
		{
			selfTriggered = true;

			if (uiToggle != null && variable != null)
			{
				// Shows the variable's on/off form rather than its typed Value.
				uiToggle.value = variable.ToggleValue;
			}

			selfTriggered = false;
		}

		public T Get()
		{
			return variable.Value;
		}

		public void Set(T value)
		{
			variable.Value = value;
		}

		/// <summary>
		/// Hands off to the variable's Toggle and returns its result; the checkbox catches up
		/// through ValueChanged.
		/// </summary>
		public bool ToggleValue()
		{
			return variable.Toggle();
		}

		private void Variable_ValueChanged(T oldValue, T newValue)
		{
			if (selfTriggered == false)
			{
				Refresh();
			}
		}

		private void Toggle_OnChange()
		{
			var newValue = UIToggle.current.value;

			if (selfTriggered == false)
			{
				selfTriggered = true;
				if (variable != null)
				{
					// Writing ToggleValue lets the variable turn the checkbox state into its own
					// typed value.
					variable.ToggleValue = newValue;
				}
				selfTriggered = false;
			}
		}
	}
}

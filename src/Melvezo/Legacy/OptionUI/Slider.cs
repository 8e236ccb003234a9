/*
 * Binds an NGUI slider, found by scene path, to an int or float option variable and keeps both in
 * step in each direction. A change to the variable calls Refresh, which updates the value label
 * and the slider position. Moving the slider maps its 0..1 position onto the variable's
 * MinValue..MaxValue range and writes the result back. A selfTriggered flag stays set while one
 * side is being updated, so the change event this raises on the other side is ignored instead of
 * echoing back. FloatSlider mirrors IntSlider except for the value type and the integer
 * truncation.
 */
using UnityEngine;

namespace Melvezo.Legacy.OptionUI
{
	public class IntSlider
	{
		IntVariable variable;
		public IntVariable Variable
		{
			get
			{
				return variable;
			}
			// Moves the ValueChanged subscription from the old variable to the new one, so a
			// replaced variable no longer drives this slider.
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

		UISlider uiSlider;
		public UISlider UISlider
		{
			get
			{
				return uiSlider;
			}
			// Re-hooks onChange and pushes the stored StepCount onto the new slider, so StepCount
			// may be set either before or after the slider.
			set
			{
				if (uiSlider != null)
				{
					EventDelegate.Remove(uiSlider.onChange, Slider_OnChange);
				}
				uiSlider = value;
				if (uiSlider != null)
				{
					EventDelegate.Add(uiSlider.onChange, Slider_OnChange);
					uiSlider.numberOfSteps = StepCount;
				}
			}
		}
		
		public UILabel UILabel;
		public string LabelFormat;
		public string Prefix;
		public string Surfix;
		
		/// <summary>
		/// Reads or writes the text of a child label named Desc under the slider; the getter gives
		/// an empty string when the slider or the label is missing.
		/// </summary>
		public string Desc
		{
			get
			{
				if (uiSlider != null)
				{
					var desc = GameObjectExtMethod.FindChild<UILabel>(uiSlider.gameObject, "Desc");
					if (desc != null)
					{
						return desc.text;
					}
				}
				return string.Empty;
			}
			set
			{
				if (uiSlider != null)
				{
					var desc = GameObjectExtMethod.FindChild<UILabel>(uiSlider.gameObject, "Desc");
					if (desc != null)
					{
						desc.text = value;
					}
				}
			}
		}
		
		// UIProgressBar 에서도 이게 있지만 getter/setter 잡을 곳이 마땅치 않아 만들게 된 필드
		int stepCount;
		public int StepCount
		{
			get
			{
				return stepCount;
			}
			set
			{
				stepCount = value;
				if (uiSlider != null)
				{
					uiSlider.numberOfSteps = stepCount;
				}
			}
		}

		private bool selfTriggered;

		/// <summary>
		/// The slider path is grandParent/parent/sliderName, or parent/sliderName when grandParent
		/// is null or empty. The value label is the slider's child named Value. If no slider is
		/// found, the error is logged and the object is left with no slider or label.
		/// </summary>
		public IntSlider(string grandParent, string parent, string sliderName, IntVariable variable_)
		{
			Variable = variable_;

			if (grandParent.IsNullOrEmpty() == false)
			{
				UISlider = GameObjectEx.Find<UISlider>(grandParent + "/" + parent + "/" + sliderName);
			}
			else
			{
				UISlider = GameObjectEx.Find<UISlider>(parent + "/" + sliderName);
			}
			
			if (this.UISlider == null)
			{
				Debug.LogError("Slider.Slider(): Can't fine the NGUI Slider: " + parent + " / " + sliderName);
				return;
			}

			UILabel = UISlider.gameObject.FindChild<UILabel>("Value");

			Refresh();
		}

		public IntSlider(string parent, string sliderName, IntVariable variable_)
			: this(null, parent, sliderName, variable_)
		{
		}

		public void Refresh()
		{
			// Assigning uiSlider.value below raises onChange, and the flag makes Slider_OnChange
			// skip that event.
			selfTriggered = true;

			if (uiSlider != null && variable != null)
			{
				UpdateLabel(variable.Value);
				uiSlider.value = VariableToSlider(variable.Value);
			}

			selfTriggered = false;
		}

		public int Get()
		{
			return variable.Value;
		}

		public void Set(int value)
		{
			variable.Value = value;
		}

		private void Variable_ValueChanged(int oldValue, int newValue)
		{
			if (selfTriggered == false)
			{
				Refresh();
			}
		}

		private void Slider_OnChange()
		{
			// UISlider.current is the slider that is raising onChange right now.
			var value = UISlider.current.value;

			if (selfTriggered == false)
			{
				selfTriggered = true;

				if (variable != null)
				{
					var newValue = SliderToVariable(value);
					UpdateLabel(newValue);
					variable.Value = newValue;
				}

				selfTriggered = false;
			}
		}

		private void UpdateLabel(int value)
		{
			if (UILabel != null)
			{
				// Example: Prefix "x", LabelFormat null, value 3 and Surfix "%" give "x3%".
				UILabel.text = Prefix + (LabelFormat == null ? value.ToString() : value.ToString(LabelFormat)) + Surfix;
			}
		}

		private int SliderToVariable(float value)
		{
			// Example: MinValue 0, MaxValue 10 and slider 0.37 give 3.7, which is truncated to 3.
			return (int)(variable.MinValue + (variable.MaxValue - variable.MinValue) * value);
		}

		private float VariableToSlider(int value)
		{
			// Inverse of SliderToVariable: MinValue 0, MaxValue 10 and value 3 give 0.3.
			return (float)(value - variable.MinValue) / (float)(variable.MaxValue - variable.MinValue);
		}
	}

	public class FloatSlider
	{
		FloatVariable variable;
		public FloatVariable Variable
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

		UISlider uiSlider;
		public UISlider UISlider
		{
			get
			{
				return uiSlider;
			}
			set
			{
				if (uiSlider != null)
				{
					EventDelegate.Remove(uiSlider.onChange, Slider_OnChange);
				}
				uiSlider = value;
				if (uiSlider != null)
				{
					EventDelegate.Add(uiSlider.onChange, Slider_OnChange);
					uiSlider.numberOfSteps = StepCount;
				}
			}
		}
		
		public UILabel UILabel;
		public string LabelFormat;
		public string Prefix;
		public string Surfix;
		
		public string Desc
		{
			get
			{
				if (uiSlider != null)
				{
					var desc = GameObjectExtMethod.FindChild<UILabel>(uiSlider.gameObject, "Desc");
					if (desc != null)
					{
						return desc.text;
					}
				}
				return string.Empty;
			}
			set
			{
				if (uiSlider != null)
				{
					var desc = GameObjectExtMethod.FindChild<UILabel>(uiSlider.gameObject, "Desc");
					if (desc != null)
					{
						desc.text = value;
					}
				}
			}
		}
		
		// UIProgressBar 에서도 이게 있지만 getter/setter 잡을 곳이 마땅치 않아 만들게 된 필드
		int stepCount;
		public int StepCount
		{
			get
			{
				return stepCount;
			}
			set
			{
				stepCount = value;
				if (uiSlider != null)
				{
					uiSlider.numberOfSteps = stepCount;
				}
			}
		}

		private bool selfTriggered;

		public FloatSlider(string grandParent, string parent, string sliderName, FloatVariable variable_)
		{
			Variable = variable_;

			if (grandParent.IsNullOrEmpty() == false)
			{
				UISlider = GameObjectEx.Find<UISlider>(grandParent + "/" + parent + "/" + sliderName);
			}
			else
			{
				UISlider = GameObjectEx.Find<UISlider>(parent + "/" + sliderName);
			}
			
			if (this.UISlider == null)
			{
				Debug.LogError("Slider.Slider(): Can't fine the NGUI Slider: " + parent + " / " + sliderName);
				return;
			}

			UILabel = UISlider.gameObject.FindChild<UILabel>("Value");

			Refresh();
		}

		public FloatSlider(string parent, string sliderName, FloatVariable variable_)
			: this(null, parent, sliderName, variable_)
		{
		}

		public void Refresh()
		{
			selfTriggered = true;

			if (uiSlider != null && variable != null)
			{
				UpdateLabel(variable.Value);
				uiSlider.value = VariableToSlider(variable.Value);
			}

			selfTriggered = false;
		}

		public float Get()
		{
			return variable.Value;
		}

		public void Set(float value)
		{
			variable.Value = value;
		}

		private void Variable_ValueChanged(float oldValue, float newValue)
		{
			if (selfTriggered == false)
			{
				Refresh();
			}
		}

		private void Slider_OnChange()
		{
			var value = UISlider.current.value;

			if (selfTriggered == false)
			{
				selfTriggered = true;

				if (variable != null)
				{
					var newValue = SliderToVariable(value);
					UpdateLabel(newValue);
					variable.Value = newValue;
				}

				selfTriggered = false;
			}
		}

		private void UpdateLabel(float value)
		{
			if (UILabel != null)
			{
				UILabel.text = Prefix + (LabelFormat == null ? value.ToString() : value.ToString(LabelFormat)) + Surfix;
			}
		}

		private float SliderToVariable(float value)
		{
			// There is no truncation here: MinValue 0, MaxValue 2 and slider 0.25 give 0.5.
			return variable.MinValue + (variable.MaxValue - variable.MinValue) * value;
		}

		private float VariableToSlider(float value)
		{
			return (value - variable.MinValue) / (variable.MaxValue - variable.MinValue);
		}
	}
}

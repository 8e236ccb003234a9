using UnityEngine;

namespace Melvezo
{
	/// <summary>
	/// Turns the NGUI events of its object into messages, filtered by
	/// (UsePrefix ? panel name + "/" : "") + (EventName or the object's name), the panel being the
	/// nearest ancestor named "*_Panel": "UIRoot/Popup_Panel/Popup_Window/Ok_Button" sends
	/// "Popup_Panel/Ok_Button".
	/// </summary>
	public class UIAssistant : MonoBehaviour
	{
		public class EventMessage : MessageBase
		{
			public GameObject GameObject;
		}

		public class Clicked : EventMessage { }

		public class Pressed : EventMessage
		{
			public bool IsPressed;
		}

		public class StateChanged : EventMessage
		{
			public bool State;
		}

		public class SliderChanged : EventMessage
		{
			public float Value;
		}

		public class Dragged : EventMessage
		{
			public Vector2 Delta;
		}

		public class Scrolled : EventMessage
		{
			public float Delta;
		}

		public bool UsePrefix = true;
		public string EventName;

		UIToggle hookedToggle;
		UIProgressBar hookedSlider;

		public string EventFilter
		{
			get
			{
				string eventName = string.IsNullOrEmpty(EventName) ? name : EventName;
				if (!UsePrefix)
					return eventName;
				for (var t = transform.parent; t != null; t = t.parent)
				{
					if (t.name.EndsWith("_Panel"))
						return t.name + "/" + eventName;
				}
				return eventName;
			}
		}

		/// <summary>The nearest T on this object or above it.</summary>
		public T FindUpward<T>() where T : Component
		{
			return gameObject.GetComponentInParent<T>(true);
		}

		void Awake() { Hook(); }
		void OnEnable() { Hook(); }
		void Start() { Hook(); }

		// Components found, not added: on a blank object GetComponent would create them.
		void Hook()
		{
			if (hookedToggle == null)
			{
				var toggles = GetComponents<UIToggle>();
				if (toggles.Length > 0)
				{
					hookedToggle = toggles[0];
					EventDelegate.Add(hookedToggle.onChange, OnToggleChanged);
				}
			}
			if (hookedSlider == null)
			{
				var sliders = GetComponents<UIProgressBar>();
				if (sliders.Length > 0)
				{
					hookedSlider = sliders[0];
					EventDelegate.Add(hookedSlider.onChange, OnSliderChanged);
				}
			}
		}

		void Send(EventMessage msg)
		{
			msg.GameObject = gameObject;
			GameSystem.Dispatch(msg, EventFilter);
		}

		void OnClick() { Send(new Clicked()); }
		void OnPress(bool isPressed) { Send(new Pressed { IsPressed = isPressed }); }
		void OnDrag(Vector2 delta) { Send(new Dragged { Delta = delta }); }
		void OnScroll(float delta) { Send(new Scrolled { Delta = delta }); }
		void OnToggleChanged() { Send(new StateChanged { State = hookedToggle.value }); }
		void OnSliderChanged() { Send(new SliderChanged { Value = hookedSlider.value }); }
	}
}

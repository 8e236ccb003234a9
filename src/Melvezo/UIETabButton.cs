/*
 * Clicking this object activates the assigned tab; Awake only logs an error when there is no
 * UIButton on the same object.
 */
using UnityEngine;

namespace Melvezo
{
	[AddComponentMenu("Melvezo/NGUI/UIETabButton")]
	public class UIETabButton : MonoBehaviour
	{
		public UIETab Tab;

		void Awake()
		{
			var button = GetComponent<UIButton>();
			if (button == null)
			{
				Debug.LogError("UIETabButton.Awake(): Can't fine the Button: " + name);
				return;
			}
		}

		void OnClick()
		{
			if (Tab != null)
			{
				Tab.Activate();
			}
		}
	}
}

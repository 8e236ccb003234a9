/*
 * Base cell component with an empty overridable hook named UpdateInClipArea.
 */
using UnityEngine;

namespace WaterToss
{
	public class UIBaseCustomCell : MonoBehaviour
	{
		public virtual void UpdateInClipArea() {}
	}
}

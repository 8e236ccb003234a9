/*
 * Forwards the trigger callbacks of this object's collider as Enter, Stay and Exit messages, each
 * carrying the other collider.
 */
using UnityEngine;

namespace Melvezo
{
	/// <summary>Dispatches the trigger events of its collider, filtered by the object's name.</summary>
	public class TriggerListener : MonoBehaviour
	{
		public class Enter : MessageBase
		{
			public Collider Collider;
		}

		public class Stay : MessageBase
		{
			public Collider Collider;
		}

		public class Exit : MessageBase
		{
			public Collider Collider;
		}

		void OnTriggerEnter(Collider other) { GameSystem.Dispatch(new Enter { Collider = other }, name); }
		/// <summary>
		/// Unity calls this each physics step while the other collider stays inside.
		/// </summary>
		void OnTriggerStay(Collider other) { GameSystem.Dispatch(new Stay { Collider = other }, name); }
		void OnTriggerExit(Collider other) { GameSystem.Dispatch(new Exit { Collider = other }, name); }
	}
}

using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
	/// <summary>Each frame dispatches KeyDowned/KeyUpped, filtered by the KeyCode, for the registered keys.</summary>
	public class InputModule : Module
	{
		public class KeyDowned : MessageBase
		{
			public KeyCode Key;
		}

		public class KeyUpped : MessageBase
		{
			public KeyCode Key;
		}

		/// <summary>Asks for Screen.sleepTimeout; a handler returning true refuses it.</summary>
		public class RequestSetSleepTimeout : MessageBase
		{
			public int Timeout;
		}

		readonly List<KeyCode> keys = new List<KeyCode>();

		public void RegisterKey(KeyCode key)
		{
			if (!keys.Contains(key))
				keys.Add(key);
		}

		public override void Update()
		{
			foreach (var key in keys)
			{
				if (Input.GetKeyDown(key))
					Dispatch(new KeyDowned { Key = key }, key);
				if (Input.GetKeyUp(key))
					Dispatch(new KeyUpped { Key = key }, key);
			}
		}

		[Handler(HandlerPriority.Last)]
		void Handler_RequestSetSleepTimeout(RequestSetSleepTimeout msg)
		{
			Screen.sleepTimeout = msg.Timeout;
		}
	}
}

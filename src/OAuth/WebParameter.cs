/*
 * Holds one serializable name and value pair, where the name is set only by the constructor and
 * the value can be changed later.
 */
using UnityEngine;
using System;

namespace OAuth
{
	[Serializable]
	[System.Diagnostics.DebuggerDisplay("{Name}:{Value}")]
	public class WebParameter
	{
		public WebParameter(string name, string value)
		{
			this.Name = name;
			this.Value = value;
		}

		public string Value { get; set; }
		public string Name { get; private set; }
	}
}

using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
	/// <summary>A list of strings kept as an asset (NanaCostumeList).</summary>
	public class StringList : ScriptableObject
	{
		public List<string> Strings = new List<string>();
	}
}

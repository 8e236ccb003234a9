using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Melvezo
{
	/// <summary>A JSON file under Application.persistentDataPath, written and read by the subclass.</summary>
	public abstract class LocalJsonStorage
	{
		public abstract string SavePath { get; }

		public string FullPath { get { return Path.Combine(Application.persistentDataPath, SavePath); } }

		/// <summary>False when the file is missing or cannot be read.</summary>
		public virtual bool Load()
		{
			if (!File.Exists(FullPath))
				return false;
			try
			{
				using (var reader = new JsonTextReader(new StreamReader(FullPath)))
					Deserialize(reader);
				return true;
			}
			catch (Exception e)
			{
				Debug.LogWarning("LocalJsonStorage.Load(): " + FullPath + ": " + e.Message);
				return false;
			}
		}

		/// <summary>Writes the whole file; objects Serialize leaves open are closed.</summary>
		public virtual bool Save()
		{
			try
			{
				PathEx.AssureDirectory(FullPath);
				using (var writer = new JsonTextWriter(new StreamWriter(FullPath)))
					Serialize(writer);
				return true;
			}
			catch (Exception e)
			{
				Debug.LogWarning("LocalJsonStorage.Save(): " + FullPath + ": " + e.Message);
				return false;
			}
		}

		protected abstract void Serialize(JsonTextWriter w);
		protected abstract void Deserialize(JsonTextReader r);
	}
}

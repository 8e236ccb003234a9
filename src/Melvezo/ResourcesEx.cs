using System.IO;
using UnityEngine;

namespace Melvezo
{
	public static class ResourcesEx
	{
		/// <summary>The text of a TextAsset under Resources; null when missing.</summary>
		public static string LoadText(string name)
		{
			return LoadTextResource(name);
		}

		public static string LoadTextResource(string path)
		{
			var asset = Resources.Load<TextAsset>(path);
			return asset != null ? asset.text : null;
		}

		/// <summary>The text of a file on disk; null when missing.</summary>
		public static string LoadTextFromHDD(string path)
		{
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		public static TextReader TextReaderFromHDD(string path)
		{
			return new StreamReader(path);
		}
	}

	public static class PathEx
	{
		/// <summary>Creates the folder that will hold the file at filePath.</summary>
		public static void AssureDirectory(string filePath)
		{
			var dir = Path.GetDirectoryName(filePath);
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
		}
	}

	public static class DirectoryEx
	{
		/// <summary>Directory.Delete that does nothing when the folder is missing.</summary>
		public static void Delete(string path, bool recursive)
		{
			if (Directory.Exists(path))
				Directory.Delete(path, recursive);
		}
	}
}

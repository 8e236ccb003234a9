/*
 * Tracks one downloadable content package kept under the app's persistent data folder and mirrored
 * from a web folder with the same layout. A list file names the package files, one per line. Load
 * reads that list and counts the package as loaded only when each listed file exists locally. It
 * then takes the list file's write time as Date. Index-based helpers map a list entry to its local
 * and web paths, and Delete removes the local folder.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Melvezo.Legacy
{
	public class DLC
	{
		public const string LIST_FILE = "List.txt";

		public string Name { get; private set; }
		public System.DateTime Date { get; private set; }

		public string LocalBasePath { get; private set; }
		public string WebBasePath { get; private set; }

		public string LocalListFilePath { get; private set; }
		public string WebListFilePath { get; private set; }

		public bool Loaded;
		public bool UpToDate;

		public List<string> FileList = new List<string>();
		public int CurrentDownloadIndex;

		public DLC(string name, string webBasePath)
		{
			Name = name;
			Loaded = false;
			UpToDate = false;

			LocalBasePath = Path.Combine(Application.persistentDataPath, "DLC/" + Name);
			WebBasePath = Path.Combine(webBasePath, "DLC/" + Name);
			LocalListFilePath = Path.Combine(LocalBasePath, LIST_FILE);
			WebListFilePath = Path.Combine(WebBasePath, LIST_FILE);
		}

		public bool Load(bool reload = false)
		{
			if (reload)
			{
				Loaded = false;
			}

			if (Loaded)
			{
				return true;
			}

			if (ReadListFile() == false)
			{
				return false;
			}

			for (var i = 0; i < FileList.Count; i++)
			{
				if (File.Exists(GetFileLocalPath(i)) == false)
				{
					return false;
				}
			}

			Loaded = true;
			// Date comes from the local list file, so it changes only when a newer list file is
			// written over it.
			Date = System.IO.File.GetLastWriteTimeUtc(LocalListFilePath);
			return true;
		}

		public string GetFileLocalPath(string file)
		{
			return Path.Combine(LocalBasePath, file);
		}

		public string GetFileLocalPath(int index)
		{
			return Path.Combine(LocalBasePath, FileList[index]);
		}

		public string GetFileWebPath(int index)
		{
			return Path.Combine(WebBasePath, FileList[index]);
		}

		public void Delete()
		{
			DirectoryEx.Delete(LocalBasePath, true);
			Loaded = false;
		}

		private bool ReadListFile()
		{
			FileList.Clear();

			if (File.Exists(LocalListFilePath) == false)
			{
				return false;
			}

			using (var reader = ResourcesEx.TextReaderFromHDD(LocalListFilePath))
			{
				while (true)
				{
					var line = reader.ReadLine();
					// Reading stops at the first empty line or at end of file, so any entries
					// after a blank line are never added.
					if (line.IsNullOrEmpty())
					{
						break;
					}

					FileList.Add(line.Trim());
				}
			}
			return true;
		}
	}
}

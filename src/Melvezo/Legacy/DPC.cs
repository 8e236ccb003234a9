/*
 * Downloads DLC packages one at a time: first a package's list file, then every file it names, in
 * list order. DownloadTask fetches one file. With no local copy it sends a GET; otherwise it sends
 * a HEAD, compares the server's Last-Modified with the local write time, and downloads again only
 * when the server copy is newer. DLCModule keeps a queue of packages, and Update starts the head
 * of the queue. Each completed file's callback starts the next file, and FinishDownload removes
 * the head and dispatches DownloadCompleted, so the next package starts on a later Update.
 */
using BestHTTP;
using BestHTTP.Forms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Melvezo.Legacy
{
	public class DownloadTask
	{
		/// <summary>
		/// Tolerance in seconds when comparing write times, so a local copy stamped up to two
		/// seconds older than the server's is still treated as current.
		/// </summary>
		private const int MARGIN_SECOND = 2;
		private const float RETRY_DELAY = 1.0f;

		public string LocalPath;
		public Uri Uri;

		public bool LocalFileExist;
		public DateTime LocalTime;
		public DateTime WebTime;
		public bool LocalIsUpToDate;

		public bool Success;
		public int Size;

		public System.Action<DownloadTask, HTTPRequest, HTTPResponse> Callback;
		
		public int RetryCount = 3;
		public int CurrentRetryCount = 0;

		/// <summary>
		/// Private; callers go through Execute, which builds the task and sends its first request
		/// at once.
		/// </summary>
		DownloadTask(string localPath, string webPath, Action<DownloadTask, HTTPRequest, HTTPResponse> callback)
		{
			this.LocalPath = localPath.ToPlatformPath();
			Uri = new Uri(webPath.ToWebPath());

			Callback = callback;
		}

		public static DownloadTask Execute(string localPath, string webPath, Action<DownloadTask, HTTPRequest, HTTPResponse> callback)
		{
			var task = new DownloadTask(localPath, webPath, callback);
			task.Run();
			return task;
		}

		void Run()
		{
			if (File.Exists(LocalPath))
			{
				LocalFileExist = true;
				LocalTime = System.IO.File.GetLastWriteTimeUtc(LocalPath);
			}

			HTTPRequest request;

			if (LocalFileExist == false)
			{
				request = new HTTPRequest(Uri, HTTPMethods.Get, GetCallback);
			}
			else
			{
				request = new HTTPRequest(Uri, HTTPMethods.Head, HeadCallback);
			}
			request.DisableCache = true;
			request.Send();
		}

		void HeadCallback(HTTPRequest request, HTTPResponse response)
		{
			if (response == null || response.StatusCode != 200 || request.Exception != null)
			{
				Debug.Log("DownloadTask.HeadCallback(): " + (response == null ? 0 : response.StatusCode) + " / " + request.Exception + " / " + CurrentRetryCount);
                
                // The counter is checked before it is incremented. With RetryCount 3, the request
                // is resent at counts 0, 1, 2 and 3, four resends in all, before the failure
                // reaches Callback.
                if (CurrentRetryCount <= RetryCount)
                {
                    CurrentRetryCount++;
                    
                    // The resend waits RETRY_DELAY seconds through the module scheduler instead of
                    // going out immediately.
                    DPCModule.Reserve(RETRY_DELAY, () =>
                    {
                        request.Send();
                    });
                    
                    return;
                }

                Success = false;
				Callback(this, request, response);
				return;
			}

			WebTime = response.GetLastModified();
			Size = response.GetContentLength();
			// Example: if the local time is t and the server time is t+3 s, then t+2 s < t+3 s and
			// the file is fetched again. A server time of t+1 s keeps the local copy.
			if (LocalTime + TimeSpan.FromSeconds(MARGIN_SECOND) < WebTime)
			{
				// The follow-up GET belongs to this same task, so its retry counter carries over
				// from the HEAD attempts.
				var newRequest = new HTTPRequest(Uri, HTTPMethods.Get, GetCallback);
				newRequest.Send();
				return;
			}

			Success = true;
			LocalIsUpToDate = true;
			Callback(this, request, response);
		}

		void GetCallback(HTTPRequest request, HTTPResponse response)
		{
			if (response == null || response.StatusCode != 200 || request.Exception != null)
			{
				Debug.Log("DownloadTask.GetCallback(): " + (response == null ? 0 : response.StatusCode) + " / " + request.Exception + " / " + request.Uri.PathAndQuery + " / " + CurrentRetryCount);
                
                if (CurrentRetryCount <= RetryCount)
                {
                    CurrentRetryCount++;
                    
                    DPCModule.Reserve(RETRY_DELAY, () =>
                    {
                        request.Send();
                    });
                    
                    return;
                }
                
                Success = false;
				Callback(this, request, response);
				return;
			}

			WebTime = response.GetLastModified();
			Size = response.GetContentLength();
			PathEx.AssureDirectory(LocalPath);
			// The response body is written whole and replaces any existing file; the folder is
			// created just before.
			System.IO.File.WriteAllBytes(LocalPath, response.Data);
			Helper.SetNoBackupFlag(LocalPath);
			try
			{
				// Stamping the server's Last-Modified as the local write time is what lets a later
				// HEAD check see the file as current. A failure here is only logged, and the
				// download still counts as successful.
				System.IO.File.SetLastWriteTimeUtc(LocalPath, WebTime);
			}
			catch (Exception exception)
			{
				Debug.Log("LocalPath: " + LocalPath + " / Time: " + WebTime + " / Exist: " + File.Exists(LocalPath));
				Debug.Log("DownloadTask.GetCallback(): " + exception.Message);
			}

			Success = true;
			Callback(this, request, response);
		}
	}

	public class DLCModule : Module
	{
		public class DownloadCompleted : MessageBase
		{
			public bool Success;
			public DLC DLC;
		}

		public class Downloading : MessageBase
		{
			public DLC DLC;
			public int DownloadedCount;
			public int TotalCount;
		}

		public List<DLC> DLCs = new List<DLC>();
		public string WebBasePath { get; set; }

		class DLCDownloadTask
		{
			public DLC DLC;
			public bool Started;
		}

		/// <summary>
		/// Queue of pending packages. Every download callback works on dlcTasks[0], so only the
		/// head package is downloading at any moment.
		/// </summary>
		List<DLCDownloadTask> dlcTasks = new List<DLCDownloadTask>();

		public override void Update()
		{
			if (dlcTasks.Count == 0)
			{
				return;
			}

			var task = dlcTasks[0];
			if (task.Started == false)
			{
				// Started stops the head task from being restarted each frame while its requests
				// are in flight.
				StartTask(task);
			}
		}

		public override void OnRegistered()
		{
			HTTPManager.IsCachingDisabled = true;
		}

		[Handler]
		public void Handler_DownloadProgress(Downloading msg)
		{
		}

		[Handler]
		public void Handler_DownloadCompleted(DownloadCompleted msg)
		{
		}

		private void ListFileDownloaded(DownloadTask download, HTTPRequest request, HTTPResponse response)
		{
			var task = dlcTasks[0];

			if (download.Success == false)
			{
				FinishDownload(false);
				return;
			}

			// If the list file was already current and the package had loaded, no individual file
			// is checked and the package is reported as up to date.
			if (download.LocalIsUpToDate && task.DLC.Loaded)
			{
				FinishDownload(true);
				return;
			}

			// Reloading re-reads the fresh list file; Loaded may come out false here when files
			// are missing, which the per-file downloads below then fetch.
			task.DLC.Load(true);
			if (task.DLC.FileList.Count == 0)
			{
				Debug.LogError("DLCModule.ListFileDownloaded(): ListFile is Empty. Something Wrong");
				FinishDownload(true);
				return;
			}

			task.DLC.CurrentDownloadIndex = 0;

			var localPath = task.DLC.GetFileLocalPath(task.DLC.CurrentDownloadIndex);
			var webPath = task.DLC.GetFileWebPath(task.DLC.CurrentDownloadIndex);
			DownloadTask.Execute(localPath, webPath, FileDownloaded);
		}

		private void FileDownloaded(DownloadTask download, HTTPRequest request, HTTPResponse response)
		{
			var task = dlcTasks[0];

			if (download.Success == false)
			{
				FinishDownload(false);
				return;
			}

			// Example with 3 files: indexes 0 and 1 dispatch progress 1/3 and 2/3 and move on;
			// index 2 marks the package loaded and finishes it.
			if (task.DLC.CurrentDownloadIndex == task.DLC.FileList.Count - 1)
			{
				task.DLC.Loaded = true;
				FinishDownload(true);
				return;
			}

			var msg = new Downloading();
			msg.DLC = task.DLC;
			msg.DownloadedCount = task.DLC.CurrentDownloadIndex + 1;
			msg.TotalCount = task.DLC.FileList.Count;
			GameSystem.Dispatch(msg);

			task.DLC.CurrentDownloadIndex++;

			var localPath = task.DLC.GetFileLocalPath(task.DLC.CurrentDownloadIndex);
			var webPath = task.DLC.GetFileWebPath(task.DLC.CurrentDownloadIndex);
			DownloadTask.Execute(localPath, webPath, FileDownloaded);
		}

		public DLC FindDLC(string name)
		{
			for (var i = 0; i < DLCs.Count; i++)
			{
				if (DLCs[i].Name == name)
				{
					return DLCs[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the package at once when it is loaded and already marked up to date. Otherwise
		/// the package is queued only when download is true, and it is returned either way,
		/// possibly not yet loaded. Returns null while WebBasePath is unset.
		/// </summary>
		public DLC Load(string name, bool download = false)
		{
			if (WebBasePath.IsNullOrEmpty())
			{
				Debug.LogError("DLCModule.Load(): Invalid WebBasePath: " + WebBasePath);
				return null;
			}
			
			var dlc = FindDLC(name);
			if (dlc == null)
			{
				dlc = new DLC(name, WebBasePath);
				DLCs.Add(dlc);
			}
			
			dlc.Load();
			if (dlc.Loaded && dlc.UpToDate)
			{
				return dlc;
			}

			if (download)
			{
				var task = new DLCDownloadTask();
				task.DLC = dlc;
				dlcTasks.Add(task);
			}

			return dlc;
		}

		public void DeleteAllDLC()
		{
			for (var i = 0; i < DLCs.Count; i++)
			{
				DLCs[i].Delete();
			}
		}

		private void StartTask(DLCDownloadTask task)
		{
			if (task.Started)
			{
				return;
			}

			DownloadTask.Execute(
				task.DLC.LocalListFilePath, task.DLC.WebListFilePath,
				ListFileDownloaded);

			task.Started = true;
		}

		private void FinishDownload(bool success)
		{
			var task = dlcTasks[0];
			// A failed download clears UpToDate, so the next Load call with download set queues
			// the package again.
			task.DLC.UpToDate = success;
			dlcTasks.RemoveAt(0);
			var msg = new DownloadCompleted();
			msg.DLC = task.DLC;
			msg.Success = success;
			GameSystem.Dispatch(msg);
		}
	}
}

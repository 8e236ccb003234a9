/*
 * Queues web requests and downloads, each wrapped in a WWW object that is polled once per Update
 * until it completes or is cancelled. A download can be served from, and saved to, a file cache
 * whose path comes from the request or is built from the URL, and a cached file stays fresh for
 * CacheKeepingDay days. On completion the request's callback runs and a DownloadResponse is
 * dispatched, while cancelled tasks are disposed without either. Requests arrive through Request,
 * Download or a DownloadRequest message, and all pass through CreateTask.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Melvezo.Legacy
{
	public class WebModule : Module
	{
		private class Task
		{
			public WebRequest Request;
			public WWW WWW;
			public string CacheFullPath;
			public bool Cancelled;
		}

		public class WebRequest : MessageBase
		{
			public delegate void Callback(bool isSuccess, WWW www);

			public string Url;
			public byte[] PostData;
			public Dictionary<string, string> Headers;
			public Callback Finished;
		}

		public class DownloadRequest : WebRequest
		{
			public bool FromCache = true;
			public bool ToCache = true;
			public String CacheFileName;
			public string CacheFolderPath;
		}

		public class DownloadResponse : MessageBase
		{
			public bool Success;
			public WWW WWW;
			public string Url;
		}

		public class StopAllDownload : MessageBase
		{
		}

		/// <summary>
		/// Compared with whole days of file age, so at the default of 7 a file 7 days and 23 hours
		/// old is still valid.
		/// </summary>
		public int CacheKeepingDay = 7;
		public string CachePath = Path.Combine(Application.persistentDataPath, "Cache");

		List<Task> tasks = new List<Task>();

		public override void Update()
		{
			ProcessTasks();
		}

		public override void OnRegistered()
		{
		}

		public override void OnUnregistering()
		{
		}

		public void Request(string url,
							WebRequest.Callback finished = null,
							byte[] postData = null,
							Dictionary<string, string> headers = null)
		{
			var request = new WebRequest
						  {
							  Url = url,
							  Finished = finished,
							  PostData = postData,
							  Headers = headers
						  };

			CreateTask(request);
		}

		public void Download(string url,
							 WebRequest.Callback finished = null,
							 bool fromCache = true,
							 bool toCache = true,
							 string cacheFileName = null,
							 string cacheFolderPath = null)
		{
			var request = new DownloadRequest
						  {
							  Url = url,
							  Finished = finished,
							  FromCache = fromCache,
							  ToCache = toCache,
							  CacheFileName = cacheFileName,
							  CacheFolderPath = cacheFolderPath
						  };

			CreateTask(request);
		}

		/// <summary>
		/// Cancelled tasks are disposed on the next ProcessTasks pass without running their
		/// callback or dispatching a response.
		/// </summary>
		public void StopAll()
		{
			for (var i = 0; i < tasks.Count; i++)
			{
				var task = tasks[i];
				task.Cancelled = true; // 캔슬만 표시해주고 나중에 Cancelled가 설정된 녀석을 제거합니다.
			}
		}

		public string DefaultCachePath(string cacheFileName)
		{
			return Path.Combine(CachePath, cacheFileName);
		}

		public bool ValidateCache(string cachePath)
		{
			// Plain requests and downloads with both cache flags off leave CacheFullPath unset,
			// and this check makes them skip the cache.
			if (cachePath.IsNullOrEmpty())
			{
				return false;
			}

			if (File.Exists(cachePath))
			{
				var age = DateTime.Now.Subtract(File.GetLastWriteTime(cachePath));
				if (age.Days <= CacheKeepingDay)
				{
					return true;
				}
			}

			return false;
		}

		[Handler]
		public void Handler_DownloadRequest(DownloadRequest request)
		{
			CreateTask(request);
		}

		[Handler]
		public void Handler_StopAll(StopAllDownload msg)
		{
			StopAll();
		}

		void ProcessTasks()
		{
			// 다운로드가 끝난 애들 처리
			for (var i = 0; i < tasks.Count; ++i)
			{
				var task = tasks[i];
				if (task.Cancelled)
				{
					task.WWW.Dispose();
					// Decrementing i after RemoveAt keeps the loop from skipping the element that
					// shifts into slot i.
					tasks.RemoveAt(i--);
					continue;
				}

				if (task.WWW.isDone)
				{
					FinishDownload(task);

					// 태스크 제거
					task.WWW.Dispose();
					tasks.RemoveAt(i--);
				}
			}
		}

		void CreateTask(WebRequest request)
		{
			if (request.Url.IsNullOrEmpty())
			{
				Debug.LogError("WebModule.CreateDownloadTask(): Empty URL Request");
				return;
			}

			var task = new Task { Request = request };
			// Must run before MakeWWW, which reads CacheFullPath to decide whether to load from
			// the local file.
			MakeCachePath(task);
			MakeWWW(task);
			tasks.Add(task);
		}

		void MakeWWW(Task task)
		{
			var url = task.Request.Url;

			if (task.Request is DownloadRequest)
			{
				var request = task.Request as DownloadRequest;
				if (request.FromCache && ValidateCache(task.CacheFullPath))
				{
					url = "file:///" + task.CacheFullPath;
				}

				task.WWW = new WWW(url);
				return;
			}

			task.WWW = new WWW(url, task.Request.PostData, task.Request.Headers);
		}

		void FinishDownload(Task task)
		{
			var success = task.WWW.error == null;

			if (task.Request is DownloadRequest)
			{
				var request = task.Request as DownloadRequest;
				if (success && request.ToCache)
				{
					// Bytes are written only when they did not come from a still-valid cache file,
					// so a cache hit is not rewritten.
					if (!request.FromCache || !ValidateCache(task.CacheFullPath))
					{
						SaveDownloadedBytes(task.CacheFullPath, task.WWW.bytes);
					}
				}
			}

			// An exception thrown by the callback is logged and also skips dispatching the
			// response.
			try
			{
				// A delegate bound to a static method has a null Target and is skipped here.
				if (task.Request.Finished != null && task.Request.Finished.Target != null)
				{
					task.Request.Finished(success, task.WWW);
				}

				var response = new DownloadResponse
							   {
								   WWW = task.WWW,
								   Success = success,
								   Url = task.Request.Url,
							   };

				GameSystem.Dispatch(response, task.Request.Filter);
			}
			catch (Exception e)
			{
				Debug.LogError("WebModule.FinishDownload(): " + e);
			}
		}

		void MakeCachePath(Task task)
		{
			if (!(task.Request is DownloadRequest))
			{
				return;
			}

			var request = task.Request as DownloadRequest;
			if (!request.FromCache && !request.ToCache)
			{
				return;
			}

			var fileName = request.CacheFileName;
			if (fileName.IsNullOrEmpty())
			{
				fileName = UrlToCacheFileName(task.Request.Url);
			}

			var cacheFolderPath = request.CacheFolderPath;

			task.CacheFullPath = Path.Combine(cacheFolderPath.IsNullOrEmpty() ? CachePath : cacheFolderPath,
											  fileName);
		}

		void SaveDownloadedBytes(string cachePath, byte[] downloadBytes)
		{
			try
			{
				// Any failure writing the file is logged as a warning and not rethrown, so the
				// callback and response still follow.
				PathEx.AssureDirectory(cachePath);
				File.WriteAllBytes(cachePath, downloadBytes);
				Helper.SetNoBackupFlag(cachePath);
			}
			catch
			{
				Debug.LogWarning("WebModule - 다운로드된 데이터를 파일로 만드는 데 실패하였습니다. -> " + cachePath);
			}
		}

		private string UrlToCacheFileName(string url)
		{
			var Url = url;
			Url = Url.Replace("http://", string.Empty);
			Url = Url.Replace("https://", string.Empty);
			Url = Url.Replace('/', '_');
			Url = Url.Replace('?', '_');
			return Url;
		}
	}
}

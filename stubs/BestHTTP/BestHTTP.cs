// Stand-in for Best HTTP (BestHTTP, BestHTTP.Forms): requests sent for real through System.Net.Http on a worker; the
// callback runs on the main thread, from the Update of a hidden frame-hook object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using UnityEngine;

namespace BestHTTP
{
	public enum HTTPMethods { Get, Head, Post, Put, Delete, Patch }

	public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);

	public static class HTTPManager
	{
		public static bool IsCachingDisabled;
	}

	public class HTTPResponse
	{
		public int StatusCode;
		public byte[] Data;
		public Dictionary<string, List<string>> Headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

		public string GetFirstHeaderValue(string name)
		{
			List<string> values;
			return Headers.TryGetValue(name, out values) && values.Count > 0 ? values[0] : null;
		}
	}

	public class HTTPRequest
	{
		static readonly HttpClient client = new HttpClient();

		public Uri Uri;
		public HTTPMethods MethodType;
		public OnRequestFinishedDelegate Callback;
		public bool DisableCache;
		public Exception Exception;

		public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
		{
			Uri = uri;
			MethodType = methodType;
			Callback = callback;
		}

		public HTTPRequest Send()
		{
			Exception = null;
			var hook = FrameHook.Current;
			System.Threading.Tasks.Task.Run(async () =>
			{
				HTTPResponse response = null;
				try
				{
					// The message never carries a body, whatever the method; real Best HTTP
					// requests can also send RawData or form fields.
					var msg = new HttpRequestMessage(new HttpMethod(MethodType.ToString().ToUpperInvariant()), Uri);
					// Both flags only add a no-cache request header here; in Best HTTP they make
					// the request bypass its own local response cache.
					if (DisableCache || HTTPManager.IsCachingDisabled) msg.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
					using (var res = await client.SendAsync(msg))
					{
						var r = new HTTPResponse { StatusCode = (int)res.StatusCode };
						foreach (var h in res.Headers.Concat(res.Content.Headers))
							r.Headers[h.Key] = h.Value.ToList();
						r.Data = await res.Content.ReadAsByteArrayAsync();
						response = r;
					}
				}
				catch (Exception e)
				{
					Exception = e;
				}
				hook.Later(() => Callback?.Invoke(this, response));
			});
			return this;
		}
	}
}

namespace BestHTTP.Forms
{
	public enum HTTPFormUsage { Automatic, UrlEncoded, Multipart }
}

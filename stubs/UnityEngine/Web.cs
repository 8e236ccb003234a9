// Stand-in for Unity (UnityEngine): WWW — real file:// and HTTP reads through System.Net.Http; yieldable until done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
	public sealed class WWW : CustomYieldInstruction, IDisposable
	{
		static readonly HttpClient client = new HttpClient();
		readonly Task<byte[]> task;
		long total, received;

		public WWW(string url) : this(url, null, null) { }
		public WWW(string url, byte[] postData) : this(url, postData, null) { }
		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			this.url = url;
			task = Task.Run(() => Fetch(url, postData, headers));
		}

		async Task<byte[]> Fetch(string url, byte[] postData, Dictionary<string, string> headers)
		{
			var uri = new Uri(url);
			if (uri.IsFile) return File.ReadAllBytes(uri.LocalPath);
			var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, uri);
			if (postData != null) request.Content = new ByteArrayContent(postData);
			if (headers != null)
				foreach (var h in headers)
					if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null) request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
			using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
			{
				total = response.Content.Headers.ContentLength ?? 0;
				var stream = await response.Content.ReadAsStreamAsync();
				var buffer = new MemoryStream();
				var chunk = new byte[16384];
				int n;
				while ((n = await stream.ReadAsync(chunk, 0, chunk.Length)) > 0) { buffer.Write(chunk, 0, n); received += n; }
				if (!response.IsSuccessStatusCode) throw new HttpRequestException((int)response.StatusCode + " " + response.ReasonPhrase);
				return buffer.ToArray();
			}
		}

		public string url { get; }
		public bool isDone { get { return task.IsCompleted; } }
		public override bool keepWaiting { get { return !isDone; } }
		public float progress { get { return isDone ? 1f : total > 0 ? (float)received / total : 0f; } }
		public string error
		{
			get
			{
				if (!isDone || !task.IsFaulted) return null;
				var e = task.Exception.GetBaseException();
				return e.Message;
			}
		}
		public byte[] bytes { get { return isDone && !task.IsFaulted ? task.Result : new byte[0]; } }
		public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }
		public Texture2D texture
		{
			get
			{
				var tex = new Texture2D(2, 2);
				tex.LoadImage(bytes);
				return tex;
			}
		}
		/// <summary>
		/// Nothing is aborted or freed here, unlike Unity, where Dispose stops a download that is
		/// still running.
		/// </summary>
		public void Dispose() { }
	}
}

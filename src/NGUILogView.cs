/*
 * Shows log output in an NGUI text list on the same object. Awake first replays the messages kept
 * by the storage log output and sizes the list history to that output's capacity. It then
 * registers a listener that adds each new message or exception text to the list.
 */
using Melvezo;
using System;
using UnityEngine;

[AddComponentMenu("Melvezo/View/NGUILogView")]
public class NGUILogView : MonoBehaviour
{
	private UITextList textList;
	private UILabel textLabel;
	private OutputListener listener;

	private class OutputListener : Melvezo.Logger.IOutput
	{
		private NGUILogView view;

		public OutputListener(NGUILogView view_)
		{
			view = view_;
		}

		public void Log(LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace)
		{
			if (view != null)
			{
				view.textList.Add(message);
			}
		}

		public void LogException(LogSource source, DateTime ts, object channel, Exception e)
		{
			if (view != null)
			{
				view.textList.Add(e.ToString());
			}
		}

		public void Cleanup()
		{
			// OnDestroy only detaches the view from the listener; the listener is not removed from
			// the logger, so later calls reach Log and are dropped.
			view = null;
		}
	}

	void Awake()
	{
		textList = GetComponent<UITextList>();
		if (textList == null)
		{
			return;
		}
		textLabel = textList.textLabel;
		if (textLabel == null)
		{
			return;
		}

		var storage = GameSystem.Logger.FindOutput<StorageLogOutput>();
		if (storage != null)
		{
			textList.paragraphHistory = storage.Capacity;
			for (var i = 0; i < storage.Logs.Count; i++)
			{
				textList.Add(storage.Logs[i]);
			}
		}

		listener = new OutputListener(this);
		GameSystem.Logger.AddOutput(listener);
	}

	void OnDestroy()
	{
		if (listener != null)
		{
			listener.Cleanup();
			listener = null;
		}
	}
}

// Stand-in for NGUI: EventDelegate (callback lists as used by tweens and widgets) and NGUITools/NGUIMath helpers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EventDelegate
{
	public delegate void Callback();

	public Callback callback;
	public bool oneShot;

	public EventDelegate(Callback call) { callback = call; }

	public void Execute() { callback?.Invoke(); }

	public static EventDelegate Add(List<EventDelegate> list, Callback callback) { return Add(list, callback, false); }

	// A callback already in the list is not added twice.
	public static EventDelegate Add(List<EventDelegate> list, Callback callback, bool oneShot)
	{
		if (list == null) return null;
		foreach (var d in list)
			if (d != null && d.callback != null && d.callback.Equals(callback)) return d;
		var del = new EventDelegate(callback) { oneShot = oneShot };
		list.Add(del);
		return del;
	}

	public static bool Remove(List<EventDelegate> list, Callback callback)
	{
		if (list == null) return false;
		return list.RemoveAll(d => d != null && d.callback != null && d.callback.Equals(callback)) > 0;
	}

	// Runs each delegate once; one-shot delegates are removed before they run.
	public static void Execute(List<EventDelegate> list)
	{
		if (list == null) return;
		foreach (var d in list.ToArray())
		{
			if (d == null) continue;
			if (d.oneShot) list.Remove(d);
			d.Execute();
		}
	}
}

public static class NGUITools
{
	public static bool GetActive(GameObject go) { return go != null && go.activeInHierarchy; }
	public static bool GetActive(Behaviour mb) { return mb != null && mb.enabled && mb.gameObject.activeInHierarchy; }

	// The component already on go, if any (GetComponent would add one to a blank placeholder).
	internal static T Existing<T>(GameObject go) where T : Component
	{
		var all = go.GetComponents<T>();
		return all.Length > 0 ? all[0] : null;
	}
}

public static class NGUIMath
{
	// Pixel rectangle → 0..1 texture coordinates.
	public static Rect ConvertToTexCoords(Rect rect, int width, int height)
	{
		Rect final = rect;
		if (width != 0f && height != 0f)
		{
			final.xMin = rect.xMin / width;
			final.xMax = rect.xMax / width;
			final.yMin = 1f - rect.yMax / height;
			final.yMax = 1f - rect.yMin / height;
		}
		return final;
	}
}

// Stand-in for the app store (real-money purchases): a purchase answers "not paid" on the next frame. Only a test's own
// call to PayNextPurchase makes the next purchase answer "paid".
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Store
{
	static bool payNext;

	public static void PayNextPurchase() { payNext = true; }

	public static void Purchase(string storeId, Action<bool> done)
	{
		bool paid = payNext;
		payNext = false;
		StoreFrameHook.Later(() => done?.Invoke(paid));
	}
}

// The hidden frame hook that answers purchases on a later frame, as the store does.
public class StoreFrameHook : MonoBehaviour
{
	static StoreFrameHook instance;
	readonly List<Action> pending = new List<Action>();

	internal static void Later(Action answer)
	{
		if (instance == null)
		{
			var go = new GameObject("Store Frame Hook");
			DontDestroyOnLoad(go);
			instance = go.AddComponent<StoreFrameHook>();
		}
		instance.pending.Add(answer);
	}

	void Update()
	{
		var due = pending.ToArray();
		pending.Clear();
		foreach (var answer in due) answer();
	}
}

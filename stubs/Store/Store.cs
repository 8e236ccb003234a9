// Stand-in for the app store (real-money purchases): a purchase answers "not paid" on the next frame. Only a test's own
// call to PayNextPurchase makes the next purchase answer "paid".
using System;
using UnityEngine;

public static class Store
{
	static bool payNext;

	public static void PayNextPurchase() { payNext = true; }

	public static void Purchase(string storeId, Action<bool> done)
	{
		bool paid = payNext;
		payNext = false;
		FrameHook.Current.Later(() => done?.Invoke(paid));
	}
}

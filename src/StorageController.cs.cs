/*
 * Delays save requests: a normal request marks the time, and Update writes the storage once a
 * second has passed, while an immediate request saves at once. While locked, any save is dropped
 * instead of written.
 */
using UnityEngine;
using Melvezo;
using WaterToss;

public class StorageController : Module
{
	public class RequestSave : MessageBase
	{
		public bool Immediate = false;
	}

	public class RequestLock : MessageBase
	{
		public bool Lock;
	}

	public class RequestLanguageSave : MessageBase
	{
	}

	public const float SAVE_DELAY = 1;

	private bool saveRequested = false;
	private float requestedTime = 0;
	private bool locked = false;

	public override void Update()
	{
		base.Update();

		// Later requests do not push the deadline back, so the save happens a second after the
		// first pending request.
		if(saveRequested && (requestedTime + SAVE_DELAY < Time.time))
		{
			Save();
		}
	}

	[Handler]
	void Handler_StorageController(RequestSave msg)
	{
		if(msg.Immediate)
		{
			Save();
		}
		else if(!saveRequested)
		{
			saveRequested = true;
			requestedTime = Time.time;
		}
	}

	[Handler]
	void Handler_RequestIAPSave(RequestLanguageSave msg)
	{
		Model.LanguageStorage.Save();
	}

	[Handler]
	void Handler_Lock(RequestLock message)
	{
		locked = message.Lock;
		if(!message.Lock)
		{
			// Unlocking also discards any request made while locked.
			saveRequested = false;
		}
	}

	void Save()
	{
		if(locked)
		{
			saveRequested = false;
			return;
		}

		Model.Storage.Save();
		saveRequested = false;
	}
}

// Stand-in for the NPA account SDK (sign-in, push, platform achievements, banner): every request answers its listener
// with success on a later frame (from a hidden frame hook, as the SDK answers asynchronously); the user is a local user
// made on this machine; push notifications and achievements are only recorded; nothing leaves the machine. Each
// request is logged as it comes ("NPA: ...").
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NPA
{
	public enum NPErrorCode
	{
		Success = 0,
		CODE_ALREADY_LOGIN = -2,
		CODE_INVALID_NETWORK = -100,
		CODE_NETWORK_CANCELED = -101,
		CODE_NETWORK_CONNECTION_LOST = -102,
		CODE_NETWORK_TIMEOUT = -103,
		CODE_NETWORK_UNAVAILABLE = -104,
	}

	public enum NPLoginType { NPLoginTypeNotLogined, NPLoginTypeGuest, NPLOginTypeGameCenter }

	public enum NPLocale { KO_KR, EN_US, ZH_TW, TH_TH, VI_VN, MS_MY, JA_JP }

	public enum NPCountry { KR, US, TW, TH, VN, MY, JP }

	public enum NPRequestTypeTag
	{
		NPRequestTypeEnterToy, NPRequestTypeLogin, NPRequestTypeLoginWithGameCenter, NPRequestTypeLoginWithGuest,
		NPRequestTypeShowAccountMenu, NPRequestTypeLogout, NPRequestTypeGameServiceScreen, NPRequestTypeGetUserInfo,
		NPRequestTypeUnlockAchievement, NPRequestTypeSubmitScore,
	}

	public interface INPListenerType { }
	public interface INPListener : INPListenerType { void OnResult(NPResult result); }
	public interface INPRecvNotificationListener : INPListenerType { void OnRecvNotification(SimpleJSON.JSONNode recvNotification); }
	public interface INPBannerListener : INPListenerType { void OnBannerClick(string landInfo); void OnBannerFailed(NPResult result); void OnBannerDismiss(); }

	public class NPResult
	{
		public int errorCode;
		public NPRequestTypeTag requestTag;
		public SimpleJSON.JSONNode resultJson;
	}

	public class NPCSInfo
	{
		public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
		public void AddOrUpdate(string key, string value) { Values[key] = value; }
	}

	public class NPNotificationTime
	{
		public int year, month, day, hour, minute, second;
		public NPNotificationTime(int year, int month, int day, int hour, int minute, int second)
		{
			this.year = year; this.month = month; this.day = day; this.hour = hour; this.minute = minute; this.second = second;
		}
	}

	public class NPNotificationData
	{
		public int notificationID;
		public string message, meta;
		public NPNotificationTime time;
		public int type;
		public NPNotificationData(int notificationID, string message, string meta, NPNotificationTime time, int type)
		{
			this.notificationID = notificationID; this.message = message; this.meta = meta; this.time = time; this.type = type;
		}
	}

	public class NPAccount
	{
		public const int LOCAL_PUSH_TYPE_NOW = 0;
		public const int LOCAL_PUSH_TYPE_AFTER = 1;
		public const int LOCAL_PUSH_TYPE_ON = 2;

		public static readonly NPAccount Instance = new NPAccount();

		NPLoginType loginType = NPLoginType.NPLoginTypeNotLogined;
		NPLocale locale = NPLocale.KO_KR;
		// What the SDK was asked to keep on this machine: reserved local pushes and unlocked achievements.
		public readonly List<NPNotificationData> LocalPushes = new List<NPNotificationData>();
		public readonly List<string> UnlockedAchievements = new List<string>();

		public NPLoginType GetLoginType() { return loginType; }
		public bool IsEnableGamePlatform() { return false; }
		public bool isAuthCrashError(int errorCode) { return false; }
		public NPLocale getLocale() { return locale; }
		public void setLocale(NPLocale npLocale) { locale = npLocale; }
		public NPCountry getCountry() { return (NPCountry)(int)locale; }

		public void EnterToy(INPListener listener) { Login(NPLoginType.NPLoginTypeGuest, NPRequestTypeTag.NPRequestTypeEnterToy, listener); }
		public void Login(INPListener listener) { Login(NPLoginType.NPLoginTypeGuest, NPRequestTypeTag.NPRequestTypeLogin, listener); }
		public void Login(NPLoginType type, INPListener listener)
		{
			Login(type, type == NPLoginType.NPLOginTypeGameCenter ? NPRequestTypeTag.NPRequestTypeLoginWithGameCenter : NPRequestTypeTag.NPRequestTypeLoginWithGuest, listener);
		}

		void Login(NPLoginType type, NPRequestTypeTag tag, INPListener listener)
		{
			Answer(listener, tag, apply: () => loginType = type);
		}

		public void Logout(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeLogout, apply: () => loginType = NPLoginType.NPLoginTypeNotLogined); }
		public void ShowAccountMenu(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeShowAccountMenu); }
		public void showAchievement(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeGameServiceScreen); }
		public void showAllLeaderBoard(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeGameServiceScreen); }

		public void unlockAchievementImmediate(string achievementId, INPListener listener)
		{
			if (!UnlockedAchievements.Contains(achievementId)) UnlockedAchievements.Add(achievementId);
			Answer(listener, NPRequestTypeTag.NPRequestTypeUnlockAchievement, achievementId);
		}

		public void submitScoreImmediate(string leaderBoardId, long score, INPListener listener)
		{
			Answer(listener, NPRequestTypeTag.NPRequestTypeSubmitScore, leaderBoardId + " " + score);
		}

		// The local user: a fixed number from this machine and account name, the account name, a token per call.
		public void GetUserInfo(INPListener listener)
		{
			string user = Environment.UserName;
			uint hash = 2166136261;
			foreach (char c in Environment.MachineName + "/" + user) hash = (hash ^ c) * 16777619;
			var json = Newtonsoft.Json.JsonConvert.SerializeObject(new { result = new { npsn = hash.ToString(), npToken = Guid.NewGuid().ToString("N"), npsnUserInfo = new { name = user } } });
			Answer(listener, NPRequestTypeTag.NPRequestTypeGetUserInfo, json: SimpleJSON.JSONNode.Parse(json));
		}

		// No plate (customer-service page) or banner is shown on this machine.
		public void ShowPlate(int platform, NPCSInfo csInfo) { Debug.Log("NPA: plate " + platform); }
		public readonly List<string> ShownBanners = new List<string>();
		public void ShowBanner(string groupCode, INPBannerListener listener) { Debug.Log("NPA: banner group " + groupCode); ShownBanners.Add(groupCode); }

		public void pushInit(INPRecvNotificationListener listener, string senderId) { }
		public void dispatchLocalPush(NPNotificationData data)
		{
			var t = data.time;
			string when = data.type == LOCAL_PUSH_TYPE_NOW ? "now" : string.Format(data.type == LOCAL_PUSH_TYPE_AFTER ? "after {2}d {3:00}:{4:00}:{5:00}" : "on {0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", t.year, t.month, t.day, t.hour, t.minute, t.second);
			Debug.Log("NPA: local push " + data.notificationID + " reserved " + when + ": " + data.message);
			LocalPushes.RemoveAll(p => p.notificationID == data.notificationID);
			LocalPushes.Add(data);
		}
		public void cancelLocalPush(int notificationID) { Debug.Log("NPA: local push " + notificationID + " cancelled"); LocalPushes.RemoveAll(p => p.notificationID == notificationID); }
		public void cancelAllLocalPush() { Debug.Log("NPA: all local pushes cancelled"); LocalPushes.Clear(); }

		void Answer(INPListener listener, NPRequestTypeTag tag, string detail = null, SimpleJSON.JSONNode json = null, Action apply = null)
		{
			Debug.Log("NPA: " + tag + (detail != null ? " " + detail : ""));
			var result = new NPResult { errorCode = (int)NPErrorCode.Success, requestTag = tag, resultJson = json ?? SimpleJSON.JSONNode.Parse("{}") };
			FrameHook.Current.Later(() =>
			{
				apply?.Invoke();
				listener?.OnResult(result);
			});
		}
	}
}

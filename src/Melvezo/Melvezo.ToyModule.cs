/*
 * Wraps the NPA account singleton as a Module. It drives login, account linking, logout, social
 * screens, local push and banners, and turns the NPA listener callbacks into dispatched message
 * objects. OnRegistered must run first, since it fetches NPAccount.Instance, which the other calls
 * use. Login starts a chain tracked by authStep: EnterToy, then on an auth-crash error a login
 * with LoginType, then a guest login if allowed. A successful step ends in GetUserInfo, which sets
 * logined and the user fields. OnResult routes each result by its request tag.
 */
using UnityEngine;
using System;

namespace Melvezo {
public class ToyModule : Module, NPA.INPListener, NPA.INPRecvNotificationListener, NPA.INPBannerListener, NPA.INPListenerType
{
	/// <summary>
	/// Compared with both the cast NPErrorCode and the raw integer errorCode.
	/// </summary>
	public const int MAINTENANCE_ERROR_CODE = -9;
	
	private NPA.NPAccount npa;
	private NPA.NPCSInfo csInfo = new NPA.NPCSInfo();
	private AuthStep authStep = AuthStep.None;
	private bool logined = false;
	private bool isConnectAccount = false;
	private bool isToyEntered = false;
	/// <summary>
	/// Set only in LoginFailed, from the raw result code. A successful login leaves it unchanged.
	/// </summary>
	public bool IsMaintenance { get; protected set; }

	public bool IsLogined
	{
		// Needs both the local flag and a logged-in SDK state. For Game Center it also needs the
		// game platform enabled, so this can turn false without Logout being called.
		get {
			if (!logined) {
				return false;
			}

			if (CurrentLoginType == NPA.NPLoginType.NPLoginTypeNotLogined) {
				return false;
			}

			if (CurrentLoginType == NPA.NPLoginType.NPLOginTypeGameCenter) {
				return npa.IsEnableGamePlatform();
			}

			return true;
		}
	}

	public bool IsGuest { get { return logined && CurrentLoginType == NPA.NPLoginType.NPLoginTypeGuest; } }
	public NPA.NPLoginType CurrentLoginType { get { return npa.GetLoginType(); } }
	public AuthStep CurrentAuthStep { get { return authStep; } }
	
	public string Npsn { get; protected set; }
	public string NpToken { get; protected set; }
	public string NpUserName { get; protected set; }

	public NPA.NPCountry Country { get { return npa.getCountry(); } }
	public NPA.NPLocale Locale { get { return npa.getLocale(); } }
	
	/// <summary>
	/// These settings are read at call time: AllowPushService and SenderId in OnRegistered and
	/// after login, and LoginType and AllowGuest during the auth chain. Set them before registering
	/// or logging in.
	/// </summary>
	public string SenderId { get; set; }
	public NPA.NPLoginType LoginType { get; set; }
	public bool AllowGuest { get; set; }
	public bool AllowPushService { get; set; }

	/// <summary>
	/// Marks which request of the login chain is pending. Login starts a chain only while this is
	/// None.
	/// </summary>
	public enum AuthStep
	{
		None = 0,

		EnterToy,
		Login,
		Guest,
	}

	/// <summary>
	/// ErrorCode is Result.errorCode cast to the enum, and the bool given to DispatchResult carries
	/// success.
	/// </summary>
	public class ToyResultMessageBase : SuccessMessageBase
	{
		public NPA.NPErrorCode ErrorCode;
		public NPA.NPResult Result;
	}

	public class LoginFinished : ToyResultMessageBase
	{
		/// <summary>
		/// The step that produced the result: EnterToy, Login or Guest.
		/// </summary>
		public AuthStep Step;
	}

	public class LogoutFinished : ToyResultMessageBase
	{
	}

	public class ConnectAccountFinished : ToyResultMessageBase
	{
	}

	public class GameServiceClosed : ToyResultMessageBase
	{
	}

	public class UnknownResultReceived : ToyResultMessageBase
	{
	}

	public class NotificationReceived : MessageBase
	{
		public SimpleJSON.JSONNode ReceiveNotification;
	}

	public class BannerClicked : MessageBase
	{
		public string LandInfo;
	}

	public class BannerFailed : MessageBase
	{
		public NPA.NPResult Result;
	}

	public class BannerDismissed : MessageBase
	{
	}

	#region override
	public override void OnRegistered()
	{
		npa = NPA.NPAccount.Instance;

		if (AllowPushService) {
			npa.pushInit((NPA.INPRecvNotificationListener)this, SenderId);
		}
	}

	public override void OnUnregistering()
	{
		npa = null;
	}
	
	#endregion

	#region auth
	/// <summary>
	/// Returns false and starts nothing when already logged in (unless force is set) or while
	/// another step is pending. Once EnterToy has succeeded in this session and guests are allowed,
	/// it calls the SDK's default Login and skips EnterToy. True means a request was sent, not that
	/// login succeeded.
	/// </summary>
	public bool Login(bool force = false)
	{
        if (IsLogined && !force)
        {
			return false;
		}

		if (authStep != AuthStep.None)
		{
            return false;
		}

		if (isToyEntered && AllowGuest) {
			authStep = AuthStep.Login;
			npa.Login((NPA.INPListener)this);
			return true;
		}

		authStep = AuthStep.EnterToy;
		npa.EnterToy(this);

		return true;
	}

	/// <summary>
	/// Works only for a logged-in guest, and only one request at a time. isConnectAccount stays set
	/// until OnConnectAccount clears it, and while it is set, login-tag results go there instead of
	/// OnLogin.
	/// </summary>
	public bool ShowAccountMenu() {
		if (isConnectAccount) {
			return false;
		}

		if (!logined || CurrentLoginType != NPA.NPLoginType.NPLoginTypeGuest) {
            return false;
		}

		isConnectAccount = true;
		npa.ShowAccountMenu(this);
		return true;
	}

	public void Logout()
	{
		// The local flag is cleared before the request, so IsLogined is false at once whatever the
		// result. authStep and the Npsn fields are left unchanged.
		logined = false;
		npa.Logout(this);
	}

	#endregion

	#region social

	public void ShowAchievement()
	{
		npa.showAchievement(this);
	}

	public void ShowLeaderBoard()
	{
		npa.showAllLeaderBoard(this);
	}

	public void ShowPlate()
	{
		// The platform code is 0 on Android and 1 elsewhere. csInfo carries the entries added
		// through AddCsInfo, including npsn after login.
		int iPlatform;
		if (Application.platform == RuntimePlatform.Android)
		{
			iPlatform = 0;
		}
		else
		{
			iPlatform = 1;
		}

		npa.ShowPlate(iPlatform, csInfo);
	}

	public void SetLocale(NPA.NPLocale npLocale)
	{
		npa.setLocale(npLocale);
	}

	public void UnlockAchievement(string achievementId)
	{
		npa.unlockAchievementImmediate(achievementId, this);
	}

	public void SubmitLeaderBoardScore(string leaderBoardId, long score)
	{
		npa.submitScoreImmediate(leaderBoardId, score, this);
	}

	#endregion

	#region helper
	public bool IsMaintenanceError(NPA.NPErrorCode errorCode)
	{
		return errorCode == (NPA.NPErrorCode)MAINTENANCE_ERROR_CODE;
	}

	public bool IsNetworkError(NPA.NPErrorCode errorCode)
	{
		return errorCode == NPA.NPErrorCode.CODE_INVALID_NETWORK
			|| errorCode == NPA.NPErrorCode.CODE_NETWORK_CANCELED
			|| errorCode == NPA.NPErrorCode.CODE_NETWORK_CONNECTION_LOST
			|| errorCode == NPA.NPErrorCode.CODE_NETWORK_TIMEOUT
			|| errorCode == NPA.NPErrorCode.CODE_NETWORK_UNAVAILABLE;
	}

	public void ShowBanner(int groupCode)
	{
		// The group code is passed as its decimal string, for example 12 becomes "12".
		npa.ShowBanner(groupCode.ToString(), this);
	}

	public void AddCsInfo(string key, string value)
	{
		csInfo.AddOrUpdate(key, value);
	}
	#endregion

	#region push
	public void ReserveLocalPush(NPA.NPNotificationData notiData)
	{
		npa.dispatchLocalPush(notiData);
	}

	/// <summary>
	/// Null or empty messages are ignored. Null meta becomes an empty string. All time fields are
	/// zero and paired with LOCAL_PUSH_TYPE_NOW.
	/// </summary>
	public void ReserveLocalPush(int notificationID, string message, string meta = null)
	{
		if (message.IsNullOrEmpty()) return;

		var notificationTime = new NPA.NPNotificationTime(0, 0, 0, 0, 0, 0);
		var notiData = new NPA.NPNotificationData(notificationID, message, meta ?? string.Empty, notificationTime, NPA.NPAccount.LOCAL_PUSH_TYPE_NOW);
		ReserveLocalPush(notiData);
	}

	/// <summary>
	/// Only Days, Hours, Minutes and Seconds of the span are passed, with zero year and month. A
	/// span of 1 day and 2.5 hours gives (0, 0, 1, 2, 30, 0), and milliseconds are dropped.
	/// </summary>
	public void ReserveLocalPush(int notificationID, string message, TimeSpan span, string meta = null)
	{
		if (message.IsNullOrEmpty()) return;

		var notificationTime = new NPA.NPNotificationTime(0, 0, span.Days, span.Hours, span.Minutes, span.Seconds);
		var notiData = new NPA.NPNotificationData(notificationID, message, meta ?? string.Empty, notificationTime, NPA.NPAccount.LOCAL_PUSH_TYPE_AFTER);
		ReserveLocalPush(notiData);
	}

	/// <summary>
	/// The DateTime's calendar fields are passed as they are; no time-zone conversion is done here.
	/// </summary>
	public void ReserveLocalPush(int notificationID, string message, DateTime date, string meta = null)
	{
		if (message.IsNullOrEmpty()) return;

		var notificationTime = new NPA.NPNotificationTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
		var notiData = new NPA.NPNotificationData(notificationID, message, meta ?? string.Empty, notificationTime, NPA.NPAccount.LOCAL_PUSH_TYPE_ON);
		ReserveLocalPush(notiData);
	}

	public void CancelLocalPush(int id)
	{
		npa.cancelLocalPush(id);
	}

	public void CancelAllLocalPush()
	{
		npa.cancelAllLocalPush();
	}
	#endregion

	/// <summary>
	/// Reports the step that failed and then resets authStep to None before dispatching, so a
	/// handler can call Login again right away.
	/// </summary>
	private void LoginFailed(NPA.NPResult npResult, NPA.NPErrorCode errCode)
	{
		IsMaintenance = npResult.errorCode == MAINTENANCE_ERROR_CODE;

		var finished = new LoginFinished() {
			ErrorCode = errCode,
			Result = npResult,
			Step = authStep,
		};
		
		authStep = AuthStep.None;
		finished.DispatchResult(false);
	}

	#region callback
	public void OnResult(NPA.NPResult npResult)
	{
		var npErrorCode = (NPA.NPErrorCode)npResult.errorCode;
		
		// While an account link is pending, login-tag results are treated as the link's result
		// rather than as a login.
		switch (npResult.requestTag) {
			case NPA.NPRequestTypeTag.NPRequestTypeEnterToy:
				OnEnterToy(npResult, npErrorCode);
				break;

			case NPA.NPRequestTypeTag.NPRequestTypeLogin:
			case NPA.NPRequestTypeTag.NPRequestTypeLoginWithGameCenter:
			case NPA.NPRequestTypeTag.NPRequestTypeLoginWithGuest:
				if (isConnectAccount) {
					OnConnectAccount(npResult, npErrorCode);
				}
				else {
					OnLogin(npResult, npErrorCode);
				}
				break;

			case NPA.NPRequestTypeTag.NPRequestTypeShowAccountMenu:
				OnConnectAccount(npResult, npErrorCode);
				break;

			case NPA.NPRequestTypeTag.NPRequestTypeLogout:
				OnLogout(npResult, npErrorCode);
				break;

			case NPA.NPRequestTypeTag.NPRequestTypeGameServiceScreen:
				OnGameServiceClosed(npResult, npErrorCode);
				break;
			
			case NPA.NPRequestTypeTag.NPRequestTypeGetUserInfo:
				OnGetUserInfo(npResult, npErrorCode);
				break;
			
			default:
				OnUnknownResultReceived(npResult, npErrorCode);
				break;
		}
	}

	/// <summary>
	/// On success, it marks the toy entered and fetches user info to finish. On an auth-crash
	/// error, it retries with LoginType if that is not Game Center or the platform is enabled;
	/// otherwise it tries a guest login if allowed. Any other case fails with authStep still
	/// EnterToy.
	/// </summary>
	private void OnEnterToy(NPA.NPResult npResult, NPA.NPErrorCode errCode)
	{
		if (errCode == NPA.NPErrorCode.Success) {
			isToyEntered = true;
			npa.GetUserInfo(this);
			return;
		}

		if (npa.isAuthCrashError(npResult.errorCode)) {
			// Set even though EnterToy failed, so a later Login with AllowGuest skips EnterToy.
			isToyEntered = true;
			
			if (LoginType != NPA.NPLoginType.NPLOginTypeGameCenter || npa.IsEnableGamePlatform()) {
				authStep = AuthStep.Login;
				npa.Login(LoginType, (NPA.INPListener)this);
				return;
			}

			if (AllowGuest) {
				authStep = AuthStep.Guest;
				npa.Login(NPA.NPLoginType.NPLoginTypeGuest, (NPA.INPListener)this);
				return;
			}
		}

		LoginFailed(npResult, errCode);
	}

	/// <summary>
	/// CODE_ALREADY_LOGIN counts as success. Push is initialized again here, as in OnRegistered,
	/// and user info is fetched to complete login.
	/// </summary>
	private void OnLogin(NPA.NPResult npResult, NPA.NPErrorCode errCode)
	{
		if (errCode == NPA.NPErrorCode.Success || errCode == NPA.NPErrorCode.CODE_ALREADY_LOGIN) {
			if (AllowPushService) {
				npa.pushInit((NPA.INPRecvNotificationListener)this, SenderId);
			}

			npa.GetUserInfo(this);
		}
		else {
			LoginFailed(npResult, errCode);
		}
	}

	private void OnGetUserInfo(NPA.NPResult npResult, NPA.NPErrorCode errCode)
	{
		if (errCode == NPA.NPErrorCode.Success) {
			logined = true;
			// All three values are read from resultJson under "result"; the name is nested one
			// level deeper, under npsnUserInfo.
			Npsn = npResult.resultJson["result"]["npsn"].Value;
			NpToken = npResult.resultJson["result"]["npToken"].Value;
			NpUserName = npResult.resultJson["result"]["npsnUserInfo"]["name"].Value;

			AddCsInfo("npsn", Npsn);

			// The message carries the step that led here. authStep is reset only after dispatch,
			// so handlers still see the old CurrentAuthStep.
			new LoginFinished() {
				ErrorCode = errCode,
				Result = npResult,
				Step = authStep,
			}.DispatchResult(true);

			authStep = AuthStep.None;
		}
		else { 
            // Auth-crash fallback. From EnterToy it moves to Login and retries with LoginType when
            // allowed. If that is not allowed, the next check runs in the same pass, moving on to
            // Guest. For example, Game Center with the platform off and AllowGuest set goes
            // EnterToy, Login, Guest, then a guest login. Without AllowGuest, authStep is left as
            // Guest and LoginFailed reports Guest.
            if (npa.isAuthCrashError(npResult.errorCode)) {
				if (authStep == AuthStep.EnterToy) {
                    authStep = AuthStep.Login;
					
					if (LoginType != NPA.NPLoginType.NPLOginTypeGameCenter || npa.IsEnableGamePlatform())
					{
						npa.Login(LoginType, (NPA.INPListener)this);
                        return;
					}
				}
				
				if (authStep == AuthStep.Login) {
					authStep = AuthStep.Guest;

					if (AllowGuest)
					{
						npa.Login(NPA.NPLoginType.NPLoginTypeGuest, (NPA.INPListener)this);
                        return;
					}
				}
            }

            LoginFailed(npResult, errCode);
		}
	}

	private void OnConnectAccount(NPA.NPResult npResult, NPA.NPErrorCode errCode)
	{
		// Cleared first, so ShowAccountMenu can run again and login results go back to OnLogin.
		isConnectAccount = false;

		new ConnectAccountFinished() {
			ErrorCode = errCode,
			Result = npResult,
		}.DispatchResult(errCode == NPA.NPErrorCode.Success);
	}

	private void OnLogout(NPA.NPResult npResult, NPA.NPErrorCode errCode)
	{
		var isAuthCrashError = npa.isAuthCrashError((int)errCode);
		// An auth-crash code also counts as a successful logout.
		var isSuccess = (errCode == NPA.NPErrorCode.Success) || isAuthCrashError;

		new LogoutFinished() {
			ErrorCode = errCode,
			Result = npResult,
		}.DispatchResult(isSuccess);
	}

	private void OnGameServiceClosed(NPA.NPResult npResult, NPA.NPErrorCode errCode)
	{
		new GameServiceClosed() {
			ErrorCode = errCode,
			Result = npResult,
		}.DispatchResult(errCode == NPA.NPErrorCode.Success);
	}

	private void OnUnknownResultReceived(NPA.NPResult npResult, NPA.NPErrorCode errCode)
	{
		new UnknownResultReceived() {
			ErrorCode = errCode,
			Result = npResult,
		}.DispatchResult(errCode == NPA.NPErrorCode.Success);
	}

	public void OnRecvNotification(SimpleJSON.JSONNode recvNotification)
	{
		// Notification and banner messages use Dispatch and carry no success flag.
		new NotificationReceived() {
			ReceiveNotification = recvNotification,
		}.Dispatch();
	}

	#endregion

	#region banner
	public void OnBannerClick(string landInfo)
	{
		new BannerClicked() {
			LandInfo = landInfo,
		}.Dispatch();
	}

	public void OnBannerFailed(NPA.NPResult npResult)
	{
		new BannerFailed() {
			Result = npResult,
		}.Dispatch();
	}

	public void OnBannerDismiss()
	{
		new BannerDismissed().Dispatch();
	}

	#endregion
}

}

using Melvezo;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.SceneManagement;
using DarkTonic.MasterAudio;

public class GameStartUIController : Module
{
	const string PERCENT_STRING_FORMAT = "{0:0.0}%";
	const float SHOW_CI_SECONDS = 2.5f;

	//---------------------------------------------------------------------
	// 모듈 인스펙터 바인딩
	//---------------------------------------------------------------------

	// 인젝션 모듈들
	[Injection]
	ModeController modeController;
	[Injection]
	SceneLoadModule sceneLoadModule;
	[Injection]
	LoadingController loadingController;

	// 인젝션되지 않은 모든 뷰 객체들은 Scene 태그의 path로 자동 바인딩.
	[SceneObject("UIRoot")]
	GameObject uiRootObj;

	// 프로그래스 바 객체
	[SceneObject("GameStartUI_Panel/ProgressBar")]
	UIProgressBar progressBar;

	// 상단 로딩 문구
	[SceneObject("GameStartUI_Panel/Description_Label")]
	UILabel descriptionLabel;

	// 하단 저작권 표기 Label
	[SceneObject("GameStartUI_Panel/Copyright_Label")]
	UILabel copyrightLabel;

	// 상단 앵커
	[SceneObject("GameStartUI_Panel/Top_Anchor")]
	GameObject topAnchorObj;

	// 하단 앵커
	[SceneObject("GameStartUI_Panel/Bottom_Anchor")]
	GameObject bottomAnchorObj;

	// 버전 표기 Label
	[SceneObject("GameStartUI_Panel/Version_Label")]
	UILabel versionLabel;

	// Grade 스프라이트
	[SceneObject("GameStartUI_Panel/Grade_Sprite")]
	UISprite gradeSprite;

	// Logo 스프라이트
	[SceneObject("GameStartUI_Panel/Logo_Sprite")]
	UISprite logoSprite;

	// CI 표시
	[SceneObject("GameStartUI_Panel/CI")]
	GameObject ciObjects;

	// 언어 선택
	[SceneObject("GameStartUI_Panel/LanguageSelection")]
	GameObject languageSelections;

	// DLC와 로딩
	[SceneObject("GameStartUI_Panel/LoadingObjects")]
	GameObject loadingObjects;

	// Google Login "로그인" 버튼 객체
	[SceneObject("GameStartUI_Panel/GoogleLoginButton")]
	GameObject googleLoginButton;

	// Facebook, Apple 로그인 "게임시작" 버튼 객체
	[SceneObject("GameStartUI_Panel/GameStartButton")]
	GameObject gameStartButton;

	// 언어별 버튼 객체 추가될 Transform
	[SceneObject("GameStartUI_Panel/LanguageSelection/LanguageButtons")]
	Transform languageButtonsTr;

	// GameStartUI Camera 객체
	[SceneObject("UIRoot/Camera")]
	Camera uiCamera;

	// 인트로 객체 Parent
	[SceneObject("GameStartUI_Panel/Intro")]
	Transform introTr;

	[Injection]
	ToyModule toy;

	//---------------------------------------------------------------------
	// 내부 상태 변수
	//---------------------------------------------------------------------

	enum Loading
	{
		NotStarted = 0,
		CyletixCI,
		LanguageSelection,
		DLC,
		Resources,
		Login,
		Intro,
		Complete
	}

	Loading loadingState = Loading.NotStarted;

	bool isGradeSpriteHidden = false;

	string initializeDesc;
	string loadingAudioDesc;
	string loadingAnimationDesc;
	string loadingMapDesc;
	string loadingUIDesc;
	string loadingStageBaseDesc;
	string loadingCompleteDesc;
	string tryLoginDesc;

	//---------------------------------------------------------------------
	// 로딩 변수
	//---------------------------------------------------------------------
	float loadingProgress = 0f;
	float loadingSpeed = 0f;
	float targetProgress = 0f;

	//---------------------------------------------------------------------
	// 해상도 변경 변수
	//---------------------------------------------------------------------
	bool resolutionSwitched = false;
	bool resolutionChanged = false;
	int targetHeight = 0;

	//---------------------------------------------------------------------
	// 언로드 변수
	//---------------------------------------------------------------------
	AsyncOperation unloadOp = null;

	//---------------------------------------------------------------------
	// 인트로 변수
	//---------------------------------------------------------------------
	bool isIntroPlaying = false;
	bool isIntroDone = false;
	int introPlayIndex = 0;
	bool useIntro = true;
	List<GameObject> introSpines = new List<GameObject>();

	int lastDownloadIndex = -1;

	//---------------------------------------------------------------------
	// 언어지정 필요한 메시지
	//---------------------------------------------------------------------

	public class LanguageSelected : MessageBase
	{
		public LocaleConfig.LanguageType Language;
	}

	//---------------------------------------------------------------------
	// 기본 메서드
	//---------------------------------------------------------------------

	public override void Update()
	{

		// 레이어가 켜져 있지 않으면 진행 하지 않는다.
		if (UIELayerManager.GetVisible("GameStartUI") == false)
		{
			return;
		}

		// 최초 해상도 변경
		ChangeResolution();

		// 해상도 변경되었는지 체크하여 UI 표출
		CheckResolution();

		// 로딩 체크
		CheckLoading();
	}

	//---------------------------------------------------------------------
	// 등록
	//---------------------------------------------------------------------

	public override void OnRegistered()
	{
		// 버튼 리스트 생성
		var btnObjList = UIObjectFactory.CreateLanguageButtons("GameStartUI_Panel/Language_Button", 100f);
		for (int i = 0; i < btnObjList.Count; i++)
		{
			languageButtonsTr.AttachChild(btnObjList[i]);
		}

		// 비활성화
		this.googleLoginButton.SetActive(false);
		this.gameStartButton.SetActive(false);
	}

	//---------------------------------------------------------------------
	// UI 표출에 따른 로직 처리
	//---------------------------------------------------------------------
	[Handler("GameStartUI")]
	void Handler_GameStartUI_Layer_Enabled(UIELayerManager.Showed msg)
	{
		if(msg.Active)
		{
			// The first run asks for the language before loading.
			ChangeState(WaterToss.Model.Localization.IsLanguageSelected ? Loading.DLC : Loading.LanguageSelection);
		}
		else
		{
			RemoveAllContent();
		}
	}

	//---------------------------------------------------------------------
	// UI에서 언어 버튼 클릭하여 언어 지정하는 로직 처리
	//---------------------------------------------------------------------
	[Handler("GameStartUI_Panel/Language_Button")]
	void Handler_GameStartUI_LanguageButton(UIAssistant.Clicked msg)
	{
		var btnObj = msg.GameObject;

		if (btnObj == null)
		{
			return;
		}
		
		// Button names are expected to start with the 7-character prefix "Button_"; the remainder
		// must parse as a LanguageType.
		var languageName = btnObj.name.Substring(7); // "Button_" 문자열 지운다.
		LocaleConfig.LanguageType languageType
			= languageName.ToEnum<LocaleConfig.LanguageType>();

		GameSystem.Dispatch(new LanguageSelected() { Language = languageType });
		ChangeState(Loading.DLC);
	}

	//---------------------------------------------------------------------
	// 인트로 관련 핸들러
	//---------------------------------------------------------------------

	[Handler]
	void Handler(SpineAssistant.AnimationCompleted msg)
	{
		// When the finished animation is the last one, the intro ends instead of advancing the
		// index past the list.
		if (introSpines.Count <= introPlayIndex + 1)
		{
			StopIntro();
			ChangeState(Loading.Complete);
			return;
		}

		GameObject finished = introSpines[introPlayIndex];
		finished.SetActive(false);
		introPlayIndex += 1;
		PlayIntroSpine(introPlayIndex);
	}

	[Handler("GameStartUI_Panel/IntroBackground")]
	void Handler_GameStartUI_Panel_ClickIntro(UIAssistant.Clicked msg)
	{
		StopIntro();
		ChangeState(Loading.Complete);
	}

	//---------------------------------------------------------------------
	// Google Login "로그인" 버튼 클릭
	//---------------------------------------------------------------------
	[Handler("GameStartUI_Panel/GoogleLoginButton")]
	void Handler_GameStartUI_Panel_LoginButton(UIAssistant.Clicked msg)
	{
		TryLogin();
	}

	//---------------------------------------------------------------------
	// Facebook, Apple Login "게임시작" 버튼 클릭
	//---------------------------------------------------------------------
	[Handler("GameStartUI_Panel/GameStartButton")]
	void Handler_GameStartUI_Panel_GameStart(UIAssistant.Clicked msg)
	{
		TryLogin();
	}

	//---------------------------------------------------------------------
	// Toy 로그인 콜백
	//---------------------------------------------------------------------
	[Handler]
	void Handler(ToyModule.LoginFinished msg)
	{
		// 로딩 인디켐이터 닫기
		var loadingIndi = new SystemMessageController.ShowLoadingIndicator()
		{
			Show = false,
			ShowLabel = false
		};
		loadingIndi.Dispatch();

		// iPhone and macOS platforms show the start button; all others show the Google login
		// button.
		bool isMobile
			= (Application.platform == RuntimePlatform.IPhonePlayer) ||
			  (Application.platform == RuntimePlatform.OSXPlayer) ||
			  (Application.platform == RuntimePlatform.OSXEditor);

		// 로그인 버튼 활성화
		var button = isMobile ? gameStartButton : googleLoginButton;
		// The button is shown only while still in the Login state and not signed in or
		// mid-authentication, so the player can retry after a failure.
		button.SetActive(loadingState == Loading.Login && !toy.IsLogined && toy.CurrentAuthStep ==  ToyModule.AuthStep.None);

		// 로그인 성공 여부에 따른 분기 처리
		if (msg.Success)
		{
			toy.AddCsInfo("platform", Application.platform.ToString());
			toy.AddCsInfo("application version", Application.version);
			toy.AddCsInfo("version", "V." + GameSystem.Config["Version"]);

			if (useIntro)
			{
				ChangeState(Loading.Intro);
			}
			else
			{
				ChangeState(Loading.Complete);
			}
		}
		else // (!msg.Success)
		{
			bool isNetworkError = toy.IsNetworkError(msg.ErrorCode);
			bool isMaintenanceError = toy.IsMaintenanceError(msg.ErrorCode);

			// Network and maintenance errors each show their own message; the generic failure
			// message appears only when neither matches.
			if (isNetworkError)
			{
				// 네트워크 오류
				var title = WaterToss.Model.Localization.Format(3250219575);
				SystemMessageController.ShowMessage(title);
			}
			if (isMaintenanceError)
			{
				// 인터서버 점검 중
				var title = WaterToss.Model.Localization.Format(3572381052);
				SystemMessageController.ShowMessage(title);
			}
			if (!isNetworkError && !isMaintenanceError)
			{
				// "로그인 실패"
				var title = WaterToss.Model.Localization.Format(2705332426);
				SystemMessageController.ShowMessage(title);
			}
		}
	}

	//---------------------------------------------------------------------
	// 다국어 텍스트 초기화
	//---------------------------------------------------------------------
	void InitializeDescText()
	{
		// 초기화 중 입니다.
		initializeDesc = WaterToss.Model.Localization.Format(4214031783);

		// 오디오 기본 데이터 로딩 중
		loadingAudioDesc = WaterToss.Model.Localization.Format(3752237961);
		// 애니메이션 기본 데이터 로딩 중
		loadingAnimationDesc = WaterToss.Model.Localization.Format(1567652660);
		// 맵 기본 데이터 로딩 중
		loadingMapDesc = WaterToss.Model.Localization.Format(2951593729);
		// UI 기본 데이터 로딩 중
		loadingUIDesc = WaterToss.Model.Localization.Format(2206085879);
		// 기본 데이터 로딩 중
		loadingStageBaseDesc = WaterToss.Model.Localization.Format(3882773352);
		// 로딩 완료
		loadingCompleteDesc = WaterToss.Model.Localization.Format(1266419623);
		// 로그인 중
		tryLoginDesc = WaterToss.Model.Localization.Format(3442757462);
	}

	//---------------------------------------------------------------------
	// 로고 스프라이트 이름 변경
	//---------------------------------------------------------------------
	void InitializeLogoSprite()
	{
		// 한국어면 업데이트 하지 않는다.
		var languageType = LocaleConfig.Language;
		// Korean keeps the logo sprite set in the scene; every other language uses the EN sprite.
		if (languageType == LocaleConfig.LanguageType.KR)
		{
			return;
		}

		// 언어별 이름 정의
		string languageName = "EN";

		// 이미지 이름 설정
		string spriteNameFormat = string.Format("ringtoss_title_{0}", languageName);

		// 파일 이름이 다르고 파일이 존재하면
		if (logoSprite.spriteName != spriteNameFormat &&
			logoSprite.atlas.GetSprite(spriteNameFormat) != null)
		{
			// 변경
			logoSprite.spriteName = spriteNameFormat;
			logoSprite.MakePixelPerfect();
		}
	}

	//---------------------------------------------------------------------
	// 해상도 변경이 되었는지 확인
	//---------------------------------------------------------------------
	// 해상도가 설정한 height 값이 될 때까지 UI OFF
	// CI UI 는 해당 로직을 처리하지 않는다.
	// CI UI에서 해상도 변경 완료 후 다시 UI On 
	void CheckResolution()
	{
		// Marks the change done once Screen.height reports the requested height; until then
		// resolutionChanged stays false and the anchors stay hidden.
		if(resolutionChanged == false && targetHeight == Screen.height)
		{
			// 해상도 변경 완료
			resolutionChanged = true;
			return;
		}

		// CI일 경우 해상도 변경일 때는 UI를 바로 켭니다.
		// 로딩이 진행되면 ChangeState에서 UI를 꺼주고,
		// CI UI에서 Coroutine으로 대기 후 Update에서 켜줍니다.
		if(loadingState == Loading.CyletixCI)
		{
			ciObjects.SetActive(resolutionChanged);
		}

		// CI가 아닐 경우 해상도 변경이 완료되기 까지 UI를 꺼줍니다.
		topAnchorObj.SetActive(resolutionChanged);
		bottomAnchorObj.SetActive(resolutionChanged);
	}

	//---------------------------------------------------------------------
	// 상태변경
	//---------------------------------------------------------------------
	void ChangeState(Loading state)
	{
		loadingState = state;

		// CI
		ciObjects.SetActive(state == Loading.CyletixCI);

		// The language panel and the loading objects are shown exclusively: one is on whenever the
		// other is off.
		languageSelections.SetActive(state == Loading.LanguageSelection);

		// Loading
		loadingObjects.SetActive(state != Loading.LanguageSelection);

		switch (state)
		{
			// CI 로고 띄우기
			case Loading.CyletixCI:
			{
				Chore.Execute(ShowCIChore);
			}
			break;

			// DLC 받기 시작
			case Loading.DLC:
			{
				// Version ( UI 상단 정보 )
				versionLabel.text = GameSystem.Config["Version"];

				// Copyright ( UI 하단 정보 )
				copyrightLabel.text = WaterToss.Model.Localization.Format(3207035912);

				// 다국어 텍스트 내용 초기화
				InitializeDescText();

				// LogoSprite 이름 언어별로 초기화
				InitializeLogoSprite();

				// 다국어 적용
				WaterToss.Model.Localization.ReplaceNGUI(uiRootObj.transform);

				// 로딩 시작
				loadingController.StartLoad();
			}
			break;

			// Login
			case Loading.Login:
			{
				TryLogin();
			}
			break;

			// 인트로
			case Loading.Intro:
			{
				StartIntro();
			}
			break;

			case Loading.Complete:
			{
				// Clearing depth only lets the map view render behind this camera once loading is
				// complete.
				uiCamera.clearFlags = CameraClearFlags.Depth;
			}
			break;
		}

		copyrightLabel.MarkAsChanged();
		copyrightLabel.ProcessText(false, true);
	}

	//---------------------------------------------------------------------
	// 로딩 체크 로직
	//---------------------------------------------------------------------
	void CheckLoading()
	{
		switch (loadingState)
		{
			case Loading.NotStarted: break;

			case Loading.CyletixCI: break;
			case Loading.LanguageSelection: break;

			// Entering DLC only sets the flag; the next frame moves to Resources and unpauses
			// scene loading, so ChangeState's DLC setup runs exactly once.
			case Loading.DLC:
			{
				loadingState = Loading.Resources;
				sceneLoadModule.Paused = false;
			}
			break;

			case Loading.Resources:
			{
				if (loadingController.StageBasesLoaded == true)
				{
					WaterToss.Model.Localization.ReplaceNGUI(uiRootObj.transform);
					ChangeState(Loading.Login);
				}
			}
			break;

			// 로그인
			case Loading.Login:
			{
				// In the editor TryLogin returns without signing in, so Login is skipped here
				// instead of waiting for a login callback.
				if (Application.isEditor == true)
				{
					if (useIntro)
					{
						ChangeState(Loading.Intro);
					}
					else
					{
						ChangeState(Loading.Complete);
					}
				}
			}
			break;
				
			// 로딩 완료
			case Loading.Complete:
			{
				// Waits for the animated bar to reach 1 before switching to the map, so the full
				// bar is visible first.
				if(loadingProgress >= 1f)
				{
					// 다국어 라벨 텍스트 적용
					WaterToss.Model.Localization.ReplaceRepository(Repository.Singleton.transform);
					
					// 맵 폰트 적용
					GameObject mapRoot = GameObject.Find("MapRoot");
					if (mapRoot != null)
						WaterToss.Model.Localization.ApplyMapFont(mapRoot.transform);

					// 모드 변경
					modeController.SwitchTo(ModeController.State.Map);

					// Stage 이름 교체
					MapController mapController = GameSystem.FindModule<MapController>();
					if (mapController != null)
					{
						mapController.UpdateStageNameLabel();
					}

					// 하단 CopyRight Label 처리.
					copyrightLabel.MarkAsChanged();
					copyrightLabel.ProcessText(false, true);

					// Resetting to NotStarted stops this branch from switching modes again on the
					// next frame.
					this.loadingState = Loading.NotStarted;

					// 배너 보이기
					toy.ShowBanner(1);
				}
			}
			break;


		} // switch (loadingState)

		// 프로그래스 바 처리
		UpdateProgress();

		// 다운로드 상태 및 로딩 상태 텍스트
		UpdateDescription();

		// Grade Sprite 처리.
		UpdateGradeSprite();
	}

	//---------------------------------------------------------------------
	// 프로그래스 바 처리
	//---------------------------------------------------------------------
	void UpdateProgress()
	{
		float divide = 1f;

		switch (loadingState)
		{
			case Loading.NotStarted:
			{
				targetProgress = 0f;
			}
			break;
			case Loading.DLC:
			{
				targetProgress = loadingController.DownloadProgress;
				divide = 3f;
			}
			break;

			case Loading.Resources:
			{
				targetProgress = loadingController.LoadingProgress;
			}
			break;

			case Loading.Intro:
			{
				targetProgress = 1f;
				break;
			}
			case Loading.Complete:
			{
				targetProgress = 1f;
			}
			break;
		}

		if (targetProgress >= 1f)
		{
			// Once the target is full, a fixed speed of 2 fills the rest in at most half a second.
			loadingSpeed = 2f;
		}
		else
		{
			// Speed is proportional to the remaining gap, scaled by divide, with a floor of 0.005
			// per second so the bar never stalls. Example: target 0.6, current 0.3 in DLC gives
			// (0.3 * 3) = 0.9 per second; outside DLC the same gap gives 0.3 per second.
			loadingSpeed = Mathf.Max((targetProgress - loadingProgress) * divide, 0.005f);
		}

		// Progress never overshoots the current target, so the bar only reaches 1 once the state
		// sets targetProgress to 1.
		loadingProgress = Mathf.Min(loadingProgress + (loadingSpeed * Time.deltaTime), targetProgress);

		float barValue = ToViewProgress(loadingProgress);
		// During DLC the raw download fraction is shown without the curve.
		if (loadingState == Loading.DLC)
		{
			barValue = loadingProgress;
		}
		progressBar.value = barValue;
	}

	float ToViewProgress(float value)
	{
		// Cube-root-like curve makes early progress look faster. Example: 0.125 maps to about
		// 0.50, 0.5 maps to about 0.80, 1 stays 1.
		return Mathf.Clamp01(Mathf.Pow(value, 0.33f));
	}

	//---------------------------------------------------------------------
	// 상단 라벨 텍스트 처리
	//---------------------------------------------------------------------
	void UpdateDescription()
	{
		// 상태에 따른 텍스트
		var desc = initializeDesc;

		switch (loadingState)
		{
			// 로딩 시작 되지 않음
			case Loading.NotStarted: break;

			// DLC 진행 중
			case Loading.DLC:
			{
				// Each pack's text is built only when its download index differs from
				// lastDownloadIndex; otherwise the initialize text is shown.
				if(this.loadingController.DLC_Background.Loaded == false &&
					this.lastDownloadIndex != this.loadingController.DLC_Background.CurrentDownloadIndex)
				{
					desc = WaterToss.Model.Localization.Format(1874303771,
							loadingController.DLC_Background.CurrentDownloadIndex + 1,
							loadingController.DLC_Background.FileList.Count);
				}
				else if (this.loadingController.DLC_Tutorial.Loaded == false &&
					this.lastDownloadIndex != this.loadingController.DLC_Tutorial.CurrentDownloadIndex)
				{
					desc = WaterToss.Model.Localization.Format(3145586830,
							loadingController.DLC_Tutorial.CurrentDownloadIndex + 1,
							loadingController.DLC_Tutorial.FileList.Count);
				}
				else if (this.lastDownloadIndex != this.loadingController.DLC_Costume.CurrentDownloadIndex)
				{
					desc = WaterToss.Model.Localization.Format(808762050,
						loadingController.DLC_Costume.CurrentDownloadIndex + 1,
						loadingController.DLC_Costume.FileList.Count);
				}
			}
			break;
			
			case Loading.Resources:
			{
				// 오디오 데이터 로딩 중
				if(loadingController.AudioLoaded == false)
				{
					desc = this.loadingAudioDesc;
				}
				// 애니메이션 데이터 로딩 중
				else if (this.loadingController.NanaAnimationLoaded == false)
				{
					desc = this.loadingAnimationDesc;
				}
				// 맵 데이터 로딩 중
				else if (this.loadingController.AllMapLoaded == false)
				{
					desc = this.loadingMapDesc;
				}
				// UI 데이터 로딩 중
				else if (this.loadingController.AllUILoaded == false)
				{
					desc = this.loadingUIDesc;
				}
				// StageBase 데이터 로딩 중
				else if (this.loadingController.StageBasesLoaded == false)
				{
					desc = this.loadingStageBaseDesc;
				}
			}
			break;

			// 로딩 끝
			case Loading.Complete:
			{
				desc = this.loadingCompleteDesc;
			}
			break;

			case Loading.Login:
			{
				desc = this.tryLoginDesc;
			}
			break;


		} // switch ( Loading )

		descriptionLabel.text = desc;
	}


	//---------------------------------------------------------------------
	// Grade Sprite 처리
	//---------------------------------------------------------------------
	// 한국일 경우 Sprite Off / On
	// Grade Rating Logo 다음 노출
	void UpdateGradeSprite()
	{
		// The grade badge logic runs only for Korean.
		if(LocaleConfig.Language != LocaleConfig.LanguageType.KR)
		{
			return;
		}

		// false 일 경우 -> 초기 상태, true() 일 경우 게임 로딩이 완료
		// 초기 상태 일 경우 등급 로고 on
		// 후속 상태 일 경우 등급 로고 off
		if(isGradeSpriteHidden == false)
		{
			// The badge appears once progress reaches 0.3 and is hidden again at 0.7; the flag
			// records that it has been shown.
			if(0.3f <= loadingProgress)
			{
				gradeSprite.cachedGameObject.SetActive(true);
				isGradeSpriteHidden = true;
			}
		}
		else
		{
			if(0.7f <= loadingProgress)
			{
				gradeSprite.cachedGameObject.SetActive(false);
			}
		}
	}

	//---------------------------------------------------------------------
	// 해상도 변경
	//---------------------------------------------------------------------
	void ChangeResolution()
	{
		if (resolutionSwitched == true)
		{
			return;
		}

		// 유니티 에디터에서는 해상도 변경 넘어간다.
		if(Application.isEditor)
		{
			resolutionSwitched = true;
			resolutionChanged = true;
			return;
		}

		// Screens already 1280 tall or shorter are left as they are and count as changed
		// immediately.
		if (Screen.height <= 1280)
		{
			targetHeight = Screen.height;
			resolutionSwitched = true;
			resolutionChanged = true;
			return;
		}

		// 프레임 순서에 의해 바로 변경 처리 불가능
		// 2프레임 정도 회피
		if(Time.frameCount < 3)
		{
			return;
		}

		Debug.Log("RawResolution: " + Screen.width + "x" + Screen.height);

		// Keeps the aspect ratio at a height of 1280 and rounds the width down to a multiple of 4.
		// Example: 1440x2960 gives 1280*1440/2960 = 622, then 620, so the screen becomes 620x1280.
		int width = (int)((float)(1280 * Screen.width) / (float)Screen.height);
		width = width - (width % 4);
			
		Screen.SetResolution(width, 1280, true);
		targetHeight = 1280;
		resolutionSwitched = true;
	}

	//---------------------------------------------------------------------
	// UI 상태 데이터 초기화
	//---------------------------------------------------------------------
	// UI 가 꺼졌을 때 초기화 필요한 요소 처리
	void RemoveAllContent()
	{
		// GameStartUI 레이어
		var uiObject = UIELayerManager.FindGameObject("GameStartUI");

		// UI 게임 오브젝트 하위 객체 모두 삭제처리
		var uiTr = uiObject.transform;
		// Children are destroyed from the last index down, so removals do not shift the indices
		// still to visit.
		for (int i = uiTr.childCount - 1; i >= 0; i--)
		{
			var childTr = uiTr.GetChild(i);
			UnityEngine.Object.DestroyImmediate(childTr.gameObject);
		}

		// Title Atlas 는 영역이 너무 커서 해제 필요.
		DestroyTitleAtlas();

		// 빈 씬 데이터 제거
		RemoveEmptyScenes();

		// 명시적인 GC Collect 유도
		System.GC.Collect(2,  System.GCCollectionMode.Forced);
		Resources.UnloadUnusedAssets();
	}

	void DestroyTitleAtlas()
	{
		// Title 이미지 메모리 해제를 위한 과정
		var textureArray = Resources.FindObjectsOfTypeAll<Texture2D>();

		foreach (var texture in textureArray)
		{
			// Only the first 1024x1024 texture named TitleImage is unloaded; the loop stops there.
			if (texture.name == "TitleImage" &&
				texture.width == 1024 &&
				texture.height == 1024)
			{
				Resources.UnloadAsset(texture);
				return;
			}
		}
	}

	// 씬 제거
	void RemoveEmptyScenes()
	{
		// root가 없는 씬 머지
		// Unity Engine Issue : https://issuetracker.unity3d.com/issues/assetbundle-failed-to-load-due-to-persistent-scene-already-exists

		Scene nextScene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(0); // active scene

		// DontDestroyOnLoad scene 은 검색 불가능
		for (int i=1; i< UnityEngine.SceneManagement.SceneManager.sceneCount; )
		{
			Scene scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
			if (scene.rootCount == 0)
				UnityEngine.SceneManagement.SceneManager.MergeScenes(scene, nextScene);
			else
				i++;
		}
	}

	//---------------------------------------------------------------------
	// Memory Print
	//---------------------------------------------------------------------
	void PrintMemory()
	{
		float heapSize = (float)UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong() / (1024f * 1024f);
		float monoUsed = (float)UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() / (1024f * 1024f);

		float totalAllocate = (float)UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() / (1024f * 1024f);
		float totalReserved = (float)UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() / (1024f * 1024f);

		Debug.Log(string.Format("Memory: {0:F2}M / {1:F2}M / {2:F2}M / {3:F2}M",heapSize, monoUsed, totalAllocate, totalReserved));
	}
	//---------------------------------------------------------------------
	// 제거 체크
	//---------------------------------------------------------------------
	void CheckUnloading()
	{
		if (unloadOp == null)
		{
			return;
		}

		if (unloadOp.isDone == true)
		{
			unloadOp = null;

			Melvezo.EditorApplicationEx.Pause();
		}
	}

	//---------------------------------------------------------------------
	// CI 표출
	//---------------------------------------------------------------------
	IEnumerator ShowCIChore()
	{
		// 유니티 로고가 출력될 동안 실행 하지 않는다.
		yield return Melvezo.WaitFor.Update();

		// 대기
		yield return Melvezo.WaitFor.Seconds(SHOW_CI_SECONDS);

		// 다음 흐름에 따른 로직 처리
		if (WaterToss.Model.Localization.IsLanguageSelected == true)
		{
			ChangeState(Loading.DLC);
		}
	}

	// 모든 리소스 로드 완료 체크
	bool IsAllResourceLoaded()
	{
		return loadingController.AudioLoaded &&
			   loadingController.NanaAnimationLoaded &&
			   loadingController.AllMapLoaded &&
			   loadingController.AllUILoaded &&
			   loadingController.StageBasesLoaded;
	}

	// 인트로 시작
	void StartIntro()
	{
		MasterAudio.OnlyPlaylistController.isShuffle = false;
		var audio = GameSystem.FindModule<AudioController>();
		audio.StopBGM();

		var uiCamera = this.uiCamera.GetComponent<UICamera>();
		// The intro switches input to World_3D; StopIntro puts it back to UI_3D.
		uiCamera.eventType = UICamera.EventType.World_3D;

		// Intro prefabs IntroScene0 to IntroScene8 are loaded and kept inactive; PlayIntroSpine
		// activates them one at a time.
		for(int i = 0; i < 9; i++)
		{
			var prefab = Resources.Load<GameObject>("IntroScene" + i);
			var introSpine = GameObject.Instantiate(prefab);
			introSpine.SetActive(false);
			introSpine.transform.SetParent(introTr, false);
			introSpine.transform.localScale = new Vector3(80f, 80f, 1f);
			introSpines.Add(introSpine);
		}

		introTr.gameObject.SetActive(true);

		introPlayIndex = 0;
		PlayIntroSpine(introPlayIndex);
	}

	void PlayIntroSpine(int index)
	{
		GameObject target = introSpines[index];
		target.SetActive(true);
		var spine = target.GetComponent<Spine.Unity.SkeletonAnimation>();
		spine.state.SetAnimation(0, "animation", false);
	}

	// 인트로 종료
	void StopIntro()
	{
		// Restores the shuffle that StartIntro turned off and fades the playlist to silence over
		// 0.75 seconds.
		MasterAudio.OnlyPlaylistController.isShuffle = true;
		MasterAudio.FadePlaylistToVolume(0f, 0.75f);

		var uiCamera = this.uiCamera.GetComponent<UICamera>();
		uiCamera.eventType = UICamera.EventType.UI_3D;

		for (int i = 0; i < introSpines.Count; i++)
		{
			var destroyObj = introSpines[i];
			// Detaching before Destroy removes the object from introTr in this frame, since
			// Destroy only finishes at the end of the frame.
			destroyObj.transform.parent = null;
			GameObject.Destroy(destroyObj);
		}
		introSpines.Clear();
	}

	// 로그인 시도
	void TryLogin()
	{
		// Unity 에디터 환경에서 팝업이 가려 질 수 있어 Toy Login을 하지 않음
		if (Application.isEditor)
		{
			return;
		}

		// 로그인 중 로딩 인디케이터 열기
		var loading = this.toy.Login(false);

		// The loading indicator opens only when Login returns true; the LoginFinished handler
		// closes it.
		if(loading == true)
		{
			var loadingIndi = new SystemMessageController.ShowLoadingIndicator()
			{
				Show = true,
				ShowLabel = false
			};
			loadingIndi.Dispatch();
		}
	}
}

using System;
using System.Collections.Generic;
using Melvezo;
using Melvezo.Legacy;
using static Melvezo.UIAssistant;
using UnityEngine;
using static WaterToss.Model;

/// <summary>
/// Encapsulates all loading logic.
/// </summary>
public class LoadingController : Module
{
    /// <summary>Single scene pack size.</summary>
    private const int PACK_SIZE = 20;
    
    /// <summary>Total scene pack count.</summary>
    private const int PACK_COUNT = 30;

	/// <summary>Maximum playable stage number.</summary>
	private const int MAX_STAGE_NUMBER = 600;

    /// <summary>Max stage pack load count.</summary>
    private const int PACK_LOAD_LIMIT = 2;
    
    /// <summary>Stage pack.</summary>
    private class StagePack
    {
    	public DateTime LastAccess;
        public PackLoad LoadState;
    }
	
	/// <summary>Map resource name.</summary>
	private const string MAP_RESOURCE_NAME = "MapStages";

    //==================================================================================================================
    // Dispatching Messages
    public class StageLoaded : MessageBase
    {
        public int StageNumber;
    }

    //==================================================================================================================
    private enum Priority
    {
        Normal,
        High,
        VeryHigh,
    }

    public enum MapLoad
    {
        None,
        MapRoot,
        Max = 1,
    }

    public enum PackLoad
    {
        NotLoaded,
        Loading,
        Loaded,
    }

    public enum UILoad
    {
        None,
        Map,
        Stage,
        Gameplay,
        Popup,
        Item,
        Introduce,
        Setting,
        Max = 7,
    }

    //==================================================================================================================
    // Assistant References
    [Injection]
    private SceneLoadModule sceneLoadModule;
    [Injection]
    private DLCModule dlcModule;

    //------------------------------------------------------------------------------------------------------------------
    [SceneObject("3DRoot/StageRoot")]
    private Transform stageRoot;
    
    //==================================================================================================================
    // Logics
    public bool DLCLoaded
    {
        get;
        private set;
    }
    
    private DLC backgroundPack;
    private DLC tutorialPack;
    private DLC costumePack;

    public DLC DLC_Background { get { return backgroundPack; } }
    public DLC DLC_Tutorial { get { return tutorialPack; } }
    public DLC DLC_Costume { get { return costumePack; } }

    //------------------------------------------------------------------------------------------------------------------
    public bool AudioLoaded
    {
        get;
        private set;
    }
    
    public bool NanaAnimationLoaded
    {
        get;
        private set;
    }
    
    //------------------------------------------------------------------------------------------------------------------
    public bool AllMapLoaded
    {
        get { return MapLoaded == MapLoad.MapRoot; }
    }

    public MapLoad MapLoaded
    {
        get;
        private set;
    }

    public bool AllUILoaded
    {
        get { return UILoaded == UILoad.Setting; }
    }

    public UILoad UILoaded
    {
        get; 
        private set;
    }

    public bool StageBasesLoaded
    {
        get;
        private set;
    }
	
	//------------------------------------------------------------------------------------------------------------------
    public float DownloadProgress
    {
        get;
        private set;
    }

    public float LoadingProgress
    {
        get;
        private set;
    }

    public bool EulaLoaded
    {
        get;
        private set;
    }

    //------------------------------------------------------------------------------------------------------------------
    private List<StagePack> stagePacks = new List<StagePack>();
	private StagePack sideStagePack;

    //==================================================================================================================
    public LoadingController()
    {
        MapLoaded = MapLoad.None;
        UILoaded = UILoad.None;

        for (int i = 0; i < PACK_COUNT; ++i)
        {
            var item = new StagePack();
            item.LastAccess = DateTime.MinValue;
            item.LoadState = PackLoad.NotLoaded;
            stagePacks.Add(item);
        }
    }

    public override void Update ()
	{
	}
	
	//==================================================================================================================
	public override void OnRegistered()
	{
    	Application.backgroundLoadingPriority = ThreadPriority.BelowNormal;
	}

	//==================================================================================================================
	[Handler]
	private void Handler_InitialExecution_Awaked(InitialExecution.Awaked msg)
	{
        var mainCameraPivot = GameObjectEx.Find("3DRoot/Main Camera");
        mainCameraPivot.SetActive(false);
        
        Vibration.Init("ringtoss.ivt");
	}
	
	//==================================================================================================================
    [Handler("Audioes")]
    private void Handler_Audioes_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
            Debug.LogError("LoadingController.Handler_Audioes_LoadCompleted():  FAIL: " + msg.SceneName);

        AudioLoaded = true;
        LoadingProgress = CalculateLoadingProgress(0.0f);
    }

    //------------------------------------------------------------------------------------------------------------------
    [Handler("NanaAnimations")]
    private void Handler_NanaAnimations_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_NanaAnimations_LoadCompleted(): FAIL: " + msg.SceneName);
            return;
        }

        NanaAnimationLoaded = true;
        LoadingProgress = CalculateLoadingProgress(0.0f);
    }

	//------------------------------------------------------------------------------------------------------------------
   	[Handler("MapRoot")]
    private void Handler_MapRoot_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_MapRoot_LoadCompleted(): FAIL: " + msg.SceneName);
            return;
        }

        MapLoaded = MapLoad.MapRoot;
        LoadingProgress = CalculateLoadingProgress(0.0f);

		var uiCameraPivot = GameObjectEx.Find("MapRoot/tk2dCamera");
		uiCameraPivot.SetActive(false);

        LoadMapStages();
       
        GameSystem.RegisterModule(new MapController(), ModulePriority.Default);
        GameSystem.RegisterModule(new MapCloudController(), ModulePriority.Default);
        GameSystem.RegisterModule(new MapInfoController(), ModulePriority.Default);
    }

    //------------------------------------------------------------------------------------------------------------------
    [Handler("UIPanel_Map")]
    private void Handler_UIPanel_Map_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_UIPanel_Map_LoadCompleted(): FAIL: " + msg.SceneName);
            return;
        }

        UILoaded = UILoad.Map;
        LoadingProgress = CalculateLoadingProgress(0.0f);

        GameSystem.RegisterModule(new MapUIController(), ModulePriority.Default);
        GameSystem.RegisterModule(new MapHudController(), ModulePriority.Default);
    }

    //------------------------------------------------------------------------------------------------------------------
    [Handler("UIPanel_Stage")]
    private void Handler_UIPanel_Stage_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_UIPanel_Stage_LoadCompleted(): FAIL: " + msg.SceneName);
            return;
        }

        UILoaded = UILoad.Stage;
        LoadingProgress = CalculateLoadingProgress(0.0f);

        GameSystem.RegisterModule(new SelectStageUIController(), ModulePriority.Default);
		GameSystem.RegisterModule(new StageClearUIController(), ModulePriority.Default);
        GameSystem.RegisterModule(new StageFailedUIController(), ModulePriority.Default);

        GameSystem.RegisterModule(new SelectPinballUIController(), ModulePriority.Default);
        GameSystem.RegisterModule(new PinballClearUIController(), ModulePriority.Default);
    }
	
	//------------------------------------------------------------------------------------------------------------------
	[Handler("UIPanel_Gameplay")]
    private void Handler_UIPanel_Gameplay_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_UIPanel_Gameplay_LoadCompleted(): FAIL: " + msg.SceneName);
            return;
        }

        UILoaded = UILoad.Gameplay;
        LoadingProgress = CalculateLoadingProgress(0.0f);

        GameSystem.RegisterModule(new UIController(), ModulePriority.Default);
        GameSystem.RegisterModule(new MainMenuController(), ModulePriority.Default);
        GameSystem.RegisterModule(new InGameClearUIController(), ModulePriority.Default);
        GameSystem.RegisterModule(new DevCommandController(), ModulePriority.Default);
        GameSystem.RegisterModule(new TutorialUIController(), ModulePriority.Default);
    }

    //------------------------------------------------------------------------------------------------------------------
    [Handler("UIPanel_Popup")]
    private void Handler_UIPanel_Popup_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_UIPanel_Popup_LoadCompleted(): FAIL: " + msg.SceneName);
            return;
        }

        UILoaded = UILoad.Popup;
        LoadingProgress = CalculateLoadingProgress(0.0f);

        GameSystem.RegisterModule(new PopupController(), ModulePriority.Default);
    }
    
    //------------------------------------------------------------------------------------------------------------------
    [Handler("UIPanel_Item")]
    private void Handler_UIPanel_Item_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_UIPanel_Item_LoadCompleted(): FAIL: " + msg.SceneName);
            return;
        }

        UILoaded = UILoad.Item;
        LoadingProgress = CalculateLoadingProgress(0.0f);

        GameSystem.RegisterModule(new PurchaseItemUIController(), ModulePriority.Default);
        GameSystem.RegisterModule(new ShopUIController(), ModulePriority.Default);
        GameSystem.RegisterModule(new CollectionUIController(), ModulePriority.Default);
        GameSystem.RegisterModule(new CollectionInfoUIController(), ModulePriority.Default);
    }

    //------------------------------------------------------------------------------------------------------------------
    [Handler("UIPanel_Setting")]
    private void Handler_UIPanel_Setting_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_UIPanel_Setting_LoadCompleted(): FAIL: " + msg.SceneName);
            return;
        }

        UILoaded = UILoad.Setting;
        LoadingProgress = CalculateLoadingProgress(0.0f);
        
        GameSystem.RegisterModule(new SettingUIController(), ModulePriority.Default);
    }

    //------------------------------------------------------------------------------------------------------------------
    [Handler("Stages")]
    private void Handler_Stages_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_Stages_LoadCompleted(): FAIL: " + msg.SceneName);
        }
        else
        {
            LoadingProgress = CalculateLoadingProgress(0f);
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    [Handler("StageBases")]
    private void Handler_StageBases_LoadCompleted(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_StageBases_LoadCompleted(): FAIL: " + msg.SceneName);
            return;
        }
        StageBasesLoaded = true;
        LoadingProgress = CalculateLoadingProgress(0.0f);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void Handler_Audioes_LoadProgress(SceneLoadModule.LoadProgress msg)
    {
        LoadingProgress = CalculateLoadingProgress(msg.Rate);
    }

    //==================================================================================================================
    [Handler]
    private void Handler_DownloadProgress(DLCModule.Downloading msg)
    {
        var base_count = (tutorialPack.Loaded ? 1 : 0) + (backgroundPack.Loaded ? 1 : 0);
        DownloadProgress = ((1 / 3f) * base_count) + ((1 / 3f) * ((float)msg.DownloadedCount / (float)msg.TotalCount));
    }

    //------------------------------------------------------------------------------------------------------------------
    [Handler]
    private void Handler_DownloadCompleted(DLCModule.DownloadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_DownloadCompleted(): FAIL:");
            DownloadProgress = 1;
            DLCLoaded = true;
        }
        else
        {
            DLCLoaded = backgroundPack.Loaded && tutorialPack.Loaded && costumePack.Loaded;
            if(DLCLoaded) {
                DownloadProgress = 1f;
            }
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    [Handler]
    private void Handler_Completed(SceneLoadModule.LoadCompleted msg)
    {
        if (msg.Success == false)
        {
            Debug.LogError("LoadingController.Handler_Completed(): FAIL: " + msg.SceneName + " / " + msg.Elapsed);
        }
    }

    //------------------------------------------------------------------------------------------------------------------
    [Handler]
    private void Handler_LoadStandBy(SceneLoadModule.LoadStandBy msg)
    {
        Debug.Log("LoadingController.Handler_LoadStandBy(): " + msg.SceneName);
    }

    //------------------------------------------------------------------------------------------------------------------
    private void StageLoadCompleted(int stageNumber, bool success)
    {
        if (success == false)
        {
            return;
        }

        var msg = new StageLoaded();
        msg.StageNumber = stageNumber;
        GameSystem.Dispatch(msg, null);

        var packIndex = ToPackIndex(stageNumber);
        var item = stagePacks[packIndex];
        item.LoadState = PackLoad.Loaded;
        item.LastAccess = DateTime.Now;

        CheckStagePackLoadLimit();
    }
    
    //------------------------------------------------------------------------------------------------------------------
    [Handler("MainMenu_Panel/B03_Button")]
    private void Handler_UI_Panel_Action2_Button(Clicked msg)
    {
        if (backgroundPack != null)
            ClearDLCs();
        LoadDLCSet(true);
    }

    //==================================================================================================================
    public void StartLoad()
    {
        // 그래픽 에셋들
        sceneLoadModule.Load("Audioes", 2);
        sceneLoadModule.Load("NanaAnimations", 0);

        // 맵 에셋
        sceneLoadModule.Load("MapRoot", 0);

        // UI 에셋들
        sceneLoadModule.Load("UIPanel_Map", 0);
        sceneLoadModule.Load("UIPanel_Stage", 0);
        sceneLoadModule.Load("UIPanel_Gameplay", 0);
        sceneLoadModule.Load("UIPanel_Popup", 0);
        sceneLoadModule.Load("UIPanel_Item", 0);
        sceneLoadModule.Load("UIPanel_Setting", 0);

        // 스테이지 관련
        LoadStage(GameInfo.NextStage);

			if(GameSystem.Config.GetBool("SideStage") == true) {
				LoadSideStage();
			}
        
        // 스테이지 기본정보 에셋들
        sceneLoadModule.Load("StageBases", 0);
    }

    //------------------------------------------------------------------------------------------------------------------
    public void LoadDLC()
    {
        // 플러그인 에셋들
        LoadDLCSet(false);
        if(!DLCLoaded || GameSystem.Config.GetBool("DLC_CheckEverytime")) {
            LoadDLCSet(true);
        }
    }
    
    //==================================================================================================================
    public bool IsStageLoaded(int stageNumber)
    {
        if (GameData.IsSideStageNumber(stageNumber))
        {
            return true;
        }

        if (stageNumber < 1 || MAX_STAGE_NUMBER < stageNumber)
        {
            Debug.LogError("LoadingController.IsStageLoaded(): Invalid Stage: " + stageNumber);
            return false;
        }

		if(GameSystem.Config.GetBool("LoadStagesScene") == false) {
			return true;
		}
		
		int packIndex = ToPackIndex(stageNumber);
        var item = stagePacks[packIndex];
        item.LastAccess = DateTime.Now;
        return item.LoadState == PackLoad.Loaded;
    }

	public bool IsSideStageLoaded()
	{
		return (sideStagePack != null);
	}

    public bool LoadStage(int stageNumber)
    {
		if(GameSystem.Config.GetBool("LoadStagesScene") == false) {
			Debug.LogWarning("주의!!!!! LoadStagesScene가 꺼져있음. 맵까지는 되도 게임 스테이지에 들어가면 비정상 동작함.");
			return true;
		}

		if (IsStageLoaded(stageNumber))
		{
			var msg = new StageLoaded();
			msg.StageNumber = stageNumber;
			GameSystem.Dispatch(msg, null);
			return true;
		}

        int packIndex = ToPackIndex(stageNumber);
        var item = stagePacks[packIndex];
        item.LastAccess = DateTime.Now;
        switch (item.LoadState)
        {
            case PackLoad.NotLoaded:
	            string packName = string.Format("StagePack{0:D03}", packIndex+1); // pack starts from '1'!
	            sceneLoadModule.Load(packName, 0, false, (_name, _success, _elapsed) => {
                    StageLoadCompleted(stageNumber, _success);
                    
                });
                item.LoadState = PackLoad.Loading;
                return false;

            case PackLoad.Loading:
                return false;

            case PackLoad.Loaded:
                return true;
        }
        Debug.LogError("LoadingController.LoadStage(): Can't reach here");
        return false;
    }
    
	public bool LoadSideStage()
	{
		if (IsSideStageLoaded())
		{
			return true;
		}

		sideStagePack = new StagePack();
		sceneLoadModule.Load ("SideStagePack001");
		return true;
	}

    private float CalculateLoadingProgress(float currentProgress)
    {
        if (AudioLoaded == false)
        {
            return currentProgress * (0.2f);
        }

        if (NanaAnimationLoaded == false)
        {
            return (1 + currentProgress) * (0.2f);
        }
          
        if (AllMapLoaded == false)
        {
            float mapRatio = 1f * ((int)MapLoaded + currentProgress);
            return (2 + mapRatio) * (0.2f);
        }

        if (AllUILoaded == false)
        {
            float uiRatio = (float)(1/7f) * ((int)UILoaded + currentProgress);
            return (3 + uiRatio) * (0.2f);
        }

        if (StageBasesLoaded == false)
        {
            return (4 + currentProgress) * (0.2f);
        }
        
        return 1f;
    }

	/// <summary>Convert stage number to pack index.</summary>
	private int ToPackIndex(int stageNumber)
	{
		return (stageNumber - 1) / PACK_SIZE;
	}
    
    private void LoadDLCSet(bool download)
    {   
        backgroundPack = dlcModule.Load("Background", download);
        tutorialPack = dlcModule.Load("Tutorial", download);
        costumePack = dlcModule.Load("Costume", download);
		
		DLCLoaded = backgroundPack.Loaded && tutorialPack.Loaded && costumePack.Loaded;
    }

	private void ClearDLCs()
    {
		backgroundPack.Delete();
		tutorialPack.Delete();
		costumePack.Delete();
		
		Debug.Log("LoadingController.ClearDLCs(): ");
    }

    /// <summary>Get load counts from stage packs.</summary>
    private int GetPackLoadCount()
    {
        int ret = 0;
        for (int i = 0; i < stagePacks.Count; ++i)
        {
            ret += (stagePacks[i].LoadState == PackLoad.Loaded) ? 1 : 0;
        }

        return ret;
    }

    /// <summary>Check stage pack load limit.</summary>
    private void CheckStagePackLoadLimit()
    {
    	int currentLoadCount = GetPackLoadCount();
    	if(currentLoadCount <= PACK_LOAD_LIMIT) {
    		return;
    	}
    
        var oldAccess = DateTime.MaxValue;
        int oldIndex = -1;
        for (int i = 0; i < stagePacks.Count; ++i)
        {
            var item = stagePacks[i];
            if (item.LoadState != PackLoad.Loaded)
            {
                continue;
            }

            if (oldAccess <= item.LastAccess)
            {
                continue;
            }

            oldAccess = item.LastAccess;
            oldIndex = i;
        }

        if (oldIndex == -1)
        {
            Debug.LogError("LoadingController.CheckStagePackLoadLimit(): FAIL!");
            return;
        }

        UnloadStagePack(oldIndex);
    }

    /// <summary>Unload stage pack.</summary>
    private void UnloadStagePack(int packIndex)
    {
        int stageNumber = packIndex * PACK_SIZE + 1;
		for(int i=stageNumber, size=stageNumber+PACK_SIZE; i<size; ++i) {
			string name = string.Format("Stage{0:D03}", i);
			var stage = stageRoot.FindChildByNamePrefix(name);
			if (stage != null)
			{
            	UnityEngine.Object.Destroy (stage.gameObject);
        	}
		}

        var item = stagePacks[packIndex];
		item.LoadState = PackLoad.NotLoaded;
    }
	
    private void LoadMapStages()
    {
    	var timer = new Timer();
    	
        List<MapStageAsset.Data> dataList;
        if (MapStageAsset.LoadMapStageAsset(out dataList) == false)
        {
            Debug.LogError("MapLoad Failed.");
            return;
        }
        
        var stagesGo = GameObjectEx.Find ("MapRoot/Stages");
        var parent = stagesGo.transform;
        stagesGo.SetActive(true);
        
        for (int i = 0; i < dataList.Count; ++i)
        {
            var data = dataList[i];
            var stageGo = Repository.Instantiate("Stage_Prefab");
            var setup = stageGo.GetComponent<MapStageSetup>();
            setup.FromMapStageAsset(data);
            parent.AttachChild(stageGo.transform);
        }
        
        Debug.Log("LoadingController.LoadMapStages(): " + timer.Elapsed + " Elapsed");
    }
}

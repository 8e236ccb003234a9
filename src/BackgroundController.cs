/*
 * Chooses and applies stage-dependent textures: the background image shared by several scene
 * materials, the glass scratch overlay, tutorial images and costume textures, all loaded with
 * Resources.Load from DLC folders. On registration it takes the scene renderers' materials and
 * builds a sorted list of background numbers. That list comes first from a text asset and is
 * rebuilt from the Background DLC file list when the pack is loaded or later finishes downloading.
 * When a stage starts, the largest background number not above the stage number picks the image,
 * and the previous image is unloaded. Costume textures are cached per name along with the layers
 * using them, and a texture is unloaded when its last layer releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Melvezo;
using Melvezo.Legacy;
using WaterToss;
using static WaterToss.GameData;

public class BackgroundController : Module
{
    const string PRIVATE_TEST_PATH = "https://storage.example/u/1000000/bg_test";
    const string QA_TEST_PATH = "http://cdn.example/Testing/Background";


    #region Modules.

    [Injection]
    DLCModule dlcModule = null;

    [Injection]
    WebModule webModule = null;

    #endregion


    #region Object Refs

    /// <summary>
    /// OnRegistered reads the material of each of these renderers, so all must be assigned by then.
    /// </summary>
    [SceneObject("3DRoot/BackgroundPlane")]
    MeshRenderer backgroundRenderer = null;
    [SceneObject("Machine/GlassHalfFront")]
    MeshRenderer glassFrontRenderer = null;
    [SceneObject("ParticleBasis/AirBlobParticles")]
    ParticleSystem airBlobPs = null;
    [SceneObject("Machine/WaterSurface")]
    MeshRenderer waterRenderer = null;
    [SceneObject("Machine/WaterUnderSurface")]
    MeshRenderer underWaterRenderer = null;
    [SceneObject("3DRoot/StageBase001/FrameBottom")]
    MeshRenderer stageBase01Renderer = null;

    #endregion

    #region Materials & Textures

    /// <summary>
    /// Per-renderer material instances taken from Renderer.material in OnRegistered, which gives
    /// each renderer its own copy, so texture changes affect only these objects.
    /// </summary>
    Material backgroundMaterial;
    Material glassFrontMaterial;
    Material airBlobMaterial;
    Material waterMaterial;
    Material underWaterMaterial;
    Material stageBase01Material;

    /// <summary>
    /// Kept so it can be unloaded when a different background replaces it.
    /// </summary>
    Texture2D currentBackgroundTex;
    Texture2D defaultScratchTex;
    Texture2D lastScratchTex;
    Texture2D lastTutorialTex;

    /// <summary>
    /// Stage numbers that have a background image, sorted ascending; the lookup relies on that
    /// order to stop at the first larger entry.
    /// </summary>
    List<int> backgroundNumbers = new List<int>();
    /// <summary>
    /// Starts at -1 so the first lookup always loads, since every computed number is 0 or positive.
    /// </summary>
    int currentBackgroundNumber = -1;

    /// <summary>
    /// Keyed by costume name; each entry tracks the layers still using it.
    /// </summary>
    Dictionary<string, CachedCostume> cachedCostumes = new Dictionary<string, CachedCostume>();

    #endregion

    #region Resource

    DLC backgroundPack;
    DLC tutorialPack;
    DLC costumePack;

    #endregion

    #region Public Members

    /// <summary>
    /// These read the pack objects set in LoadDLCSet, so they are meaningful only after
    /// OnRegistered.
    /// </summary>
    public bool BackgroundLoaded { get { return backgroundPack.Loaded; } }
    public bool TutorialLoaded { get { return tutorialPack.Loaded; } }
    public bool CostumeLoaded { get { return costumePack.Loaded; } }

    public bool Loaded { get { return BackgroundLoaded && TutorialLoaded && CostumeLoaded; } }

    #endregion

    #region Cached Costume

    /// <summary>
    /// A loaded costume texture plus the distinct layer names using it; the owner unloads it once
    /// no layer remains.
    /// </summary>
    class CachedCostume
    {
        public Texture Texture;
        List<string> refPanels = new List<string>();

        public CachedCostume(Texture2D texture, string layer)
        {
            this.Texture = texture;
            AddRef(layer);
        }

        public void AddRef(string layer)
        {
            // A layer that asks twice is counted once, so a single RemoveRef from that layer frees
            // it.
            refPanels.AddIfNotExist(layer);
        }

        public void RemoveRef(string layer)
        {
            refPanels.Remove(layer);
        }

        public void Clear()
        {
            refPanels.Clear();
            if (Texture)
            {
                // Unloads the asset and drops the reference so a second Clear does not unload it
                // again.
                Resources.UnloadAsset(Texture);
                Texture = null;
            }
        }

        public bool IsNotRefered()
        {
            return refPanels.Count == 0;
        }
    }

    #endregion


    #region implements Melvezo.Module

    public override void Update()
    {
    }

    public override void OnRegistered()
    {
        // Fallback for stages whose city names no scratch image.
        defaultScratchTex = Resources.Load<Texture2D>("GlassScratch");

        backgroundMaterial = backgroundRenderer.material;
        glassFrontMaterial = glassFrontRenderer.material;
        airBlobMaterial = airBlobPs.GetComponent<Renderer>().material;
        waterMaterial = waterRenderer.material;
        underWaterMaterial = underWaterRenderer.material;
        stageBase01Material = stageBase01Renderer.material;

        // Runs after the materials are captured; it only builds the number list and loads the
        // packs.
        LoadDLCSet();
    }

    #endregion

    [Handler]
    void Handler_DownloadCompleted(DLCModule.DownloadCompleted msg)
    {
        // Only a successful download of the background pack rebuilds the number list.
        if (!msg.Success) return;

        if (backgroundPack == msg.DLC)
        {
            ParseBackgroundListFile();
        }
    }

    #region Message Handlers

    [Handler]
    void Handler_SelectStageUIController_StageStart(SelectStageUIController.StartStage msg)
    {
        // When no texture is found, the materials keep their current background.
        var bg = FindBackgroundTexture(msg.Stage);
        if (bg != null)
        {
            ApplyBackgroundImage(bg);
        }

        Texture2D scratchTex = null;
        var city = Model.GameData.FindCity(msg.Stage);
        if (city != null && !string.IsNullOrEmpty(city.GlassScratchImageName))
        {
            scratchTex = GetScratchTexture(city.GlassScratchImageName);
        }
        // A missing city, an empty name or a failed load all fall back to the default scratch
        // texture.
        ApplyScratchTexture(scratchTex ?? defaultScratchTex);
    }

    [Handler("MainMenu_Panel/B91_Button")]
    void Handler_B91_Button_Clicked(UIAssistant.Clicked msg)
    {
    }

    [Handler("MainMenu_Panel/B92_Button")]
    void Handler_B92_Button_Clicked(UIAssistant.Clicked msg)
    {
    }

    #endregion

    #region Public APIs

    public Texture2D GetTutorialTexture(int number)
    {
        return GetTutorialTextureFromResource(number);
    }
    Texture2D GetTutorialTextureFromResource(int number)
    {
        // number 가 0이면 이미지 출력 안하므로 의미 없음.
        if (number == 0) 
            return null;

        // Number 3 gives the path "DLC/Tutorial/Tutorial_Image_03".
        string path = string.Format("DLC/Tutorial/Tutorial_Image_{0:D2}", number);
        var tex = Resources.Load<Texture2D>(path);
        if (tex != null)
        {
            // Resources.Load returns the same object for an already loaded path, so the old
            // texture is unloaded only when it differs from the one about to be returned.
            if (lastTutorialTex != null && lastTutorialTex != tex)
            {
                Resources.UnloadAsset(lastTutorialTex);
            }
            lastTutorialTex = tex;

            PrintTextureCount("TutorialTex");
            return lastTutorialTex;
        }

        return null;
    }

    public Texture2D FindBackgroundTexture(int stageNumber)
    {
        return FindBackgroundTextureFromResource(stageNumber);
    }
    Texture2D FindBackgroundTextureFromResource(int stageNumber)
    {
        // 적절한 백그라운드 텍스쳐의 번호 찾기
        int count = backgroundNumbers.Count;
        int bgNumber = 0;
        // With numbers [1, 20, 50] and stage 35, the loop keeps 1, then 20, and stops at 50,
        // giving 20. A stage below every entry keeps 0.
        for (int i = 0; i < count; i++)
        {
            if (backgroundNumbers[i] > stageNumber)
                break;

            bgNumber = backgroundNumbers[i];
        }

        // 필요하다면 새로 로드
        if (currentBackgroundNumber != bgNumber)
        {
            // The number is recorded before loading, so a failed load is not retried and the
            // previous texture is returned instead.
            currentBackgroundNumber = bgNumber;
            var filename = string.Format("Background{0:D3}.png", bgNumber);
            // Numbers from 1000 up use four digits: 7 gives "Background007.png", 1200 gives
            // "Background1200.png".
            if (bgNumber >= 1000)
            {
                filename = string.Format("Background{0:D4}.png", bgNumber);
            }

            // The extension is stripped because Resources paths omit it.
            string path = Path.Combine("DLC/Background/", Path.GetFileNameWithoutExtension(filename));

            var tex = Resources.Load<Texture2D>(path);
            if(tex != null)
            {
                // The old texture is unloaded only after the new one has loaded, so a failed load
                // leaves the old one in use.
                if (currentBackgroundTex != null)
                {
                    Resources.UnloadAsset(currentBackgroundTex);
                }
                currentBackgroundTex = tex;

                PrintTextureCount("BackgroundTex");
            }
        }

        return currentBackgroundTex;
    }

    public Texture GetCostumeTexture(string costumeName, string layer)
    {
        return GetCostumeTextureFromResource(costumeName, layer);
    }
    Texture GetCostumeTextureFromResource(string costumeName, string layer)
    {
        // Is it already loaded?
        if (cachedCostumes.ContainsKey(costumeName))
        {
            // A cache hit only records the layer and reuses the texture.
            cachedCostumes[costumeName].AddRef(layer);
            return cachedCostumes[costumeName].Texture;
        }

        // Binary로 파일 다루지 마시고 Texture로 다루어주세요
        string filePath = "DLC/Costume/" + costumeName;
        var tex = Resources.Load<Texture2D>(filePath);
        if (tex != null)
        {
            // Only successfully loaded textures are cached. The NotFound fallback below is neither
            // cached nor reference-counted, so removal calls for that name find no entry.
            cachedCostumes.TryAdd(costumeName, new CachedCostume(tex, layer));
            PrintTextureCount("CostumeTex");

            return tex;
        }

        // Default
        return Repository.Find<Texture>("NotFound");
    }

    public void RemoveCachedCostume(string costumeName, string layer)
    {
        // Unknown names are ignored.
        if (cachedCostumes.ContainsKey(costumeName))
        {
            var cache = cachedCostumes[costumeName];
            cache.RemoveRef(layer);

            if (cache.IsNotRefered())
            {
                cache.Clear();
                cachedCostumes.Remove(costumeName);
            }
        }
    }

    public void RemoveCachedCostumes(string layer)
    {
        // Keys are collected and removed after the loop because a dictionary cannot be changed
        // while it is being enumerated.
        List<string> removeKeys = new List<string>();
        foreach (var pair in cachedCostumes)
        {
            pair.Value.RemoveRef(layer);
            if (pair.Value.IsNotRefered())
            {
                pair.Value.Clear();
                removeKeys.Add(pair.Key);
            }
        }

        foreach (var key in removeKeys)
        {
            cachedCostumes.Remove(key);
        }

        PrintTextureCount("CostumeTex Removed");
    }

    public void RemoveAllCachedCostumes()
    {
        // Unloads every cached texture regardless of the layers still referring to it.
        foreach(var pair in cachedCostumes)
        {
            pair.Value.Clear();
        }

        cachedCostumes.Clear();
    }

    #endregion

    #region Private Methods

    int ParseStageNumber(string backgroundFileName)
    {
        // "Background" is ten characters long, so the digits start at index 10.
        // "Background012.png" (17 characters) gives "012" = 12, and a longer name such as
        // "Background1200.png" takes four digits, "1200". Names shorter than 17 characters give
        // -1.
        if (backgroundFileName.Length < "Background###.png".Length)
            return -1;

        string numString = backgroundFileName.Substring(10, 3);
        if(backgroundFileName.Length > "Background###.png".Length)
        {
            numString = backgroundFileName.Substring(10, 4);
        }
        int number = numString.ToInt(0);
        // Results that are not positive become 0, which callers skip just like -1.
        if (number <= 0)
        {
            Debug.Log("BackgroundController.ParseStageNumber(): Fail: " + backgroundFileName);
            number = 0;
        }

        return number;
    }

    void ParseBackgroundListFile()
    {
        // The list is cleared before the Loaded check, so an unloaded pack leaves it empty.
        backgroundNumbers.Clear();
        if (!backgroundPack.Loaded)
            return;

        int length = backgroundPack.FileList.Count;
        for (int i = 0; i < length; i++)
        {
            string name = backgroundPack.FileList[i];
            int number = ParseStageNumber(name);
            if (number > 0)
                backgroundNumbers.Add(number);
        }

        // Sorted so the lookup can stop at the first number above the stage.
        backgroundNumbers.Sort();
    }

    // Resource 용
    void ParseBackgroundListFileFromResource()
    {
        TextAsset assets = Resources.Load<TextAsset> ("DLC/Background/List");

        // Splitting on both CR and LF with empty entries removed handles either line ending
        // without producing blank names.
        string[] names = assets.text.Split(new char[]{'\r','\n'}, StringSplitOptions.RemoveEmptyEntries);

        backgroundNumbers.Clear();

        int length = names.Length;
        for (int i = 0; i < length; i++)
        {
            string name = names[i];
            int number = ParseStageNumber(name);
            if (number > 0)
                backgroundNumbers.Add(number);
        }

        backgroundNumbers.Sort();
    }



    Texture2D GetScratchTexture(string filename)
    {
        return GetScratchTextureFromResource(filename);
    }

    Texture2D GetScratchTextureFromResource(string filename)
    {
        string path = "DLC/Tutorial/" + filename;
        var tex = Resources.Load<Texture2D>(path);
        if (tex != null)
        {
            if (lastScratchTex != null && lastScratchTex != tex)
            {
                Resources.UnloadAsset(lastScratchTex);
            }
            lastScratchTex = tex;

            PrintTextureCount("ScratchTex");
            return lastScratchTex;
        }

        return null;
    }

    void ApplyBackgroundImage(Texture2D tex)
    {
        backgroundMaterial.SetTexture("_MainTex", tex);
        glassFrontMaterial.SetTexture("_MainTex", tex);
        // The air-blob, water and underwater shaders take the background as _BGTex, the other
        // three as _MainTex.
        airBlobMaterial.SetTexture("_BGTex", tex);
        waterMaterial.SetTexture("_BGTex", tex);
        underWaterMaterial.SetTexture("_BGTex", tex);
        stageBase01Material.SetTexture("_MainTex", tex);
    }

    void ApplyScratchTexture(Texture2D tex)
    {
        // Only the two water surfaces show the scratch overlay.
        waterMaterial.SetTexture("_ScratchTex", tex);
        underWaterMaterial.SetTexture("_ScratchTex", tex);
    }

    #endregion


    #region Loading

    void LoadDLCSet()
    {
        // Background
        ParseBackgroundListFileFromResource();

        // The list built from resources is replaced by the DLC file list when this pack is already
        // loaded; otherwise the DownloadCompleted handler replaces it later.
        backgroundPack = dlcModule.Load("Background", false);
        if (backgroundPack.Loaded)
        {
            ParseBackgroundListFile();
        }

        // Tutorial
        tutorialPack = dlcModule.Load("Tutorial", false);

        // Costume
        costumePack = dlcModule.Load("Costume", false);
    }

    #endregion


    #region Testing Functions

    void DownloadTestBackground(string testPath)
    {
        var popup = GameObjectEx.Find<UIPopupList>("MainMenu_Panel/Number_PopupList");
        // The popup value picks the image suffix, 1 by default; a value of 3 appends "_03.png" to
        // the base path.
        int val = popup.value.ToInt(1);

        string url = testPath + string.Format("_{0:D2}.png", val);

        webModule.Download(url, new WebModule.WebRequest.Callback(TestBackgroundDownloaded), false, false, "TestBackground.png", null);
    }

    void TestBackgroundDownloaded(bool isSuccess, WWW www)
    {
        if(!isSuccess)
        {
            Debug.LogError("BackgroundController.TestBackgroundDownloaded(): FAIL");
            return;
        }

        // Applies the downloaded image to every background material without touching
        // currentBackgroundTex, so the next stage start puts the stage image back.
        ApplyBackgroundImage(www.texture);
    }

    #endregion


    #region Debug

    void PrintTextureCount(string situation)
    {
    }

    #endregion
}

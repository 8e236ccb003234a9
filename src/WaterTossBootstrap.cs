/*
 * Bootstrap stage overrides that bring up the game. They load layered configuration, locale,
 * logging, debug switches and a fixed 60 fps clock. Then they register input, network, logic, view
 * and optional per-developer modules with GameSystem. Config flags such as PersonalDev, DebugMenu
 * and UseDevVariable decide which optional parts run. The developer module is found by reflection
 * from the BuildHost config value turned into a type name.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Melvezo;
using NPA;

public class WaterTossBootstrap : Bootstrap {
    public override void BeginHook() {
        
    }
    
    public override void EndHook() {
        
    }

    public override void InitializeSystem() {
        Platform.Initialize();
        GameSystem.Initialize();
    }

    public override void InitializeEnvironment() {
        // Configuration is loaded first because later steps, such as the DebugMenu checks, read
        // it.
        LoadConfigAsset();
        LocaleConfig.Initialize();
        ConfigureLogger();
        ConfigureDebugEnvironment();
        Configure60Fps();
        
        // Runs after the config, locale, logger and clock steps above.
        WaterToss.Model.Initialize();
    }

    public override void InitializeAssemblyCatalog (AssemblyCatalog catalog) {
    }

    /// <summary>
    /// Dev variable groups are registered and then filled from the config only when UseDevVariable
    /// is on.
    /// </summary>
    public override void InitializeWatcher() {
        if (GameSystem.IsConfigOn("UseDevVariable")) {
            GameSystem.Watcher.RegisterDevVariableGroups();
            GameSystem.Config.ApplyToDevVariable();
        }
    }

    public override void InitializeModule() {
        // Layers stay visible while modules are registered and are hidden again once registration
        // ends.
        UIELayerManager.SetAllVisible(visible: true, changeMainCamera: true);

        ConfigureInputModules();
        ConfigureNetworkModules();
        ConfigureLogicModules();
        ConfigureViewModules();
        ConfigurePersonalDevModules();

        // 암전효과 종료
        UIELayerManager.SetAllVisible(visible: false, changeMainCamera: true);
    }

    private void ConfigureLogger() {
        StorageLogOutput.Register(50);
        UnityLogOutput.Register();
    }    

    private void ConfigureInputModules() {
        // Registered only when no DPCModule exists yet, so a second instance is not added.
        if (GameSystem.FindModule<DPCModule>() == null)
            GameSystem.RegisterModule(new DPCModule(), ModulePriority.Default);

        GameSystem.RegisterModule(new SceneLoadModule(), ModulePriority.Default);

        var input = new InputModule();
        input.RegisterKey(KeyCode.F1);
        input.RegisterKey(KeyCode.F2);
        input.RegisterKey(KeyCode.F3);
        input.RegisterKey(KeyCode.F4);
        input.RegisterKey(KeyCode.F5);
        input.RegisterKey(KeyCode.F6);
        input.RegisterKey(KeyCode.F7);
        input.RegisterKey(KeyCode.F8);
        input.RegisterKey(KeyCode.F9);
        input.RegisterKey(KeyCode.F10);
        input.RegisterKey(KeyCode.F11);
        input.RegisterKey(KeyCode.F11);
        input.RegisterKey(KeyCode.F12);
        input.RegisterKey(KeyCode.T);
        input.RegisterKey(KeyCode.Y);
        input.RegisterKey(KeyCode.P);
        input.RegisterKey(KeyCode.Space);
        input.RegisterKey(KeyCode.F);
        input.RegisterKey(KeyCode.Break);
        input.RegisterKey(KeyCode.Escape);

        // Early priority, while every other module registered here uses Default.
        GameSystem.RegisterModule(input, ModulePriority.Early);
    }

    private void ConfigureNetworkModules() {
        var dlc = new Melvezo.Legacy.DLCModule();
        // Reads LocaleConfig, which InitializeEnvironment initializes.
        dlc.WebBasePath = LocaleConfig.CDN_BasePath;
        GameSystem.RegisterModule(dlc, ModulePriority.Default);
        GameSystem.RegisterModule(new Melvezo.Legacy.WebModule(), ModulePriority.Default);
        GameSystem.RegisterModule(new Melvezo.HttpModule(), ModulePriority.Default);

        RegisterToyModule();
    }

    private void RegisterToyModule() {
        var toy = new ToyModule();
        toy.SenderId = "YOUR_PUSH_SENDER_ID";
        toy.LoginType = NPLoginType.NPLOginTypeGameCenter;
        // Guest login is allowed only when running as an iPhone player.
        toy.AllowGuest = Application.platform == RuntimePlatform.IPhonePlayer;
        toy.AllowPushService = true;
        GameSystem.RegisterModule(toy, ModulePriority.Default);

        // Any language not listed falls back to KO_KR, the same as KR.
        var locale = LocaleConfig.Language == LocaleConfig.LanguageType.KR ? NPLocale.KO_KR :
                     LocaleConfig.Language == LocaleConfig.LanguageType.EN ? NPLocale.EN_US :
                     LocaleConfig.Language == LocaleConfig.LanguageType.TW ? NPLocale.ZH_TW :
                     LocaleConfig.Language == LocaleConfig.LanguageType.TH ? NPLocale.TH_TH :
                     LocaleConfig.Language == LocaleConfig.LanguageType.VN ? NPLocale.VI_VN :
                     LocaleConfig.Language == LocaleConfig.LanguageType.MY ? NPLocale.MS_MY :
                     LocaleConfig.Language == LocaleConfig.LanguageType.JA ? NPLocale.JA_JP :
                     NPLocale.KO_KR;
        toy.SetLocale(locale);
    }

    private void ConfigureLogicModules() {
        // Storage/Resource
        GameSystem.RegisterModule(new StorageController(), ModulePriority.Default);

        // Game Mode
        GameSystem.RegisterModule(new ModeController(), ModulePriority.Default);

        // Background
        GameSystem.RegisterModule(new BackgroundController(), ModulePriority.Default);

        // Loading
        GameSystem.RegisterModule(new LoadingController(), ModulePriority.Default);

        // Audio
        GameSystem.RegisterModule(new AudioController(), ModulePriority.Default);

        // Logic
        GameSystem.RegisterModule(new WaterTossRenderer(), ModulePriority.Default);
        GameSystem.RegisterModule(new WaterTossController(), ModulePriority.Default);
        GameSystem.RegisterModule(new IdleMessageController(), ModulePriority.Default);
        GameSystem.RegisterModule(new AchievementController(), ModulePriority.Default);
        GameSystem.RegisterModule(new MobilePlatformController(), ModulePriority.Default);
        GameSystem.RegisterModule(new TutorialController(), ModulePriority.Default);
        GameSystem.RegisterModule(new LanguageController(), ModulePriority.Default);
    }

    private void ConfigureViewModules() {
        // FPS
        GameSystem.RegisterModule(new FpsModule(), ModulePriority.Default);

        // System Message
        GameSystem.RegisterModule(new SystemMessageController(), ModulePriority.Default);

        // Transition
        GameSystem.RegisterModule(new TransitionController(), ModulePriority.Default);

        // GameStartController
        GameSystem.RegisterModule(new GameStartUIController(), ModulePriority.Default);

        // Nana
        GameSystem.RegisterModule(new NanaUIController(), ModulePriority.Default);

        // Stage Presentation
        GameSystem.RegisterModule(new StagePresentation(), ModulePriority.Default);

        // Debug
        GameSystem.RegisterModule(new DebugUIController(), ModulePriority.Default);
    }

    private void ConfigurePersonalDevModules() {
        // Stops quietly when PersonalDev is off or BuildHost is null or empty.
        if (GameSystem.IsConfigOn("PersonalDev") == false) {
            return;
        }

        var build_host = GameSystem.Config["BuildHost"];
        if (build_host.IsNullOrEmpty()) {
            return;
        }

        // Example: BuildHost "MyHost-01" becomes "Myhost", so the type looked up is
        // "MyhostDevModule".
        var hostName = this.ToCodeName(build_host);
        var assem = AssemblyCatalog.FindScriptAssembly();
        this.RegisterDevModule(assem, hostName + "DevModule");
    }

    private void RegisterDevModule(Assembly assem, string moduleName) {
        // With false, GetType returns null instead of throwing for an unknown name; the name is
        // matched as a full type name, so a type declared inside a namespace is not found this
        // way.
        var devModule_t = assem.GetType(moduleName, false);
        if (devModule_t == null) {
            return;
        }

        // Activator needs a public parameterless constructor; a type that is not an IModule gives
        // null and is skipped.
        var devModule = System.Activator.CreateInstance(devModule_t) as IModule;
        if (devModule == null) {
            return;
        }

        GameSystem.RegisterModule(devModule, ModulePriority.Default);
    }

    /// 영문 문자열 앞을 대문자, 뒤를 소문자로 변환합니다.
    /// <example>
    ///   ToCodeName(" ; an2sdf1ds333;") ==> "An2sdf1ds333"
    ///   ToCodeName("ls_3_fs3;alk?") ==> "Ls_3_fs3"
    ///   ToCodeName("3IM?$D3N \_; ") ==> "3im"
    /// </example>
    private string ToCodeName(string str) {
        // Keeps only the first run of letters, digits and underscores; with no match the input
        // stays as is, so "?;" comes back as "?;".
        var r = new Regex(@"[a-zA-Z0-9_]+");
        var m = r.Match(str);
        if (m.Success) {
            str = m.Value;
        }

        // Guards str[0] below for an empty input.
        if (str.Length < 1) {
            return string.Empty;
        }

        return char.ToUpper(str[0]) + str.ToLower().Substring(1);
    }

    /// <summary>
    /// Sources load in a fixed order: built-in, build, CommonConfig, the variant asset and, with
    /// PersonalDev on, PersonalDevConfig.
    /// </summary>
    private void LoadConfigAsset() {
        DirectiveToConfig.Apply();

        var config = GameSystem.Config;
        config.LoadBuiltInConfig();
        config.LoadBuildConfig();

        // Load Config Asset
        var commonConfig = Resources.Load<ConfigAsset>("CommonConfig");
        config.Load(commonConfig);

        // Load Variant Config Assset
        var variant = config["Variant"];
        // The asset name embeds the Variant value, so Variant "Dev" loads VariantDevConfig.
        var variantConfig = Resources.Load<ConfigAsset>("Variant" + variant + "Config");
        config.Load(variantConfig);

        // Load Personal Dev Config Asset
        if (GameSystem.IsConfigOn("PersonalDev")) {
            // A missing personal asset only logs a warning; the other loaded sources remain.
            var personalDevConfig = Resources.Load<ConfigAsset>("PersonalDevConfig");
            if (personalDevConfig != null) {
                config.Load(personalDevConfig);
            } else {
                UnityEngine.Debug.LogWarning("There exist No PersonalDevConfig.asset");
            }
        }
    }

    private void ConfigureDebugEnvironment() {
        // Key and click bindings both follow the single DebugMenu flag.
        GameSystem.CommandManager.UseKeyBind = GameSystem.IsConfigOn("DebugMenu");
        GameSystem.CommandManager.UseClickBind = GameSystem.IsConfigOn("DebugMenu");

        if (GameSystem.IsConfigCase("Variant", "Dev")) {
        }
    }

    private void Configure60Fps() {
        Application.targetFrameRate = 60;
        // captureFramerate makes game time advance exactly 1/60 s per rendered frame regardless of
        // real time, so timers such as WaterTokenArea's one-second stability window span 60
        // frames.
        Time.captureFramerate = 60;
    }
}

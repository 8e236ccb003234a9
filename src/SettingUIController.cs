/*
 * Runs the settings panel: it loads the stored options into its toggles when shown, applies audio
 * choices to MasterAudio groups right away, and writes every option back and requests a save when
 * closed. On registration it picks the tab buttons for the current language and builds the
 * language buttons. Scene objects are bound from fixed paths and UI events reach the methods
 * marked by their handler paths. Audio follows a naming split: groups whose name contains "BGM"
 * follow the BGM toggle and all other groups follow the effect toggle.
 */
using UnityEngine;
using System.Collections.Generic;

using DarkTonic.MasterAudio;
using Melvezo;
using static WaterToss.Model;


public class SettingUIController : SlidingPanelUIController
{
    /// <summary>
    /// Sent when the player picks a language other than the current one; it only carries the choice
    /// and does not itself change LocaleConfig.
    /// </summary>
    public class AskChangeLanguage : MessageBase
    {
        public LocaleConfig.LanguageType Language;
    }

    [SceneObject("UIRoot/SettingUI_Panel")]
    private UIPanel panel;

    [SceneObject("UIRoot/SettingUI_Panel/Window")]
    private GameObject windowObject;

    [SceneObject("UIRoot/SettingUI_Panel/Background_Sprite")]
    private UISprite backgroundSprite;

    [SceneObject("UIRoot/SettingUI_Panel/Stamp_Texture")]
    private UISprite stampSprite;

    [SceneObject("UIRoot/SettingUI_Panel/Toggle1_Game/Toggle")]
    private UIToggle firstToggle;

    // 1번째 탭 객체들
    [SceneObject("UIRoot/SettingUI_Panel/Toggle1_Game/BGM_Checkbox")]
    private UIToggle bgmCheckBox;

    [SceneObject("UIRoot/SettingUI_Panel/Toggle1_Game/Effect_Checkbox")]
    private UIToggle effectCheckBox;

    [SceneObject("UIRoot/SettingUI_Panel/Toggle1_Game/Vibrate_Checkbox")]
    private UIToggle vibrateCheckBox;

    [SceneObject("UIRoot/SettingUI_Panel/Toggle1_Game/Vibrate_Checkbox/Background_Sprite")]
    private UISprite vibrateBackgroundSprite;

    [SceneObject("UIRoot/SettingUI_Panel/Toggle1_Game/3_Vibrate/Label")]
    private UILabel vibrateLabel;

    [SceneObject("UIRoot/SettingUI_Panel/Toggle1_Game/PushMessage_Heart_Checkbox")]
    private UIToggle pushMessageHeartCheckBox;

    [SceneObject("UIRoot/SettingUI_Panel/Toggle1_Game/Coupon_Input")]
    private UIInput couponInput;

    [SceneObject("UIRoot/SettingUI_Panel/Toggle1_Game/KR")]
    private GameObject krReviewObj;

    // 3번째 탭 객체들
    [SceneObject("UIRoot/Toggle3_Localization/LanguageButtons")]
    private Transform languageButtonsTr;

    [SceneObject("UIRoot/Toggle3_Localization/AppVersion_Label")]
    private UILabel appVersionIdLabel;

    [SceneObject("UIRoot/Toggle4_ETC/KR")]
    private GameObject othersKrObject;

    [SceneObject("UIRoot/Toggle4_ETC/EN")]
    private GameObject othersEnObject;

    [SceneObject("UIRoot/Toggle4_ETC/EN/101_Help")]
    private Transform enHelpTransform;

    [SceneObject("UIRoot/Toggle4_ETC/EN/103_Restore")]
    private Transform enRestoreTransform;

    [SceneObject("UIRoot/Toggle4_ETC/EN/199_ResetData")]
    private GameObject enResetData;

    [Injection]
    private ToyModule toy;

    /// <summary>
    /// Keeps its own refresh state; Update keeps passing the panel to it each frame while its
    /// RefreshPanel flag is false.
    /// </summary>
    private UIObjectsInitializer uiInitializer = new UIObjectsInitializer();

    /// <summary>
    /// Greyed colours that DisableVibrate applies to the vibrate box and its label when the device
    /// cannot vibrate.
    /// </summary>
    private static readonly Color COLOR_DISABLE_BOX = ColorEx.FromInt(244, 242, 222);
    private static readonly Color COLOR_DISABLE_LABEL = ColorEx.FromInt(214, 209, 194);

    public override void Update()
    {
        // The base update runs first so the initializer sees the UI after every other update of
        // this frame.
        base.Update();

        // UI 오브젝트들을 초기화 Update가 다 끝난 시점에 처리.
        if (!this.uiInitializer.RefreshPanel)
        {
            this.uiInitializer.UpdatePanel(this.panel);
        }
    }

    #region Unity instance event

    public override void OnRegistered()
    {
        base.OnRegistered();

        // 열고 닫을 때 탭 애니메이션을 사용하기 위해 true
        InitSlidingPanel("SettingUI", this.windowObject, this.backgroundSprite, true);

        //BGM / Effect ON/OFF : 로드되어 있는 관심사별로 루프하여 돌린다.
        this.SetBGM(OptionInfo.BGM, true);
        // Applies the saved audio options to the mixer at startup, before the panel is ever
        // opened.
        this.SetEffect(OptionInfo.Effect);

        // 언어에 따른 버튼 처리
        switch (LocaleConfig.Language)
        {
            case LocaleConfig.LanguageType.KR:
                this.SetEtcKrButtons();
                break;

            case LocaleConfig.LanguageType.EN:
                this.SetEtcEnButtons();
                break;

            default:
                this.SetEtcTwButtons();
                break;
        }

        // 언어 변경 버튼 만들기
        List<Transform> languageButtons = UIObjectFactory.CreateLanguageButtons("SettingUI_Panel/Language_Button", 100f);

        for (int i = 0; i < languageButtons.Count; i++)
        {
            // Each created button goes under the language button row, passing false as
            // AttachChild's second argument.
            this.languageButtonsTr.AttachChild(languageButtons[i], false);
        }
    }

    protected override bool ClosePanel()
    {
        // If the base class refuses to close, nothing is copied or saved.
        if (!base.ClosePanel())
        {
            return false;
        }

        OptionInfo.BGM = this.bgmCheckBox.value;
        OptionInfo.Effect = this.effectCheckBox.value;
        // Without vibration support the checkbox was forced off by DisableVibrate, so skipping it
        // keeps the stored vibrate choice unchanged.
        if (SystemInfo.supportsVibration)
        {
            OptionInfo.Vibrate = this.vibrateCheckBox.value;
        }
        OptionInfo.PushMessageHeart = this.pushMessageHeartCheckBox.value;
        // The ticket push option is written as false on every close, whatever it held before.
        OptionInfo.PushMessageTicket = false;

        // 저장은 한박자 미루어서 하도록 한다.
        GameSystem.Dispatch(new StorageController.RequestSave());

        return true;
    }

    #endregion

    #region Handler

    [Handler("SettingUI")]
    void Handler_SettingUI_Layer_Enabled(UIELayerManager.Showed message)
    {
        // Only the show event refreshes; a hide event does nothing here.
        if (message.Active)
        {
            this.RefreshObjects();

            // The inner content tweens in using -1500 as its offset.
            this.BeginPanelInnerTween(true, true, -1500f);
        }
    }

    [Handler("SettingUI_Panel/Exit_Button")]
    void Handler_SettingUI_Panel_ExitButton(UIAssistant.Clicked message)
    {
        this.ClosePanel();
    }

    [Handler("SettingUI_Panel/Toggle1_Game")]
    void Handler_SettingUI_Panel_Toggle1_Game(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("StageStartUI_End");
    }

    [Handler("SettingUI_Panel/Toggle2_SNS")]
    void Handler_SettingUI_Panel_Toggle2_SNS(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("StageStartUI_End");
    }

    [Handler("SettingUI_Panel/Toggle3_ETC")]
    void Handler_SettingUI_Panel_Toggle3_ETC(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("StageStartUI_End");
    }
    [Handler("SettingUI_Panel/BGM_Checkbox")]
    void Handler_SettingUI_Panel_BGM_CheckBox(UIAssistant.StateChanged message)
    {
        // Mutes or unmutes at once, but OptionInfo is only updated when the panel closes.
        this.SetBGM(message.State);
    }

    [Handler("SettingUI_Panel/Effect_Checkbox")]
    void Handler_SettingUI_Panel_Effect_CheckBox(UIAssistant.StateChanged message)
    {
        this.SetEffect(message.State);
    }

    [Handler("SettingUI_Panel/5_CSCenter")]
    void Handler_SettingUI_Panel_CS(Melvezo.UIAssistant.Clicked msg)
    {
        Debug.Log("ShowPlate");
        this.toy.ShowPlate();
    }

    [Handler("SettingUI_Panel/Language_Button")]
    void Handler_SettingUI_Panel_LanguageButton(UIAssistant.Clicked msg)
    {
        MasterAudio.PlaySound("ButtonPressed");

        // Drops the first seven characters of the button's name and parses the rest as a language;
        // a name like "Button_EN" yields "EN". A name shorter than seven characters makes
        // Substring throw.
        string buttonName = msg.GameObject.name.Substring(7);
        LocaleConfig.LanguageType newLanguageType = buttonName.ToEnum<LocaleConfig.LanguageType>();

        // Picking the language already in use sends nothing.
        if (newLanguageType == LocaleConfig.Language)
        {
            return;
        }

        var message = new AskChangeLanguage();
        message.Language = newLanguageType;

        // Dispatched on a named channel, so whatever listens there decides whether to switch.
        GameSystem.Dispatch(message, "SettingUIController/AskChangeLanguage");
    }

    [Handler("SettingUI_Panel/Terms_Button")]
    void Handler_SettingUI_Panel_TermsButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("ButtonPressed");

        // The link comes from the localization table, so each language can open its own page.
        Application.OpenURL(Localization.Format(4237212252u));
    }

    [Handler("SettingUI_Panel/PrivatePolicy_Button")]
    void Handler_SettingUI_Panel_PrivatePolicyButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("ButtonPressed");

        Application.OpenURL(Localization.Format(3134699273u));
    }

    [Handler("SettingUI_Panel/Notice_Button")]
    void Handler_SettingUI_Panel_NoticeButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("ButtonPressed");

        Application.OpenURL(Localization.Format(12004889u));
    }

    [Handler("SettingUI_Panel/FAQ_Button")]
    void Handler_SettingUI_Panel_FAQButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("ButtonPressed");

        Application.OpenURL(Localization.Format(893560130u));
    }

    [Handler("SettingUI_Panel/Melvezo_Button")]
    void Handler_SettingUI_Panel_MelvezoButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("ButtonPressed");

        Application.OpenURL("http://studio.example/ringtoss/#ringtossCredit");

        // 홈페이지가 닫혀 있을 때를 대비하여 DebugMenu일 경우 하트를 추가해줌
        if (GameSystem.Config.GetBool("DebugMenu"))
        {
            GameInfo.HeartCount += 5;
        }
    }

    [Handler("SettingUI_Panel/EN_Help_Button")]
    void Handler_SettingUI_Panel_HelpButton(UIAssistant.Clicked message)
    {
        MasterAudio.PlaySound("ButtonPressed");

        Application.OpenURL("http://support.example");
    }

    #endregion

    #region Setting, Get

    protected void RefreshObjects()
    {
        // Hides the stamp and selects the first tab, so the panel always opens on its first tab.
        this.stampSprite.cachedGameObject.SetActive(false);
        this.firstToggle.value = true;

        this.RefreshTab1Objects();
        this.RefreshTab3Objects();
    }

    private void RefreshTab1Objects()
    {
        this.bgmCheckBox.value = OptionInfo.BGM;
        this.effectCheckBox.value = OptionInfo.Effect;
        if (SystemInfo.supportsVibration)
        {
            this.vibrateCheckBox.value = OptionInfo.Vibrate;
        }
        else
        {
            this.DisableVibrate();
        }
        this.pushMessageHeartCheckBox.value = OptionInfo.PushMessageHeart;

        // Clears any coupon text typed during an earlier visit.
        this.couponInput.value = string.Empty;
    }

    private void RefreshTab3Objects()
    {
        // AppVersionID
        if (GameSystem.Config["Variant"] != "Live")
        {
            this.appVersionIdLabel.text = string.Concat(GameSystem.Config["Version"], ' ', GameSystem.Config["Variant"]);
        }
        else
        {
            this.appVersionIdLabel.text = GameSystem.Config["Version"];
        }
    }

    private void SetBGM(bool bgmOn, bool firstLoad = false)
    {
        // Collects every audio group under the MasterAudio instance, so groups added later are
        // covered on the next call.
        MasterAudioGroup[] groups = MasterAudio.Instance.GetComponentsInChildren<MasterAudioGroup>();

        foreach (MasterAudioGroup group in groups)
        {
            // The name test is case-sensitive: a group named "bgm" is treated as an effect group.
            if (group.name.Contains("BGM"))
            {
                if (bgmOn)
                    MasterAudio.UnmuteGroup(group.name);
                else
                    MasterAudio.MuteGroup(group.name);
            }
        }
    }

    private void SetEffect(bool effectOn)
    {
        MasterAudioGroup[] groups = MasterAudio.Instance.GetComponentsInChildren<MasterAudioGroup>();

        foreach (MasterAudioGroup group in groups)
        {
            // The exact complement of SetBGM's test, so each group answers to one toggle only.
            if (!group.name.Contains("BGM"))
            {
                if (effectOn)
                    MasterAudio.UnmuteGroup(group.name);
                else
                    MasterAudio.MuteGroup(group.name);
            }
        }
    }

    private void DisableVibrate()
    {
        vibrateCheckBox.value = false;
        // Turning off the collider stops taps, so the box stays off and ClosePanel never reads a
        // player change from it.
        vibrateCheckBox.GetComponent<Collider>().enabled = false;
        vibrateBackgroundSprite.color = COLOR_DISABLE_BOX;
        vibrateLabel.color = COLOR_DISABLE_LABEL;
    }

    private void SetEtcKrButtons()
    {
        othersKrObject.SetActive(true);
        krReviewObj.SetActive(false);

        // Unity destroys the object at the end of the frame, and the field then compares equal to
        // null.
        Destroy(othersEnObject);
    }

    private void SetEtcEnButtons()
    {
        othersEnObject.SetActive(true);

        Destroy(othersKrObject);
        Destroy(krReviewObj);

        // Setting Panel을 조정한다.
        bool debugMenu = GameSystem.Config.GetBool("DebugMenu");

        var pos = this.enHelpTransform.localPosition;
        // Help and Restore each move up 100 units in local space.
        pos.y += 100f;
        this.enHelpTransform.localPosition = pos;

        pos = this.enRestoreTransform.localPosition;
        pos.y += 100f;
        this.enRestoreTransform.localPosition = pos;

        // The reset-data entry is shown only when the DebugMenu config flag is on.
        this.enResetData.SetActive(debugMenu);
    }

    private void SetEtcTwButtons()
    {
        // Removes both language-specific sets and the review object, leaving no extra buttons in
        // that tab.
        Destroy(othersKrObject);
        Destroy(othersEnObject);
        Destroy(krReviewObj);
    }

    #endregion
}

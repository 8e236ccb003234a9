/// <summary>
/// Applies a language choice from two sources, the first-run picker and a confirmed settings popup.
/// Each path sets LocaleConfig.Language, marks the language as chosen, requests a language save and
/// reloads the model.
/// </summary>
public class LanguageController : Melvezo.Module
{
    [Melvezo.Handler]
    private void Handler_GameStartUIController_LanguageSelected(GameStartUIController.LanguageSelected msg)
    {
        LocaleConfig.Language = msg.Language;
        WaterToss.Model.Localization.IsLanguageSelected = true;
        Melvezo.GameSystem.Dispatch(new StorageController.RequestLanguageSave(), null);
        WaterToss.Model.Load();
    }

    [Melvezo.Handler("SettingUIController/AskChangeLanguage")]
    private void Handler_PopupController_AskDontShowAgain(PopupController.ClosedPopupMessage msg)
    {
        // Only a Yes answer to a popup that carried an AskChangeLanguage request changes the
        // language.
        if (!msg.Yes)
        {
            return;
        }
        SettingUIController.AskChangeLanguage request = msg.RequestedMessage as SettingUIController.AskChangeLanguage;
        if (request == null)
        {
            return;
        }
        LocaleConfig.Language = request.Language;
        WaterToss.Model.Localization.IsLanguageSelected = true;
        Melvezo.GameSystem.Dispatch(new StorageController.RequestLanguageSave(), null);
        // Texts in the new language now, as after the first choice (progress saved before the reload).
        Melvezo.GameSystem.Dispatch(new StorageController.RequestSave() { Immediate = true }, null);
        WaterToss.Model.Load();
        // Formatted after Load, so the message appears in the newly chosen language.
        SystemMessageController.ShowMessage(WaterToss.Model.Localization.Format(2236557046u, new object[0]));
    }
}

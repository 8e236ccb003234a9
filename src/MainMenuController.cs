/*
 * Keeps two sliders in step with the drag and angular drag variables. When the menu is shown, each
 * slider is set to its variable's place between MinValue and MaxValue. When a slider changes, its
 * 0..1 value is mapped back into that range, stored in the variable and announced with a
 * DragValueChanged message.
 */
using UnityEngine;
using Melvezo;

/// <summary>
/// The debug main menu ("MainMenu" layer, opened by UI_Panel/MainMenu_Button): its drag sliders set
/// the water objects' drag and angular drag.
/// </summary>
public class MainMenuController : Module
{
    public class DragValueChanged : MessageBase { }

    [SceneObject("UIRoot/MainMenu_Panel/Drag_Slider")]
    UISlider dragSlider;

    [SceneObject("UIRoot/MainMenu_Panel/AngularDrag_Slider")]
    UISlider angularDragSlider;

    [Handler("MainMenu")]
    void Handler_MainMenu_Showed(UIELayerManager.Showed msg)
    {
        // The sliders are refreshed only on the showing transition.
        if (!msg.Active)
            return;
        dragSlider.value = ToSliderValue(FluidOption.Object_Drag);
        angularDragSlider.value = ToSliderValue(FluidOption.Object_AngularDrag);
    }

    [Handler("MainMenu_Panel/Drag_Slider")]
    void Handler_DragSlider(UIAssistant.SliderChanged msg)
    {
        SetFromSlider(FluidOption.Object_Drag, msg.Value);
    }

    [Handler("MainMenu_Panel/AngularDrag_Slider")]
    void Handler_AngularDragSlider(UIAssistant.SliderChanged msg)
    {
        SetFromSlider(FluidOption.Object_AngularDrag, msg.Value);
    }

    [Handler("MainMenu_Panel/Close_Button")]
    void Handler_CloseButton(UIAssistant.Clicked msg)
    {
        UIELayerManager.SetVisible("MainMenu", false);
    }

    static float ToSliderValue(FloatVariable variable)
    {
        // The fraction of the range; e.g. a range of 0..4 with value 1 gives 0.25.
        return Mathf.InverseLerp(variable.MinValue, variable.MaxValue, variable.Value);
    }

    void SetFromSlider(FloatVariable variable, float sliderValue)
    {
        float value = Mathf.Lerp(variable.MinValue, variable.MaxValue, sliderValue);
        // A value that is nearly unchanged stores nothing and sends no message.
        if (Mathf.Approximately(variable.Value, value))
            return;
        variable.Value = value;
        GameSystem.Dispatch(new DragValueChanged());
    }
}

/*
 * Debug overlay module. On registration, it publishes its two labels and texture through static
 * fields so other code can write to them, then hides those and the FPS label. Each Update writes
 * the frame rate and screen size into the FPS label when the label is enabled and the FPS module
 * reports a change.
 */
using UnityEngine;
using Melvezo;

public class DebugUIController : Module
{
	[Injection]
	private FpsModule fpsModule;

	[SceneObject("DebugUI_Panel/FPS_Label")]
	private UILabel fpsLabel;
	[SceneObject("DebugUI_Panel/Debug01_Label")]
	private UILabel debug01Label;
	[SceneObject("DebugUI_Panel/Debug02_Label")]
	private UILabel debug02Label;
	[SceneObject("DebugUI_Panel/Debug01_Texture")]
	private UITexture debug01Texture;

	/// <summary>
	/// These are only assigned in OnRegistered, so they are null until this module is registered.
	/// </summary>
	public static UILabel Debug01_Label;
	public static UILabel Debug02_Label;
	public static UITexture Debug01_Texture;

	public override void Update()
	{
		UpdateFps();
	}

	public override void OnRegistered()
	{
		Debug01_Label = debug01Label;
		Debug02_Label = debug02Label;
		Debug01_Texture = debug01Texture;

		// 디버그 라벨 비표시.
		this.debug01Texture.gameObject.SetActive(false);
		this.fpsLabel.gameObject.SetActive(false);
		this.debug01Label.gameObject.SetActive(false);
		this.debug02Label.gameObject.SetActive(false);
	}

	private void UpdateFps()
	{
		if (this.fpsLabel.enabled && this.fpsModule.FpsChanged) {
			// Produces two lines, for example "60.0" over "1920x1080", since "f1" rounds the rate
			// to one decimal.
			this.fpsLabel.text = string.Format("{0}\n{1}x{2}", this.fpsModule.Fps.ToString ("f1"), Screen.width, Screen.height);
		}
	}
}

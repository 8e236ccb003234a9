/*
 * Drives a shader-based fill gauge with an optional low-time warning. Unity's Start copies the
 * GaugeSprite texture and atlas UV rectangle into the child renderer's material. Start(duration,
 * warning) begins a run, and owners call Advance each frame. Advance fills the gauge from 0.001
 * towards 0.999 by elapsed time over duration and stops the run at the end. If a warning was asked
 * for, it turns the background red and plays a sound once, when under 5 seconds remain.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

public class TimeGauge : MonoBehaviour
{
	public UISprite GaugeSprite;

	public float Gauge => gauge;

	public bool IsStarted => isStarted;

	public bool IsWarned => isWarned;

	public float ElapsedTime => elapsedTime;

	/// <summary>
	/// This parameterless overload is the one Unity calls as its Start message. Owners call the
	/// two-argument overload.
	/// </summary>
	private void Start()
	{
		UpdateMaterial();
		SetGauge(gauge);
		Transform transform = base.transform.Find("Background_Sprite");
		if (transform != null)
		{
			backgroundSprite = transform.GetComponent<UISprite>();
		}
	}

	public void Start(float duration, bool warning = false)
	{
		isStarted = true;
		isWarned = false;
		elapsedTime = 0f;
		gauge = StartGauge;
		this.duration = duration;
		warningTime = ((!warning) ? 0f : WarningTime);
		// A near-zero duration finishes the run at once, so Advance never divides by it.
		if (duration < 0.001f)
		{
			gauge = EndGauge;
			isStarted = false;
		}
		SetGauge(gauge);
		if (backgroundSprite != null)
		{
			backgroundSprite.color = Color.white;
		}
	}

	public void Advance(float deltaTime)
	{
		if (isStarted)
		{
			elapsedTime += deltaTime;
			gauge = elapsedTime / duration;
			// For example, with a duration of 10 and 10.05 seconds elapsed, the ratio of 1.005 is
			// clamped to 0.999 and IsStarted becomes false.
			if (EndGauge < gauge)
			{
				gauge = EndGauge;
				isStarted = false;
			}
			SetGauge(gauge);
			// A warningTime of zero means no warning. With a 15-second duration, the warning fires
			// once more than 10 seconds have elapsed.
			if (0f < warningTime && !isWarned && duration - elapsedTime < warningTime)
			{
				isWarned = true;
				if (backgroundSprite != null)
				{
					backgroundSprite.color = Color.red;
				}
				MasterAudio.PlaySound("Item_Clock_Done");
			}
		}
	}

	private void UpdateMaterial()
	{
		if (GaugeSprite == null)
		{
			return;
		}
		UISpriteData atlasSprite = GaugeSprite.GetAtlasSprite();
		if (atlasSprite == null)
		{
			return;
		}
		Rect rect = new Rect(atlasSprite.x, atlasSprite.y, atlasSprite.width, atlasSprite.height);
		// This converts the atlas pixel rectangle into 0–1 texture coordinates for the shader.
		rect = NGUIMath.ConvertToTexCoords(rect, GaugeSprite.mainTexture.width, GaugeSprite.mainTexture.height);
		meshMaterial = base.GetComponentInChildren<Renderer>().material;
		meshMaterial.SetTexture("_GaugeTex", GaugeSprite.mainTexture);
		meshMaterial.SetVector("_GaugeUV", new Vector4(rect.x, rect.y, rect.width, rect.height));
	}

	private void SetGauge(float value)
	{
		// Calls made before Unity's Start, or without a GaugeSprite, change nothing.
		if (!(meshMaterial == null))
		{
			meshMaterial.SetFloat("_Gauge", value);
		}
	}

	private const float StartGauge = 0.001f;

	private const float EndGauge = 0.999f;

	private const float WarningTime = 5f;

	private Material meshMaterial;

	private UISprite backgroundSprite;

	private bool isStarted;

	private bool isWarned;

	private float elapsedTime;

	private float duration;

	private float warningTime;

	private float gauge = StartGauge;
}

/*
 * Plays a list of Spine intro scenes one after another. Awake hides any ForEditing object, loads
 * the Audioes scene additively, creates an inactive scaled child for each non-null prefab, and
 * starts the first one. While the component is enabled it is registered with GameSystem so that
 * its handlers receive messages. Each AnimationCompleted message hides the current scene and
 * starts the next one, stopping after the last. Sound and event messages are only logged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Melvezo;
using Spine.Unity;


public class SandboxIntroControl : MonoBehaviour
{
	private const string ANIM_NAME = "animation";
	private int playIndex = 0;

	public float SpineScale = 0.1f;

	public List<GameObject> SpineScenes = new List<GameObject>();
	private List<GameObject> spines = new List<GameObject>();


	// Use this for initialization
	void Awake()
	{
		GameObject forEditingObj = GameObject.Find("ForEditing");

		if (forEditingObj != null)
		{
			forEditingObj.SetActive(false);
		}

		SceneManager.LoadScene("Audioes", LoadSceneMode.Additive);

		for (int i = 0; i < SpineScenes.Count; i++)
		{
			GameObject introScene = SpineScenes[i];
			// Null entries are skipped, so indexes into spines can differ from indexes into
			// SpineScenes.
			if (introScene == null)
				continue;

			GameObject go = Instantiate(introScene);
			go.SetActive(false);
			go.transform.SetParent(transform);
			go.transform.localScale = new Vector3(SpineScale, SpineScale, 1f);

			spines.Add(go);

			SpineAssistant sa = go.GetComponent<SpineAssistant>();
			sa.LogSoundEvent = true;
		}

		PlayFirstSpine();
	}

	void OnEnable()
	{
		GameSystem.RegisterObject(this);
	}

	void OnDisable()
	{
		GameSystem.UnregisterObject(this);
	}

	[Handler]
	void Handler(SpineAssistant.AnimationCompleted msg)
	{
		// At the last scene there is nothing to advance to, so the current scene stays visible.
		if (spines.Count <= playIndex + 1)
			return;

		GameObject curScene = spines[playIndex];
		GameObject nextScene = spines[playIndex + 1];

		curScene.SetActive(false);

		nextScene.SetActive(true);
		SkeletonAnimation skeletonAnim = nextScene.GetComponent<SkeletonAnimation>();
		// Track 0 is played once without looping, the same way PlayFirstSpine does it.
		skeletonAnim.state.SetAnimation(0, ANIM_NAME, false);

		playIndex++;
	}

	[Handler]
	void Handler(SpineAssistant.SoundHappened msg)
	{
		Debug.Log($"SandboxIntroControl.Handler(SpineAssistant.SoundEvent): " + msg.SoundEvent.FullName);
	}

	[Handler]
	void Handler(SpineAssistant.EventHappened msg)
	{
		Debug.Log($"SandboxIntroControl.Handler(SpineAssistant.EventHappened): " + msg.EventName);
	}

	void PlayFirstSpine()
	{
		// With an empty list an error is logged and nothing plays.
		if (spines.Count == 0)
		{
			Debug.LogError($"SandboxIntroControl.PlayFirstSpine() : No Intro Scenes.");
			return;
		}

		GameObject firstScene = spines[0];
		firstScene.SetActive(true);

		SkeletonAnimation skeletonAnim = firstScene.GetComponent<SkeletonAnimation>();
		skeletonAnim.state.SetAnimation(0, ANIM_NAME, false);
	}
}

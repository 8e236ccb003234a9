// Stand-in for Master Audio (DarkTonic.MasterAudio): sound groups with one variation each, playlists. Keeps group volume,
// mute, pause and playing state and playlist state; nothing is heard. A sound plays for its clip's length, a blank clip
// (length 0) until it is stopped.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
	public class PlaySoundResult
	{
		public SoundGroupVariation ActingVariation;
	}

	public class MasterAudioGroup : MonoBehaviour
	{
		public float groupMasterVolume = 1f;
		public bool isMuted;
		public bool isPaused;
		public SoundGroupVariation Variation;
	}

	public class SoundGroupVariationUpdater : MonoBehaviour
	{
	}

	public class SoundGroupVariation : MonoBehaviour
	{
		public float VarVolume = 1f;
		public float Volume;
		bool playing;
		float playedTime, fadeFrom, fadeTime, fadeLeft;

		public GameObject GameObj { get { return gameObject; } }
		public MasterAudioGroup ParentGroup { get { return transform.parent != null ? transform.parent.GetComponent<MasterAudioGroup>() : null; } }
		public bool IsPlaying { get { return playing; } }

		public void Play(float volumePercentage)
		{
			playing = true;
			playedTime = 0f;
			fadeLeft = 0f;
			Volume = VarVolume * volumePercentage;
		}

		public void Stop() { playing = false; fadeLeft = 0f; }

		public void FadeOutNow(float fadeTime)
		{
			if (!playing) return;
			if (fadeTime <= 0f) { Stop(); return; }
			this.fadeTime = fadeLeft = fadeTime;
			fadeFrom = Volume;
		}

		void Update()
		{
			var group = ParentGroup;
			if (!playing || (group != null && group.isPaused)) return;
			playedTime += Time.deltaTime;
			var clip = GetComponent<AudioSource>()?.clip;
			if (clip != null && clip.length > 0f && playedTime >= clip.length) { Stop(); return; }
			if (fadeLeft > 0f)
			{
				fadeLeft -= Time.deltaTime;
				Volume = fadeFrom * Mathf.Clamp01(fadeLeft / fadeTime);
				if (fadeLeft <= 0f) Stop();
			}
		}
	}

	public class PlaylistController : MonoBehaviour
	{
		public bool isShuffle;
		public string PlaylistName;
		public int ClipIndex;
		public bool IsPlaying;
	}

	public class MasterAudio : MonoBehaviour
	{
		static MasterAudio instance;

		// The scene's Master Audio object; blank scenes carry none, so the first use makes it.
		public static MasterAudio Instance
		{
			get
			{
				if (instance == null)
				{
					instance = FindObjectOfType<MasterAudio>();
					if (instance == null)
					{
						var go = new GameObject("MasterAudio");
						DontDestroyOnLoad(go);
						instance = go.AddComponent<MasterAudio>();
					}
				}
				return instance;
			}
		}

		public static PlaylistController OnlyPlaylistController
		{
			get
			{
				var playlist = Instance.GetComponentInChildren<PlaylistController>(true);
				if (playlist == null)
				{
					var go = new GameObject("PlaylistController");
					go.transform.SetParent(Instance.transform, false);
					playlist = go.AddComponent<PlaylistController>();
				}
				return playlist;
			}
		}

		/// <summary>
		/// Unlike Master Audio, where groups are set up in the scene beforehand, a missing group is
		/// made on first use, with one variation whose clip is loaded from Resources under the
		/// group's name.
		/// </summary>
		public static MasterAudioGroup GrabGroup(string sType)
		{
			var root = Instance.transform;
			var tr = root.Find(sType);
			var group = tr != null ? tr.GetComponent<MasterAudioGroup>() : null;
			if (group != null) return group;
			var go = new GameObject(sType);
			go.transform.SetParent(root, false);
			group = go.AddComponent<MasterAudioGroup>();
			var v = new GameObject(sType);
			v.transform.SetParent(go.transform, false);
			v.AddComponent<AudioSource>().clip = Resources.Load<AudioClip>(sType);
			v.AddComponent<SoundGroupVariationUpdater>();
			group.Variation = v.AddComponent<SoundGroupVariation>();
			return group;
		}

		/// <summary>
		/// Pitch, delay, variation name, chaining and single-subscribed play are ignored and the
		/// sound starts at once, whereas Master Audio applies the pitch and the delay.
		/// </summary>
		public static PlaySoundResult PlaySound(string sType, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f, string variationName = null, bool isChaining = false, bool isSingleSubscribedPlay = false)
		{
			if (string.IsNullOrEmpty(sType)) return null;
			var group = GrabGroup(sType);
			group.Variation.Play(volumePercentage * group.groupMasterVolume * (group.isMuted ? 0f : 1f));
			return new PlaySoundResult { ActingVariation = group.Variation };
		}

		public static PlaySoundResult PlaySound3DAtVector3(string sType, Vector3 sourcePosition, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f, string variationName = null)
		{
			var result = PlaySound(sType, volumePercentage, pitch, delaySoundTime, variationName);
			if (result != null) result.ActingVariation.transform.position = sourcePosition;
			return result;
		}

		public static void StopAllOfSound(string sType) { if (!string.IsNullOrEmpty(sType)) GrabGroup(sType).Variation.Stop(); }
		public static void PauseSoundGroup(string sType) { GrabGroup(sType).isPaused = true; }
		public static void UnpauseSoundGroup(string sType) { GrabGroup(sType).isPaused = false; }
		/// <summary>
		/// Muting only zeroes the volume of sounds started afterwards; Master Audio also silences
		/// the group's sounds that are already playing.
		/// </summary>
		public static void MuteGroup(string sType) { GrabGroup(sType).isMuted = true; }
		public static void UnmuteGroup(string sType) { GrabGroup(sType).isMuted = false; }

		public static void StartPlaylist(string playlistName)
		{
			var playlist = OnlyPlaylistController;
			playlist.PlaylistName = playlistName;
			playlist.ClipIndex = 0;
			playlist.IsPlaying = true;
		}

		public static void StopPlaylist() { OnlyPlaylistController.IsPlaying = false; }
		public static void TriggerNextPlaylistClip() { var p = OnlyPlaylistController; if (p.IsPlaying) p.ClipIndex++; }
		/// <summary>
		/// Empty body, so the playlist volume never changes; Master Audio fades it to the target
		/// over fadeTime.
		/// </summary>
		public static void FadePlaylistToVolume(float targetVolume, float fadeTime) { }
	}
}

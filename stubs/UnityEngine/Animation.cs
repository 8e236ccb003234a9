// Stand-in for Unity (UnityEngine): legacy Animation, its states, clips and events; particle systems — state only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
	public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

	public class AnimationClip : Object
	{
		public AnimationClip() { name = ""; }
		public float length { get; set; }
		public WrapMode wrapMode { get; set; }
	}

	// Only passed around (AnimEventListener); legacy animation events are not raised here.
	public sealed class AnimationEvent { }

	public sealed class AnimationState
	{
		internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; }
		public AnimationClip clip { get; }
		public string name { get; set; }
		public bool enabled { get; set; }
		public float time { get; set; }
		public float speed { get; set; } = 1f;
		public WrapMode wrapMode { get; set; }
		public float length { get { return clip?.length ?? 0f; } }
	}

	// Keeps its clips and which one plays.
	public sealed class Animation : Behaviour, IEnumerable
	{
		readonly List<AnimationState> states = new List<AnimationState>();
		public AnimationClip clip { get; set; }
		public bool playAutomatically { get; set; } = true;
		public WrapMode wrapMode { get; set; }
		public bool isPlaying { get { return states.Any(s => s.enabled); } }
		public AnimationState this[string name] { get { return states.FirstOrDefault(s => s.name == name); } }
		public IEnumerator GetEnumerator() { return states.ToArray().GetEnumerator(); }
		public AnimationClip GetClip(string name) { return this[name]?.clip; }
		public void AddClip(AnimationClip clip, string newName)
		{
			states.RemoveAll(s => s.name == newName);
			states.Add(new AnimationState(clip, newName) { wrapMode = clip != null ? clip.wrapMode : WrapMode.Default });
		}
		public bool IsPlaying(string name) { return this[name]?.enabled ?? false; }
		public bool Play() { return clip != null && Play(clip.name); }
		public bool Play(string animation) { return Play(animation, PlayMode.StopSameLayer); }
		/// <summary>
		/// The play mode is ignored, so other playing states stay enabled; in Unity, StopSameLayer
		/// and StopAll stop the other animations.
		/// </summary>
		public bool Play(string animation, PlayMode mode)
		{
			var s = this[animation];
			if (s == null) return false;
			s.enabled = true;
			s.time = 0f;
			return true;
		}
		/// <summary>
		/// Both overloads play at once with no blending; Unity fades the animation in over
		/// fadeLength, which is 0.3 seconds when it is not given.
		/// </summary>
		public void CrossFade(string animation) { Play(animation); }
		public void CrossFade(string animation, float fadeLength) { Play(animation); }
		public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0f; } }
		public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; } }
	}

	// Adding one adds its renderer, as in Unity.
	[RequireComponent(typeof(ParticleSystemRenderer))]
	public sealed class ParticleSystem : Component
	{
		readonly MainModule mainModule = new MainModule();
		public bool isPlaying { get; private set; }
		public float time { get; set; }
		[Obsolete] public float emissionRate { get; set; } = 10f;
		public MainModule main { get { return mainModule; } }
		public void Play() { Play(true); }
		public void Play(bool withChildren) { isPlaying = true; if (withChildren) ForChildren(p => p.Play(false)); }
		public void Pause() { Pause(true); }
		public void Pause(bool withChildren) { isPlaying = false; if (withChildren) ForChildren(p => p.Pause(false)); }
		public void Stop() { Stop(true); }
		public void Stop(bool withChildren) { isPlaying = false; time = 0f; if (withChildren) ForChildren(p => p.Stop(false)); }
		/// <summary>
		/// Does nothing here; in Unity it removes all live particles.
		/// </summary>
		public void Clear() { }
		void ForChildren(Action<ParticleSystem> action)
		{
			foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) action(p);
		}

		public sealed class MainModule
		{
			public float duration { get; set; } = 5f;
		}
	}
	public sealed class ParticleSystemRenderer : Renderer { }
}

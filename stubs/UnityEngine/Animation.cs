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
		public float frameRate { get; set; } = 60f;
		public WrapMode wrapMode { get; set; }
		public bool legacy { get; set; } = true;
		public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
		public void AddEvent(AnimationEvent evt) { events = events.Concat(new[] { evt }).OrderBy(e => e.time).ToArray(); }
	}

	public sealed class AnimationEvent
	{
		public string functionName { get; set; } = "";
		public float time { get; set; }
		public int intParameter { get; set; }
		public float floatParameter { get; set; }
		public string stringParameter { get; set; } = "";
		public Object objectReferenceParameter { get; set; }
		public AnimationState animationState { get; internal set; }
	}

	public sealed class AnimationState
	{
		internal AnimationState(AnimationClip clip, string name) { this.clip = clip; this.name = name; }
		public AnimationClip clip { get; }
		public string name { get; set; }
		public bool enabled { get; set; }
		public float time { get; set; }
		public float speed { get; set; } = 1f;
		public float weight { get; set; }
		public int layer { get; set; }
		public WrapMode wrapMode { get; set; }
		public float length { get { return clip?.length ?? 0f; } }
		public float normalizedTime { get { return length == 0f ? 0f : time / length; } set { time = value * length; } }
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
		public int GetClipCount() { return states.Count; }
		public AnimationClip GetClip(string name) { return this[name]?.clip; }
		public void AddClip(AnimationClip clip, string newName)
		{
			RemoveClip(newName);
			states.Add(new AnimationState(clip, newName) { wrapMode = clip != null ? clip.wrapMode : WrapMode.Default });
		}
		public void RemoveClip(string clipName) { states.RemoveAll(s => s.name == clipName); }
		public bool IsPlaying(string name) { return this[name]?.enabled ?? false; }
		public bool Play() { return clip != null && Play(clip.name); }
		public bool Play(string animation) { return Play(animation, PlayMode.StopSameLayer); }
		public bool Play(string animation, PlayMode mode)
		{
			var s = this[animation];
			if (s == null) return false;
			foreach (var o in states) if (o != s) { o.enabled = false; o.weight = 0f; }
			s.enabled = true;
			s.weight = 1f;
			s.time = 0f;
			return true;
		}
		public void CrossFade(string animation) { Play(animation); }
		public void CrossFade(string animation, float fadeLength) { Play(animation); }
		public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0f; } }
		public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; } }
	}

	[RequireComponent(typeof(ParticleSystemRenderer))]
	public sealed class ParticleSystem : Component
	{
		MainModule mainModule;
		public ParticleSystem() { mainModule = new MainModule(this); }
		public bool isPlaying { get; private set; }
		public bool isPaused { get; private set; }
		public bool isStopped { get { return !isPlaying && !isPaused; } }
		public float time { get; set; }
		public int particleCount { get; private set; }
		[Obsolete] public float emissionRate { get; set; } = 10f;
		[Obsolete] public bool enableEmission { get; set; } = true;
		public MainModule main { get { return mainModule; } }
		public void Play() { Play(true); }
		public void Play(bool withChildren) { isPlaying = true; isPaused = false; if (withChildren) ForChildren(p => p.Play(false)); }
		public void Pause() { Pause(true); }
		public void Pause(bool withChildren) { if (isPlaying) { isPlaying = false; isPaused = true; } if (withChildren) ForChildren(p => p.Pause(false)); }
		public void Stop() { Stop(true); }
		public void Stop(bool withChildren) { isPlaying = isPaused = false; time = 0f; if (withChildren) ForChildren(p => p.Stop(false)); }
		public void Clear() { Clear(true); }
		public void Clear(bool withChildren) { particleCount = 0; if (withChildren) ForChildren(p => p.Clear(false)); }
		public void Emit(int count) { particleCount += count; }
		void ForChildren(Action<ParticleSystem> action)
		{
			foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) action(p);
		}

		public sealed class MainModule
		{
			readonly ParticleSystem system;
			internal MainModule(ParticleSystem system) { this.system = system; }
			public float duration { get; set; } = 5f;
			public bool loop { get; set; } = true;
			public float simulationSpeed { get; set; } = 1f;
			public bool playOnAwake { get; set; } = true;
			public int maxParticles { get; set; } = 1000;
		}
	}
	public sealed class ParticleSystemRenderer : Renderer { }
}

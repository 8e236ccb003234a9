// Stand-in for Spine runtime (Spine, Spine.Unity): skeleton animation state. Animations advance with game time and raise
// Start, Event, Complete and End; a blank skeleton's animations have length 0 and complete on the next update.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Spine
{
	public class EventData
	{
		public string Name;
		public EventData(string name) { Name = name; }
	}

	public class Event
	{
		public EventData Data;
		public float Time;
		public int Int;
		public float Float;
		public string String;
		public Event(float time, EventData data) { Time = time; Data = data; }
	}

	public class Animation
	{
		public string Name;
		public float Duration;
		public List<Event> Events = new List<Event>();
		public Animation(string name, float duration) { Name = name; Duration = duration; }
	}

	public class TrackEntry
	{
		public int TrackIndex;
		public Animation Animation;
		public bool Loop;
		public float Time;
		internal bool started, completed;
	}

	public class AnimationState
	{
		public delegate void StartEndDelegate(AnimationState state, int trackIndex);
		public delegate void EventDelegate(AnimationState state, int trackIndex, Event e);
		public delegate void CompleteDelegate(AnimationState state, int trackIndex, int loopCount);

		public event StartEndDelegate Start, End;
		public event EventDelegate Event;
		public event CompleteDelegate Complete;

		readonly Func<string, Animation> find;
		readonly List<TrackEntry> tracks = new List<TrackEntry>();

		public AnimationState(Func<string, Animation> findAnimation) { find = findAnimation; }

		public TrackEntry GetCurrent(int trackIndex)
		{
			return trackIndex < tracks.Count ? tracks[trackIndex] : null;
		}

		public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
		{
			// A name the asset lacks gives a new zero-length animation, which completes on the
			// next Update; the Spine runtime throws an ArgumentException instead.
			var animation = find(animationName) ?? new Animation(animationName, 0f);
			while (tracks.Count <= trackIndex) tracks.Add(null);
			if (tracks[trackIndex] != null) End?.Invoke(this, trackIndex);
			var entry = new TrackEntry { TrackIndex = trackIndex, Animation = animation, Loop = loop };
			tracks[trackIndex] = entry;
			return entry;
		}

		public void Update(float delta)
		{
			for (int i = 0; i < tracks.Count; i++)
			{
				var entry = tracks[i];
				if (entry == null) continue;
				if (!entry.started) { entry.started = true; Start?.Invoke(this, i); }
				if (entry.completed || tracks[i] != entry) continue;
				float duration = entry.Animation.Duration, from = entry.Time, to = from + delta;
				entry.Time = to;
				foreach (var e in entry.Animation.Events.ToArray())
				{
					float t = duration > 0f && entry.Loop ? e.Time + duration * Mathf.Floor(from / duration) : e.Time;
					if ((t > from || (from == 0f && t == 0f)) && t <= to) Event?.Invoke(this, i, e);
				}
				if (tracks[i] != entry || to < duration) continue;
				int loops = duration > 0f ? (int)(to / duration) : 1;
				if (!entry.Loop) entry.completed = true;
				else if (duration <= 0f) entry.Time = 0f;
				if (duration <= 0f || (int)(from / duration) < loops) Complete?.Invoke(this, i, loops);
			}
		}
	}
}

namespace Spine.Unity
{
	// The skeleton's animations (names, lengths, events); a blank asset has none, so every animation has length 0.
	public class SkeletonDataAsset : ScriptableObject
	{
		public List<Spine.Animation> animations = new List<Spine.Animation>();
	}

	public class SkeletonAnimation : MonoBehaviour
	{
		public SkeletonDataAsset skeletonDataAsset;
		public float timeScale = 1f;
		[NonSerialized] Spine.AnimationState animationState;

		public Spine.AnimationState state
		{
			get
			{
				if (animationState == null)
					animationState = new Spine.AnimationState(n => skeletonDataAsset != null ? skeletonDataAsset.animations.Find(a => a.Name == n) : null);
				return animationState;
			}
		}

		void Update()
		{
			state.Update(Time.deltaTime * timeScale);
		}
	}
}

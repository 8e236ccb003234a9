// Stand-in for 2D Toolkit (tk2d): sprite animation. Clips advance frames with game time, set the sprite of each
// frame, raise frame events and completion; a blank clip (no frames) has length 0 and completes on the next update.
using System;
using UnityEngine;

public class tk2dSpriteAnimationFrame
{
	public tk2dSpriteCollectionData spriteCollection;
	public int spriteId;
	public bool triggerEvent;
	public string eventInfo = "";
	public int eventInt;
	public float eventFloat;
}

public class tk2dSpriteAnimationClip
{
	public enum WrapMode { Loop, LoopSection, Once, PingPong, RandomFrame, RandomLoop, Single }

	public string name = "";
	public tk2dSpriteAnimationFrame[] frames = new tk2dSpriteAnimationFrame[0];
	public float fps = 30f;
	public WrapMode wrapMode = WrapMode.Loop;
}

public class tk2dSpriteAnimation : MonoBehaviour
{
	public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];

	public tk2dSpriteAnimationClip GetClipByName(string name)
	{
		return Array.Find(clips, c => c != null && c.name == name);
	}
}

public class tk2dSpriteAnimator : MonoBehaviour
{
	public tk2dSpriteAnimation Library;
	public int DefaultClipId;
	public bool playAutomatically;

	public event Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> AnimationCompleted;
	public event Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int> AnimationEventTriggered;

	tk2dSpriteAnimationClip current;
	float clipTime;
	int shown = -1;
	bool playing;

	public tk2dSpriteAnimationClip CurrentClip { get { return current; } }

	void Start()
	{
		if (playAutomatically && Library != null && DefaultClipId >= 0 && DefaultClipId < Library.clips.Length)
			Play(Library.clips[DefaultClipId]);
	}

	public void Play(string name)
	{
		var clip = Library != null ? Library.GetClipByName(name) : null;
		Play(clip ?? new tk2dSpriteAnimationClip { name = name });
	}

	public void Play(tk2dSpriteAnimationClip clip)
	{
		current = clip;
		clipTime = 0f;
		shown = -1;
		playing = clip != null;
		if (playing && clip.frames.Length > 0) ShowFrame(shown = 0);
	}

	void Update()
	{
		if (!playing) return;
		var clip = current;
		int count = clip.frames.Length;
		if (count == 0 || clip.fps <= 0f) { Complete(); return; }
		clipTime += Time.deltaTime * clip.fps;
		int frame = (int)clipTime;
		// Only Once and Single stop here; every other wrap mode loops from frame 0, whereas tk2d
		// plays PingPong forward and back and loops LoopSection from the clip's loop start.
		bool once = clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once || clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Single;
		if (once && frame >= count)
		{
			for (int f = shown + 1; f < count; f++) ShowFrame(f);
			Complete();
			return;
		}
		for (int f = shown + 1; f <= frame; f++)
			ShowFrame(f % count);
		shown = Math.Max(shown, frame);
	}

	void ShowFrame(int index)
	{
		var f = current.frames[index];
		var sprite = GetComponent<tk2dBaseSprite>();
		if (sprite != null && f != null)
		{
			if (f.spriteCollection != null) sprite.Collection = f.spriteCollection;
			sprite.SetSprite(f.spriteId);
		}
		if (f != null && f.triggerEvent) AnimationEventTriggered?.Invoke(this, current, index);
	}

	void Complete()
	{
		playing = false;
		AnimationCompleted?.Invoke(this, current);
	}
}

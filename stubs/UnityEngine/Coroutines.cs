// Stand-in for Unity (UnityEngine): coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class YieldInstruction { }

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour Owner;
		internal IEnumerator Routine;
		internal string MethodName;
		internal bool Done;
		internal Coroutines.Phase WaitPhase;
		internal int SuspendedFrame;
		internal object Waiting;
		internal float Until;
		internal Coroutine Parent;
		internal Coroutine() { }
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}
	public sealed class WaitForFixedUpdate : YieldInstruction { }
	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public virtual void Reset() { }
	}

	public class AsyncOperation : YieldInstruction
	{
		internal bool done;
		internal float progressValue;
		public bool isDone { get { return done; } }
		public float progress { get { return done ? 1f : progressValue; } }
		public bool allowSceneActivation { get; set; } = true;
		/// <summary>
		/// A handler added after Complete has run is never called in this stub, whereas Unity calls
		/// a handler that is added after completion at once.
		/// </summary>
		public event Action<AsyncOperation> completed;
		internal void Complete()
		{
			done = true;
			completed?.Invoke(this);
		}
	}

	internal static class Coroutines
	{
		internal enum Phase { Frame, Fixed, EndOfFrame, Child }
		static readonly List<Coroutine> running = new List<Coroutine>();

		internal static void Clear() { running.Clear(); }

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			var co = new Coroutine { Owner = owner, Routine = routine, MethodName = methodName };
			running.Add(co);
			Step(co);
			return co;
		}

		static void Step(Coroutine co)
		{
			while (true)
			{
				bool more;
				try { more = co.Routine.MoveNext(); }
				catch (Exception e) { Debug.LogException(e); more = false; }
				if (co.Done) return;
				if (!more) { Finish(co); return; }
				if (Suspend(co, co.Routine.Current)) return;
			}
		}

		// Records what the coroutine waits for; false when it may go on at once (a nested routine that already ended).
		static bool Suspend(Coroutine co, object y)
		{
			co.SuspendedFrame = Time.frameCount;
			co.Waiting = y;
			co.WaitPhase = Phase.Frame;
			switch (y)
			{
				case WaitForSeconds w: co.Until = Time.time + w.seconds; break;
				case WaitForFixedUpdate _: co.WaitPhase = Phase.Fixed; break;
				case WaitForEndOfFrame _: co.WaitPhase = Phase.EndOfFrame; break;
				case Coroutine child:
					if (child.Done) return false;
					child.Parent = co;
					co.WaitPhase = Phase.Child;
					break;
				case CustomYieldInstruction _: break;
				case IEnumerator nested:
					var c = Start(co.Owner, nested, null);
					if (c.Done) return false;
					c.Parent = co;
					co.Waiting = c;
					co.WaitPhase = Phase.Child;
					break;
			}
			return true;
		}

		static void Finish(Coroutine co)
		{
			co.Done = true;
			running.Remove(co);
			var parent = co.Parent;
			if (parent != null && !parent.Done && parent.Waiting == co) Step(parent);
		}

		static bool Ready(Coroutine co)
		{
			if (co.SuspendedFrame >= Time.frameCount) return false;
			switch (co.Waiting)
			{
				case WaitForSeconds _: return Time.time >= co.Until;
				case CustomYieldInstruction c: return !c.keepWaiting;
				case AsyncOperation a: return a.isDone;
				default: return true;
			}
		}

		internal static void Resume(Phase phase)
		{
			foreach (var co in running.ToArray())
			{
				if (co.Done || co.WaitPhase != phase) continue;
				if (phase == Phase.Frame && !Ready(co)) continue;
				Step(co);
			}
		}

		internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> which)
		{
			foreach (var co in running.Where(c => c.Owner == (object)owner && which(c)).ToList())
			{
				co.Done = true;
				running.Remove(co);
			}
		}
	}
}

/*
 * Drives a coroutine as a stack of enumerators. Begin pushes the root and takes the first step at
 * once; after that, GameSystem calls Update with each phase, or the owner calls CustomUpdate.
 * IsReady checks the phase against what the chore waits on, and Step advances the top enumerator,
 * pushing nested ones, popping finished ones and stopping on an awaited chore or a wait object. A
 * generation counter, bumped by Begin and Cancel, lets Step notice when it was cancelled or
 * restarted during MoveNext. ChoreBase builds a chore from Start, with End as the callback that
 * runs when it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// A coroutine run by GameSystem each frame. Its first step runs at once on Execute. Yield
    /// null or WaitFor.Update() for the next frame, WaitFor.FixedUpdate()/OnDisplaying() for the
    /// next fixed step / end of frame; an IEnumerator (WaitFor.Seconds, a signal, a method) runs
    /// inline until it ends; a Chore is started if it never ran and is waited for;
    /// ChoreInstruction.BreakAllChain() ends the chore.
    /// </summary>
    public class Chore
    {
        internal enum Phase { Update, FixedUpdate, LateUpdate, Custom }

        Func<IEnumerator> factory;
        IEnumerator enumerator;
        /// <summary>
        /// Nested enumerators, innermost last.
        /// </summary>
        List<IEnumerator> stack = new List<IEnumerator>();
        /// <summary>
        /// What the chore parked on: a Chore, a ChoreWait or another yielded object; null means the
        /// next frame.
        /// </summary>
        object waiting;
        /// <summary>
        /// Keeps a chore from taking a second step in the frame it already stepped, such as the
        /// frame it began in.
        /// </summary>
        int steppedFrame;
        int generation;
        bool custom;
        bool started;
        /// <summary>
        /// Set once the chore is in GameSystem's list; it is not cleared here.
        /// </summary>
        internal bool InList;
        internal Action<Chore> Ended;

        public bool IsExecuting { get; private set; }

        public static Chore Create(Func<IEnumerator> factory)
        {
            var chore = new Chore();
            chore.factory = factory;
            return chore;
        }

        /// <summary>
        /// A restart reuses this same enumerator object, which is not reset here.
        /// </summary>
        public static Chore Create(IEnumerator enumerator)
        {
            var chore = new Chore();
            chore.enumerator = enumerator;
            return chore;
        }

        public static Chore Execute(Func<IEnumerator> factory)
        {
            return Create(factory).Execute();
        }

        public static Chore Execute(IEnumerator enumerator)
        {
            return Create(enumerator).Execute();
        }

        public static Chore Execute<T>(Func<T, IEnumerator> factory, T arg)
        {
            return Create(() => factory(arg)).Execute();
        }

        /// <summary>
        /// Starts the chore unless it is running; a chore made from a method starts the method anew.
        /// </summary>
        public Chore Execute()
        {
            if (!IsExecuting)
                Begin(false);
            return this;
        }

        /// <summary>
        /// Starts the chore outside GameSystem's drive: its owner advances it with CustomUpdate.
        /// </summary>
        public void CustomExecute()
        {
            if (!IsExecuting)
                Begin(true);
        }

        public void CustomUpdate()
        {
            if (IsExecuting && custom)
                Update(Phase.Custom);
        }

        public void Cancel()
        {
            if (!IsExecuting)
                return;
            // The new generation makes a Step that is in progress return without touching the
            // stack.
            generation++;
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                var signal = stack[i] as ChoreSignal;
                // Sharable signals are left as they are.
                if (signal != null && !signal.IsSharable)
                    signal.Cancel();
            }
            // Ended runs on cancel as well as on a normal end.
            Finish();
        }

        /// <summary>
        /// Stops the chore and forgets that it ran, so waiting on it starts it again.
        /// </summary>
        public void Reset()
        {
            Cancel();
            // With started false, a chore that yields this one starts it again.
            started = false;
            waiting = null;
        }

        void Begin(bool custom_)
        {
            IEnumerator e = factory != null ? factory() : enumerator;
            generation++;
            started = true;
            custom = custom_;
            stack.Clear();
            waiting = null;
            // A null enumerator leaves the chore started but not executing, and Ended is not
            // called.
            if (e == null)
                return;

            stack.Add(e);
            IsExecuting = true;
            // Custom chores are never put in GameSystem's list.
            if (!custom && !InList)
            {
                InList = true;
                GameSystem.AddChore(this);
            }
            Step();
        }

        void Finish()
        {
            stack.Clear();
            waiting = null;
            IsExecuting = false;
            if (Ended != null)
            {
                try
                {
                    Ended(this);
                }
                catch (Exception e)
                {
                    // An exception from Ended is logged and does not stop the caller.
                    Debug.LogException(e);
                }
            }
        }

        internal void Update(Phase phase)
        {
            if (!IsExecuting || !IsReady(phase))
                return;
            Step();
        }

        bool IsReady(Phase phase)
        {
            if (phase == Phase.Custom)
            {
                // The custom drive ignores frames and wait kinds; it waits only on an awaited
                // chore.
                var awaited = waiting as Chore;
                return awaited == null || !awaited.IsExecuting;
            }

            if (waiting is Chore)
                return phase == Phase.Update && !((Chore)waiting).IsExecuting;
            if (waiting == ChoreWait.FixedUpdateWait)
                return phase == Phase.FixedUpdate;
            if (waiting == ChoreWait.OnDisplayingWait)
                return phase == Phase.LateUpdate;
            // Null, UpdateWait or any other object waits for a later frame; e.g. begun in frame
            // 10, the chore steps again in frame 11.
            return phase == Phase.Update && steppedFrame < GameSystem.FrameCount;
        }

        void Step()
        {
            steppedFrame = GameSystem.FrameCount;
            waiting = null;
            int gen = generation;
            while (true)
            {
                if (stack.Count == 0)
                {
                    Finish();
                    return;
                }

                IEnumerator top = stack[stack.Count - 1];
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    // If the failing step had already cancelled or restarted the chore, the new
                    // run is left alone.
                    if (gen == generation)
                        Finish();
                    return;
                }
                // Cancelled or restarted from within.
                if (gen != generation)
                    return;

                if (!moved)
                {
                    // Popping resumes the parent enumerator in the same loop.
                    stack.RemoveAt(stack.Count - 1);
                    continue;
                }

                object current = top.Current;
                if (current is ChoreInstruction)
                {
                    // Any ChoreInstruction ends the whole chore, nested enumerators included.
                    Finish();
                    return;
                }

                var chore = current as Chore;
                if (chore != null && chore != this)
                {
                    // An awaited chore that never ran is started here; if it ends within its first
                    // step, this chore carries on at once.
                    if (!chore.started)
                        chore.Execute();
                    // The awaited chore's first step may have cancelled or restarted this one.
                    if (gen != generation)
                        return;
                    if (!chore.IsExecuting)
                        continue;
                    waiting = chore;
                    return;
                }

                var nested = current as IEnumerator;
                if (nested != null)
                {
                    stack.Add(nested);
                    continue;
                }

                waiting = current;
                return;
            }
        }
    }

    public abstract class ChoreBase
    {
        Chore chore;

        public abstract IEnumerator Start();

        /// <summary>
        /// Called when the chore ends or is cancelled.
        /// </summary>
        public virtual void End(Chore chore) { }

        public bool IsExecuting { get { return chore != null && chore.IsExecuting; } }

        public Chore Execute()
        {
            // A running chore is returned as it is; otherwise each call makes a new chore from
            // Start.
            if (IsExecuting)
                return chore;
            chore = Chore.Create(Start);
            chore.Ended = End;
            return chore.Execute();
        }

        public void Cancel()
        {
            if (chore != null)
                chore.Cancel();
        }
    }

    public sealed class ChoreInstruction
    {
        static readonly ChoreInstruction breakAllChain = new ChoreInstruction();

        ChoreInstruction() { }

        /// <summary>
        /// Yielded, ends the whole chore, nested enumerators included.
        /// </summary>
        public static ChoreInstruction BreakAllChain()
        {
            return breakAllChain;
        }
    }

    public sealed class ChoreWait
    {
        internal static readonly ChoreWait UpdateWait = new ChoreWait();
        internal static readonly ChoreWait FixedUpdateWait = new ChoreWait();
        internal static readonly ChoreWait OnDisplayingWait = new ChoreWait();

        ChoreWait() { }
    }

    public static class ChoreExtension
    {
        public static void CancelAll(this List<Chore> chores)
        {
            // Cancelling from a copy lets the list change during the loop.
            var copy = chores.ToArray();
            for (int i = 0; i < copy.Length; i++)
            {
                if (copy[i] != null)
                    copy[i].Cancel();
            }
        }
    }

    public static class Smart
    {
        /// <summary>
        /// Cancels the chore and clears the reference.
        /// </summary>
        public static void Cleanup(ref Chore chore)
        {
            if (chore != null)
                chore.Cancel();
            chore = null;
        }
    }
}

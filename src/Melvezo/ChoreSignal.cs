/*
 * Provides the objects a chore yields to pause itself. A ChoreSignal answers MoveNext with true
 * while it is neither triggered nor cancelled, so a caller that keeps stepping it while MoveNext
 * is true stays parked until Trigger or Cancel. The message and reply subclasses register with
 * GameSystem.Dispatcher in their constructors, trigger from their handlers, and in Cancel remove
 * that registration before setting the base flag. WaitFor gathers factories for these signals and
 * for timed and frame waits. WaitForReturn steps an iterator of ChoreReturn<T>, handing out each
 * control instruction as Current and stopping at the first value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Something a chore can wait for: yielded, it holds the chore until triggered or cancelled.
    /// A sharable signal may be awaited by several chores, so cancelling a chore leaves it alone.
    /// </summary>
    public class ChoreSignal : IEnumerator
    {
        public bool IsTriggered { get; private set; }
        public bool IsCanceled { get; private set; }
        public bool IsSharable { get; protected set; }

        /// <summary>
        /// Only sets the flag; nothing clears it again, since Reset does nothing.
        /// </summary>
        public virtual void Trigger()
        {
            IsTriggered = true;
        }

        public virtual void Cancel()
        {
            IsCanceled = true;
        }

        /// <summary>
        /// False means "done waiting": after Trigger or Cancel the first MoveNext already returns
        /// false.
        /// </summary>
        public bool MoveNext()
        {
            return !IsTriggered && !IsCanceled;
        }

        /// <summary>
        /// A no-op, so a finished signal cannot be rearmed; a new wait needs a new object.
        /// </summary>
        public void Reset() { }

        /// <summary>
        /// Always null: the signal itself is the thing waited on and carries no further
        /// instruction.
        /// </summary>
        public object Current { get { return null; } }
    }

    /// <summary>
    /// Sends the request and triggers when its reply arrives; cancelled at once when nobody took the request.
    /// </summary>
    public class ChoreSignalReply<T> : ChoreSignal where T : RequestBase
    {
        public T Request;

        /// <summary>
        /// Request is stored before sending so Cancel can name it later. The request is sent here,
        /// at construction, not when the signal is yielded.
        /// </summary>
        public ChoreSignalReply(T req, object filter = null)
        {
            Request = req;
            // On failure this calls base.Cancel directly, which skips the override's
            // CancelReplyHandler and only sets IsCanceled.
            if (!GameSystem.Dispatcher.Request(req, OnReply, filter))
                base.Cancel();
        }

        /// <summary>
        /// The argument is ignored; the handler only triggers.
        /// </summary>
        void OnReply(T req)
        {
            Trigger();
        }

        /// <summary>
        /// OnReply here builds a delegate equal to the registered one (same target and method),
        /// which is what is passed to CancelReplyHandler.
        /// </summary>
        public override void Cancel()
        {
            GameSystem.Dispatcher.CancelReplyHandler(Request, OnReply);
            base.Cancel();
        }
    }

    public class ChoreSignalMessage<T> : ChoreSignal where T : MessageCore
    {
        public T Message;
        /// <summary>
        /// filter and desc are kept so Cancel hands Unregister exactly what Register got.
        /// </summary>
        object filter;
        HandlerDesc desc;

        /// <summary>
        /// priority is an int defaulting to HandlerPriority.Default, i.e. 3000; the WaitFor
        /// overload with HandlerPriority casts its value into it.
        /// </summary>
        public ChoreSignalMessage(object filter = null, int priority = (int)HandlerPriority.Default)
        {
            this.filter = filter;
            // Once is true, so by HandlerDesc's rule the dispatcher drops this handler before
            // calling it, and it sees at most one message.
            desc = HandlerDesc.From(priority, ChoreScheme.MultipleManaged, DispatchDirection.Both, true);
            GameSystem.Dispatcher.Register(typeof(T), new Action<T>(Handler), filter, desc);
        }

        void Handler(T msg)
        {
            // Message is set before Trigger so whoever resumes on the trigger can already read it.
            Message = msg;
            Trigger();
        }

        public override void Cancel()
        {
            // new Action<T>(Handler) equals the registered delegate by target and method, though
            // it is a different object.
            GameSystem.Dispatcher.Unregister(typeof(T), new Action<T>(Handler), filter, desc);
            base.Cancel();
        }
    }

    /// <summary>
    /// Waits for whichever message comes first; only its field is set.
    /// </summary>
    public class ChoreSignalMessages<T1, T2> : ChoreSignal where T1 : MessageCore where T2 : MessageCore
    {
        public T1 Message1;
        public T2 Message2;
        /// <summary>
        /// One undo closure per Listen call; both the first message and Cancel run them all.
        /// </summary>
        protected List<Action> unregisters = new List<Action>();

        public ChoreSignalMessages(object filter1 = null, object filter2 = null)
        {
            Listen<T1>(m => Message1 = m, filter1);
            Listen<T2>(m => Message2 = m, filter2);
        }

        /// <summary>
        /// Protected so the three-message subclass can add its third kind to the same unregisters
        /// list.
        /// </summary>
        protected void Listen<T>(Action<T> store, object filter) where T : MessageCore
        {
            var desc = HandlerDesc.From(HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Both, true);
            Action<T> handler = null;
            handler = msg =>
            {
                // Guards against a second message arriving in the same dispatch or after Cancel,
                // so only the first message's field is ever set.
                if (IsTriggered || IsCanceled)
                    return;
                store(msg);
                // Every listener is removed before Trigger, so the other kinds stop being
                // delivered to this signal.
                UnregisterAll();
                Trigger();
            };
            GameSystem.Dispatcher.Register(typeof(T), handler, filter, desc);
            // The dispatcher is captured now, so the undo goes to the one registered with even if
            // GameSystem.Dispatcher is replaced later.
            var dispatcher = GameSystem.Dispatcher;
            unregisters.Add(() => dispatcher.Unregister(typeof(T), handler, filter, desc));
        }

        void UnregisterAll()
        {
            foreach (var unregister in unregisters)
                unregister();
            // Clearing makes a second UnregisterAll, say Cancel after a message already won, do
            // nothing.
            unregisters.Clear();
        }

        public override void Cancel()
        {
            UnregisterAll();
            base.Cancel();
        }
    }

    public class ChoreSignalMessages<T1, T2, T3> : ChoreSignalMessages<T1, T2> where T1 : MessageCore where T2 : MessageCore where T3 : MessageCore
    {
        public T3 Message3;

        /// <summary>
        /// The base registers T1 and T2 first; T3 joins the same list, so whichever of the three
        /// arrives first wins.
        /// </summary>
        public ChoreSignalMessages(object filter1 = null, object filter2 = null, object filter3 = null) : base(filter1, filter2)
        {
            Listen<T3>(m => Message3 = m, filter3);
        }
    }

    /// <summary>
    /// The end time is fixed at construction from Time.time, Unity's scaled game time. Created at
    /// 10.0 with 2.5 seconds, MoveNext stays true until Time.time reaches 12.5; zero or negative
    /// seconds finish on the first MoveNext.
    /// </summary>
    class ChoreWaitSeconds : IEnumerator
    {
        float endTime;

        public ChoreWaitSeconds(float seconds)
        {
            endTime = Time.time + seconds;
        }

        public bool MoveNext()
        {
            return Time.time < endTime;
        }

        public void Reset() { }

        public object Current { get { return null; } }
    }

    public static class WaitFor
    {
        /// <summary>
        /// Seconds of game time from now.
        /// </summary>
        public static IEnumerator Seconds(float seconds)
        {
            // The countdown starts when Seconds is called, not when the result is yielded.
            return new ChoreWaitSeconds(seconds);
        }

        public static ChoreWait Update()
        {
            return ChoreWait.UpdateWait;
        }

        public static ChoreWait FixedUpdate()
        {
            return ChoreWait.FixedUpdateWait;
        }

        /// <summary>
        /// The end of this frame, after every Update.
        /// </summary>
        public static ChoreWait OnDisplaying()
        {
            return ChoreWait.OnDisplayingWait;
        }

        /// <summary>
        /// Each call registers a handler at once, so a message sent between this call and the yield
        /// is still caught.
        /// </summary>
        public static ChoreSignalMessage<T> Message<T>(object filter = null) where T : MessageCore
        {
            return new ChoreSignalMessage<T>(filter);
        }

        public static ChoreSignalMessage<T> Message<T>(object filter, HandlerPriority priority) where T : MessageCore
        {
            return new ChoreSignalMessage<T>(filter, (int)priority);
        }

        public static ChoreSignalMessages<T1, T2> Messages<T1, T2>(object filter1 = null, object filter2 = null) where T1 : MessageCore where T2 : MessageCore
        {
            return new ChoreSignalMessages<T1, T2>(filter1, filter2);
        }

        public static ChoreSignalMessages<T1, T2, T3> Messages<T1, T2, T3>(object filter1 = null, object filter2 = null, object filter3 = null) where T1 : MessageCore where T2 : MessageCore where T3 : MessageCore
        {
            return new ChoreSignalMessages<T1, T2, T3>(filter1, filter2, filter3);
        }

        /// <summary>
        /// Waits for any of the kinds added with Kind&lt;T&gt;(), until Expire's period.
        /// </summary>
        public static WaitForMessages Messages()
        {
            return new WaitForMessages();
        }

        /// <summary>
        /// Sends req immediately; if the dispatcher refuses it, the returned signal is already
        /// cancelled.
        /// </summary>
        public static ChoreSignalReply<T> Reply<T>(T req, object filter = null) where T : RequestBase
        {
            return new ChoreSignalReply<T>(req, filter);
        }

        public static WaitForReturn<T> Return<T>(IEnumerator<ChoreReturn<T>> enumerator)
        {
            return new WaitForReturn<T>(enumerator);
        }
    }

    /// <summary>
    /// Runs an enumerator of ChoreReturn: its controls are waited for, its first value ends it.
    /// </summary>
    public class WaitForReturn<T> : IEnumerator
    {
        IEnumerator<ChoreReturn<T>> enumerator;
        object current;

        public T Value;
        public bool HasValue;

        public WaitForReturn(IEnumerator<ChoreReturn<T>> enumerator)
        {
            this.enumerator = enumerator;
        }

        /// <summary>
        /// current is cleared first so a finished enumerator exposes null. Once HasValue is set,
        /// the inner iterator is not stepped again. An iterator that ends without a value returns
        /// false with HasValue false and Value left at default.
        /// </summary>
        public bool MoveNext()
        {
            current = null;
            if (HasValue || !enumerator.MoveNext())
                return false;

            var ret = enumerator.Current;
            if (ret.HasValue)
            {
                Value = ret.Value;
                HasValue = true;
                return false;
            }
            // Trace: an iterator yields ChoreReturn.WaitFor.Seconds(1), then
            // ChoreReturn.Return(5). The first MoveNext returns true with Current a
            // ChoreWaitSeconds; the second sets Value 5, HasValue true and returns false.
            current = ret.Instruction;
            return true;
        }

        public void Reset() { }

        public object Current { get { return current; } }
    }

    /// <summary>
    /// Non-generic so iterators can yield a control without naming T; the implicit operator on
    /// ChoreReturn&lt;T&gt; converts it.
    /// </summary>
    public class ChoreReturn
    {
        public object Instruction;

        public static ChoreReturn<T> Return<T>(T value)
        {
            var ret = new ChoreReturn<T>();
            ret.Value = value;
            ret.HasValue = true;
            return ret;
        }

        public static ChoreReturn Control(object instruction)
        {
            var ret = new ChoreReturn();
            ret.Instruction = instruction;
            return ret;
        }

        /// <summary>
        /// Mirrors the outer WaitFor but wraps each wait in Control; the outer class is named in
        /// full because this nested name hides it.
        /// </summary>
        public static class WaitFor
        {
            public static ChoreReturn Seconds(float seconds) { return Control(Melvezo.WaitFor.Seconds(seconds)); }
            public static ChoreReturn Update() { return Control(Melvezo.WaitFor.Update()); }
            public static ChoreReturn FixedUpdate() { return Control(Melvezo.WaitFor.FixedUpdate()); }
            public static ChoreReturn OnDisplaying() { return Control(Melvezo.WaitFor.OnDisplaying()); }
        }
    }

    public struct ChoreReturn<T>
    {
        public T Value;
        public bool HasValue;
        public object Instruction;

        /// <summary>
        /// Copies only Instruction, leaving HasValue false, so WaitForReturn treats the result as a
        /// wait rather than a value.
        /// </summary>
        public static implicit operator ChoreReturn<T>(ChoreReturn control)
        {
            var ret = new ChoreReturn<T>();
            ret.Instruction = control.Instruction;
            return ret;
        }
    }
}

/*
 * Routes each message to the handlers registered for its type. Register wraps each handler
 * delegate in a DispatchHandlerBase chosen by the delegate's type and keeps the list sorted by
 * priority. Handle walks a copy of that list, asks each entry whether it accepts the dispatch's
 * filter and direction, and stops at the first entry that consumes the message. A removed entry is
 * marked so that a dispatch already under way skips it, and its Destroy is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
    public interface IHandlerGroup
    {
        bool Register(object handler, object filter, HandlerDesc desc);
        bool Unregister(object handler, object filter, HandlerDesc desc);
        bool IsRegistered(object handler, object filter, HandlerDesc desc);
        bool UnregisterAllByFilter(object filter);
        /// <summary>
        /// Returns true when at least one handler received the message.
        /// </summary>
        bool Handle(MessageCore msg, DispatchDirection direction);
        void Dump(object filter = null);
    }

    /// <summary>
    /// The handlers of one message type, in priority order. A handler without a filter gets every
    /// dispatch; one with a filter only dispatches of an equal filter. A chain handler returning
    /// true consumes the message: later handlers do not see it.
    /// </summary>
    public class HandlerGroup<T> : IHandlerGroup where T : MessageCore
    {
        private List<DispatchHandlerBase> handlers = new List<DispatchHandlerBase>();

        public HandlerGroup() { }

        public bool Register(object handler, object filter, HandlerDesc desc)
        {
            DispatchHandlerBase entry;
            // Func<T, bool> becomes a chain handler, Func<T, IEnumerator> a chore handler and
            // Action<T> an action handler; any other object is refused with false.
            if (handler is Func<T, bool>)
                entry = new ChainDispatchHandler<T>();
            else if (handler is Func<T, IEnumerator>)
                entry = new ChoreDispatchHandler<T>();
            else if (handler is Action<T>)
                entry = new ActionDispatchHandler<T>();
            else
                return false;

            if (!entry.Setup(handler, filter, desc))
                return false;

            int index = handlers.Count;
            // Lower priority values run first, and equal ones keep registration order: with
            // priorities [0, 0, 5], a new 0 is inserted at index 2. No check for an equal entry is
            // made, so registering the same handler twice adds two entries.
            while (index > 0 && handlers[index - 1].Desc.Priority > desc.Priority)
                index--;
            handlers.Insert(index, entry);
            return true;
        }

        public bool Unregister(object handler, object filter, HandlerDesc desc)
        {
            // Only the first entry matching handler, filter and priority is removed.
            int index = Find(handler, filter, desc);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public bool IsRegistered(object handler, object filter, HandlerDesc desc)
        {
            return Find(handler, filter, desc) >= 0;
        }

        public bool UnregisterAllByFilter(object filter)
        {
            bool removed = false;
            for (int i = handlers.Count - 1; i >= 0; i--)
            {
                // Equals(null, null) is true, so a null filter removes every unfiltered handler;
                // walking backwards keeps RemoveAt from shifting entries not yet checked.
                if (Equals(handlers[i].Filter, filter))
                {
                    RemoveAt(i);
                    removed = true;
                }
            }
            return removed;
        }

        public bool Handle(MessageCore msg, DispatchDirection direction)
        {
            if (handlers.Count == 0)
                return false;

            // Handlers added or removed by a handler take effect from the next dispatch; removed
            // ones are skipped at once.
            var snapshot = handlers.ToArray();
            bool handled = false;
            for (int i = 0; i < snapshot.Length; i++)
            {
                var entry = snapshot[i];
                if (entry.IsRemoved || !entry.Accepts(msg.Filter, direction))
                    continue;

                // A once-only handler is removed before it runs, so a dispatch it starts from
                // inside itself does not reach it again.
                if (entry.Desc.Once)
                    Remove(entry);

                // handled is set before the call, so a handler that throws still counts as having
                // received the message; its exception is logged and the loop continues.
                handled = true;
                if (entry.Desc.Debug)
                    Debug.Log("HandlerGroup.Handle(): " + typeof(T).Name + " => " + entry.Dump());

                bool consumed = false;
                try
                {
                    consumed = entry.Handle(msg);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                if (consumed)
                    break;
            }
            return handled;
        }

        public void Dump(object filter = null)
        {
            for (int i = 0; i < handlers.Count; i++)
            {
                if (filter == null || Equals(handlers[i].Filter, filter))
                    Debug.Log("    " + (handlers[i].Filter ?? "(all)") + ": " + handlers[i].Dump());
            }
        }

        private int Find(object handler, object filter, HandlerDesc desc)
        {
            for (int i = 0; i < handlers.Count; i++)
            {
                if (handlers[i].IsSame(handler, filter, desc))
                    return i;
            }
            return -1;
        }

        private void Remove(DispatchHandlerBase entry)
        {
            int index = handlers.IndexOf(entry);
            if (index >= 0)
                RemoveAt(index);
        }

        private void RemoveAt(int index)
        {
            var entry = handlers[index];
            handlers.RemoveAt(index);
            // The flag lets a Handle call already walking its snapshot skip this entry.
            entry.IsRemoved = true;
            entry.Destroy();
        }
    }

    public abstract class DispatchHandlerBase
    {
        public HandlerDesc Desc;
        public object Filter;
        public bool IsChore { get; protected set; }
        internal bool IsRemoved;

        public bool Setup(object handler, object filter, HandlerDesc desc)
        {
            this.Filter = filter;
            this.Desc = desc;
            return SetHandler(handler);
        }

        public bool Accepts(object filter, DispatchDirection direction)
        {
            // An unfiltered handler accepts any filter; a filtered one needs Filter.Equals to hold
            // for the dispatch's filter.
            if (this.Filter != null && !this.Filter.Equals(filter))
                return false;
            // Both on either side matches any direction; otherwise the two directions must be
            // equal.
            return Desc.Direction == DispatchDirection.Both || direction == DispatchDirection.Both || Desc.Direction == direction;
        }

        public bool IsSame(object handler, object filter, HandlerDesc desc)
        {
            // Only Priority is compared among the HandlerDesc fields.
            return Desc.Priority == desc.Priority && Equals(this.Filter, filter) && CompareHandler(handler);
        }

        public virtual void Destroy() { }

        /// <summary>
        /// Returns true when the message is consumed.
        /// </summary>
        public abstract bool Handle(object msg);
        public abstract string Dump();
        protected abstract bool SetHandler(object handler);
        protected abstract bool CompareHandler(object handler);
    }

    public class ActionDispatchHandler<T> : DispatchHandlerBase where T : MessageCore
    {
        Action<T> handler;

        public override bool Handle(object msg)
        {
            // as T gives null for a message of another type.
            handler(msg as T);
            // Action handlers never consume, so later handlers always see the message.
            return false;
        }

        public override string Dump()
        {
            // A method without a declaring type prints as just its name after the dot.
            return handler.Method.DeclaringType?.Name + "." + handler.Method.Name + " / " + Desc.Priority;
        }

        protected override bool SetHandler(object handler_)
        {
            handler = handler_ as Action<T>;
            return handler != null;
        }

        protected override bool CompareHandler(object handler_)
        {
            // Delegate equality checks both method and target, so a freshly made delegate for the
            // same instance method matches.
            return handler.Equals(handler_);
        }
    }
}

/*
 * Supplies IEnumerator wait conditions for chores: each MoveNext returns true while the wait
 * should go on and false once its condition holds, and Current is always null. The time, WWW and
 * AsyncOperation waits poll a deadline or an isDone flag. The message waits register handlers with
 * the dispatcher from Cord.GetCurrentDispatcher when they are built, or when Kind is called for
 * the non-generic WaitForMessages. In the multi-message waits, the first handler to run records
 * its message, marks the wait finished and unregisters the others. The signal waits scan a list of
 * ChoreSignal objects for IsTriggered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Base for waits that a callback finishes: a subclass sets Finished and the next MoveNext
    /// returns false. Subclasses that poll some other state override MoveNext instead.
    /// </summary>
    public class WaitForEnumerator : IEnumerator
    {
        /// <summary>
        /// Set by subclass handlers and never cleared here, because Reset does nothing.
        /// </summary>
        protected Boolean Finished;
        
        public WaitForEnumerator()
        {
        }
        
        public virtual Boolean MoveNext()
        {
            return !Finished;
        }

        public void Reset()
        {
        }

        public object Current
        {
            get { return null; }
        }
    }

    public class WaitForTime : IEnumerator
    {
        /// <summary>
        /// Absolute real-time deadline fixed at construction. For example, a delay of 1.5 created
        /// at 10.0 seconds gives 11.5, so MoveNext returns true until the clock reaches 11.5.
        /// </summary>
        float expireTime;
        
        public WaitForTime(float delay)
        {
            expireTime = TimeEx.RealtimeSinceStartup + delay;
        }

        public Boolean MoveNext()
        {
            return (Time.realtimeSinceStartup < expireTime);
        }

        public void Reset()
        {
        }

        public object Current
        {
            get { return null; }
        }
    }

    // Resource Update 구현을 쉽게 하기 위한 쉬운 WaitForWWW 커스텀 클래스입니다.
    public class WaitForWWW : IEnumerator
    {
        WWW www;
        
        public WaitForWWW(WWW www_)
        {
            www = www_;
        }

        public Boolean MoveNext()
        {
            // Keeps the chore waiting until the WWW transfer finishes; isDone is read on every
            // call, so the WWW passed in must not be null.
            return !www.isDone;
        }

        public void Reset()
        {
        }

        public object Current
        {
            get { return null; }
        }
    }
    
    public class WaitForMessage<T> : WaitForEnumerator
    {
        /// <summary>
        /// The message the handler received; it stays default(T) until the handler runs.
        /// </summary>
        public T Msg;
        
        public WaitForMessage() : this(null, HandlerPriority.Default)
        {}
        
        public WaitForMessage(object name) : this(name, HandlerPriority.Default)
        {}
        
        public WaitForMessage(object name, HandlerPriority priority) : this(name, (int)priority)
        {
        }
        
        /// <summary>
        /// Registers Handler for typeof(T) on the dispatcher current at construction, so the wait
        /// has to be created where that dispatcher will deliver the message. name is the filter
        /// given to Register, and priority travels inside the HandlerDesc; the enum overloads reach
        /// this one through the int cast.
        /// </summary>
        public WaitForMessage(object name, int priority)
        {
            Dispatcher dispatcher = Cord.GetCurrentDispatcher();
            dispatcher.Register(typeof(T), new Action<T>(Handler), name,
                                HandlerDesc.From(priority, ChoreScheme.MultipleManaged, DispatchDirection.Both, true));
        }

        /// <summary>
        /// Runs on dispatch; setting Finished makes the next MoveNext return false.
        /// </summary>
        void Handler(T msg)
        {
            Msg = msg;
            Finished = true;
        }
    }
    
    public class WaitForMessages<T1, T2> : WaitForEnumerator
    {
        public T1 Msg1;
        public T2 Msg2;
        
        /// <summary>
        /// The filters are kept so that UnregisterHandler can be called with the same filter,
        /// priority and direction used at registration.
        /// </summary>
        object name1;
        object name2;
        /// <summary>
        /// Kept so the later unregister calls go to the dispatcher used for registration, even if
        /// the current dispatcher has changed by then.
        /// </summary>
        Dispatcher dispatcher;
                
        public WaitForMessages() : this(null, null)
        {}

        public WaitForMessages(object name1_, object name2_)
        {
            name1 = name1_;
            name2 = name2_;
            
            dispatcher = Cord.GetCurrentDispatcher();
            
            dispatcher.RegisterHandler(new Action<T1>(Handler1), name1, HandlerPriority.Default, DispatchDirection.Both, true);
            dispatcher.RegisterHandler(new Action<T2>(Handler2), name2, HandlerPriority.Default, DispatchDirection.Both, true);
        }
        
        /// <summary>
        /// Whichever handler runs first wins: it stores its message, finishes the wait and
        /// unregisters the other handler using a new delegate with the same target and method. As a
        /// result, the other Msg field normally stays default.
        /// </summary>
        void Handler1(T1 msg)
        {
            Msg1 = msg;
            Finished = true;
            
            // 이미 수신했으니 등록 해제.
            dispatcher.UnregisterHandler<T2>(new Action<T2>(Handler2), name2, HandlerPriority.Default, DispatchDirection.Both);
        }
        
        void Handler2(T2 msg)
        {
            Msg2 = msg;
            Finished = true;
         
            // 이미 수신했으니 등록 해제.
            dispatcher.UnregisterHandler<T1>(new Action<T1>(Handler1), name1, HandlerPriority.Default, DispatchDirection.Both);
        }
    }
    
    public class WaitForMessages<T1, T2, T3> : WaitForEnumerator
    {
        public T1 Msg1;
        public T2 Msg2;
        public T3 Msg3;
        
        object name1;
        object name2;
        object name3;
        Dispatcher dispatcher;
        
        public WaitForMessages() : this(null, null, null)
        {}

        /// <summary>
        /// Uses the same scheme as the two-type version with three registrations; each handler
        /// unregisters the other two, so normally only one of Msg1 to Msg3 is set.
        /// </summary>
        public WaitForMessages(object name1_, object name2_, object name3_)
        {
            name1 = name1_;
            name2 = name2_;
            name3 = name3_;
            
            dispatcher = Cord.GetCurrentDispatcher();
            
            dispatcher.RegisterHandler(new Action<T1>(Handler1), name1, HandlerPriority.Default, DispatchDirection.Both, true);
            dispatcher.RegisterHandler(new Action<T2>(Handler2), name2, HandlerPriority.Default, DispatchDirection.Both, true);
            dispatcher.RegisterHandler(new Action<T3>(Handler3), name3, HandlerPriority.Default, DispatchDirection.Both, true);
        }
        
        void Handler1(T1 msg)
        {
            Msg1 = msg;
            Finished = true;
            
            // 이미 수신했으니 등록 해제.
            dispatcher.UnregisterHandler<T2>(new Action<T2>(Handler2), name2, HandlerPriority.Default, DispatchDirection.Both);
            dispatcher.UnregisterHandler<T3>(new Action<T3>(Handler3), name3, HandlerPriority.Default, DispatchDirection.Both);
        }
        
        void Handler2(T2 msg)
        {
            Msg2 = msg;
            Finished = true;
         
            // 이미 수신했으니 등록 해제.
            dispatcher.UnregisterHandler<T1>(new Action<T1>(Handler1), name1, HandlerPriority.Default, DispatchDirection.Both);
            dispatcher.UnregisterHandler<T3>(new Action<T3>(Handler3), name3, HandlerPriority.Default, DispatchDirection.Both);
        }
        
        void Handler3(T3 msg)
        {
            Msg3 = msg;
            Finished = true;
         
            // 이미 수신했으니 등록 해제.
            dispatcher.UnregisterHandler<T1>(new Action<T1>(Handler1), name1, HandlerPriority.Default, DispatchDirection.Both);
            dispatcher.UnregisterHandler<T2>(new Action<T2>(Handler2), name2, HandlerPriority.Default, DispatchDirection.Both);
        }
    }
    
    // 메세지를 실시간으로 등록하고 기다리는 커스텀 WaitFor 입니다.
    // 일반적으로는 미리 등록해둔 쪽이 성능상 이점이 있으나 아래와 같은 WaitFor 가 필요한 경우가 있습니다.
    // 예를 들어:
    // 공통 처리 모듈에서 사용하기 위해
    // 특정 메세지는 우선 순위를 높게 처리 받아야 하고 다른 메세지는 후순위를 둬도 상관없을 경우
    // 타임아웃을 돔
    
    public class WaitForMessages : IEnumerator
    {
        /// <summary>
        /// Records what Kind registered (type, filter and HandlerDesc) so that UnregisterAll can
        /// repeat the same arguments.
        /// </summary>
        struct Entry
        {
            public Type Type;
            public object Filter;
            public HandlerDesc Desc;
        }
        
        List<Entry> entries = new List<Entry>();

        /// <summary>
        /// The received message as a MessageCore, which callers cast to the type they expect; it
        /// stays null if the wait ends without a message.
        /// </summary>
        public MessageCore Message;
        
        bool finished;
        /// <summary>
        /// Set only by MoveNext, when the wait ends because the deadline passed.
        /// </summary>
        public bool IsExpired { get; private set; }
        float expireTime;
        
        public void Kind<T>(object filter = null, HandlerPriority priority = HandlerPriority.Default)
        {
            Kind<T>(filter, (int)priority);
        }
        
        /// <summary>
        /// Can be called several times to wait for any of several types. Each call appends an Entry
        /// and registers the one shared Handler for that type, filter and priority; T is used only
        /// through typeof(T).
        /// </summary>
        public void Kind<T>(object filter, int priority)
        {
            Entry entry = new Entry();
            entry.Type = typeof(T);
            entry.Filter = filter;
            entry.Desc = HandlerDesc.From(priority, ChoreScheme.MultipleManaged, DispatchDirection.Both, true);
            entries.Add(entry);
            
            Dispatcher dispatcher = Cord.GetCurrentDispatcher();
            dispatcher.Register(entry.Type, new Action<MessageCore>(Handler), filter, entry.Desc);
        }
        
        // Expire 를 설정해주지 않으면 영영 종료되지 않습니다.
        public void Expire(float period)
        {
            // The deadline is absolute real time. For example, period 2.0 set at 30.0 seconds
            // gives 32.0, and the first MoveNext at or after 32.0 ends the wait with IsExpired
            // set.
            expireTime = TimeEx.RealtimeSinceStartup + period;
            if (period == 0.0f)
            {
                // 무조건 종료
                expireTime = 0.0f;
            }
        }
        
        public bool MoveNext()
        {
            // The deadline is in real time, like WaitForTime's; a deadline of 0 or less turns
            // expiry off.
            if (expireTime > 0.0f && TimeEx.RealtimeSinceStartup >= expireTime)
            {
                // On timeout, every remaining registration is removed; a null exceptType matches
                // no Entry, so none is skipped.
                finished = true;
                IsExpired = true;
                UnregisterAll(null);
            }
            
            return !finished;
        }

        public void Reset()
        {
        }

        public object Current
        {
            get { return null; }
        }
        
        /// <summary>
        /// Runs for whichever registered type arrives first: it keeps the message, finishes the
        /// wait, and unregisters every entry except those whose Type equals the message's runtime
        /// type.
        /// </summary>
        void Handler(MessageCore msg)
        {
            Message = msg;
            
            finished = true;
            
            UnregisterAll(msg.GetType()); // 이미 수신했으니 등록 해제.
        }
        
        void UnregisterAll(Type exceptType)
        {
            Dispatcher dispatcher = Cord.GetCurrentDispatcher();
            
            // A message whose runtime type is a subtype of a registered type has a different
            // GetType(), so in that case every entry is unregistered, including the one that
            // matched.
            for (int iEntry = 0; iEntry < entries.Count; iEntry ++)
            {
                Entry entry = entries[iEntry];
                if (entry.Type == exceptType)
                {
                    continue;
                }
                
                dispatcher.Unregister(entry.Type, new Action<MessageCore>(Handler), entry.Filter, entry.Desc);
            }
            
            // Clearing the list means a later call finds nothing to remove, for example an expiry
            // check that runs after a message has already arrived.
            entries.Clear();
        }
    }
    
    /// <summary>
    /// Polls an AsyncOperation such as a scene load; the wait ends on the first MoveNext after
    /// isDone turns true.
    /// </summary>
    public class WaitForAsyncOperation : IEnumerator
    {
        AsyncOperation operation;
        
        public WaitForAsyncOperation(AsyncOperation operation_)
        {
            operation = operation_;
        }

        public Boolean MoveNext()
        {
            return !operation.isDone;
        }

        public void Reset()
        {
        }

        public object Current
        {
            get { return null; }
        }
    }
    
    /// <summary>
    /// MoveNext ignores Finished and rechecks the list on every call. It keeps waiting while any
    /// signal has IsTriggered false, so an empty list ends the wait at once. The params overload
    /// copies into a new list, but the List overload keeps the caller's list, so later changes to
    /// that list affect the wait.
    /// </summary>
    public class WaitForAll<TSignal> : WaitForEnumerator where TSignal : ChoreSignal
    {
        public List<TSignal> Signals;
        
        public WaitForAll(List<TSignal> signals)
        {
            Signals = signals;
        }
        
        public WaitForAll(params TSignal[] signals)
        {
            Signals = signals.ToList();
        }
        
        public override Boolean MoveNext()
        {
            for (int iSignal = 0; iSignal < Signals.Count; iSignal ++)
            {
                TSignal signal = Signals[iSignal];
                if (signal.IsTriggered == false)
                {
                    return true;
                }
            }
            
            return false;
        }
    }
    
    public class WaitForAny<TSignal> : WaitForEnumerator where TSignal : ChoreSignal
    {
        public List<TSignal> Signals;
        public TSignal TriggeredSignal;
        
        public WaitForAny(List<TSignal> signals)
        {
            Signals = signals;
        }
        
        public WaitForAny(params TSignal[] signals)
        {
            Signals = signals.ToList();
        }
        
        /// <summary>
        /// Scans in list order and stops at the first triggered signal, so if several have
        /// triggered, the earliest in the list becomes TriggeredSignal. With an empty list the wait
        /// never ends.
        /// </summary>
        public override Boolean MoveNext()
        {
            for (int iSignal = 0; iSignal < Signals.Count; iSignal ++)
            {
                TSignal signal = Signals[iSignal];
                if (signal.IsTriggered)
                {
                    TriggeredSignal = Signals[iSignal];
                    return false;
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Returns null if nothing has triggered yet or if the triggered signal is not a T.
        /// </summary>
        public T GetTriggered<T>() where T : ChoreSignal
        {
            return TriggeredSignal as T;
        }
        
        /// <summary>
        /// Works like GetTriggered, but for a reply signal carrying request type T.
        /// </summary>
        public ChoreSignalReply<T> GetTriggeredReply<T>() where T : RequestBase
        {
            return TriggeredSignal as ChoreSignalReply<T>;
        }
    }
}

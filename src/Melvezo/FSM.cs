/*
 * Runs a state machine whose states are the values of the enum TState and whose handlers are
 * methods on a context object and on its [FSMPart] fields. Setup parses those methods into
 * per-event state tables, Updating coroutine factories and per-state dispatcher handlers, then
 * enters the start state. Input and Update route an event to the current state's handler, then run
 * any switch it requested, because SwitchTo only records a target while routing is set. A switch
 * routes EndState, swaps dispatcher registrations, updates the state fields and routes BeginState;
 * switches asked for during that are reserved and run afterwards in a loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


namespace Melvezo
{    
    //------------------------------------------------------------

    public class FSM<TState> : FSM where TState : struct
    {
        public TState PrevState { get; protected set; }
        public TState CurrentState { get; protected set; }
        public override string CurrentStateName { get { return stateIntToString.GetOrDefault(this.currentStateInt); } }

        /// <summary>
        /// nextState holds the target of a pending or running switch and reservedState holds one
        /// requested during a switch; when no switch is pending, all three ints equal
        /// currentStateInt.
        /// </summary>
        private TState nextState;
        private int currentStateInt = 0;
        private int nextStateInt;
        private TState reservedState;
        private int reservedStateInt;

        private object context;
        private Dictionary<Type, FSM.StateHandler> eventToStateHandler = new Dictionary<Type, StateHandler>();
        private Dictionary<int, Func<Updating, IEnumerator>> stateIntToFactory = new Dictionary<int, Func<Updating, IEnumerator>>();
        private Dictionary<int, List<DispatcherHandler>> stateIntToHandlers = new Dictionary<int, List<DispatcherHandler>>();               //-- 어떤 State에서 호출될 Dispatcher Handler들.
        /// <summary>
        /// These tables are static, so one copy is shared by every FSM with the same TState;
        /// contextInfo is held per machine and set when it parses its context.
        /// </summary>
        private FSM.ClassInfo contextInfo;
        private static Dictionary<string, TState> stringToState;
        private static Dictionary<int, string> stateIntToString;
        /// <summary>
        /// routing is true while an event is dispatched and makes SwitchTo defer; isSwitching is
        /// true from EndState through BeginState of a switch and makes SwitchTo only reserve.
        /// </summary>
        private bool routing;
        private bool pendingRecurrentable;
        private bool isSwitching;
        /// <summary>
        /// The running coroutine of the current state's Updating handler; it is created on the
        /// first Update in a state and cleaned up on every switch and in Cleanup.
        /// </summary>
        private Chore updatingChore;

        struct DispatcherHandler
        {
            public FSM.ClassInfo.Method Method;
            public object Handler;
        }

        public void Setup(object contextObj, TState startState)
        {
            // Parse must come before Assemble and Register, which read contextInfo and the handler
            // tables it fills.
            Parse(contextObj);
            Assemble();

            PrevState = startState;
            CurrentState = startState;
            nextState = reservedState = startState;
            // Setting previous, current, next and reserved to the same state leaves no pending
            // switch, so the first Update or Input does not trigger one.
            currentStateInt = nextStateInt = reservedStateInt = startState.Enum32ToInt();
            Register();
            Route(Initializing.Single);             //-- 1) Setup

            ResetStateBeginTime();
            // A SwitchTo called from the start state's BeginState runs while routing is true and
            // isSwitching is false, so it is only recorded and takes effect on the next Input or
            // Update.
            Route(BeginState.Single);
        }

        public void Cleanup(bool finishEndState = false)
        {
            // A machine that was never set up has no context, so Cleanup does nothing.
            if (context == null)
                return;
            
            // The Updating coroutine is stopped before EndState is routed.
            Smart.Cleanup(ref updatingChore);

            if (finishEndState)
                Route(EndState.Single);

            // Unregister reads currentStateInt, so only the current state's dispatcher handlers
            // are removed; those are the only ones registered at this point.
            Unregister();
            CleanupParts();
        }

        //-- 하나의 Input은 입력에 대한 처리만 수행합니다.
        //-- 내부에 다른 상태전이를 일으키는 경우 그에 대한 처리는 하지 않습니다.
        public void Input(object e)
        {
            // Handlers that call SwitchTo during Route only set nextStateInt; CheckNextState then
            // performs the switch once dispatch has finished.
            Route(e);
            CheckNextState();
        }

        public void Input<TEvent>() where TEvent : Singleton<TEvent>, new()
        {
            Input(Singleton<TEvent>.Single);
        }

        public void Update()
        {
            Route(Updating.Single);
            CheckNextState();
        }

        public bool SwitchTo(TState nextState_, bool recurrentable = false)
        {
            if (this.isSwitching)                           //-- 상태 전이 중에는 상태 전이 불가합니다.
            {
                if (recurrentable)
                {
                    Debug.LogError("FSM.SwitchTo(): Can't switch recurrently while switching. Current: " + CurrentState + " / Next: " + nextState + " / SwitchTo: " + nextState_);
                    return false;
                }

                // During a switch the request is only reserved, and CheckNextState runs it after
                // the current DoSwitching. Example: while entering Run, a BeginState handler
                // asking for Stop gets true and Stop follows; asking for Run again gets false.
                reservedState = nextState_;
                reservedStateInt = nextState_.Enum32ToInt<TState>();

                if (reservedStateInt == nextStateInt)
                {
                    Debug.LogWarning("FSM.SwitchTo(): Already switching. Current: " + CurrentState + " / Next: " + nextState + " / SwitchTo: " + nextState_);
                    return false;
                }

                return true;
            }

            nextState = nextState_;
            // This also overwrites any reservation, keeping reservedStateInt equal to nextStateInt
            // so the loop in CheckNextState does not run a stale target.
            reservedStateInt = nextStateInt = nextState.Enum32ToInt();

            if (routing)                                    //-- Event Dispatch 중에 일어나면 상태 전이 실행하지 않습니다.
            {
                // The recurrent flag is kept until CheckNextState runs after the dispatch; false
                // is returned because nothing has switched yet.
                pendingRecurrentable = recurrentable;
                return false;
            }
            
            return CheckNextState(recurrentable);
        }

        public override bool SwitchTo(string stateName, bool recurrentable = false)
        {
            TState state;
            // Names are the enum's ToString values, collected in ParseStateType.
            if (stringToState.TryGetValue(stateName, out state) == false)
            {
                Debug.LogError("FSM.SwitchTo(): No such state: " + stateName);
                return false;
            }

            return this.SwitchTo(state, recurrentable);
        }

        void Parse(object obj)
        {
            // Parsing the same context again is skipped, so the handler tables are filled once per
            // context.
            if (context == obj)
                return;

            context = obj;

            ParseStateType();
            ParseHandlers();
        }

        void Route(object evt)
        {
            // Updating events take the coroutine-aware update path instead of the plain event
            // table.
            if (evt.GetType() == typeof(Updating))
            {
                Route(Updating.Single);
                return;
            }

            // routing is set so that SwitchTo from a handler defers; the exception is logged and
            // swallowed, so routing is still cleared.
            this.routing = true;
            try
            {
                Type type = evt.GetType();
                var handler = eventToStateHandler.GetOrDefault(type);

                // Event types with no handler table are ignored.
                if (handler != null)
                    handler.Dispatch(this.currentStateInt, evt);
            }
            catch (Exception exp)
            {
                Debug.LogException(exp);
            }
            this.routing = false;
        }

        void Route(Updating evt)
        {
            this.routing = true;

            // A running coroutine is advanced one step. Otherwise the state's coroutine factory,
            // if any, starts one, and only a state without a factory gets the plain Updating
            // handler.
            if (this.updatingChore != null)
                this.updatingChore.CustomUpdate();
            else
            {
                Func<Updating, IEnumerator> factory;
                var hasUpdateChore = stateIntToFactory.TryGetValue(currentStateInt, out factory);
                if (hasUpdateChore)
                {
                    this.updatingChore = Chore.Create(factory(Updating.Single));
                    this.updatingChore.CustomExecute();
                }
                else
                {
                    try
                    {
                        FSM.StateHandler handler;
                        var hasSimpleHandler = eventToStateHandler.TryGetValue(typeof(Updating), out handler);
                        if (hasSimpleHandler)
                            handler.Dispatch(this.currentStateInt, Updating.Single);
                    }
                    catch (Exception exp)
                    {
                        Debug.LogException(exp);
                    }
                }
            }

            this.routing = false;
        }

        bool CheckNextState(bool recurrentable = false)
        {
            // Nothing is pending unless SwitchTo changed nextStateInt or stored a recurrentable
            // request.
            recurrentable = recurrentable || pendingRecurrentable;
            pendingRecurrentable = false;
            // With no change and no recurrent request nothing happens; a recurrent request to the
            // current state still runs DoSwitching as a self transition.
            if (nextStateInt == currentStateInt && !recurrentable)
                return false;

            DoSwitching();

            int loopCount = 0;
            while (this.reservedStateInt != this.nextStateInt)                  //-- 상태 전이 중에 다시 상태 전이가 예약된 경우
            {
                // Handlers that reserve a different state on every switch would loop forever;
                // after 100 extra switches the loop stops with an error, and the last reservation
                // is left unapplied.
                if (++loopCount > 100)
                {
                    Debug.LogError("FSM.CheckNextState(): Infinite switching detected.");
                    return true;
                }

                nextState = reservedState;
                nextStateInt = reservedStateInt;
                DoSwitching();                              //-- 예약된 상태전이 바로 실행합니다.
            }
            return true;
        }

        void DoSwitching()
        {
            if (TraceStateChange)
                Debug.Log(typeof(TState).FullName + ": " + this.CurrentState + " => " + this.nextState);

            // This is computed before currentStateInt changes; a self transition keeps dispatcher
            // registrations and only reruns EndState and BeginState.
            bool isSelfRecurrent = this.nextStateInt == this.currentStateInt;

            // The old state's coroutine is stopped, so the next Update starts the new state's one.
            Smart.Cleanup(ref updatingChore);

            this.isSwitching = true;
            // EndState is routed while CurrentState is still the old state, so the old state's
            // handlers receive it.
            Route(EndState.Single);                         //-- 2) End State!

            // Unregister and Register both read currentStateInt, so they must stay on either side
            // of its assignment.
            if (isSelfRecurrent == false)
                Unregister();

            this.PrevState = this.CurrentState;
            this.CurrentState = nextState;
            this.currentStateInt = this.nextStateInt;

            if (isSelfRecurrent == false)
                Register();

            // ResetStateBeginTime runs on every switch, including a self transition.
            ResetStateBeginTime();
            Route(BeginState.Single);                      //-- 3) Begin State!
            this.isSwitching = false;
        }

        //-- Class parsing methods
        void ParseStateType()
        {
            if (stringToState != null)                  //-- 캐싱
                return;

            stringToState = new Dictionary<string, TState>();
            stateIntToString = new Dictionary<int, string>();

            Type type = typeof(TState);
            Array values = Enum.GetValues(type);

            for (int i = 0; i < values.Length; ++i)
            {
                object value = values.GetValue(i);
                string stringKey = value.ToString();

                // For a duplicate name or ordinal the error is logged and the first entry is kept.
                if (stringToState.TryAdd(stringKey, (TState)value) == false)
                    Debug.LogError("FSM.ParseStateType(): StateType invalid: " + type.FullName);

                if (stateIntToString.TryAdd((int)value, stringKey) == false)
                    Debug.LogError("FSM.ParseStateType(): StateType has same ordinal value: " + type.FullName);
            }
        }

        void ParseHandlers()
        {
            contextInfo = GetClassInfo(context.GetType(), typeof(TState));
            ParseFSMEventHandler(contextInfo, context);
            ParseDispatcherHandlers(contextInfo, context);

            //----------

            for (int i = 0; i < contextInfo.Parts.Count; i++)
            {
                FSM.ClassInfo.Part part = contextInfo.Parts[i];
                // Parts are read from the context's fields here, so a part field must be assigned
                // before Setup; a null one is logged and its handlers are skipped.
                object part_instance = part.Field.GetValue(context);
                if (part_instance == null)
                {
                    Debug.LogError("FSM.ParseFSMEventHandlers(): FSMPart is NULL: " + part.Field.DumpString());
                    continue;
                }
                ParseFSMEventHandler(part.Class, part_instance);
                ParseDispatcherHandlers(part.Class, part_instance);
            }
        }

        void ParseFSMEventHandler(FSM.ClassInfo classInfo, object obj)
        {
            for (int i = 0; i < classInfo.Methods.Count; i++)
            {
                FSM.ClassInfo.Method method = classInfo.Methods[i];
                if (method.IsDispatcherMessage)                                 //-- 이벤트맵에서 Dispatcher Handler는 필터한다.
                    continue;

                // Binds the method to obj; with throwOnBindFailure false, a signature mismatch
                // returns null instead of throwing.
                var handler = Delegate.CreateDelegate(method.HandlerType, obj, method.Info, false);

                if (handler == null)
                {
                    Debug.LogError("FSM.ParseFSMEventHandlers(): CreateDelegate() Failed: " + method.Info.DumpString());
                    continue;
                }

                //-- StateType::step 이벤트 핸들러들.
                List<int> stateIntsForThisStateType = method.StateTypeToStateInts.GetOrDefault(typeof(TState));
                if (stateIntsForThisStateType == null)  //-- StateTypeToStateInts의 Keys에는 FSM.Setup()을 위해 호출된 현재의 [TState] 타입을 제외한 다른 StateType이 포함될 수 있다.
                    continue;                           //-- Setup시 획득한 stateIntsForThisStateType에 포함된 State적용.

                if (method.IsChoreHandler)         //-- auto update 클래스
                {
                    for(int j=0; j<stateIntsForThisStateType.Count; j++)
                    {
                        // A state can have only one coroutine factory; a second one for the same
                        // state is logged.
                        if (stateIntToFactory.TryAdd(stateIntsForThisStateType[j], (Func<Updating, IEnumerator>)handler) == false)
                            Debug.LogError("FSM.ParseFSMEventHandlers(): Handler Duplicated: " + method.Info.DumpString());
                    }
                }
                else                                                            //-- 일반 이벤트 핸들러
                {
                    // One StateHandler per event type is shared by the context and every part, so
                    // two methods for the same event and state make Add return false and are
                    // logged as duplicated.
                    StateHandler stateMap = this.eventToStateHandler.GetOrDefault(method.EventType) ?? CreateStateHandler(method.EventType);

                    for(int j=0; j<stateIntsForThisStateType.Count; j++)
                    {
                        if (stateMap.Add(stateIntsForThisStateType[j], handler) == false)
                            Debug.LogError("FSM.ParseFSMEventHandlers(): Handler Duplicated: " + method.Info.DumpString());
                    }
                }
            }
        }

        StateHandler CreateStateHandler(Type eventType)
        {
            var factory = GetStateHandlerCreator(eventType);
            var stateMap = factory() as StateHandler;
            // Caching the new handler means later methods with the same event type add to it.
            this.eventToStateHandler.Add(eventType, stateMap);

            return stateMap;
        }

        void ParseDispatcherHandlers(FSM.ClassInfo classInfo, object obj)
        {
            //-- stateIntToHandlers에는 해당 State Int에 맞는 Method Info들을 등록한다.
            var stateIntToMethods = classInfo.StateIntToDispatcherMethods.GetOrDefault(typeof(TState));
            if (stateIntToMethods == null)          //-- 이 classInfo에 StateType에 대응되는 handler가 없을 수 있다.
                return;

            //-- stateIntToMethods의 keys에는 new StateType등록때문에 이미 다른 StateType의 Handler가 있을 수 도 있다.
            foreach (KeyValuePair<int, List<FSM.ClassInfo.Method>> pair in stateIntToMethods)
            {
                // Lists are kept per state and appended to, so the dispatcher handlers of the
                // context and of its parts for one state end up in the same list.
                var handlers = this.stateIntToHandlers.GetOrDefault(pair.Key);
                if (handlers == null)
                {
                    handlers = new List<DispatcherHandler>();
                    this.stateIntToHandlers.Add(pair.Key, handlers);
                }

                for (int i = 0; i < pair.Value.Count; i++)
                {
                    DispatcherHandler handler;
                    handler.Method = pair.Value[i];
                    handler.Handler = Dispatcher.CreateHandler(obj, handler.Method.Info);

                    handlers.Add(handler);
                }
            }
        }

        void Assemble()
        {
            for (int i = 0; i < contextInfo.Parts.Count; i++)
            {
                FSM.ClassInfo.Part part = contextInfo.Parts[i];
                FSMPartBase instance = part.Field.GetValue(context) as FSMPartBase;
                // Every part gets the back-reference, but only formal parts are given the context
                // and set up here; plain FSMPart parts need their own Setup call.
                instance.Fsm = this;
                if (part.Class.IsFormalFSMPart)
                {
                    FormalFSMPartBase formal = instance as FormalFSMPartBase;
                    formal.SetContext(context);
                    formal.Setup();
                }
            }
        }

        void CleanupParts()
        {
            for (int i = 0; i < contextInfo.Parts.Count; i++)
            {
                FSM.ClassInfo.Part part = contextInfo.Parts[i];
                FSMPartBase instance = part.Field.GetValue(context) as FSMPartBase;
                instance.Cleanup();
            }
        }

        void Register()
        {
            // Only the current state's handlers are registered; entering another state calls this
            // again through DoSwitching.
            var handlers = stateIntToHandlers.GetOrDefault(currentStateInt);
            if (handlers == null)
                return;

            foreach (var item in handlers)
            {
                var method = item.Method;
                GameSystem.Dispatcher.Register(method.EventType, item.Handler, method.HandlerAttr.Filter, method.HandlerAttr.Desc);
            }
        }

        void Unregister()
        {
            var handlers = stateIntToHandlers.GetOrDefault(currentStateInt);
            if (handlers == null)
                return;

            foreach (var item in handlers)
            {
                var method = item.Method;
                GameSystem.Dispatcher.Unregister(method.EventType, item.Handler, method.HandlerAttr.Filter, method.HandlerAttr.Desc);
            }
        }
    }
}

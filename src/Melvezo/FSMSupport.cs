/*
 * Parses each class's [FSM] methods and [Part] fields once and resolves each method's states
 * against a given state enum. The results are cached statically per class and per state enum. A
 * ClassInfo holds one parse: its Method entries record the delegate type each handler needs, and
 * StateIntToDispatcherMethods lists the message handlers per state value. StateHandler<TEvent>
 * keeps one handler per state for an event type and is built through cached creators.
 * EntityBase.Cleanup undoes the injection and Dispatcher registration that EntitySystem performs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Melvezo
{
    // Events an FSM routes to the [FSM] handlers of its current state.
    public class Initializing : Singleton<Initializing> { }
    public class BeginState : Singleton<BeginState> { }
    public class EndState : Singleton<EndState> { }
    public class Updating : Singleton<Updating> { }

    /// <summary>
    /// The non-generic side of FSM&lt;TState&gt;: state timing, switching by name, and the parsed
    /// [FSM] handlers of a class. An [FSM] method's state is its attribute's State, every state
    /// with ForAllState, or else its name (a leading "State" dropped). A method taking a message
    /// (MessageCore) is registered with the Dispatcher while its state is current, with the
    /// filter and priority of its [Handler] if any.
    /// </summary>
    public abstract class FSM
    {
        public bool TraceStateChange;
        /// <summary>
        /// Set only by ResetStateBeginTime; until that is called it stays 0, so StateElapsedTime
        /// equals Time.time.
        /// </summary>
        float stateBeginTime;

        public abstract string CurrentStateName { get; }
        public abstract bool SwitchTo(string stateName, bool recurrentable = false);

        public void ResetStateBeginTime()
        {
            stateBeginTime = Time.time;
        }

        /// <summary>
        /// Seconds of game time since the current state began.
        /// </summary>
        public float StateElapsedTime { get { return Time.time - stateBeginTime; } }

        /// <summary>
        /// The handlers of one event type, one per state.
        /// </summary>
        public abstract class StateHandler
        {
            public abstract bool Add(int state, Delegate handler);
            public abstract void Dispatch(int state, object evt);
        }

        class StateHandler<TEvent> : StateHandler
        {
            Dictionary<int, Action<TEvent>> handlers = new Dictionary<int, Action<TEvent>>();

            public override bool Add(int state, Delegate handler)
            {
                // TryAdd keeps the first handler given for a state and returns false for any later
                // one. A delegate that is not an Action<TEvent> makes the cast throw
                // InvalidCastException.
                return handlers.TryAdd(state, (Action<TEvent>)handler);
            }

            public override void Dispatch(int state, object evt)
            {
                Action<TEvent> handler;
                // When the state has no handler, the event is dropped without a call.
                if (handlers.TryGetValue(state, out handler))
                    handler((TEvent)evt);
            }
        }

        public class ClassInfo
        {
            public Type Type;
            public bool IsFormalFSMPart;
            public List<Method> Methods = new List<Method>();
            public List<Part> Parts = new List<Part>();
            /// <summary>
            /// Per state type, per state: the methods to register with the Dispatcher.
            /// </summary>
            public Dictionary<Type, Dictionary<int, List<Method>>> StateIntToDispatcherMethods = new Dictionary<Type, Dictionary<int, List<Method>>>();

            public class Method
            {
                public MethodInfo Info;
                public FSMAttribute[] Attributes;
                public Type EventType;
                public Type HandlerType;
                public bool IsDispatcherMessage;
                public bool IsChoreHandler;
                public HandlerAttribute HandlerAttr;
                public Dictionary<Type, List<int>> StateTypeToStateInts = new Dictionary<Type, List<int>>();
            }

            public class Part
            {
                public FieldInfo Field;
                public ClassInfo Class;
            }
        }

        /// <summary>
        /// Both caches are static and shared by every FSM, and no entry is ever removed from them.
        /// </summary>
        static Dictionary<Type, ClassInfo> classInfoes = new Dictionary<Type, ClassInfo>();
        static Dictionary<Type, Func<object>> stateHandlerCreators = new Dictionary<Type, Func<object>>();

        public static Func<object> GetStateHandlerCreator(Type eventType)
        {
            Func<object> creator;
            if (!stateHandlerCreators.TryGetValue(eventType, out creator))
            {
                var type = typeof(StateHandler<>).MakeGenericType(eventType);
                // The closed generic type is built once per event type and captured, so later
                // calls only run Activator.CreateInstance; passing true also allows a non-public
                // constructor.
                creator = () => Activator.CreateInstance(type, true);
                stateHandlerCreators.Add(eventType, creator);
            }
            return creator;
        }

        /// <summary>
        /// The [FSM] methods and [FSMPart] fields of type, with their states of stateType resolved.
        /// </summary>
        public static ClassInfo GetClassInfo(Type type, Type stateType)
        {
            ClassInfo info;
            if (!classInfoes.TryGetValue(type, out info))
            {
                info = ParseClass(type);
                classInfoes.Add(type, info);
            }
            // The state-type key is added before ResolveStates and the part recursion run. A class
            // whose parts lead back to its own type therefore finds the key and returns the cached
            // info instead of recursing without end. Each part is resolved with its field's
            // declared type.
            if (!info.StateIntToDispatcherMethods.ContainsKey(stateType))
            {
                info.StateIntToDispatcherMethods.Add(stateType, new Dictionary<int, List<ClassInfo.Method>>());
                ResolveStates(info, stateType);
                foreach (var part in info.Parts)
                    part.Class = GetClassInfo(part.Field.FieldType, stateType);
            }
            return info;
        }

        static ClassInfo ParseClass(Type type)
        {
            var info = new ClassInfo();
            info.Type = type;
            info.IsFormalFSMPart = typeof(FormalFSMPartBase).IsAssignableFrom(type);

            // DeclaredOnly, combined with the walk up BaseType, lists each level's own members
            // exactly once, including private members of base classes, which a plain GetMethods
            // call does not return.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var methodInfo in t.GetMethods(flags))
                {
                    var attrs = (FSMAttribute[])methodInfo.GetCustomAttributes(typeof(FSMAttribute), false);
                    if (attrs.Length == 0)
                        continue;
                    var parameters = methodInfo.GetParameters();
                    // A handler must take the event as its single parameter; any other method is
                    // logged and left out of Methods.
                    if (parameters.Length != 1)
                    {
                        Debug.LogError("FSM.GetClassInfo(): Only 1 parameter allowed: " + type.Name + "." + methodInfo.Name);
                        continue;
                    }

                    var method = new ClassInfo.Method();
                    method.Info = methodInfo;
                    method.Attributes = attrs;
                    method.EventType = parameters[0].ParameterType;
                    method.IsDispatcherMessage = typeof(MessageCore).IsAssignableFrom(method.EventType);
                    // Only a method that takes Updating and returns IEnumerator is a chore
                    // handler, typed Func<Updating, IEnumerator>. Every other method is typed
                    // Action<EventType>.
                    method.IsChoreHandler = !method.IsDispatcherMessage && method.EventType == typeof(Updating) && methodInfo.ReturnType == typeof(IEnumerator);
                    method.HandlerType = method.IsChoreHandler ? typeof(Func<Updating, IEnumerator>) : typeof(Action<>).MakeGenericType(method.EventType);
                    // Without a [Handler] attribute a fresh HandlerAttribute is used, so
                    // HandlerAttr is never null; inherit set to true also reads the attribute from
                    // the method this one overrides.
                    method.HandlerAttr = (HandlerAttribute)Attribute.GetCustomAttribute(methodInfo, typeof(HandlerAttribute), true) ?? new HandlerAttribute();
                    info.Methods.Add(method);
                }
                foreach (var field in t.GetFields(flags))
                {
                    if (field.IsDefined(typeof(PartAttribute), true))
                    {
                        var part = new ClassInfo.Part();
                        part.Field = field;
                        info.Parts.Add(part);
                    }
                }
            }
            return info;
        }

        static void ResolveStates(ClassInfo info, Type stateType)
        {
            var dispatcherMethods = info.StateIntToDispatcherMethods[stateType];
            foreach (var method in info.Methods)
            {
                var states = new List<int>();
                foreach (var attr in method.Attributes)
                {
                    // stateType must be an enum type, because Enum.GetValues and Enum.IsDefined
                    // throw otherwise.
                    if (attr.ForAllState)
                    {
                        foreach (var value in Enum.GetValues(stateType))
                            AddState(states, value);
                    }
                    else if (attr.State != null)
                    {
                        // An attribute naming a state of a different enum adds nothing here; the
                        // method can still get that state when it is resolved against that enum.
                        if (attr.State.GetType() == stateType)
                            AddState(states, attr.State);
                    }
                    else
                    {
                        string name = method.Info.Name;
                        // Example with enum { Idle, Run }: a method named "Run" maps to Run, and
                        // "StateIdle" maps to Idle. If the enum itself has a member StateIdle, the
                        // full name wins. Names match case-sensitively.
                        if (!Enum.IsDefined(stateType, name) && name.StartsWith("State") && Enum.IsDefined(stateType, name.Substring(5)))
                            name = name.Substring(5);
                        if (Enum.IsDefined(stateType, name))
                            AddState(states, Enum.Parse(stateType, name));
                    }
                }
                // A method with no state in this enum gets no StateTypeToStateInts entry for it.
                if (states.Count == 0)
                    continue;

                method.StateTypeToStateInts[stateType] = states;
                // Only methods taking a MessageCore go into the per-state Dispatcher lists; all
                // other methods keep just their StateTypeToStateInts entry.
                if (!method.IsDispatcherMessage)
                    continue;
                foreach (int state in states)
                {
                    List<ClassInfo.Method> list;
                    if (!dispatcherMethods.TryGetValue(state, out list))
                        dispatcherMethods.Add(state, list = new List<ClassInfo.Method>());
                    list.Add(method);
                }
            }
        }

        static void AddState(List<int> states, object value)
        {
            // Convert.ToInt32 turns the boxed enum into its number. A state named by several
            // attributes, say ForAllState plus a named state, is kept only once.
            int state = Convert.ToInt32(value);
            if (!states.Contains(state))
                states.Add(state);
        }
    }

    /// <summary>
    /// Marks a field holding a part of its owner (an FSM part, say).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PartAttribute : Attribute
    {
        public object Filter { get; private set; }

        public PartAttribute(object filter)
        {
            this.Filter = filter;
        }
    }

    public interface IResettableEntity
    {
        void Setup();
        void Cleanup();
    }

    public interface IResettableEntity<T1>
    {
        void Setup(T1 arg1);
        void Cleanup();
    }

    public interface IResettableEntity<T1, T2>
    {
        void Setup(T1 arg1, T2 arg2);
        void Cleanup();
    }

    public interface IResettableEntity<T1, T2, T3>
    {
        void Setup(T1 arg1, T2 arg2, T3 arg3);
        void Cleanup();
    }

    /// <summary>
    /// An object set up and cleaned up by its owner; once set up it has its injections and its
    /// [Handler] methods registered until Cleanup.
    /// </summary>
    public abstract class EntityBase
    {
        public bool IsInitialized { get; protected set; }

        public void Cleanup()
        {
            // The guard makes repeated calls do nothing. IsInitialized is cleared before
            // OnCleanup, so a Cleanup reached again from inside OnCleanup returns at once.
            if (!IsInitialized)
                return;
            IsInitialized = false;
            // OnCleanup runs while handlers and injected fields are still in place; only after it
            // are the handlers unregistered and the injections removed.
            OnCleanup();
            EntitySystem.Unregister(this);
            EntitySystem.Uninject(this);
        }

        protected virtual void OnCleanup() { }
    }

    public static class EntitySystem
    {
        /// <summary>
        /// Fills the [Injection] and [SceneObject] fields.
        /// </summary>
        public static void Inject(object entity)
        {
            // Module fields are filled before scene-object fields.
            Injector.InjectModules(entity);
            Injector.InjectSceneObjects(entity);
        }

        public static void Uninject(object entity)
        {
            Injector.Uninject(entity);
        }

        public static void Register(object entity)
        {
            // Register and Unregister both use the Dispatcher that GameSystem holds at the time of
            // the call, and GameSystem.Initialize replaces that Dispatcher.
            GameSystem.Dispatcher.RegisterMethods(entity);
        }

        public static void Unregister(object entity)
        {
            GameSystem.Dispatcher.UnregisterMethods(entity);
        }
    }
}

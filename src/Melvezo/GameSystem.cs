/*
 * Keeps the registered modules, queued messages and running chores in static lists and drives them
 * from a GameSystemBehaviour that Initialize puts on a DontDestroyOnLoad object. Unity's frame
 * callbacks reach DoFixedUpdate, DoUpdate and DoLateUpdate. Each one calls every module by
 * priority and then advances the chores of its phase; DoUpdate also counts the frame first and
 * sends due messages before the chores. Registration injects modules into one another, hooks up
 * their handlers and commands, and only then calls OnRegistered. Initialize must run before
 * anything is driven, and calling it again tears everything down first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// The framework's hub: modules, the Dispatcher, delayed messages and chores, driven each
    /// frame from a MonoBehaviour it creates.
    /// </summary>
    public static partial class GameSystem
    {
        static partial void InitializeServices();

        class ModuleEntry
        {
            public IModule Module;
            public ModulePriority Priority;
        }

        /// <summary>
        /// One struct serves both queues: the delayed list reads only DueTime, and the enqueued
        /// list reads only DueFrame.
        /// </summary>
        struct DelayedMessage
        {
            public float DueTime;
            public int DueFrame;
            public MessageBase Message;
            public object Filter;
        }

        static List<ModuleEntry> modules = new List<ModuleEntry>();
        static List<DelayedMessage> delayedMessages = new List<DelayedMessage>();
        static List<DelayedMessage> enqueuedMessages = new List<DelayedMessage>();
        static List<Chore> chores = new List<Chore>();
        static GameSystemBehaviour behaviour;

        public static Dispatcher Dispatcher { get; private set; } = new Dispatcher();

        /// <summary>
        /// Runs coroutines for code that is not a MonoBehaviour.
        /// </summary>
        public static MonoBehaviour CoroutineProcessor { get { return behaviour; } }

        /// <summary>
        /// Counts the frames GameSystem has driven.
        /// </summary>
        internal static int FrameCount { get; private set; }

        /// <summary>
        /// Starts afresh: earlier modules are unregistered, messages and chores dropped.
        /// </summary>
        public static void Initialize()
        {
            // Services are replaced before Cleanup, so module OnUnregistering calls already see
            // the new Config, Logger, Watcher and CommandManager.
            InitializeServices();
            Cleanup();

            Dispatcher = new Dispatcher();
            Dispatcher.Initialize();

            var go = new GameObject("GameSystem");
            UnityEngine.Object.DontDestroyOnLoad(go);
            behaviour = go.AddComponent<GameSystemBehaviour>();
        }

        static void Cleanup()
        {
            // Modules are told in reverse registration order. An exception from one is logged, and
            // the remaining modules are still told.
            for (int i = modules.Count - 1; i >= 0; i--)
            {
                try
                {
                    modules[i].Module.OnUnregistering();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            modules.Clear();

            // The list is copied and cleared before any chore is cancelled, so a Cancel that
            // changes the chore list cannot disturb this loop.
            var running = chores.ToArray();
            chores.Clear();
            foreach (var chore in running)
                chore.Cancel();

            delayedMessages.Clear();
            enqueuedMessages.Clear();
            Dispatcher.Cleanup();

            // Destroy takes effect only at the end of the frame, so the old behaviour may still
            // get callbacks; IsDriver turns those into no-ops because behaviour no longer points
            // to it.
            if (behaviour != null)
                UnityEngine.Object.Destroy(behaviour.gameObject);
            behaviour = null;
        }

        public static void RegisterModule(IModule module, ModulePriority priority)
        {
            // Modules are compared by reference, so one instance can be registered only once; a
            // repeated call just logs and returns.
            if (module == null || FindEntry(module) >= 0)
            {
                Debug.LogError("GameSystem.RegisterModule(): Null or already registered: " + module);
                return;
            }

            var entry = new ModuleEntry();
            entry.Module = module;
            entry.Priority = priority;
            modules.Add(entry);

            Injector.InjectModules(module);
            // Every other registered module receives the new module through InjectLate.
            for (int i = 0; i < modules.Count; i++)
            {
                if (modules[i].Module != module)
                    Injector.InjectLate(modules[i].Module, module);
            }
            Injector.InjectSceneObjects(module);
            Dispatcher.RegisterMethods(module);
            CommandManager.Register(module);

            // OnRegistered runs last, once injections, handlers and commands are all in place.
            module.OnRegistered();
        }

        /// <summary>
        /// Returns the first registered module of type T, or null.
        /// </summary>
        public static T FindModule<T>() where T : class
        {
            return FindModule(typeof(T)) as T;
        }

        internal static IModule FindModule(Type type)
        {
            for (int i = 0; i < modules.Count; i++)
            {
                // IsInstanceOfType also matches subclasses and interfaces, so the first fitting
                // module in registration order is returned.
                if (type.IsInstanceOfType(modules[i].Module))
                    return modules[i].Module;
            }
            return null;
        }

        static int FindEntry(IModule module)
        {
            for (int i = 0; i < modules.Count; i++)
            {
                if (modules[i].Module == module)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Gives a non-module object (a MonoBehaviour, say) its injections and handlers.
        /// </summary>
        public static void RegisterObject(object obj)
        {
            Injector.InjectModules(obj);
            Injector.InjectSceneObjects(obj);
            Dispatcher.RegisterMethods(obj);
            CommandManager.Register(obj);
        }

        public static void UnregisterObject(object obj)
        {
            Dispatcher.UnregisterMethods(obj);
            CommandManager.Unregister(obj);
        }

        public static bool Dispatch(MessageBase msg, object filter = null)
        {
            return Dispatcher.Dispatch(msg, filter);
        }

        /// <summary>
        /// Dispatches msg once the given seconds of game time have passed.
        /// </summary>
        public static void DelayedDispatch(float seconds, MessageBase msg, object filter = null)
        {
            var delayed = new DelayedMessage();
            // Example: at Time.time 10 with seconds 0.5, the message is due at 10.5 and goes out
            // in the first Update where Time.time is at least 10.5. Zero or negative seconds mean
            // the next due check.
            delayed.DueTime = Time.time + seconds;
            delayed.Message = msg;
            delayed.Filter = filter;
            delayedMessages.Add(delayed);
        }

        /// <summary>
        /// Dispatches msg in the next frame.
        /// </summary>
        public static void EnqueueDispatch(MessageBase msg, object filter = null)
        {
            var enqueued = new DelayedMessage();
            // A message goes out once FrameCount exceeds this value. One posted in frame 7, even
            // from a module's Update before that frame's check, goes out in frame 8.
            enqueued.DueFrame = FrameCount;
            enqueued.Message = msg;
            enqueued.Filter = filter;
            enqueuedMessages.Add(enqueued);
        }

        public static bool Request<T>(T req, Action<T> replyHandler, object filter = null) where T : RequestBase
        {
            return Dispatcher.Request(req, replyHandler, filter);
        }

        public static bool Request(RequestBase req, object replyAs, object filter = null)
        {
            return Dispatcher.Request(req, replyAs, filter);
        }

        public static bool Reply(RequestBase req)
        {
            return Dispatcher.Reply(req);
        }

        public static bool Query(QueryBase query, object filter = null)
        {
            return Dispatcher.Query(query, filter);
        }

        internal static void AddChore(Chore chore)
        {
            chores.Add(chore);
        }

        internal static bool IsDriver(GameSystemBehaviour b)
        {
            return b == behaviour;
        }

        internal static void DoFixedUpdate()
        {
            ForEachModule(m => m.FixedUpdate());
            UpdateChores(Chore.Phase.FixedUpdate);
        }

        internal static void DoUpdate()
        {
            // Counting first makes messages enqueued during the previous frame due in this frame's
            // DispatchDueMessages.
            FrameCount++;
            ForEachModule(m => m.Update());
            DispatchDueMessages();
            UpdateChores(Chore.Phase.Update);
        }

        internal static void DoLateUpdate()
        {
            ForEachModule(m => m.LastUpdate());
            UpdateChores(Chore.Phase.LateUpdate);
        }

        // Early modules first, then Default ones, each in registration order; a module registered
        // meanwhile joins in this pass.
        static void ForEachModule(Action<IModule> call)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                var priority = pass == 0 ? ModulePriority.Early : ModulePriority.Default;
                for (int i = 0; i < modules.Count; i++)
                {
                    if (modules[i].Priority != priority)
                        continue;
                    try
                    {
                        call(modules[i].Module);
                    }
                    catch (Exception e)
                    {
                        // The exception is logged, and the remaining modules still run.
                        Debug.LogException(e);
                    }
                }
            }
        }

        static void DispatchDueMessages()
        {
            // Frame-enqueued messages are sent before the delayed ones.
            var due = enqueuedMessages.FindAll(m => m.DueFrame < FrameCount);
            enqueuedMessages.RemoveAll(m => m.DueFrame < FrameCount);

            // Delayed messages go out in order of their due time, equal ones in order of posting.
            float now = Time.time;
            due.AddRange(delayedMessages.Where(m => m.DueTime <= now).OrderBy(m => m.DueTime));
            // Both due sets are removed before any message is sent. Messages a handler posts
            // during the loop below therefore wait for a later Update, even when they are already
            // due.
            delayedMessages.RemoveAll(m => m.DueTime <= now);

            foreach (var d in due)
            {
                try
                {
                    // A dispatch that throws is logged, and the remaining messages still go out.
                    Dispatcher.Dispatch(d.Message, d.Filter);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void UpdateChores(Chore.Phase phase)
        {
            // The count is fixed first so that chores added during this pass start in the next
            // call; the second bound stops the loop if the list shrinks.
            int count = chores.Count;
            for (int i = 0; i < count && i < chores.Count; i++)
                chores[i].Update(phase);

            // Finished chores are removed walking backwards, so each removal leaves the indices
            // still to visit unchanged; InList is cleared on each removed chore.
            for (int i = chores.Count - 1; i >= 0; i--)
            {
                if (!chores[i].IsExecuting)
                {
                    chores[i].InList = false;
                    chores.RemoveAt(i);
                }
            }
        }
    }

    internal sealed class GameSystemBehaviour : MonoBehaviour
    {
        void FixedUpdate()
        {
            // Only the behaviour created by Initialize drives the system; any other instance,
            // including one waiting to be destroyed, does nothing.
            if (GameSystem.IsDriver(this))
                GameSystem.DoFixedUpdate();
        }

        void Update()
        {
            if (GameSystem.IsDriver(this))
                GameSystem.DoUpdate();
        }

        void LateUpdate()
        {
            if (GameSystem.IsDriver(this))
                GameSystem.DoLateUpdate();
        }
    }
}

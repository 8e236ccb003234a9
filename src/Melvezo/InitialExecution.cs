using System;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// The entry object of the first scene. Start the game with InitialExecution.Run(bootstrap):
    /// on Awake the bootstrap's hooks run, then Awaked is dispatched; Started, Paused and Quitting
    /// follow Unity's Start, OnApplicationPause and OnApplicationQuit.
    /// </summary>
    public class InitialExecution : MonoBehaviour
    {
        public class Awaked : MessageBase { }
        public class Started : MessageBase { }
        public class Paused : MessageBase { public bool Pause; }
        public class Quitting : MessageBase { }

        static Bootstrap pendingBootstrap;

        /// <summary>
        /// The bootstrap this entry runs; Run sets it before Awake.
        /// </summary>
        public Bootstrap Bootstrap;

        /// <summary>
        /// Creates the "InitialExecution" object, which runs the bootstrap at once (in Awake).
        /// </summary>
        public static InitialExecution Run(Bootstrap bootstrap)
        {
            pendingBootstrap = bootstrap;
            try
            {
                return new GameObject("InitialExecution").AddComponent<InitialExecution>();
            }
            finally
            {
                pendingBootstrap = null;
            }
        }

        void Awake()
        {
            if (Bootstrap == null)
                Bootstrap = pendingBootstrap;
            DontDestroyOnLoad(gameObject);

            if (Bootstrap != null)
            {
                try
                {
                    Bootstrap.Run();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            GameSystem.Dispatch(new Awaked());
        }

        void Start()
        {
            GameSystem.Dispatch(new Started());
        }

        void OnApplicationPause(bool pause)
        {
            var msg = new Paused();
            msg.Pause = pause;
            GameSystem.Dispatch(msg);
        }

        void OnApplicationQuit()
        {
            GameSystem.Dispatch(new Quitting());
        }
    }

    /// <summary>
    /// The game's start-up recipe, run by InitialExecution: the hooks in the order of Run.
    /// </summary>
    public abstract class Bootstrap
    {
        public virtual void BeginHook() { }
        public virtual void InitializeSystem() { }
        public virtual void InitializeEnvironment() { }
        public virtual void InitializeAssemblyCatalog(AssemblyCatalog catalog) { }
        public virtual void InitializeWatcher() { }
        public virtual void InitializeModule() { }
        public virtual void EndHook() { }

        public void Run()
        {
            BeginHook();
            InitializeSystem();
            InitializeEnvironment();
            InitializeAssemblyCatalog(new AssemblyCatalog());
            InitializeWatcher();
            InitializeModule();
            EndHook();
        }
    }
}

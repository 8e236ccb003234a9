

/*
 * Base classes for the parts an FSM collects from [FSMPart] fields. FSMPartBase only carries the
 * owning machine, which FSM.Assemble sets on every part. The FSMPart variants differ only in how
 * many arguments Setup takes. Each Setup first cleans up, then injects and calls OnSetup, and
 * either registers the part and marks it initialized or rolls the injection back.
 */
namespace Melvezo
{    
    //-- FSMPart클래스와 FormalFSMPart클래스의 공통 부분.
    public abstract class FSMPartBase : EntityBase
    {
        /// <summary>
        /// Set by FSM.Assemble during FSM.Setup, so it is not yet set in OnSetup when the part is
        /// set up before the machine.
        /// </summary>
        public FSM Fsm { get; set; }
    }

    //------------------------------------------------------------
    
    public abstract class FSMPart : FSMPartBase, IResettableEntity
    {
        public void Setup()
        {
            Cleanup();

            EntitySystem.Inject(this);

            if (OnSetup())
            {
                EntitySystem.Register(this);
                this.IsInitialized = true;
            }
            else
            {
                // A false OnSetup undoes the injection, leaving the part unregistered and
                // IsInitialized unchanged.
                OnCleanup();
                EntitySystem.Uninject(this);
            }
        }

        protected abstract bool OnSetup();
    }

    //------------------------------------------------------------
    
    public abstract class FSMPart<T1> : FSMPartBase, IResettableEntity<T1>
    {
        /// <summary>
        /// Same sequence as the parameterless Setup, with the argument passed through to OnSetup.
        /// </summary>
        public void Setup(T1 arg1)
        {
            Cleanup();

            EntitySystem.Inject(this);

            if (OnSetup(arg1))
            {
                EntitySystem.Register(this);
                IsInitialized = true;
            }
            else
            {
                OnCleanup();
                EntitySystem.Uninject(this);
            }
        }

        protected abstract bool OnSetup(T1 arg1);
    }

    //------------------------------------------------------------
    
    public abstract class FSMPart<T1, T2> : FSMPartBase, IResettableEntity<T1, T2>
    {
        public void Setup(T1 arg1, T2 arg2)
        {
            Cleanup();

            EntitySystem.Inject(this);

            if (OnSetup(arg1, arg2))
            {
                EntitySystem.Register(this);
                IsInitialized = true;
            }
            else
            {
                OnCleanup();
                EntitySystem.Uninject(this);
            }
        }

        protected abstract bool OnSetup(T1 arg1, T2 arg2);
    }

    //------------------------------------------------------------

    public abstract class FSMPart<T1, T2, T3> : FSMPartBase, IResettableEntity<T1, T2, T3>
    {
        public void Setup(T1 arg1, T2 arg2, T3 arg3)
        {
            Cleanup();

            EntitySystem.Inject(this);

            if (OnSetup(arg1, arg2, arg3))
            {
                EntitySystem.Register(this);
                IsInitialized = true;
            }
            else
            {
                OnCleanup();
                EntitySystem.Uninject(this);
            }
        }

        protected abstract bool OnSetup(T1 arg1, T2 arg2, T3 arg3);
    }
}

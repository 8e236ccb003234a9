using UnityEngine;


namespace Melvezo
{    
    //-- FSM non-generic class for FormalFSMPart<T>
    public abstract class FormalFSMPartBase : FSMPartBase, IResettableEntity
    {
        /// <summary>
        /// Called by the FSM before Setup, so OnSetup can already use the context.
        /// </summary>
        public abstract void SetContext(object context);
        protected abstract bool OnSetup();
        
        /// <summary>
        /// Run by the FSM during Assemble, not by the owner.
        /// </summary>
        public void Setup()
        {
            Cleanup();

            EntitySystem.Inject(this);

            if (OnSetup())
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
    }

    //------------------------------------------------------------

    //-- FSM의 State Machine클래스(Context)를 Generic Type으로 가지는 FSMEntityPart를 상속받는
    //-- FormalFSMPart 파트는 참조하는 Context를 Typed Instance로 가질 수 있다.
    //-- 따라서 사용에 용이하다.
    public abstract class FormalFSMPart<TContext> : FormalFSMPartBase where TContext : class
    {
        public TContext Context { get; protected set; }

        public override void SetContext(object context)
        {
            // Becomes null when the context does not have type TContext.
            Context = context as TContext;
        }
    }
}

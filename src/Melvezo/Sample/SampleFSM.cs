/*
 * Four sample machines show how handlers attach to states. Each [FSM] method except StateRun is
 * named after a state, names states in its attributes or sets ForAllState, and its parameter type
 * is the event it takes. SampleFSM02 adds dispatcher key handlers. SampleFSM03 adds a coroutine
 * Updating handler and a recurrent switch. SampleFSM04 moves handlers into the part classes
 * RunState and JumpState.
 */
using System.Collections;
using UnityEngine;

namespace Melvezo.Sample
{
	public class SampleFSM01
	{
        private enum State
        {
            Walk,
            Stop,
            Run,
        }
        
        public bool IsWalking;
        public float RunningTime;

        private FSM<State> fsm = new FSM<State>();
		
		public void Initialize()
		{
			// The machine starts in Stop. A WalkCommand then reaches Stop(WalkCommand), whose
			// SwitchTo(Walk) is deferred until dispatch ends and then runs Walk(BeginState).
			this.fsm.Setup(this, State.Stop);
		}
		
		public void Cleanup()
		{
			this.fsm.Cleanup();
		}

        public void Walk(int frames)
        {
            WalkCommand command = new WalkCommand();
            command.Duration = frames;

            this.fsm.Input(command);
        }

        public void Input(object e)
        {
            this.fsm.Input(e);
        }

        public void Update()
        {
            this.fsm.Update();
        }

        public class WalkCommand
        {
            public int Duration;
        }

        public class StopCommand
        {
        }

        #region FSM Handlers

        /// <summary>
        /// The name matches no state, so the attribute supplies Stop.
        /// </summary>
        [FSM(State.Stop)]
        void SomeHandler(StopCommand e)
        {
            Debug.Log("Already stopped.");
        }

        [FSM]               //-- Walk 상태일때?
        void Walk(WalkCommand e)
        {
            Debug.Log("Already walking.");
        }

        [FSM]
        void StateRun(WalkCommand e)
        {
            Debug.Log("Can't walk while running.");
        }

        [FSM]               //-- Stop 상태일때?
        void Stop(WalkCommand e)
        {
            this.fsm.SwitchTo(State.Walk);
        }

        [FSM]               //-- Walk 상태 진입
        void Walk(BeginState e)
        {
            Debug.Log("I started to walk.");
        }

        [FSM]
        void Walk(EndState e)
        {
            Debug.Log("I stopped to walk.");
        }

        /// <summary>
        /// Runs on each Update while in Walk. Once StateElapsedTime passes 5, the switch to Stop is
        /// carried out after this handler returns, and Walk(EndState) is routed first.
        /// </summary>
        [FSM]               //-- Walk 상태에서 지속하며 수행하는 로직
        void Walk(Updating e)
        {
            Debug.Log("Walking duration: " + this.fsm.StateElapsedTime);

            if (this.fsm.StateElapsedTime > 5)
                this.fsm.SwitchTo(State.Stop);
        }
#endregion
	}

    //------------------------------------------------------------

    public class SampleFSM02 : Module
    {
        private enum State
        {
            Connected,
            Disconnected,
        }

        public bool IsConnected;

        private FSM<State> fsm = new FSM<State>();

        //-- FSM setup must be called at OnRegistered. Cleanup() must be called at OnUnregistering().

        public override void OnRegistered()
        {
            // Entering Disconnected routes Disconnected(BeginState), so IsConnected starts out
            // false.
            this.fsm.Setup(this, State.Disconnected);
        }

        public override void OnUnregistering()
        {
            this.fsm.Cleanup();
        }

        #region FSM Handlers

        [FSM] 
        void Disconnected(BeginState e)
        {
            this.IsConnected = false;
        }

        [FSM] 
        void Connected(BeginState e)
        {
            this.IsConnected = true;
        }

        [Handler(KeyCode.F9)]
        void KeyDown_F9(InputModule.KeyDowned msg)         //-- Association
        {
            Debug.Log("F9 Key Downed. Switch To [Connected] State.");
            // When the FSM is neither routing nor switching, SwitchTo(Connected) runs at once,
            // routing Connected(BeginState), which sets IsConnected.
            if (!this.IsConnected)             //-- Not Connected State.
                this.fsm.SwitchTo(State.Connected);
        }

        //-- This method is invoked by the eventmap of the fsm context object or eventmap of parts at the SwitchTo(Connected) time.
        //-- This handler cannot invoked at other states.

        [FSM]
        void Connected(InitialExecution.Quitting msg)
        {
            Debug.Log("Quitting while connected");
        }

        [FSM] 
        [Handler(KeyCode.F10)]
        void Connected(InputModule.KeyDowned msg)         //-- Association 
        {
            Debug.Log("F10 Downed. Cut off connection.");
            this.fsm.SwitchTo(State.Disconnected);
        }
        #endregion
    }

    //------------------------------------------------------------

    public class SampleFSM03
	{
        private enum State
        {
            Stop,
            Run,
        }

        public bool IsConnected;

        /// <summary>
        /// Derives from Singleton, so Run reuses RunCommand.Single and overwrites Velocity on each
        /// call instead of allocating.
        /// </summary>
        public class RunCommand : Singleton<RunCommand>
        {
            public float Velocity;
        }

        private FSM<State> fsm = new FSM<State>();

        public void Initialize()
        {
            this.fsm.Setup(this, State.Stop);
        }

        public void Cleanup()
        {
            this.fsm.Cleanup();
        }

        public void Run(float velocity)
        {
            RunCommand.Single.Velocity = velocity;

            this.fsm.Input(RunCommand.Single);
        }

        #region FSM Handlers
        /// <summary>
        /// Two attributes bind the same method to BeginState of both states.
        /// </summary>
        [FSM(State.Stop)]
        [FSM(State.Run)]
        private void Do(BeginState e)
        {
            Debug.Log("State Begined: " + this.fsm.CurrentState);
        }

        /// <summary>
        /// When EndState is routed, CurrentState still names the state being left, so the log shows
        /// the old state.
        /// </summary>
        [FSM(ForAllState = true)]
        private void EndState(EndState e)
        {
            Debug.Log("State Ended: " + this.fsm.CurrentState);
        }

        /// <summary>
        /// Setup routes Initializing once while in the start state Stop, before Stop's BeginState.
        /// </summary>
        [FSM] 
        private void Stop(Initializing e)
        {
            Debug.Log("FSM Started! Do one-time initializing here.");
        }

        [FSM]
        private void Stop(RunCommand e)
        {
            this.fsm.SwitchTo(State.Run);
        }

        [FSM]
        private void Run(InputModule.KeyDowned msg)
        {
            // recurrentable lets a switch to Run while already in Run rerun EndState and
            // BeginState; because the request is made during routing, the flag waits in
            // pendingRecurrentable until CheckNextState.
            this.fsm.SwitchTo(State.Run, recurrentable: true);
        }

        //-----------

        [FSM]
        IEnumerator Run(Updating e)
        {
            // The first Update in Run starts this coroutine and later Updates advance it; a
            // recurrent switch to Run stops it and resets the state time, so the 2.0 wait starts
            // over.
            while (this.fsm.StateElapsedTime < 2.0f)
                yield return WaitFor.Update();

            // Requested while Route(Updating) has routing set, so the switch to Stop happens in
            // CheckNextState after this step.
            this.fsm.SwitchTo(State.Stop);
        }
        #endregion
    }

    //------------------------------------------------------------

    public class SampleFSM04
    {
        private enum State
        {
            Stop,
            Run,
            Jump,
        }

        public float RunningTime;
        public bool IsJumping;

        /// <summary>
        /// Part fields are read during fsm.Setup: their [FSM] methods join the machine's tables and
        /// each part gets Fsm; JumpState, a formal part, is also given this context and set up
        /// there.
        /// </summary>
        [FSMPart]
        RunState runState;

        [FSMPart]
        JumpState jumpState;

        private FSM<State> fsm = new FSM<State>();

        public void InitializeWithPart()
        {
            // The part must be set up before fsm.Setup.
            this.runState.Setup(30);      //-- frameCount
            this.fsm.Setup(this, State.Stop);
        }

        public void Cleanup()
        {
            // fsm.Cleanup also calls Cleanup on both parts.
            this.fsm.Cleanup();
        }
    }

    //------------------------------------------------------------

    public class RunState : FSMPart<int>
    {
        int frameCount;
        int limit;

        protected override bool OnSetup(int value)
        {
            // limit is the number of Updates spent in Run before switching to Stop, 30 here.
            limit = value;
            return true;
        }

        protected override void OnCleanup()
        {
            Debug.Log("RunState.OnCleanup(): Called.");
        }

        #region FSM Handlers

        [FSM] 
        void Run(BeginState e)
        {
            Debug.Log("RunState.Run(): BeginState");
            // Resetting on each entry makes every visit to Run count from zero.
            frameCount = 0;
        }

        [FSM]
        void Run(Updating e)
        {
            frameCount++;

            // With limit 30, the 30th Update in Run switches; the name is used because State is
            // private to SampleFSM04.
            if (frameCount >= limit)
                this.Fsm.SwitchTo("Stop");
        }

        [Handler(KeyCode.F10)]
        [FSM(ForAllState=true)]
        void Key_F10(InputModule.KeyDowned msg)
        {
            // The handler applies in every state, so the name check limits the switch to Stop.
            if (this.Fsm.CurrentStateName == "Stop")
            {
                Debug.Log("SampleFSM.Stop(): F10 Downed. Switch To [Run] State.");
                this.Fsm.SwitchTo("Jump");
            }
        }
        #endregion
    }

    //------------------------------------------------------------

    //-- Context 클래스는 FSM Manager 클래스이다.

    public class JumpState : FormalFSMPart<SampleFSM04>
    {
        protected override bool OnSetup()
        {
            // FSM.Assemble calls SetContext just before Setup, so Context is already typed here.
            Debug.Log("JumpState.OnSetup(): " + this.Context.IsJumping);
            return true;
        }

        protected override void OnCleanup()
        {
        }
        
        #region FSM Handlers
        [FSM] 
        void Jump(BeginState e)
        {
            Debug.Log("Jump.BeginState(): How long running:" + this.Context.RunningTime);
        }
        #endregion
    }
}

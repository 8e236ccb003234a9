/*
 * Drives the app's top-level mode through a state machine that starts in Initializing and moves to
 * Title on the initial-execution event; callers then switch states through SwitchTo. Each state's
 * begin and end handlers show or hide UI layers and set the screen sleep timeout.
 */
using UnityEngine;
using Melvezo;
using static WaterToss.Model;
using WaterToss;
using PathologicalGames;

public class ModeController: Module {
	public enum State {
		Initializing,
		Title,
		Map,
		Game,
	}

    FSM<State>  fsm = new FSM<State>();
    public State CurrentState { get { 
            return fsm.CurrentState; 
        } 
    }

	public override void OnRegistered() {
		fsm.Setup( this, State.Initializing);
	}
	public override void OnUnregistering() {
		fsm.Cleanup();
	}

    /// <summary>
    /// Skips the call when the state is already current, so the current state is not re-entered.
    /// </summary>
    public void SwitchTo(State state) {
        if ( fsm.CurrentState != state )
            fsm.SwitchTo( state);

    }

    /// <summary>
    /// Leaving Title dispatches this request after a delay; the handler answers true while Game is
    /// current and false in every other state.
    /// </summary>
    [Handler(HandlerPriority.Early)]
    bool Handler(InputModule.RequestSetSleepTimeout msg) {

        //only can set sleep mode in title or map
        if ( fsm.CurrentState == State.Game ) {
            return true;
        }

        return false;
    }

	#region	ModeMachine Implementation
	[FSM]void Initializing( InitialExecution.Started e) {
		Screen.sleepTimeout = SleepTimeout.NeverSleep;

		fsm.SwitchTo( State.Title);
	}

	[FSM]void Title( BeginState e) {
		// Hides every layer first, so only the four listed below are visible on the title screen.
		UIELayerManager.SetAllVisible( false);
		UIELayerManager.SetVisible( "DebugUI", true);
		UIELayerManager.SetVisible( "GameStartUI", true);
		UIELayerManager.SetVisible( "SystemMessage", true);
		UIELayerManager.SetVisible( "Transition", true);
		PoolManager.Pools[ "All"].maxParticleDespawnTime = 120f;
	}
	[FSM]void Title( EndState e) {
		UIELayerManager.SetVisible( "GameStartUI", false);
        var msg = new InputModule.RequestSetSleepTimeout();
        msg.Timeout = SleepTimeout.SystemSetting;
        // Requested with a delay of 30, unlike leaving Game, which restores the system sleep
        // setting directly.
        GameSystem.DelayedDispatch(30, msg);
	}

	[FSM]void Map( BeginState e) {
		UIELayerManager.SetVisible( "Map", true);
	}
	[FSM]void Map( EndState e) {
		UIELayerManager.SetVisible( "Map", false);
	}
	[FSM]void Game( BeginState e) {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

		UIELayerManager.SetVisible( "UI", true);
        UIELayerManager.SetVisible( "TutorialUI",true);
	}
	[FSM]void Game( EndState e) {
		UIELayerManager.SetVisible( "UI", false);
        UIELayerManager.SetVisible("TutorialUI", false);
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
	}

	#endregion
}

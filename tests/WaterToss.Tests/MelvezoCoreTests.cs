/*
 * Exercises the Melvezo module system through its public entry points: registration with field
 * injection, scene-object lookup, update order, filtered and prioritised handlers, consumption,
 * delayed and queued dispatch, request and reply, chores with waits, the FSM helper and the
 * bootstrap sequence. Each test starts from an empty system, through Fresh or Engine.Reset, and
 * registers small modules declared here. It then advances time with Engine.Frame and compares the
 * shared static log with the order of events it expects.
 */
using System.Collections;
using System.Collections.Generic;
using Melvezo;
using UnityEngine;
using Xunit;

public class MelvezoCoreTests
{
    /// <summary>
    /// Shared by every module declared here, static because handlers have no reference to the test,
    /// and cleared by Fresh. xUnit runs the tests of one class one at a time, so entries do not
    /// interleave.
    /// </summary>
    static readonly List<string> log = new List<string>();

    static void Fresh()
    {
        Engine.Reset();
        GameSystem.Initialize();
        log.Clear();
    }

    /// <summary>
    /// Consume makes the early handler return true, which stops delivery to the other handlers.
    /// </summary>
    public class Ping : MessageBase { public bool Consume; }
    public class Ask : RequestBase { public string Answer; }

    class Named : Module
    {
        public string Name;
        public override void Update() { log.Add(Name); }
    }

    class Injected : Module
    {
        [Injection] public Named named;
        /// <summary>
        /// The path omits Panel, yet the test expects the Target under UIRoot/Panel/Deep to be
        /// found. The same path fills both the GameObject field and the Transform field.
        /// </summary>
        [SceneObject("UIRoot/Deep/Target")] public GameObject target;
        [SceneObject("UIRoot/Deep/Target")] public Transform targetTransform;
    }

    [Fact]
    public void ModuleGetsInjectionAndSceneObjects_EarlyModulesUpdateFirst()
    {
        Fresh();
        var root = new GameObject("UIRoot");
        var panel = new GameObject("Panel");
        panel.transform.SetParent(root.transform);
        var deep = new GameObject("Deep");
        deep.transform.SetParent(panel.transform);
        var target = new GameObject("Target");
        target.transform.SetParent(deep.transform);

        var late = new Named { Name = "default" };
        var early = new Named { Name = "early" };
        // Registered in the order late then early, so the update order checked below comes from
        // priority, not from registration.
        GameSystem.RegisterModule(late, ModulePriority.Default);
        GameSystem.RegisterModule(early, ModulePriority.Early);
        var injected = new Injected();
        GameSystem.RegisterModule(injected, ModulePriority.Default);

        // With two Named modules registered, injection and FindModule both give the one registered
        // first, the Default-priority instance.
        Assert.Same(late, injected.named);
        Assert.Same(target, injected.target);
        Assert.Same(target.transform, injected.targetTransform);
        Assert.Same(late, GameSystem.FindModule<Named>());
        // A module type that was never registered looks up as null rather than throwing.
        Assert.Null(GameSystem.FindModule<DPCModule>());

        Engine.Frame();
        Assert.Equal(new[] { "early", "default" }, log);
    }

    class Handlers : Module
    {
        /// <summary>
        /// The "A" filter means this handler runs only for dispatches tagged "A", while the other
        /// three run for any tag.
        /// </summary>
        [Handler("A")] void OnlyA(Ping msg) { log.Add("A"); }
        [Handler] void All(Ping msg) { log.Add("all"); }
        [Handler(HandlerPriority.Late)] void Late(Ping msg) { log.Add("late"); }
        [Handler(HandlerPriority.Early)] bool Early(Ping msg) { log.Add("early"); return msg.Consume; }
    }

    [Fact]
    public void HandlersFollowFilterPriorityAndConsumption()
    {
        Fresh();
        GameSystem.RegisterModule(new Handlers(), ModulePriority.Default);

        GameSystem.Dispatch(new Ping(), "A");
        // Early priority comes first, then the two default handlers, here A before all, then late.
        Assert.Equal(new[] { "early", "A", "all", "late" }, log);

        log.Clear();
        GameSystem.Dispatch(new Ping(), "B");
        Assert.Equal(new[] { "early", "all", "late" }, log);

        log.Clear();
        // Dispatched through the message itself; the early handler returns true, which stops the
        // three others.
        new Ping { Consume = true }.Dispatch("A");
        Assert.Equal(new[] { "early" }, log);
    }

    [Fact]
    public void DelayedAndEnqueuedDispatchesArriveLater()
    {
        Fresh();
        GameSystem.RegisterModule(new Handlers(), ModulePriority.Default);
        // The delayed "A" waits 0.5 s and the queued "B" waits for the next frame, so neither runs
        // during these calls.
        GameSystem.DelayedDispatch(0.5f, new Ping(), "A");
        GameSystem.EnqueueDispatch(new Ping(), "B");
        Assert.Empty(log);

        Engine.Frame();
        // After one frame only the queued "B" dispatch has arrived, so the A-only handler is
        // absent.
        Assert.Equal(new[] { "early", "all", "late" }, log);
        // Twenty-six frames in total fall short of 0.5 s. By 36 frames the delayed "A" dispatch
        // has run with all four handlers.
        Engine.Frames(25);
        Assert.Equal(3, log.Count);
        Engine.Frames(10);
        Assert.Equal(new[] { "early", "all", "late", "early", "A", "all", "late" }, log);
    }

    class Answerer : Module
    {
        /// <summary>
        /// Fills in the answer and replies within the same call, which is why the callback below
        /// sees it before Request returns.
        /// </summary>
        [RequestHandler] void OnAsk(Ask req) { req.Answer = "42"; GameSystem.Reply(req); }
        [ReplyHandler] void OnReply(Ask req) { log.Add("reply " + req.Answer); }
    }

    [Fact]
    public void RequestReachesHandlerAndReplyReachesCallback()
    {
        Fresh();
        var answerer = new Answerer();
        GameSystem.RegisterModule(answerer, ModulePriority.Default);

        string answer = null;
        // Request returns true once a handler takes it. The reply goes to the lambda, not to the
        // ReplyHandler, so the log stays empty.
        Assert.True(GameSystem.Request(new Ask(), (Ask r) => answer = r.Answer));
        Assert.Equal("42", answer);
        Assert.Empty(log);

        // With a module given as the reply target, the reply reaches that module's ReplyHandler
        // instead.
        Assert.True(GameSystem.Request(new Ask(), answerer));
        Assert.Equal(new[] { "reply 42" }, log);
    }

    [Fact]
    public void ChoresWaitForSecondsMessagesAndNestedChores()
    {
        Fresh();
        var steps = new List<string>();

        IEnumerator Inner()
        {
            yield return WaitFor.Seconds(0.5f);
            steps.Add("inner");
        }
        IEnumerator Outer()
        {
            yield return WaitFor.Seconds(0.5f);
            steps.Add("seconds");
            // Waits for a Ping dispatched with the tag "go"; the message that arrives is kept in
            // wait.Message.
            var wait = WaitFor.Message<Ping>("go");
            yield return wait;
            steps.Add("message " + wait.Message.Consume);
            // Yielding a nested chore suspends Outer until Inner has finished.
            yield return Chore.Execute(Inner);
            steps.Add("nested");
        }

        var chore = Chore.Execute(Outer);
        // Same timing as the delayed dispatch: 25 frames fall short of 0.5 s, and 35 are past it.
        Engine.Frames(25);
        Assert.Empty(steps);
        Engine.Frames(10);
        Assert.Equal(new[] { "seconds" }, steps);

        // A Ping with another tag does not wake the wait.
        GameSystem.Dispatch(new Ping(), "other");
        Engine.Frame();
        Assert.Equal(new[] { "seconds" }, steps);
        GameSystem.Dispatch(new Ping { Consume = true }, "go");
        Engine.Frame();
        // The step records the Consume value of the message that woke it, which shows it is the
        // one dispatched.
        Assert.Equal(new[] { "seconds", "message True" }, steps);

        // Twenty frames fall short of Inner's 0.5 s, so the outer chore still runs. After 40
        // frames, Inner and then Outer have ended.
        Engine.Frames(20);
        Assert.True(chore.IsExecuting);
        Engine.Frames(20);
        Assert.Equal(new[] { "seconds", "message True", "inner", "nested" }, steps);
        Assert.False(chore.IsExecuting);
    }

    public class Machine : Module
    {
        public enum State { Idle, Run }
        public FSM<State> fsm = new FSM<State>();

        /// <summary>
        /// Setup enters Idle at once, so Idle's BeginState handler runs during registration.
        /// </summary>
        public override void OnRegistered() { fsm.Setup(this, State.Idle); }
        public override void Update() { fsm.Update(); }

        [FSM] void Idle(BeginState e) { log.Add("begin Idle"); }
        [FSM] void Idle(EndState e) { log.Add("end Idle"); }
        [FSM] void Run(BeginState e) { log.Add("begin Run"); }
        [FSM] void Run(Updating e) { log.Add("update Run"); }
        /// <summary>
        /// Bound to Idle, so it handles Ping only while Idle is current, and it switches state
        /// within the dispatch.
        /// </summary>
        [FSM] void Idle(Ping msg) { log.Add("ping in Idle"); fsm.SwitchTo(State.Run); }
    }

    [Fact]
    public void FsmSwitchesStatesAndBindsMessageHandlersToTheirState()
    {
        Fresh();
        var machine = new Machine();
        GameSystem.RegisterModule(machine, ModulePriority.Default);
        Assert.Equal(new[] { "begin Idle" }, log);

        // Idle has no Updating handler, so this frame logs nothing.
        Engine.Frame();
        GameSystem.Dispatch(new Ping());
        Assert.Equal(State(Machine.State.Run), machine.fsm.CurrentStateName);
        // The switch runs Idle's end handler and Run's begin handler inside the Ping dispatch,
        // before Dispatch returns.
        Assert.Equal(new[] { "begin Idle", "ping in Idle", "end Idle", "begin Run" }, log);

        log.Clear();
        // Run has no Ping handler, so only the frame's update appears.
        GameSystem.Dispatch(new Ping());
        Engine.Frame();
        Assert.Equal(new[] { "update Run" }, log);
    }

    class Boot : Bootstrap
    {
        public override void BeginHook() { log.Add("begin"); }
        public override void InitializeSystem() { GameSystem.Initialize(); log.Add("system"); }
        public override void InitializeModule() { GameSystem.RegisterModule(new Entry(), ModulePriority.Default); log.Add("module"); }
        public override void EndHook() { log.Add("end"); }
    }

    class Entry : Module
    {
        [Handler] void OnAwaked(InitialExecution.Awaked m) { log.Add("awaked"); }
        [Handler] void OnStarted(InitialExecution.Started m) { log.Add("started"); }
        [Handler] void OnPaused(InitialExecution.Paused m) { log.Add("paused " + m.Pause); }
        [Handler] void OnQuitting(InitialExecution.Quitting m) { log.Add("quitting"); }
    }

    [Fact]
    public void InitialExecutionRunsBootstrapThenDispatchesItsMessages()
    {
        Engine.Reset();
        log.Clear();
        // Run calls the four bootstrap hooks in order. The entry module then receives awaked and
        // started by the end of the first frame, paused on Engine.Pause and quitting on
        // Engine.Quit.
        InitialExecution.Run(new Boot());
        Engine.Frame();
        Engine.Pause(true);
        Engine.Quit();
        Assert.Equal(new[] { "begin", "system", "module", "end", "awaked", "started", "paused True", "quitting" }, log);
    }

    static string State(Machine.State s) { return s.ToString(); }
}

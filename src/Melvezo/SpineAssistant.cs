/*
 * Routes the events of a Spine skeleton on the same GameObject to sound playback or to game
 * messages. Start subscribes to the animation state's Complete and Event callbacks, and OnDestroy
 * unsubscribes from them. OnEvent sorts each event by its data name into sound, sound stop, BGM,
 * BGM stop, BGM next, FX or general. Sound and BGM kinds either play through MasterAudio when
 * ProcessSoundEvent is set or go to MessageReceiver through GameSystem.Dispatch. FX events can be
 * handled and also dispatched. The message objects, query objects and parsed-name caches are
 * static, so every instance shares them and each new event of a kind overwrites the previous one's
 * fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Assertions;
using UE = UnityEngine;
using AnimationState = Spine.AnimationState;

namespace Melvezo
{
  // Assist the use of Spine library and Spine object.
  [AddComponentMenu("Melvezo/Spine/SpineAssistant")]
  public class SpineAssistant : MonoBehaviour
  {
    // Message Definition
    public class AnimationCompleted : MessageBase
    {
      /// <summary>
      /// OnCompleted fills these fields from the Spine Complete callback and from the track's
      /// current entry.
      /// </summary>
      public AnimationState State;
      public int TrackIndex;
      public int LoopCount;
      public string AnimName;
    }

    public class EventHappened : MessageBase
    {
      /// <summary>
      /// EventName is copied from Event.Data.Name, so a receiver can switch on it without touching
      /// the Spine event.
      /// </summary>
      public AnimationState State;
      public int TrackIndex;
      public Spine.Event Event;
      public string EventName;
    }

    public class SoundHappened : MessageBase
    {
      /// <summary>
      /// SoundEvent is the cached parse of the event name, and its Filters hold every dot-separated
      /// token after the first.
      /// </summary>
      public AnimationState State;
      public int TrackIndex;
      public Spine.Event Event;
      public SoundEvent SoundEvent;
    }

    public class SoundStopHappened : MessageBase
    {
      public AnimationState State;
      public int TrackIndex;
      public Spine.Event Event;
    }

    public class BGMHappened : MessageBase
    {
      /// <summary>
      /// The BGM messages carry no parsed data, and the playlist name is left in Event.String.
      /// </summary>
      public AnimationState State;
      public int TrackIndex;
      public Spine.Event Event;
    }

    public class BGMStopHappened : MessageBase
    {
      public AnimationState State;
      public int TrackIndex;
      public Spine.Event Event;
    }

    public class BGMNextHappened : MessageBase
    {
      public AnimationState State;
      public int TrackIndex;
      public Spine.Event Event;
    }

    // Query Definition
    public class SoundQuery : QueryBase
    {
      /// <summary>
      /// Input is the event's string payload and Conditions is the sending instance's Conditions
      /// dictionary. After a successful query, a non-empty Output names the sound to play, and an
      /// empty Output plays nothing.
      /// </summary>
      public string Input;
      public Dictionary<string, string> Conditions;
      public string Output;
    }

    // Parameters
    [HideInInspector]
    public object MessageReceiver;
    /// <summary>
    /// The Process flags send events to the built-in handlers and the Query flags let GameSystem
    /// remap names first. A sound-side event that is processed is not dispatched.
    /// </summary>
    public bool   ProcessSoundEvent = false;
    public bool   QuerySoundEvent   = false;
    public bool   LogSoundEvent     = false;
    public bool   ProcessFXEvent    = false;
    public bool   QueryFXEvent      = false;
    public bool   LogFXEvent        = false;
    // For SoundEvent
    public class SoundEvent
    {
      /// <summary>
      /// FullName is the whole event name and is also the cache key in soundEvents.
      /// </summary>
      public string       FullName;
      public List<string> Filters = new List<string>();
    }

    private const string           EVENT_SOUND     = "Sound";
    private const string           EVENT_SOUNDSTOP = "SoundStop";
    private const string           EVENT_BGM       = "BGM";
    private const string           EVENT_BGMSTOP   = "BGMStop";
    private const string           EVENT_BGMNEXT   = "BGMNext";
    /// <summary>
    /// The dot separator splits event names into a leading kind token followed by filter tokens.
    /// </summary>
    private static readonly char[] DOT_SEPARATORS  = new char[] { '.' };

    /// <summary>
    /// The cache is keyed by full event name and shared by all instances. Each distinct name is
    /// parsed once and then kept for the life of the domain.
    /// </summary>
    private static Dictionary<string, SoundEvent> soundEvents = new Dictionary<string, SoundEvent>();

    // For FXEvent
    public class FXEvent
    {
      /// <summary>
      /// Bone is the second dot token of the event name, for example "Hand" in "FX.Hand.Night".
      /// </summary>
      public string       FullName;
      public string       Bone;
      public List<string> Filters = new List<string>();
    }

    /// <summary>
    /// The trailing dot means a name must be "FX." plus something to route here, so a bare "FX"
    /// falls through to the general dispatch.
    /// </summary>
    private const string EVENT_FX = "FX.";

    private static Dictionary<string, FXEvent> fxEvents = new Dictionary<string, FXEvent>();

    // Temp variables
    private static AnimationCompleted completedMsg    = new AnimationCompleted();
    /// <summary>
    /// These single shared instances are reused on each dispatch to avoid allocation, so a receiver
    /// sees their contents overwritten by the next event of the same kind.
    /// </summary>
    private static EventHappened      eventHappenedMsg = new EventHappened();
    private static SoundHappened      soundHappenedMsg = new SoundHappened();
    private static SoundStopHappened  soundStopHappenedMsg = new SoundStopHappened();
    private static BGMHappened        bgmHappenedMsg = new BGMHappened();
    private static BGMStopHappened    bgmStopHappenedMsg = new BGMStopHappened();
    private static BGMNextHappened    bgmNextHappenedMsg = new BGMNextHappened();
    private static SoundQuery         soundQuery = new SoundQuery();
    public class FXHappened : MessageBase
    {
      public AnimationState State;
      public int TrackIndex;
      public Spine.Event Event;
      public FXEvent FxEvent;
      /// <summary>
      /// IsProcessed is cleared by DispatchFXEvent before parsing and set by HandleFX, so it
      /// reflects only the current event.
      /// </summary>
      public bool IsProcessed;
    }
    public class FXQuery : QueryBase
    {
      public string Input;
      public Dictionary<string, string> Conditions;
      public string Output;
    }

    private static FXHappened     fxHappenedMsg = new FXHappened();
    private static FXQuery        fxQuery = new FXQuery();

    /// <summary>
    /// When true, events are dropped unless MessageReceiver is set. When false, Dispatch is called
    /// even with a null receiver.
    /// </summary>
    public bool                   FilteredOnlyDispatching = true;
    /// <summary>
    /// Only the keys of Conditions matter to filter matching, and its values are not compared.
    /// </summary>
    public Dictionary<string, string> Conditions = new Dictionary<string, string>();
    /// <summary>
    /// When true, an FX event that went through HandleFX is not also dispatched.
    /// </summary>
    public bool                   DoNotDispatchProcessedFXEvent = true;

// Public Functions
    public static bool SetReceiver(GameObject obj, object receiver)
    {
      // Returns false and changes nothing when the GameObject lacks this component.
      var assist = obj.GetComponent<SpineAssistant>();
      if (assist == null)
        return false;
      assist.MessageReceiver = receiver;
      return true;
    }

// Private Functions
    private Transform               tr;
    private SkeletonAnimation       skelAnim;

    private void Start()
    {
      // The transform is cached because sound playback reads its position on every event.
      tr = transform;
      // Without a SkeletonAnimation nothing is subscribed, so this component never receives
      // events.
      skelAnim = GetComponent<SkeletonAnimation>();
      if (skelAnim != null)
      {
        skelAnim.state.Complete += OnCompleted;
        skelAnim.state.Event += OnEvent;
      }
    }

    private void OnDestroy()
    {
      if (skelAnim != null)
      {
        // Unsubscribing here keeps the Spine state from calling back into a destroyed component.
        skelAnim.state.Complete -= OnCompleted;
        skelAnim.state.Event -= OnEvent;
      }

      MessageReceiver = null;
    }

    private void OnDespawn()
    {
      // Clearing the receiver means later events are dropped while FilteredOnlyDispatching is on.
      MessageReceiver = null;
    }

    private void OnCompleted(AnimationState state, int trackIndex, int loopCount)
    {
      if (FilteredOnlyDispatching && MessageReceiver == null)
        return;

      completedMsg.State     = state;
      completedMsg.TrackIndex = trackIndex;
      // The animation name is read from the track's current entry at the moment of completion.
      completedMsg.AnimName  = state.GetCurrent(trackIndex).Animation.Name;
      completedMsg.LoopCount = loopCount;
      GameSystem.Dispatch(completedMsg, MessageReceiver);
    }

    private void OnEvent(AnimationState state, int trackIndex, Spine.Event e)
    {
      // The checks below run in order and the first match wins. For example, "Sound.Night" goes to
      // sound, "SoundStop" to sound stop and "FX.Hand" to FX.
      var eventName = e.Data.Name;

      // expected slot.attach event name: SoundName.Filter1.Filter2. ... Filter16
      if (eventName.StartsWith(EVENT_SOUND) && eventName != EVENT_SOUNDSTOP)
      {
        // Any name starting with "Sound", other than exactly "SoundStop", counts as a sound event,
        // including "SoundStopX".
        DispatchSoundEvent(state, trackIndex, e);
        return;
      }

      if (eventName == EVENT_SOUNDSTOP)
      {
        DispatchSoundStopEvent(state, trackIndex, e);
        return;
      }

      if (eventName == EVENT_BGM)
      {
        DispatchBGMEvent(state, trackIndex, e);
        return;
      }
      
      if (eventName == EVENT_BGMSTOP)
      {
        DispatchBGMStopEvent(state, trackIndex, e);
        return;
      }
      
      if (eventName == EVENT_BGMNEXT)
      {
        DispatchBGMNextEvent(state, trackIndex, e);
        return;
      }
     
      // expected fx.attach event name: FxName(string).BoneName.Filter1.Filter2. ... Filter16
      if (eventName.StartsWith(EVENT_FX))
      {
        DispatchFXEvent(state, trackIndex, e);
        return;
      }
      // Default
      DispatchGeneralEvent(state, trackIndex, e);
    }

    private void DispatchSoundEvent(AnimationState state, int trackIndex, Spine.Event e)
    {
      if (LogSoundEvent)
        LogEvent(state, trackIndex, e);

      // parse event name
      var soundEvent = ParseSoundEvent(e);
      // ParseSoundEvent never returns null, so this guard does not stop anything at present.
      if (soundEvent == null)
        return;

      // process internally
      if (ProcessSoundEvent)
      {
        // Internal handling ends the event here, and no message is sent.
        HandleSound(e, soundEvent);
        return;
      }

      if (FilteredOnlyDispatching && MessageReceiver == null)
        return;

      // dispatch message and query
      soundHappenedMsg.State = state;
      soundHappenedMsg.TrackIndex = trackIndex;
      soundHappenedMsg.Event = e;
      soundHappenedMsg.SoundEvent = soundEvent;
      GameSystem.Dispatch(soundHappenedMsg, MessageReceiver);
    }

    private void DispatchSoundStopEvent(AnimationState state, int trackIndex, Spine.Event e)
    {
      if (LogSoundEvent)
        LogEvent(state, trackIndex, e);

      // process internally
      if (ProcessSoundEvent)
      {
        HandleSoundStop(e);
        return;
      }

      // The stop, BGM, BGM-next and stop-BGM paths mirror the sound path, but with no parsing and
      // no filters.
      if (FilteredOnlyDispatching && MessageReceiver == null)
        return;

      // dispatch message and query
      soundStopHappenedMsg.State = state;
      soundStopHappenedMsg.TrackIndex = trackIndex;
      soundStopHappenedMsg.Event = e;
      GameSystem.Dispatch(soundStopHappenedMsg, MessageReceiver);
    }

    private void DispatchBGMEvent(AnimationState state, int trackIndex, Spine.Event e)
    {
      if (LogSoundEvent)
        LogEvent(state, trackIndex, e);

      // process internally
      if (ProcessSoundEvent)
      {
        HandleBGM(e);
        return;
      }

      if (FilteredOnlyDispatching && MessageReceiver == null)
        return;

      // dispatch message and query
      bgmHappenedMsg.State = state;
      bgmHappenedMsg.TrackIndex = trackIndex;
      bgmHappenedMsg.Event = e;
      GameSystem.Dispatch(bgmHappenedMsg, MessageReceiver);
    }

    private void DispatchBGMStopEvent(AnimationState state, int trackIndex, Spine.Event e)
    {
      if (LogSoundEvent)
        LogEvent(state, trackIndex, e);

      // process internally
      if (ProcessSoundEvent)
      {
        HandleBGMStop(e);
        return;
      }

      if (FilteredOnlyDispatching && MessageReceiver == null)
        return;

      // dispatch message and query
      bgmStopHappenedMsg.State = state;
      bgmStopHappenedMsg.TrackIndex = trackIndex;
      bgmStopHappenedMsg.Event = e;
      GameSystem.Dispatch(bgmStopHappenedMsg, MessageReceiver);
    }

    private void DispatchBGMNextEvent(AnimationState state, int trackIndex, Spine.Event e)
    {
      if (LogSoundEvent)
        LogEvent(state, trackIndex, e);

      // process internally
      if (ProcessSoundEvent)
      {
        HandleBGMNext(e);
        return;
      }

      if (FilteredOnlyDispatching && MessageReceiver == null)
        return;

      // dispatch message and query
      bgmNextHappenedMsg.State = state;
      bgmNextHappenedMsg.TrackIndex = trackIndex;
      bgmNextHappenedMsg.Event = e;
      GameSystem.Dispatch(bgmNextHappenedMsg, MessageReceiver);
    }

    private void LogEvent(AnimationState state, int trackIndex, Spine.Event e)
    {
      // GetCurrent can return null when the track has no entry, so the log falls back to "No
      // Entry".
      var trackEntry = state.GetCurrent(trackIndex);
      if (trackEntry != null)
        Debug.Log("SpineAssistant("+name+"): "+e.Data.Name+" / "+e.String+" / "+e.Float+" / "+trackEntry.Animation.Name+" / "+trackEntry.Time);
      else
        Debug.Log("SpineAssistant("+name+"): "+e.Data.Name+" / "+e.String+" / "+e.Float+" / No Entry");
    }

    private void DispatchFXEvent(AnimationState state, int trackIndex, Spine.Event e)
    {
      if (LogFXEvent)
        LogEvent(state, trackIndex, e);

      // parse event name
      fxHappenedMsg.IsProcessed = false;
      // A null result means the name lacked a bone token. The error is already logged and the
      // event is ignored.
      var fxEvent = ParseFXEvent(e);
      if (fxEvent == null)
        return;

      // process internally
      if (ProcessFXEvent)
      {
        // Unlike the sound path, this does not return, so the event can still be dispatched below.
        HandleFX(e, fxEvent);
      }

      if (FilteredOnlyDispatching && MessageReceiver == null)
        return;

      // IsProcessed is set even when filters or an empty query output kept anything from playing.
      if (fxHappenedMsg.IsProcessed && DoNotDispatchProcessedFXEvent)
        return;

      // dispatch message and query
      fxHappenedMsg.State = state;
      fxHappenedMsg.TrackIndex = trackIndex;
      fxHappenedMsg.Event = e;
      fxHappenedMsg.FxEvent = fxEvent;
      GameSystem.Dispatch(fxHappenedMsg, MessageReceiver);
    }

    private void DispatchGeneralEvent(AnimationState state, int trackindex, Spine.Event e)
    {
      if (FilteredOnlyDispatching && MessageReceiver == null)
        return;

      eventHappenedMsg.State      = state;
      eventHappenedMsg.TrackIndex = trackindex;
      eventHappenedMsg.Event      = e;
      eventHappenedMsg.EventName  = e.Data.Name;

      GameSystem.Dispatch(eventHappenedMsg, MessageReceiver);
    }
    
    private SoundEvent ParseSoundEvent(Spine.Event e)
    {
      var                  fullName = e.Data.Name;
      // A cache hit skips splitting. A miss builds the entry once and stores it under the full
      // name.
      SoundEvent soundEvent = soundEvents.GetOrDefault(fullName);
      if (soundEvent == null)
      {
        soundEvent          = new SoundEvent();
        soundEvent.FullName = fullName;
        var tokens          = fullName.Split(DOT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
        // Index 0 is the "Sound..." kind token and is skipped. For example, "Sound.Night.Rain"
        // yields filters [Night, Rain], and "Sound" alone yields none.
        for (var i = 1; i < tokens.Length; i++)
        {
          var filter = tokens[i];
          soundEvent.Filters.Add(filter);
        }
        soundEvents.Add(soundEvent.FullName, soundEvent);
      }
      return soundEvent;
    }

    private void HandleSound(Spine.Event e, SoundEvent soundEvent)
    {
      // In query mode the name filters are not checked, and the query decides what plays.
      if (QuerySoundEvent)
      {
        // Success is cleared first so a result left over from the last shared query cannot count.
        soundQuery.Success = false;
        soundQuery.Input = e.String;
        soundQuery.Conditions = Conditions;
        if (GameSystem.Query(soundQuery))
        {
          if (!soundQuery.Output.IsNullOrEmpty())
            DarkTonic.MasterAudio.MasterAudio.PlaySound3DAtVector3(soundQuery.Output, tr.position);
        }
        else
        {
          // When no handler answers, the raw event string plays unchanged.
          DarkTonic.MasterAudio.MasterAudio.PlaySound3DAtVector3(soundQuery.Input, tr.position);
        }
        return;
      }

      // Every filter token must be a key in Conditions. An event with no filters always plays.
      if (!ContainAllFilters(Conditions, soundEvent.Filters))
        return;
      // play the sound
      var soundName = e.String;
      // The sound name comes from the event's string payload, not from its name, and plays at the
      // object's position.
      DarkTonic.MasterAudio.MasterAudio.PlaySound3DAtVector3(soundName, tr.position);
    }

    private void HandleSoundStop(Spine.Event e)
    {
      // This stops all instances of the named sound, not just ones started by this object.
      DarkTonic.MasterAudio.MasterAudio.StopAllOfSound(e.String);
    }

    private void HandleBGM(Spine.Event e)
    {
      DarkTonic.MasterAudio.MasterAudio.StartPlaylist(e.String);
    }

    private void HandleBGMStop(Spine.Event e)
    {
      DarkTonic.MasterAudio.MasterAudio.StopPlaylist();
    }

    private void HandleBGMNext(Spine.Event e)
    {
      DarkTonic.MasterAudio.MasterAudio.TriggerNextPlaylistClip();
    }

    private void HandleFX(Spine.Event e, FXEvent fxEvent)
    {
      // This is marked before the query or filter checks, so a skipped FX still counts as
      // processed.
      fxHappenedMsg.IsProcessed = true;
      if (QueryFXEvent)
      {
        fxQuery.Success = false;
        fxQuery.Input = e.String;
        fxQuery.Conditions = Conditions;
        if (GameSystem.Query(fxQuery))
        {
          // A successful query with an empty Output suppresses the FX.
          if (!fxQuery.Output.IsNullOrEmpty())
            PlayFX(fxQuery.Output, fxEvent);
        }
        else
        {
          PlayFX(fxQuery.Input, fxEvent);
        }
        return;
      }
      
      // Filter matching is the same as the sound path when not querying.
      if (!ContainAllFilters(Conditions, fxEvent.Filters))
        return;
      PlayFX(e.String, fxEvent);
    }

    private void PlayFX(string fxName, FXEvent fxEvent)
    {
    }

    private FXEvent ParseFXEvent(Spine.Event e)
    {
      var                  fullName = e.Data.Name;
      FXEvent fxEvent = fxEvents.GetOrDefault(fullName);
      if (fxEvent == null)
      {
        fxEvent          = new FXEvent();
        fxEvent.FullName = fullName;
        // For example, "FX.Hand.Night.Rain" splits to [FX, Hand, Night, Rain], giving bone Hand
        // and filters [Night, Rain].
        var tokens = fullName.Split(DOT_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 2)
        {
          // Names with fewer than two tokens, such as "FX." which splits to [FX], are not cached,
          // so the error repeats on each occurrence.
          Debug.LogError("SpineAssistant.ParseFXEvent(): Bone parameter required: " + fullName);
          return null;
        }
        fxEvent.Bone = tokens[1];
        for (var i = 2; i < tokens.Length; i++)
        {
          var filter = tokens[i];
          fxEvent.Filters.Add(filter);
        }
        fxEvents.Add(fxEvent.FullName, fxEvent);
      }
      return fxEvent;
    }

    private bool ContainAllFilters(Dictionary<string, string> conditions, List<string> list)
    {
      // The check returns true for an empty list and stops at the first missing key.
      for (var i = 0; i < list.Count; i++)
      {
        var condition = list[i];
        if (!conditions.ContainsKey(condition))
          return false;
      }
      return true;
    }
  }
}

/*
 * Queues messages so they are dispatched only when the map screen is idle, and broadcasts an Idle
 * message on frames when nothing is queued and nothing blocks. Other code calls Enqueue, which
 * goes through the game's dispatcher into Handler_Enqueue. The Map layer's Showed message toggles
 * Active. While Active, Update keeps one polling coroutine alive; after a half-second delay it
 * releases at most one queued message per frame whenever CanProcessIdleMessages allows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IdleMessageController : Melvezo.Module
{
    private MapController mapController;
    private GameObject popupLayerObj;
    private bool coroutineIsRunning;
    /// <summary>
    /// Incremented on each coroutine start; a coroutine exits once this no longer equals its own
    /// id, so only the newest one keeps dispatching.
    /// </summary>
    private int coroutineId;
    private Queue<RequestEnqueue> idleMessages = new Queue<RequestEnqueue>();
    /// <summary>
    /// A single Idle instance is reused for every broadcast.
    /// </summary>
    private Idle idleMsg = new Idle();

    public bool Active { get; private set; }

    private MapController MapController
    {
        // Searched again on each access for as long as the module is not found.
        get { return mapController ?? (mapController = Melvezo.GameSystem.FindModule<MapController>()); }
    }

    public override void OnRegistered()
    {
    }

    public override void Update()
    {
        if (Active)
        {
            UpdateIdleMessages();
        }
    }

    [Melvezo.Handler("Map")]
    private void Handler_Map_UIELayerManager_Showed(Melvezo.UIELayerManager.Showed msg)
    {
        Active = msg.Active;
    }

    [Melvezo.Handler]
    private void Handler_Enqueue(RequestEnqueue msg)
    {
        // Requests without a payload are dropped.
        if (msg.Message == null)
        {
            return;
        }
        idleMessages.Enqueue(msg);
    }

    public static void Enqueue(Melvezo.MessageBase msg)
    {
        RequestEnqueue request = new RequestEnqueue();
        request.Message = msg;
        Melvezo.GameSystem.Dispatch(request, null);
    }

    private bool CanProcessIdleMessages()
    {
        // Blocked while the player's airplane is moving, while the Nana layer is visible, or while
        // any active layer sits at or above the Popup layer's Z, except Map and Transition layers.
        if (MapController != null && MapController.MyAirplane != null && MapController.MyAirplane.IsMoving)
        {
            return false;
        }
        if (Melvezo.UIELayerManager.GetVisible("Nana"))
        {
            return false;
        }
        // Cached after the first successful lookup; if Popup is not found, the layer check is
        // skipped and the lookup is retried on the next call.
        if (popupLayerObj == null)
        {
            popupLayerObj = Melvezo.UIELayerManager.FindGameObject("Popup");
        }
        if (popupLayerObj != null)
        {
            int popupZ = popupLayerObj.GetComponent<Melvezo.UIELayer>().LayerZ;
            for (int i = 0; i < Melvezo.UIELayerManager.Singleton.Layers.Count; i++)
            {
                Melvezo.UIELayer layer = Melvezo.UIELayerManager.Singleton.Layers[i];
                if (!layer.gameObject.activeSelf)
                {
                    continue;
                }
                // Layers below the popup's Z never block; the Popup layer itself has an equal Z,
                // so it blocks whenever it is active.
                if (layer.LayerZ < popupZ)
                {
                    continue;
                }
                if (layer.LayerName == "Map" || layer.LayerName.Contains("Transition"))
                {
                    continue;
                }
                return false;
            }
        }
        return true;
    }

    private void UpdateIdleMessages()
    {
        if (!coroutineIsRunning)
        {
            coroutineId++;
            coroutineIsRunning = true;
            Melvezo.Chore.Execute<int>(new Func<int, IEnumerator>(Chore_ProcessIdleMessages), coroutineId);
        }
        // Idle is sent on every qualifying frame, not once, and only while the queue is empty, so
        // queued messages go first.
        if (CanProcessIdleMessages() && idleMessages.Count == 0)
        {
            Melvezo.GameSystem.Dispatch(idleMsg, null);
        }
    }

    private IEnumerator Chore_ProcessIdleMessages(int coroutineId)
    {
        yield return Melvezo.WaitFor.Seconds(0.5f);
        // When Active turns false the loop ends within a frame, and the queued messages wait for
        // the next coroutine.
        while (Active && this.coroutineId == coroutineId)
        {
            yield return Melvezo.WaitFor.Update();
            // At most one message is released per frame, each one re-checked against the blocking
            // conditions.
            if (CanProcessIdleMessages() && idleMessages.Count > 0)
            {
                RequestEnqueue request = idleMessages.Dequeue();
                // The stored message goes out with the request's Filter, while Enqueue dispatched
                // the request itself with a null filter.
                Melvezo.GameSystem.Dispatch(request.Message, request.Filter);
            }
        }
        // Clearing this flag lets Update start a fresh coroutine the next time Active is true.
        coroutineIsRunning = false;
    }

    public class RequestEnqueue : Melvezo.MessageBase
    {
        public Melvezo.MessageBase Message;
    }

    public class Idle : Melvezo.MessageBase
    {
    }
}

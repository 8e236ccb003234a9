/*
 * Stores each reserved action with its due time in a static list. The module's Update removes and
 * runs the actions that are due, earliest first, and OnUnregistering discards whatever is still
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Deferred procedure calls: Reserve runs an action after a delay in game time, from the
    /// registered module's Update.
    /// </summary>
    public class DPCModule : Module
    {
        struct Reservation
        {
            public float DueTime;
            public Action Action;
        }

        /// <summary>
        /// Static, so every instance and every Reserve call share one queue.
        /// </summary>
        static List<Reservation> reservations = new List<Reservation>();

        public static void Reserve(float seconds, Action action)
        {
            var reservation = new Reservation();
            reservation.DueTime = Time.time + seconds;
            reservation.Action = action;
            reservations.Add(reservation);
        }

        public override void Update()
        {
            float now = Time.time;
            var due = reservations.FindAll(r => r.DueTime <= now);
            if (due.Count == 0)
                return;
            // Due entries are removed before running. An action that reserves again with zero
            // delay is therefore kept for the next Update, not run in this one.
            reservations.RemoveAll(r => r.DueTime <= now);
            // OrderBy is stable, so reservations with equal due times run in the order they were
            // made.
            foreach (var reservation in due.OrderBy(r => r.DueTime))
            {
                try
                {
                    // An exception is logged and the remaining due actions still run.
                    reservation.Action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        public override void OnUnregistering()
        {
            reservations.Clear();
        }
    }
}

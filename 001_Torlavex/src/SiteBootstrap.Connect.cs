/*
 * The bootstrap's connection and synchronous stepping: ConnectAsync opens this site's world
 * session in place of any open one, ApplyWorldState takes each world the session confirms for
 * this site, and RunNested runs a yielded step and every step it yields to the end on the spot.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Debug = UnityEngine.Debug;

namespace Torlavex
{
    public sealed partial class SiteBootstrap
    {
        /// <summary>
        /// Opens the world session for this site, retiring (and saving) any session still open.
        /// CreateSessionAndLoop reports a failed connection itself, so the task never faults.
        /// </summary>
        public async Task ConnectAsync()
        {
            RetireSession("the site connects again");
            try
            {
                await CreateSessionAndLoop();
            }
            catch (Exception error)
            {
                Debug.LogException(error);
            }
        }

        /// <summary>
        /// A world the server sent for this site. While the site is still building it waits in
        /// heldWorld, the newest replacing an older one, until FinishBuilding hands it on;
        /// otherwise it is shown now.
        /// </summary>
        void ApplyWorldState(JObject state)
        {
            if (state == null) return;
            if (Building || View == null)
            {
                heldWorld = state;
                return;
            }
            ShowAuthorityWorld(state, false);
        }

        /// <summary>
        /// Runs a value a step yielded: a nested step runs to its end here, with every step it
        /// yields in turn, each inside its performance marker; any other value (a frame wait)
        /// has nothing to wait for in a run that finishes on this call. <paramref name="total"/>
        /// is the whole run's clock, passed down to the nested steps.
        /// </summary>
        void RunNested(object step, Stopwatch total)
        {
            if (!(step is IEnumerator nested)) return;
            while (true)
            {
                bool more;
                using (PerfMarkers.Step(nested).Auto())
                    more = nested.MoveNext();
                if (!more) break;
                RunNested(nested.Current, total);
            }
        }
    }
}

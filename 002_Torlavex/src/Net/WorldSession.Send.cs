/*
 * The parts of the session's loop that send and wait: a batch of pending actions goes to POST
 * actions and each result settles its action; the loop then waits out its pace, which a Wake cuts
 * short. ConnectAsync starts a session without throwing, and CaptureForStore hands the sync
 * store's copy to a save.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net
{
    public sealed partial class WorldSession
    {
        /// <summary>The failure of the last <see cref="ConnectAsync"/>, or null when it connected.</summary>
        public Exception Error { get; private set; }

        /// <summary>Starts the session as <see cref="StartAsync"/> does, but keeps a failure in
        /// <see cref="Error"/> instead of throwing it.</summary>
        public async Task ConnectAsync()
        {
            Error = null;
            try
            {
                await StartAsync();
            }
            catch (Exception error)
            {
                Error = error;
                LastError = error;
            }
        }

        /// <summary>
        /// The sync store's copy as it stands, for saving. Without a store, or before the store
        /// holds a world, the copy has no state and no leaves.
        /// </summary>
        public WorldSyncStore.StoreSnapshot CaptureForStore()
            => client.Sync?.Snapshot()
               ?? new WorldSyncStore.StoreSnapshot(null,
                   Array.Empty<(string, WorldPublisher.Hex, byte[])>(), Array.Empty<(string, JToken, byte[])>());

        /// <summary>
        /// Sends the oldest pending actions, at most batchLimit of them, in one POST actions with
        /// the stream and the ruleset. Each result names its action by id: the action leaves the
        /// queue and ActionResolved reports it; actions the reply does not name stay queued for the
        /// next pass. A body the server finds too large halves the batch; a stream conflict
        /// cancels the queue under a new stream id.
        /// </summary>
        async Task SendBatchAsync()
        {
            var batch = pending.Take(batchLimit).ToList();
            var body = new JObject
            {
                ["protocolVersion"] = 1,
                ["rulesetVersion"] = rulesetVersion,
                ["clientId"] = clientId,
                ["actions"] = new JArray(batch.Select(action => action.DeepClone())),
            };

            JObject reply;
            try
            {
                reply = await client.PostActionsAsync(body, stop.Token);
            }
            catch (AuthorityException error) when (error.Status == 413 && batchLimit > 1)
            {
                // The next pass sends half as many; a single action that is still too large
                // fails as any other request does.
                batchLimit = Math.Max(1, batchLimit / 2);
                Debug.Log($"World authority: the batch was too large ({error.Message}); sending {batchLimit} action(s) at a time.");
                return;
            }
            catch (AuthorityException error) when (ClientStreamIds.IsStreamConflict(error.Status, error.Message))
            {
                int canceled = CancelPending("stream-restarted");
                EmitStatus($"{StreamRestarted} ({error.Message}; {canceled} commands).");
                return;
            }

            bool settled = false;
            using (PerfMarkers.ActionResults.Auto())
            {
                foreach (var result in reply["results"] as JArray ?? new JArray())
                {
                    string id = (string)result["id"];
                    var action = pending.FirstOrDefault(candidate => (string)candidate["id"] == id);
                    if (action == null) continue;
                    pending.Remove(action);
                    settled = true;
                    bool accepted = (bool?)result["accepted"] == true;
                    if (!standIns.Remove(id))
                    {
                        LastResultRevision = (long?)result["revision"] ?? -1;
                        ActionResolved?.Invoke(action, accepted, (string)result["reason"]);
                    }
                }
            }
            // A batch that got through brings the size back up for the next one.
            batchLimit = BatchSize;
            // The log is rewritten so the settled actions are not sent again after a restart.
            if (settled && logged) MarkLogChanged();
            Accept(reply);
        }

        /// <summary>
        /// How long the loop rests after a pass with nothing left to send: the poll pace, or with
        /// long polls whatever is left of LongPollPace since the last poll started, so a server
        /// that answers at once is not asked more than once a LongPollPace.
        /// </summary>
        TimeSpan IdleWait()
        {
            if (!LongPolling || Reconnecting) return IdlePoll;
            double since = Time.realtimeSinceStartupAsDouble - pollStartedAt;
            return since >= LongPollPace.TotalSeconds ? TimeSpan.Zero : LongPollPace - TimeSpan.FromSeconds(since);
        }

        /// <summary>
        /// Waits out <paramref name="wait"/>, or less when Wake is called meanwhile or came
        /// during the pass; the wake is used up here. Cancelling the token ends the wait with an
        /// OperationCanceledException.
        /// </summary>
        async Task WaitAsync(TimeSpan wait, CancellationToken stopToken)
        {
            var until = DateTime.UtcNow + wait;
            while (!wake)
            {
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) break;
                await Task.Delay(left < WakeCheck ? left : WakeCheck, stopToken);
            }
            wake = false;
        }

        /// <summary>How often a wait looks for a wake.</summary>
        static readonly TimeSpan WakeCheck = TimeSpan.FromMilliseconds(15);
    }
}

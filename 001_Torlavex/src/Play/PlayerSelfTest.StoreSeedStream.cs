/*
 * Runs two coroutine self-checks on the player client, recording results through Check and ending
 * with Finish. StoreSeed takes the first pouch slot with a species, adds seeds through a dev
 * action when none are pulled, submits a deposit and waits for the stored count at the bootstrap
 * site to rise. StreamTest waits for a world snapshot and a stream start and runs FertilizeOnce.
 * If a hold time is given at launch, it then watches world revisions through a server restart,
 * checks for fatal errors, stalls and reconnection, and runs FertilizeOnce again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The optional callback gets the planted species after the stored-count check, and is
        /// never called when the pouch has no slot with a species.
        /// </summary>
        IEnumerator StoreSeed(string where, Action<string> species = null)
        {
            var controller = bootstrap.Controller;
            var pouch = controller.SeedBank?["pouch"] as JArray;
            var slot = pouch?.OfType<JObject>().FirstOrDefault(s => (string)s["species"] != null);
            Check(slot != null, $"{where}: the pouch has a species to store");
            if (slot == null) yield break;
            string slotId = (string)slot["id"], planted = (string)slot["species"];
            // Counted before any submit, so the wait below passes only on a new stored seed:
            // before 3 needs 4 or more.
            int before = Stored(bootstrap.siteId);
            // The seeds the slot holds now, dry and fresh.
            int SeedsPulled() => (controller.SeedBank?["pouch"] as JArray)?.OfType<JObject>().FirstOrDefault(s => (string)s["id"] == slotId) is { } now
                ? ((int?)now["dry"] ?? 0) + ((int?)now["fresh"] ?? 0) : 0;
            // With no seeds pulled, a debug action adds some for the chosen slot and species, and
            // the wait has a 10-second limit.
            if (SeedsPulled() <= 0)
            {
                controller.DevAction(new JObject { ["type"] = "debug.seeds.add", ["slotId"] = slotId, ["species"] = planted });
                yield return WaitFor(() => SeedsPulled() > 0, 10f);
            }
            controller.Submit(new JObject { ["type"] = "seed.deposit", ["slotId"] = slotId, ["species"] = planted, ["quantity"] = 1 }, null, true);
            yield return WaitFor(() => Stored(bootstrap.siteId) > before, 15f);
            // Checked again because the wait can end on its time limit without the count rising.
            Check(Stored(bootstrap.siteId) > before, $"{where}: a seed of {planted} is stored, named for {bootstrap.siteId} ({before} → {Stored(bootstrap.siteId)})");
            species?.Invoke(planted);
        }

        IEnumerator StreamTest()
        {
            // Deadline for the first world snapshot; the loop yields each frame until a world
            // appears or the deadline passes.
            float realtimeSinceStartup = Time.realtimeSinceStartup + OfflineStartSeconds;
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < realtimeSinceStartup) yield return null;
            var session = bootstrap.Session;
            Check(World != null && session != null, "world snapshot received");
            if (World == null || session == null) { Finish(); yield break; }

            yield return WaitFor(() => session.StreamSequenceAtStart >= 0, 20f);
            Debug.Log($"StreamTest: stream id {session.ClientId}, stream sequence at start {session.StreamSequenceAtStart}, " +
                $"world revision {(long?)World["revision"]}.");

            // Baseline of the problem counter, so the count at the end covers only problems raised
            // after this point.
            int continuityBumps = bootstrap.Controller.ProblemSequence;
            yield return FertilizeOnce("first");

            var holdText = LaunchArguments.Value("-streamTestHold");
            // A missing or unparseable argument gives 0 and skips the whole hold phase.
            var hold = float.TryParse(holdText, out var holdSeconds) ? holdSeconds : 0f;
            if (hold > 0f)
            {
                var statuses = new List<string>();
                // The stamp reduces to Time.timeSinceLevelLoad, so status lines read in seconds
                // since the level loaded.
                Action<string> noteStatus = status => statuses.Add((Time.realtimeSinceStartup - (Time.realtimeSinceStartup - Time.timeSinceLevelLoad)) + "s " + status);
                session.StatusChanged += noteStatus;
                // revisionAtStart is replaced on every change, so a jump is measured between
                // consecutive revisions seen; a missing revision reads as -1.
                long revisionAtStart = (long?)World["revision"] ?? -1, worldMaxJump = 0;
                float lastNewWorld = Time.realtimeSinceStartup, worldMaxGap = 0f;
                float end = Time.realtimeSinceStartup + hold;
                Debug.Log($"StreamTest: holding the session for {hold:0} s (restart the authority now).");
                // Ends at the hold deadline, or as soon as the session reports a fatal error.
                while (Time.realtimeSinceStartup < end && session.FatalError == null)
                {
                    long revision = (long?)World?["revision"] ?? -1;
                    if (revision != revisionAtStart)
                    {
                        worldMaxGap = Mathf.Max(worldMaxGap, Time.realtimeSinceStartup - lastNewWorld);
                        worldMaxJump = Math.Max(worldMaxJump, revision - revisionAtStart);
                        revisionAtStart = revision;
                        lastNewWorld = Time.realtimeSinceStartup;
                    }
                    yield return null;
                }
                session.StatusChanged -= noteStatus;
                foreach (var status in statuses) Debug.Log($"StreamTest: status {status}");
                Debug.Log($"StreamTest: largest revision jump {worldMaxJump}, longest time without a new world {worldMaxGap:0.0} s, " +
                    $"last new world {Time.realtimeSinceStartup - lastNewWorld:0.0} s before the end.");
                Check(session.FatalError == null, "no fatal error during the hold (" + (session.FatalError ?? "none") + ")");
                Check(session.Connected, "connected at the end of the hold");
                // A stall is no revision change in the last 5 seconds: a last change 6 s before
                // the end fails.
                Check(Time.realtimeSinceStartup - lastNewWorld < 5f, "the world kept coming until the end of the hold (no stall)");

                yield return FertilizeOnce("second, after the hold");
            }

            int shown = bootstrap.Controller.ProblemSequence - continuityBumps;
            // Any number of problems passes when the latest one is a lost connection.
            Check(shown == 0 || bootstrap.Controller.LastProblem.StartsWith("Connection lost"), $"no problem on screen other than a lost connection ({shown} shown; last: \"{bootstrap.Controller.LastProblem}\")");
            Check(bootstrap.Controller.LastProblem == null || !bootstrap.Controller.LastProblem.StartsWith("The world server lost the order of your changes, so the unsent ones were canceled"), "no stream conflict");
            Finish();
        }
    }
}

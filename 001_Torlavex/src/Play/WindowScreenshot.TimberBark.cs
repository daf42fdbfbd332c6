/*
 * Judges timber-fall sound captures and runs the bark sequence that produces them. Each check
 * reads one part's entry from the shared summary JObject and returns a one-line failure reason, or
 * null when the part passes. RunBarkParts is a coroutine. It hooks a crash watcher to trees.Crashed,
 * moves the site clock to the rest flat when one is set, and runs the bark parts in a fixed order.
 * It then picks the first failure, writes summary.json and log.txt to output, and quits with 1 or
 * 0. The summary, ids, roles, trees, log and flatRest are fields shared with the rest of the
 * class.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.Live;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        private sealed partial class TimberRun
        {
            /// <summary>
            /// Checks run in a fixed order and the first one that fails gives the message. A
            /// missing cracks, snaps, crashes or played count casts to null, and a lifted
            /// comparison with null is false, so a missing count passes its check.
            /// </summary>
            internal string CheckPart(string part, bool raze, int wantCracks = 1, int wantSnaps = 0)
            {
                if (!(summary[part] is JObject result))
                {
                    return part + ": no part ran";
                }
                if ((int?)result["cracks"] < wantCracks)
                {
                    return string.Format("{0}: {1} cracks, {2} wanted", part, result["cracks"], wantCracks);
                }
                if ((int?)result["snaps"] < wantSnaps)
                {
                    return string.Format("{0}: {1} snaps, {2} wanted", part, result["snaps"], wantSnaps);
                }
                if ((int?)result["crashes"] < 1)
                {
                    return part + ": no crash";
                }
                // The fall must have been seen at a whole-number frame; a missing token or any
                // other token type fails here.
                var fallFrame = result["watchedFallFrame"];
                if (fallFrame == null || fallFrame.Type != JTokenType.Integer)
                {
                    return part + ": the fall never played";
                }
                if ((int?)result["played"] < 1)
                {
                    return part + ": no timber sound played";
                }
                // Only a recorded sound is judged: a negative margin such as -2.5 dB means the
                // fall was quieter than the ambience peak, and the part fails.
                if (result["sound"] is JObject sound && (bool?)sound["recorded"] == true && (double?)sound["fallOverAmbienceDb"] < 0d)
                {
                    return string.Format("{0}: the fall was no louder than the ambience's loudest 50 ms before it ({1} dB; ambience peak {2} dB)", part, sound["fallOverAmbienceDb"], sound["ambiencePeakDb"]);
                }
                if (raze && (int?)result["fell"] < 1)
                {
                    return part + ": the raze felled no tree";
                }
                // For a raze, the fall frame must equal the frame the plant went; any difference,
                // such as 212 against 210, fails.
                if (raze && (int?)result["watchedFallFrame"] != (int?)result["watchedGoneFrame"])
                {
                    return part + ": the fall started after its plant went";
                }
                return null;
            }

            /// <summary>The mass part is a raze, judged like any other.</summary>
            internal string MassFailure() => CheckPart("mass", true);

            internal bool IsTrunkForm(string id)
            {
                return FallenTrees.TrunkForm(controller.Catalog?.Get(id));
            }

            /// <summary>
            /// A trunk-form id must show at least one crack; any other id must show at least one
            /// snap instead, with no crack required.
            /// </summary>
            internal string CheckPartFor(string part, bool raze, string id)
            {
                if (!IsTrunkForm(id))
                {
                    return CheckPart(part, raze, 0, 1);
                }
                return CheckPart(part, raze, 1, 0);
            }

            internal bool HasId(int i)
            {
                return ids[i] != null;
            }

            /// <summary>
            /// Returns null at once unless DeadTreeView.SoundFitOn is set; a carryFailed message
            /// already in the summary is passed on unchanged.
            /// </summary>
            internal string CheckCarry()
            {
                if (!DeadTreeView.SoundFitOn)
                {
                    return null;
                }
                var carryFailed = (string)summary["carryFailed"];
                if (carryFailed != null)
                {
                    return carryFailed;
                }
                if (!(summary["fell-young"] is JObject young))
                {
                    return "fell-young: no part ran";
                }
                // watchedCrashed must be exactly false, so null fails as well as true; a missing
                // snaps count still passes the snap check.
                if ((int?)young["snaps"] < 1 || (bool?)young["watchedCrashed"] != false)
                {
                    return string.Format("fell-young: {0} snaps, crashed {1}; a snap and no crash wanted", young["snaps"], young["watchedCrashed"]);
                }
                // At least one of the two grown parts must have run, and each that ran needs a
                // crack and watchedCrashed exactly true.
                var grown = new[] { "fell-play", "fell-far" }.Where(name => summary[name] is JObject).ToList();
                if (grown.Count == 0)
                {
                    return "fell-play, fell-far: neither tree reached growth 4, so no natural crash was checked";
                }
                foreach (var name in grown)
                {
                    if (summary[name] is JObject part)
                    {
                        if ((int?)part["cracks"] < 1 || (bool?)part["watchedCrashed"] != true)
                        {
                            return string.Format("{0}: {1} cracks, crashed {2}; a crack and a crash wanted", name, part["cracks"], part["watchedCrashed"]);
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// True only for a trunk-form role id whose TreeGrowth value is not below 4.
            /// </summary>
            internal bool IsGrownTrunk(int i)
            {
                return IsTrunkForm(roles[i].Item1) && !(TreeGrowth(i) < 4);
            }

            internal bool IsNotTrunk(int i)
            {
                return !IsTrunkForm(roles[i].Item1);
            }

            internal IEnumerator RunBarkParts()
            {
                float lastCrash = Time.realtimeSinceStartup;
                var crashTimes = new List<float>();
                List<int> bigTrees;
                // Notes the time of every crash.
                void OnCrash(string id, Vector3 strike, Vector3 middle, float size)
                {
                    lastCrash = Time.realtimeSinceStartup;
                    crashTimes.Add(lastCrash);
                }
                // Waits until seconds have passed since the last crash, so each part starts quiet.
                IEnumerator QuietFor(float seconds)
                {
                    while (Time.realtimeSinceStartup - lastCrash < seconds)
                        yield return null;
                }
                // Takes the next big tree off the list.
                int NextBigTree()
                {
                    int tree = bigTrees[0];
                    bigTrees.RemoveAt(0);
                    return tree;
                }
                // Seconds from crash k to the latest crash.
                float SinceCrash(int k) => crashTimes[crashTimes.Count - 1] - crashTimes[k];
                // The watcher stays subscribed for the whole run and is removed before the files
                // are written, so later crashes no longer reach it.
                trees.Crashed += OnCrash;
                // Big trees are the "mass" roles with TreeGrowth not below 4; fewer than five skips
                // every part, but the files are still written and the exit code is 1.
                bigTrees = Enumerable.Range(0, ids.Count).Where(i => roles[i].Item3 == "mass" && !(TreeGrowth(i) < 4)).ToList();
                string failed = null;
                // With the flag, a missing or already passed rest time fails; if
                // SiteAnimals.Active is null, the comparison is false and a set flatRest passes.
                // The big-tree count check below can overwrite this message.
                if (LaunchArguments.Has("-windowTimberBridgeFlat") && (!flatRest.HasValue || flatRest <= SiteAnimals.Active?.Now))
                {
                    failed = "no rest flat on her side ahead: the flag needs no -captureFocus";
                }
                if (bigTrees.Count < 5)
                {
                    failed = string.Format("{0} big trees, 5 wanted", bigTrees.Count);
                }
                else
                {
                    if (flatRest.HasValue)
                    {
                        var rest = flatRest.GetValueOrDefault();
                        var animals = SiteAnimals.Active;
                        if (animals != null)
                        {
                            Log(string.Format("Bridge's clock moves on {0:0} s, to her rest flat on her side", rest - animals.Now));
                            // The clock only moves forward: with rest at 500 and Now at 380, the
                            // offset grows by 120 s, while a past rest is only logged.
                            if (rest > animals.Now)
                            {
                                SiteAnimals.ClockOffset += rest - animals.Now;
                            }
                            yield return new WaitForSecondsRealtime(1f);
                        }
                    }

                    var oneTree = NextBigTree();
                    Log(string.Format("Bridge at {0:0.0},{1:0.0}", BridgeAt().x, BridgeAt().y));
                    yield return RecordPart("bark-one", new List<int> { oneTree }, 30f, 0.3f, 13f, false);

                    // The restart and again trees are picked before the run starts, each by its
                    // own NextBigTree call, in this order.
                    var restartTree = NextBigTree();
                    var againTree = NextBigTree();
                    yield return QuietFor(65f);
                    yield return RecordPart("bark-run", bigTrees, 60f, 0.4f, bigTrees.Count + 14f, false);
                    yield return QuietFor(47f);
                    yield return RecordPart("bark-restart", new List<int> { restartTree }, 30f, 0.3f, 13f, false);

                    // Judged on crashTimes as they stand after bark-restart. It fails with fewer
                    // than three entries, when SinceCrash(Count - 2) is 60 or more, or when SinceCrash(1) is
                    // 60 or less; with fewer than three, SinceCrash is skipped and the message shows 0
                    // for both.
                    const float restartGap = 60f;
                    var restartFailed = crashTimes.Count < 3 || SinceCrash(crashTimes.Count - 2) >= restartGap || SinceCrash(1) <= restartGap
                        ? string.Format("bark-restart proves nothing: {0} crashes, {1:0.0} s after the run's last, {2:0.0} s after its first",
                            crashTimes.Count,
                            crashTimes.Count < 3 ? 0f : SinceCrash(crashTimes.Count - 2),
                            crashTimes.Count < 3 ? 0f : SinceCrash(1))
                        : null;
                    yield return QuietFor(65f);
                    yield return RecordPart("bark-again", new List<int> { againTree }, 30f, 0.3f, 13f, false);

                    var shrubs = Enumerable.Range(0, ids.Count).Where(i => roles[i].Item3 == "beside" && ids[i] != null).ToList();
                    string shrubFailed = null;
                    if (shrubs.Count > 0)
                    {
                        yield return QuietFor(65f);
                        yield return RecordPart("bark-shrub", shrubs, 30f, 0.3f, 13f, false);
                        var shrub = summary["bark-shrub"] as JObject;
                        // A missing bark-shrub entry fails here: its crash count casts to null and
                        // passes, but null != 0 is true for the thud count.
                        if ((int?)shrub?["crashes"] < 1 || (int?)shrub?["bridgeThuds"] != 0 || (int?)shrub?["bridgeBarks"] != 0)
                        {
                            shrubFailed = string.Format("bark-shrub: {0} crashes, {1} thuds and {2} barks; a crash, no thud and no bark wanted", shrub?["crashes"], shrub?["bridgeThuds"], shrub?["bridgeBarks"]);
                        }
                    }
                    if (failed == null)
                    {
                        // Only the first failure in this order is reported, and an earlier flag or
                        // big-tree failure is kept as it is.
                        failed = restartFailed ?? BarkFailure("bark-one", 1, 1) ?? BarkFailure("bark-run", 1, 2) ?? BarkFailure("bark-restart", 0, 1) ?? BarkFailure("bark-again", 1, 1) ?? shrubFailed;
                    }
                }

                trees.Crashed -= OnCrash;
                // The summary and log are written on pass and fail alike, with the failure reason
                // stored in the summary.
                summary["failed"] = failed;
                File.WriteAllText(Path.Combine(output, "summary.json"), summary.ToString());
                File.WriteAllLines(Path.Combine(output, "log.txt"), log);
                if (failed != null)
                {
                    Debug.LogError("Timber capture: FAIL: " + failed + ".");
                    Application.Quit(1);
                    // Application.Quit does not end the coroutine by itself; yield break keeps a
                    // failed run from logging done and quitting with 0.
                    yield break;
                }
                Log("done");
                Application.Quit(0);
            }
        }
    }
}

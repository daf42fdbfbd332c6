/*
 * Runs a repeated self-test on the graphics device: each check clears a small render target to a
 * colour derived from its index, reads it back asynchronously and compares the first pixel with
 * that colour. Install creates one hidden, persistent instance at startup, Start builds the target
 * and command buffer, Update schedules checks and times out lost answers, and Read judges each
 * answer. Results flow through Record into a Verdict, which turns runs of like results into a
 * state, logs each change and raises Changed. Once Report is called, the game's own results feed
 * the Verdict and readbacks only add to logged counts.
 */
using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Torlavex
{
    // Does this graphics device actually draw?
    //
    // A clear of a small target and a readback of it go down the same queue, every
    // quarter second at first and less often later, and the answer comes back through an
    // AsyncGPUReadback. Three failures in a row say the device cannot draw, three passes
    // in a row that it draws.
    //
    // The colours are stepped, so a stale answer reads differently from the current one.
    // And they are never white or black, so an empty target and a missed clear read
    // differently.
    //
    // Once the game reports its own checks through Report, those decide, and the
    // readback only goes to the log.
    //
    // -drawCheck fail reports a failure every time, so the consequence of a dead device can
    // be seen without finding one.
    //
    // -drawCheck off turns it off.
    public sealed class DrawCheck : MonoBehaviour
    {
        /// <summary>
        /// Both run lengths are applied in Verdict.Add; AnswerSeconds is how long Update waits for
        /// a readback before treating it as lost.
        /// </summary>
        public const int FailRun = 3;
        public const int PassRun = 3;
        public const float AnswerSeconds = 3f;
        public const float EarlyInterval = 0.25f;
        public const float LateInterval = 2f;
        // The check looks every quarter second for this long, and for as long as the
        // device is not known to draw, then every two seconds.
        public const float EarlySeconds = 20f;

        /// <summary>
        /// Optional text appended to every Describe summary whenever it returns non-null.
        /// </summary>
        public static Func<string> Detail;

        /// <summary>
        /// Turns a stream of pass and fail results into a state that changes only after a run of
        /// like results, so one odd answer never flips it.
        /// </summary>
        public sealed class Verdict
        {
            int failsInRow;
            int passesInRow;

            public State Current { get; private set; }
            public int Checks { get; private set; }
            public int Failures { get; private set; }
            public string LastFailure { get; private set; }

            // True when the state changes.
            public bool Add(bool passed, string failure = null)
            {
                // Every result counts toward Checks, and each result resets the opposite run to
                // zero.
                Checks++;
                if (passed)
                {
                    passesInRow++;
                    failsInRow = 0;
                }
                else
                {
                    failsInRow++;
                    passesInRow = 0;
                    Failures++;
                    LastFailure = failure;
                }
                // Example: fail, fail, pass, fail, fail, fail stays Unknown until the sixth
                // result, the third fail in a row, which gives CannotDraw; after that only three
                // passes in a row bring Draws. Mixed results keep the current state.
                State state = failsInRow >= FailRun ? State.CannotDraw
                    : passesInRow >= PassRun ? State.Draws
                    : Current;
                if (state == Current)
                    return false;
                Current = state;
                return true;
            }
        }

        public enum State { Unknown, Draws, CannotDraw }

        /// <summary>
        /// With no instance, because the check was never installed or has been destroyed, the state
        /// reads Unknown and the summary reads off.
        /// </summary>
        public static State Current => instance != null ? instance.verdict.Current : State.Unknown;
        public static string Summary => instance != null ? instance.Describe() : "off";
        /// <summary>
        /// Raised from Record with the new state, and only when the Verdict changes.
        /// </summary>
        public static event Action<State> Changed;

        public static void Report(bool passed, string failure)
        {
            // Reports made before installation, or with the check off, are dropped.
            if (instance == null)
                return;
            // The game reports now; the readback only goes to the log.
            ReadbackOnly = false;
            instance.Record(passed, failure);
        }

        // The stepped colours, drifting at different rates, repeat only every 254 checks.
        public static Color32 Expected(int index)
        {
            // The double modulo maps any index, negative ones included, into 0 to 253, so every
            // channel lies in 1 to 254 and is never 0 or 255. Example: index 0 gives 1, 62, 128;
            // index 1 gives 2, 159, 159; index 254 repeats index 0.
            int i = ((index % 254) + 254) % 254;
            return new Color32((byte)(1 + i), (byte)(1 + (i * 97 + 61) % 254), (byte)(1 + (i * 31 + 127) % 254), 255);
        }

        // The GPU may round this differently, by a step, and a sRGB target stores the
        // result gamma-crossed. So the readback accepts the colour named and the same
        // colour gamma-crossed, with an opaque alpha.
        public static bool Answers(int index, byte r, byte g, byte b, byte a)
        {
            Color32 want = Expected(index);
            // Alpha must be 254 or 255, and red, green and blue must all be within one step of the
            // expected colour, or all within one step of its gamma-to-linear form, never a mix of
            // the two.
            return a >= 254 && (Near(r, g, b, want.r, want.g, want.b) || Near(r, g, b, Linear(want.r), Linear(want.g), Linear(want.b)));
        }

        static bool Near(byte r, byte g, byte b, byte wr, byte wg, byte wb)
        {
            return Math.Abs(r - wr) <= 1 && Math.Abs(g - wg) <= 1 && Math.Abs(b - wb) <= 1;
        }

        static byte Linear(byte v)
        {
            // Passes an 8-bit channel through Unity's gamma-to-linear curve and rounds it back
            // into 0 to 255.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.GammaToLinearSpace(v / 255f) * 255f), 0, 255);
        }

        public static Color ClearColour(int index)
        {
            // The Color32 converts implicitly to a 0-to-1 Color, the form ClearRenderTarget takes.
            return Expected(index);
        }

        // Whether the readback decides; off once the game reports for itself.
        public static bool ReadbackOnly = true;

        /// <summary>
        /// The value given to -drawCheck on the command line; off and fail are the only values
        /// acted on.
        /// </summary>
        private static string Flag => LaunchArguments.Value("-drawCheck");

        /// <summary>
        /// Set only by Install and cleared by OnDestroy; every static member reads through it.
        /// </summary>
        private static DrawCheck instance;
        private readonly Verdict verdict = new Verdict();

        private RenderTexture target;
        private CommandBuffer commands;
        private int index;
        /// <summary>
        /// -1 means no readback is in flight; otherwise it is the one check index whose answer Read
        /// will accept.
        /// </summary>
        private int pendingIndex = -1;
        private float pendingSince;
        /// <summary>
        /// All times here are Time.realtimeSinceStartup seconds; nextAt and nextAlive start at
        /// zero, so the first Update queues a check at once.
        /// </summary>
        private float nextAt;
        private float startedAt;
        private bool simulateFailure;
        /// <summary>
        /// Set after the first cannot-draw message, so later ones log as warnings.
        /// </summary>
        private bool reported;
        private float nextFailureLog;
        private float nextAlive;
        /// <summary>
        /// Readback tallies for the log only, kept apart from the Verdict's own counts.
        /// </summary>
        int readbackPasses;
        int readbackFailures;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Runs once after the first scene loads and is skipped in the editor and in batch
            // mode, so only player builds check.
            if (!Application.isPlaying || Application.isEditor || Application.isBatchMode)
                return;
            if (Flag == "off")
            {
                Debug.Log("Draw check: off (-drawCheck off).");
                return;
            }
            // The null device draws nothing by design, and a draw check would read that as
            // a device that cannot draw.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                return;
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                Debug.Log($"Draw check: off ({SystemInfo.graphicsDeviceType} has no GPU readback).");
                return;
            }
            // Hidden from the hierarchy and kept across scene loads, so one instance lives for the
            // whole run.
            var holder = new GameObject("Draw check") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(holder);
            instance = holder.AddComponent<DrawCheck>();
        }

        void Start()
        {
            // Any value other than off or fail runs the normal check.
            simulateFailure = Flag == "fail";
            // 4x4, not 1x1: on an Exynos Mali-G710 the readback of a 1x1 target is ready
            // long before anything has been drawn into it, and every answer is a stale zero.
            target = new RenderTexture(4, 4, GraphicsFormat.R8G8B8A8_UNorm, GraphicsFormat.None)
            {
                name = "Draw check",
                useMipMap = false,
            };
            // No depth buffer is requested, since only colour is cleared and read.
            target.Create();
            commands = new CommandBuffer { name = "Draw check" };
            // The start time anchors both the early-interval period and the one-second quiet spell
            // of the alive log.
            startedAt = Time.realtimeSinceStartup;
            Debug.Log($"Draw check: on ({SystemInfo.graphicsDeviceType}), a 4\u00d74 readback every {EarlyInterval:0.##} s for " +
                $"{EarlySeconds:0} s, then every {LateInterval:0} s" + (simulateFailure ? "; -drawCheck fail: every check fails." : "."));
        }

        void Update()
        {
            float now = Time.realtimeSinceStartup;
            // Only one readback is ever in flight: while one is pending and younger than
            // AnswerSeconds, the whole Update returns and no new check is queued.
            if (pendingIndex >= 0)
            {
                if (now - pendingSince < AnswerSeconds)
                    return;
                int lost = pendingIndex;
                // Clearing pendingIndex here means a late answer for the lost check is ignored by
                // Read.
                pendingIndex = -1;
                if (ReadbackOnly)
                    Record(false, $"no answer in {AnswerSeconds:0} s (check {lost})");
                else
                {
                    readbackFailures++;
                    LogFailure($"readback {lost}: no answer in {AnswerSeconds:0} s");
                }
            }
            if (now >= nextAlive)
            {
                // The alive line comes every 30 s but not within the first second, so the very
                // first Update, with nextAlive still zero, stays silent.
                nextAlive = now + 30f;
                if (now - startedAt > 1f)
                    Debug.Log($"Draw check: still checking, {Describe()}; readbacks {readbackPasses} passed, " +
                        $"{readbackFailures} failed" + (ReadbackOnly ? "." : " (the log's only; the command buffers decide)."));
            }
            if (now < nextAt)
                return;
            // Checks come every EarlyInterval during the first EarlySeconds and whenever the state
            // is not Draws, so a device that stops drawing later returns to quarter-second checks;
            // otherwise every LateInterval.
            nextAt = now + (now - startedAt < EarlySeconds || verdict.Current != State.Draws ? EarlyInterval : LateInterval);
            // Each check takes a fresh index and so a fresh colour, which is what makes a stale
            // answer fail to match.
            int check = index++;
            // The readback is of this same target, queued after the clear, so it cannot
            // overtake it.
            commands.Clear();
            commands.SetRenderTarget(target);
            commands.ClearRenderTarget(false, true, ClearColour(check));
            Graphics.ExecuteCommandBuffer(commands);
            pendingIndex = check;
            pendingSince = now;
            // The callback captures this check's index, letting Read drop answers that arrive
            // after a timeout or after a newer request.
            AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, request => Read(check, request));
        }

        // While the readback decides, its answer goes to the verdict; once the game reports
        // for itself, the readback only counts for the log.
        void Read(int check, AsyncGPUReadbackRequest request)
        {
            // this == null uses Unity's destroyed-object test, so an answer arriving after the
            // component is gone does nothing.
            if (this == null || check != pendingIndex)
                return;
            pendingIndex = -1;
            // Once the game reports, a readback only moves the readback tallies and the throttled
            // log, never the Verdict.
            if (!ReadbackOnly && !simulateFailure)
            {
                if (!request.hasError)
                {
                    Unity.Collections.NativeArray<byte> data = request.GetData<byte>();
                    // Only the first four bytes, the first pixel in RGBA32 order, are compared.
                    if (data.Length >= 4 && Answers(check, data[0], data[1], data[2], data[3]))
                    {
                        readbackPasses++;
                        return;
                    }
                }
                readbackFailures++;
                LogFailure($"readback {check} failed");
                return;
            }
            // With -drawCheck fail every answer is recorded as a failure without its data being
            // looked at.
            if (simulateFailure)
                Record(false, "-drawCheck fail");
            else if (request.hasError)
                Record(false, "readback error");
            else
            {
                Unity.Collections.NativeArray<byte> data = request.GetData<byte>();
                if (data.Length < 4)
                    Record(false, $"readback of {data.Length} bytes");
                else if (Answers(check, data[0], data[1], data[2], data[3]))
                    Record(true);
                else
                {
                    Color32 want = Expected(check);
                    // The message shows the bytes read next to the colour expected, whose alpha is
                    // always 255.
                    Record(false, $"wrong colour {data[0]},{data[1]},{data[2]},{data[3]} for {want.r},{want.g},{want.b},{want.a}");
                }
            }
        }

        void LogFailure(string failure)
        {
            // Failure lines are throttled to one a second; failures in between still count but are
            // not logged.
            float now = Time.realtimeSinceStartup;
            if (now < nextFailureLog)
                return;
            nextFailureLog = now + 1f;
            Debug.Log($"Draw check: {failure} at {now:0.0} s ({Describe()}).");
        }

        void Record(bool passed, string failure = null)
        {
            // Readback tallies move only while the readback decides, so results sent through
            // Report never inflate them.
            if (passed)
                readbackPasses += ReadbackOnly ? 1 : 0;
            else
            {
                readbackFailures += ReadbackOnly ? 1 : 0;
                LogFailure(failure);
            }
            // Nothing more happens unless the Verdict's state actually changed.
            if (!verdict.Add(passed, failure))
                return;
            float seconds = Time.realtimeSinceStartup;
            if (verdict.Current == State.CannotDraw)
            {
                string message = $"Draw check: the GPU is not running the game's work: {Describe()}, {seconds:0.0} s after launch. The window shows " +
                    $"black or an old frame. GPU {SystemInfo.graphicsDeviceName}, {SystemInfo.systemMemorySize} MB memory, window {Screen.width}\u00d7{Screen.height}.";
                // The first cannot-draw message is an error and any later one a warning, so a
                // device that flips back and forth raises only one error per run.
                if (reported)
                    Debug.LogWarning(message);
                else
                    Debug.LogError(message);
                reported = true;
            }
            else
                Debug.Log($"Draw check: the GPU runs the game's work: {Describe()}, {seconds:0.0} s after launch.");
            // Listeners hear every change, including a return to Draws.
            Changed?.Invoke(verdict.Current);
        }

        string Describe()
        {
            // Example: a summary reads "cannot draw, 7 checks, 3 failed (last: readback error)",
            // followed by a semicolon and the Detail text when Detail returns non-null.
            string what = verdict.Current == State.Draws ? "draws" : verdict.Current == State.CannotDraw ? "cannot draw" : "not known yet";
            string detail = Detail?.Invoke();
            return $"{what}, {verdict.Checks} checks, {verdict.Failures} failed" +
                (verdict.Failures > 0 ? $" (last: {verdict.LastFailure})" : "") + (detail != null ? $"; {detail}" : "");
        }

        void OnDestroy()
        {
            // Only the current instance clears the static reference, after which Current falls
            // back to Unknown and Summary to off.
            if (instance == this)
                instance = null;
            // The command buffer and the target's GPU memory are released, then the texture object
            // itself is destroyed.
            commands?.Release();
            if (target != null)
            {
                target.Release();
                Destroy(target);
            }
        }
    }
}

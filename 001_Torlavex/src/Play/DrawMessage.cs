using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// The game's words for the system's message, shown when the GPU cannot draw.
    /// </summary>
    public static class DrawMessage
    {
        public const string Title = "Torlavexation can't draw right now";
        public const string Ok = "OK";
        public const string Quit = "Quit";

        /// <summary>The whole of it, testable.</summary>
        public static string Text(string computer) =>
            $"Your {computer}'s graphics driver is failing to draw, and other apps may be affected too. " +
            $"The game keeps trying, and the picture comes back by itself when drawing works again.";

        /// <summary>Whether the system's own message is the one on screen, so it is not shown twice.</summary>
        public static bool Shown { get; private set; }

        /// <summary>The system's own message, if this platform has one. Says what it did in the log
        /// either way, and shows at most once.</summary>
        public static void Show()
        {
            if (Shown)
            {
                return;
            }
            try
            {
                Shown = Open();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Draw message: cannot show the system's message ({e.GetType().Name}: {e.Message}).");
            }
            Debug.Log(Shown ? "Draw message: \"" + Title + "\" is up." : "Draw message: this platform has no system message; the log says it.");
        }

        /// <summary>Takes the system's message off screen, when it is up.</summary>
        public static void Hide()
        {
            if (!Shown)
            {
                return;
            }
            Shown = false;
            try
            {
                Close();
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Draw message: cannot close it ({e.Message}).");
            }
            Debug.Log("Draw message: closed, the GPU draws again.");
        }

        // --- Windows: a MessageBox owned by no window ---

        private const uint IconWarning = 0x00000030;
        private const uint TopMost = 0x00040000;
        private const uint SetForeground = 0x00010000;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr window, string text, string caption, uint type);

        private static bool Open()
        {
#if UNITY_STANDALONE_WIN && !UNITY_EDITOR
            // The call blocks until the player acts, so the game's own window must stay free.
            new System.Threading.Thread(() =>
            {
                MessageBoxW(IntPtr.Zero, Text("PC"), Title, IconWarning | TopMost | SetForeground);
            })
            { IsBackground = true, Name = "Draw message" }.Start();
            return true;
#else
            return false;
#endif
        }

        private static void Close()
        {
            // The player's own button ends it.
        }
    }

    /// <summary>
    /// When the GPU runs none of the game's work early in a run, opens the game once more with
    /// lighter graphics. Otherwise, or when that fails, it shows the system's message.
    /// </summary>
    public sealed class DrawRescue : MonoBehaviour
    {
        public const string Marker = "-drawRescue";
        private static DrawRescue instance;
        public static int StartNumber =>
            int.TryParse(LaunchArguments.Value(StartFlag), out int n) && n > 1 ? n : 1;
        public static string LastStep { get; private set; }

        /// <summary>Listens to the draw check, so a message goes away on its own when the GPU draws
        /// again. Outside the editor and batch mode only.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (Application.isEditor || Application.isBatchMode)
            {
                return;
            }
            GameObject host = new GameObject("Draw rescue") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(host);
            instance = host.AddComponent<DrawRescue>();
            DrawCheck.Changed += instance.OnChanged;
            if (StartNumber > 1)
            {
                Debug.Log($"Draw rescue: this is rescue start {StartNumber} of {MaxStarts}, with lighter graphics ({string.Join(" ", LightWords)})" +
                    $": the start before could not draw (at {LaunchArguments.Value(Marker)}; {LaunchArguments.FileNote ?? "no file note"}).");
            }
        }

        private void OnDestroy()
        {
            DrawCheck.Changed -= OnChanged;
            if (instance == this)
            {
                instance = null;
            }
        }

        private void OnChanged(DrawCheck.State state)
        {
            if (state == DrawCheck.State.Draws)
            {
                DrawMessage.Hide();
            }
            else if (state == DrawCheck.State.CannotDraw && LastStep != "restart")
            {
                Rescue();
            }
        }

        private void Rescue()
        {
            string folder = LaunchArguments.UserFolder(System.Environment.GetCommandLineArgs());
            string why = WhyNoRestart(StartNumber, Time.realtimeSinceStartup, folder, LaunchArguments.FileFailed, GameRestart.WhyNot);
            if (why == null)
            {
                string failed = WriteFile(folder, DateTime.UtcNow, StartNumber + 1);
                if (failed == null && GameRestart.Request($"Draw rescue: the GPU still runs none of the game's work ({DrawCheck.Summary}); " +
                    $"opening again as rescue start {StartNumber + 1} of {MaxStarts} with lighter graphics ({string.Join(" ", LightWords)})."))
                {
                    LastStep = "restart";
                    return;
                }
                if (failed == null)
                {
                    DeleteFile(folder);
                }
                LastStep = "restart failed";
                why = "the restart failed: " + (failed ?? GameRestart.LastProblem);
                Debug.LogWarning($"Draw rescue: cannot open the game again ({failed ?? GameRestart.LastProblem}).");
            }
            else
            {
                LastStep = "message";
            }
            Debug.Log($"Draw rescue: showing the system's message ({why}).");
            DrawMessage.Show();
        }

        // --- testable parts -------------------------------------------------------

        /// <summary>The lighter graphics the rescue start is given, each flag and its value as two entries.</summary>
        public static readonly string[] LightWords = { "-quality", "mobile", "-memoryTier", "lite", "-canvas", "native" };

        /// <summary>What the rescue restart carries (a build launched without it counts as the first start).</summary>
        public const string StartFlag = "-drawRescueStart";

        /// <summary>The rescue restart is the last attempt the game makes; only its message remains.</summary>
        public const int MaxStarts = 2;

        /// <summary>There is no restart after this many seconds of the game, so play is not interrupted.</summary>
        public const float RestartWithinSeconds = 60f;

        /// <summary>Why there is no restart, or null when there is one. Possible reasons: this is already
        /// the second start, too much of the game has run, the game itself cannot restart, it has no
        /// folder or could not take its file, or a draw-rescue.txt from an earlier start is still unread.</summary>
        public static string WhyNoRestart(int startNumber, float secondsSinceStart, string folder, bool fileFailed, string cannotRestart)
        {
            if (startNumber >= MaxStarts)
            {
                return $"{startNumber} starts could not draw";
            }
            if (secondsSinceStart > RestartWithinSeconds)
            {
                return $"the game has run for {secondsSinceStart:0} s, so a restart would interrupt play";
            }
            if (cannotRestart != null)
            {
                return cannotRestart;
            }
            if (string.IsNullOrEmpty(folder))
            {
                return "the game has no user-data folder for the rescue file";
            }
            if (fileFailed)
            {
                return $"this start could not take its draw-rescue.txt ({LaunchArguments.FileNote})";
            }
            if (System.IO.File.Exists(System.IO.Path.Combine(folder, "draw-rescue.txt")))
            {
                return $"draw-rescue.txt from an earlier start is still unread in {folder}";
            }
            return null;
        }

        public static string FileText(DateTime utc, int start) =>
            $"{Marker} {utc:yyyy-MM-ddTHH:mm:ssZ} {StartFlag} {start} {string.Join(" ", LightWords)}\n";

        /// <summary>Writes the file the rescue restart finds. Returns null on success, or why it could not.</summary>
        public static string WriteFile(string folder, DateTime utc, int start)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return "the game has no user-data folder";
            }
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "draw-rescue.txt"), FileText(utc, start));
                return null;
            }
            catch (Exception e)
            {
                return $"cannot write draw-rescue.txt in {folder} ({e.Message})";
            }
        }

        private static void DeleteFile(string folder)
        {
            try
            {
                System.IO.File.Delete(System.IO.Path.Combine(folder, "draw-rescue.txt"));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Draw rescue: cannot remove draw-rescue.txt ({e.Message}).");
            }
        }
    }
}

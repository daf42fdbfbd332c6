/*
 * Reads the game's launch arguments once per process from the command line, a draw rescue file
 * taken by renaming it, and per-build defaults; the other helpers read their flags through that
 * list. Before the first scene loads, several start-up hooks run: the arguments are read and a
 * deferred file failure is reported, the audio mute is decided and its holder installed, and the
 * exit report attaches to quitting when its environment variable names a file. A restart writes
 * its reason to the path given after -restartFile and quits. The leak census tracks objects weakly
 * and searches fields breadth first from scene objects and static fields. The load watchdog
 * charges capped frame time to the current step until its window runs out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Torlavex.Play;

namespace Torlavex{
/// <summary>Relaunches the game from inside a running game. Only a game whose command line carries `-restartFile` can do this:
/// it writes the reason to that file and quits, and the launcher opens the game again.</summary>
public static class GameRestart
{
   /// <summary>
   /// Name of the launch flag whose following argument is the restart file's path, looked up
   /// through LaunchArguments.Value.
   /// </summary>
   public const string Flag = "-restartFile";
   /// <summary>Set by tests in place of the command line's `-restartFile`.</summary>
   public static string TestFile;
   /// <summary>
   /// TestFile wins whenever it is non-null; otherwise the argument after the flag is used, and an
   /// absent flag, a flag in last place or an empty value all give null. Example: arguments `game
   /// -restartFile r.txt` give r.txt.
   /// </summary>
   public static string FilePath => TestFile is { } test ? test : LaunchArguments.Value(Flag) is { Length: > 0 } value ? value : null;
   /// <summary>Why this game cannot restart itself, null when it can.</summary>
   public static string WhyNot => Application.isEditor ? "the Editor cannot restart itself" : FilePath is not null ? null : "only a game that the Mac kit's launcher opened can restart itself";
   /// <summary>True once this process has asked for the restart.</summary>
   public static bool Requested
   {
      get;
      private set;
   }
   /// <summary>Why the last <see cref="Request"/> could not happen.</summary>
   public static string LastProblem
   {
      get;
      private set;
   }
   /// <summary>Ask to be relaunched: writes the reason to the restart file and quits. Returns whether the
   /// ask was accepted.</summary>
   public static bool Request(string reason)
   {
      // Checking WhyNot first guarantees that FilePath is non-null when it is read below.
      var problem = WhyNot;
      if (problem is not null)
      {
         LastProblem = problem;
         Debug.LogError("Restart: not possible here: " + problem + ". " + reason);
         return false;
      }
      var file = FilePath;
      try
      {
         // The file is overwritten, not appended, so it holds only the latest reason; a null
         // reason writes just the newline.
         File.WriteAllText(file, reason + "\n");
      }
      catch (Exception e)
      {
         // Only the exception message is kept, with its trailing full stop trimmed so that it
         // reads inside the parentheses.
         LastProblem = "cannot write the restart file (" + e.Message.TrimEnd('.') + ")";
         Debug.LogError("Restart: cannot write -restartFile " + file + " (" + e.Message + "), so the game keeps running. " + reason);
         return false;
      }
      // Requested becomes true only after the write succeeded, and it is set before the quit is
      // asked for.
      Requested = true;
      Debug.Log("Restart: " + reason + " Quitting; the launcher opens the game again (-restartFile " + file + ").");
      Application.Quit();
      return true;
   }
}
/// <summary>Silences a run nobody listens to: the listener's volume is held at 0 for the whole run.
/// `-selfTestAudio' keeps the sound on.</summary>
public static class HostAudio
{
   /// <summary>Mutes the run.</summary>
   public const string MuteFlag = "-mute";
   /// <summary>Keep the sound on, with the run's print saying so.</summary>
   public const string AudioFlag = "-selfTestAudio";
   /// <summary>Further flags that mute the run.</summary>
   static readonly string[] MiniFlags =
   {
      "-miniSelfTest",
   };
   /// <summary>Recorder steps currently running in a muted run.</summary>
   static int recorders;
   /// <summary>
   /// Decided once by Configure; when false, Apply does nothing and no Holder exists, so the
   /// recorder calls only move the count.
   /// </summary>
   public static bool Muted
   {
      get;
      private set;
   }
   /// <summary>Why the run is muted, null when it is not.</summary>
   public static string Reason
   {
      get;
      private set;
   }
   /// <summary>How often the late pass found the volume above the hold and put it back.</summary>
   public static int PulledDown
   {
      get;
      private set;
   }
   /// <summary>Why a run with these arguments and mode is muted, null when it is not: -selfTestAudio wins over everything,
   /// then -mute, the unattended flags, the mini flags, batch mode and an automation run.</summary>
   public static string ReasonFor(string[] args, bool batchMode, bool automation = false)
   {
      // A null argument list counts as empty, so only batch mode or automation can then mute.
      args ??= Array.Empty<string>();
      // The first match in this fixed order is the reason. Example: `-benchmark -mute` gives
      // -mute, and `-selfTest -miniSelfTest` in batch mode gives -selfTest.
      if (Array.IndexOf(args, AudioFlag) >= 0) return null;
      if (Array.IndexOf(args, MuteFlag) >= 0) return MuteFlag;
      foreach (var flag in LaunchArguments.UnattendedFlags)
         if (Array.IndexOf(args, flag) >= 0) return flag;
      foreach (var flag in MiniFlags)
         if (Array.IndexOf(args, flag) >= 0) return flag;
      // Batch mode and automation are consulted only when no flag matched.
      if (batchMode) return "-batchmode";
      return automation ? "an automation run" : null;
   }
   /// <summary>The volume the listener is held to in a muted run: full while a recorder runs, zero otherwise.</summary>
   public static float HeldVolume => recorders > 0 ? 1f : 0f;
   /// <summary>
   /// Each start is meant to be paired with a RecorderStopped; while the count is above zero a
   /// muted run holds the volume at 1, so the recording hears the mix.
   /// </summary>
   public static void RecorderStarted()
   {
      recorders++;
      Apply();
   }
   public static void RecorderStopped()
   {
      // Clamped at zero, so an unmatched stop cannot drive the count negative and keep the volume
      // at 0 after the next start.
      recorders = Math.Max(0, recorders - 1);
      Apply();
   }
   static void Apply()
   {
      // Does nothing in an unmuted run, so the recorder calls never touch the volume there.
      if (Muted) AudioListener.volume = HeldVolume;
   }
   /// <summary>Before the first scene loads: decides the mute from the flags and the game's mode, and applies it again
   /// after every scene load.</summary>
   [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
   static void Configure()
   {
      // LaunchArguments.All reads the arguments on first use, so this does not depend on which
      // start-up hook runs first.
      Reason = ReasonFor(LaunchArguments.All, Application.isBatchMode, FieldHooks.AutomationRequested());
      Muted = Reason is not null;
      if (!Muted)
      {
         if (LaunchArguments.Has(AudioFlag)) Debug.Log("Host audio: sound on (-selfTestAudio).");
         return;
      }
      Apply();
      // A scene load can bring a listener or a script that sets the volume, so the hold is applied
      // again after every load; the handler stays for the rest of the process.
      SceneManager.sceneLoaded += (_, _) => Apply();
      // A hidden holder that survives scene loads carries the per-frame LateUpdate that restores
      // the hold.
      var holder = new GameObject("Host audio") { hideFlags = HideFlags.HideInHierarchy };
      UnityEngine.Object.DontDestroyOnLoad(holder);
      holder.AddComponent<Holder>();
      Debug.Log("Host audio: muted (" + Reason + "). The listener stays at volume 0 for the whole run; -selfTestAudio keeps the sound on.");
   }
   /// <summary>
   /// Created only in a muted run, so its LateUpdate never runs when the sound is on.
   /// </summary>
   sealed class Holder : MonoBehaviour
   {
      /// <summary>Puts the volume back to the hold after a step of the frame changed it.</summary>
      void LateUpdate()
      {
         var held = HostAudio.HeldVolume;
         // An exact comparison is enough, because the volume is only ever assigned the same 0 or 1
         // constants.
         if (AudioListener.volume == held) return;
         // Only a raise above the hold is counted, and only the first one is logged; a volume
         // below the hold, such as 0 while a recorder holds 1, is raised back silently.
         if (AudioListener.volume > held)
         {
            HostAudio.PulledDown++;
            if (HostAudio.PulledDown == 1)
               Debug.LogWarning($"Host audio: a step set the listener's volume to {AudioListener.volume:0.##} in a muted run ({HostAudio.Reason}); " +
                  "it is back at 0. A step that must hear the mix records it (WindowScreenshot.MixRecorder), or the run passes -selfTestAudio.");
         }
         AudioListener.volume = held;
      }
   }
}
/// <summary>Writes one file when the game quits: how many notices were shown during the run and the title of the last one.
/// `TORLAVEX_KIT_EXIT_REPORT` in the environment names the file; without it nothing is written.</summary>
public static class KitExitReport
{
   /// <summary>
   /// Name of the environment variable that holds the report's path.
   /// </summary>
   public const string Variable = "TORLAVEX_KIT_EXIT_REPORT";
   /// <summary>Notices counted during the run.</summary>
   public static int ProblemsShown
   {
      get;
      private set;
   }
   /// <summary>Title of the last notice shown.</summary>
   public static string LastProblem
   {
      get;
      private set;
   }
   [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
   static void Register()
   {
      // The counters are reset at start, so a new run begins from zero even if static state
      // survived from an earlier one.
      ProblemsShown = 0;
      LastProblem = null;
      var path = Environment.GetEnvironmentVariable(Variable);
      // Without the variable no quit handler is added: Noted still counts, but nothing is written.
      if (string.IsNullOrEmpty(path)) return;
      // The path is captured now, while the counts are read only when quitting fires, so notices
      // up to the quit are included.
      Application.quitting += () => Write(path, ProblemsShown, LastProblem);
   }
   /// <summary>Counts one notice.</summary>
   public static void Noted(string title)
   {
      ProblemsShown++;
      LastProblem = title;
   }
   /// <summary>The report's text, newline terminated.</summary>
   public static string Text(int problems, string lastProblem)
   {
      // Carriage returns and newlines in the title become spaces, so the report always has exactly
      // three lines; a null title leaves the value empty. Example: 2 and "Disk\nfull" give
      // `problems shown: 2` and `last problem: Disk full`.
      return $"quit: clean\nproblems shown: {problems}\nlast problem: {(lastProblem ?? "").Replace('\r', ' ').Replace('\n', ' ')}\n";
   }
   public static void Write(string path, int problems, string lastProblem)
   {
      // Written as UTF-8 without a byte order mark; a failed write is only logged, so it never
      // interrupts the quit.
      try { File.WriteAllText(path, Text(problems, lastProblem), new UTF8Encoding(false)); }
      catch (Exception e) { Debug.LogWarning("Kit exit report: could not write " + path + ": " + e.Message); }
   }
}
/// <summary>The game's launch arguments: its command line, plus the flags of the draw rescue file in the user folder
/// and the per-build defaults from Resources.</summary>
public static class LaunchArguments
{
   /// <summary>
   /// Cached after the first read and never cleared, so the files and defaults are read once per
   /// process.
   /// </summary>
   static string[] all;
   /// <summary>Key of the failure notice this class reports.</summary>
   public const string FailureNoticeKey = "launch-arguments";
   /// <summary>
   /// Lock that guards pendingStartupFailure.
   /// </summary>
   static readonly object failureGate = new();
   /// <summary>
   /// Holds the first failure met during the start-up read until FlushStartupFailure reports it.
   /// </summary>
   static (string detail, string logDetail)? pendingStartupFailure;
   public const string RescueFileName = "draw-rescue.txt";
   public const string RescueUsedFileName = "draw-rescue.used.txt";
   public const string FileName = "launch-arguments.txt";
   public const string UsedFileName = "launch-arguments.used.txt";
   /// <summary>
   /// Cached persistent data path, used only for Android output folders.
   /// </summary>
   static string dataFolder;
   /// <summary>Argument list: the command line plus the flags from the taken file and the defaults.</summary>
   public static string[] All => all ??= Read();
   /// <summary>The argument after flag `name', or null.</summary>
   public static string Value(string name)
   {
      // The first occurrence of the name is used, and whatever token follows is returned, even
      // another flag. Example: `-a 5 -a 7` gives 5, `-a -b` gives -b, and a trailing `-a` gives
      // null.
      var index = Array.IndexOf(All, name);
      return index < 0 || index + 1 >= All.Length ? null : All[index + 1];
   }
   public static bool Has(string name) => Array.IndexOf(All, name) >= 0;
   /// <summary>True when a flag the launcher passes when nobody is at the game is present.</summary>
   public static bool Unattended => Array.Exists(UnattendedFlags, Has);
   /// <summary>
   /// The order is command line, then rescue file flags, then defaults; because Value and Has find
   /// the first match, command-line flags win over rescue flags, and defaults only fill gaps.
   /// </summary>
   static string[] Read()
   {
      var args = Environment.GetCommandLineArgs();
      // The rescue file is renamed once read, so its flags apply to this launch only; a failure
      // here is held until LogAtStart flushes it.
      var took = TakeFileCore(UserFolder(args), RescueFileName, RescueUsedFileName, deferFailure: true);
      var defaults = DefaultResourceArgs();
      // With nothing to add, the command-line array itself is returned.
      if (took.Length == 0 && defaults.Length == 0) return args;
      var combined = new List<string>(args.Length + took.Length + defaults.Length);
      combined.AddRange(args);
      combined.AddRange(took);
      for (int i = 0; i < defaults.Length; i++)
      {
         var flag = defaults[i];
         // An argument already on the line is never replaced.
         if (flag.StartsWith("-", StringComparison.Ordinal) && i + 1 < defaults.Length && !defaults[i + 1].StartsWith("-", StringComparison.Ordinal))
         {
            if (!combined.Contains(flag)) { combined.Add(flag); combined.Add(defaults[i + 1]); }
            i++;
         }
         else if (!combined.Contains(flag)) combined.Add(flag);
      }
      return combined.ToArray();
   }
   /// <summary>The per-build default arguments, from an optional Resources/launch-defaults text asset (whitespace separated);
   /// none on mobile platforms.</summary>
   static string[] DefaultResourceArgs()
   {
      if (Application.isMobilePlatform) return Array.Empty<string>();
      var text = Resources.Load<TextAsset>("launch-defaults");
      // A missing asset, or one holding only whitespace, gives no defaults.
      return text == null || string.IsNullOrWhiteSpace(text.text) ? Array.Empty<string>() : text.text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
   }
   /// <summary>The folder after `-userData' on the command line, or the process's persistent data path.</summary>
   public static string UserFolder(string[] args)
   {
      var index = Array.IndexOf(args, "-userData");
      // An empty value after -userData falls back to the persistent data path.
      if (index >= 0 && index + 1 < args.Length && args[index + 1].Length > 0) return args[index + 1];
      // A null result makes TakeFileCore return nothing, as for a missing folder.
      try { return Application.persistentDataPath; }
      catch (Exception) { return null; }
   }
   /// <summary>What the file channel took, for logs; null when nothing.</summary>
   public static string FileNote { get; private set; }
   /// <summary>True when the file was present but could not be read and renamed, so the flags it held are missing.</summary>
   public static bool FileFailed { get; private set; }
   /// <summary>Reads launch-arguments.txt in the folder, renames it to its used name and returns its flags.</summary>
   public static string[] TakeFile(string folder) => TakeFile(folder, FileName, UsedFileName);
   public static string[] TakeFile(string folder, string name, string usedName) => TakeFileCore(folder, name, usedName, deferFailure: false);
   internal static string[] TakeFileCore(string folder, string name, string usedName, bool deferFailure)
   {
      // Cleared on every call, so FileNote and FileFailed always describe only the latest take.
      FileNote = null;
      FileFailed = false;
      // A missing folder or file is not a failure and leaves both flags clear.
      if (string.IsNullOrEmpty(folder)) return Array.Empty<string>();
      var file = Path.Combine(folder, name);
      if (!File.Exists(file)) return Array.Empty<string>();
      try
      {
         var text = File.ReadAllText(file);
         var used = Path.Combine(folder, usedName);
         // An older used copy is deleted first, because File.Move fails when the target exists;
         // the rename keeps the flags readable afterwards while stopping the next launch from
         // applying them again. If any step throws, the flags already read are discarded.
         if (File.Exists(used)) File.Delete(used);
         File.Move(file, used);
         var took = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
         FileNote = $"{took.Length} of them from {name}, now {usedName}";
         FileFailed = false;
         // Only an immediate take touches the notice, calling FailureNotice.Clear with this
         // class's key; a deferred take leaves it alone.
         if (!deferFailure) FailureNotice.Clear(FailureNoticeKey);
         return took;
      }
      catch (Exception e)
      {
         var logDetail = $"ignoring {file}, which cannot be read and renamed ({e.Message})";
         FileNote = logDetail;
         FileFailed = true;
         RecordOrReportFailure(FileFailureDetail(name), logDetail, deferFailure);
         return Array.Empty<string>();
      }
   }
   /// <summary>The application's name followed by the flags of an Android launch intent's extra text.</summary>
   internal static string[] ReadAndroidIntent(Func<string> readExtra, bool deferFailure = false)
   {
      // The list begins with the application's name so that the flags follow index 0, as on a
      // command line, whose first entry is the program.
      var took = new List<string> { "Torlavexation" };
      try
      {
         var extra = readExtra == null ? null : readExtra();
         // Unlike the files, a carriage return is not a separator here, so it stays inside a
         // token.
         if (!string.IsNullOrEmpty(extra)) took.AddRange(extra.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries));
      }
      catch (Exception e) { RecordOrReportFailure("Android launch intent could not be read. Running without intent flags.", "cannot read the Android launch intent (" + e.Message + ")", deferFailure); }
      return took.ToArray();
   }
   /// <summary>
   /// An empty name falls back to the default file name in the message.
   /// </summary>
   static string FileFailureDetail(string name) => string.Equals(name, RescueFileName, StringComparison.Ordinal)
      ? "Draw rescue file (" + name + ") could not be read and renamed. Running without rescue flags."
      : $"Launch arguments file ({(String.IsNullOrEmpty(name) ? FileName : name)}) could not be read and renamed. Running without its flags.";
   static void RecordOrReportFailure(string detail, string logDetail, bool deferFailure)
   {
      if (deferFailure)
      {
         // Only the first deferred failure is kept; later ones are dropped.
         lock (failureGate) pendingStartupFailure ??= (detail, logDetail);
         return;
      }
      FailureNotice.Report(FailureNoticeKey, detail, logDetail);
   }
   internal static void FlushStartupFailure()
   {
      (string detail, string logDetail)? failure;
      // The failure is taken and cleared under the lock and reported outside it, so a second flush
      // reports nothing.
      lock (failureGate) { failure = pendingStartupFailure; pendingStartupFailure = null; }
      if (failure is { } value) FailureNotice.Report(FailureNoticeKey, value.detail, value.logDetail);
   }
   internal static void ResetStartupFailureForTest()
   {
      lock (failureGate) pendingStartupFailure = null;
      FileNote = null;
      FileFailed = false;
   }
   /// <summary>Where a relative output folder goes: iOS puts it under HOME/Documents, Android under the persistent data path.</summary>
   public static string OutputFolder(string folder)
   {
      var platform = Application.platform;
      // The data path is looked up only on Android.
      return OutputFolderFor(folder, platform, Environment.GetEnvironmentVariable("HOME"), platform == RuntimePlatform.Android ? DataFolder() : null);
   }
   /// <summary>The routing behind <see cref="OutputFolder"/>. A rooted folder, or no platform route, passes through untouched.</summary>
   public static string OutputFolderFor(string folder, RuntimePlatform platform, string home, string dataFolder)
   {
      // Null, empty and rooted folders pass through unchanged. Example: `shots` on iOS with HOME
      // `/h` gives `/h/Documents/shots`; on Android with no data path it stays `shots`; a null
      // HOME on iOS gives the relative `Documents/shots`.
      if (string.IsNullOrEmpty(folder) || Path.IsPathRooted(folder)) return folder;
      if (platform == RuntimePlatform.IPhonePlayer) return Path.Combine(home ?? "", "Documents", folder);
      if (platform == RuntimePlatform.Android && !string.IsNullOrEmpty(dataFolder)) return Path.Combine(dataFolder, folder);
      return folder;
   }
   static string DataFolder()
   {
      // A failed lookup leaves the field null, so the next call tries again.
      if (dataFolder == null)
      {
         try { dataFolder = Application.persistentDataPath; }
         catch (Exception) { }
      }
      return dataFolder;
   }
   /// <summary>Before the first scene loads: reads the arguments and reports a file failure that was deferred.</summary>
   [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
   static void LogAtStart()
   {
      // Touching All forces the read now, so the rescue file is taken before any scene loads, and
      // any failure is pending for the flush below.
      _ = All;
      FlushStartupFailure();
   }
   /// <summary>Flags that drive the game without anyone at it.</summary>
   public static readonly string[] UnattendedFlags = { "-selfTest", "-windowCapture", "-captureViews", "-flythrough", "-benchmark", "-loadBenchmark" };
}
/// <summary>The `-leakCensus' instrument: tracks objects through weak references and, for the earlier instances of a kind
/// that are still alive, names the field paths by which they are reached from the roots.</summary>
public static class LeakCensus
{
   /// <summary>
   /// Read once, when the class is first used.
   /// </summary>
   public static readonly bool On = LaunchArguments.Has("-leakCensus");
   /// <summary>
   /// Pairs the short type name with a weak reference, so tracking never keeps an object alive;
   /// dead entries are pruned only by Counts, and every access locks the list.
   /// </summary>
   static readonly List<(string kind, WeakReference reference)> tracked = new();
   /// <summary>
   /// Uses reference identity and the runtime identity hash, so types that override Equals or
   /// GetHashCode are still told apart per instance.
   /// </summary>
   sealed class Identity : IEqualityComparer<object>
   {
      public bool Equals(object a, object b) => ReferenceEquals(a, b);
      public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
   }
   public static void Track(object value)
   {
      // The kind is the short type name, so same-named types in different namespaces share a kind.
      if (On && value != null) lock (tracked) tracked.Add((value.GetType().Name, new WeakReference(value)));
   }
   /// <summary>Currently reachable tracked objects of a kind.</summary>
   public static List<object> Alive(string kind)
   {
      // Each target is read once, so an object collected during the query is simply left out.
      lock (tracked) return tracked.Where(t => t.kind == kind).Select(t => t.reference.Target).Where(o => o != null).ToList();
   }
   /// <summary>
   /// Instance fields per type, built on first use and kept for the process.
   /// </summary>
   static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
   static FieldInfo[] Fields(Type type)
   {
      if (fieldCache.TryGetValue(type, out var cached)) return cached;
      var fields = new List<FieldInfo>();
      // Walks up the base types to object, taking each level's declared fields once, so private
      // base fields are included.
      for (var t = type; t != null && t != typeof(object); t = t.BaseType)
         foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            if (!Skip(f.FieldType)) fields.Add(f);
      return fieldCache[type] = fields.ToArray();
   }
   /// <summary>
   /// Primitives, enums, pointers, strings, native handles and reflection or assembly objects are
   /// never walked or queued.
   /// </summary>
   static bool Skip(Type type) => type.IsPrimitive || type.IsEnum || type.IsPointer || type == typeof(string) || type == typeof(IntPtr) || type == typeof(UIntPtr)
      || typeof(MemberInfo).IsAssignableFrom(type) || typeof(Assembly).IsAssignableFrom(type) || typeof(Module).IsAssignableFrom(type);
   /// <summary>Breadth-first search from the roots to the earlier instances of a kind, naming for each
   /// step in how it was reached.</summary>
   public static string Paths(string kind, object current, int maxObjects = 20_000_000)
   {
      // Every live instance of the kind except current is a goal, compared by identity.
      var goals = new HashSet<object>(Alive(kind).Where(o => o != current), new Identity());
      if (goals.Count == 0) return kind + ": none left";
      var parent = new Dictionary<object, (object from, string via)>(new Identity());
      var queue = new Queue<object>();
      void Visit(object value, object from, string via)
      {
         // A value already in parent was reached first, by a path no longer in field steps, so
         // each goal keeps the shortest path found from the roots.
         if (value == null || parent.ContainsKey(value)) return;
         var type = value.GetType();
         // Type objects and ConditionalWeakTable instances are not entered; a boxed primitive held
         // in an object field is also dropped here.
         if (Skip(type) || value is Type || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ConditionalWeakTable<,>))) return;
         parent[value] = (from, via);
         queue.Enqueue(value);
      }
      foreach (var (via, root) in Roots()) Visit(root, null, via);
      var found = new List<string>();
      // Stops when the queue is empty, when maxObjects objects have been visited, or once every
      // goal has a path.
      while (queue.Count > 0 && parent.Count < maxObjects && found.Count < goals.Count)
      {
         var item = queue.Dequeue();
         // A goal is still walked through, so other goals beyond it can be reached.
         if (goals.Contains(item)) found.Add(Chain(item, parent));
         if (item is Array array)
         {
            var element = array.GetType().GetElementType();
            // Arrays of skipped element types, such as int[] or string[], are not walked.
            if (element == null || Skip(element)) continue;
            var i = 0;
            foreach (var child in array)
            {
               // Elements of a struct array come out boxed, so their fields are visited directly
               // under `[i].field` rather than through the boxed copy.
               if (child != null && element.IsValueType)
                  foreach (var f in Fields(child.GetType())) Visit(SafeGet(f, child), item, $"[{i}].{f.Name}");
               else Visit(child, item, $"[{i}]");
               i++;
            }
         }
         else foreach (var f in Fields(item.GetType()))
         {
            var child = SafeGet(f, item);
            // A struct reached by value exposes its own fields.
            if (child != null && f.FieldType.IsValueType && !Skip(child.GetType()))
               foreach (var g in Fields(child.GetType())) Visit(SafeGet(g, child), item, $"{f.Name}.{g.Name}");
            else Visit(child, item, f.Name);
         }
      }
      // The count of earlier instances is reported whether or not a path was found; paths are
      // joined with " | ".
      return $"{kind}: {goals.Count} earlier, walked {parent.Count} objects; " + (found.Count == 0 ? "no path from the roots" : string.Join(" | ", found));
   }
   static object SafeGet(FieldInfo field, object owner)
   {
      // A field whose read throws is treated as null.
      try { return field.GetValue(owner); } catch (Exception) { return null; }
   }
   static string Chain(object item, Dictionary<object, (object from, string via)> parent)
   {
      var steps = new List<string>();
      var at = item;
      // Follows the parent links from the goal back to a root, whose from is null; the cap of 40
      // keeps the 40 steps nearest the goal, so a longer chain starts partway.
      while (at != null && steps.Count < 40) { steps.Add(parent[at].via + "(" + at.GetType().Name + ")"); at = parent[at].from; }
      steps.Reverse();
      return string.Join(" > ", steps);
   }
   /// <summary>Every object the search starts from: the live MonoBehaviours, and the static fields of this assembly,
   /// Torlavex.Runtime and a few engine types, which are looked up by name so that this assembly compiles without them.</summary>
   static IEnumerable<(string via, object value)> Roots()
   {
      // Inactive objects are included, so disabled components also count as roots.
      foreach (var mono in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
         if (mono != null) yield return ($"scene {mono.GetType().Name} '{mono.name}'", mono);
      var types = AppDomain.CurrentDomain.GetAssemblies()
         .Where(assembly => assembly == typeof(LeakCensus).Assembly || assembly.GetName().Name == "Torlavex.Runtime")
         .SelectMany(assembly => assembly.GetTypes()).ToList();
      // Type.GetType returns null for a module that is not loaded, so that root is skipped.
      foreach (var name in new[] { "UnityEngine.Rendering.RenderPipelineManager, UnityEngine.CoreModule", "UnityEngine.Application, UnityEngine.CoreModule",
         "UnityEngine.Camera, UnityEngine.CoreModule", "UnityEngine.Awaitable, UnityEngine.CoreModule",
         "UnityEngine.InputSystem.InputSystem, Unity.InputSystem",
         "UnityEngine.Canvas, UnityEngine.UIModule", "UnityEngine.Font, UnityEngine.TextRenderingModule" })
         if (Type.GetType(name) is { } type) types.Add(type);
      foreach (var type in types)
      {
         // Open generic types have no static values to read, so they are skipped.
         if (type.ContainsGenericParameters) continue;
         FieldInfo[] fields;
         try { fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly); } catch (Exception) { continue; }
         foreach (var f in fields)
            if (!f.IsLiteral && !Skip(f.FieldType))
            {
               object value;
               try { value = f.GetValue(null); } catch (Exception) { continue; }
               if (value != null) yield return ("static " + type.Name + "." + f.Name, value);
            }
      }
   }
   /// <summary>
   /// Prunes dead entries, then lists each kind with its live count in ordinal name order, for
   /// example `Enemy 3, Mesh 1`.
   /// </summary>
   public static string Counts()
   {
      lock (tracked)
      {
         tracked.RemoveAll(t => !t.reference.IsAlive);
         return string.Join(", ", tracked.GroupBy(t => t.kind).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => $"{g.Key} {g.Count()}"));
      }
   }
}
/// <summary>Detects that a load step has stopped making progress, so that its caller can unwind.
/// A step that reports progress gets the longer window, a rising work counter resets the wait, and each frame is
/// charged at most <see cref="MaxFrameSeconds"/>.</summary>
public sealed class LoadWatchdog
{
   /// <summary>Window for a step with no progress.</summary>
   public const float StuckSeconds = 20f;
   /// <summary>Window for a step that reports progress.</summary>
   public const float ProgressStuckSeconds = 150f;
   /// <summary>Longest frame the watchdog will be charged for.</summary>
   public const float MaxFrameSeconds = 0.25f;
   /// <summary>
   /// Base window, used until the step reports progress.
   /// </summary>
   readonly float stuckSeconds;
   /// <summary>
   /// Name of the step being timed; null after Reset or once the window has run out.
   /// </summary>
   string step;
   /// <summary>
   /// Last progress the step reported, null until it reports any; it also selects the longer
   /// window.
   /// </summary>
   long? progress;
   /// <summary>
   /// Highest work count seen in this step.
   /// </summary>
   long work;
   public LoadWatchdog(float stuckSeconds = StuckSeconds) { this.stuckSeconds = stuckSeconds; }
   /// <summary>The launch-supplied override (`-loadWatchdogSeconds'), read once per process.
   /// Unparseable falls back to `StuckSeconds' with a logged error.</summary>
   static float? launchStuckSeconds;
   /// <summary>
   /// Computed on the first call and cached for the process.
   /// </summary>
   public static float LaunchStuckSeconds() => launchStuckSeconds ??= ReadLaunchStuckSeconds();
   static float ReadLaunchStuckSeconds()
   {
      var text = LaunchArguments.Value("-loadWatchdogSeconds");
      if (text == null) return StuckSeconds;
      // Parsed with the invariant culture, so `12.5` reads the same in every locale; zero,
      // negative and NaN values fall back.
      if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0) return value;
      Debug.LogError($"-loadWatchdogSeconds {text}: not a positive number of seconds; the load watchdog keeps {StuckSeconds:0} s.");
      return StuckSeconds;
   }
   /// <summary>The window for the current step: the longer one once it has reported progress.</summary>
   public float Limit => progress is { } ? Math.Max(ProgressStuckSeconds, stuckSeconds) : stuckSeconds;
   public string Step => step;
   public float Waited { get; private set; }
   /// <summary>Frame time spent inside the current step.</summary>
   public float Elapsed { get; private set; }
   /// <summary>One frame of the load: resets when the step changes or its progress advances, and returns true once the step
   /// has waited its window without progress or work.</summary>
   public bool Tick(string current, float frameSeconds, long? currentProgress = null, long currentWork = 0)
   {
      // A new step name, including null, starts a fresh window with its first progress and work as
      // baselines, and never fires on that frame.
      if (current != step) { step = current; progress = currentProgress; work = currentWork; Waited = Elapsed = 0; return false; }
      // With no step, which follows Reset or a firing, nothing times out until a named step
      // arrives.
      if (step == null) return false;
      // A drop in progress becomes the new baseline without resetting the wait; only the first
      // report or a rise resets. Example: 40 then 35 keeps waiting, then 36 resets.
      if (currentProgress is { } reported && reported != progress)
      {
         var advanced = progress is not { } earlier || reported > earlier;
         progress = reported;
         if (advanced) { work = currentWork; Waited = Elapsed = 0; return false; }
      }
      // Elapsed charges the whole frame, uncapped, while Waited below is capped.
      Elapsed += Math.Max(frameSeconds, 0);
      // A rising work count clears Waited but not Elapsed; a falling one is ignored, so the
      // baseline stays at the highest value.
      if (currentWork > work)
      {
         work = Math.Max(work, currentWork); Waited = 0; return false;
      }
      // A long hitch counts as only 0.25 s. Example: with the 20 s window, frames of 1 s each fire
      // on the 80th frame, not the 20th.
      Waited += Math.Min(Math.Max(frameSeconds, 0), MaxFrameSeconds);
      if (Waited < Limit) return false;
      step = null; return true; // consumed: the next step starts a fresh window
   }
   /// <summary>
   /// Returns the watchdog to its initial state, so the next Tick with any step name starts a fresh
   /// window.
   /// </summary>
   public void Reset() { step = null; progress = null; work = 0; Waited = Elapsed = 0; }
}
}

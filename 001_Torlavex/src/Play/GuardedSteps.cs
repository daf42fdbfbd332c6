/*
 * Drives a self-test's nested coroutine steps on a stack of its own, names each step from its
 * enumerator's type, and builds the log lines printed for them. Run is the coroutine Unity drives;
 * it hands its callbacks the exception and the chain's Path, and the line builders here turn those
 * into pass, fail, detail and bounded pass lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torlavex.Play {
/// <summary>
/// Drives a chain of nested coroutine steps itself, so that a step which throws is reported as a failure
/// with its position in the chain instead of being only logged, and every step that ends is reported too.
/// Also builds the self-test's pass, fail and detail lines for such steps.
/// </summary>
public static class GuardedSteps {
    /// <summary>Frames shown per exception in a detail line.</summary>
    public const int DetailStackLines = 3;

    /// <summary>Step names already worked out, per step type.</summary>
    static readonly Dictionary<Type, string> names = new Dictionary<Type, string>();

    /// <summary>
    /// The name a step's type gives: a local function's tag or an iterator's method name, else the type's own
    /// name. Names are memoised per type.
    /// </summary>
    public static string Name(IEnumerator step) {
        var type = step.GetType();
        if (names.TryGetValue(type, out var name)) return name;
        // The first pattern takes the text between "g__" and "|", the second the text inside the
        // first angle brackets: "<Run>g__Load|3_0" gives Load and "<Load>d__5" also gives Load.
        var tag = Regex.Match(type.Name, "g__(\\w+)\\|");
        var closure = Regex.Match(type.Name, "<(\\w+)>");
        name = tag.Success ? tag.Groups[1].Value : closure.Success ? closure.Groups[1].Value : type.Name;
        return names[type] = name;
    }

    /// <summary>The detail line for a failed step: the step's path, the exception's type and one-line message,
    /// and its first <see cref="DetailStackLines"/> stack frames with their address suffixes cut off.</summary>
    public static string Detail(string path, Exception error) {
        // Each run of line breaks, with the spaces round it, becomes one space so a multi-line
        // message stays on one log line; a null message becomes empty.
        string OneLine(string text) => Regex.Replace(text ?? "", @"\s*[\r\n]+\s*", " ").Trim();

        // Each frame loses a trailing " [0x…] in <…>:0" suffix, and blank lines are dropped before
        // the first three frames are kept.
        var frames = (error.StackTrace ?? "").Split('\n')
            .Select(line => Regex.Replace(line, @"\s*\[0x[0-9a-fA-F]+\] in <[0-9a-fA-F]+>:0\s*$", "").Trim())
            .Where(line => line.Length > 0).Take(DetailStackLines).ToList();
        return $"SelfTest: the step {path} threw {error.GetType().Name}: {OneLine(error.Message)}"
            + (frames.Count > 0 ? $" (stack: {string.Join(" | ", frames)})" : " (no stack)");
    }

    /// <summary>The check's text for a step path, used by <see cref="PassLine"/> and <see cref="FailLine"/>.</summary>
    public static string CheckName(string path) => "the step " + path + " ended without an exception";

    /// <summary>Logs each step path's pass once; after <see cref="Limit"/> paths, one line names the bound and
    /// later paths log nothing.</summary>
    public sealed class Passes {
        public const int Limit = 5000;
        readonly HashSet<string> logged = new HashSet<string>();
        bool full;

        public int Count => logged.Count;

        /// <summary>The pass line for a path's first end, or null for a path already logged or once the
        /// limit has been reached; the first path past the limit gets the line naming the bound.</summary>
        public string Ended(string path) {
            if (full || logged.Contains(path)) return null;
            // With 5000 paths stored, the next new path sets full and gets the bound line instead
            // of its pass; it is not stored, so Count stays at 5000 and every later call returns
            // null.
            if (logged.Count >= Limit) {
                full = true;
                return $"SelfTest: {Limit} step paths logged their pass; later paths log none, so a retry cannot clear an "
                    + "exception in one of them (GuardedSteps.Passes.Limit).";
            }
            logged.Add(path);
            return PassLine(path);
        }
    }

    public static string PassLine(string path) => "SelfTest PASS: " + CheckName(path);
    public static string FailLine(string path) => "SelfTest FAIL: " + CheckName(path);

    /// <summary>
    /// Drive <paramref name="root"/> and every nested enumerator it yields, handing on every other yielded
    /// value. A step that throws is reported to <paramref name="failed"/> with its path and ends the run;
    /// a step that ends is reported to <paramref name="ended"/> with its path.
    /// </summary>
    public static IEnumerator Run(IEnumerator root, Action<Exception, string> failed, Action<string> ended = null) {
        var stack = new Stack<IEnumerator>();
        stack.Push(root);
        while (stack.Count > 0) {
            var step = stack.Peek();
            bool moved;
            IEnumerator nested;
            try {
                // Only MoveNext sits inside the try, because C# allows no yield return inside a
                // try block that has a catch; the yield happens after it.
                moved = step.MoveNext();
            } catch (Exception error) {
                // The path is built before anything is popped, so it ends at the step that threw;
                // outer steps are never resumed.
                failed(error, Path(stack));
                yield break;
            }
            if (!moved) {
                ended?.Invoke(Path(stack));
                stack.Pop();
                continue;
            }
            nested = step.Current as IEnumerator;
            // A yielded enumerator is driven here as a nested step, except a
            // CustomYieldInstruction, which goes to Unity to wait on like null or any other
            // yielded value.
            if (nested != null && !(step.Current is UnityEngine.CustomYieldInstruction)) stack.Push(nested);
            else yield return step.Current;
        }
    }

    /// <summary>The chain's position for a report: its levels outermost to innermost, each level's step name.</summary>
    public static string Path(IEnumerable<IEnumerator> stack) => string.Join(" > ", stack.Reverse().Select(Name));
}
}

/*
 * Watches Unity's log for the error saying layout is struggling and, for every watched panel,
 * reports which elements are still dirty and which moved since the frame before. Watch registers
 * roots and subscribes the log hook once. OnLog builds the report and queues it. Tick, which the
 * caller must run every frame, writes the queued warnings and snapshots every element's box while
 * the error has been seen in the last three frames. OnLog compares against that snapshot in boxes,
 * so movement is only reported when Tick ran on the frames just before the error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // Unity's message that the layout update is struggling names no
    // element. This names the elements still waiting for layout and the
    // ones that moved since the last frame while the message is sent.
    public static class LayoutLoopProbe
    {
        // Weak references, so a screen that is closed is forgotten.
        static readonly List<WeakReference<VisualElement>> roots =
            new List<WeakReference<VisualElement>>();
        /// <summary>
        /// Matched as a prefix with ordinal comparison, so the error may carry more text after it.
        /// </summary>
        const string Message = "Layout update is struggling to process current layout";
        /// <summary>
        /// installed keeps the hook from being added twice; inside makes a nested call to OnLog
        /// return at once.
        /// </summary>
        static bool installed, inside;

        /// <summary>
        /// Count includes every matching error, even those not written out; Last holds the newest
        /// report whether or not it was queued.
        /// </summary>
        public static int Count { get; private set; }
        public static string Last { get; private set; }

        /// <summary>
        /// Dead references and any earlier entry for the same root are removed before adding, so a
        /// root watched twice is walked once. The log hook is never unsubscribed here.
        /// </summary>
        public static void Watch(VisualElement root)
        {
            if (root == null) return;
            roots.RemoveAll(r => !r.TryGetTarget(out var e) || e == root);
            roots.Add(new WeakReference<VisualElement>(root));
            if (installed) return;
            installed = true;
            Application.logMessageReceived += OnLog;
        }

        // Logging from inside a log hook is recursion, so what is to be
        // said is queued there and written from Tick.
        static readonly List<string> pending = new List<string>();
        /// <summary>
        /// Starts far enough back that Tick does not treat the error as just seen before any error
        /// arrives.
        /// </summary>
        static int lastErrorFrame = -100;

        public static void Tick()
        {
            if (pending.Count > 0)
            {
                // Copied and cleared before writing, so the list is not changed while it is
                // walked.
                string[] said = pending.ToArray(); pending.Clear();
                foreach (string m in said) UnityEngine.Debug.LogWarning(m);
            }
            // Boxes are recorded only for as long as the message is
            // actually being sent.
            if (Time.frameCount - lastErrorFrame > 3)
            {
                // With the error last seen on frame 100, frames 101 to 103 still snapshot, and
                // frame 104 clears the boxes and stops.
                if (boxes.Count > 0) boxes.Clear();
                return;
            }
            // Rebuilt each frame, so removed elements drop out and every box is this frame's
            // layout for the next frame to compare.
            boxes.Clear();
            foreach (var e in Elements()) boxes[e] = e.layout;
        }

        // Remembered so the next frame has something to compare against.
        static readonly Dictionary<VisualElement, Rect> boxes =
            new Dictionary<VisualElement, Rect>();

        /// <summary>
        /// Walks every element of each live, attached root's whole panel, not just the root's
        /// subtree; ToList copies the query before yielding.
        /// </summary>
        static IEnumerable<VisualElement> Elements()
        {
            foreach (var r in roots)
                if (r.TryGetTarget(out var root) && root.panel != null)
                    foreach (var e in root.panel.visualTree.Query<VisualElement>().ToList())
                        yield return e;
        }

        static void OnLog(string message, string stack, LogType type)
        {
            if (inside || type != LogType.Error || message == null
                || !message.StartsWith(Message, StringComparison.Ordinal))
                return;
            inside = true;
            try
            {
                Count++;
                var shown = new List<string>();
                var stuck = new List<string>();
                // When the private layout state cannot be reached, the report says so instead of
                // failing.
                if (CanReadDirty)
                    foreach (var r in roots)
                        if (r.TryGetTarget(out var root) && root.panel != null)
                            stuck.AddRange(DirtyLeaves(root.panel.visualTree).Select(Describe));
                shown.Add(CanReadDirty
                    ? "still waiting for layout: " + (stuck.Count == 0 ? "none" : string.Join(" | ", stuck.Take(10)))
                    : "the layout state cannot be read here");
                // The first five and then one in two hundred, so the log
                // is not drowned.
                if (boxes.Count > 0)
                    if (Count <= 5 || Count % 200 == 0)
                    {
                    // Elements with no box from the previous frame are left out, so new elements
                    // never count as moved.
                    var moved = Elements().Where(e =>
                        boxes.TryGetValue(e, out var was) && !Same(was, e.layout)).ToList();
                    // Only the innermost of the moved elements: an
                    // ancestor moves along with its child.
                    var cause = moved.Where(e => !moved.Any(other =>
                        other != e && other.parent != null && IsAncestor(e, other))).ToList();
                    // Each element shown with its old and new box, at most ten.
                    shown.Add("moved since the last frame: " + (cause.Count == 0 ? "none" : string.Join(" | ",
                        cause.Take(10).Select(e => $"{Describe(e)} {boxes[e]}→{e.layout}"))));
                    }
                // Recorded on every matching error, throttled or not, so Tick keeps taking
                // snapshots while the error continues.
                lastErrorFrame = Time.frameCount;
                Last = string.Join("; ", shown);
                // The same throttle as above: errors 1 to 5, then 200, 400 and so on; pending
                // holds at most five until Tick drains it.
                if (Count <= 5 || Count % 200 == 0)
                    if (pending.Count < 5)
                        pending.Add($"Layout loop {Count}: {Last}");
            }
            catch (Exception e)
            {
                // A failure while naming elements becomes a queued line instead of an exception
                // thrown back out of the log callback.
                if (pending.Count < 5)
                    pending.Add($"Layout loop {Count}: could not name its elements ({e.GetType().Name}: {e.Message})");
            }
            finally
            {
                inside = false;
            }
        }

        // An element by its type, name and own classes, after its nearest
        // ancestor that has a name or a class of its own.
        internal static string Describe(VisualElement element)
        {
            // A Label named title with classes header and unity-text-element reads
            // Label#title[header].
            string One(VisualElement e) => $"{e.GetType().Name}"
                + (string.IsNullOrEmpty(e.name) ? "" : "#" + e.name)
                + "[" + string.Join(" ", e.GetClasses().Where(c => !c.StartsWith("unity-"))) + "]";
            // Ancestors with no name and only unity- classes are passed over; when none qualifies,
            // only the element itself is shown.
            var parent = element.parent;
            while (parent != null && string.IsNullOrEmpty(parent.name)
                && !parent.GetClasses().Any(c => !c.StartsWith("unity-")))
                parent = parent.parent;
            return parent == null ? One(element) : One(parent) + " > " + One(element);
        }

        // Boxes within a hundredth of a pixel of each other count as unmoved.
        static bool Same(Rect a, Rect b)
        {
            const float sub = 0.01f;
            // The NaN clause is needed because NaN never compares less than anything, so two boxes
            // not yet laid out would otherwise always count as moved.
            return Mathf.Abs(a.x - b.x) < sub && Mathf.Abs(a.y - b.y) < sub
                && Mathf.Abs(a.width - b.width) < sub && Mathf.Abs(a.height - b.height) < sub
                || (float.IsNaN(a.width) && float.IsNaN(b.width));
        }

        static bool IsAncestor(VisualElement ancestor, VisualElement element)
        {
            // Starts at the parent, so an element is never its own ancestor.
            for (var p = element.parent; p != null; p = p.parent) if (p == ancestor) return true;
            return false;
        }

        // The innermost dirty elements below a dirty one.
        static IEnumerable<VisualElement> DirtyLeaves(VisualElement element)
        {
            // A clean element ends the descent without visiting its children; a dirty element with
            // no dirty child is itself a leaf.
            if (!IsDirty(element)) yield break;
            bool any = false;
            foreach (var child in element.Children())
                foreach (var leaf in DirtyLeaves(child)) { any = true; yield return leaf; }
            if (!any) yield return element;
        }

        /// <summary>
        /// Found by the type name of a private instance field; null when there is none.
        /// </summary>
        static readonly FieldInfo LayoutNode = typeof(VisualElement).GetFields(
                BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(f => f.FieldType.Name == "LayoutNode");
        static readonly PropertyInfo DirtyProperty = LayoutNode?.FieldType.GetProperty(
            "IsDirty", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// IsDirty is only called behind this check, since it uses both members without testing
        /// them.
        /// </summary>
        static bool CanReadDirty =>
            LayoutNode != null && DirtyProperty != null && DirtyProperty.PropertyType == typeof(bool);

        static bool IsDirty(VisualElement element)
        {
            object node = LayoutNode.GetValue(element);
            object dirty = DirtyProperty.GetValue(node);
            // Any result that is not a bool counts as clean.
            return dirty is bool b && b;
        }
    }
}

// Stands in for Unity: UI Toolkit panels, documents, scheduling and pointer capture (UnityEngine.UIElements). Not the engine; only what Torlavex calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
        float scaledPixelsPerPoint { get; }
        VisualElement Pick(Vector2 point);
        VisualElement PickAll(Vector2 point, List<VisualElement> picked);
    }

    internal sealed class RuntimePanel : IPanel
    {
        internal static readonly List<RuntimePanel> All = new List<RuntimePanel>();
        internal readonly PanelSettings settings;
        readonly VisualElement m_Root;
        internal readonly Dictionary<int, IEventHandler> captures = new Dictionary<int, IEventHandler>();

        internal RuntimePanel(PanelSettings settings)
        {
            this.settings = settings;
            focusController = new FocusController(this);
            m_Root = new VisualElement { name = (settings != null ? settings.name : "Panel") + "-container", pickingMode = PickingMode.Ignore };
            All.Add(this);
            m_Root.SetPanel(this);
        }

        public VisualElement visualTree => m_Root;
        public FocusController focusController { get; }
        public ContextType contextType => ContextType.Player;
        public float scaledPixelsPerPoint => settings != null ? settings.ScaleFactor() : 1f;
        public void Dispose() { All.Remove(this); }

        public VisualElement Pick(Vector2 point) => Picking(() => PickIn(m_Root, AboveRoot(point), null));

        // Picking changes nothing, so each element's layout is worked out once per pick.
        static VisualElement Picking(System.Func<VisualElement> pick)
        {
            if (VisualElement.s_LayoutCache != null) return pick();
            VisualElement.s_LayoutCache = new Dictionary<VisualElement, Rect>();
            try { return pick(); } finally { VisualElement.s_LayoutCache = null; }
        }

        // The point in the space of the root's parent, where PickIn starts.
        Vector2 AboveRoot(Vector2 point) => m_Root.hierarchy.parent is { } up ? up.WorldToLocal(point) : point;

        public VisualElement PickAll(Vector2 point, List<VisualElement> picked)
        {
            picked?.Clear();
            return Picking(() => PickIn(m_Root, AboveRoot(point), picked));
        }

        static VisualElement PickIn(VisualElement e, Vector2 point, List<VisualElement> all)
        {
            if (e.style.display.keyword == StyleKeyword.Undefined && e.style.display.value == DisplayStyle.None) return null;
            var local = e.FromParent(point);   // the point in the parent's space, taken down one level
            bool inside = e.ContainsPoint(local);
            if (!inside && e.style.overflow.keyword == StyleKeyword.Undefined && e.style.overflow.value == Overflow.Hidden) return null;
            bool self = inside && e.pickingMode == PickingMode.Position && e.visible;
            if (self) all?.Add(e);
            VisualElement found = null;
            var kids = e.ChildList;
            for (int i = kids.Count - 1; i >= 0; i--)
            {
                var hit = PickIn(kids[i], local, all);
                if (hit != null && found == null) { found = hit; if (all == null) break; }
            }
            return found ?? (self ? e : null);
        }

        internal void Update()
        {
            var all = new List<VisualElement>();
            Collect(m_Root, all);
            foreach (var e in all)
            {
                if (e.panel != this) continue;
                var now = e.layout;
                if (e.m_LastLayout is Rect before && before == now) continue;
                var old = e.m_LastLayout ?? Rect.zero;
                e.m_LastLayout = now;
                e.m_RepaintDirty = true;
                using (var evt = GeometryChangedEvent.GetPooled(old, now)) { evt.target = e; e.SendEvent(evt); }
            }
            foreach (var e in all)
            {
                if (e.panel != this || !e.m_RepaintDirty) continue;
                e.m_RepaintDirty = false;
                if (e.generateVisualContent == null || !e.IsDisplayed()) continue;
                try { e.generateVisualContent(new MeshGenerationContext(e)); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        static void Collect(VisualElement e, List<VisualElement> into)
        {
            into.Add(e);
            foreach (var c in e.ChildList) Collect(c, into);
        }
    }

    public class PanelSettings : ScriptableObject
    {
        RuntimePanel m_Panel;
        int m_SortingOrder;
        internal RuntimePanel panel => m_Panel ??= new RuntimePanel(this);
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPhysicalSize;
        public float scale { get; set; } = 1f;
        public float referenceDpi { get; set; } = 96f;
        public float fallbackDpi { get; set; } = 96f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        /// <summary>
        /// Unity stores this sorting order as a float, but this stub truncates it to an int, so 1.7
        /// reads back as 1 and two panels set to 1.2 and 1.8 tie.
        /// </summary>
        public float sortingOrder { get => m_SortingOrder; set => m_SortingOrder = (int)value; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = Color.clear;
        public bool clearDepthStencil { get; set; } = true;
        public bool forceGammaRendering { get; set; }

        internal float ScaleFactor()
        {
            float s = scale;
            switch (scaleMode)
            {
                case PanelScaleMode.ConstantPhysicalSize:
                    float dpi = Screen.dpi > 0 ? Screen.dpi : fallbackDpi;
                    return referenceDpi > 0 ? s * dpi / referenceDpi : s;
                case PanelScaleMode.ScaleWithScreenSize:
                    if (referenceResolution.x <= 0 || referenceResolution.y <= 0) return s;
                    double w = Math.Log((double)Screen.width / referenceResolution.x, 2), h = Math.Log((double)Screen.height / referenceResolution.y, 2);
                    double v = screenMatchMode == PanelScreenMatchMode.Shrink ? Math.Min(w, h) : screenMatchMode == PanelScreenMatchMode.Expand ? Math.Max(w, h) : w + (h - w) * Math.Max(0, Math.Min(1, match));
                    return s * (float)Math.Pow(2, v);
                default:
                    return s;
            }
        }
    }

    public class StyleSheet : ScriptableObject
    {
        public string text { get; set; }
    }

    public class ThemeStyleSheet : StyleSheet { }

    public sealed class VisualElementStyleSheetSet
    {
        readonly VisualElement m_Element;
        readonly List<StyleSheet> m_Sheets = new List<StyleSheet>();
        internal VisualElementStyleSheetSet(VisualElement element) { m_Element = element; }
        public int count => m_Sheets.Count;
        public StyleSheet this[int index] => m_Sheets[index];
        /// <summary>
        /// In this stub, adding a sheet only records it and requests a repaint. No rule from it is
        /// ever applied to an element's style, whereas Unity applies the sheet's selectors to the
        /// element and its descendants.
        /// </summary>
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet));
            if (!m_Sheets.Contains(styleSheet)) { m_Sheets.Add(styleSheet); m_Element.MarkDirtyRepaint(); }
        }
        public bool Remove(StyleSheet styleSheet) => m_Sheets.Remove(styleSheet);
        public bool Contains(StyleSheet styleSheet) => m_Sheets.Contains(styleSheet);
        public void Clear() => m_Sheets.Clear();
    }

    public class UIDocument : MonoBehaviour
    {
        PanelSettings m_PanelSettings;
        VisualElement m_Root;
        float m_SortingOrder;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set { if (m_PanelSettings == value) return; Detach(); m_PanelSettings = value; if (enabled) Attach(); }
        }

        public float sortingOrder { get => m_SortingOrder; set { m_SortingOrder = value; if (m_Root?.hierarchy.parent != null) Place(); } }

        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null)
                {
                    m_Root = new VisualElement { name = (name ?? "UIDocument") + "-container", pickingMode = PickingMode.Ignore };
                    m_Root.m_FillsParent = true;
                    m_Root.userData = this;
                    if (enabled) Attach();
                }
                return m_Root;
            }
        }

        void Attach()
        {
            if (m_Root == null || m_PanelSettings == null) return;
            Place();
        }

        void Place()
        {
            var tree = m_PanelSettings.panel.visualTree;
            int index = 0;
            foreach (var c in tree.hierarchy.Children())
            {
                if (c == m_Root) continue;
                if (c.userData is UIDocument other && other.m_SortingOrder > m_SortingOrder) break;
                index++;
            }
            if (m_Root.hierarchy.parent == tree) tree.hierarchy.Remove(m_Root);
            tree.hierarchy.Insert(Math.Min(index, tree.hierarchy.childCount), m_Root);
        }

        void Detach() { m_Root?.RemoveFromHierarchy(); }

        void OnEnable() { if (m_Root != null) Attach(); }
        void OnDisable() { Detach(); }
        void OnDestroy() { Detach(); }
    }

    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            float s = panel?.scaledPixelsPerPoint ?? 1f;
            return s > 0 ? screenPosition / s : screenPosition;
        }
    }

    public static class PointerCaptureHelper
    {
        static RuntimePanel PanelOf(IEventHandler handler) => (handler as VisualElement)?.m_Panel;

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
        {
            var p = PanelOf(handler);
            return p != null && p.captures.TryGetValue(pointerId, out var h) && h == handler;
        }

        /// <summary>
        /// In Unity, gaining capture also sends a PointerCaptureEvent to the new capturing element.
        /// This stub only records the capture in the panel's table and sends PointerCaptureOutEvent
        /// to any previous holder. Code that waits for the capture event never sees it here.
        /// </summary>
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            var p = PanelOf(handler);
            if (p == null) return;
            p.captures.TryGetValue(pointerId, out var previous);
            if (previous == handler) return;
            p.captures[pointerId] = handler;
            if (previous != null)
                using (var e = PointerCaptureOutEvent.GetPooled(previous, handler, pointerId)) EventDispatch.Propagate(e);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            var p = PanelOf(handler);
            if (p == null || !p.captures.TryGetValue(pointerId, out var h) || h != handler) return;
            p.captures.Remove(pointerId);
            using (var e = PointerCaptureOutEvent.GetPooled(handler, null, pointerId)) EventDispatch.Propagate(e);
        }

        public static IEventHandler GetCapturingElement(this IPanel panel, int pointerId)
        {
            return panel is RuntimePanel p && p.captures.TryGetValue(pointerId, out var h) ? h : null;
        }

        public static void ReleasePointer(this IPanel panel, int pointerId)
        {
            if (panel is RuntimePanel p && p.captures.TryGetValue(pointerId, out var h)) h.ReleasePointer(pointerId);
        }

        internal static void Forget(VisualElement leaving, RuntimePanel p)
        {
            foreach (var kv in p.captures.ToArray())
                if (kv.Value is VisualElement ve && (ve == leaving || leaving.Contains(ve))) kv.Value.ReleasePointer(kv.Key);
        }
    }

    public static class MouseCaptureController
    {
        public static bool HasMouseCapture(this IEventHandler handler) => handler.HasPointerCapture(PointerId.mousePointerId);
        public static void ReleaseMouse(this IEventHandler handler) => handler.ReleasePointer(PointerId.mousePointerId);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    public struct TimerState : IEquatable<TimerState>
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
        public bool Equals(TimerState other) => start == other.start && now == other.now;
        public override bool Equals(object obj) => obj is TimerState t && Equals(t);
        public override int GetHashCode() => start.GetHashCode() ^ now.GetHashCode();
    }

    public static class Scheduler
    {
        static readonly List<Item> s_Items = new List<Item>();

        static long Now => (long)(Time.realtimeSinceStartup * 1000.0);

        public static void Tick()
        {
            long now = Now;
            foreach (var item in s_Items.ToArray())
            {
                if (!item.isActive || item.element.panel == null) continue;
                item.Run(now);
            }
            s_Items.RemoveAll(i => !i.isActive);
            foreach (var panel in RuntimePanel.All.ToArray()) panel.Update();
        }

        internal sealed class ElementScheduler : IVisualElementScheduler
        {
            readonly VisualElement m_Owner;
            public ElementScheduler(VisualElement owner) { m_Owner = owner; }
            public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => new Item(m_Owner, timerUpdateEvent);
            public IVisualElementScheduledItem Execute(Action updateEvent) => new Item(m_Owner, _ => updateEvent());
        }

        sealed class Item : IVisualElementScheduledItem
        {
            readonly Action<TimerState> m_Action;
            long m_Delay, m_Interval, m_Start, m_LastRun, m_Duration = -1;
            Func<bool> m_Until;
            bool m_Active;

            public Item(VisualElement owner, Action<TimerState> action)
            {
                element = owner; m_Action = action;
                Resume();
            }

            public VisualElement element { get; }
            public bool isActive => m_Active;

            public void Resume()
            {
                m_Start = Now; m_LastRun = m_Start;
                if (!m_Active) { m_Active = true; if (!s_Items.Contains(this)) s_Items.Add(this); }
            }

            public void Pause() { m_Active = false; }
            public void ExecuteLater(long delayMs) { m_Delay = delayMs; m_Ran = false; Resume(); }
            public IVisualElementScheduledItem StartingIn(long delayMs) { m_Delay = delayMs; m_Start = Now; return this; }
            public IVisualElementScheduledItem Every(long intervalMs) { m_Interval = intervalMs; m_Repeat = true; return this; }
            public IVisualElementScheduledItem Until(Func<bool> stopCondition) { m_Until = stopCondition; m_Repeat = true; return this; }
            public IVisualElementScheduledItem ForDuration(long durationMs) { m_Duration = durationMs; m_Repeat = true; return this; }
            bool m_Repeat;
            bool m_Ran;

            internal void Run(long now)
            {
                if (now < m_Start + m_Delay) return;
                if (m_Ran && now < m_LastRun + m_Interval) return;
                if (m_Until != null && m_Until()) { m_Active = false; return; }
                if (m_Duration >= 0 && m_Ran && now - (m_Start + m_Delay) > m_Duration) { m_Active = false; return; }
                var state = new TimerState { start = m_Ran ? m_LastRun : m_Start, now = now };
                m_LastRun = now;
                m_Ran = true;
                if (!m_Repeat) m_Active = false;
                m_Action(state);
            }
        }
    }
}

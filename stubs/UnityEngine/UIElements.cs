// Stands in for Unity: the UI Toolkit element tree (UnityEngine.UIElements). Not the engine; only what Torlavex calls.
// A real tree with names, classes, styles stored as set, callbacks and event propagation; no layout engine:
// an element's rect comes from its explicit left/top/width/height (percent of the parent), else zero.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }
    public enum ContextType { Player, Editor }

    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        sealed class Registration
        {
            public Type type; public Delegate callback; public object args; public TrickleDown phase; public Action<EventBase> invoke;
        }
        List<Registration> m_Callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            m_Callbacks ??= new List<Registration>();
            if (m_Callbacks.Any(r => r.type == typeof(TEventType) && r.phase == useTrickleDown && r.args == null && Equals(r.callback, callback))) return;
            m_Callbacks.Add(new Registration { type = typeof(TEventType), callback = callback, phase = useTrickleDown, invoke = e => callback((TEventType)e) });
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            m_Callbacks ??= new List<Registration>();
            m_Callbacks.RemoveAll(r => r.type == typeof(TEventType) && r.phase == useTrickleDown && Equals(r.callback, callback));
            m_Callbacks.Add(new Registration { type = typeof(TEventType), callback = callback, args = userArgs, phase = useTrickleDown, invoke = e => callback((TEventType)e, userArgs) });
        }

        public void RegisterCallbackOnce<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            EventCallback<TEventType> once = null;
            once = e => { UnregisterCallback(once, useTrickleDown); callback(e); };
            RegisterCallback(once, useTrickleDown);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            m_Callbacks?.RemoveAll(r => r.type == typeof(TEventType) && r.phase == useTrickleDown && Equals(r.callback, callback));
        }

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            m_Callbacks?.RemoveAll(r => r.type == typeof(TEventType) && r.phase == useTrickleDown && Equals(r.callback, callback));
        }

        public bool HasTrickleDownHandlers() => m_Callbacks != null && m_Callbacks.Any(r => r.phase == TrickleDown.TrickleDown);
        public bool HasBubbleUpHandlers() => m_Callbacks != null && m_Callbacks.Any(r => r.phase == TrickleDown.NoTrickleDown);

        internal void InvokeCallbacks(EventBase evt, TrickleDown phase)
        {
            if (m_Callbacks == null || m_Callbacks.Count == 0) return;
            var type = evt.GetType();
            foreach (var r in m_Callbacks.ToArray())
            {
                if (r.phase != phase || r.type != type) continue;
                if (!m_Callbacks.Contains(r)) continue;
                r.invoke(evt);
                if (evt.isImmediatePropagationStopped) return;
            }
        }

        public virtual void SendEvent(EventBase e)
        {
            if (e == null) return;
            EventDispatch.Dispatch(e, this);
        }

        public virtual void HandleEvent(EventBase evt)
        {
            if (evt == null) return;
            switch (evt.propagationPhase)
            {
                case PropagationPhase.TrickleDown: InvokeCallbacks(evt, TrickleDown.TrickleDown); break;
                case PropagationPhase.BubbleUp: InvokeCallbacks(evt, TrickleDown.NoTrickleDown); break;
                case PropagationPhase.AtTarget:
                    InvokeCallbacks(evt, TrickleDown.TrickleDown);
                    if (!evt.isImmediatePropagationStopped) InvokeCallbacks(evt, TrickleDown.NoTrickleDown);
                    break;
                case PropagationPhase.DefaultActionAtTarget: ExecuteDefaultActionAtTarget(evt); break;
                case PropagationPhase.DefaultAction: ExecuteDefaultAction(evt); break;
            }
        }

        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt) { }
        protected virtual void ExecuteDefaultAction(EventBase evt) { }
    }

    static class EventDispatch
    {
        static readonly Dictionary<int, VisualElement> s_DownTargets = new Dictionary<int, VisualElement>();

        internal static void Dispatch(EventBase evt, IEventHandler origin)
        {
            if (evt.target == null) evt.target = origin;
            if (evt is IPointerEvent pe && (evt is PointerMoveEvent || evt is PointerUpEvent || evt is PointerDownEvent || evt is PointerCancelEvent)
                && evt.target is VisualElement t0 && t0.panel != null && PointerCaptureHelper.GetCapturingElement(t0.panel, pe.pointerId) is VisualElement capturer && capturer != t0)
            {
                var picked = t0;
                evt.target = capturer;
                Propagate(evt);
                AfterPointer(evt, pe, picked);
                return;
            }
            Propagate(evt);
            if (evt is IPointerEvent p && evt.target is VisualElement picked0) AfterPointer(evt, p, picked0);
        }

        static void AfterPointer(EventBase evt, IPointerEvent pe, VisualElement picked)
        {
            if (evt is PointerDownEvent) s_DownTargets[pe.pointerId] = picked;
            else if (evt is PointerUpEvent)
            {
                if (!s_DownTargets.TryGetValue(pe.pointerId, out var down)) return;
                s_DownTargets.Remove(pe.pointerId);
                var common = down;
                while (common != null && common != picked && !common.Contains(picked)) common = common.hierarchy.parent;
                if (common == null) return;
                using (var click = ClickEvent.GetPooled(pe))
                {
                    click.target = common;
                    Propagate(click);
                }
            }
            else if (evt is PointerCancelEvent) s_DownTargets.Remove(pe.pointerId);
        }

        internal static void Propagate(EventBase evt)
        {
            var target = evt.target;
            evt.dispatched = true;
            if (!(target is VisualElement ve))
            {
                evt.currentTarget = target;
                evt.propagationPhase = PropagationPhase.AtTarget;
                target?.HandleEvent(evt);
                evt.propagationPhase = PropagationPhase.None;
                evt.currentTarget = null;
                return;
            }
            var path = new List<VisualElement>();
            if (evt.propagates)
                for (var p = ve.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
            if (evt.tricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                {
                    evt.currentTarget = path[i];
                    path[i].HandleEvent(evt);
                }
            }
            if (!evt.isPropagationStopped)
            {
                evt.currentTarget = ve;
                evt.propagationPhase = PropagationPhase.AtTarget;
                ve.HandleEvent(evt);
                if (!evt.isDefaultPrevented)
                {
                    evt.propagationPhase = PropagationPhase.DefaultActionAtTarget;
                    ve.HandleEvent(evt);
                }
            }
            if (evt.bubbles)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++)
                {
                    evt.currentTarget = path[i];
                    path[i].HandleEvent(evt);
                }
            }
            if (!evt.isDefaultPrevented)
            {
                evt.currentTarget = ve;
                evt.propagationPhase = PropagationPhase.DefaultAction;
                ve.HandleEvent(evt);
            }
            evt.propagationPhase = PropagationPhase.None;
            evt.currentTarget = null;
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public virtual bool canGrabFocus => focusable && (!(this is VisualElement ve) || (ve.panel != null && ve.enabledInHierarchy && ve.resolvedStyle.display != DisplayStyle.None));
        public abstract FocusController focusController { get; }

        public virtual void Focus()
        {
            if (focusController != null && canGrabFocus) focusController.SwitchFocus(this);
        }

        public virtual void Blur()
        {
            if (focusController != null && focusController.focusedElement == this) focusController.SwitchFocus(null);
        }
    }

    public class FocusController
    {
        internal FocusController(IPanel panel) { this.panel = panel; }
        internal IPanel panel { get; }
        public Focusable focusedElement { get; private set; }

        /// <summary>
        /// Switching focus here sends only a FocusOutEvent to the element losing focus and a
        /// FocusInEvent to the one gaining it. A Unity focus change also sends BlurEvent and
        /// FocusEvent, so callbacks registered for those two events never run in this stub.
        /// </summary>
        internal void SwitchFocus(Focusable next)
        {
            var previous = focusedElement;
            if (previous == next) return;
            if (previous != null)
            {
                using (var e = FocusOutEvent.GetPooled(previous, next)) previous.SendEvent(e);
            }
            focusedElement = next;
            if (next != null)
            {
                using (var e = FocusInEvent.GetPooled(next, previous)) next.SendEvent(e);
            }
        }

        internal void Forget(VisualElement leaving)
        {
            if (focusedElement is VisualElement f && (f == leaving || leaving.Contains(f))) focusedElement = null;
        }
    }

    public partial class VisualElement : Focusable
    {
        public enum MeasureMode { Undefined, Exactly, AtMost }

        public struct Hierarchy
        {
            readonly VisualElement m_Owner;
            internal Hierarchy(VisualElement owner) { m_Owner = owner; }
            public VisualElement parent => m_Owner.m_HierarchyParent;
            public int childCount => m_Owner.m_Children.Count;
            public VisualElement this[int index] => m_Owner.m_Children[index];
            public VisualElement ElementAt(int index) => m_Owner.m_Children[index];
            public int IndexOf(VisualElement element) => m_Owner.m_Children.IndexOf(element);
            public IEnumerable<VisualElement> Children() => m_Owner.m_Children.ToArray();
            public void Add(VisualElement child) => Insert(childCount, child);
            public void Insert(int index, VisualElement child) => m_Owner.InsertChild(index, child, null);
            public void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot remove null element");
                if (child.m_HierarchyParent != m_Owner) throw new ArgumentException("This VisualElement is not my child");
                m_Owner.RemoveChildAt(m_Owner.m_Children.IndexOf(child));
            }
            public void RemoveAt(int index) => m_Owner.RemoveChildAt(index);
            public void Clear() { while (m_Owner.m_Children.Count > 0) m_Owner.RemoveChildAt(m_Owner.m_Children.Count - 1); }
            public void Sort(Comparison<VisualElement> comp) { m_Owner.m_Children.Sort(comp); m_Owner.MarkDirtyRepaint(); }
        }

        readonly List<VisualElement> m_Children = new List<VisualElement>();
        VisualElement m_HierarchyParent;
        VisualElement m_LogicalParent;
        readonly List<string> m_Classes = new List<string>();
        readonly InlineStyle m_Style = new InlineStyle();
        ResolvedStyle m_Resolved;
        internal RuntimePanel m_Panel;
        string m_Name = string.Empty;
        bool m_EnabledSelf = true;
        internal bool m_RepaintDirty = true;
        internal Rect? m_LastLayout;
        internal bool m_FillsParent;
        VisualElementStyleSheetSet m_StyleSheets;
        Scheduler.ElementScheduler m_Scheduler;

        public VisualElement() { focusable = false; }

        public string name { get => m_Name; set => m_Name = value ?? string.Empty; }
        public object userData { get; set; }
        public string tooltip { get; set; } = string.Empty;
        public PickingMode pickingMode { get; set; }
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;
        public VisualElement parent => m_LogicalParent ?? m_HierarchyParent;
        public IPanel panel => m_Panel;
        public IStyle style => m_Style;
        public IResolvedStyle resolvedStyle => m_Resolved ??= new ResolvedStyle(this);
        /// <summary>
        /// Custom style properties never resolve in this stub. Every TryGetValue on the shared
        /// empty instance returns false and a default value. Unity fills these values from custom
        /// properties declared in the element's style sheets.
        /// </summary>
        public ICustomStyle customStyle => EmptyCustomStyle.Instance;
        // Unity's non-public clip test (the game finds it by reflection); the stand-in knows only the inline overflow.
        internal bool ShouldClip() => style.overflow.keyword == StyleKeyword.Undefined && style.overflow.value != Overflow.Visible;
        public VisualElementStyleSheetSet styleSheets => m_StyleSheets ??= new VisualElementStyleSheetSet(this);
        public IVisualElementScheduler schedule => m_Scheduler ??= new Scheduler.ElementScheduler(this);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public override FocusController focusController => m_Panel?.focusController;

        public VisualElement this[int key] => contentContainer == this ? m_Children[key] : contentContainer[key];
        public int childCount => contentContainer == this ? m_Children.Count : contentContainer.childCount;
        public VisualElement ElementAt(int index) => this[index];
        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer.IndexOf(element);
        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children.ToArray() : contentContainer.Children();

        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            var c = contentContainer;
            if (c == this) InsertChild(m_Children.Count, child, null);
            else c.InsertChild(c.m_Children.Count, child, this);
        }

        public void Insert(int index, VisualElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            var c = contentContainer;
            if (c == this) InsertChild(index, element, null);
            else c.InsertChild(index, element, this);
        }

        public void Remove(VisualElement element)
        {
            var c = contentContainer;
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (element.m_HierarchyParent != c) throw new ArgumentException("This VisualElement is not my child");
            c.RemoveChildAt(c.m_Children.IndexOf(element));
        }

        public void RemoveAt(int index) { var c = contentContainer; c.RemoveChildAt(index); }
        public void Clear() { var c = contentContainer; while (c.m_Children.Count > 0) c.RemoveChildAt(c.m_Children.Count - 1); }
        public void Sort(Comparison<VisualElement> comp) => contentContainer.hierarchy.Sort(comp);
        public void RemoveFromHierarchy() { if (m_HierarchyParent != null) m_HierarchyParent.RemoveChildAt(m_HierarchyParent.m_Children.IndexOf(this)); }

        public bool Contains(VisualElement child)
        {
            for (var p = child?.m_HierarchyParent; p != null; p = p.m_HierarchyParent) if (p == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var p = m_HierarchyParent; p != null; p = p.m_HierarchyParent) if (p is T t) return t;
            return null;
        }

        public VisualElement FindCommonAncestor(VisualElement other)
        {
            for (var a = this; a != null; a = a.m_HierarchyParent)
                if (a == other || a.Contains(other)) return a;
            return null;
        }

        public void BringToFront()
        {
            var p = m_HierarchyParent;
            if (p == null) return;
            p.m_Children.Remove(this); p.m_Children.Add(this); p.MarkDirtyRepaint();
        }

        public void SendToBack()
        {
            var p = m_HierarchyParent;
            if (p == null) return;
            p.m_Children.Remove(this); p.m_Children.Insert(0, this); p.MarkDirtyRepaint();
        }

        public void PlaceBehind(VisualElement sibling) => PlaceNear(sibling, 0);
        public void PlaceInFront(VisualElement sibling) => PlaceNear(sibling, 1);

        void PlaceNear(VisualElement sibling, int after)
        {
            if (sibling == null) throw new ArgumentNullException(nameof(sibling));
            var p = m_HierarchyParent;
            if (p == null || sibling.m_HierarchyParent != p) throw new ArgumentException("VisualElements are not siblings");
            p.m_Children.Remove(this);
            p.m_Children.Insert(p.m_Children.IndexOf(sibling) + after, this);
            p.MarkDirtyRepaint();
        }

        void InsertChild(int index, VisualElement child, VisualElement logicalParent)
        {
            if (child == this) throw new ArgumentException("Cannot insert element as its own child");
            if (child.Contains(this)) throw new ArgumentException("Cannot insert an ancestor as a child");
            if (index < 0 || index > m_Children.Count) throw new ArgumentOutOfRangeException(nameof(index));
            if (child.m_HierarchyParent != null)
            {
                var old = child.m_HierarchyParent;
                int at = old.m_Children.IndexOf(child);
                if (old == this && at < index) index--;
                old.RemoveChildAt(at);
            }
            m_Children.Insert(index, child);
            child.m_HierarchyParent = this;
            child.m_LogicalParent = logicalParent;
            MarkDirtyRepaint();
            if (m_Panel != null) child.SetPanel(m_Panel);
        }

        void RemoveChildAt(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new ArgumentOutOfRangeException(nameof(index));
            var child = m_Children[index];
            m_Children.RemoveAt(index);
            child.m_HierarchyParent = null;
            child.m_LogicalParent = null;
            MarkDirtyRepaint();
            if (child.m_Panel != null) child.SetPanel(null);
        }

        internal void SetPanel(RuntimePanel next)
        {
            var previous = m_Panel;
            if (previous == next) return;
            var all = new List<VisualElement>();
            Collect(this, all);
            if (previous != null)
            {
                previous.focusController.Forget(this);
                PointerCaptureHelper.Forget(this, previous);
                foreach (var e in all)
                    using (var evt = DetachFromPanelEvent.GetPooled(previous, next)) { evt.target = e; e.SendEvent(evt); }
            }
            foreach (var e in all) { e.m_Panel = next; e.m_LastLayout = null; e.m_RepaintDirty = true; }
            if (next != null)
                foreach (var e in all)
                    using (var evt = AttachToPanelEvent.GetPooled(previous, next)) { evt.target = e; e.SendEvent(evt); }
        }

        static void Collect(VisualElement e, List<VisualElement> into)
        {
            into.Add(e);
            foreach (var c in e.m_Children) Collect(c, into);
        }

        internal List<VisualElement> ChildList => m_Children;

        public IEnumerable<string> GetClasses() => m_Classes.ToArray();
        public void ClearClassList() => m_Classes.Clear();
        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className)) m_Classes.Add(className); }
        public void RemoveFromClassList(string className) => m_Classes.Remove(className);
        public void ToggleInClassList(string className) { if (ClassListContains(className)) RemoveFromClassList(className); else AddToClassList(className); }
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public bool enabledSelf => m_EnabledSelf;
        public bool enabledInHierarchy => m_EnabledSelf && (m_HierarchyParent == null || m_HierarchyParent.enabledInHierarchy);
        public void SetEnabled(bool value) { m_EnabledSelf = value; EnableInClassList(disabledUssClassName, !value); }
        public static readonly string disabledUssClassName = "unity-disabled";

        public void MarkDirtyRepaint() { m_RepaintDirty = true; }

        public virtual bool ContainsPoint(Vector2 localPoint) => new Rect(0, 0, layout.width, layout.height).Contains(localPoint);
        public virtual bool Overlaps(Rect rectangle) => new Rect(0, 0, layout.width, layout.height).Overlaps(rectangle, true);

        protected internal virtual Vector2 DoMeasure(float desiredWidth, MeasureMode widthMode, float desiredHeight, MeasureMode heightMode) => new Vector2(float.NaN, float.NaN);

        public override string ToString() => GetType().Name + " " + name + " " + layout + " world rect: " + worldBound;
    }

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<int> property, out int value);
        bool TryGetValue(CustomStyleProperty<bool> property, out bool value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<Texture2D> property, out Texture2D value);
        bool TryGetValue(CustomStyleProperty<Sprite> property, out Sprite value);
        bool TryGetValue(CustomStyleProperty<VectorImage> property, out VectorImage value);
        bool TryGetValue<T>(CustomStyleProperty<T> property, out T value) where T : Object;
        bool TryGetValue(CustomStyleProperty<string> property, out string value);
    }

    sealed class EmptyCustomStyle : ICustomStyle
    {
        public static readonly EmptyCustomStyle Instance = new EmptyCustomStyle();
        public bool TryGetValue(CustomStyleProperty<float> property, out float value) { value = 0; return false; }
        public bool TryGetValue(CustomStyleProperty<int> property, out int value) { value = 0; return false; }
        public bool TryGetValue(CustomStyleProperty<bool> property, out bool value) { value = false; return false; }
        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value) { value = Color.clear; return false; }
        public bool TryGetValue(CustomStyleProperty<Texture2D> property, out Texture2D value) { value = null; return false; }
        public bool TryGetValue(CustomStyleProperty<Sprite> property, out Sprite value) { value = null; return false; }
        public bool TryGetValue(CustomStyleProperty<VectorImage> property, out VectorImage value) { value = null; return false; }
        public bool TryGetValue<T>(CustomStyleProperty<T> property, out T value) where T : Object { value = null; return false; }
        public bool TryGetValue(CustomStyleProperty<string> property, out string value) { value = null; return false; }
    }

    public struct CustomStyleProperty<T> : IEquatable<CustomStyleProperty<T>>
    {
        public CustomStyleProperty(string propertyName) { name = propertyName; }
        public string name { get; private set; }
        public bool Equals(CustomStyleProperty<T> other) => name == other.name;
        public override bool Equals(object obj) => obj is CustomStyleProperty<T> p && Equals(p);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }
}

// Stands in for Unity: UI Toolkit events (UnityEngine.UIElements). Not the engine; only what Torlavex calls.
// Events are plain objects (GetPooled makes a new one); dispatch is direct and synchronous.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// The UI Toolkit event types as plain classes: each EventBase&lt;T&gt; takes a type id from a
    /// static counter, GetPooled builds a fresh instance whose Init override sets its propagation
    /// flags, and the pointer and mouse GetPooled overloads copy fields from an IMGUI Event or from
    /// another event. Local positions are worked out on read from the current target.
    /// </summary>
    public abstract class EventBase : IDisposable
    {
        static long s_NextTypeId;
        internal static long RegisterType() => ++s_NextTypeId;

        protected EventBase() { Init(); }
        protected virtual void Init()
        {
            timestamp = (long)(Time.realtimeSinceStartup * 1000f);
            target = null; currentTarget = null; propagationPhase = PropagationPhase.None;
            isPropagationStopped = false; isImmediatePropagationStopped = false; isDefaultPrevented = false; dispatched = false;
            bubbles = false; tricklesDown = false;
        }

        public virtual long eventTypeId => -1;
        public long timestamp { get; protected set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        internal bool propagates => bubbles || tricklesDown;
        internal bool dispatched;
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public Event imguiEvent { get; protected set; }
        public Vector2 originalMousePosition { get; protected set; }
        public bool dispatch => dispatched;

        public void StopPropagation() { isPropagationStopped = true; }
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() { isDefaultPrevented = true; }
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        static readonly long s_TypeId = RegisterType();
        public static long TypeId() => s_TypeId;
        public override long eventTypeId => s_TypeId;
        public static T GetPooled() => new T();
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        string pointerType { get; }
        bool isPrimary { get; }
        int button { get; }
        int pressedButtons { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        Vector3 deltaPosition { get; }
        float deltaTime { get; }
        int clickCount { get; }
        float pressure { get; }
        EventModifiers modifiers { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
        bool actionKey { get; }
    }

    public interface IMouseEvent
    {
        EventModifiers modifiers { get; }
        Vector2 mousePosition { get; }
        Vector2 localMousePosition { get; }
        Vector2 mouseDelta { get; }
        int clickCount { get; }
        int button { get; }
        int pressedButtons { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
        bool actionKey { get; }
    }

    public static class PointerId
    {
        public static readonly int maxPointers = 32;
        public static readonly int invalidPointerId = -1;
        public static readonly int mousePointerId = 0;
        public static readonly int touchPointerIdBase = 1;
        public static readonly int touchPointerCount = 20;
        public static readonly int penPointerIdBase = 21;
        public static readonly int penPointerCount = 2;
    }

    public static class PointerType
    {
        public static readonly string mouse = "mouse";
        public static readonly string touch = "touch";
        public static readonly string pen = "pen";
        public static readonly string unknown = "";
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected override void Init()
        {
            base.Init();
            bubbles = true; tricklesDown = true;
            pointerId = 0; pointerType = PointerType.unknown; isPrimary = false; button = -1; pressedButtons = 0;
            position = Vector3.zero; deltaPosition = Vector3.zero; deltaTime = 0; clickCount = 0; pressure = 0; modifiers = EventModifiers.None;
        }

        public int pointerId { get; set; }
        public string pointerType { get; set; }
        public bool isPrimary { get; set; }
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition
        {
            get => currentTarget is VisualElement ve ? (Vector3)ve.WorldToLocal((Vector2)position) : position;
            set { }
        }
        public Vector3 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int clickCount { get; set; }
        public float pressure { get; set; }
        public float tangentialPressure { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;

        /// <summary>
        /// Every system event is taken as the primary mouse pointer here, whereas Unity gives touch
        /// and pen events their own pointer id and type.
        /// </summary>
        public static T GetPooled(Event systemEvent)
        {
            var e = GetPooled();
            if (systemEvent == null) return e;
            e.imguiEvent = systemEvent;
            e.pointerId = PointerId.mousePointerId;
            e.pointerType = PointerType.mouse;
            e.isPrimary = true;
            e.position = systemEvent.mousePosition;
            e.originalMousePosition = systemEvent.mousePosition;
            e.deltaPosition = systemEvent.delta;
            e.modifiers = systemEvent.modifiers;
            e.clickCount = systemEvent.clickCount;
            bool press = systemEvent.type == EventType.MouseDown || systemEvent.type == EventType.MouseUp;
            e.button = press ? systemEvent.button : -1;
            e.pressedButtons = systemEvent.type == EventType.MouseDown || systemEvent.type == EventType.MouseDrag ? 1 << systemEvent.button : 0;
            e.pressure = e.pressedButtons != 0 ? 0.5f : 0f;
            return e;
        }

        public static T GetPooled(IPointerEvent triggerEvent)
        {
            var e = GetPooled();
            if (triggerEvent == null) return e;
            e.pointerId = triggerEvent.pointerId; e.pointerType = triggerEvent.pointerType; e.isPrimary = triggerEvent.isPrimary;
            e.button = triggerEvent.button; e.pressedButtons = triggerEvent.pressedButtons; e.position = triggerEvent.position;
            e.deltaPosition = triggerEvent.deltaPosition; e.deltaTime = triggerEvent.deltaTime; e.clickCount = triggerEvent.clickCount;
            e.pressure = triggerEvent.pressure; e.modifiers = triggerEvent.modifiers;
            if (triggerEvent is EventBase b) { e.imguiEvent = b.imguiEvent; e.originalMousePosition = b.originalMousePosition; }
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { protected override void Init() { base.Init(); bubbles = false; tricklesDown = false; } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { protected override void Init() { base.Init(); bubbles = false; tricklesDown = false; } }

    public sealed class PointerUpLinkTagEvent : PointerEventBase<PointerUpLinkTagEvent>
    {
        public string linkID { get; internal set; }
        public string linkText { get; internal set; }
    }

    public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
    {
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; relatedTarget = null; pointerId = PointerId.invalidPointerId; }
        public IEventHandler relatedTarget { get; private set; }
        public int pointerId { get; private set; }
        public static T GetPooled(IEventHandler target, IEventHandler relatedTarget, int pointerId)
        {
            var e = GetPooled(); e.target = target; e.relatedTarget = relatedTarget; e.pointerId = pointerId; return e;
        }
    }

    public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }

    public abstract class MouseEventBase<T> : EventBase<T>, IMouseEvent where T : MouseEventBase<T>, new()
    {
        protected override void Init()
        {
            base.Init();
            bubbles = true; tricklesDown = true;
            modifiers = EventModifiers.None; mousePosition = Vector2.zero; mouseDelta = Vector2.zero; clickCount = 0; button = 0; pressedButtons = 0;
        }
        public EventModifiers modifiers { get; protected set; }
        public Vector2 mousePosition { get; protected set; }
        public Vector2 localMousePosition
        {
            get => currentTarget is VisualElement ve ? ve.WorldToLocal(mousePosition) : mousePosition;
            internal set { }
        }
        public Vector2 mouseDelta { get; protected set; }
        public int clickCount { get; protected set; }
        public int button { get; protected set; }
        public int pressedButtons { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool actionKey => ctrlKey || commandKey;

        public static T GetPooled(Event systemEvent)
        {
            var e = GetPooled();
            if (systemEvent == null) return e;
            e.imguiEvent = systemEvent;
            e.modifiers = systemEvent.modifiers;
            e.mousePosition = systemEvent.mousePosition;
            e.originalMousePosition = systemEvent.mousePosition;
            e.mouseDelta = systemEvent.delta;
            e.button = systemEvent.button;
            e.pressedButtons = systemEvent.type == EventType.MouseDown || systemEvent.type == EventType.MouseDrag ? 1 << systemEvent.button : 0;
            e.clickCount = systemEvent.clickCount;
            return e;
        }

        public static T GetPooled(IMouseEvent triggerEvent)
        {
            var e = GetPooled();
            if (triggerEvent == null) return e;
            e.modifiers = triggerEvent.modifiers; e.mousePosition = triggerEvent.mousePosition; e.mouseDelta = triggerEvent.mouseDelta;
            e.button = triggerEvent.button; e.pressedButtons = triggerEvent.pressedButtons; e.clickCount = triggerEvent.clickCount;
            return e;
        }
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }

    public sealed class WheelEvent : MouseEventBase<WheelEvent>
    {
        protected override void Init() { base.Init(); delta = Vector3.zero; }
        public Vector3 delta { get; private set; }
        public static new WheelEvent GetPooled(Event systemEvent)
        {
            var e = MouseEventBase<WheelEvent>.GetPooled(systemEvent);
            if (systemEvent != null) e.delta = systemEvent.delta;
            return e;
        }
        public static WheelEvent GetPooled(Vector3 delta, Vector2 mousePosition)
        {
            var e = GetPooled();
            e.delta = delta; e.mousePosition = mousePosition; e.originalMousePosition = mousePosition;
            return e;
        }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled(); e.oldRect = oldRect; e.newRect = newRect; return e;
        }
    }

    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        public IPanel destinationPanel { get; private set; }
        /// <summary>
        /// originPanel is ignored and no originPanel property is kept, while Unity's panel-change
        /// events expose both panels.
        /// </summary>
        public static T GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            var e = GetPooled(); e.destinationPanel = destinationPanel; return e;
        }
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public interface IChangeEvent { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; previousValue = default; newValue = default; }
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled(); e.previousValue = previousValue; e.newValue = newValue; return e;
        }
    }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; private set; }
        /// <summary>
        /// Unity's focus events also carry the direction of the focus change, given when the event
        /// is pooled; this stub has no parameter or property for it.
        /// </summary>
        public static T GetPooled(IEventHandler target, Focusable relatedTarget)
        {
            var e = GetPooled(); e.target = target; e.relatedTarget = relatedTarget; return e;
        }
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; } }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; } }

    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }
    }

    public sealed class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }

    /// <summary>
    /// No stylePropertyNames or elapsedTime is kept, whereas Unity's transition events report which
    /// properties transitioned and the time elapsed.
    /// </summary>
    public abstract class TransitionEventBase<T> : EventBase<T> where T : TransitionEventBase<T>, new()
    {
        protected override void Init() { base.Init(); bubbles = true; tricklesDown = true; }
    }

    public sealed class TransitionEndEvent : TransitionEventBase<TransitionEndEvent> { }
    public sealed class TransitionCancelEvent : TransitionEventBase<TransitionCancelEvent> { }

    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }
}

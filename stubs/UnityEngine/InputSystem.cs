// Stands in for Unity: the Input System package (UnityEngine.InputSystem and its .LowLevel, .Controls,
// .EnhancedTouch, .UI and .Utilities namespaces). Not the engine; only what Torlavex calls.
// Device state changes only through queued state events (or InputState.Change); InputSystem.Update(),
// called by the frame loop at the start of each frame, applies the queue.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Devices own their controls through Own, which points each control, and for vectors and
    /// touches its sub-controls, at the device. Scalar values live in AxisControl floats, and
    /// ButtonControl stamps presses and releases with InputSystem.updateCount. A queued event
    /// carries either a map from axis controls to new values or a TouchState. Touchscreen assigns
    /// each TouchState to one of ten slots and mirrors the primary slot into primaryTouch, and
    /// EnhancedTouch builds its Touch values from those slots.
    /// </summary>
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8,
        Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
        AltGr = RightAlt, LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta,
        LeftCommand = LeftMeta, RightCommand = RightMeta
    }

    public class InputSettings
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, ResetAndDisableAllDevices, IgnoreFocus }
        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public abstract class InputControl
    {
        protected InputControl(string name) { this.name = name; }
        public string name { get; internal set; }
        /// <summary>
        /// The display name here is the bare control name, for example "leftButton", while Unity
        /// takes it from the layout, as in "Left Button".
        /// </summary>
        public string displayName => name;
        public InputDevice device { get; internal set; }
        public override string ToString() => device == null || device == this ? name : device.name + "/" + name;
        internal T Own<T>(T control) where T : InputControl { control.SetDevice(this as InputDevice ?? device); return control; }
        internal virtual void SetDevice(InputDevice owner) => device = owner;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string name) : base(name) { }
        public abstract TValue ReadValue();
        public TValue value => ReadValue();
        internal abstract void Write(TValue value);
    }

    public class InputDevice : InputControl
    {
        static int nextId = 1;
        public InputDevice() : base("") { device = this; deviceId = nextId++; }
        public int deviceId { get; }
        public bool native { get; internal set; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public virtual void MakeCurrent() { }
        internal virtual void Apply(InputEventData e)
        {
            if (e.values != null) foreach (var pair in e.values) pair.Key.Set(pair.Value);
        }
        internal virtual void OnNextUpdate() { }
        internal virtual void Forget() { }
    }

    /// <summary>
    /// Gamepad here has no controls at all, unlike Unity's, which has sticks, triggers, a d-pad and
    /// buttons.
    /// </summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }
        public override void MakeCurrent() => current = this;
        internal override void Forget() { if (current == this) current = null; }
    }

    public class Pointer : InputDevice
    {
        public Pointer()
        {
            position = Own(new Vector2Control("position"));
            delta = Own(new Vector2Control("delta"));
            press = Own(new ButtonControl("press"));
        }
        public static Pointer current { get; internal set; }
        public Vector2Control position { get; protected set; }
        public Vector2Control delta { get; protected set; }
        public ButtonControl press { get; protected set; }
        public override void MakeCurrent() => current = this;
        internal override void Forget() { if (current == this) current = null; }
    }

    public class Mouse : Pointer
    {
        public Mouse()
        {
            leftButton = Own(new ButtonControl("leftButton"));
            rightButton = Own(new ButtonControl("rightButton"));
            middleButton = Own(new ButtonControl("middleButton"));
            forwardButton = Own(new ButtonControl("forwardButton"));
            backButton = Own(new ButtonControl("backButton"));
            scroll = Own(new Vector2Control("scroll"));
            clickCount = Own(new IntegerControl("clickCount"));
            press = leftButton;
        }
        public static new Mouse current { get; private set; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public Vector2Control scroll { get; }
        public IntegerControl clickCount { get; }

        public override void MakeCurrent() { base.MakeCurrent(); current = this; }
        internal override void Forget() { base.Forget(); if (current == this) current = null; }

        internal ButtonControl Button(MouseButton button) => button switch
        {
            MouseButton.Left => leftButton, MouseButton.Right => rightButton, MouseButton.Middle => middleButton,
            MouseButton.Forward => forwardButton, _ => backButton
        };

        internal Dictionary<AxisControl, float> Values(MouseState state)
        {
            var values = new Dictionary<AxisControl, float>
            {
                [position.x] = state.position.x, [position.y] = state.position.y,
                [delta.x] = state.delta.x, [delta.y] = state.delta.y,
                [scroll.x] = state.scroll.x, [scroll.y] = state.scroll.y,
            };
            for (var b = MouseButton.Left; b <= MouseButton.Back; b++)
                values[Button(b)] = (state.buttons & (1 << (int)b)) != 0 ? 1f : 0f;
            return values;
        }

        // Delta and scroll add up over the events of one update and start from zero at the next.
        internal override void Apply(InputEventData e)
        {
            if (e.values == null) return;
            foreach (var pair in e.values)
            {
                var control = pair.Key;
                if (control == delta.x || control == delta.y || control == scroll.x || control == scroll.y)
                    control.Set(control.current + pair.Value);
                else control.Set(pair.Value);
            }
            if (e.clickCount >= 0) clickCount.Write(e.clickCount);
        }

        internal override void OnNextUpdate()
        {
            delta.Write(default);
            scroll.Write(default);
        }
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] keys = new KeyControl[(int)Key.IMESelected + 1];
        public Keyboard()
        {
            for (var k = Key.Space; k <= Key.IMESelected; k++)
                keys[(int)k] = Own(new KeyControl(char.ToLowerInvariant(k.ToString()[0]) + k.ToString().Substring(1), k));
            anyKey = Own(new ButtonControl("anyKey"));
        }
        public static Keyboard current { get; private set; }
        public KeyControl this[Key key] => key > Key.None && (int)key < keys.Length ? keys[(int)key]
            : throw new ArgumentOutOfRangeException(nameof(key));
        public ButtonControl anyKey { get; }
        public KeyControl wKey => this[Key.W];

        public override void MakeCurrent() => current = this;
        internal override void Forget() { if (current == this) current = null; }

        internal Dictionary<AxisControl, float> Values(KeyboardState state)
        {
            var values = new Dictionary<AxisControl, float>();
            for (var k = Key.Space; k <= Key.IMESelected; k++) values[keys[(int)k]] = state.Get(k) ? 1f : 0f;
            return values;
        }

        internal override void Apply(InputEventData e)
        {
            base.Apply(e);
            var any = false;
            for (var k = Key.Space; k <= Key.IMESelected && !any; k++) any = keys[(int)k].isPressed;
            anyKey.Set(any ? 1f : 0f);
        }
    }

    public class Touchscreen : Pointer
    {
        readonly TouchControl[] slots = new TouchControl[10];
        int primarySlot = -1;
        public Touchscreen()
        {
            primaryTouch = Own(new TouchControl("primaryTouch"));
            for (var i = 0; i < slots.Length; i++) slots[i] = Own(new TouchControl("touch" + i));
            touches = new ReadOnlyArray<TouchControl>(slots);
            position = primaryTouch.position;
            delta = primaryTouch.delta;
            press = primaryTouch.press;
        }
        public static new Touchscreen current { get; private set; }
        public TouchControl primaryTouch { get; }
        public ReadOnlyArray<TouchControl> touches { get; }

        public override void MakeCurrent() { base.MakeCurrent(); current = this; }
        internal override void Forget() { base.Forget(); if (current == this) current = null; }

        internal override void Apply(InputEventData e)
        {
            if (e.touch is not TouchState state) return;
            var slot = -1;
            if (state.phase == TouchPhase.Began)
            {
                slot = Array.FindIndex(slots, t => t.phase.ReadValue() == TouchPhase.None);
                if (slot < 0) slot = Array.FindIndex(slots, t => !t.isInProgress);
            }
            else slot = Array.FindIndex(slots, t => t.isInProgress && t.touchId.ReadValue() == state.touchId);
            if (slot < 0) return;
            slots[slot].Take(state, e.time);
            if (state.phase == TouchPhase.Began && (primarySlot < 0 || !slots[primarySlot].isInProgress || primarySlot == slot))
                primarySlot = slot;
            if (slot == primarySlot) primaryTouch.Take(state, e.time);
        }

        internal override void OnNextUpdate()
        {
            primaryTouch.NextUpdate();
            foreach (var t in slots) t.NextUpdate();
        }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> all = new List<InputDevice>();
        static List<InputEventData> queue = new List<InputEventData>();
        static readonly object gate = new object();
        internal static int updateCount;

        static InputSystem()
        {
            // A desktop player starts with its own mouse and keyboard.
            Add(new Mouse { native = true, name = "Mouse" });
            Add(new Keyboard { native = true, name = "Keyboard" });
        }

        public static InputSettings settings { get; set; } = new InputSettings();
        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(all.ToArray());
        public static event Action<InputEventPtr, InputDevice> onEvent;
        public static event Action onBeforeUpdate;
        public static event Action onAfterUpdate;

        static T Add<T>(T device) where T : InputDevice
        {
            device.added = true;
            all.Add(device);
            device.MakeCurrent();
            return device;
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            device.name = name ?? typeof(TDevice).Name;
            var same = all.FindAll(d => d.name == device.name || d.name.StartsWith(device.name + "#")).Count;
            if (same > 0) device.name += "#" + same;
            return Add(device);
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (!all.Remove(device)) return;
            device.added = false;
            device.Forget();
            // After a removal, the last remaining device of exactly the same type becomes current.
            // In Unity, removing the current device leaves current null.
            for (var i = all.Count - 1; i >= 0; i--)
                if (all[i].GetType() == device.GetType()) { all[i].MakeCurrent(); break; }
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            var e = new InputEventData { device = device, time = time < 0 ? InputState.currentTime : time };
            switch (state)
            {
                case MouseState mouse when device is Mouse m:
                    e.values = m.Values(mouse);
                    e.clickCount = mouse.clickCount;
                    break;
                case KeyboardState keys when device is Keyboard k:
                    e.values = k.Values(keys);
                    break;
                case TouchState touch when device is Touchscreen:
                    e.touch = touch;
                    break;
                default:
                    throw new ArgumentException($"{typeof(TState).Name} is not a state of {device.GetType().Name}.");
            }
            lock (gate) queue.Add(e);
        }

        public static void QueueDeltaStateEvent<TDelta>(InputControl control, TDelta delta, double time = -1) where TDelta : struct
        {
            var e = new InputEventData
            {
                device = control.device, time = time < 0 ? InputState.currentTime : time, delta = true,
                values = new Dictionary<AxisControl, float>()
            };
            // Delta events here accept only axis controls, Vector2 controls given a Vector2, and a
            // mouse's clickCount; any other control throws. Unity accepts a delta state event for
            // any control.
            switch (control)
            {
                case AxisControl axis: e.values[axis] = Convert.ToSingle(delta); break;
                case Vector2Control v when delta is Vector2 d: e.values[v.x] = d.x; e.values[v.y] = d.y; break;
                case IntegerControl i when control.device is Mouse m && i == m.clickCount: e.clickCount = Convert.ToInt32(delta); break;
                default: throw new ArgumentException($"{control} takes no {typeof(TDelta).Name}.");
            }
            lock (gate) queue.Add(e);
        }

        // Applies the queued events. Called by the frame loop at the start of each frame, as Unity's
        // player does before scripts update; wasPressedThisFrame and wasReleasedThisFrame then hold
        // for that frame.
        public static void Update()
        {
            updateCount++;
            InputState.currentUpdateType = InputUpdateType.Dynamic;
            onBeforeUpdate?.Invoke();
            foreach (var device in all) device.OnNextUpdate();
            List<InputEventData> events;
            lock (gate) { events = queue; queue = new List<InputEventData>(); }
            foreach (var e in events)
            {
                if (!e.device.added) continue;
                onEvent?.Invoke(new InputEventPtr(e), e.device);
                if (e.handled) continue;
                e.device.Apply(e);
                e.device.MakeCurrent();
            }
            onAfterUpdate?.Invoke();
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;
        public ReadOnlyArray(TValue[] array) { this.array = array ?? Array.Empty<TValue>(); }
        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
        public TValue[] ToArray() => (TValue[])(array ?? Array.Empty<TValue>()).Clone();
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public AxisControl(string name = null) : base(name) { }
        internal float current;
        public override float ReadValue() => current;
        internal override void Write(float value) => Set(value);
        internal virtual void Set(float value) => current = value;

        public bool ReadValueFromEvent(InputEventPtr inputEvent, out float value)
        {
            value = 0f;
            return inputEvent.data?.values != null && inputEvent.data.device == device && inputEvent.data.values.TryGetValue(this, out value);
        }

        public void WriteValueIntoEvent(float value, InputEventPtr eventPtr)
        {
            if (eventPtr.data?.values == null || eventPtr.data.device != device) throw new ArgumentException("The event holds no state for " + this);
            eventPtr.data.values[this] = value;
        }
    }

    public class ButtonControl : AxisControl
    {
        int pressedIn = -1, releasedIn = -1;
        public ButtonControl(string name = null) : base(name) { }
        public float pressPoint = -1f;
        /// <summary>
        /// The fallback press point is fixed at 0.5 here, whereas Unity uses
        /// InputSystem.settings.defaultButtonPressPoint, which is 0.5 unless changed.
        /// </summary>
        public float pressPointOrDefault => pressPoint > 0f ? pressPoint : 0.5f;
        public bool isPressed => current >= pressPointOrDefault;
        public bool wasPressedThisFrame => pressedIn == InputSystem.updateCount;
        public bool wasReleasedThisFrame => releasedIn == InputSystem.updateCount;
        internal override void Set(float value)
        {
            var was = isPressed;
            base.Set(value);
            if (isPressed && !was) pressedIn = InputSystem.updateCount;
            if (!isPressed && was) releasedIn = InputSystem.updateCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string name, Key key) : base(name) { keyCode = key; }
        public Key keyCode { get; }
    }

    public class TouchPressControl : ButtonControl
    {
        public TouchPressControl(string name = null) : base(name) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name = null) : base(name)
        {
            x = new AxisControl(name + "/x");
            y = new AxisControl(name + "/y");
        }
        public AxisControl x { get; }
        public AxisControl y { get; }
        public override Vector2 ReadValue() => new Vector2(x.current, y.current);
        internal override void Write(Vector2 value) { x.Set(value.x); y.Set(value.y); }
        internal override void SetDevice(InputDevice owner) { device = owner; x.device = owner; y.device = owner; }
    }

    public class IntegerControl : InputControl<int>
    {
        int current;
        public IntegerControl(string name = null) : base(name) { }
        public override int ReadValue() => current;
        internal override void Write(int value) => current = value;
    }

    public class DoubleControl : InputControl<double>
    {
        double current;
        public DoubleControl(string name = null) : base(name) { }
        public override double ReadValue() => current;
        internal override void Write(double value) => current = value;
    }

    public class TouchPhaseControl : InputControl<TouchPhase>
    {
        TouchPhase current;
        public TouchPhaseControl(string name = null) : base(name) { }
        public override TouchPhase ReadValue() => current;
        internal override void Write(TouchPhase value) => current = value;
    }

    public class TouchControl : InputControl<TouchState>
    {
        public TouchControl(string name = null) : base(name)
        {
            press = new TouchPressControl("press");
            touchId = new IntegerControl("touchId");
            position = new Vector2Control("position");
            delta = new Vector2Control("delta");
            pressure = new AxisControl("pressure");
            radius = new Vector2Control("radius");
            phase = new TouchPhaseControl("phase");
            tapCount = new IntegerControl("tapCount");
            startPosition = new Vector2Control("startPosition");
            startTime = new DoubleControl("startTime");
        }
        public TouchPressControl press { get; }
        public IntegerControl touchId { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public AxisControl pressure { get; }
        public Vector2Control radius { get; }
        public TouchPhaseControl phase { get; }
        public IntegerControl tapCount { get; }
        public Vector2Control startPosition { get; }
        public DoubleControl startTime { get; }
        internal double time;
        internal override void SetDevice(InputDevice owner)
        {
            device = owner;
            foreach (var c in new InputControl[] { press, touchId, position, delta, pressure, radius, phase, tapCount, startPosition, startTime })
                c.SetDevice(owner);
        }
        public bool isInProgress => phase.ReadValue() is TouchPhase.Began or TouchPhase.Moved or TouchPhase.Stationary;

        public override TouchState ReadValue() => new TouchState
        {
            touchId = touchId.ReadValue(), position = position.ReadValue(), delta = delta.ReadValue(),
            pressure = pressure.ReadValue(), radius = radius.ReadValue(), phase = phase.ReadValue(),
            tapCount = (byte)tapCount.ReadValue(), startPosition = startPosition.ReadValue(), startTime = startTime.ReadValue()
        };

        internal override void Write(TouchState value)
        {
            touchId.Write(value.touchId); position.Write(value.position); delta.Write(value.delta);
            pressure.Write(value.pressure); radius.Write(value.radius); phase.Write(value.phase);
            tapCount.Write(value.tapCount); startPosition.Write(value.startPosition); startTime.Write(value.startTime);
            press.Set(isInProgress ? 1f : 0f);
        }

        // One touch event for this slot: a began touch starts afresh; later ones move it, and their
        // delta (or the change of position when the event gives none) adds up within the update.
        internal void Take(TouchState state, double at)
        {
            var before = position.ReadValue();
            var began = state.phase == TouchPhase.Began;
            var step = state.delta != default(Vector2) ? state.delta : began ? default : state.position - before;
            touchId.Write(state.touchId);
            phase.Write(state.phase);
            position.Write(state.position);
            delta.Write(began ? state.delta : delta.ReadValue() + step);
            pressure.Write(state.pressure);
            radius.Write(state.radius);
            tapCount.Write(state.tapCount);
            if (began)
            {
                startPosition.Write(state.position);
                startTime.Write(state.startTime > 0 ? state.startTime : at);
            }
            time = at;
            press.Set(isInProgress ? 1f : 0f);
        }

        internal void NextUpdate()
        {
            delta.Write(default);
            var now = phase.ReadValue();
            if (now == TouchPhase.Ended || now == TouchPhase.Canceled) phase.Write(TouchPhase.None);
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }

    public interface IInputEventTypeInfo { }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    [Flags]
    public enum InputUpdateType
    {
        None = 0, Dynamic = 1, Fixed = 2, BeforeRender = 4, Editor = 8, Manual = 16, Default = Dynamic | Fixed | Editor
    }

    public struct StateEvent : IInputEventTypeInfo { }

    public struct DeltaStateEvent : IInputEventTypeInfo { }

    internal sealed class InputEventData
    {
        public InputDevice device;
        public double time;
        public bool delta;
        public bool handled;
        public Dictionary<AxisControl, float> values;
        public int clickCount = -1;
        public TouchState? touch;
    }

    public struct InputEventPtr
    {
        internal readonly InputEventData data;
        internal InputEventPtr(InputEventData data) { this.data = data; }
        public bool valid => data != null;
        public double time => data?.time ?? 0d;
        public int deviceId => data?.device.deviceId ?? 0;
        public bool handled
        {
            get => data != null && data.handled;
            set { if (data != null) data.handled = value; }
        }
        public bool IsA<TOther>() where TOther : struct, IInputEventTypeInfo
            => data != null && (typeof(TOther) == typeof(StateEvent) ? !data.delta : typeof(TOther) == typeof(DeltaStateEvent) && data.delta);
    }

    public struct KeyboardState : IInputStateTypeInfo
    {
        ulong low, high;

        public KeyboardState(params Key[] pressedKeys)
        {
            low = high = 0;
            if (pressedKeys != null) foreach (var key in pressedKeys) Set(key, true);
        }

        public bool Get(Key key)
        {
            var bit = (int)key;
            return bit < 64 ? (low & (1UL << bit)) != 0 : (high & (1UL << (bit - 64))) != 0;
        }

        public void Set(Key key, bool state)
        {
            var bit = (int)key;
            if (bit < 64) low = state ? low | (1UL << bit) : low & ~(1UL << bit);
            else high = state ? high | (1UL << (bit - 64)) : high & ~(1UL << (bit - 64));
        }

        public void Press(Key key) => Set(key, true);
        public void Release(Key key) => Set(key, false);
    }

    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;
        public ushort displayIndex;
        public ushort clickCount;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            var bit = (ushort)(1 << (int)button);
            buttons = state ? (ushort)(buttons | bit) : (ushort)(buttons & ~bit);
            return this;
        }
    }

    public struct TouchState : IInputStateTypeInfo
    {
        public int touchId;
        public Vector2 position;
        public Vector2 delta;
        public float pressure;
        public Vector2 radius;
        public byte phaseId;
        public byte tapCount;
        public byte displayIndex;
        public double startTime;
        public Vector2 startPosition;
        public TouchPhase phase { get => (TouchPhase)phaseId; set => phaseId = (byte)value; }
    }

    public static class InputState
    {
        // Input time runs on the same clock as Time.realtimeSinceStartupAsDouble, as in Unity.
        public static double currentTime => Time.realtimeSinceStartupAsDouble;
        public static InputUpdateType currentUpdateType { get; internal set; }

        /// <summary>
        /// updateType and eventPtr are ignored; the value goes straight to the control through
        /// Write. Unity uses them to choose the state buffers and the event the change belongs to.
        /// </summary>
        public static void Change<TValue>(InputControl<TValue> control, TValue value,
            InputUpdateType updateType = default, InputEventPtr eventPtr = default) where TValue : struct
            => control.Write(value);
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }
        public static void Enable() => enabled = true;
        public static void Disable() => enabled = false;
    }

    public class Finger
    {
        internal Finger(Touchscreen screen, int index) { this.screen = screen; this.index = index; }
        public Touchscreen screen { get; }
        public int index { get; }
        public TouchControl control => screen.touches[index];
        public bool isActive => control.isInProgress;
        public Touch lastTouch => control.phase.ReadValue() == UnityEngine.InputSystem.TouchPhase.None && control.time == 0 ? default : new Touch(this);
    }

    // A touch as EnhancedTouch reports it: the state of one touchscreen slot in this update.
    public readonly struct Touch
    {
        readonly Finger owner;
        readonly TouchState state;
        readonly double at;
        internal Touch(Finger finger) { owner = finger; state = finger.control.ReadValue(); at = finger.control.time; }

        static readonly Dictionary<Touchscreen, Finger[]> fingers = new Dictionary<Touchscreen, Finger[]>();

        public static ReadOnlyArray<Touch> activeTouches
        {
            get
            {
                if (!EnhancedTouchSupport.enabled) throw new InvalidOperationException("EnhancedTouch API is not enabled; call EnhancedTouchSupport.Enable()");
                // Only Touchscreen.current is read, so touches on other touchscreens are never
                // listed, whereas Unity's activeTouches gathers touches from every added
                // touchscreen.
                var screen = Touchscreen.current;
                if (screen == null) return new ReadOnlyArray<Touch>(Array.Empty<Touch>());
                if (!fingers.TryGetValue(screen, out var list))
                {
                    list = new Finger[screen.touches.Count];
                    for (var i = 0; i < list.Length; i++) list[i] = new Finger(screen, i);
                    fingers[screen] = list;
                }
                var active = new List<Touch>();
                foreach (var finger in list)
                    if (finger.control.phase.ReadValue() != UnityEngine.InputSystem.TouchPhase.None) active.Add(new Touch(finger));
                return new ReadOnlyArray<Touch>(active.ToArray());
            }
        }

        public bool valid => owner != null;
        public Finger finger => owner;
        public int touchId => state.touchId;
        public UnityEngine.InputSystem.TouchPhase phase => state.phase;
        public Vector2 screenPosition => state.position;
        public Vector2 startScreenPosition => state.startPosition;
        public Vector2 delta => state.delta;
        public float pressure => state.pressure;
        public double startTime => state.startTime;
        public double time => at;
        public int tapCount => state.tapCount;
        public bool isInProgress => phase is UnityEngine.InputSystem.TouchPhase.Began or UnityEngine.InputSystem.TouchPhase.Moved or UnityEngine.InputSystem.TouchPhase.Stationary;
        public Touchscreen screen => owner?.screen;
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// This is an empty MonoBehaviour here, while Unity's module derives from BaseInputModule and
    /// feeds pointer, navigation and submit input to the UI event system.
    /// </summary>
    public class InputSystemUIInputModule : MonoBehaviour { }
}

// Stands in for Unity: UI Toolkit controls (UnityEngine.UIElements). Not the engine; only what Torlavex calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum SliderDirection { Horizontal, Vertical }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        VisualElement m_Target;
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();
        public VisualElement target
        {
            get => m_Target;
            set
            {
                if (m_Target != null) UnregisterCallbacksFromTarget();
                m_Target = value;
                if (m_Target != null) RegisterCallbacksOnTarget();
            }
        }
    }

    public struct ManipulatorActivationFilter : IEquatable<ManipulatorActivationFilter>
    {
        public MouseButton button { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }

        public bool Matches(IPointerEvent e)
        {
            if (e == null || e.button != (int)button) return false;
            if (clickCount != 0 && e.clickCount < clickCount) return false;
            return ModifiersMatch(e.modifiers);
        }

        bool ModifiersMatch(EventModifiers pressed)
        {
            const EventModifiers keys = EventModifiers.Shift | EventModifiers.Control | EventModifiers.Alt | EventModifiers.Command;
            return (pressed & keys) == (modifiers & keys);
        }

        public bool Equals(ManipulatorActivationFilter other) => button == other.button && modifiers == other.modifiers && clickCount == other.clickCount;
        public override bool Equals(object obj) => obj is ManipulatorActivationFilter f && Equals(f);
        public override int GetHashCode() => (int)button ^ ((int)modifiers << 4) ^ (clickCount << 12);
    }

    public abstract class MouseManipulator : Manipulator
    {
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();
        protected bool CanStartManipulation(IPointerEvent e) => activators.Count == 0 || activators.Any(a => a.Matches(e));
    }

    public class Clickable : MouseManipulator
    {
        readonly long m_Delay, m_Interval;
        IVisualElementScheduledItem m_Repeater;
        int m_PointerId = PointerId.invalidPointerId;

        public event Action clicked;
        protected bool active { get; set; }
        Vector2 lastMousePosition;

        public Clickable(Action handler) { clicked = handler; AddDefaultActivator(); }
        public Clickable(Action handler, long delay, long interval) : this(handler) { m_Delay = delay; m_Interval = interval; }

        void AddDefaultActivator() { activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse }); }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            target.RegisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerCancelEvent>(OnPointerCancel);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
            target.UnregisterCallback<NavigationSubmitEvent>(OnSubmit);
            Stop();
        }

        void OnPointerDown(PointerDownEvent evt)
        {
            if (active || !CanStartManipulation(evt) || !target.enabledInHierarchy) return;
            active = true;
            m_PointerId = evt.pointerId;
            lastMousePosition = evt.localPosition;
            target.CapturePointer(evt.pointerId);
            if (m_Interval > 0 || m_Delay > 0)
            {
                var e = evt;
                m_Repeater = target.schedule.Execute(() => { if (active && IsOver()) Invoke(e); }).StartingIn(m_Delay).Every(m_Interval);
            }
            evt.StopPropagation();
        }

        void OnPointerMove(PointerMoveEvent evt)
        {
            if (!active || evt.pointerId != m_PointerId) return;
            lastMousePosition = evt.localPosition;
            evt.StopPropagation();
        }

        void OnPointerUp(PointerUpEvent evt)
        {
            if (!active || evt.pointerId != m_PointerId) return;
            lastMousePosition = evt.localPosition;
            bool repeating = m_Repeater != null;
            Stop();
            if (!repeating && IsOver() && target.enabledInHierarchy) Invoke(evt);
            evt.StopPropagation();
        }

        void OnPointerCancel(PointerCancelEvent evt) { if (active && evt.pointerId == m_PointerId) Stop(); }
        void OnCaptureOut(PointerCaptureOutEvent evt) { if (active && evt.pointerId == m_PointerId && evt.target == target) { active = false; m_Repeater?.Pause(); m_Repeater = null; } }
        void OnSubmit(NavigationSubmitEvent evt) { if (target.enabledInHierarchy) { Invoke(evt); evt.StopPropagation(); } }

        bool IsOver()
        {
            var l = target.layout;
            return l.width <= 0 || l.height <= 0 || target.ContainsPoint(lastMousePosition);
        }

        void Stop()
        {
            active = false;
            m_Repeater?.Pause(); m_Repeater = null;
            if (target != null && m_PointerId != PointerId.invalidPointerId && target.HasPointerCapture(m_PointerId)) target.ReleasePointer(m_PointerId);
            m_PointerId = PointerId.invalidPointerId;
        }

        protected void Invoke(EventBase evt)
        {
            clicked?.Invoke();
        }
    }

    public class TextElement : VisualElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        string m_Text = string.Empty;

        public TextElement() { AddToClassList(ussClassName); }

        public virtual string text
        {
            get => m_Text;
            set => ((INotifyValueChanged<string>)this).value = value;
        }

        string INotifyValueChanged<string>.value
        {
            get => m_Text ?? string.Empty;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                if (panel != null)
                {
                    var previous = m_Text;
                    ((INotifyValueChanged<string>)this).SetValueWithoutNotify(value);
                    using (var e = ChangeEvent<string>.GetPooled(previous, value)) { e.target = this; SendEvent(e); }
                }
                else ((INotifyValueChanged<string>)this).SetValueWithoutNotify(value);
            }
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue)
        {
            newValue ??= string.Empty;
            if (m_Text == newValue) return;
            m_Text = newValue;
            MarkDirtyRepaint();
        }

        public bool enableRichText { get; set; } = true;

        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
            => TextMetrics.Measure(this, textToMeasure, width, widthMode, height, heightMode);

        protected internal override Vector2 DoMeasure(float desiredWidth, MeasureMode widthMode, float desiredHeight, MeasureMode heightMode)
            => MeasureTextSize(text, desiredWidth, widthMode, desiredHeight, heightMode);
    }

    static class TextMetrics
    {
        /// <summary>
        /// Sizes are estimated here, not shaped from a font as in Unity. Each character is 0.55 of
        /// the font size wide plus letter spacing, and a line is 1.2 times the size. For example,
        /// at size 20, "hello" measures 55 by 24 before rounding up.
        /// </summary>
        internal static Vector2 Measure(TextElement e, string text, float width, VisualElement.MeasureMode widthMode, float height, VisualElement.MeasureMode heightMode)
        {
            var r = e.resolvedStyle;
            float size = r.fontSize > 0 ? r.fontSize : 12f;
            float advance = size * 0.55f + r.letterSpacing;
            float lineHeight = size * 1.2f;
            string shown = e.enableRichText ? StripTags(text ?? string.Empty) : text ?? string.Empty;
            bool wrap = r.whiteSpace == WhiteSpace.Normal || r.whiteSpace == WhiteSpace.PreWrap;
            float limit = widthMode == VisualElement.MeasureMode.Undefined || float.IsNaN(width) || !wrap ? float.PositiveInfinity : width;
            float widest = 0; int lines = 0;
            foreach (var paragraph in shown.Split('\n'))
            {
                float line = 0; lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    float w = word.Length * advance;
                    float withSpace = line > 0 ? line + advance + w : w;
                    if (line > 0 && withSpace > limit) { widest = Math.Max(widest, line); lines++; line = w; }
                    else line = withSpace;
                }
                widest = Math.Max(widest, line);
            }
            float outW = widthMode == VisualElement.MeasureMode.Exactly ? width : widthMode == VisualElement.MeasureMode.AtMost ? Math.Min(width, widest) : widest;
            float outH = lines * lineHeight;
            if (heightMode == VisualElement.MeasureMode.Exactly) outH = height;
            else if (heightMode == VisualElement.MeasureMode.AtMost) outH = Math.Min(height, outH);
            return new Vector2((float)Math.Ceiling(outW), (float)Math.Ceiling(outH));
        }

        static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '<')
                {
                    int close = s.IndexOf('>', i);
                    if (close > i) { i = close; continue; }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public class Label : TextElement
    {
        public static readonly new string ussClassName = "unity-label";
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList(ussClassName); this.text = text; }
    }

    public class Button : TextElement
    {
        public static readonly new string ussClassName = "unity-button";
        Clickable m_Clickable;

        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => m_Clickable;
            set
            {
                if (m_Clickable != null && m_Clickable.target == this) this.RemoveManipulator(m_Clickable);
                m_Clickable = value;
                if (m_Clickable != null) this.AddManipulator(m_Clickable);
            }
        }

        public event Action clicked
        {
            add { if (m_Clickable == null) clickable = new Clickable(value); else m_Clickable.clicked += value; }
            remove { if (m_Clickable != null) m_Clickable.clicked -= value; }
        }
    }

    public class RepeatButton : TextElement
    {
        public static readonly new string ussClassName = "unity-repeat-button";
        public RepeatButton() : this(null, 0, 0) { }
        public RepeatButton(Action clickEvent, long delay, long interval)
        {
            AddToClassList(ussClassName);
            this.AddManipulator(new Clickable(clickEvent ?? (() => { }), delay, interval));
        }
    }

    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";
        public Image() { AddToClassList(ussClassName); }
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public Rect sourceRect { get; set; }
        public Rect uv { get; set; } = new Rect(0, 0, 1, 1);
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;

        protected internal override Vector2 DoMeasure(float desiredWidth, MeasureMode widthMode, float desiredHeight, MeasureMode heightMode)
        {
            if (image != null) return new Vector2(image.width, image.height);
            if (sprite != null) return new Vector2(sprite.rect.width, sprite.rect.height);
            if (vectorImage != null) return new Vector2(vectorImage.width, vectorImage.height);
            return new Vector2(float.NaN, float.NaN);
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";
        readonly VisualElement m_Input;
        TValueType m_Value;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label { name = "unity-label" };
            labelElement.AddToClassList(labelUssClassName);
            hierarchy.Add(labelElement);
            this.label = label;
            m_Input = visualInput ?? new VisualElement();
            m_Input.AddToClassList(inputUssClassName);
            hierarchy.Add(m_Input);
        }

        protected VisualElement visualInput => m_Input;
        public Label labelElement { get; }
        public string label
        {
            get => labelElement.text;
            set { labelElement.text = value; labelElement.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex; }
        }
        protected TValueType rawValue { get => m_Value; set => m_Value = value; }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, value)) return;
                if (panel != null)
                {
                    var previous = m_Value;
                    SetValueWithoutNotify(value);
                    if (EqualityComparer<TValueType>.Default.Equals(previous, m_Value)) return;
                    using (var e = ChangeEvent<TValueType>.GetPooled(previous, m_Value)) { e.target = this; SendEvent(e); }
                }
                else SetValueWithoutNotify(value);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            m_Value = newValue;
            MarkDirtyRepaint();
        }
    }

    public abstract class BaseBoolField : BaseField<bool>
    {
        readonly Label m_Text;
        protected BaseBoolField(string label) : base(label, null)
        {
            var checkmark = new VisualElement { name = "unity-checkmark", pickingMode = PickingMode.Ignore };
            checkmark.AddToClassList("unity-toggle__checkmark");
            visualInput.Add(checkmark);
            m_Text = new Label { name = "unity-text", pickingMode = PickingMode.Ignore };
            m_Text.style.display = DisplayStyle.None;
            visualInput.Add(m_Text);
            this.AddManipulator(new Clickable(OnClick));
        }

        public string text
        {
            get => m_Text.text;
            set { m_Text.text = value; m_Text.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex; }
        }

        void OnClick() { if (enabledInHierarchy) value = !value; }
    }

    public class Toggle : BaseBoolField
    {
        public static readonly new string ussClassName = "unity-toggle";
        public static readonly new string inputUssClassName = ussClassName + "__input";
        public static readonly string checkmarkUssClassName = ussClassName + "__checkmark";
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList(ussClassName); visualInput.AddToClassList(inputUssClassName); }
        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);
            EnableInClassList("unity-toggle--checked", newValue);
        }
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        public static readonly new string ussClassName = "unity-base-slider";
        public static readonly string dragContainerUssClassName = ussClassName + "__drag-container";
        public static readonly string draggerUssClassName = ussClassName + "__dragger";
        TValueType m_Low, m_High;
        int m_DragPointer = PointerId.invalidPointerId;

        internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize) : base(label, null)
        {
            this.direction = direction;
            this.pageSize = pageSize;
            m_Low = start; m_High = end;
            AddToClassList(ussClassName);
            dragContainer = new VisualElement { name = "unity-drag-container" };
            dragContainer.AddToClassList(dragContainerUssClassName);
            visualInput.Add(dragContainer);
            dragContainer.Add(new VisualElement { name = "unity-tracker" });
            // The dragger is never moved when the value changes in this stub, while Unity
            // positions it to match the value.
            dragElement = new VisualElement { name = "unity-dragger", pickingMode = PickingMode.Ignore };
            dragElement.AddToClassList(draggerUssClassName);
            dragContainer.Add(dragElement);
            RegisterCallback<PointerDownEvent>(OnDown);
            RegisterCallback<PointerMoveEvent>(OnMove);
            RegisterCallback<PointerUpEvent>(OnUp);
        }

        public VisualElement dragContainer { get; }
        public VisualElement dragElement { get; }
        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }
        public bool inverted { get; set; }
        public TValueType lowValue { get => m_Low; set { m_Low = value; SetValueWithoutNotify(rawValue); } }
        public TValueType highValue { get => m_High; set { m_High = value; SetValueWithoutNotify(rawValue); } }
        public abstract TValueType range { get; }

        public override TValueType value { get => base.value; set => base.value = Clamp(value); }

        public override void SetValueWithoutNotify(TValueType newValue) => base.SetValueWithoutNotify(Clamp(newValue));

        TValueType Clamp(TValueType v)
        {
            TValueType lo = m_Low, hi = m_High;
            if (lo.CompareTo(hi) > 0) { var t = lo; lo = hi; hi = t; }
            if (v.CompareTo(lo) < 0) return lo;
            if (v.CompareTo(hi) > 0) return hi;
            return v;
        }

        internal abstract TValueType SliderLerpUnclamped(TValueType a, TValueType b, float interpolant);

        void SetFromPointer(Vector2 local)
        {
            var box = layout;
            float length = direction == SliderDirection.Horizontal ? box.width : box.height;
            if (length <= 0) return;
            float t = (direction == SliderDirection.Horizontal ? local.x : local.y) / length;
            t = Math.Max(0, Math.Min(1, t));
            if (inverted) t = 1 - t;
            value = SliderLerpUnclamped(m_Low, m_High, t);
        }

        /// <summary>
        /// A press anywhere jumps straight to the value under the pointer, even when pageSize is
        /// set. Unity instead steps by a page toward the pointer in that case.
        /// </summary>
        void OnDown(PointerDownEvent e)
        {
            if (e.button != 0 || !enabledInHierarchy) return;
            m_DragPointer = e.pointerId;
            this.CapturePointer(e.pointerId);
            SetFromPointer(e.localPosition);
            e.StopPropagation();
        }

        void OnMove(PointerMoveEvent e)
        {
            if (e.pointerId != m_DragPointer || !this.HasPointerCapture(e.pointerId)) return;
            SetFromPointer(e.localPosition);
            e.StopPropagation();
        }

        void OnUp(PointerUpEvent e)
        {
            if (e.pointerId != m_DragPointer) return;
            m_DragPointer = PointerId.invalidPointerId;
            if (this.HasPointerCapture(e.pointerId)) this.ReleasePointer(e.pointerId);
            e.StopPropagation();
        }
    }

    public class Slider : BaseSlider<float>
    {
        public static readonly new string ussClassName = "unity-slider";
        public Slider() : this(null) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0, float end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
            : base(label, start, end, direction, pageSize) { AddToClassList(ussClassName); }
        public override float range => Math.Abs(highValue - lowValue);
        internal override float SliderLerpUnclamped(float a, float b, float t) => a + (b - a) * t;
    }

    public class SliderInt : BaseSlider<int>
    {
        public static readonly new string ussClassName = "unity-slider-int";
        public SliderInt() : this(null) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, direction, pageSize) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0)
            : base(label, start, end, direction, pageSize) { AddToClassList(ussClassName); }
        public override int range => Math.Abs(highValue - lowValue);
        internal override int SliderLerpUnclamped(int a, int b, float t) => (int)Math.Round(a + (b - a) * (double)t, MidpointRounding.AwayFromZero);
    }

    public class MinMaxSlider : BaseField<Vector2>
    {
        public static readonly new string ussClassName = "unity-min-max-slider";
        public MinMaxSlider() : this(null) { }
        /// <summary>
        /// This stub only stores a Vector2. It has no handles, no pointer dragging and no clamping
        /// to limits, all of which Unity's MinMaxSlider provides.
        /// </summary>
        public MinMaxSlider(string label, float minValue = 0, float maxValue = 10) : base(label, null)
        {
            AddToClassList(ussClassName);
            SetValueWithoutNotify(new Vector2(minValue, maxValue));
        }
    }

    public class Scroller : VisualElement
    {
        public static readonly string ussClassName = "unity-scroller";
        public event Action<float> valueChanged;

        public Scroller() : this(0, 0, null) { }
        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            AddToClassList(ussClassName);
            slider = new Slider(lowValue, highValue, direction) { name = "unity-slider" };
            slider.RegisterValueChangedCallback(e => { e.StopPropagation(); this.valueChanged?.Invoke(e.newValue); });
            lowButton = new RepeatButton(() => ScrollPageUp(0.1f), 250, 30) { name = "unity-low-button" };
            highButton = new RepeatButton(() => ScrollPageDown(0.1f), 250, 30) { name = "unity-high-button" };
            Add(slider);
            Add(lowButton);
            Add(highButton);
            if (valueChanged != null) this.valueChanged += valueChanged;
            this.direction = direction;
        }

        public Slider slider { get; }
        public RepeatButton lowButton { get; }
        public RepeatButton highButton { get; }
        public float lowValue { get => slider.lowValue; set => slider.lowValue = value; }
        public float highValue { get => slider.highValue; set => slider.highValue = value; }
        public SliderDirection direction { get => slider.direction; set => slider.direction = value; }
        public float value
        {
            get => slider.value;
            set
            {
                float before = slider.value;
                slider.SetValueWithoutNotify(value);
                if (slider.value != before) valueChanged?.Invoke(slider.value);
            }
        }
        internal void ScrollPageUp(float factor) => value -= factor * Math.Max(1f, slider.pageSize);
        internal void ScrollPageDown(float factor) => value += factor * Math.Max(1f, slider.pageSize);
    }

    sealed class ScrollContent : VisualElement
    {
        internal FlexDirection Flow => resolvedStyle.flexDirection;
        protected internal override Vector2 DoMeasure(float desiredWidth, MeasureMode widthMode, float desiredHeight, MeasureMode heightMode)
        {
            float w = 0, h = 0;
            bool row = Flow == FlexDirection.Row || Flow == FlexDirection.RowReverse;
            foreach (var c in ChildList)
            {
                if (c.style.display.keyword == StyleKeyword.Undefined && c.style.display.value == DisplayStyle.None) continue;
                if (c.style.position.keyword == StyleKeyword.Undefined && c.style.position.value == Position.Absolute) continue;
                var l = c.layout; var r = c.resolvedStyle;
                float cw = l.width + r.marginLeft + r.marginRight, ch = l.height + r.marginTop + r.marginBottom;
                if (row) { w += cw; h = Math.Max(h, ch); } else { h += ch; w = Math.Max(w, cw); }
            }
            return new Vector2(w, h);
        }
    }

    public class ScrollView : VisualElement
    {
        public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }
        public static readonly string ussClassName = "unity-scroll-view";
        public static readonly string viewportUssClassName = ussClassName + "__content-viewport";
        public static readonly string contentUssClassName = ussClassName + "__content-container";
        readonly ScrollContent m_Content;
        ScrollViewMode m_Mode;

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList(viewportUssClassName);
            contentViewport.style.overflow = Overflow.Hidden;
            hierarchy.Add(contentViewport);
            m_Content = new ScrollContent { name = "unity-content-container" };
            m_Content.AddToClassList(contentUssClassName);
            contentViewport.Add(m_Content);
            horizontalScroller = new Scroller(0, 0, v => OnScroll(), SliderDirection.Horizontal) { name = "unity-horizontal-scroller" };
            verticalScroller = new Scroller(0, 0, v => OnScroll(), SliderDirection.Vertical) { name = "unity-vertical-scroller" };
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
            mode = scrollViewMode;
            RegisterCallback<WheelEvent>(OnWheel);
        }

        public override VisualElement contentContainer => m_Content;
        public VisualElement contentViewport { get; }
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        /// <summary>
        /// Neither visibility setting is read in this stub, so both scrollers stay in the hierarchy
        /// whatever is set. Unity shows or hides them according to these settings.
        /// </summary>
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        /// <summary>
        /// Touch scrolling is not handled here, so this value and scrollDecelerationRate are only
        /// stored, unlike Unity, which uses them for touch drags.
        /// </summary>
        public TouchScrollBehavior touchScrollBehavior { get; set; } = TouchScrollBehavior.Clamped;
        public float scrollDecelerationRate { get; set; } = 0.135f;
        public float mouseWheelScrollSize { get; set; } = 18f;

        public ScrollViewMode mode
        {
            get => m_Mode;
            set
            {
                m_Mode = value;
                m_Content.style.flexDirection = value == ScrollViewMode.Horizontal ? FlexDirection.Row : FlexDirection.Column;
            }
        }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                UpdateRanges();
                horizontalScroller.slider.SetValueWithoutNotify(value.x);
                verticalScroller.slider.SetValueWithoutNotify(value.y);
                OnScroll();
            }
        }

        void UpdateRanges()
        {
            var content = m_Content.layout; var view = contentViewport.layout;
            horizontalScroller.slider.highValue = m_Mode == ScrollViewMode.Vertical ? 0 : Math.Max(0, content.width - view.width);
            verticalScroller.slider.highValue = m_Mode == ScrollViewMode.Horizontal ? 0 : Math.Max(0, content.height - view.height);
        }

        void OnScroll()
        {
            m_Content.m_ScrollShift = new Vector2(-horizontalScroller.value, -verticalScroller.value);
            m_Content.MarkDirtyRepaint();
        }

        void OnWheel(WheelEvent evt)
        {
            UpdateRanges();
            var before = scrollOffset;
            if (m_Mode != ScrollViewMode.Horizontal) verticalScroller.value += evt.delta.y * mouseWheelScrollSize;
            else horizontalScroller.value += (evt.delta.x != 0 ? evt.delta.x : evt.delta.y) * mouseWheelScrollSize;
            if (m_Mode == ScrollViewMode.VerticalAndHorizontal) horizontalScroller.value += evt.delta.x * mouseWheelScrollSize;
            if (scrollOffset != before) evt.StopPropagation();
        }

        public void ScrollTo(VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (!m_Content.Contains(child)) throw new ArgumentException("Cannot scroll to a VisualElement that's not a child of the ScrollView content-container.");
            UpdateRanges();
            var view = contentViewport.worldBound;
            var box = child.worldBound;
            var offset = scrollOffset;
            if (m_Mode != ScrollViewMode.Horizontal)
            {
                if (box.yMin < view.yMin) offset.y -= view.yMin - box.yMin;
                else if (box.yMax > view.yMax) offset.y += Math.Min(box.yMax - view.yMax, box.yMin - view.yMin);
            }
            if (m_Mode != ScrollViewMode.Vertical)
            {
                if (box.xMin < view.xMin) offset.x -= view.xMin - box.xMin;
                else if (box.xMax > view.xMax) offset.x += Math.Min(box.xMax - view.xMax, box.xMin - view.xMin);
            }
            scrollOffset = offset;
        }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        protected TextInputBaseField(string label, int maxLength, char maskChar) : base(label, new TextElement { name = "unity-text-input" })
        {
            this.maxLength = maxLength;
            this.maskChar = maskChar;
        }

        protected TextElement textInput => (TextElement)visualInput;
        public virtual string text { get => textInput.text; protected set => ((INotifyValueChanged<string>)textInput).SetValueWithoutNotify(value); }
        public int maxLength { get; set; }
        public bool isDelayed { get; set; }
        public bool isReadOnly { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        /// <summary>
        /// The text shown is never replaced by maskChar in this stub, while Unity displays mask
        /// characters for a password field.
        /// </summary>
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; }
        public bool selectAllOnFocus { get; set; } = true;
        public bool selectAllOnMouseUp { get; set; } = true;
        public bool multiline { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; } = ScrollerVisibility.Hidden;
        public ITextEdition textEdition => m_Edition ??= new TextEdition();
        TextEdition m_Edition;
        /// <summary>
        /// Both methods do nothing in this stub; Unity selects the field's text.
        /// </summary>
        public void SelectAll() { }
        public void SelectRange(int cursorIndex, int selectionIndex) { }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
        TouchScreenKeyboard touchScreenKeyboard { get; }
    }

    sealed class TextEdition : ITextEdition
    {
        public string placeholder { get; set; } = string.Empty;
        public bool hidePlaceholderOnFocus { get; set; }
        // The desktop player raises no on-screen keyboard.
        public TouchScreenKeyboard touchScreenKeyboard => null;
    }

    public class TextField : TextInputBaseField<string>
    {
        public static readonly new string ussClassName = "unity-text-field";
        public TextField() : this(null) { }
        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null, maxLength, multiline, isPasswordField, maskChar) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }
        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label, maxLength, maskChar)
        {
            AddToClassList(ussClassName);
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            SetValueWithoutNotify(string.Empty);
        }

        public override string value { get => base.value; set => base.value = Fit(value); }

        public override void SetValueWithoutNotify(string newValue)
        {
            newValue = Fit(newValue);
            base.SetValueWithoutNotify(newValue);
            text = newValue;
        }

        string Fit(string v)
        {
            v ??= string.Empty;
            if (maxLength >= 0 && v.Length > maxLength) v = v.Substring(0, maxLength);
            if (!multiline) v = v.Replace("\n", string.Empty);
            return v;
        }
    }

    public abstract class TextValueField<TValueType> : TextInputBaseField<TValueType>
    {
        protected TextValueField(string label, int maxLength) : base(label, maxLength, '\0') { }
        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(newValue);
            text = ValueToString(newValue);
        }
        protected abstract string ValueToString(TValueType value);
    }

    public class IntegerField : TextValueField<int>
    {
        public static readonly new string ussClassName = "unity-integer-field";
        public IntegerField() : this(null) { }
        public IntegerField(int maxLength) : this(null, maxLength) { }
        public IntegerField(string label, int maxLength = 1000) : base(label, maxLength) { AddToClassList(ussClassName); SetValueWithoutNotify(0); }
        protected override string ValueToString(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class FloatField : TextValueField<float>
    {
        public static readonly new string ussClassName = "unity-float-field";
        public FloatField() : this(null) { }
        public FloatField(int maxLength) : this(null, maxLength) { }
        public FloatField(string label, int maxLength = 1000) : base(label, maxLength) { AddToClassList(ussClassName); SetValueWithoutNotify(0); }
        protected override string ValueToString(float v) => v.ToString("g7", System.Globalization.CultureInfo.InvariantCulture);
    }

    public abstract class BasePopupField<TValueType, TValueChoice> : BaseField<TValueType>
    {
        internal List<TValueChoice> m_Choices = new List<TValueChoice>();
        internal BasePopupField(string label) : base(label, new TextElement { name = "unity-base-popup-field__text", pickingMode = PickingMode.Ignore }) { }
        public virtual List<TValueChoice> choices { get => m_Choices; set => m_Choices = value ?? throw new ArgumentNullException(nameof(value)); }
        public string text => ((TextElement)visualInput).text;
        protected void ShowText(string s) => ((INotifyValueChanged<string>)(TextElement)visualInput).SetValueWithoutNotify(s);
    }

    public class DropdownField : BasePopupField<string, string>
    {
        public static readonly new string ussClassName = "unity-base-popup-field";
        public DropdownField() : this((string)null) { }
        /// <summary>
        /// No pointer handling opens a menu here, so a choice is made only by setting value or
        /// index. Unity shows a dropdown of the choices on click.
        /// </summary>
        public DropdownField(string label) : base(label) { AddToClassList(ussClassName); }
        public DropdownField(List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(null, choices, defaultValue, formatSelectedValueCallback, formatListItemCallback) { }
        public DropdownField(string label, List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null) : this(label)
        {
            this.choices = choices;
            this.formatSelectedValueCallback = formatSelectedValueCallback;
            this.formatListItemCallback = formatListItemCallback;
            SetValueWithoutNotify(defaultValue);
        }
        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(null, choices, defaultIndex, formatSelectedValueCallback, formatListItemCallback) { }
        public DropdownField(string label, List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null) : this(label)
        {
            this.choices = choices;
            this.formatSelectedValueCallback = formatSelectedValueCallback;
            this.formatListItemCallback = formatListItemCallback;
            index = defaultIndex;
        }

        public Func<string, string> formatSelectedValueCallback { get; set; }
        public Func<string, string> formatListItemCallback { get; set; }

        public int index
        {
            get => m_Choices.IndexOf(value);
            set { if (value >= 0 && value < m_Choices.Count) this.value = m_Choices[value]; else this.value = null; }
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            ShowText(formatSelectedValueCallback != null ? formatSelectedValueCallback(newValue) : newValue ?? string.Empty);
        }
    }
}

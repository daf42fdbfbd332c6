/*
 * Simulates mouse presses on UI Toolkit elements for scripted checks by finding a screen point
 * where the pointer would actually land on the control, then sending a pointer down and up to
 * whatever is picked there. PointOn, Reaches and TargetAt share one rule for which element a press
 * at a point goes to, and a point is accepted only when that element is the control or related to
 * it by ancestry. Drag and Pointer skip that search and target the element directly at given local
 * coordinates. WhyNot turns a failed search into a readable reason.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
	/// <summary>
	/// Drives a control the way a pointer does: a press is a pointer down and a pointer up over the same element, sent
	/// only where the control can be reached on the screen. Also explains in words why a control cannot be pressed.
	/// </summary>
	public static class InterfaceClick
	{
		// A point on the screen where a press reaches this control: its centre if that works, otherwise the point
		// nearest the centre on a 5x5 grid over the part of it the screen shows.
		public static Vector2? PointOn(VisualElement element)
		{
			if (element?.panel == null) return null;
			var box = element.worldBound;
			// Written as !(x > 0) so that a NaN size is refused along with zero or negative ones.
			if (!(box.width > 0f) || !(box.height > 0f)) return null;
			if (Reaches(element, box.center)) return box.center;
			// Only what the screen shows can be pressed at all.
			var shown = Shown(box, ScreenOf(element.panel));
			if (!(shown.width > 0f) || !(shown.height > 0f)) return null;
			Vector2? clear = null;
			for (var s = 0; s <= 4; s++) for (var t = 0; t <= 4; t++)
			{
				// Points are inset one unit from each edge and spread over five steps, so for a
				// shown span from 0 to 100 they fall at 1, 25.5, 50, 74.5 and 99.
				var p = new Vector2(Mathf.Lerp(shown.xMin + 1f, shown.xMax - 1f, s / 4f), Mathf.Lerp(shown.yMin + 1f, shown.yMax - 1f, t / 4f));
				if (!Reaches(element, p)) continue;
				// Keeps the reachable point closest to the box centre; on a tie the point found
				// first stays, with s as the outer loop.
				if (clear != null && (p - box.center).sqrMagnitude >= (clear.Value - box.center).sqrMagnitude) continue;
				clear = p;
			}
			return clear;
		}

		/// <summary>The screen: the bounds of the panel's visual tree.</summary>
		public static Rect ScreenOf(IPanel panel)
		{
			return panel.visualTree.worldBound;
		}

		/// <summary>The part of a box that lies on the screen.</summary>
		static Rect Shown(Rect box, Rect screen)
		{
			// When the box lies wholly off the screen, the max of the mins exceeds the min of the
			// maxes and the width or height comes out zero or negative, which callers test for.
			return Rect.MinMaxRect(Mathf.Max(box.xMin, screen.xMin), Mathf.Max(box.yMin, screen.yMin),
				Mathf.Min(box.xMax, screen.xMax), Mathf.Min(box.yMax, screen.yMax));
		}

		public static VisualElement Click(VisualElement element, EventModifiers modifiers = EventModifiers.None,
			int clickCount = 1)
		{
			if (PointOn(element) is not Vector2 point) return null;
			// The point came from Reaches, which already required a non-null target there, so
			// target is set as long as the layout has not changed in between.
			var target = TargetAt(element, point);
			foreach (var type in new[] { EventType.MouseDown, EventType.MouseUp })
			{
				var ev = new Event { type = type, mousePosition = point, button = 0, clickCount = clickCount, modifiers = modifiers };
				using EventBase evt = type == EventType.MouseDown ? PointerDownEvent.GetPooled(ev) : PointerUpEvent.GetPooled(ev);
				// Both events go to the same target, and each pooled event is released by the
				// using at the end of its iteration.
				evt.target = target;
				target.SendEvent(evt);
			}
			return target;
		}

		/// <summary>A press that moves between the two points: the pointer goes down at the first, drags to the second,
		/// and lifts there.</summary>
		public static void Drag(VisualElement element, Vector2 from, Vector2 to)
		{
			// Every event is aimed at the element itself with no picking, so a drag goes through
			// even where another element covers it.
			void Send(EventBase evt) { evt.target = element; element.SendEvent(evt); }
			var down = new Event { type = EventType.MouseDown, mousePosition = element.LocalToWorld(from), button = 0, clickCount = 1 };
			using (var e = PointerDownEvent.GetPooled(down)) Send(e);
			var move = new Event { type = EventType.MouseDrag, mousePosition = element.LocalToWorld(to), button = 0 };
			using (var e = PointerMoveEvent.GetPooled(move)) Send(e);
			var up = new Event { type = EventType.MouseUp, mousePosition = element.LocalToWorld(to), button = 0, clickCount = 1 };
			using (var e = PointerUpEvent.GetPooled(up)) Send(e);
		}

		/// <summary>One pointer event at a local point, in the element's own coordinates.</summary>
		public static void Pointer(VisualElement element, EventType type, Vector2 local, int clickCount = 1)
		{
			// Any type other than MouseDown or MouseUp is sent as a pointer move.
			var ev = new Event { type = type, mousePosition = element.LocalToWorld(local), button = 0, clickCount = clickCount };
			using EventBase evt = type switch { EventType.MouseDown => PointerDownEvent.GetPooled(ev), EventType.MouseUp => PointerUpEvent.GetPooled(ev), _ => PointerMoveEvent.GetPooled(ev) };
			evt.target = element;
			element.SendEvent(evt);
		}

		// The element a press at a point goes to: for a pickable non-control, the picked element inside it; otherwise
		// the button or toggle under the point; otherwise, for a non-control, the picked element if it lies inside it.
		static VisualElement TargetAt(VisualElement element, Vector2 point)
		{
			// An element with the pickable class that is not a button or toggle gets the exact
			// picked element inside it, before any enclosing button or toggle is considered.
			if (element is not Button and not Toggle && element.ClassListContains("pickable") && element.panel.Pick(point) is { } own
				&& IsAncestorOf(element, own)) return own;
			if (ControlAt(element.panel, point) is { } atPoint) return atPoint;
			// A button or toggle with no control under the point has no target.
			if (element is Button or Toggle) return null;
			return element.panel.Pick(point) is { } covered && IsAncestorOf(element, covered) ? covered : null;
		}

		public static string TargetDescription(VisualElement element, Vector2 point)
		{
			if (element?.panel == null) return "nothing (not on a panel)";
			var target = TargetAt(element, point);
			return target == null ? "nothing" : Describe(target);
		}

		// The button or toggle at a point: the picked element or its nearest ancestor that is one.
		static VisualElement ControlAt(IPanel panel, Vector2 point)
		{
			for (var e = panel.Pick(point); e != null; e = e.parent)
				if (e is Button or Toggle) return e;
			return null;
		}

		// Whether a press at this point lands on this control: the point is on the screen, and the target there is the
		// control, one of its ancestors or one of its descendants.
		static bool Reaches(VisualElement element, Vector2 point)
		{
			if (!ScreenOf(element.panel).Contains(point)) return false;
			var target = TargetAt(element, point);
			// Accepting either direction of ancestry lets a press on a child inside the control,
			// or on a control that encloses it, count as reaching it.
			return target != null && (target == element || IsAncestorOf(target, element) || IsAncestorOf(element, target));
		}

		// Why a control cannot be pressed, in words, for the message a refused press carries.
		public static string WhyNot(VisualElement element)
		{
			if (element == null) return "there is no such control";
			if (element.panel == null) return "it is not on a panel";
			var box = element.worldBound;
			if (!(box.width > 0f) || !(box.height > 0f)) return $"it has no size ({box})";
			// If any grid point works, the control can be pressed, and the message reports that
			// point instead of a reason.
			if (PointOn(element) is Vector2 reached) return $"it takes the click at {reached}";
			var list = element.GetFirstAncestorOfType<ScrollView>();
			// Empty when the control is not inside a ScrollView; otherwise it is appended to each
			// reason below.
			var scrolled = list == null ? "" : $"; its list shows {list.contentViewport.worldBound}, scrolled {list.scrollOffset.y:0} of {list.verticalScroller.highValue:0}";
			var screen = ScreenOf(element.panel);
			if (!screen.Contains(box.center))
			{
				// The centre is off the screen; say what lies under the part of the box the screen still shows.
				var in_reach = Shown(box, screen);
				string hit;
				if (in_reach.width > 0f && in_reach.height > 0f)
				{
					var there = element.panel.Pick(in_reach.center);
					hit = there != null
						? (IsAncestorOf(element, there) ? $"a part on the screen that takes no press: the pointer there finds {Describe(there)}, which no control of it holds" : $"a part on the screen that takes no pointer: {Describe(there)} covers it there")
						: "a part on the screen that takes no pointer: nothing takes the pointer there";
				}
				else hit = "no part on the screen";
				return $"its center {box.center} is off the screen {screen}: its box {box} has {hit}. A press off the screen reaches nothing. Scroll it into view, or check the panel's scale and the layout{scrolled}";
			}
			var top = element.panel.Pick(box.center);
			return (top == null ? $"nothing takes the pointer anywhere on it {box}" : $"{Describe(top)} covers it {box}") + scrolled;
		}

		static string Describe(VisualElement e)
			=> $"{e.GetType().Name} \"{e.name}\" .{string.Join(".", e.GetClasses())} in {(e.parent == null ? "the root" : e.parent.GetType().Name + " ." + string.Join(".", e.parent.GetClasses()))}";

		/// <summary>
		/// An element counts as its own ancestor, since the walk starts at the element itself.
		/// </summary>
		static bool IsAncestorOf(VisualElement ancestor, VisualElement element)
		{
			for (var e = element; e != null; e = e.parent) if (e == ancestor) return true;
			return false;
		}

	}
}

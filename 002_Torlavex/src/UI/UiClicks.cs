/*
 * Plays Tones.Click for any button or toggle pressed in a watched panel tree. Each tree gets
 * pointer, submit and bool-change listeners at its root. A pointer-down or submit arms a press: it
 * records the target and whether it is inside a Button, and gives that button a clicked handler
 * the first time. Toggles sound through the root's ChangeEvent instead, and only when the change
 * comes on the frame of the latest release or submit. Loudness comes from the nearest Soft or
 * Quiet mark at or above the control.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // The press sound, and how loud each control presses.
    //
    // Every button and toggle in a watched tree clicks when it is pressed, without being wired
    // up one by one; a control can be marked to click softly or not at all.
    public static class UiClicks
    {
        // How a control sounds when it is pressed.
        public enum Kind
        {
            Click,                      // A thing that does something now.
            Soft,                       // A toggle, and anything else marked softer.
            Quiet                       // Makes no sound.
        }

        /// <summary>
        /// Keys are held weakly, so a mark is dropped along with its element and never keeps a
        /// discarded screen alive.
        /// </summary>
        private static readonly ConditionalWeakTable<VisualElement, Mark> marks = new();

        // Trees already listened to, so each is hooked once.
        private static readonly ConditionalWeakTable<VisualElement, object> watchedTrees = new();

        // Frame of the last pointer release or submit; a toggle change on any other frame was not a press.
        private static int releaseFrame = -1;

        // The element the last press landed on.
        private static VisualElement pressedAt;

        // Whether the last press was inside a button, which clicks through its own event.
        private static bool pressedInButton;

        // Controls already given their handler.
        private static readonly ConditionalWeakTable<VisualElement, object> hookedControls = new();

        // The kind set on an element.
        private sealed class Mark { public Kind kind; }

        // Watch the whole tree the root sits in, now and whenever it is attached to a panel.
        public static void Watch(VisualElement root)
        {
            if (root == null)
                return;

            if (root.panel != null)
                WatchTree(root.panel.visualTree);

            // Calling Watch again adds another attach callback, but WatchTree's check keeps each
            // tree hooked once.
            root.RegisterCallback<AttachToPanelEvent>(e => WatchTree(e.destinationPanel?.visualTree));
        }

        // Listens once per tree, whatever asks for it.
        private static void WatchTree(VisualElement tree)
        {
            if (tree == null || watchedTrees.TryGetValue(tree, out _))
                return;

            watchedTrees.Add(tree, null);

            // Trickle-down runs these before the pressed control handles the event, so a press is
            // armed before any clicked or change event it causes.
            tree.RegisterCallback<PointerDownEvent>(e => Arm(e.target as VisualElement), TrickleDown.TrickleDown);

            tree.RegisterCallback<NavigationSubmitEvent>(e =>
            {
                Arm(e.target as VisualElement);
                // A keyboard submit has no pointer-up, so it marks its own frame as the release.
                releaseFrame = Time.frameCount;
            }, TrickleDown.TrickleDown);

            tree.RegisterCallback<PointerUpEvent>(_ => releaseFrame = Time.frameCount, TrickleDown.TrickleDown);

            tree.RegisterCallback<ChangeEvent<bool>>(Changed);
        }

        // Marks an element, and everything under it, as soft or silent.
        public static void Soft(VisualElement element) => Set(element, Kind.Soft);
        public static void Quiet(VisualElement element) => Set(element, Kind.Quiet);

        private static void Set(VisualElement element, Kind kind)
        {
            if (element == null)
                return;

            // Replaces any kind set before.
            marks.Remove(element);
            // ConditionalWeakTable.Add throws on a key already present, which is why the old entry
            // is removed first.
            marks.Add(element, new Mark { kind = kind });
        }

        // The control itself, or the nearest thing above it given one.
        public static Kind KindOf(VisualElement control)
        {
            // The control's own mark is checked before any ancestor's. For example, an unmarked
            // Toggle inside a panel marked Quiet gives Quiet; with no mark anywhere it gives Soft.
            for (var e = control; e != null; e = e.hierarchy.parent)
            {
                if (marks.TryGetValue(e, out var mark))
                    return mark.kind;
            }

            // Unmarked toggles click softly, everything else clicks.
            return control is BaseBoolField ? Kind.Soft : Kind.Click;
        }

        public static void Pressed(VisualElement control)
        {
            var kind = KindOf(control);
            // Soft passes true to Tones.Click; Quiet plays nothing.
            if (kind != Kind.Quiet)
                Tones.Click(kind == Kind.Soft);
        }

        private static void Arm(VisualElement target)
        {
            pressedAt = target;

            var button = Above<Button>(target);
            pressedInButton = button != null;

            if (button == null)
            {
                // A toggle is heard in its ChangeEvent; here it only gets its own release noted.
                var toggle = Above<BaseBoolField>(target);
                if (toggle == null || hookedControls.TryGetValue(toggle, out _))
                    return;

                // Each toggle is hooked once, on its first press.
                hookedControls.Add(toggle, null);
                toggle.RegisterCallback<PointerUpEvent>(_ => releaseFrame = Time.frameCount, TrickleDown.TrickleDown);
                return;
            }

            // A button clicks through its own event, for the pointer and the keyboard alike.
            if (hookedControls.TryGetValue(button, out _))
                return;

            hookedControls.Add(button, null);
            // A button is hooked on its first press, and it clicks through the clicked event
            // rather than the change check.
            button.clicked += () => Pressed(button);
        }

        private static T Above<T>(VisualElement element) where T : VisualElement
        {
            // The walk includes the element itself and returns null for a null element.
            for (var e = element; e != null; e = e.hierarchy.parent)
            {
                if (e is T wanted)
                    return wanted;
            }

            return null;
        }

        private static void Changed(ChangeEvent<bool> e)
        {
            // A change on another frame, such as a value set from code, is skipped. So is one from
            // a press inside a Button, since that button's clicked already sounded.
            if (!(e.target is BaseBoolField control) || Time.frameCount != releaseFrame || pressedInButton)
                return;

            // Only a change made by the press just released, inside the toggle or its parent.
            if (!Within(pressedAt, control) && !Within(pressedAt, control.hierarchy.parent))
                return;

            Pressed(control);
        }

        private static bool Within(VisualElement element, VisualElement box)
        {
            // With no parent, only presses inside the toggle itself count.
            if (box == null)
                return false;

            // For example, a press on a toggle's checkmark walks up to the toggle and returns
            // true; a null pressedAt returns false.
            for (var e = element; e != null; e = e.hierarchy.parent)
            {
                if (e == box)
                    return true;
            }

            return false;
        }
    }
}

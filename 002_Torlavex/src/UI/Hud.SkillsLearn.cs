/*
 * Runs the skills page of the Hud: it draws the learn button and each node's art, and it turns a
 * press or Enter into a timed hold that learns the selected skill once its bar fills. The hold
 * lives in shared fields: skHoldStart is the real time it began or -1 when none runs, and
 * skHoldFill is the bar it widens. SkillsTick drives it every frame through SkillHoldStep, which
 * ends in UnlockSelected. Every Dev-tree change goes through DevApply, which first pushes the
 * prior set and enforce switch onto skUndoStack for DevUndo. Clearing skSignature before
 * RefreshSkills makes the page rebuild. A side tutorial moves from Told to Page to Ended and is
 * remembered per player.
 */
namespace Torlavex.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Torlavex.Play;
    using Torlavex.UI.TechTree;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UIElements;

    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Builds the learn button for one node under skInfoButton; only a node that can be learned
        /// gets a live button with a hold bar.
        /// </summary>
        void SkillUnlockButton(SkillTreeDefinition tree, SkillProgress p, SkillNode node, bool phone) {
            var state = SkillRules.State(tree, p, node);
            // Cleared first, so a button drawn without a bar leaves no older bar behind for
            // SkillHoldStep to widen.
            skHoldFill = null;
            // A refused learn says why on the button itself.
            string label; bool hold = false;
            // The label is chosen in order, so an owned node reads "Learned" even while God Mode
            // or the Dev tree is on. Short of points: with a cost of 5 and 3 free, Points gets 2,
            // and if that reads "2 points" the label becomes "Needs 2 more points".
            bool owned = state == SkillState.Owned;
            if (owned) label = "Learned";
            else if (p.GodMode) label = "God Mode is on";
            else if (p.DevNodes != null) label = "The Dev tree is on";
            else if (state == SkillState.Locked) label = "Learn " + SkillRules.FirstMissing(tree, p, node)?.Name + " first";
            else if (state == SkillState.ShortOfPoints) label = "Needs " + SkillRules.Points(node.Cost - p.PointsFree).Replace(" point", " more point");
            else { label = "Hold to learn"; hold = true; }
            var btn = new Button { text = label }; btn.AddToClassList("tt-unlock");
            skInfoButton.Add(btn);
            btn.name = "skills-unlock";
            btn.SetEnabled(hold);
            btn.EnableInClassList("tt-unlock-off", !hold);
            // Refused nodes stop here with no cost box, and so do owned starting nodes.
            if (!hold && (!owned || node.Starting)) return;   // an owned, non-starting node still shows what it cost
            // The bar ignores picking, so presses on it still reach the button.
            if (hold) { var fill = Box(btn, "tt-hold-fill"); fill.pickingMode = PickingMode.Ignore; skHoldFill = fill; }
            var costBox = Box(btn, "tt-unlock-cost");
            costBox.name = "skills-unlock-cost";
            // On a phone the leaf is 18 wide; otherwise it takes SbStorageDefault.
            costBox.Add(LeafIcon(phone ? 18f : SbStorageDefault));
            Text(costBox, node.Cost.ToString(), "tt-unlock-number", "w8");
            costBox.pickingMode = PickingMode.Ignore;
            if (!hold) return;
            // One press teaches nothing: the hold ends on release, on leaving the button or on
            // moving too far from where it began.
            btn.RegisterCallback<PointerDownEvent>(e => {
                // Only the primary button starts a hold. These handlers sit on the trickle-down
                // phase, so the button sees the event before its children do.
                if (e.button != 0) return;
                skHoldFrom = e.position;
                SkillHoldBegin(false);
            }, TrickleDown.TrickleDown);
            btn.RegisterCallback<PointerUpEvent>(e => { if (e.button == 0) SkillHoldEnd(); }, TrickleDown.TrickleDown);
            btn.RegisterCallback<PointerCancelEvent>(_ => SkillHoldEnd(), TrickleDown.TrickleDown);
            btn.RegisterCallback<PointerLeaveEvent>(_ => SkillHoldEnd());
            btn.RegisterCallback<PointerCaptureOutEvent>(_ => SkillHoldEnd());
            btn.RegisterCallback<PointerMoveEvent>(e => {
                // This only acts while a hold runs. Pressing at (100,100) and moving to (120,115)
                // is 25 away, which is more than 24, so the hold ends.
                if (skHoldStart >= 0 && ((Vector2)e.position - skHoldFrom).magnitude > 24f) SkillHoldEnd();
            }, TrickleDown.TrickleDown);
        }
        /// <summary>A node's picture from Resources (the painterly or the cartoon pack); if there is
        /// no picture, a drawing of its own symbol.</summary>
        static VisualElement SkillArt(SkillNode node, float size, bool gold) {
            // The cache key holds the pack path, so switching packs loads the other picture rather
            // than reusing one.
            var key = (IconSet.Painted ? "UI/SkillArt/Cozy/" : "UI/SkillArt/Cartoon/") + node.Id;
            // A failed load is cached as null too, so a node with no picture is not looked up
            // again.
            if (!skArt.TryGetValue(key, out var tex)) skArt[key] = tex = Resources.Load<Texture2D>(key);
            var plate = new VisualElement { pickingMode = PickingMode.Ignore };
            plate.style.width = size;
            plate.style.height = size;
            if (tex == null) {
                plate.AddToClassList("tt-plate");
                // Names that ActionIcon knows get that icon; any other name goes to SkillIcon,
                // gold or paper coloured.
                if (Array.IndexOf(ActionIcon.Names, node.Icon) >= 0) {
                    var act = new ActionIcon(node.Icon) { pickingMode = PickingMode.Ignore };
                    act.style.width = act.style.height = Mathf.Round(size * TendPulseSeconds);
                    plate.Add(act);
                } else plate.Add(SkillIcon(node.Icon, Mathf.Round(size * TeachPaperFade),
                    gold ? SkGold : SkPaper));
                return plate;
            }
            plate.AddToClassList("tt-art");
            plate.style.backgroundImage = tex;
            return plate;
        }
        /// <summary>The skill-point leaf: the painted plate if there is one, else the cartoon leaf;
        /// with neither, the space stays empty.</summary>
        static VisualElement LeafIcon(float size) {
            var el = new VisualElement { pickingMode = PickingMode.Ignore };
            el.AddToClassList("tt-leaf");
            el.style.width = size;
            el.style.height = size;
            var painting = IconSet.Painting("skill-leaf");
            // The cartoon leaf is loaded once into skCartoonLeaf and only when IconSet has no
            // painting.
            if (painting == null) painting = skCartoonLeaf ?? (skCartoonLeaf = Resources.Load<Texture2D>("UI/SkillArt/Cartoon/leaf"));
            if (painting != null) el.style.backgroundImage = painting;
            return el;
        }
        void SelectSkill(string id) {
            Feedback.Raise(Feedback.Kind.Selection);
            // Show the node's own branch, or a search result would land on the wrong page.
            SkillNode skNode = null;
            // A comparison with true also covers a null tree, and then the branch stays as it was.
            if (SkillSource.Tree?.ById.TryGetValue(id, out skNode) == true) SetSkillsBranch(skNode.Branch);
            skSelected = id;
            // A new selection clears the old refusal text.
            skMessage = null;
            RefreshSkills();
        }
        /// <summary>Starts the hold that learns the selected skill, by key or by button; a refusal
        /// shows its reason instead.</summary>
        void SkillHoldBegin(bool key) {
            // Nothing starts while a hold is already running, while the Dev tree is shown, or with
            // nothing selected.
            if (skHoldStart >= 0f || skDev || skSelected == null) return;
            var src = SkillSource;
            if (!(src.Tree is { } tree) || !tree.ById.TryGetValue(skSelected, out var node)) return;
            var p = ShownProgress(tree, src.Progress);
            // The refusal is judged on ShownProgress and is told whether a tutorial is running.
            var reason = SkillRules.Refusal(tree, p, node.Id, TutorialNow != null);
            if (reason != null) {
                skMessage = SkillRules.RefusalText(tree, p, node, reason);
                RefreshSkills();
                return;
            }
            // skHoldByKey tells SkillHoldStep to watch the Enter keys; real time keeps the bar's
            // pace apart from the game's time scale.
            skHoldByKey = key; skHoldStart = Time.realtimeSinceStartup;
            if (skHoldFill != null) skHoldFill.style.width = Length.Percent(0);
        }
        void SkillHoldStep() {
            if (skHoldStart < 0f) return;
            // A key hold lasts only while Enter or keypad Enter stays down.
            if (skHoldByKey && !KeyInput.Down(Key.Enter) && !KeyInput.Down(Key.NumpadEnter)) { SkillHoldEnd(); return; }
            // The bar fills in 0.8 seconds of real time: after 0.4 seconds f is 0.5 and the bar is
            // at 50%.
            var f = Mathf.Clamp01((Time.realtimeSinceStartup - skHoldStart) / 0.8f);
            if (skHoldFill != null) skHoldFill.style.width = Length.Percent(f * 100f);
            if (f < 1f) return;
            // The hold is marked over before learning, so the next frame does not learn a second
            // time.
            skHoldStart = -1f;
            UnlockSelected();
        }
        void SkillHoldEnd() {
            if (skHoldStart < 0f) return;
            skHoldStart = -1f;
            // The rebuild drops the half-filled bar and draws a fresh button.
            skSignature = null;
            RefreshSkills();
        }
        /// <summary>Drops a hold without redrawing the page.</summary>
        void SkillHoldCancel() {
            // Used when another dialog covers the page; skHoldFill is cleared too, since its
            // button may be rebuilt.
            skHoldStart = -1f;
            skHoldFill = null;
        }
        void UnlockSelected() {
            var src = SkillSource;
            if (skDev || !(src.Tree is { } tree) || skSelected == null || !tree.ById.TryGetValue(skSelected, out var node)) return;
            var before = ShownProgress(tree, src.Progress);
            // The rules are checked again when the bar fills, not only when the hold began.
            var reason = SkillRules.Refusal(tree, before, node.Id, TutorialNow != null);
            if (reason != null) { skMessage = SkillRules.RefusalText(tree, before, node, reason); RefreshSkills(); return; }
            // skPending and skPopId are set before the request goes out, and RefreshSkills draws
            // them at once.
            skPending.Add(node.Id);
            skPopId = node.Id;
            skMessage = null;
            Feedback.Raise(Feedback.Kind.ToolChanged);
            RefreshSkills();
            // The callback takes a refusal code: it clears the pending mark, shows that code's
            // text and rebuilds the page.
            src.Unlock(node.Id, code => {
                skPending.Remove(node.Id);
                skMessage = SkillRules.RefusalText(tree, src.Progress, node, code);
                skSignature = null;
                RefreshSkills();
            });
        }

        /// <summary>The one path every Dev-tree change takes: the proposed set (null = your own
        /// tree), what one Ctrl+Z gives back, and the words the little line says. Undo is immediate
        /// and the player's unlocks are never touched.</summary>
        void DevApply(HashSet<string> set, bool enforce, string status) {
            var src = SkillSource;
            var p = src.Progress;
            // With no Dev set active the entry is (null, current switch), so undo returns to the
            // player's own tree. Otherwise the entry holds a copy of the set, so it keeps the set
            // as it stood.
            skUndoStack.Add((p.DevNodes == null ? null : new HashSet<string>(p.DevNodes),
                             p.DevNodes == null ? skEnforceValue : p.DevEnforce));
            // Only the newest SbStorageDefault entries are kept; the oldest is dropped first.
            if (skUndoStack.Count > SbStorageDefault) skUndoStack.RemoveAt(0);
            skStatusLine = status;
            skEnforceValue = enforce;
            src.SetDev(set == null ? null : set.ToList(), enforce);
            skSignature = null;
            RefreshSkills();
        }

        /// <summary>Checks or unchecks one node in the proposed set, and says what happened to the
        /// rest of it: whatever the toggle pulled along is named, and prerequisites still off after
        /// turning a node on are named in the same line.</summary>
        void DevToggle(SkillNode node, bool turnOn) {
            var src = SkillSource;
            var tree = src.Tree;
            if (tree == null) return;
            Feedback.Raise(Feedback.Kind.Selection);
            // The same set that Toggle works on is the one checked for missing prerequisites and
            // then handed to DevApply.
            var set = DevSet(tree, src.Progress);
            var pulled = SkillRules.Toggle(tree, set, node, turnOn, skEnforceValue);
            string state = turnOn ? "on" : "off";
            // For example, turning on A when Toggle pulls in B reads "Turned on A. Also turned on:
            // B."
            string said = "Turned " + state + " " + node.Name + "."
                + (pulled.Count > 0 ? " Also turned " + state + ": "
                    + string.Join(", ", pulled.Select(id => tree.ById[id].Name)) + "." : "");
            if (turnOn) {
                // Prerequisite ids missing from the tree are skipped. One missing name takes "is"
                // and several take "are".
                var missing = node.Requires.Where(r => tree.ById.ContainsKey(r) && !set.Contains(r)).ToList();
                if (missing.Count > 0)
                    said += " " + string.Join(", ", missing.Select(r => tree.ById[r].Name))
                              + (missing.Count == 1 ? " is" : " are") + " off.";
            }
            DevApply(set, skEnforceValue, said);
        }

        /// <summary>Every node on, or every node off, at once.</summary>
        void DevSetAll(bool turnOn) {
            var tree = SkillSource.Tree;
            if (tree == null) return;
            // Turning all off gives an empty set, which still shows the Dev tree with nothing on,
            // unlike null, which goes back to the player's own tree.
            DevApply(turnOn ? new HashSet<string>(tree.Nodes.Select(n => n.Id)) : new HashSet<string>(),
                     skEnforceValue, turnOn ? "Turned on every skill." : "Turned off every skill.");
        }

        /// <summary>Back to the player's own tree from a proposed one, with one undo left to bring it
        /// back; when the own tree is already showing, nothing happens.</summary>
        void UseMyTree() {
            if (SkillSource.Progress.DevNodes == null) return;
            DevApply(null, skEnforceValue, "Back to your own skills.");
        }

        void SetEnforce(bool value) {
            var src = SkillSource;
            var tree = src.Tree;
            // No tree, or no change in value, does nothing.
            if (tree == null || value == skEnforceValue) return;
            if (src.Progress.DevNodes == null) {                  // your own tree shows nothing to change
                // On the player's own tree only the switch moves, with no undo entry and no status
                // line.
                skEnforceValue = value;
                skSignature = null; RefreshSkills();
                return;
            }
            var set = new HashSet<string>(src.Progress.DevNodes);
            // Turning enforce on fills in missing prerequisites, and CloseOver's list names them.
            // Turning it off leaves the set as it is.
            var also = value ? SkillRules.CloseOver(tree, set) : new List<string>();
            string said = value ? "Enforce dependencies is on." + (also.Count > 0
                ? " Also turned on: " + string.Join(", ", also.Select(id => tree.ById[id].Name)) + "." : "")
                : "Enforce dependencies is off.";
            DevApply(set, value, said);
        }

        /// <summary>One undo back: the proposed set as it was before the last change, and the
        /// enforce switch as it was with it.</summary>
        void DevUndo() {
            // An empty stack does nothing. A step that is undone cannot be redone.
            if (skUndoStack.Count == 0) return;
            var (set, enforce) = skUndoStack[skUndoStack.Count - 1];
            skUndoStack.RemoveAt(skUndoStack.Count - 1);
            // The switch is restored from the entry, so a null entry also brings back the switch
            // that was on before the Dev tree opened.
            skEnforceValue = enforce;
            skStatusLine = "Undone.";
            SkillSource.SetDev(set == null ? null : new List<string>(set), enforce);
            skSignature = null;
            RefreshSkills();
        }

        /// <summary>The skills page each frame: the hold, a resize, and the page's keys.</summary>
        void SkillsTick() {
            // Only while the skills page is the top dialog: anything over it cancels a hold mid-way.
            if (dialogs.Count == 0 || dialogs[dialogs.Count - 1] != skDialog) { SkillHoldCancel(); return; }
            // The hold advances before keys are read, so the fill matches this frame.
            SkillHoldStep();
            // Rebuild when the holder's size or the measured font changes, but only while no hold
            // is running (a rebuild would drop its bar).
            if (skHoldStart < 0f) {
                var holder = skBox.parent;
                // A change of more than half a pixel in the holder's size forces a rebuild. The
                // measured font size counts only off touch and once a tree and skMeasure exist. A
                // zero width counts as not laid out yet.
                if (holder != null && holder.layout.width > 0f
                    && (Mathf.Abs(holder.layout.width - skHolderWidth) > 0.5f
                        || Mathf.Abs(holder.layout.height - skHolderHeight) > 0.5f
                        || (!touchActive && SkillSource.Tree != null && skMeasure != null
                            && !Mathf.Approximately(skMeasure.resolvedStyle.fontSize, skMeasureFont)))) { skSignature = null; RefreshSkills(); }
            }
            // K goes to ToggleSkills with the current skDev and ends this frame's work.
            if (KeyInput.Pressed(Key.K)) { ToggleSkills(skDev); return; }
            // The dev tree's undo: Ctrl+Z one change back.
            if (skDev && KeyInput.Command) {
                if (KeyInput.Pressed(Key.Z)) { DevUndo(); return; }
            }
            // Enter only starts the hold here; SkillHoldStep ends it when the key comes up.
            if (!skDev && (KeyInput.Pressed(Key.Enter) || KeyInput.Pressed(Key.NumpadEnter))) {
                // Enter is the keyboard twin of holding the unlock button.
                SkillHoldBegin(true);
                return;
            }
            var stree = SkillSource.Tree;
            if (stree == null) return;
            // 1 to 8 jump to a branch by its number on the page.
            Key[] digits = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8 };
            // Only as many digits work as there are branches: with three branches, 4 to 8 do
            // nothing.
            for (int k = 0; k < digits.Length && k < stree.Branches.Count; k++)
                if (KeyInput.Pressed(digits[k])) { SetSkillsBranch(stree.Branches[k].Id); RefreshSkills(); return; }
            // Arrows move the selection one node, through the page's own positions.
            var dx = KeyInput.Pressed(Key.LeftArrow) ? -1 : KeyInput.Pressed(Key.RightArrow) ? 1 : 0;
            var dy = KeyInput.Pressed(Key.UpArrow) ? -1 : KeyInput.Pressed(Key.DownArrow) ? 1 : 0;
            if (dx == 0 && dy == 0) return;
            var nodes = stree.InBranch(skBranch).ToList();
            if (nodes.Count == 0) return;
            // With no valid selection an arrow picks the top-left node, lowest Y and then lowest
            // X, and does not move.
            if (skSelected == null || !stree.ById.TryGetValue(skSelected, out var from)) {
                skSelected = nodes.OrderBy(n => n.Y).ThenBy(n => n.X).First().Id;
                RefreshSkills();
                return;
            }
            // Candidates lie strictly on the pressed side, so nodes level with the current one are
            // skipped. The score is ten times the distance along the move plus the sideways
            // distance: moving right from (0,0), a node at (2,3) scores 23 and beats one at (4,0)
            // with 40.
            var next = nodes.Where(n => n != from && (dx != 0 ? Math.Sign(n.X - from.X) == dx : Math.Sign(n.Y - from.Y) == dy))
                .OrderBy(n => dx != 0 ? Math.Abs(n.X - from.X) * 10 + Math.Abs(n.Y - from.Y) : Math.Abs(n.Y - from.Y) * 10 + Math.Abs(n.X - from.X)).FirstOrDefault();
            if (next != null) { skSelected = next.Id; skMessage = null; RefreshSkills(); }
        }
        /// <summary>A node's drawn mark, picked by its icon's prefix, or a plain bordered marker
        /// when none fits.</summary>
        static VisualElement SkillIcon(string icon, float size, Color color) {
            // A null icon matches no prefix and gets the plain marker.
            icon = icon ?? "";
            VectorIcon vis = null;
            // Prefixes are tested in order and the first match wins; "fenc" covers any name that
            // starts that way.
            if (icon.StartsWith("fenc")) vis = VectorIcon.Fence(size);
            else if (icon.StartsWith("seed")) vis = VectorIcon.Seed(size);
            else if (icon.StartsWith("sprout") || icon.StartsWith("planting")
                     || icon.StartsWith("fertilizer") || icon.StartsWith("compost")) vis = VectorIcon.Trowel(size);
            else if (icon.StartsWith("queue") || icon.StartsWith("efficiency") || icon.StartsWith("quality")) vis = VectorIcon.Plus(size);
            else if (icon.StartsWith("brush")) vis = VectorIcon.Hex(size);
            else if (icon.StartsWith("goat")) vis = VectorIcon.Goat(size);
            else if (icon.StartsWith("cow")) vis = VectorIcon.Cow(size);
            else if (icon.StartsWith("camera")) vis = VectorIcon.PhotoCamera(size);
            if (vis != null) { vis.Stroke = color; vis.pickingMode = PickingMode.Ignore; return vis; }
            var el = new VisualElement { pickingMode = PickingMode.Ignore }; el.AddToClassList("tt-marker");
            // The marker is 60% of the size, with all four borders in the given colour.
            el.style.width = size * 0.6f; el.style.height = size * 0.6f;
            el.style.borderLeftColor = el.style.borderRightColor = el.style.borderTopColor = el.style.borderBottomColor = color;
            return el;
        }
        // ----- skills-aside: the side tutorial that runs while the page is closed -----
        // It borrows the update notice's bubble.

        bool SkillsAsideActive => skillsAside is SkillsAsideState.Told or SkillsAsideState.Page;
        /// <summary>
        /// The glow is only for the state before the page is first opened, and never while it is
        /// open.
        /// </summary>
        bool SkillsAsideGlows => skillsAside == SkillsAsideState.Told && !SkillsOpen;
        VisualElement SkillsPersonEntry => touchActive ? frSkills : landSkills;
        /// <summary>
        /// Without a session identity the ended mark is kept under "local".
        /// </summary>
        string SkillsAsidePlayer => controller?.Session?.Client?.IdentityKey ?? "local";
        public string SkillsAsideStateForTest => skillsAside.ToString();
        public bool SkillsAsideShownForTest
            => skillsAsideBox != null && skillsAsideBox.style.display == DisplayStyle.Flex
                && !((touchActive ? skillsAsideTouch : skillsAsideDesktop)?.Waiting ?? false);
        public string SkillsAsideTextForTest => skillsAsideText?.text;
        public VisualElement SkillsAsideForTest => skillsAsideBox;
        public bool SkillsAsideGlowsForTest {
            get { var e = SkillsPersonEntry; return e != null && pulsing.Contains(e); }
        }
        public static void ForgetSkillsAsideForTest() => SkillsAsideMemory.Forget();
        void BuildSkillsAside() {
            // The bubble is hidden until shown, and its OK button ends the side tutorial.
            skillsAsideBox = Box(overlayLayer, "update-notice", "glass", "skills-aside");
            skillsAsideBox.name = "skills-aside";
            var st = skillsAsideBox.style;
            st.position = Position.Absolute; st.maxWidth = 440;
            st.paddingTop = st.paddingBottom = 12; st.paddingLeft = st.paddingRight = 16;
            st.borderBottomLeftRadius = st.borderBottomRightRadius = st.borderTopLeftRadius = st.borderTopRightRadius = 14;
            st.borderLeftWidth = 4; st.borderLeftColor = UiPalette.Color("accent");
            st.display = DisplayStyle.None;
            var head = Text(skillsAsideBox, "AUNTY", "update-notice-text", "w8");
            head.style.fontSize = 11; head.style.color = UiPalette.Color("accent"); head.style.marginBottom = 4;
            skillsAsideText = Text(skillsAsideBox, "", "update-notice-text", "w6");
            skillsAsideText.name = "skills-aside-text";
            skillsAsideText.style.fontSize = 15; skillsAsideText.style.whiteSpace = WhiteSpace.Normal;
            var acts = Box(skillsAsideBox, "update-notice-actions");
            acts.style.flexDirection = FlexDirection.Row; acts.style.marginTop = 10;
            var ok = Btn(acts, "OK", () => { Feedback.Raise(Feedback.Kind.ToolChanged); EndSkillsAside("her line dismissed"); }, "settings-credits");
            ok.name = "skills-aside-ok";
            ok.style.marginTop = 0;
        }
        /// <summary>Her line about the new level; on touch it rings as well.</summary>
        void StartSkillsAside(int level) {
            // Nothing starts before BuildSkillsAside has made the bubble.
            if (skillsAsideBox == null) return;
            skillsAside = SkillsAsideState.Told;
            skillsAsideLevel = level;
            skillsAsideText.text = GameText.SkillsAsideLevelUp(level, touchActive);
            // Only touch plays the tone.
            if (touchActive) Tones.Ding();
            Debug.Log($"Skills: the side tutorial starts at level {level} in tutorial {TutorialNow?.Id}: \"{skillsAsideText.text}\"");
            TickSkillsAside();
        }
        /// <summary>Opening the page moves her line on from being told, which also stops the
        /// glow.</summary>
        void SkillsAsidePageOpened() {
            // Opening the page only moves the line on from Told; later openings do nothing.
            if (skillsAside != SkillsAsideState.Told) return;
            skillsAside = SkillsAsideState.Page;
            Debug.Log("Skills: the side tutorial's page opened.");
            TickSkillsAside();
        }
        /// <summary>Ends the side tutorial for this player and remembers that it ended.</summary>
        void EndSkillsAside(string why) {
            // Only a running side tutorial ends, so a second call leaves the stored mark alone.
            if (!SkillsAsideActive) return;
            skillsAside = SkillsAsideState.Ended;
            SkillsAsideMemory.MarkEnded(SkillsAsidePlayer);
            Debug.Log($"Skills: the side tutorial ends ({why}).");
            skSignature = null;
            // The page is rebuilt only if open, with skSignature cleared so it redraws fully.
            if (SkillsOpen) RefreshSkills();
            TickSkillsAside();
        }
    }
}

/*
 * Builds, in one pass, the overlay's foldable stock panel, the tab that folds it, and a two-half
 * pill that holds the menu and skills buttons. Every element is parented to phoneRoot and stored
 * in Hud fields, which is how the other methods called here (SettleStockFold, PaintStockHandle,
 * ShowStockHandle, RefreshSkillsEntries) reach them. The stock panel and its handle are registered
 * through RegisterFrame5Bar with site scope. frMenu must already exist, and frSkills may be null;
 * both are replaced by the buttons made here.
 */
using Torlavex;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;
namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Every size here depends on the tablet flag: StockIcon(tablet) sets the resource and
        /// entry icon sizes, and tiers.Glyph sets the switch, menu and chevron-adjacent glyph
        /// sizes.
        /// </summary>
        private void BuildFrame5Pill()
        {
            bool tablet = InterfaceLayout.Tablet;
            var tiers = Frame5Layout.TiersOf(tablet);

            // The panel is placed absolutely in phoneRoot, so its position comes from layout code
            // and not from flex flow.
            fr5Stock = new VisualElement { name = "frame-stock" };
            fr5Stock.AddToClassList("fr5-stock");
            fr5Stock.style.position = Position.Absolute;
            phoneRoot.Add(fr5Stock);
            AddGlassEdge(fr5Stock);
            // Clearing first means a rebuild leaves no stale pairs, so entry k of fr5StockItems
            // always matches StockKinds[k].
            fr5StockItems.Clear();

            for (int k = 0; k < Frame5Layout.StockKinds.Length; k++)
            {
                string kind = Frame5Layout.StockKinds[k];
                var item = new VisualElement
                {
                    name = "frame-stock-" + kind,
                    pickingMode = PickingMode.Ignore
                };
                item.AddToClassList("fr5-stock-item");
                item.style.position = Position.Absolute;
                var icon = ResourceIcon(kind, Frame5Layout.StockIcon(tablet));
                icon.name = "frame-stock-" + kind + "-icon";
                icon.pickingMode = PickingMode.Ignore;
                icon.style.width = icon.style.height =
                    Frame5Layout.StockIcon(tablet);
                item.Add(icon);
                // A dash stands in as the amount until a real count is written into this label.
                var amount = Text(item, "–");
                amount.pickingMode = PickingMode.Ignore;
                amount.AddToClassList("fr5-stock-amount");
                amount.AddToClassList("w7"); amount.AddToClassList("tabular");
                fr5Stock.Add(item);
                // The item and its amount label are kept as a pair, so later code can reach the
                // label by the kind's index.
                fr5StockItems.Add((item, amount));
                // Only the first two kinds get a switch: index 0 is the wood chipper and index 1
                // the compost bin. If StockKinds had four entries, kinds 2 and 3 would show only
                // an icon and an amount.
                if (k >= 2) continue;
                // chipper is a fresh local on each pass, so each button's closure toggles its own
                // device and not whichever one the loop reached last.
                bool chipper = k == 0;
                var sw = new Button(() =>
                {
                    Feedback.Raise(Feedback.Kind.ToolChanged);
                    if (chipper) ToggleChipper(); else ToggleCompostBin();
                })
                { name = chipper ? "frame-wood-switch" : "frame-compost-switch" };
                sw.AddToClassList("fr5-stock-switch");
                AcceptShiftClick(sw);
                sw.style.position = Position.Absolute;
                // The pill, felt and glyph are stacked absolutely inside the switch and ignore
                // picking, so a press always lands on the Button itself.
                var pill = new VisualElement { name = "frame-switch-pill",
                    pickingMode = PickingMode.Ignore };
                pill.AddToClassList("fr5-switch-pill");
                pill.style.position = Position.Absolute;
                var felt = new VisualElement { name = "frame-switch-felt",
                    pickingMode = PickingMode.Ignore };
                felt.AddToClassList("fr5-pill-felt");
                felt.AddToClassList("fr5-switch-felt");
                felt.style.position = Position.Absolute;
                pill.Add(felt);
                var glyph = new VisualElement { name = "frame-switch-glyph",
                    pickingMode = PickingMode.Ignore };
                glyph.AddToClassList("fr5-switch-glyph");
                glyph.style.position = Position.Absolute;
                // All three marks are built and stacked in the same glyph box, so choosing which
                // one shows needs no rebuild.
                var playMark = VectorIcon.PlayTriangle(tiers.Glyph);
                var outline = VectorIcon.PlayOutline(tiers.Glyph);
                var lockMark = VectorIcon.Lock(tiers.Glyph);
                foreach (var switchMark in new[] { playMark, outline, lockMark })
                {
                    switchMark.StrokeToken = "disc-ink";
                    switchMark.pickingMode = PickingMode.Ignore;
                    switchMark.style.position = Position.Absolute;
                    // Each mark is pinned at the glyph's origin and stretched to 100% of it, so
                    // the three overlap exactly.
                    switchMark.style.left = switchMark.style.top = 0;
                    switchMark.style.width = switchMark.style.height = Length.Percent(100);
                    glyph.Add(switchMark);
                }
                pill.Add(glyph);
                sw.Add(pill);
                fr5Stock.Add(sw);
                // SwitchMarks bundles the button with its three marks, so one record per device
                // carries everything needed to restyle that switch.
                var marks = new SwitchMarks(sw, playMark, outline, lockMark);
                // Index 0 fills the wood fields and index 1 the compost fields, so each set is
                // written exactly once per build.
                if (chipper) { fr5WoodSwitch = sw; fr5WoodPill = pill; fr5WoodMarks = marks; }
                else { fr5CompostSwitch = sw; fr5CompostPill = pill; fr5CompostMarks = marks; }
            }

            // The divider, dogs entry and map entry are built here but hidden further down.
            fr5ExtrasDivider = new VisualElement
            { name = "frame-stock-divider", pickingMode = PickingMode.Ignore };
            fr5ExtrasDivider.AddToClassList("fr5-stock-divider");
            fr5ExtrasDivider.style.position = Position.Absolute;
            fr5Stock.Add(fr5ExtrasDivider);
            // The dogs entry is a Button whose visible content sits in fr5DogsItem, the same way
            // the map entry is built below.
            fr5Dogs = new Button(OpenDogsEntry)
            { name = "frame-stock-dogs",
              tooltip = "See and follow your dogs, or adopt one." };
            fr5Dogs.AddToClassList("fr5-stock-extra");
            AcceptShiftClick(fr5Dogs);
            fr5Dogs.style.position = Position.Absolute;
            fr5DogsItem = new VisualElement { name = "frame-stock-dogs-item",
                pickingMode = PickingMode.Ignore };
            fr5DogsItem.AddToClassList("fr5-stock-item");
            fr5DogsItem.style.position = Position.Absolute;
            var kennel = VectorIcon.Dog(Frame5Layout.StockIcon(tablet));
            kennel.name = "frame-stock-dogs-icon";
            kennel.StrokeToken = "card-ink";
            // Inner icons must not replace the control as the hovered node.
            kennel.pickingMode = PickingMode.Ignore;
            kennel.style.width = kennel.style.height =
                Frame5Layout.StockIcon(tablet);
            fr5DogsItem.Add(kennel);
            // The dog count starts empty, unlike the resource amounts, which start with a dash.
            fr5DogsCount = Text(fr5DogsItem, "");
            fr5DogsCount.name = "frame-stock-dogs-count";
            fr5DogsCount.pickingMode = PickingMode.Ignore;
            fr5DogsCount.AddToClassList("fr5-stock-amount");
            fr5DogsCount.AddToClassList("w7"); fr5DogsCount.AddToClassList("tabular");
            fr5Dogs.Add(fr5DogsItem);
            fr5Stock.Add(fr5Dogs);

            // The map entry copies the dogs entry's structure, but its label is the fixed word
            // "Map" and has no tabular class because it never shows numbers.
            fr5Map = new Button(OpenPlanMap)
            { name = "frame-stock-map",
              tooltip = "The plan for this land. Place flags to mark it out." };
            fr5Map.AddToClassList("fr5-stock-extra");
            AcceptShiftClick(fr5Map);
            fr5Map.style.position = Position.Absolute;
            fr5MapItem = new VisualElement { name = "frame-stock-map-item",
                pickingMode = PickingMode.Ignore };
            fr5MapItem.AddToClassList("fr5-stock-item");
            fr5MapItem.style.position = Position.Absolute;
            var mapMark = VectorIcon.Map(Frame5Layout.StockIcon(tablet));
            mapMark.name = "frame-stock-map-icon";
            mapMark.StrokeToken = "card-ink";
            mapMark.pickingMode = PickingMode.Ignore;
            mapMark.style.width = mapMark.style.height =
                Frame5Layout.StockIcon(tablet);
            fr5MapItem.Add(mapMark);
            var mapWord = Text(fr5MapItem, "Map");
            mapWord.name = "frame-stock-map-word";
            mapWord.pickingMode = PickingMode.Ignore;
            mapWord.AddToClassList("fr5-stock-amount");
            mapWord.AddToClassList("w7");
            fr5Map.Add(fr5MapItem);
            fr5Stock.Add(fr5Map);
            // All three extras start hidden. landDogsBuilt is set only after they exist, marking
            // that these elements are now built.
            Show(fr5ExtrasDivider, false);
            Show(fr5Dogs, false);
            Show(fr5Map, false);
            landDogsBuilt = true;

            // Both a finished and a cancelled transition settle the fold, so an interrupted
            // animation still ends in a settled state. The target check ignores transition events
            // that bubble up from child elements.
            fr5Stock.RegisterCallback<TransitionEndEvent>(e =>
            { if (e.target == fr5Stock) SettleStockFold(); });
            fr5Stock.RegisterCallback<TransitionCancelEvent>(e =>
            { if (e.target == fr5Stock) SettleStockFold(); });
            // The panel is registered under "frame5-stock" with site scope and a null third
            // argument.
            RegisterFrame5Bar("frame5-stock", fr5Stock, null, SurfaceScope.Site);
            // The handle flips StockFolded through SetStockFolded and raises the same ToolChanged
            // feedback as the switches.
            fr5StockHandle = new Button(() =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                SetStockFolded(!StockFolded);
            })
            { name = "frame-stock-handle" };
            fr5StockHandle.AddToClassList("fr5-stock-handle");
            AcceptShiftClick(fr5StockHandle);
            fr5StockHandle.style.position = Position.Absolute;
            // The handle is a sibling of the stock panel under phoneRoot, not one of its children.
            phoneRoot.Add(fr5StockHandle);
            fr5StockHandleTab = new VisualElement
            { name = "frame-stock-handle-tab", pickingMode = PickingMode.Ignore };
            fr5StockHandleTab.AddToClassList("fr5-stock-handle-tab");
            fr5StockHandleTab.style.position = Position.Absolute;
            fr5StockHandleJoint = new VisualElement
            { name = "frame-stock-handle-joint", pickingMode = PickingMode.Ignore };
            fr5StockHandleJoint.AddToClassList("fr5-stock-handle-joint");
            fr5StockHandleTab.Add(fr5StockHandleJoint);
            // Unsubscribing before subscribing keeps one PaintStockHandle handler on
            // UiPalette.Changed however often the tab is attached. Detaching removes it, so a tab
            // that has left the panel stops repainting.
            fr5StockHandleTab.RegisterCallback<AttachToPanelEvent>(_ =>
            { UiPalette.Changed -= PaintStockHandle; UiPalette.Changed += PaintStockHandle;
              PaintStockHandle(); });
            fr5StockHandleTab.RegisterCallback<DetachFromPanelEvent>(_ =>
            { UiPalette.Changed -= PaintStockHandle; });
            // This direct call paints the tab at build time, before any attach event has fired.
            PaintStockHandle();
            fr5StockHandle.Add(fr5StockHandleTab);
            var foldMark = new VisualElement { name = "frame-stock-handle-mark",
                pickingMode = PickingMode.Ignore };
            foldMark.AddToClassList("fr5-stock-handle-mark");
            foldMark.style.position = Position.Absolute;
            float foldSize = Frame5Layout.StockHandleMark(tablet);
            // There are four chevrons, a fill and an outline for each of the left and right
            // directions, all at StockHandleMark(tablet) size and stacked full size in foldMark.
            fr5HandleLeft = VectorIcon.FoldChevron(foldSize, false);
            fr5HandleLeftOutline = VectorIcon.FoldChevronOutline(foldSize, false);
            fr5HandleRight = VectorIcon.FoldChevron(foldSize, true);
            fr5HandleRightOutline = VectorIcon.FoldChevronOutline(foldSize, true);
            foreach (var chevron in new[] { fr5HandleLeft, fr5HandleLeftOutline,
                                             fr5HandleRight, fr5HandleRightOutline })
            {
                chevron.StrokeToken = "disc-fill";
                chevron.pickingMode = PickingMode.Ignore;
                chevron.style.position = Position.Absolute;
                chevron.style.left = chevron.style.top = 0;
                chevron.style.width = chevron.style.height =
                    Length.Percent(100);
                foldMark.Add(chevron);
            }
            fr5StockHandleTab.Add(foldMark);
            // ShowStockHandle runs only after the chevrons and tab are in place, so everything it
            // might touch already exists.
            ShowStockHandle();
            RegisterFrame5Bar("frame5-stock-handle", fr5StockHandle, null,
                SurfaceScope.Site);
            // The pill is a second absolute surface in phoneRoot, with its own felt layer and
            // glass edge kept in fr5PillEdge.
            fr5Pill = new VisualElement { name = "frame-pill" };
            fr5Pill.AddToClassList("fr5-pill");
            fr5Pill.style.position = Position.Absolute;
            phoneRoot.Add(fr5Pill);
            var pillFelt = new VisualElement { name = "frame-pill-felt",
                pickingMode = PickingMode.Ignore };
            pillFelt.AddToClassList("fr5-pill-felt");
            pillFelt.style.position = Position.Absolute;
            fr5Pill.Add(pillFelt);
            fr5PillEdge = AddGlassEdge(fr5Pill);
            // The Menu is one half of the same model pill.
            frMenu.RemoveFromHierarchy();
            // frMenu is dereferenced above with no null check, so it must be set before this
            // method runs. It is then pointed at this new button.
            var m = new Button(() =>
            { Feedback.Raise(Feedback.Kind.ToolChanged); OpenMenuPage(); })
            { name = "frame-menu" };
            m.AddToClassList("fr5-pill-half"); m.AddToClassList("fr5-pill-menu");
            AcceptShiftClick(m);
            var mark = VectorIcon.MenuLines(tiers.Glyph);
            mark.StrokeToken = "disc-ink";
            mark.name = "frame-menu-icon";
            mark.style.position = Position.Absolute;
            m.Add(mark);
            // The guide is capped at 1.15 times the glyph size. A 20-unit glyph, for example,
            // gives a maximum of 23 units in each direction.
            var markGuide = GlassGlyph.AttachCentred(m, "menu", 100f, mark);
            markGuide.style.maxHeight = tiers.Glyph * 1.15f;
            markGuide.style.maxWidth = tiers.Glyph * 1.15f;
            m.style.position = Position.Absolute;
            fr5Pill.Add(m);
            frMenu = m;
            // Unlike frMenu, frSkills may be null here, and the null-conditional call skips the
            // removal in that case.
            frSkills?.RemoveFromHierarchy();
            var sk = new Button(PressFrame5Skills) { name = "frame-skills" };
            sk.AddToClassList("fr5-pill-half");
            sk.AddToClassList("fr5-pill-person");
            // The divider between the two pill halves is a child of the skills half, so it moves
            // with that button.
            var divider = new VisualElement { name = "frame-pill-divider",
                pickingMode = PickingMode.Ignore };
            divider.AddToClassList("fr5-pill-divider");
            sk.Add(divider);
            AcceptShiftClick(sk);
            sk.style.position = Position.Absolute;
            // The level ring is built at size 48 whatever the device, unlike the glyphs, which
            // scale by tier.
            fr5PersonRing = new LevelRing(48f) { name = "frame-person-ring" };
            fr5PersonRing.style.position = Position.Absolute;
            sk.Add(fr5PersonRing);
            fr5PersonWords = new VisualElement { name = "frame-person-words",
                                                 pickingMode = PickingMode.Ignore };
            fr5PersonWords.AddToClassList("fr5-person-words");
            fr5PersonWords.style.position = Position.Absolute;
            // "Level 1" and an empty points count are placeholders in the skills half.
            fr5PersonLevel = Text(fr5PersonWords, "Level 1");
            fr5PersonLevel.AddToClassList("fr5-person-level"); fr5PersonLevel.AddToClassList("w7");
            fr5PersonPoints = Box(fr5PersonWords);
            fr5PersonPoints.AddToClassList("fr5-person-points");
            fr5PersonPoints.name = "frame-person-points";
            // The leaf icon is 13 on tablet and 12 otherwise.
            fr5PersonPoints.Add(LeafIcon(tablet ? 13 : 12));
            fr5PersonCount = Text(fr5PersonPoints, "");
            fr5PersonCount.AddToClassList("fr5-person-count");
            fr5PersonCount.AddToClassList("w7"); fr5PersonCount.AddToClassList("tabular");
            // The level, points and count labels ignore picking, so presses fall through to the
            // skills button.
            fr5PersonPoints.pickingMode =
                fr5PersonCount.pickingMode =
                fr5PersonLevel.pickingMode = PickingMode.Ignore;
            sk.Add(fr5PersonWords);
            fr5Pill.Add(sk);
            frSkills = sk;
            // This runs last, after frSkills points at the new button, so it works on the elements
            // just built.
            RefreshSkillsEntries();
        }
    }
}

/*
 * Builds and paints the skills screen for one branch: the tree of tiles with lines between them,
 * and the info card for the selected node. RefreshSkillsTree clears the previous tiles and line
 * styles, lays out the branch with SkillLayout, and decides a colour, width and dash for every
 * line into skLineStyles. It then builds each tile with BuildSkillTile and, once the selected tile
 * has real geometry, scrolls it into view with ScrollSkillIntoView. DrawSkillLines only reads
 * skLineStyles, so it shows whatever the last refresh decided. RefreshSkillsDetails fills the card
 * from skSelected, using the `on` switch set in dev mode and the player's owned set otherwise. The
 * parts share skTiles, skSelected, skScrolledTo, skPopId and skMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Torlavex.Play;
using Torlavex.UI.TechTree;
using UnityEngine;
using UnityEngine.UIElements;

// The skills tree screen: one branch's badges with lines between them, and one info card beside it.

namespace Torlavex.UI {
    public sealed partial class Hud {
        /// <summary>
        /// The skills tree for the current branch: tiles laid out on a canvas with the lines between them. The dev switches and the player path share this one builder; whether it is
        /// the player's live state or a throwaway switch set is a flag, not a second tree view.
        /// </summary>
        void RefreshSkillsTree(SkillTreeDefinition tree, SkillProgress p, HashSet<string> on, SkillGrid grid, SkillsSizes sizes, bool phone) {
            // Local helper that gives SkPaper's colour with a chosen alpha, used for every dim
            // line stroke below.
            Color Paper(float alpha) => new Color(SkPaper.r, SkPaper.g, SkPaper.b, alpha);
            // Every refresh starts from nothing: old tiles are detached and both collections
            // emptied, so no tile or line from an earlier branch survives; BuildSkillTile refills
            // skTiles.
            foreach (var tile in skTiles.Values) tile.RemoveFromHierarchy();
            skTiles.Clear();
            skLineStyles.Clear();
            Show(skInfo, tree != null && skBranch != null);
            // With no tree or no branch the card is hidden, and the lines layer repaints from the
            // just-emptied style list, which leaves it blank.
            if (tree == null || skBranch == null) { skLines.MarkDirtyRepaint(); return; }
            // The canvas and the lines layer take the same size from the layout, so the painted
            // lines sit under the tiles they join.
            var layout = SkillLayout.Lay(tree.InBranch(skBranch).ToList(), grid);
            skBusY = layout.BusY;
            skCanvas.style.width = layout.Width;
            skCanvas.style.height = layout.Height;
            // Pinch zoom is the player's way around; with the mouse there is nothing to pinch with, so a tree too wide for its column gets the scroller.
            skTreeScroll.horizontalScrollerVisibility = !touchActive && layout.Width > grid.AreaWidth + 0.5f ? ScrollerVisibility.Auto : ScrollerVisibility.Hidden;
            skLines.style.width = layout.Width;
            skLines.style.height = layout.Height;
            var learned = SkillsLearnedLine;
            foreach (var line in layout.Lines) {
                Color stroke;
                float width;
                bool dashed;
                // on1 and to1 ask whether the line's parent and child ids are in the set passed
                // in; the styling below reads only these two answers and, off dev mode, whether
                // the child is dark.
                bool on1 = on.Contains(line.Parent.Id);
                bool to1 = on.Contains(line.Child.Id);
                if (skDev) {
                    // The dev reading: its own lights. Lit to lit, amber to one not yet lit, paper to the rest.
                    stroke = on1 && to1 ? learned : !on1 && to1 ? SkAmber : Paper(0.35f);
                    width = on1 && to1 ? 3f : 2f;
                    // Only the amber case is dashed, so in dev mode a dash always means the parent
                    // is off while the child is on.
                    dashed = !on1 && to1;
                } else {
                    // A line lights only between learned nodes whose child isn't dark; one leaving a learned node is half-faded paper, the rest fainter.
                    stroke = on1 && to1 && !SkillDark(tree, line.Child) ? learned : Paper(on1 && !SkillDark(tree, line.Child) ? TendPitch : 0.18f);
                    // Width follows the same test as the lit colour, so lit lines are 3 wide and
                    // every other line is 2; that width is also the paint-order key below.
                    width = on1 && to1 && !SkillDark(tree, line.Child) ? 3f : 2f;
                    dashed = false;
                }
                // Example (player path): parent learned, child learned and not dark gives the
                // learned colour, width 3, solid; parent learned but child not gives paper at
                // TendPitch alpha, width 2; neither gives paper at 0.18, width 2.
                skLineStyles.Add((line, stroke, width, dashed));
            }
            // Thin lines first, so a lit line is never painted under a dim one.
            skLineStyles.Sort((a, b) => a.Item3.CompareTo(b.Item3));
            // Asks the lines layer to repaint, so the new styles are drawn even when its size has
            // not changed.
            skLines.MarkDirtyRepaint();
            // The layout's First box, when there is one, is built before the others with the same
            // builder.
            if (layout.First is { } begin) BuildSkillTile(skCanvas, tree, p, on, begin, sizes, phone);
            foreach (var box in layout.Tiles) BuildSkillTile(skCanvas, tree, p, on, box, sizes, phone);
            // The key rounds sizes to whole units, so a sub-unit layout change does not count as a
            // new view; for example "b|n|640x480|400".
            var scrollKey = $"{skBranch}|{skSelected}|{layout.Width:0}x{layout.Height:0}|{grid.AreaWidth:0}";
            // Bring the selected tile into view when the view changes, or when the tree still sits where it was last brought.
            if ((scrollKey != skScrolledFor || skScrolledTo is { } at && (skTreeScroll.scrollOffset - at).sqrMagnitude < 0.25f)
                && skSelected != null && skTiles.TryGetValue(skSelected, out var selected) && selected.parent == skCanvas) {
                EventCallback<GeometryChangedEvent> onGeometry = null;
                onGeometry = _ => {
                    if (!this.ScrollSkillIntoView(selected)) return;
                    skScrolledFor = scrollKey;
                    selected.UnregisterCallback(onGeometry, TrickleDown.NoTrickleDown);
                };
                selected.RegisterCallback(onGeometry, TrickleDown.NoTrickleDown);
            }
        }

        /// <summary>
        /// Moves the tree enough that the tile is fully in view, as little as possible — a tile already clear of the edges stays put, so choosing one by clicking does not move what was just clicked.
        /// Only a tile coming from off-screen moves, and only that far. The tile's resolved bounds are used, widened by its visible children.
        /// </summary>
        bool ScrollSkillIntoView(VisualElement tile) {
            var view = skTreeScroll.contentViewport;
            var viewRect = view.worldBound;
            var rect = tile.worldBound;
            // Returns false and does nothing while the viewport or tile has no resolved size; the
            // negated comparisons also reject NaN.
            if (!(view.layout.width > 0) || !(view.layout.height > 0) || !(viewRect.height > 0) || float.IsNaN(rect.height)) return false;
            // The tile's children can hang past its own box, so the union of the visible ones is what must come into view.
            foreach (var child in tile.Children()) {
                var box = child.worldBound;
                // Hidden children and children without resolved bounds are left out of the union.
                if (child.resolvedStyle.display != DisplayStyle.None && !float.IsNaN(box.height))
                    rect = Rect.MinMaxRect(Mathf.Min(rect.xMin, box.xMin), Mathf.Min(rect.yMin, box.yMin), Mathf.Max(rect.xMax, box.xMax), Mathf.Max(rect.yMax, box.yMax));
            }
            // Returns how far content must move so that min..max fits in roomMin..roomMax.
            // Example: room 0..300 with a tile at 280..340 gives Min(40, 280) = 40. A tile at
            // -10..400, taller than the room, gives Min(100, -10) = -10, which aligns its top. A
            // tile at -20..50 gives -20.
            float MovedBy(float min, float max, float roomMin, float roomMax) =>
                max > roomMax ? Mathf.Min(max - roomMax, min - roomMin) : min < roomMin ? min - roomMin : 0f;
            // While the info card is showing over the tile's column, the room starts at its foot. Only while it is showing: a hidden element still has its old box.
            var roomMinY = viewRect.yMin;
            var card = skInfo.worldBound;
            // The card only narrows the room when it overlaps the tile horizontally.
            if (skInfo.resolvedStyle.display != DisplayStyle.None && rect.xMax > card.xMin && rect.xMin < card.xMax) roomMinY = Mathf.Max(roomMinY, card.yMax);
            var dx = MovedBy(rect.xMin, rect.xMax, viewRect.xMin, viewRect.xMax);
            // A margin of six layout points, converted to world units, keeps the tile clear of the top and bottom.
            const float clear = 6f;
            // Layout points become world units through the viewport's scale: at 2 world units per
            // point the margin is 12 on each side.
            var dy = MovedBy(rect.yMin - clear * viewRect.height / view.layout.height, rect.yMax + clear * viewRect.height / view.layout.height, roomMinY, viewRect.yMax);
            // dx and dy are in world units and are converted back to layout units, which is what
            // scrollOffset uses.
            if (dx != 0 || dy != 0) skTreeScroll.scrollOffset += new Vector2(dx * view.layout.width / viewRect.width, dy * view.layout.height / viewRect.height);
            // Recorded even when nothing moved; RefreshSkillsTree compares the current offset
            // against it to tell whether the player has scrolled away.
            skScrolledTo = skTreeScroll.scrollOffset;
            return true;
        }

        /// <summary>
        /// Builds one absolutely placed tile from the layout box, styles it by state, adds its
        /// badge, name, text and foot tag, and registers it in skTiles.
        /// </summary>
        void BuildSkillTile(VisualElement parent, SkillTreeDefinition tree, SkillProgress p, HashSet<string> on, SkillTileBox box, SkillsSizes sizes, bool phone) {
            var node = box.Node;
            var id = node.Id;
            // A click on the tile selects this node; inner parts below stop their own clicks from
            // reaching it.
            var tile = Btn(parent, "", () => SelectSkill(id), "tt-tile", phone ? "tt-compact" : "tt-card");
            tile.name = "skill-" + id;
            tile.style.left = box.X;
            tile.style.top = box.Y;
            tile.style.width = box.Width;
            tile.style.height = box.Height;
            tile.EnableInClassList("tt-selected", id == skSelected);
            // The badge: a round face holding the art, with the name under it and the cost or a check at its foot.
            var owned = false;
            // Dev mode styles by switch state with skEnforceValue, and owned stays false there, so
            // the art is drawn as not owned. Off dev mode, dark tiles skip the progress rules
            // entirely.
            if (skDev) {
                var state = SkillRules.DevState(tree, on, skEnforceValue, node);
                tile.AddToClassList(state switch { DevSkillState.On => "tt-owned", DevSkillState.OnBroken => "tt-broken", DevSkillState.OffReady => "tt-ready", _ => "tt-locked" });
            } else if (SkillDark(tree, node)) {
                // Coming later, or not yet earned: locked, and drawn dark.
                tile.AddToClassList("tt-locked");
                tile.AddToClassList("tt-dark");
            } else {
                var state = SkillRules.State(tree, p, node);
                tile.AddToClassList(state switch { SkillState.Owned => "tt-owned", SkillState.CanUnlock => "tt-ready", SkillState.ShortOfPoints => "tt-short", _ => "tt-locked" });
                owned = state == SkillState.Owned;
            }
            // The art fits inside the face padding on both sides: with Art 64 and FacePad 4 it is
            // drawn at 56.
            Box(tile, "tt-face").Add(SkillArt(node, sizes.Art - 2 * sizes.FacePad, owned));
            var nameLabel = Text(tile, node.Name, "tt-name", "w6");
            // Every name line takes the same height, so a tile whose name wraps to two lines is not pushed down past the next tile's.
            nameLabel.style.height = skNameLine > 0 ? skNameLine : sizes.NameLine(PixelsPerPoint);
            TextFit.Shrink(nameLabel, Hud.FrameRadius);
            // Long names are wrapped only while touch input is active.
            if (touchActive) WrapLongName(nameLabel, sizes.NameSize);
            Text(tile, node.Text, "tt-text");
            // The reason this node is out of reach: another branch's node ahead of it. Clicking it moves there and selects that node.
            var other = node.Requires.Select(r => tree.ById.TryGetValue(r, out var req) ? req : null).FirstOrDefault(req => req != null && req.Branch != node.Branch);
            var dark = !skDev && SkillDark(tree, node);
            // For the "planting-quick-1" node, while the aside is showing as a page, the Suggested
            // tag takes the place of any Needs line.
            if (!skDev && id == "planting-quick-1" && skillsAside == SkillsAsideState.Page) {
                var suggested = Text(tile, "Suggested", "tt-needs", "tt-suggested");
                suggested.name = "skill-suggested";
            } else if (other != null && !dark) {
                // Falls back to the raw branch id when no branch in the tree matches it.
                var from = tree.Branches.FirstOrDefault(b => b.Id == other.Branch)?.Name ?? other.Branch;
                // StopPropagation keeps the tile's own click from running SelectSkill(id) after
                // the jump to the other branch.
                Text(tile, "Needs: " + from + " › " + other.Name, "tt-needs", "pickable").RegisterCallback<ClickEvent>(e => {
                    SetSkillsBranch(other.Branch);
                    skSelected = other.Id;
                    skMessage = null;
                    RefreshSkills();
                    e.StopPropagation();
                });
            }

            if (skDev) {
                // The dev box switches on one press; the tile stays the thing that is selected.
                var badge = Box(tile, "tt-box", "pickable", "on-parent");
                badge.name = "skill-box-" + id;
                var isOn = on.Contains(id);
                badge.EnableInClassList("tt-box-on", isOn);
                badge.EnableInClassList("tt-box-broken", isOn && SkillRules.DevState(tree, on, skEnforceValue, node) == DevSkillState.OnBroken);
                if (isOn) Text(badge, "✓", "tt-box-mark", "w8");
                // The switch happens on pointer down in the trickle-down phase, and up and click
                // are stopped too, so the tile's button never sees the press and the selection
                // stays put. isOn is read at build time, so each press asks for the opposite of
                // what the box shows.
                badge.RegisterCallback<PointerDownEvent>(e => {
                    DevToggle(node, !isOn);
                    e.StopPropagation();
                }, TrickleDown.TrickleDown);
                badge.RegisterCallback<PointerUpEvent>(e => e.StopPropagation(), TrickleDown.TrickleDown);
                badge.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.TrickleDown);
            } else if (dark) {
                var lock1 = VectorIcon.Lock(phone ? 12 : 14);
                lock1.name = "skill-dark-lock";
                lock1.Stroke = SkPaper;
                Box(tile, "tt-tag", "tt-tag-dark").Add(lock1);
            } else if (owned) {
                var check = VectorIcon.Check(11);
                check.Stroke = UiPalette.Color("shade-24");
                Box(tile, "tt-tag", "tt-tag-owned").Add(check);
            } else {
                var cost = Box(tile, "tt-tag", "tt-tag-cost");
                cost.Add(LeafIcon(phone ? 13 : 16));
                Text(cost, node.Cost.ToString(), "tt-tag-number", "w8");
            }

            SetPicking(tile);
            // SetPicking runs first over the whole tile, so the box's Position picking set here is
            // the setting that stands.
            if (skDev) tile.Q(null, "tt-box").pickingMode = PickingMode.Position;
            // A tile just unlocked swells briefly, then returns to its own size.
            if (id == skPopId) {
                skPopId = null;
                tile.style.scale = new Scale(new Vector3(1.08f, 1.08f, 1f));
                tile.schedule.Execute(() => tile.style.scale = StyleKeyword.Null).StartingIn(80);
            }
            // Keyed by node id; the next refresh uses this map to remove the tile and to find the
            // selected one to scroll to.
            skTiles[id] = tile;
        }

        /// <summary>
        /// Paints the branch's lines — colours, weights and any dashes were decided when the tree was last built; this only walks those segments, and is called again whenever layout changes their size.
        /// </summary>
        void DrawSkillLines(MeshGenerationContext context) {
            var ctx = context.painter2D;
            // Round joins and butt caps are used for all lines.
            ctx.lineJoin = LineJoin.Round;
            ctx.lineCap = LineCap.Butt;
            foreach (var (line, stroke, width, dashed) in skLineStyles) {
                ctx.strokeColor = stroke;
                ctx.lineWidth = width;
                if (!dashed) {
                    // Solid lines round each inner corner with a 6-unit arc. For points A, B, C
                    // the path is MoveTo A, ArcTo(B toward C), then LineTo C.
                    ctx.BeginPath();
                    ctx.MoveTo(new Vector2(line.Points[0].Item1, line.Points[0].Item2));
                    for (var i = 1; i < line.Points.Length; i++) {
                        var point = new Vector2(line.Points[i].Item1, line.Points[i].Item2);
                        if (i < line.Points.Length - 1) ctx.ArcTo(point, new Vector2(line.Points[i + 1].Item1, line.Points[i + 1].Item2), 6);
                        else ctx.LineTo(point);
                    }
                    ctx.Stroke();
                } else {
                    // A dashed line runs straight along each segment, six on and four off.
                    for (var i = 0; i + 1 < line.Points.Length; i++) {
                        var from = new Vector2(line.Points[i].Item1, line.Points[i].Item2);
                        var to = new Vector2(line.Points[i + 1].Item1, line.Points[i + 1].Item2);
                        var length = Vector2.Distance(from, to);
                        // Segments shorter than 0.5 are skipped, which also keeps the division
                        // below away from a zero length.
                        if (length < 0.5f) continue;
                        var step = (to - from) / length;
                        // Each dash starts every 10 units and runs 6, clipped to the segment end;
                        // on a 25-unit segment the dashes cover 0–6, 10–16 and 20–25.
                        for (var along = 0f; along < length; along += 10f) {
                            ctx.BeginPath();
                            ctx.MoveTo(from + step * along);
                            ctx.LineTo(from + step * Mathf.Min(length, along + 6f));
                            ctx.Stroke();
                        }
                    }
                }
            }
        }

        void RefreshSkillsDetails(ISkillTreeSource source, SkillTreeDefinition tree, SkillProgress p, HashSet<string> on, bool phone) {
            // The card is rebuilt from empty on every call, and skHoldFill is reset to null before
            // anything is added.
            skDetailsBody.Clear();
            skInfoButton.Clear();
            skHoldFill = null;
            if (tree == null) {
                // Without a tree, the card shows only the source's error, or a loading line when
                // there is no error.
                Text(skDetailsBody, source.Error != null ? "This skill tree can't load: " + source.Error + "." : "Loading the skill tree…", "tt-detail-line", source.Error != null ? "tt-error" : "tt-muted");
                SetPicking(skDetailsBody);
                return;
            }
            // In dev mode the switch set stands in for the owned set, so value rows reflect the
            // switches.
            var own = skDev ? on : SkillRules.OwnSet(tree, p);
            if (skSelected != null && tree.ById.TryGetValue(skSelected, out var selected) && !skDev && SkillDark(tree, selected)) {
                // earned is true when SkillUnearned holds and the node is not ComingLater. The
                // refusal key follows the same order: "node-later" first, then "node-earned", else
                // "node-tutorial".
                var earned = SkillUnearned(selected) && !selected.ComingLater;
                var head = Box(skDetailsBody, "tt-detail-head");
                if (!phone) Box(head, "tt-detail-art", "tt-dark").Add(SkillArt(selected, touchActive ? SkDetailArt : SkDetailArtDesktop, false));
                var words = Box(head, "tt-detail-words");
                Text(Box(words, "tt-detail-title"), selected.Name, "tt-detail-name", "w7");
                // The node's text shows only when it is coming later or earned; the line under it says why it is out of reach.
                if (selected.ComingLater || earned) Text(words, selected.Text, "tt-detail-text");
                Text(words, SkillRules.RefusalText(tree, p, selected, selected.ComingLater ? "node-later" : earned ? "node-earned" : "node-tutorial"), "tt-detail-text", "tt-dark-line").name = "skills-dark-line";
            } else if (skSelected != null && tree.ById.TryGetValue(skSelected, out var node)) {
                // Dev mode reads ownership from the switch set; otherwise it comes from progress.
                var owns = skDev ? on.Contains(node.Id) : SkillRules.Owns(p, node);
                var head = Box(skDetailsBody, "tt-detail-head");
                // On the phone the art is left out to save room.
                if (!phone) Box(head, "tt-detail-art").Add(SkillArt(node, touchActive ? SkDetailArt : SkDetailArtDesktop, owns));
                var words = Box(head, "tt-detail-words");
                var title = Box(words, "tt-detail-title");
                Text(title, node.Name, "tt-detail-name", "w7");
                if (skDev) Text(title, DevStateLine(tree, on, node), "tt-detail-state");
                Text(words, node.Text, "tt-detail-text");
                // Dev mode uses SwitchRows and the player path uses Rows; the table is added only
                // when there is at least one row.
                var rows = (skDev ? SkillRules.SwitchRows(tree, own, node) : SkillRules.Rows(tree, own, node)).ToList();
                if (rows.Count > 0) {
                    var table = Box(skDetailsBody, "tt-rows");
                    foreach (var row in rows) ValueRowView(table, row);
                }
                // Any pending message is shown as an error line under the rows.
                if (skMessage != null) Text(skDetailsBody, skMessage, "tt-detail-line", "tt-error");
                if (skDev) {
                    var turn = Btn(skInfoButton, owns ? "Turn off" : "Turn on", () => DevToggle(node, !owns), "tt-unlock");
                    turn.name = "skills-dev-turn";
                } else {
                    SkillUnlockButton(tree, p, node, phone);
                    DogSkillButton(node, owns);
                }
            }
            // The button area is shown only when something was added to it, so it stays hidden
            // when nothing is selected and for dark nodes.
            Show(skInfoButton, skInfoButton.childCount > 0);
            SetPicking(skDetailsBody);
            SetPicking(skInfoButton);
        }

        /// <summary>
        /// One value row: the label to the left, then the value before and after with an arrow between them.
        /// </summary>
        void ValueRowView(VisualElement table, ValueRow row) {
            var line = Box(table, "tt-row");
            Text(line, row.Label, "tt-row-label");
            var value = Box(line, "tt-row-value");
            // Sides supplies the before and after texts placed on either side of the arrow.
            var (from, to) = row.Sides;
            Text(value, from, "tt-row-number", "w6");
            // The arrow is drawn rather than typed.
            var arrow = Box(value, "tt-row-arrow");
            // Drawing the arrow from generateVisualContent repaints it whenever the arrow
            // element's size or colour changes.
            arrow.generateVisualContent += DrawRowArrow;
            Text(value, to, "tt-row-number", "w6");
        }

        /// <summary>
        /// The value column's arrow, stroked in the element's own colour so it takes the tint of the rest of the row.
        /// </summary>
        static void DrawRowArrow(MeshGenerationContext context) {
            var element = context.visualElement;
            var rect = element.contentRect;
            // Nothing is drawn until the element has a positive size; the negated comparisons also
            // reject NaN.
            if (!(rect.width > 0) || !(rect.height > 0)) return;
            var painter = context.painter2D;
            // Example: with a height of 10, the stroke is Max(1.25, 1.9) = 1.9 and the head is 4.
            // The tip sits 0.95 inside the right edge so the round cap stays in the box, and the
            // head lines run from (tip−4, 1) and (tip−4, 9) to (tip, 5).
            var stroke = Mathf.Max(1.25f, rect.height * 0.19f);
            var tip = rect.width - stroke / 2f;
            var middle = rect.height / 2f;
            var head = rect.height * 0.4f;
            painter.strokeColor = element.resolvedStyle.color;
            painter.lineWidth = stroke;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;
            painter.BeginPath();
            painter.MoveTo(new Vector2(stroke / 2f, middle));
            painter.LineTo(new Vector2(tip, middle));
            painter.MoveTo(new Vector2(tip - head, middle - head));
            painter.LineTo(new Vector2(tip, middle));
            painter.LineTo(new Vector2(tip - head, middle + head));
            painter.Stroke();
        }

        /// <summary>
        /// Builds the dev status line. In the broken and off cases it names the first requirement
        /// that is in the tree but not switched on, for example "Off. Needs" followed by that
        /// node's name.
        /// </summary>
        string DevStateLine(SkillTreeDefinition tree, HashSet<string> on, SkillNode node) => SkillRules.DevState(tree, on, skEnforceValue, node) switch {
            DevSkillState.On => "On",
            DevSkillState.OnBroken => "On, but " + tree.ById[node.Requires.First(r => tree.ById.ContainsKey(r) && !on.Contains(r))].Name + " is off",
            DevSkillState.OffReady => "Off",
            _ => "Off. Needs " + tree.ById[node.Requires.First(r => tree.ById.ContainsKey(r) && !on.Contains(r))].Name,
        };
    }
}

/*
 * Builds and refreshes the skills page. RefreshSkills gathers the tree, the shown progress and the
 * holder's size, joins everything drawn into a signature, and rebuilds only when that signature
 * changes. A rebuild scales the page, sizes the side column, fills the profile and branch list,
 * works out how many text lines a tile needs, places the details box beside the tiles, then draws
 * the tree and the details. Text is measured with hidden labels inside skBox, so measurements use
 * the page's own styles. State carries between calls in sk* fields: skSignature, skTextLines,
 * skSafeBottom (read later by UpdateBranchesMore) and skRingShown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.UI.TechTree;
using Progression = Torlavex.Play.ProgressionState;
using SkillTree = Torlavex.UI.TechTree.SkillTreeDefinition;
namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, Play.IFieldProjector
    {
        // The branch list left of the chart, the open tile and the open tile's buttons.
        private void RefreshSkills()
        {
            // Nothing is drawn until the page root exists, and every later step assumes skBox and
            // its children were built.
            if (skBox == null) return;
            ISkillTreeSource source = SkillSource;
            SkillTree tree = source.Tree;
            SkillProgress drawn = ShownProgress(tree, source.Progress);
            // The holder is the box's parent, or root when the box has no parent.
            VisualElement holder = skBox.parent ?? root;
            float full = holder.layout.width;
            float fullHeight = holder.layout.height;
            // Before the first layout pass the width reads NaN, so the root's size is used
            // instead.
            if (float.IsNaN(full) || full <= 0f) { full = root.layout.width; fullHeight = root.layout.height; }
            skHolderWidth = full;
            skHolderHeight = fullHeight;
            // Touch pages are never scaled. Desktop pages use skScaleOverride when it is set, and
            // DesktopPageScale otherwise. Width and height below are in page units: a 1600-wide
            // holder at scale 1.25 gives 1280.
            skScale = touchActive ? 1f : (skScaleOverride ?? DesktopPageScale);
            float width = full / skScale;
            float height = fullHeight / skScale;
            // Reset to 1 on every pass before it multiplies the side pad below.
            skWide = 1f;
            float holderWidth = skTreeScroll.layout.width;
            // A branch that is unset or no longer in the tree falls back to the first branch. With
            // no branches, skBranch becomes null.
            if (tree != null && (skBranch == null || tree.Branches.All(branch => branch.Id != skBranch)))
                skBranch = tree.Branches.FirstOrDefault()?.Id;
            // The selection is dropped when there is no tree, when the id is unknown, or when the
            // skill sits in another branch. DefaultSkill then refills it below.
            if (skSelected != null && (tree == null || !tree.ById.ContainsKey(skSelected)
                || tree.ById[skSelected].Branch != skBranch)) skSelected = null;
            // In Dev the enforce toggle follows the progress value, but only while a Dev node set
            // exists.
            if (skDev && drawn.DevEnforce != skEnforceValue && drawn.DevNodes != null)
                skEnforceValue = drawn.DevEnforce;
            HashSet<string> on = tree == null ? new HashSet<string>() : DevSet(tree, drawn);
            if (skSelected == null && tree != null)
                skSelected = DefaultSkill(tree, drawn);
            // Only touch screens get safe-area insets. Desktop uses zero insets on every side.
            InterfaceLayout.Insets insets = touchActive
                ? ContentInsets(InterfaceLayout.SafeInsets(Panel.scale))
                : default(InterfaceLayout.Insets);
            bool phone = touchActive && !tabletSizes;
            // Everything the page is drawn from; an unchanged page is not rebuilt.
            string signature = string.Join("|", new object[] {
                Mathf.RoundToInt(full), Mathf.RoundToInt(fullHeight), Mathf.RoundToInt(float.IsNaN(holderWidth) ? 0f : holderWidth),
                touchActive, tabletActive, tabletSizes, skDev, skBranch, skSelected, skMessage, skStatusLine, skEnforceValue,
                drawn.Level, drawn.Xp, drawn.PointsFree, drawn.GodMode,
                drawn.DevNodes == null ? "-" : string.Join(",", drawn.DevNodes.OrderBy(x => x)),
                string.Join(",", drawn.Owned.OrderBy(x => x)),
                tree?.Name, source.Error, source.Notice, skUndoStack.Count, UiPalette.Current,
                PlayerPicture.UseAccount, PlayerPicture.Found != null, Frame5Room, PixelsPerPoint,
                TutorialNow != null, skillsAside, SiteMode, DogCount() });
            if (signature == skSignature) return;
            // While a hold is running the signature is not stored, so the first call after the
            // hold ends rebuilds the page.
            if (skHoldStart >= 0f) return;
            skSignature = signature;
            // The tiles the hold was on are about to be replaced, so any hold is cancelled first.
            SkillHoldCancel();
            skBox.EnableInClassList("tt-dev", skDev);
            skBox.EnableInClassList("tt-touch", touchActive);
            skBox.EnableInClassList("tt-phone", phone);
            skBox.EnableInClassList("tt-keys", !touchActive);
            skBox.EnableInClassList("tt-desktop", !touchActive);
            // Takes width and height in page units, before the page is scaled to fit the holder.
            ScaleSkillsPage(width, height);
            SkillsSizes sizes = SizesFor(phone, tabletSizes);
            float pad = SkillLayout.SidePad(phone) * skWide;
            float gap = touchActive ? 0f : 12f;
            (int leftSlots, int rightSlots) span = tree == null
                ? (0, 0) : SkillLayout.Span(tree.Branches.Select(branch => tree.InBranch(branch.Id).ToList()));
            int spanSlots = span.leftSlots + span.rightSlots + 1;
            float side = SkillsSideWidth(sizes, width - insets.Left - insets.Right, spanSlots, pad, gap);
            // The left inset is added to the width and also used as padding, so the column's
            // content keeps its width beside a screen cutout.
            skSide.style.width = side + insets.Left;
            skSide.style.paddingLeft = insets.Left;
            skSide.style.paddingTop = insets.Top;
            skSide.style.paddingBottom = insets.Bottom;
            // Stored for UpdateBranchesMore, which sizes the arrow strip from it.
            skSafeBottom = insets.Bottom;
            skMore.style.left = insets.Left;
            skSelector.style.paddingBottom = 8f;
            skMain.style.paddingTop = insets.Top;
            skMain.style.paddingRight = insets.Right;
            skMain.style.paddingBottom = insets.Bottom;
            // The banner and status line keep 14 units, plus any corner reserve, clear on their
            // right.
            foreach (VisualElement edge in new VisualElement[] { skBanner, skStatus })
                edge.style.paddingRight = 14f + SkillsCornerReserve(width, width - insets.Right);
            // Scrollbars are hidden on touch, where content is dragged instead.
            ScrollerVisibility bars = touchActive ? ScrollerVisibility.Hidden : ScrollerVisibility.Auto;
            skTreeScroll.verticalScrollerVisibility = bars;
            skSelectorScroll.verticalScrollerVisibility = bars;
            skDetails.verticalScrollerVisibility = bars;
            // The profile gets the height inside the insets, which sets the ring size.
            RefreshSkillsProfile(source, tree, drawn, height - insets.Top - insets.Bottom, phone);
            RefreshSkillsSelector(tree, drawn, on, sizes);
            // area is the width right of the side column. centre is the box's right edge after
            // keeping the larger of pad and the corner reserve clear. boxLeft right-aligns the box
            // there but never left of pad.
            float area = width - side - insets.Left - insets.Right - gap;
            float centre = area - Mathf.Max(pad, SkillsCornerReserve(width, width - insets.Right - gap));
            float boxLeft = Mathf.Max(pad, centre - sizes.BoxWidth);
            // The tiles are first built with the last known line count (always 3 on touch). Text
            // is then measured at the tile width less 7 on each side, and the tiles are rebuilt
            // only if the count differs.
            // The grid for tiles of that many text lines, its columns clear of the box and its
            // rows below it.
            SkillGrid TileHost(int textLines) => SkillLayout.Grid(span.leftSlots, span.rightSlots, area, pad, sizes.TileMin,
                sizes.TileMax, sizes.TileHeight(PixelsPerPoint, textLines), sizes.Gap, sizes.RowGap, boxLeft, 12f + sizes.BoxHeight);
            SkillGrid tiles = TileHost(touchActive ? 3 : skTextLines);
            int lines = touchActive || tree == null ? 3 : SkillsTextLines(tree, tiles.TileWidth - 2f * 7f);
            if (lines != (touchActive ? 3 : skTextLines)) tiles = TileHost(lines);
            skTextLines = lines;
            // If the first tile column would run under the box, the box moves right past it, but
            // no further than centre - 240. For example, FirstX 20, TileWidth 160 and Gap 16 push
            // boxLeft to min(196, centre - 240).
            if (tiles.FirstX + tiles.TileWidth + sizes.Gap > boxLeft)
                boxLeft = Mathf.Min(tiles.FirstX + tiles.TileWidth + sizes.Gap, centre - 240f);
            else if (!touchActive) { // center the pair between the tiles and the side edge, and the panel over the box
                // Example: mid 200, centre 900, BoxWidth 400 gives boxLeft 200 + (900 - 200 - 400)
                // / 2 = 350, and centre becomes 750.
                float mid = tiles.FirstX + tiles.TileWidth;
                boxLeft = Mathf.Round(mid + (centre - mid - sizes.BoxWidth) / 2f);
                centre = boxLeft + sizes.BoxWidth;
            }
            skInfo.style.left = boxLeft;
            skInfo.style.top = 12f;
            skInfo.style.width = centre - boxLeft;
            skInfo.style.height = sizes.BoxHeight;
            RefreshSkillsTree(tree, drawn, on, tiles, sizes, phone);
            RefreshSkillsDetails(source, tree, drawn, on, phone);
            // Fonts are applied after every element is built, so the new elements get them too.
            UiFonts.Apply(skBox);
            // Checked last, once the branch list has been refilled.
            UpdateBranchesMore();
        }

        // Lays the skills page out at the given size and scales it by skScale from
        // its top left corner. At scale 1 the page's own styles are cleared instead.
        private void ScaleSkillsPage(float width, float height)
        {
            // At scale 1 the inline sizes and transform are cleared, so the stylesheet's own
            // layout applies.
            if (Mathf.Approximately(skScale, 1f))
            {
                skBox.style.width = StyleKeyword.Null;
                skBox.style.height = StyleKeyword.Null;
                skBox.style.right = StyleKeyword.Null;
                skBox.style.bottom = StyleKeyword.Null;
                skBox.style.scale = StyleKeyword.Null;
                skBox.style.transformOrigin = StyleKeyword.Null;
                return;
            }
            // Right and bottom are set to auto so the explicit width and height hold, instead of
            // the box stretching to the parent's edges.
            skBox.style.right = StyleKeyword.Auto;
            skBox.style.bottom = StyleKeyword.Auto;
            skBox.style.width = width;
            skBox.style.height = height;
            // Scaling from the top left means 1280 units at scale 1.25 cover exactly the 1600-wide
            // holder.
            skBox.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(0f, 0f, 0f));
            skBox.style.scale = new Scale(new Vector3(skScale, skScale, 1f));
        }

        // A name with spaces that would have to shrink below 80% of its base size to
        // fit its width wraps onto two lines at the base size instead, once.
        private static void WrapLongName(Label name, float baseSize)
        {
            // Each label captures its own flag, so it wraps at most once even though geometry
            // events keep coming.
            bool wrapped = false;
            name.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // A name without a space can't break onto two lines, so it is left to shrink.
                if (wrapped || name.panel == null || string.IsNullOrEmpty(name.text) || name.text.IndexOf(' ') < 0) return;
                float width = name.contentRect.width;
                float font = name.resolvedStyle.fontSize;
                float widest = name.MeasureTextSize(name.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                // font * width / widest is the size at which the one-line name would just fit.
                // With base 20, font 20, width 150 and widest 200 that size is 15, under 16, so
                // the name wraps.
                if (!(width > 0f) || font <= 0f || widest <= 0f || (font * width) / widest >= SkNameLeast * baseSize) return;
                wrapped = true;
                // Two lines measured at the current font size, scaled to the base size, give the
                // wrapped height.
                float one = name.MeasureTextSize("Ag\nAg", 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).y;
                float lines = one * baseSize / font;
                name.style.whiteSpace = WhiteSpace.Normal;
                name.style.height = Mathf.Ceil(lines);
                // Clearing the inline size and overflow lets the stylesheet's base size and
                // wrapping apply.
                name.style.fontSize = StyleKeyword.Null;
                name.style.textOverflow = StyleKeyword.Null;
            });
        }

        // A hidden label in the page's own styles, used only to measure text.
        private Label MeasureLabel(string className)
        {
            // Absolute and hidden, so it takes no layout space and is never seen, yet still
            // resolves the styles of its class inside skBox.
            Label label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList(className);
            label.AddToClassList("tt-measure");
            label.style.position = Position.Absolute;
            label.style.visibility = Visibility.Hidden;
            skBox.Add(label);
            return label;
        }

        // A tile's height for the given number of text lines, from the measured name
        // and text lines where they can be measured, from the sizes otherwise.
        private float SkillsTileHeight(SkillsSizes sizes, int lines)
        {
            // Cleared first, so it is nonzero only when a real measurement succeeded.
            skNameLine = 0f;
            if (touchActive || skMeasure == null || skMeasureName == null)
                return sizes.TileHeight(PixelsPerPoint, lines);
            float nameLine = skMeasureName.MeasureTextSize("Ag", 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).y;
            // One "Ag" per line gives the height of a block with that many lines.
            string sample = string.Join("\n", Enumerable.Repeat("Ag", lines));
            float text = skMeasure.MeasureTextSize(sample, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).y;
            // Before layout, measurements read NaN or zero, and the sizes table is used instead.
            if (float.IsNaN(nameLine) || float.IsNaN(text) || nameLine <= 0f || text <= 0f)
                return sizes.TileHeight(PixelsPerPoint, lines);
            skNameLine = nameLine;
            return sizes.TileHeightOf(nameLine, text);
        }

        // The most lines any skill's text takes at the given width, kept between 3 and 5.
        private int SkillsTextLines(SkillTree tree, float textWidth)
        {
            if (skMeasure == null) return 3;
            // Records the font size these line counts were measured at.
            skMeasureFont = skMeasure.resolvedStyle.fontSize;
            float line = skMeasure.MeasureTextSize("Ag", 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).y;
            if (float.IsNaN(line) || line <= 0f || textWidth <= 0f) return 3;
            int most = 1;
            foreach (SkillNode node in tree.Nodes)
            {
                if (string.IsNullOrEmpty(node.Text)) continue;
                float tall = skMeasure.MeasureTextSize(node.Text, textWidth, VisualElement.MeasureMode.Exactly, 0f, VisualElement.MeasureMode.Undefined).y;
                // Subtracting 0.25 lets text a little over a whole line count as that line count.
                // 3.2 lines gives ceil(2.95) = 3, while 3.3 lines gives ceil(3.05) = 4.
                most = Math.Max(most, Mathf.CeilToInt(tall / line - 0.25f));
            }
            // Text needing more than 5 lines still gets 5, and short text still gets 3.
            return Mathf.Clamp(most, 3, 5);
        }

        // On touch, an arrow under the branch list while more branches lie below it.
        private void UpdateBranchesMore()
        {
            if (skMore == null || skSelectorScroll == null) return;
            float shown = skSelectorScroll.contentViewport.layout.height;
            float content = skSelectorScroll.contentContainer.layout.height;
            float margin = skSelectorScroll.resolvedStyle.marginBottom;
            if (float.IsNaN(margin)) margin = 0f;
            // Overflow counts only on touch, with half a unit of tolerance, and only once both
            // heights are laid out.
            bool overflows = touchActive && !float.IsNaN(shown) && !float.IsNaN(content) && content > shown + margin + 0.5f;
            // While the list overflows, the margin plus the bottom inset leave 16 units for the
            // arrow strip. For example, an inset of 10 gives a margin of 6.
            float wantMargin = overflows ? Mathf.Max(0f, SkMoreStrip - skSafeBottom) : 0f;
            // The style is written only when it changes by more than 0.1, so an unchanged margin
            // doesn't trigger another layout pass.
            if (Mathf.Abs(margin - wantMargin) > 0.1f)
                skSelectorScroll.style.marginBottom = wantMargin;
            skMore.style.height = Mathf.Max(skSafeBottom, SkMoreStrip);
            // The arrow stays until the list is scrolled to within 1 unit of its end.
            bool more = overflows && skSelectorScroll.scrollOffset.y < content - shown - 1f;
            Show(skMore, more);
            // The arrow is painted in the strip's generate-visual content, so it is asked to
            // repaint whenever it shows.
            if (more) skMore.MarkDirtyRepaint();
        }

        // The downward arrow of the branch list's "more" strip, in the strip's colour.
        private void DrawBranchesMore(MeshGenerationContext context)
        {
            Rect box = skMore.contentRect;
            if (box.width <= 0f || box.height <= 0f) return;
            // The arrow is 30% of the strip's width and half its height, with both kept between
            // fixed bounds.
            float arrowWidth = Mathf.Clamp(box.width * 0.3f, PhotoWordsProbeSize, 72f);
            float arrowHeight = Mathf.Clamp(box.height * 0.5f, 7f, 11f);
            float middle = box.width / 2f;
            // The top is rounded to a whole unit so the arrow's flat edge stays crisp.
            float top = Mathf.Round((box.height - arrowHeight) / 2f);
            Painter2D painter = context.painter2D;
            painter.fillColor = skMore.resolvedStyle.color;
            painter.BeginPath();
            // Flat top edge, then the point at the bottom middle, making a downward triangle.
            painter.MoveTo(new Vector2(middle - arrowWidth / 2f, top));
            painter.LineTo(new Vector2(middle + arrowWidth / 2f, top));
            painter.LineTo(new Vector2(middle, top + arrowHeight));
            painter.ClosePath();
            painter.Fill(FillRule.NonZero);
        }

        // The picture line under the details.
        private static string PictureOffer => "Use my " + PlayerPicture.Platform + " picture";

        // Keeps the picture line at least as wide as the longer of its two labels,
        // so switching between them does not change its width.
        private void HoldPictureWidth()
        {
            // There is nothing to hold when no platform picture exists or the line is hidden.
            if (PlayerPicture.Platform == null || skPicture.resolvedStyle.display == DisplayStyle.None) return;
            float widest = 0f;
            foreach (string label in new[] { PictureOffer, PictureBack })
                widest = Mathf.Max(widest, skPicture.MeasureTextSize(label, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x);
            IResolvedStyle box = skPicture.resolvedStyle;
            // Padding and borders are added so the text itself fits, and the total is rounded up.
            float want = Mathf.Ceil(widest + box.paddingLeft + box.paddingRight + box.borderLeftWidth + box.borderRightWidth);
            // Written only when it differs, so an unchanged width doesn't cause a relayout.
            if (want > 0f && !Mathf.Approximately(skPicture.resolvedStyle.minWidth.value, want))
                skPicture.style.minWidth = want;
        }

        // Builds the player's portrait-and-level ring for the skills screen, again
        // whenever its size changes. Away from the 58pt base size the picture sits
        // 8pt per 58pt of ring inside it.
        private void EnsureSkillsRing(float size)
        {
            // The ring is kept when its width already matches. Otherwise it is replaced, not
            // resized.
            if (skRing != null && Mathf.Approximately(skRing.style.width.value.value, size)) return;
            skRing?.RemoveFromHierarchy();
            skRing = new LevelRing(size, false) { name = "skills-portrait" };
            VisualElement picture = skRing.Q("player-portrait");
            if (picture != null && !Mathf.Approximately(size, 58f))
            {
                // For size 87 the shave is round(12) = 12, so the picture is 63 across with radius
                // 31.5.
                float shave = Mathf.Round(size * 8f / 58f);
                picture.style.left = shave;
                picture.style.top = shave;
                picture.style.width = size - 2f * shave;
                picture.style.height = size - 2f * shave;
                float round = (size - 2f * shave) / 2f;
                picture.style.borderTopLeftRadius = round;
                picture.style.borderTopRightRadius = round;
                picture.style.borderBottomLeftRadius = round;
                picture.style.borderBottomRightRadius = round;
            }
            skPortrait.Insert(0, skRing);
            // Reset so the next Set on the new ring passes false.
            skRingShown = false;
        }

        /// <summary>
        /// Fills the side column from the source and progress: the back control, level ring, level
        /// and XP text, tallies, points, Dev tools, banner, status line and undo.
        /// </summary>
        private void RefreshSkillsProfile(ISkillTreeSource source, SkillTree tree, SkillProgress progress, float usableHeight, bool phone)
        {
            // 0 on desktop, 1 on phone touch, 2 on tablet touch. The back control is rebuilt and
            // takes dialog focus only when this kind changes.
            int backKind = touchActive ? (tabletActive ? 2 : 1) : 0;
            if (skRoomBack == null || skBackKind != backKind)
            {
                BuildSkillsRoomBack();
                skBackKind = backKind;
                skDialog.Focus = skRoomBack;
            }
            PlaceSkillsRoomBack();
            VisualElement leaf = skPoints.Q(null, "tt-leaf");
            if (leaf != null) { leaf.style.width = leaf.style.height = 20f; }
            Show(skProfile, !skDev);
            Show(skDevTools, skDev);
            // The picture line shows only outside Dev, on desktop, when a platform picture was
            // found.
            Show(skPicture, !skDev && PlayerPicture.Found != null && !touchActive);
            skPicture.text = PlayerPicture.UseAccount ? PictureBack : PictureOffer;
            // With no tree the ring's fraction is 0.
            float through = tree == null ? 0f : SkillRules.LevelFraction(tree, progress);
            EnsureSkillsRing(SkillsPortraitSize(usableHeight, phone));
            if (!skDev)
            {
                // The ring is updated only outside Dev. After its first Set, skRingShown is true.
                skRing.Set(progress.Level, through, skRingShown);
                skRingShown = true;
            }
            skLevelText.text = string.Format("Level {0}", progress.Level);
            // A null result means there is no next level, and the XP line says top level instead.
            long? needed = tree == null ? (long?)null : SkillRules.XpToNext(tree, progress);
            skXpText.text = needed.HasValue
                ? string.Format("{0} XP · {1} to level {2}", progress.Xp, needed.GetValueOrDefault(), progress.Level + 1)
                : string.Format("{0} XP · top level", progress.Xp);
            SetTallies(skTallyValues, Progression.Current);
            Show(skTallies, Progression.Current != null);
            // Overspent points show as 0 to spend, and the none style marks them.
            skPointsText.text = string.Format("{0} to spend", Math.Max(0, progress.PointsFree));
            skPoints.EnableInClassList("tt-points-none", progress.PointsFree <= 0);
            skConfigName.text = tree?.Name ?? "";
            skEnforce.SetValueWithoutNotify(skEnforceValue);
            Show(skUseMine, progress.DevNodes != null);
            string detail = null;
            bool detailError = false;
            bool detailAction = false;
            // The first case that applies sets the banner: load error, loading, God Mode, Dev tree
            // in use, overspent points, tutorial page, then notice. Only the error case is styled
            // as an error, and only the Dev-tree case shows the button.
            if (source.Error != null)
            {
                detail = "This skill tree can't load: " + source.Error + ". Pick another in Dev › Gameplay › Config.";
                detailError = true;
            }
            else if (tree == null) detail = "Loading the skill tree…";
            else if (progress.GodMode) detail = "God Mode is on. Skills have no effect right now.";
            else if (!skDev && progress.DevNodes != null)
            {
                detail = "The Dev tree is on, so your own skills are not in use. Press “Back to my own skills” to use them again.";
                detailAction = true;
            }
            else if (!skDev && progress.PointsFree < 0)
                detail = "Your skills cost " + SkillRules.Points(-progress.PointsFree)
                       + " more than you have. Your next points cover it.";
            else if (SkillsTutorialPage && skillsAside == SkillsAsideState.Page)
                detail = "Quick Planting helps with the natives you're planting now. You can pick another one too.";
            else if (source.Notice != null) detail = source.Notice;
            Show(skBanner, detail != null);
            skBanner.EnableInClassList("tt-banner-error", detailError);
            skBannerText.text = detail ?? "";
            Show(skBannerButton, detailAction);
            // In Dev, skStatusLine wins when set. Otherwise the prompt shows only until Dev nodes
            // exist. Outside Dev there is no status line.
            string status = skDev
                ? (skStatusLine ?? (progress.DevNodes != null
                    ? null : "These are your own skills. Change any box to start the Dev tree."))
                : null;
            Show(skStatus, status != null);
            skStatusText.text = status ?? "";
            Show(skUndo, skDev && skUndoStack.Count > 0);
        }

        // Branch buttons. In Dev a branch counts all its skills; the player's count
        // leaves out the skills coming later.
        private void RefreshSkillsSelector(SkillTree tree, SkillProgress progress, HashSet<string> on, SkillsSizes sizes)
        {
            // The branch list is emptied and rebuilt on every redraw.
            skSelector.Clear();
            if (tree == null) return;
            for (int i = 0; i < tree.Branches.Count; i++)
            {
                SkillBranch branch = tree.Branches[i];
                List<SkillNode> icons = tree.InBranch(branch.Id).ToList();
                List<SkillNode> nodes = skDev ? icons : icons.Where(n => !n.ComingLater).ToList();
                // The player sees "Skills coming later" when some skills are coming later and
                // every counted skill is a starting one.
                bool later = !skDev && icons.Any(n => n.ComingLater)
                    && nodes.All(n => n.Starting);
                int learned = nodes.Count(n => skDev ? on.Contains(n.Id) : SkillRules.Owns(progress, n));
                // Ready counts every skill in the branch that can unlock now, leaving out the dark
                // ones.
                int ready = skDev ? 0 : icons.Count(n => !SkillDark(tree, n)
                    && SkillRules.State(tree, progress, n) == SkillState.CanUnlock);
                bool dark = TutorialSkills.BranchDark(tree, branch.Id, SkillsTutorialPage);
                string branchId = branch.Id;
                // Tapping the current branch does nothing. Any other branch gives feedback,
                // switches, and redraws at once.
                Button pick = Btn(skSelector, "", () => {
                    if (skBranch == branchId) return;
                    Feedback.Raise(Feedback.Kind.Selection);
                    SetSkillsBranch(branchId);
                    RefreshSkills();
                }, "tt-branch");
                pick.name = "skills-branch-" + branchId;
                pick.EnableInClassList("tt-branch-current", branchId == skBranch);
                pick.EnableInClassList("tt-branch-dark", dark);
                VisualElement labels = Box(pick, "tt-branch-top");
                // Number-key hints appear only on desktop and only for the first eight branches.
                if (!touchActive && i < 8) Text(labels, (i + 1).ToString(), "tt-branch-key");
                SkillNode sample = SkillLayout.FirstOf(icons);
                VisualElement slot = Box(labels, "tt-icon-slot");
                slot.style.width = slot.style.height = sizes.BranchArt;
                // The branch shows its first skill's art. With no skills it falls back to its
                // icon, or its id, at 80% size.
                slot.Add(sample != null
                    ? SkillArt(sample, sizes.BranchArt, false)
                    : SkillIcon(branch.Icon ?? branchId, sizes.BranchArt * 0.8f, SkPaper));
                Text(labels, branch.Name, "tt-branch-name", "w6");
                if (ready > 0)
                {
                    VisualElement count = Box(labels, "tt-branch-ready");
                    count.Add(LeafIcon(13f));
                    Text(count, ready.ToString(), "tt-branch-ready-number", "w7");
                }
                VisualElement sub = Text(pick, dark ? "Opens after the tutorials"
                    : later ? "Skills coming later"
                    : string.Format("{0} of {1} {2}", learned, nodes.Count, skDev ? "on" : "learned"), "tt-branch-count");
                // The count lines up under the name: art width plus 6, plus 18 more where a key
                // hint sits before the icon.
                sub.style.marginLeft = sizes.BranchArt + 6f + (touchActive || i >= 8 ? 0f : 18f);
            }
            SetPicking(skSelector);
        }

        // The line under a learned tile's name: the palette's selection colour in
        // the Frame 5 room, gold everywhere else.
        private static Color SkillsLearnedLine => Frame5Room ? UiPalette.Color("selection") : SkGold;
    }
}

/*
 * Turns each branch's skills, placed on integer X/Y cells, into pixel boxes and connecting lines.
 * Span first finds, over all branches, how many columns lie left and right of each branch's first
 * skill. Grid turns those counts and the screen sizes into one shared SkillGrid holding the tile
 * size, column pitch and row positions. Lay then places a single branch on that grid. Every branch
 * of a tree must be laid on the same grid so their columns line up. Span and Lay both rely on
 * FirstOf choosing the same head skill.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlavex.UI.TechTree
{
    /// <summary>
    /// Sizing of a tree's band of tiles, from the branches alone.
    /// </summary>
    public static class SkillLayout
    {
        /// <summary>
        /// Top of the band.
        /// </summary>
        public const float TopPad = 12f;

        /// <summary>
        /// Space under the last row of tiles.
        /// </summary>
        public const float BottomPad = 18f;

        /// <summary>
        /// Space under the boxes, before the connecting row begins.
        /// </summary>
        public const float BoxClearance = 6f;

        /// <summary>
        /// Room kept for the scroll bar.
        /// </summary>
        public const float ScrollBarWidth = 12f;

        /// <summary>
        /// Margin either side of the trees: narrower on a phone.
        /// </summary>
        public static float SidePad(bool phone) => phone ? 8 : 24;

        /// <summary>
        /// The branch's first skill — the one above the connecting row.
        /// </summary>
        public static SkillNode? FirstOf(IReadOnlyList<SkillNode> nodes)
            => nodes.Count == 0 ? null : nodes.OrderBy(n => n.Y).ThenBy(n => n.Requires.Length).ThenBy(n => Math.Abs(n.X)).First();

        /// <summary>
        /// Column cells left and right of the first column — the trunk included — over all the branches.
        /// </summary>
        public static (int Left, int Right) Span(IEnumerable<IReadOnlyList<SkillNode>> branches)
        {
            // Both counts start at 0, so the trunk column is always counted. Example: X values -2,
            // 0, 1 with the head at 0 give Left 2 and Right 1; a second branch with X 0..3 raises
            // Right to 3.
            int left = 0;
            int right = 0;
            foreach (IReadOnlyList<SkillNode> branch in branches)
            {
                // The head is the skill with the lowest Y, then the fewest requirements, then the
                // X nearest 0; OrderBy is stable, so any tie left goes to the earlier list entry.
                SkillNode? first = FirstOf(branch);
                // An empty branch has no head and widens nothing.
                if (first is null)
                    continue;
                left = Math.Max(left, first.X - branch.Min(n => n.X));
                right = Math.Max(right, branch.Max(n => n.X) - first.X);
            }

            return (left, right);
        }

        /// <summary>
        /// One grid for every branch of a tree. The column pitch fits the area's width less the side
        /// pads, capped at the tile's full width plus the gap; the tile width is clamped between
        /// <paramref name="minWidth"/> and <paramref name="maxWidth"/>.
        /// <paramref name="boxLeft"/> and <paramref name="boxBottom"/> are where the branch boxes end:
        /// the first skill sits in a column that clears <paramref name="boxLeft"/>, and the rows start
        /// below <paramref name="boxBottom"/>.
        /// </summary>
        public static SkillGrid Grid(
            int left, int right, float areaWidth, float sidePad, float minWidth, float maxWidth, float tileHeight,
            float gap, float rowGap, float boxLeft, float boxBottom)
        {
            // The column count includes the trunk. Example: Left 2, Right 1, area 400, side pad
            // 24, widths 60–100, gap 8. The pitch is 352 / 4 = 88, which is under the 108 cap, so
            // the tile is 80 wide and the pitch stays 88; the band is 352 wide and starts at 24.
            int columns = left + right + 1;
            // A side pad wider than half the area gives 0 here, not a negative pitch.
            float pitch = Math.Max(0, areaWidth - 2 * sidePad) / columns;

            // The column, and the gap beside it: both fill the screen, capped at the tile's real size.
            pitch = Math.Min(pitch, maxWidth + gap);
            float width = (float)Math.Floor(Math.Clamp(pitch - gap, minWidth, maxWidth));
            // When the minimum width forces a wider tile than the share allows, the pitch grows to
            // fit it. Example: area 200 with pad 8 gives a pitch of 46, but the tile becomes 60
            // and the pitch 68. The 272-wide band then overflows, and the stage below widens to
            // 288 so it can scroll.
            pitch = Math.Max(pitch, width + gap);

            // The band's width, centred in the area — floored at the margin when it cannot all be shown.
            float span = columns * pitch;
            SkillGrid grid = new()
            {
                TileWidth = width,
                TileHeight = tileHeight,
                Gap = gap,
                RowGap = rowGap,
                Pitch = pitch,
                Left = left,
                Right = right,
                AreaWidth = areaWidth,
                GridLeft = Math.Max(sidePad, (areaWidth - span) / 2),
            };

            // The stage is at least the area's width, and wide enough for the band and its right margin.
            grid.Width = Math.Max(areaWidth, grid.GridLeft + span + sidePad);

            // The first column, from the trunk leftwards, whose tile ends left of the boxes; the
            // leftmost when none does.
            grid.FirstColumn = -left;
            // Steps from column 0 leftwards and stops at the first column whose tile and gap end
            // at or before boxLeft. The 0.01 allowance lets a column ending exactly on that edge
            // count despite float rounding.
            for (int i = 0; i >= -left; i--)
            {
                if (grid.ColumnX(i) + width + gap > boxLeft + 0.01f)
                    continue;

                grid.FirstColumn = i;
                break;
            }

            // FirstX belongs to the grid, so every branch's head lands at the same x whatever its
            // own columns.
            grid.FirstX = grid.ColumnX(grid.FirstColumn);

            // The connecting row sits in the row gap above the first row: at least 6 px under the
            // boxes, and below the first skill's tile.
            grid.RowsTop = Math.Max(boxBottom + BoxClearance + rowGap / 2, 24 + tileHeight + rowGap / 2);
            // BusY works out as the larger of boxBottom + 6 and 24 + tileHeight, and FirstY
            // centres the head tile between the top and the bus. Example: boxes ending at 40, tile
            // 50, row gap 20 give RowsTop max(56, 84) = 84, BusY 74 and FirstY 12, leaving 12 px
            // above and below the head.
            grid.BusY = grid.RowsTop - rowGap / 2;
            grid.FirstY = (grid.BusY - tileHeight) / 2;
            return grid;
        }

        /// <summary>
        /// A line from a parent's bottom to the child's top: straight when the child is not below it
        /// or is in line with it, else bending at half the gap above the child.
        /// </summary>
        private static (float X, float Y)[] Path(float fromX, float fromY, SkillTileBox c, float gapAbove)
        {
            (float, float) to = (c.CenterX, c.Y);
            // A child level with or above the parent, or whose centre is within half a pixel, gets
            // a two-point line.
            if (c.Y <= fromY || Math.Abs(fromX - c.CenterX) < 0.5f)
                return new[] { (fromX, fromY), to };

            // The bend sits half a row gap above the child, or halfway between the two when they
            // are closer than a full gap. Example: parent bottom 144 and gap 20 put the bend at
            // 224 for a child top at 234, and at 149 for a child top at 154.
            float bend = c.Y - Math.Min(gapAbove, c.Y - fromY) / 2;
            return new[] { (fromX, fromY), (fromX, bend), (c.CenterX, bend), to };
        }

        /// <summary>
        /// A line from the first skill's bottom, down to the connecting row, along it, and down into
        /// the child's top. A child directly below the first skill needs no bend.
        /// </summary>
        private static (float X, float Y)[] FromFirst(SkillTileBox first, SkillTileBox c, float busY)
        {
            (float, float) from = (first.CenterX, first.Bottom);
            (float, float) to = (c.CenterX, c.Y);
            // Uses the same half-pixel test as Path: a child in the head's column gets a straight
            // drop through the bus.
            if (Math.Abs(first.CenterX - c.CenterX) < 0.5f)
                return new[] { from, to };

            // Goes down to the bus, along it to the child's column, then down to the child's top.
            return new[] { from, (first.CenterX, busY), (c.CenterX, busY), to };
        }

        /// <summary>
        /// Lays out one branch: its first skill at the grid's fixed place, the other skills in rows
        /// below the connecting row, each in its column relative to the first, with a line per
        /// requirement.
        /// </summary>
        public static SkillBranchLayout Lay(IReadOnlyList<SkillNode> nodes, SkillGrid grid)
        {
            // Tile size, stage width and bus come from the grid, so every branch laid on it
            // matches.
            SkillBranchLayout layout = new()
            {
                TileWidth = grid.TileWidth,
                TileHeight = grid.TileHeight,
                Width = grid.Width,
                BusY = grid.BusY,
            };
            // An empty branch returns this shell with no head, tiles or lines.
            if (nodes.Count == 0)
                return layout;

            float width = grid.TileWidth;
            float height = grid.TileHeight;
            SkillNode? first = FirstOf(nodes);
            // The head always has the lowest Y, because FirstOf sorts by Y first, so rows are
            // counted from it.
            int level = nodes.Min(n => n.Y);
            SkillTileBox firstBox = new() { Node = first!, X = grid.FirstX, Y = grid.FirstY, Width = width, Height = height };
            layout.First = firstBox;
            // A branch holding only its head ends BottomPad below that tile.
            layout.Height = firstBox.Bottom + BottomPad;

            // Compares by reference, so only the chosen head is dropped, even if another node has
            // the same fields.
            List<SkillNode> rest = nodes.Where(n => n != first).ToList();
            if (rest.Count == 0)
                return layout;

            // top is the head's distance to the nearest remaining row and depth is the number of
            // rows the rest span, so empty rows under the head are skipped. Example: head at Y 0
            // and the rest at Y 2, 3, 3 give top 2 and depth 2. Y 2 then sits at RowsTop, Y 3 sits
            // one tile and one row gap lower, and Height is RowsTop + 2 tiles + 1 gap + 18.
            int top = rest.Min(n => n.Y - level);
            int depth = rest.Max(n => n.Y - level) - top + 1;

            // The height covers every row of the rest.
            layout.Height = grid.RowsTop + (depth * height) + ((depth - 1) * grid.RowGap) + BottomPad;

            Dictionary<string, SkillTileBox> boxes = new();
            foreach (SkillNode node in rest)
            {
                // X comes from the skill's column offset from the head, and Y from its row index
                // counted down from RowsTop.
                SkillTileBox box = new()
                {
                    Node = node,
                    Width = width,
                    Height = height,
                    X = grid.ColumnX(node.X - first!.X),
                    Y = grid.RowsTop + ((node.Y - level - top) * (height + grid.RowGap)),
                };
                // Keyed by id so the next pass can find each parent's box.
                boxes[node.Id] = box;
                layout.Tiles.Add(box);
            }

            // A line per required skill: from the first skill along the connecting row, or from
            // another skill of the branch. Requirements outside the branch draw nothing.
            foreach (SkillNode node in rest)
            {
                // Each listed requirement draws its own line, so a requirement listed twice draws
                // two.
                foreach (string parent in node.Requires)
                {
                    if (parent == first!.Id)
                        layout.Lines.Add(new SkillLine { Parent = first!, Child = node, Points = FromFirst(firstBox, boxes[node.Id], grid.BusY) });
                    else if (boxes.TryGetValue(parent, out SkillTileBox parentBox))
                        layout.Lines.Add(new SkillLine { Parent = parentBox.Node, Child = node, Points = Path(parentBox.CenterX, parentBox.Bottom, boxes[node.Id], grid.RowGap) });
                }
            }

            return layout;
        }
    }
}

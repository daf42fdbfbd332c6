/*
 * Plain layout data for the skill tree: SkillTileBox places one node, SkillGrid holds grid
 * measurements, and SkillBranchLayout collects a branch's tiles and edge lines. The only
 * calculations are the derived box edges and ColumnX.
 */
using System.Collections.Generic;

namespace Torlavex.UI.TechTree
{
    /// One placed tile: its node and its box.
    public struct SkillTileBox
    {
        public SkillNode Node;
        public float Width;
        public float Height;

        public float X;
        public float Y;

        /// <summary>
        /// Both are computed from X, Y, Width and Height, so they follow any change to those
        /// fields.
        /// </summary>
        public float CenterX => X + Width / 2f;
        public float Bottom => Y + Height;
    }

    /// The tree's grid measurements.
    public sealed class SkillGrid
    {
        public float TileWidth;
        public float TileHeight;
        public float Gap;
        public float RowGap;
        public float Pitch;
        public int Left;
        public int Right;
        public float AreaWidth;
        public float GridLeft;
        public float Width;
        public float FirstX;
        public float FirstY;
        public int FirstColumn;
        public float BusY;
        public float RowsTop;

        /// <summary>
        /// Column plus Left picks a pitch slot, and the tile is centred in it. With GridLeft 10,
        /// Left 2, Pitch 100 and TileWidth 80, column 0 gives 10 + 200 + 10 = 220.
        /// </summary>
        public float ColumnX(int column) =>
            GridLeft + (column + Left) * Pitch + (Pitch - TileWidth) / 2f;
    }

    /// A branch's geometry: tiles at instance coordinates plus one line per prerequisite edge.
    public sealed class SkillBranchLayout
    {
        public float TileWidth;
        public float TileHeight;
        public float Width;
        public float Height;
        public SkillTileBox? First;
        public float BusY;
        public readonly List<SkillTileBox> Tiles = new List<SkillTileBox>();
        public readonly List<SkillLine> Lines = new List<SkillLine>();
    }
}

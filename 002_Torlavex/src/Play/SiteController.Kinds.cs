/*
 * The small kinds SiteController's parts share: how a pick changes the hex selection, which height
 * control a decor item offers, which part of a wall in hand a pointer holds, and what the T key
 * does now.
 */
namespace Torlavex.Play
{
    public sealed partial class SiteController
    {
        /// <summary>How picked hexes change the selection: replace it, add to it, take out of it, or flip each.</summary>
        public enum SelectOp { Replace, Add, Remove, Toggle }

        /// <summary>A decor item's height control: a lift in cm off the ground, a spotlight's tilt in degrees, cm up a living tree.</summary>
        public enum DecorHeightKind { Lift, Tilt, Up }

        /// <summary>The part of the wall in hand under the pointer: a point, the midpoint dot of a segment, the grip that moves it whole, a stretch of segment, or none.</summary>
        public enum WallPart { None, Point, Dot, Grip, Stretch }

        /// <summary>What the T key does: nothing, stand up, open the hex detail, sit down.</summary>
        public enum TKey { None, Stand, Tend, Sit }
    }
}

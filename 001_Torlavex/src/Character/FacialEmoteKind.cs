/*
 * The small facial expressions CharacterFocusRig schedules and takes from outside. The scheduler
 * draws 1..4, so the four emotes follow None in the order of the FACS channels they drive
 * (squint, brow raise, brow furrow, smile).
 */
namespace Torlavex.Character
{
    /// <summary>
    /// One facial emote; None is no emote.
    /// </summary>
    public enum FacialEmoteKind
    {
        None,
        Squint,
        BrowRaise,
        BrowFurrow,
        SlightSmile,
    }
}

/*
 * The occasional gestures CharacterSecondaryMotion plays while a character stands idle. The picker
 * draws 1..7, so the seven flourishes follow None.
 */
namespace Torlavex.Character
{
    /// <summary>
    /// One idle flourish; None is none running.
    /// </summary>
    public enum IdleFlourishKind
    {
        None,
        Wave,
        Salute,
        Wink,
        HalfStep,
        LegRaiseShift,
        ScratchBackOfHead,
        ShoulderNeckLoosen,
    }
}

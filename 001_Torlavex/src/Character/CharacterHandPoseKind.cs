/*
 * The hand shapes HandBiomechanics picks for a motion: a relaxed hand by default, grips and
 * pinches for work, a soft fist for running and a soft rest for squatting.
 */
namespace Torlavex.Character
{
    /// <summary>
    /// The finger pose of both hands.
    /// </summary>
    public enum CharacterHandPoseKind
    {
        Relaxed,
        ToolPowerGrip,
        CuppedWorkGrip,
        FieldworkPinch,
        RunSoftFist,
        SoftRest,
    }
}

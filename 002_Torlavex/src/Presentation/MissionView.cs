/*
 * One row of the mission list, as plain fields the list fills and renders.
 */
namespace Torlavex.Presentation;

/// <summary>One mission row in the list.</summary>
public sealed class MissionView
{
    public int Step, Number, Count;
    public string Title;

    /// <summary>Progress, or the done/available state.</summary>
    public string Detail, Goal;
}

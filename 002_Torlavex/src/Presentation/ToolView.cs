/*
 * The active tool's state for the UI: the tool, the chosen species, the fence mode with its first
 * anchor and hint, and the held modifiers the preview reads.
 */
using Torlavex.Play;

namespace Torlavex.Presentation;

/// <summary>Which tool is active and its components' state.</summary>
public sealed class ToolView
{
    public Tool Tool;

    /// <summary>The chosen species; empty = any.</summary>
    public string Species;

    public FenceMode FenceMode;

    /// <summary>First click anchor.</summary>
    public string FenceAnchor;

    /// <summary>The anchor hint text.</summary>
    public string FenceHint;

    /// <summary>Shift's held state — the preview colors its own ghosts from it.</summary>
    public bool ShiftHeld;

    /// <summary>A movable tree is held under the cursor.</summary>
    public bool MoveHeld;

    /// <summary>The drag previews a raze.</summary>
    public bool ForceRaze;
}

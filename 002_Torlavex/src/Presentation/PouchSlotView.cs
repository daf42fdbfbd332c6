/*
 * One carry row in the Seeds panel, as plain fields the panel renders. SlotId ties the row's name,
 * move and thin actions to one world record rather than only to its roster Index.
 */
namespace Torlavex.Presentation;

/// <summary>One carry in the Seeds panel: a roster index, its name and seed count.
/// The record's own id rides along too (<see cref="SlotId"/>), so naming, moving and thinning act on
/// this record's seeds.</summary>
public sealed class PouchSlotView
{
    /// <summary>
    /// The carry's position in the roster.
    /// </summary>
    public int Index;

    /// <summary>The record's world id; empty when the carry has none (and the name actions stay inert).</summary>
    public string SlotId;

    /// <summary>The real species for a non-wild slot, empty when wild.</summary>
    public string Species;

    public string Name;
    /// <summary>
    /// Seeds held in this carry, beside SlotSeeds per slot.
    /// </summary>
    public int Seeds;

    /// <summary>Seeds per slot for this carry.</summary>
    public int SlotSeeds;

    /// <summary>The catalog marks this species groundcover.</summary>
    public bool GroundCover;

    /// <summary>The slot the Sow tool would plant next — its row shows the active ring.</summary>
    public bool Active;

    /// <summary>The panel shows this carry's commands inert.</summary>
    public bool Unnamed;
}

/*
 * Stewardship totals as plain fields. Materials starts as the empty reading MaterialsView.Read
 * gives for no world, so it is never null.
 */
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.Presentation;

/// <summary>Stewardship's snapshot: hexes and plants stewarded, live pests, and the materials.</summary>
public sealed class StewardshipView
{
    /// <summary>Hexes stewarded by this operation.</summary>
    public int Hexes;
    public int Plants; // and the plants on them

    /// <summary>Live pests by kind.</summary>
    public System.Collections.Generic.List<PestCounts> Pests = new();

    /// <summary>The materials balances; empty until read from a world.</summary>
    public MaterialsView Materials = MaterialsView.Read(null);
}

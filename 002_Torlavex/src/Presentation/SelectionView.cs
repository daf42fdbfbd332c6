/*
 * Plain snapshot types the Selected panel renders for one hex or a window of hexes. SelectionView
 * holds the hex-level state, button states and lines. It groups plants per species into
 * ResidentGroupView rows of ResidentView, and lists wild patches as WildPlantView. Its Key lets a
 * refresh skip the rebuild when nothing shown has changed, and Animals is its only computed
 * member.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.World;

namespace Torlavex.Presentation;

/// <summary>One resident in the Selected panel.</summary>
public sealed class ResidentView
{
    /// <summary>
    /// Id and Slot identify the resident within the selection, and Species and Name give its kind
    /// and display name.
    /// </summary>
    public string Id, Slot, Species, Name;
    public int Size;

    /// <summary>Adult target height.</summary>
    public string AdultHeight;

    /// <summary>A note beside the adult height, else null.</summary>
    public string AdultHeightNote;

    /// <summary>Display height.</summary>
    public string Height;

    public string HeightNow;

    /// <summary>Seeds ready now.</summary>
    public int Seeds;

    /// <summary>Catalog ceiling of seeds.</summary>
    public int SeedCapacity;

    /// <summary>Progress toward the next seed, in percent.</summary>
    public int NextSeedPercent;

    /// <summary>When the resident's seeds drop, or null when nothing is accruing.</summary>
    public long? SeedDropAt;

    /// <summary>How long until the plant dies of shade, null when it's fine.</summary>
    public long? ShadeDiesInMs;

    /// <summary>Growth speed factors from shade and crowding.</summary>
    public double ShadeSpeed = 1, CrowdSpeed = 1;

    /// <summary>
    /// Mapped, Movable and Selected are per-resident flags the panel reads for this row.
    /// </summary>
    public bool Mapped, Movable, Selected;
}

/// <summary>One species' residents — the Selected panel's per-plant roster rows.</summary>
public sealed class ResidentGroupView
{
    public string Species, Name;
    /// <summary>
    /// One row per resident of this species.
    /// </summary>
    public List<ResidentView> Residents;
}

/// <summary>One wild slot's live status for the Selected panel. <c>Slots</c> is how many of the
/// patch's identical plants this record stands for.</summary>
public sealed class WildPlantView
{
    /// <summary><c>Status</c> is the wild plant's status word.</summary>
    public string Species, Name, Status;

    /// <summary>
    /// Seeds, SeedCapacity and NextSeedPercent read as on ResidentView, for the whole record.
    /// </summary>
    public int Seeds, SeedCapacity, NextSeedPercent, Slots;

    /// <summary>Growth stage.</summary>
    public int Stage;
}

/// <summary>The Selected panel's snapshot: one hex or a window of hexes. Building/emptiness drive
/// every button's availability.</summary>
public sealed class SelectionView
{
    /// <summary>
    /// The selected hex's index as text.
    /// </summary>
    public string Index;
    public bool Plantable;
    public bool FencePost;
    public string EmptyTitle;

    /// <summary>Plantable's one-liner.</summary>
    public string Summary;

    /// <summary>
    /// Totals across the selection: plants, seeds ready, and plants holding seeds.
    /// </summary>
    public int PlantCount, SeedsReady, PlantsWithSeeds;
    /// <summary>
    /// Animals joins only the non-zero counts, goats before cows, each worded by its PestKind, so 3
    /// goats and 0 cows give just the goats part.
    /// </summary>
    public int Goats, Cows;

    /// <summary>The grazing animals by kind, e.g. "3 Goats · 2 Cows"; empty when none.</summary>
    public string Animals => string.Join(" · ", new[]
    {
        (Goats, PestKind.Goats), (Cows, PestKind.Cows),
    }.Where(p => p.Item1 > 0).Select(p => p.Item2.Count(p.Item1)));

    /// <summary>
    /// Building blocks the plant-related buttons; Fertilized marks fertilizer on the selection.
    /// </summary>
    public bool Building, Fertilized;
    public string Status;

    /// <summary>The "collect seeds" button's state.</summary>
    public bool CanCollect;

    /// <summary>The "shoo away" button's state.</summary>
    public bool CanShoo;

    /// <summary>What the collect click will release, and what it will leave standing.</summary>
    public int CollectSeeds, CollectSkipped;

    /// <summary>The selection's draggable tree, by id; null when the selection has none.</summary>
    public string MovableTreeId;

    /// <summary>Plants on the selection, one row each kind.</summary>
    public List<ResidentGroupView> Groups;

    /// <summary>The selected hexes' live wild patches.</summary>
    public List<WildPlantView> Wild;

    /// <summary>Open wild slots among the selection, for the greyed wild buttons' tooltips.</summary>
    public int GroundCoverSlots;

    /// <summary>The weed pressure line, or null when there's nothing to say.</summary>
    public string WeedPressure;

    /// <summary>One name per kind; empty when there are none.</summary>
    public List<string> NativeSeeds;

    /// <summary>The soil line, or null.</summary>
    public string Soil;

    /// <summary>The soil line's hover text.</summary>
    public string SoilTooltip;

    /// <summary>The hex's soil level; null on unsown ground.</summary>
    public int? SoilLevel;

    /// <summary>The panel's label lines, in order.</summary>
    public List<string> Labels;

    /// <summary>Everything the panel says, value for value — skips the rebuild when a refresh
    /// finds it unchanged.</summary>
    public string Key;
}

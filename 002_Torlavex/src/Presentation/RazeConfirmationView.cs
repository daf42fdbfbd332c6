/*
 * Builds the confirmation view for a raze. For each hex in the request it gathers the razable
 * residents, dead trees and wild records, then sorts each one into razed or kept by the filter and
 * any picks. It counts them by species, with wild patches counted by slot, and turns the counts
 * into rows, prose lines, a gain clause and a change key. Build first checks a one-entry cache
 * matched on request, world, filter and site, and only on a miss runs BuildFresh, which stores its
 * result. PicksOf and PicksThatApply decide whether the picks hold, and Removes applies filter and
 * picks to one plant. Removed, RemovedBy and Gain give the same preview and yield to other
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Tutorials;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.Presentation;

/// <summary>What the raze dialog says — and what razing for real would raze:
/// one view the dialog renders and the controller acts on, built from the catalog,
/// the world and the request.</summary>
public sealed class RazeConfirmationView
{
    /// <summary>How many hexes the raze covers.</summary>
    public int Hexes;

    /// <summary>The chosen raze filter.</summary>
    public string Filter;

    /// <summary>The filter's button word, for prose.</summary>
    public string FilterLabel;

    /// <summary>"Raze this hex?" / "Raze N hexes?".</summary>
    public string Title;

    /// <summary>Ready prose: "Razes Rowan, Worm Fern." or "Razes nothing.".</summary>
    public string RazedText;

    /// <summary>
    /// "Keeps …" or "Keeps nothing.", with the pick note appended after a space when there is one.
    /// </summary>
    public string KeptText;

    /// <summary>What the raze gives ("Gives … wood and … green waste."), or null when it gives nothing.</summary>
    public string GainText;

    /// <summary>
    /// Rows per species built by Rows: Razed from what the effective filter and picks take, Kept
    /// from everything else on the hexes.
    /// </summary>
    public List<SpeciesCountView> Razed = new();
    public List<SpeciesCountView> Kept = new();

    /// <summary>False disables confirming: this raze would take nothing.</summary>
    public bool CanApply;

    /// <summary>Razes X, Y — or razes nothing — with the keeps appended, in short names: the one line
    /// shown where the full prose would not fit.</summary>
    public string Line;

    /// <summary>"Keeps …" in short names — or null when nothing is kept.</summary>
    public string KeepsLine;

    /// <summary>
    /// Always two lines once built: first the pick note, the picked note or the filter note, then
    /// RazeAllNote.
    /// </summary>
    public List<string> InfoLines = new();

    /// <summary>Everything the dialog shows, as one string.</summary>
    public string Key;

    /// <summary>The raze takes only the plants you picked.</summary>
    public bool Picked;

    /// <summary>Plants were picked, but the filter sets all of them aside.</summary>
    public bool PicksSetAside;

    /// <summary>Why the filter keeps the picked plants, and what it razes instead.
    /// Null when nothing was picked or everything picked is razed.</summary>
    public string PickNote;

    /// <summary>
    /// The picked plants the filter set aside, counted the same way as Kept; PickNoteOf speaks only
    /// when this is non-empty.
    /// </summary>
    public List<SpeciesCountView> PicksKept = new();

    /// <summary>"Yes, Raze" across these hexes razes only the plants you picked.</summary>
    public const string PickedNote = "“Yes, Raze” razes only the plants you picked.";

    /// <summary>"Everything" razes every plant, fertilizer, mapped vegetation and fence post; <b>buildings stay</b>.</summary>
    public const string RazeAllNote = "“Everything” removes every plant, fertilizer, mapped vegetation and fence post. Buildings stay.";

    /// <summary>
    /// RazedText with the gain clause after a space, or RazedText alone when the raze gives
    /// nothing.
    /// </summary>
    public string RazedLine => GainText is null ? RazedText : RazedText + " " + GainText;

    /// <summary>The rows' names joined, each with its count when it is above one.</summary>
    public static string Names(List<SpeciesCountView> rows) =>
        string.Join(", ", rows.Select(row => row.Count > 1 ? $"{row.Name} ×{row.Count}" : row.Name));

    /// <summary>The short names joined — the name everyone calls each plant.</summary>
    public static string ShortNames(List<SpeciesCountView> rows) =>
        string.Join(", ", ShortNameList(rows));

    /// <summary>The short names as a list, one per name, with the counts of rows sharing a name added up.</summary>
    public static List<string> ShortNameList(List<SpeciesCountView> rows)
    {
        // order keeps each short name at its first-seen position with a running count; seen maps
        // the short name to that position.
        var order = new List<(string Short, int Count)>();
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // A row without a short name falls back to its full name. Tame and wild rows of one
            // species share a short name, so Rowan ×2 and Rowan (wild) ×5 merge into "Rowan ×7".
            var s = row.Short ?? row.Name;
            if (seen.TryGetValue(s, out var i)) order[i] = (s, order[i].Count + row.Count);
            else { seen[s] = order.Count; order.Add((s, row.Count)); }
        }
        // The count is shown only above one, as in Names.
        return order.Select(m => m.Count > 1 ? $"{m.Short} ×{m.Count}" : m.Short).ToList();
    }

    /// <summary>The note on what the chosen filter takes or keeps, in the filter's own label.</summary>
    public static string FilterNote(string filter, string label) => filter switch
    {
        "all"        => "Your raze filter, “" + label + "”, takes every plant.",
        "native"     => "Your raze filter, “" + label + "”, keeps non-native and invasive plants.",
        "non-native" => "Your raze filter, “" + label + "”, keeps native plants.",
        _            => "Your raze filter, “" + label + "”, keeps native and non-native plants.",
    };

    /// <summary>Would the raze, filtered as chosen, take this plant? With picks, only picked plants count.</summary>
    public static bool Removes(SpeciesCatalog catalog, JObject plant, string filter,
        IReadOnlyCollection<string> picked, bool bySpecies) =>
        JobSchedule.RazeFilterSelects(JobSchedule.Status(catalog, (string)plant["species"]), filter) &&
        (picked is not { Count: > 0 } || IsPicked(plant, picked, bySpecies));

    /// <summary>
    /// By species the plant matches through SiteRules.OnlySpeciesKey; otherwise through its own
    /// "id".
    /// </summary>
    private static bool IsPicked(JObject plant, IReadOnlyCollection<string> picked, bool bySpecies) =>
        picked.Contains(bySpecies ? SiteRules.OnlySpeciesKey(plant) : (string)plant["id"]);

    /// <summary>The raze-eligible residents, dead trees and wild records on one hex
    /// (see <see cref="FallenTrees.RazableDeadTrees"/>).</summary>
    private static IEnumerable<JObject> Razable(SpeciesCatalog catalog, JObject world, SiteData.Cell cell, long step)
    {
        // Residents come first, then razable dead trees, then the cell's wild records, and every
        // preview walks them in that order.
        var hex = WorldCells.Hex(world, cell.index);
        return SiteRules.Residents(hex)
            .Concat(FallenTrees.RazableDeadTrees(hex))
            .Concat(GroundCoverSlots.WildRecords(cell, hex, catalog, step));
    }

    /// <summary>What the picks amount to on these hexes: null for no picks, or when every picked plant
    /// found there is set aside by the filter; the picks otherwise (also when none of them is found).</summary>
    public static IReadOnlyCollection<string> PicksThatApply(SpeciesCatalog catalog, JObject world,
        IEnumerable<SiteData.Cell> cells, IReadOnlyCollection<string> picked, bool bySpecies,
        string filter, long step)
    {
        // No picks means null, so callers treat the raze as unpicked.
        if (picked is not { Count: > 0 }) return null;
        var any = false;
        foreach (var cell in cells)
        {
            foreach (var plant in Razable(catalog, world, cell, step))
            {
                // Only picked plants matter here; the first one the filter selects makes the picks
                // hold and ends the search at once.
                if (!IsPicked(plant, picked, bySpecies)) continue;
                if (JobSchedule.RazeFilterSelects(JobSchedule.Status(catalog, (string)plant["species"]), filter))
                    return picked;
                // This picked plant is one the filter sets aside; remember that at least one was
                // found.
                any = true;
            }
        }
        // If picked plants were found and all were set aside, this returns null and the raze falls
        // back to the filter alone. If none was found at all, the picks still hold, so Removes
        // takes nothing.
        return any ? null : picked;
    }

    /// <summary>The picks as they hold for this request and filter: the request's own answer when it
    /// was decided for the same filter, else worked out over the request's hexes.</summary>
    public static IReadOnlyCollection<string> PicksOf(SpeciesCatalog catalog, JObject world, RazeRequest request,
        string filter, long step)
    {
        // No request or no picked plants means no picks.
        var plants = request?.Plants;
        if (plants is not { Count: > 0 }) return null;
        // The request's stored answer is trusted only when it was decided for this same filter:
        // true gives the plants, false gives null. Any other filter is worked out afresh over the
        // request's hexes.
        if (request.PicksApplied is { } applied && request.PicksAppliedFilter == filter)
            return applied ? plants : null;
        return PicksThatApply(catalog, world, request.Cells, plants, request.BySpecies, filter, step);
    }

    /// <summary>The closing note on setting a Raze's picks aside: which plants the filter keeps, and
    /// what it razes instead. Null when no picked plant is kept.</summary>
    private static string PickNoteOf(RazeConfirmationView view, ICollection<string> statuses)
    {
        // No picked plant kept, no note.
        if (view.PicksKept.Count == 0) return null;
        // "are" only for several plants.
        var many = view.PicksKept.Count > 1 || view.PicksKept[0].Count > 1;
        var names = Names(view.PicksKept);
        // With one status among the kept picks the note gives it, for example "Your picked Rowan
        // is native, so “…” keeps it"; with several it only says the filter keeps them.
        var kept = (statuses.Count == 1 ? "Your picked " + names + " " + (many ? "are" : "is") + " " + statuses.First() +
                ", so “" + view.FilterLabel + "” keeps " + (many ? "them" : "it") : "“" + view.FilterLabel + "” keeps your picked " + names);
        // While the picks still apply the note ends here; the "instead" clause is only for picks
        // set aside.
        if (!view.PicksSetAside) return kept + ".";
        // Something else to raze: say so. Nothing: say only that the hexes have none of that kind.
        var which = view.Filter switch
        {
            "native" => "native",
            "non-native" => "non-native",
            _ => "invasive",
        };
        // CanApply tells apart a filter that still finds other plants to raze from one that finds
        // none of its kind on these hexes. Any filter other than native and non-native is worded
        // as "invasive".
        return view.CanApply
            ? kept + " and razes the " + which + " plants " + (view.Hexes == 1 ? "in this hex" : $"in these {view.Hexes} hexes") + " instead."
            : kept + ", and " + (view.Hexes == 1 ? "this hex has" : "these hexes have") + " no " + which + " plants.";
    }

    /// <summary>The confirm line's gain clause: the wood and green waste razing these plants gives.
    /// Null when a raze would give nothing, in god mode, or without the world's values.</summary>
    private static string GainOf(SpeciesCatalog catalog, JObject world,
        List<JObject> plants, long step, string siteId)
    {
        // No gain clause without a world, in god mode, or without the world's values.
        if (world is null || GameplayConfig.God(world)) return null;
        if (GameplayConfig.WorldValues(world) is not { } values) return null;
        // Wood counts only when the values say razing gives wood. Green waste is the sum of
        // clippings and green waste.
        var wood = Materials.RazeGivesWood(values) ? Materials.RazeWood(plants, catalog, values, step, siteId) : 0L;
        var clippings = Materials.RazeClippings(plants, catalog, values)
            + Materials.RazeGreenWaste(plants, catalog, values, step, siteId);
        var parts = new List<string>();
        // The amounts are in tenths and formatted by Materials.Tenths; a part that comes to zero
        // is left out.
        if (wood > 0L) parts.Add(Materials.Tenths(wood) + " wood");
        if (clippings > 0L) parts.Add(Materials.Tenths(clippings) + " green waste");
        // Wood alone gives "Gives 1.5 wood."; both give "Gives … wood and … green waste."; neither
        // gives null.
        return parts.Count > 0 ? "Gives " + string.Join(" and ", parts) + "." : null;
    }

    /// <summary>The plants a raze of <c>cells</c> would actually take — the clientside preview the
    /// confirm dialog lists. <c>PicksThatApply</c> decides which picks hold here.</summary>
    public static List<JObject> Removed(SpeciesCatalog catalog, JObject world, IEnumerable<SiteData.Cell> cells,
        IReadOnlyCollection<string> picked, bool bySpecies, string filter, long step)
    {
        // The cells are listed once because they are walked twice: once to decide the picks, then
        // again for the preview.
        var list = cells.ToList();
        return RemovedBy(catalog, world, list, PicksThatApply(catalog, world, list, picked, bySpecies, filter, step),
            bySpecies, filter, step);
    }

    /// <summary>Same preview, with the picks already decided.</summary>
    public static List<JObject> RemovedBy(SpeciesCatalog catalog, JObject world, IEnumerable<SiteData.Cell> cells,
        IReadOnlyCollection<string> acts, bool bySpecies, string filter, long step)
    {
        // The plants come back in hex order, each in Razable's order, and only those Removes
        // accepts with the given picks.
        var result = new List<JObject>();
        foreach (var cell in cells)
            foreach (var plant in Razable(catalog, world, cell, step))
                if (Removes(catalog, plant, filter, acts, bySpecies)) result.Add(plant);
        return result;
    }

    /// <summary>What razing these plants would give: wood and clippings, each beside the part of it
    /// the stores still have room for. Null in god mode, without the world's values, for no plants,
    /// or for a raze that would give nothing.</summary>
    public static RazeGain? Gain(SpeciesCatalog catalog, JObject world, List<JObject> plants, long step,
        long nowMs, string siteId)
    {
        // Unlike GainOf, an empty plant list returns null at once.
        if (world is null || plants.Count == 0 || GameplayConfig.God(world)) return null;
        if (GameplayConfig.WorldValues(world) is not { } values) return null;
        var wood = Materials.RazeGivesWood(values) ? Materials.RazeWood(plants, catalog, values, step, siteId) : 0L;
        var clippings = Materials.RazeClippings(plants, catalog, values)
            + Materials.RazeGreenWaste(plants, catalog, values, step, siteId);
        if (wood <= 0L && clippings <= 0L) return null;
        // Room is the cap minus the current balance, floored at zero. With a cap of 100, a balance
        // of 95 and a yield of 20 wood, the room is 5, so 5 of the 20 would fit.
        var woodRoom = Math.Max(0L, values["wood.capTenths"] - Materials.Amount(world, "wood"));
        // Clippings room is measured against the balance CompostNow reports at nowMs, not a stored
        // amount.
        var clippingsNow = Materials.CompostNow(world, nowMs, values).Item1;
        var clippingsRoom = Math.Max(0L, values["clippings.capTenths"] - clippingsNow);
        return new RazeGain(wood, Math.Min(wood, woodRoom), clippings, Math.Min(clippings, clippingsRoom));
    }

    /// <summary>Builds the spoken view. Null when there is no request or no hex. <c>site</c> names
    /// tutorial plants by their style (see <see cref="TutorialNames"/>).
    /// Cached by request identity, world, filter and site.</summary>
    public static RazeConfirmationView Build(SpeciesCatalog catalog, JObject world, RazeRequest request,
        string filter, SiteData site = null)
    {
        // A request with no cells has nothing to confirm.
        if (request?.Cells is not { Count: > 0 }) return null;
        // BuildCached returns null on a miss, and only then is the view built and cached.
        return BuildCached(catalog, world, request, filter, site) ?? BuildFresh(catalog, world, request, filter, site);
    }

    /// <summary>
    /// Two passes, tame then wild. Each lists catalog species in catalog order, then species the
    /// catalog lacks in ordinal key order. Wild rows take the catalog name plus " (wild)", while
    /// tame rows take the tutorial display name.
    /// </summary>
    private static List<SpeciesCountView> Rows(Dictionary<string, int> counts, SpeciesCatalog catalog, JObject world,
        SiteData site)
    {
        var rows = new List<SpeciesCountView>();
        foreach (var wild in new[] { false, true })
        {
            foreach (var entry in catalog.Species)
            {
                // Wild counts are keyed "wild:" plus the species, tame counts by the bare species.
                if (!counts.TryGetValue(wild ? "wild:" + entry.id : entry.id, out var count)) continue;
                var display = wild ? entry.name : TutorialNames.Display(site, world, entry.id, entry.name);
                rows.Add(new SpeciesCountView
                {
                    Species = entry.id,
                    Name = wild ? display + " (wild)" : display,
                    Short = display,
                    Count = count,
                });
            }

            foreach (var key in counts.Keys.Where(key => key.StartsWith("wild:", StringComparison.Ordinal) == wild)
                         .OrderBy(key => key, StringComparer.Ordinal))
            {
                var species = wild ? key["wild:".Length..] : key;
                // Species in the catalog were already listed by the loop above.
                if (catalog.Get(species) is not null) continue;
                rows.Add(new SpeciesCountView { Species = species, Name = wild ? species + " (wild)" : species, Short = species, Count = counts[key] });
            }
        }

        return rows;
    }

    private static RazeConfirmationView BuildFresh(SpeciesCatalog catalog, JObject world, RazeRequest request,
        string filter, SiteData site = null)
    {
        // razed and kept count by key; picksKVSet counts picked plants set aside; picksKV gathers
        // their statuses for the note's wording.
        var razed = new Dictionary<string, int>();
        var kept = new Dictionary<string, int>();
        var picksKVSet = new Dictionary<string, int>();
        var picksKV = new HashSet<string>(StringComparer.Ordinal);
        // acts are the raw picks, whether or not they hold; they find picked plants the filter set
        // aside.
        var acts = request.Plants is { Count: > 0 } ? (IReadOnlyCollection<string>)request.Plants : null;
        var step = WorldAnchors.StepTime(world);
        var treeFirst = request.TreeFirst;
        // A tree-first raze previews with "all" while the picks and CanApply are still judged by
        // the chosen filter.
        var effectiveFilter = treeFirst ? "all" : filter;
        var picksAct = PicksOf(catalog, world, request, filter, step);

        var gainPlants = new List<JObject>();
        var anyAct = false;
        foreach (var cell in request.Cells)
        {
            foreach (var plant in Razable(catalog, world, cell, step))
            {
                var id = (string)plant["species"];
                var wild = (bool?)plant["wild"] == true;
                var act = Removes(catalog, plant, effectiveFilter, picksAct, request.BySpecies);
                // With treeFirst, CanApply depends on what the chosen filter would take, not on
                // what the preview lists.
                if (treeFirst ? Removes(catalog, plant, filter, picksAct, request.BySpecies) : act) anyAct = true;
                if (act) gainPlants.Add(plant);
                // A wild patch counts its slots — five goldenrod groundcovers are "5", not "1".
                var counts = act ? razed : kept;
                var key = wild ? "wild:" + id : id;
                // A wild record counts its slots, at least 1 even when "slots" is missing or zero;
                // anything else counts 1.
                var n = wild ? Math.Max(1, (int?)plant["slots"] ?? 1) : 1;
                counts[key] = counts.GetValueOrDefault(key) + n;
                // A picked plant the filter set aside: count it and remember its status for the note.
                if (!act && acts is not null && IsPicked(plant, acts, request.BySpecies))
                {
                    picksKVSet[key] = picksKVSet.GetValueOrDefault(key) + n;
                    // Statuses are collected so PickNoteOf can tell whether the kept picks share
                    // one.
                    picksKV.Add(JobSchedule.Status(catalog, id));
                }
            }
        }

        var view = new RazeConfirmationView
        {
            Hexes = request.Cells.Count,
            Filter = filter,
            FilterLabel = SiteController.RazeFilterLabel(filter),
            Picked = picksAct is not null,
            PicksSetAside = acts is not null && picksAct is null,
            Title = request.Cells.Count == 1
                ? "Raze this hex?"
                : $"Raze {request.Cells.Count} hexes?",
            Razed = Rows(razed, catalog, world, site),
            Kept = Rows(kept, catalog, world, site),
            PicksKept = Rows(picksKVSet, catalog, world, site),
        };

        // CanApply comes from anyAct, not from the Razed rows, so under treeFirst the two can
        // differ.
        view.CanApply = anyAct;
        // harmless is true when at least one row is razed, and picks the "Razes …" wording over
        // "Razes nothing".
        var harmless = view.Razed.Count > 0;

        view.RazedText = harmless ? "Razes " + Names(view.Razed) + "." : "Razes nothing.";
        view.KeptText = view.Kept.Count > 0 ? "Keeps " + Names(view.Kept) + "." : "Keeps nothing.";
        view.PickNote = PickNoteOf(view, picksKV);
        // The pick note is appended to KeptText, so it also reaches the Key.
        if (view.PickNote is not null) view.KeptText += " " + view.PickNote;
        view.KeepsLine = view.Kept.Count > 0 ? "Keeps " + ShortNames(view.Kept) : null;
        // The short line, for example "Razes Rowan ×2 · Keeps Worm Fern", or "Razes nothing" with
        // no keeps part.
        view.Line = (harmless ? "Razes " + ShortNames(view.Razed) : "Razes nothing")
            + (view.KeepsLine is null ? "" : " · " + view.KeepsLine);
        // A picked raze's note names the picks; otherwise the filter's note.
        view.InfoLines.Add(view.PickNote ?? (view.Picked ? PickedNote : FilterNote(filter, view.FilterLabel)));
        // Always added, after the pick or filter note.
        view.InfoLines.Add(RazeAllNote);
        // What the razed plants give; hidden in god mode and for a raze that would give nothing.
        view.GainText = GainOf(catalog, world, gainPlants, step, site?.siteId);
        // Key joins the filter, treeFirst, Picked, the hex indices and the three prose strings, so
        // any change in what the dialog says changes the Key.
        view.Key = $"{filter}|{treeFirst}|{view.Picked}|{string.Join(",", request.Cells.Select(cell => cell.index))}|{view.RazedText}|{view.KeptText}|{view.GainText}";
        // The cache holds one entry, and each fresh build replaces it.
        CacheBuild(request, world, filter, site, view);
        return view;
    }

    /// <summary>
    /// CacheGate guards the single cache entry across threads.
    /// </summary>
    private static readonly object CacheGate = new();
    /// <summary>
    /// The world is held through a weak reference, so the cache does not keep a replaced world
    /// alive; the entry can match only while that same world object lives.
    /// </summary>
    private static (RazeRequest request, WeakReference<JObject> world, string filter, SiteData site, RazeConfirmationView view) cache;

    private static RazeConfirmationView BuildCached(SpeciesCatalog catalog, JObject world, RazeRequest request,
        string filter, SiteData site)
    {
        // Request and world match by reference and filter and site by equality. A new view
        // therefore needs a new request or world object, another filter or another site.
        lock (CacheGate)
            if (ReferenceEquals(cache.request, request) && cache.filter == filter && cache.site == site &&
                cache.world is not null && cache.world.TryGetTarget(out var w) && ReferenceEquals(w, world))
                return cache.view;

        // A miss, including a world already collected.
        return null;
    }

    private static void CacheBuild(RazeRequest request, JObject world, string filter, SiteData site, RazeConfirmationView view)
    {
        lock (CacheGate)
            cache = (request, new WeakReference<JObject>(world), filter, site, view);
    }
}

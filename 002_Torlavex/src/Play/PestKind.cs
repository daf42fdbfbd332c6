/*
 * Describes the two pest kinds, goats and cows, as fixed instances that hold their names, the
 * world keys counting their doings, and the sentences about damage and fences. ForSite picks the
 * kinds a site can have, and the static helpers join their words into lines. PestCounts.Read looks
 * up each kind's keys in a world JObject, so a key the kind leaves null becomes a null figure
 * there, and Labeled turns the figures into number-and-label pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play;

// A kind of pest: its names, the world fields that count what it did, and the words that
// explain what it does and how a fence helps.
public sealed class PestKind
{
    /// <summary>
    /// Id is also the world key whose array lists the living pests; a null field key means the kind
    /// keeps no such figure, as with goats, which count only meals.
    /// </summary>
    public readonly string Id, One, Many, MealsField, TrampledField, ShooedField, BreaksField;

    public readonly string FenceAdvice, FenceNote, Damage;

    /// <summary>
    /// Private, so Goats and Cows are the only kinds, and ForSite and OfEntity hand out these same
    /// instances.
    /// </summary>
    private PestKind(string id, string one, string many, string meals, string trampled, string shooed,
        string breaks, string fenceAdvice, string fenceNote, string damage) =>
        (Id, One, Many, MealsField, TrampledField, ShooedField, BreaksField, FenceAdvice, FenceNote, Damage) =
        (id, one, many, meals, trampled, shooed, breaks, fenceAdvice, fenceNote, damage);

    public static readonly PestKind Goats = new(
        "goats", "goat", "goats", "goatMeals", null, null, null,
        "A closed fence keeps goats out. A goat already inside can still eat.",
        "A closed fence keeps goats out.",
        "Goats eat young plants.");

    public static readonly PestKind Cows = new(
        "cows", "cow", "cows", "cowMeals", "cowTramples", "cowsShooed", "cowBreaks",
        "A fence stops cows. A cow that wants a plant behind it can push the rail and break it. Use “Fence” to connect the two posts again.",
        "A closed fence stops cows, but a pushing cow can break a rail.",
        "Cows eat young plants and trample them on the way to food.");

    public static readonly IReadOnlyList<PestKind> All = new PestKind[] { Goats, Cows };

    // The pests a site can have: goats unless the site turns them off, and cows only where
    // the site has a pasture cell.
    public static IReadOnlyList<PestKind> ForSite(SiteData site)
    {
        var kinds = new List<PestKind>();
        // A null site gets goats only, because the cow test below then finds no cells; goats
        // always come before cows, which gives "goat or cow".
        if (site is null || site.goats) kinds.Add(Goats);
        if (site?.cells?.Any(cell => cell.pasture != null) == true) kinds.Add(Cows);
        return kinds;
    }

    // The fence notes of the given kinds, joined in order.
    public static string FenceNotes(IEnumerable<PestKind> kinds) =>
        string.Join(" ", kinds.Select(kind => kind.FenceNote));

    public static string FenceAdvices(IEnumerable<PestKind> kinds) =>
        string.Join(" ", kinds.Select(kind => kind.FenceAdvice));

    // What each kind does, then what stops it.
    public static string Help(IEnumerable<PestKind> kinds) =>
        string.Join(" ", kinds.Select(kind => kind.Damage + " " + kind.FenceAdvice));

    // "goat", "cow" or "goat or cow"; "pest" when there are none.
    public static string AnyOne(IEnumerable<PestKind> kinds)
    {
        // For no kinds this falls back to "pest", whereas Names returns an empty string.
        if (!kinds.Any()) return "pest";
        return string.Join(" or ", kinds.Select(kind => kind.One));
    }

    // "goats", "cows" or "goats and cows".
    public static string Names(IEnumerable<PestKind> kinds) =>
        string.Join(" and ", kinds.Select(kind => kind.Many));

    // The kind one entity id belongs to: ids starting with "cow-" are cows, all others goats.
    public static PestKind OfEntity(string id) =>
        id is not null && id.StartsWith("cow-") ? Cows : Goats;

    /// <summary>
    /// Every count other than one, zero included, uses the plural with the current culture's group
    /// separators: "0 goats", "1,200 cows".
    /// </summary>
    public string Count(int n) => n == 1 ? $"1 {One}" : $"{n:N0} {Many}";

    /// <summary>
    /// Only a single pest gets the article; any other count gives the capitalized plural without
    /// the number, such as "Goats".
    /// </summary>
    public string Subject(int n) => n == 1 ? $"A {One}" : char.ToUpperInvariant(Many[0]) + Many[1..];

    public string Title => char.ToUpperInvariant(Many[0]) + Many[1..];
    public string SingularTitle => char.ToUpperInvariant(One[0]) + One[1..];
}

// The pest figures of one kind read from a world record: how many are alive, how many plants
// they ate, and, where the kind has such fields, how many they trampled, how often they were
// shooed and how many fences they broke. A field the kind has but the record lacks reads as 0;
// a field the kind does not have is null.
public sealed class PestCounts
{
    public PestKind Kind;
    public int Living, Meals;
    /// <summary>
    /// Null when the kind keeps no such figure, and 0 when the kind has the key but the record
    /// lacks it.
    /// </summary>
    public int? Trampled, Shooed, Breaks;

    /// <summary>
    /// Shooed and Breaks are not plants: cows with 4 meals and 3 tramples give 7, while goats give
    /// only their meals.
    /// </summary>
    public int PlantsLost => Meals + (Trampled ?? 0);

    /// <summary>
    /// In the optional figures ?? binds before ?:, so a kind that has the key reads a missing value
    /// as 0, and a kind without the key gets null; a null world or a non-array at Id gives 0
    /// living.
    /// </summary>
    public static PestCounts Read(JObject world, PestKind kind) => new()
    {
        Kind = kind,
        Living = (world?[kind.Id] as JArray)?.Count ?? 0,
        Meals = (int?)world?[kind.MealsField] ?? 0,
        Trampled = kind.TrampledField == null ? (int?)null : (int?)world?[kind.TrampledField] ?? 0,
        Shooed = kind.ShooedField == null ? (int?)null : (int?)world?[kind.ShooedField] ?? 0,
        Breaks = kind.BreaksField == null ? (int?)null : (int?)world?[kind.BreaksField] ?? 0,
    };

    // The same figures for every pest this site can have, in order.
    public static List<PestCounts> ReadAll(JObject world, SiteData site) =>
        PestKind.ForSite(site).Select(kind => Read(world, kind)).ToList();

    // Each figure with its label, in the order a line says them.
    public IEnumerable<(int number, string label)> Labeled()
    {
        // Living and meals always come first; goats yield these two pairs and cows all five, for
        // example (3, "cow tramples").
        yield return (Living, Kind.Many);
        yield return (Meals, Kind.One + " meals");
        if (Trampled is int trampled) yield return (trampled, Kind.One + " tramples");
        if (Shooed is int shooed) yield return (shooed, Kind.Many + " shooed");
        if (Breaks is int breaks) yield return (breaks, Kind.One + " fence breaks");
    }
}

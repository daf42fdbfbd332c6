/*
 * Shared enums for play: pick modes, tools, fence steps, shortcut contexts, verbs and focus verbs,
 * plus one field margin constant.
 */
using UnityEngine;
namespace Torlavex.Play
{
    public enum PlantPick
    {
        Only,
        Toggle,
        Species,
        AddSpecies
    }
    public enum Tool
    {
        Inspect, Plant, Fence, Fertilizer, Raze,
    }
    public enum DecorTool
    {
        Place, Edit
    }
    public enum FenceTouchTap
    {
        Aim, Build, Clear
    }
    public enum FenceStart
    {
        FromPost,
        FromHex,
        NothingSelected,
        SeveralSelected
    }
    public enum FenceMode
    {
        Connect,
        RemoveLine,
        RemovePost,
    }
    public enum OrchidHostKind
    {
        Tree,
        Stump,
        Holder,
        Wall
    }
    /// <summary>
    /// Members on one line still number in order, so FilterMenu, Dialog and Capture are 5, 6 and 7.
    /// </summary>
    public enum ShortcutContext
    {
        Site,
        Brush,
        FenceLine,
        Move,
        RazeConfirm,
        FilterMenu, Dialog, Capture,
        DevMenu,
        SeedBankHistory, Globe,
        ProjectPicker,
        HiddenInterface,
        Decor,
        Seated,
        Photo,
        TimelapseOverlay,
        GlobePicker,
        TorlavexFirstPerson,
        InspectionFirstPerson,
        Overview,
    }
    /// <summary>
    /// Verb and JobVerb overlap but do not line up: Raze is 5 here and 1 in JobVerb. Map between
    /// them by name, never by casting.
    /// </summary>
    public enum Verb
    {
        Plant,
        FenceAround,
        FenceLine,
        Fertilize,
        Collect,
        Raze,
        Shoo,
        Move,
        Brush,
        Follow,
        Delete,
        Fence,
    }
    public enum JobVerb
    {
        Plant,
        Raze,
        Fertilize,
        Fence,
        Collect,
        Delete,
        Unfence,
        Mend,
        Weed,
        PickSeed,
        Guard,
        Unguard,
        Mulch,
    }
    public enum SimilarMode
    {
        Species,GroundCover,WildGrass,BareSoil
    }
    public enum FocusVerb
    {
        RazePlant,
        SelectSpecies
    }
    /// <summary>
    /// Either is first and so the default, meaning shift is not considered.
    /// </summary>
    public enum ShiftUse
    {
        Either,
        Without,
        With
    }
    public static class SolderaField
    {
        public const float MarginMeters = 15f;
    }
}

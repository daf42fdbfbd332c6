/*
 * Holds a fixed lookup table from site building ids to their visual descriptions, built once from
 * a set of shared colour constants and per-building overrides. Callers pass an id to For and get
 * back either the matching Look or Look.None, so rendering code never has to handle a missing
 * entry itself. The table is read-only after static initialisation, and no other state is shared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World.Buildings;

public static class SiteLooks
{
    /// <summary>
    /// The null check comes first because Dictionary.TryGetValue throws on a null key. Unknown,
    /// misspelled or differently cased ids also fall through to Look.None, since the dictionary
    /// uses the default ordinal, case-sensitive string comparer.
    /// </summary>
    public static Look For(string id)
    {
        return id != null && Looks.TryGetValue(id, out Look look) ? look : Look.None;
    }

    /// <summary>
    /// These palette entries are reused by several buildings so matching structures stay
    /// consistent. The three-argument Color constructor leaves alpha at 1, so every colour here is
    /// fully opaque.
    /// </summary>
    static readonly Color White = new(0.87f, 0.86f, 0.81f);
    static readonly Color OffWhite = new(0.83f, 0.82f, 0.76f);
    static readonly Color LightRoof = new(0.80f, 0.81f, 0.79f);
    static readonly Color PodMetal = new(0.33f, 0.33f, 0.34f);
    static readonly Color ShingleBrown = new(0.42f, 0.34f, 0.27f);
    static readonly Color HouseFrame = new(0.33f, 0.27f, 0.19f);
    static readonly Color BarnBrown = new(0.52f, 0.44f, 0.37f);
    static readonly Color FrameBlack = new(0.13f, 0.13f, 0.12f);
    static readonly Color FrameBrown = new(0.27f, 0.21f, 0.16f);
    static readonly Color RustBrown = new(0.45f, 0.29f, 0.22f);
    static readonly Color Tan = new(0.82f, 0.75f, 0.61f);
    static readonly Color WeatheredConcrete = new(0.58f, 0.56f, 0.52f);
    static readonly Color ContainerBlue = new(0.20f, 0.27f, 0.38f);
    static readonly Color BarnRoof = new(0.58f, 0.60f, 0.62f);
    static readonly Color TankPaintGreen = new(0.30f, 0.47f, 0.45f);
    static readonly Color TankLid = new(0.25f, 0.40f, 0.38f);
    static readonly Color StainedWood = new(0.44f, 0.31f, 0.25f);
    static readonly Color ShedRoofGrey = new(0.56f, 0.52f, 0.49f);

    /// <summary>
    /// Any property an entry leaves out keeps the default from Look's own initialiser, so sparse
    /// entries such as PF-B12 rely on those defaults. Only PF-B09 sets Partner, and it names
    /// PF-B10, which has an entry of its own. The facing and direction vectors are written as
    /// roughly unit length; for example (-0.71, -0.71) has a length of about 1.004. A key that
    /// appears twice in this initialiser does not throw, because the indexer overwrites the earlier
    /// value.
    /// </summary>
    static readonly Dictionary<string, Look> Looks = new()
    {
        ["PF-B01"] = new Look { Style = "office", Photos = true, Wall = BarnBrown, Roof = BarnRoof, Trim = FrameBlack, Weathering = 0.2f, Yard = WeatheredConcrete, PropaneTank = true, WindowsLit = true },
        ["PF-B02"] = new Look { Style = "pump-shack", Wall = new Color(0.82f, 0.82f, 0.78f), Roof = new Color(0.88f, 0.88f, 0.86f), Weathering = 0.45f },
        ["PF-B04"] = new Look { Wall = new Color(0.17f, 0.22f, 0.33f), Weathering = 0.2f, Heimdal = true },
        ["PF-B13"] = new Look { Wall = White, Weathering = 0.4f },
        ["PF-B14"] = new Look { Wall = OffWhite, Weathering = 0.35f },
        ["PF-B15"] = new Look { Wall = White, Weathering = 0.30f },
        ["PF-B16"] = new Look { Wall = OffWhite, Weathering = 0.45f },
        ["PF-B17"] = new Look { Wall = White, Weathering = 0.35f },
        ["PF-B20"] = new Look { Wall = Tan, Weathering = 0.4f },
        ["PF-B09"] = new Look { Style = "pod", Photos = true, Wall = PodMetal, Roof = ShingleBrown, Trim = HouseFrame, Weathering = 0.2f, Partner = "PF-B10", SkylightCount = 2, SkylightFacing = new Vector2(-0.71f, -0.71f) },
        ["PF-B10"] = new Look { Style = "pod", Photos = true, Wall = PodMetal, Roof = ShingleBrown, Trim = HouseFrame, Weathering = 0.2f, SkylightCount = 3, SkylightFacing = new Vector2(-0.62f, 0.79f) },
        ["PF-B11"] = new Look { Style = "carport", Wall = new Color(0.60f, 0.49f, 0.38f), Roof = RustBrown, Trim = new Color(0.66f, 0.58f, 0.48f), Weathering = 0.14f },
        ["PF-B12"] = new Look { Wall = Tan, Roof = LightRoof },
        ["hoohui-water-tank"] = new Look { Wall = new Color(0.30f, 0.38f, 0.32f), Lid = new Color(0.55f, 0.56f, 0.55f), Weathering = 0.5f },
        ["ohia-lani-aerial-roof-01"] = new Look { Style = "container-pair", Wall = new Color(0.27f, 0.45f, 0.30f), Roof = new Color(0.90f, 0.91f, 0.89f), Weathering = 0.45f },
        ["kaiwiki-roof-east"] = new Look { Style = "baseyard-office", Wall = new Color(0.78f, 0.72f, 0.64f), Roof = new Color(0.70f, 0.36f, 0.34f), Weathering = 0.35f, FrontFacing = new Vector2(-0.87f, -0.49f) },
        ["kaiwiki-roof-south"] = new Look { Style = "garage", Wall = new Color(0.80f, 0.75f, 0.67f), Roof = new Color(0.76f, 0.47f, 0.45f), Weathering = 0.3f, FrontFacing = new Vector2(0.43f, -0.9f) },
        ["kaiwiki-roof-north"] = new Look { Style = "canopy-shelter", Roof = new Color(0.95f, 0.95f, 0.93f), Weathering = 0.2f },
        ["kaiwiki-roof-west-small"] = new Look { Style = "container", Wall = new Color(0.55f, 0.36f, 0.30f), Weathering = 0.60f },
        ["PF-T01"] = new Look { Style = "painted-tank", Wall = TankPaintGreen, Lid = TankLid },
        ["PF-T02"] = new Look { Style = "painted-tank", Wall = TankPaintGreen, Lid = TankLid },
        ["PF-T03"] = new Look { Style = "painted-tank", Wall = TankPaintGreen, Lid = TankLid },
        ["PF-S08"] = new Look { Style = "solar-deck", Wall = StainedWood, Roof = ShedRoofGrey, Trim = FrameBrown, PanelRunMeters = 16.2f, ShedMeters = 4.2f },
        ["backyard-house"] = new Look { Wall = new Color(0.72f, 0.75f, 0.52f), Roof = new Color(0.66f, 0.27f, 0.21f), Trim = new Color(0.90f, 0.89f, 0.84f), Weathering = 0.3f, LanaiMeters = 5.2f, LanaiToward = new Vector2(-1, 0), SolarRoofToward = new Vector2(0, 1), StringLights = true },
    };
}

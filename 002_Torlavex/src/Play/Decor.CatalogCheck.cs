/*
 * Validates a decoration catalogue decoded from JSON and range-checks the values stored on
 * placements. Read walks the items in source order and checks each key against the item's kind and
 * the keys already read. It throws FormatException at the first invalid value, so a catalogue is
 * either accepted whole or rejected. ConvexPolygon and HoldsPoint check item outlines and join
 * shapes, and every number check goes through IsInt. CameraCount walks a world's cells and counts
 * camera placements standing at time t, and CameraRefusal combines that count with the unlock
 * value to decide whether another camera may be placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;

namespace Torlavex.Play {
  // The decor catalog (7F-1) plus the standing predicate of the `decor` part.
  public static partial class Decor {
    // The catalogue from its decoded JSON (7F-18), checked key by key;
    // any invalid entry throws.
    public static (Dictionary<string, Entry>, List<Entry>) Read(JObject source) {
      long version;
      JArray items;
      // A null source gives a null format, so the short-circuit throws here before
      // source["version"] is ever indexed; any version but exactly 1 is rejected.
      if ((string)source?["format"] != "torlavex-decor-catalog" ||
          !IsInt(source["version"], out version) || version != 1 ||
          (items = source["items"] as JArray) == null) {
        throw new FormatException("Invalid decor catalog: format, version or items.");
      }
      // The dictionary and the list hold the same Entry objects: the dictionary for lookup by id,
      // the list for source order.
      var dict = new Dictionary<string, Entry>(StringComparer.Ordinal);
      var list = new List<Entry>();
      // The checks run in a fixed order because later ones use values derived earlier, such as
      // kind, attach, aboveGround, fcm, hosts, lifts, fitted, heightCm and clearn; reordering them
      // would read unset values.
      foreach (var item in items) {
        string id = item?["id"] is JValue jid && jid.Type == JTokenType.String
          ? (string)item["id"] : null;
        // A non-string id becomes null and fails ValidId, so the message then shows an empty id.
        if (!ValidId(id) || dict.ContainsKey(id)) {
          throw new FormatException(
            "Invalid or repeated decor catalog id " + id + ".");
        }
        string kind = item["kind"] is JValue jkind && jkind.Type == JTokenType.String
          ? (string)item["kind"] : null;
        if (kind != "decoration" && kind != "flower" && kind != "plant") {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid kind.");
        }
        string attach = item["attach"] is JValue jat && jat.Type == JTokenType.String
          ? (string)item["attach"] : null;
        // A flower must name ground or tree, and the other kinds must leave attach out entirely.
        if (kind == "flower" ? attach != "ground" && attach != "tree"
            : item["attach"] != null) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid attach.");
        }
        // Tree flowers and plants have no ground footprint, so footprintCm must be absent for them
        // and FootprintCm is stored as 0.
        bool aboveGround = kind == "flower" && attach == "tree" || kind == "plant";
        // On failure IsInt leaves fcm at 0, and for ground items the check below throws in that
        // case, so later uses of fcm only ever see 5 to 400.
        bool footprint = IsInt(item["footprintCm"], out long fcm);
        if (aboveGround
            ? item["footprintCm"] != null
            : !footprint || fcm < 5 || fcm > 400) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid footprintCm.");
        }
        if (!IsInt(item["palettes"], out long palettes) ||
            palettes < 1 || palettes > MaxPalettes) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid palettes.");
        }
        // retired may only be present as true, so Retired records only whether the key was
        // present.
        var retired = item["retired"];
        if (retired != null && (retired.Type != JTokenType.Boolean ||
            !(bool)retired)) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid retired.");
        }
        // The picker selects by weight: the table gives one weight per
        // palette, at least one of them positive.
        int[] weights = null;
        // Only ground flowers may carry palette weights, and any invalid weight is mapped to -1 so
        // a single Contains check catches it.
        bool multi = kind == "flower" && attach == "ground";
        if (item["paletteWeights"] != null) {
          weights = (item["paletteWeights"] as JArray)?.Select(weight =>
            IsInt(weight, out long value) && value >= 0 && value <= MaxPaletteWeight
              ? (int)value : -1).ToArray();
          // For example, palettes 3 accepts [0, 5, 1] but rejects [0, 0, 0] (no positive weight),
          // [1, 2] (wrong length) and [1, 2, 1001] (over 1000).
          if (!multi || weights == null || weights.Length != palettes ||
              weights.Contains(-1) || !weights.Any(weight => weight > 0)) {
            throw new FormatException(
              "Decor catalog item " + id + ": invalid paletteWeights.");
          }
        } else if (multi && palettes > 1 && retired == null) {
          // A ground flower with more than one palette needs weights unless it is retired; a
          // single palette needs none.
          throw new FormatException(
            "Decor catalog item " + id + ": invalid paletteWeights.");
        }
        // The ground a decoration paves, width and depth in centimetres
        // (7F-10).
        int[] pavedCm = null;
        if (item["pavedCm"] != null) {
          // The pattern variables pw and pd are definitely assigned only when the whole condition
          // is false, which is the only path that reaches the array below.
          if (kind != "decoration" || !(item["pavedCm"] is JArray paved) || paved.Count != 2
              || !IsInt(paved[0], out long pw) || pw < 1 || pw > 400
              || !IsInt(paved[1], out long pd) || pd < 1 || pd > 400) {
            throw new FormatException(
              "Decor catalog item " + id + ": invalid pavedCm.");
          }
          pavedCm = new[] { (int)pw, (int)pd };
        }
        string light = item["light"] is JValue jlight && jlight.Type == JTokenType.String
          ? (string)item["light"] : null;
        if (item["light"] != null && (kind != "decoration" ||
            (light != "lamp" && light != "spot"))) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid light.");
        }
        // The foot a decoration stands on (7F-13), by default its
        // footprint, and the three sizes it holds.
        long footCm = aboveGround ? 0 : fcm;
        // Only decorations may override the foot, and their footprint is already 5 to 400, so a
        // footprint of 50 allows a foot from 1 to 450.
        if (item["footCm"] != null &&
            (kind != "decoration" || !IsInt(item["footCm"], out footCm) ||
             footCm < 1 || footCm > fcm + 400)) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid footCm.");
        }
        int[] holds = null;
        if (item["holds"] != null) {
          holds = (item["holds"] as JArray)?.Select(size =>
            IsInt(size, out long value) && value >= 1 && value <= 1000
              ? (int)value : -1).ToArray();
          // A non-array gives null, and the three sizes must each be 1 to 1000.
          if (kind != "decoration" || holds == null || holds.Length != 3 ||
              holds.Contains(-1)) {
            throw new FormatException(
              "Decor catalog item " + id + ": invalid holds.");
          }
        }
        // What a decoration hosts (7F-16): two counts, together between
        // 1 and 16, and the soil depth where it hosts the first kind.
        int[] hosts = null;
        if (item["hosts"] != null) {
          hosts = (item["hosts"] as JArray)?.Select(count =>
            IsInt(count, out long value) && value >= 0 && value <= 16
              ? (int)value : -1).ToArray();
          // Each count is 0 to 16 and their sum is 1 to 16, so [0, 0] and [10, 7] fail while [16,
          // 0] passes.
          if (kind != "decoration" || hosts == null || hosts.Length != 2 ||
              hosts.Contains(-1) || hosts[0] + hosts[1] < 1 ||
              hosts[0] + hosts[1] > 16) {
            throw new FormatException(
              "Decor catalog item " + id + ": invalid hosts.");
          }
        }
        long soilCm = 0;
        if (item["soilCm"] != null) {
          // A soil depth makes sense only where the first hosted count is positive, and a hosts
          // key that failed above has already thrown.
          if (hosts == null || hosts[0] <= 0 ||
              !IsInt(item["soilCm"], out soilCm) || soilCm < 1 || soilCm > 1000) {
            throw new FormatException(
              "Decor catalog item " + id + ": invalid soilCm.");
          }
        }
        bool lifts = item["lifts"] != null;
        // lifts, like retired, is valid only as true, and only on decorations.
        if (lifts && (kind != "decoration" ||
            item["lifts"].Type != JTokenType.Boolean || !(bool)item["lifts"])) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid lifts.");
        }
        // What the legs sink into the ground (7F-15) and how far the
        // platform lifts above it (7F-16).
        long deepestCm = 0;
        // When lifts is set, deepestCm is required (0 to 30); otherwise it must be absent.
        if (lifts ? !IsInt(item["deepestCm"], out deepestCm) || deepestCm < 0 ||
                 deepestCm > MaxDeepestCm : item["deepestCm"] != null) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid deepestCm.");
        }
        // A lifting decoration without highestCm defaults to 60, and a non-lifting one keeps 0.
        long highestCm = lifts ? 60 : 0;
        if (item["highestCm"] != null) {
          if (!lifts || !IsInt(item["highestCm"], out highestCm)
              || highestCm < 0 || highestCm > MaxHighestCm) {
            throw new FormatException(
              "Decor catalog item " + id + ": invalid highestCm.");
          }
        }
        int[][] outlineCm = null;
        int[][][] legsCm = null;
        long heightCm = 0, clearCm = 0;
        bool fitted = item["outlineCm"] != null;
        // An outline is allowed only on ground items and must be a valid convex polygon; without
        // an outline, heightCm must be absent too.
        if (fitted ? aboveGround || (outlineCm = ConvexPolygon(item["outlineCm"])) == null
            : item["heightCm"] != null) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid outlineCm.");
        }
        if (fitted) {
          // When an outline is present, heightCm is required rather than optional.
          if (!IsInt(item["heightCm"], out heightCm) ||
              heightCm < 1 || heightCm > MaxHeightCm) {
            throw new FormatException(
              "Decor catalog item " + id + ": invalid heightCm.");
          }
        }
        bool clearn = item["clearCm"] != null;
        // Clearance needs a fitted decoration and must be below its height, so heightCm 100 allows
        // clearCm 1 to 99; legsCm is allowed only together with clearCm.
        if (clearn ? kind != "decoration" || !fitted ||
            !IsInt(item["clearCm"], out clearCm) || clearCm < 1 ||
            clearCm >= heightCm : item["legsCm"] != null) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid clearCm.");
        }
        // Each leg has its own convex shape (7F-14).
        if (clearn) {
          // Legs are required once clearance is given: one to eight shapes, each a valid convex
          // polygon.
          if (!(item["legsCm"] is JArray jlegs) || jlegs.Count < 1 ||
              jlegs.Count > MaxLegs ||
              !(legsCm = jlegs.Select(ConvexPolygon).ToArray()).All(leg => leg != null)) {
            throw new FormatException(
              "Decor catalog item " + id + ": invalid legsCm.");
          }
        }
        // How it joins its neighbour (7F-25).
        Joining joining = null;
        // ReadConnects returns null for any invalid join, including a join on a non-decoration or
        // on an item without an outline.
        if (item["connects"] != null &&
            (joining = ReadConnects(item["connects"], kind, outlineCm,
              clearn)) == null) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid connects.");
        }
        // How long a flower stays in bloom, for how many years, and in
        // which month (7F-19): the season is a month from 1 to 12,
        // required with a lifespan.
        long bloomMonths = 0, lifeYears = 0, bloomSeason = 0;
        // bloomMonths is allowed only on ground flowers, whereas lifeYears below allows any
        // flower.
        if (item["bloomMonths"] != null &&
            (kind != "flower" || attach != "ground" ||
             !IsInt(item["bloomMonths"], out bloomMonths) || bloomMonths < 1 ||
             bloomMonths > MaxBloomMonths)) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid bloomMonths.");
        }
        if (item["lifeYears"] != null &&
            (kind != "flower" || !IsInt(item["lifeYears"], out lifeYears) ||
             lifeYears < 1 || lifeYears > MaxLifeYears)) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid lifeYears.");
        }
        // bloomSeason is required when lifeYears is present, and when given alone it must still be
        // a valid month, so it cannot appear without being checked.
        if ((item["lifeYears"] != null || item["bloomSeason"] != null) &&
            (kind != "flower" || !IsInt(item["bloomSeason"], out bloomSeason) ||
             bloomSeason < 1 || bloomSeason > 12)) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid bloomSeason.");
        }
        // Whether goats eat the flower or skip it.
        string goats = item["goats"] is JValue jgoats && jgoats.Type == JTokenType.String
          ? (string)item["goats"] : null;
        // A non-string goats value becomes null and so fails unless the key is absent.
        if (item["goats"] != null &&
            (kind != "flower" || (goats != "eat" && goats != "skip"))) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid goats.");
        }
        Dictionary<string, int> classes = null;
        // Plants must have a stageCaps object whose names are valid ids and whose values are 1 to
        // 4; every other kind must leave it out.
        if (kind != "plant" && item["stageCaps"] != null ||
            kind == "plant" && (!(item["stageCaps"] is JObject jcaps) ||
            !jcaps.Properties().All(cap => ValidId(cap.Name) && IsInt(cap.Value, out long rule) && rule >= 1 && rule <= MaxStageCap))) {
          throw new FormatException(
            "Decor catalog item " + id + ": invalid stageCaps.");
        }
        if (kind == "plant") {
          // The cast cannot fail here, because the check above already proved every value a whole
          // number from 1 to 4.
          classes = ((JObject)item["stageCaps"]).Properties().ToDictionary(
            cap => cap.Name, cap => (int)(long)cap.Value, StringComparer.Ordinal);
        }
        // How tall it stands where its breeding ground covers it (7E-18).
        long soilStageCap = 0;
        if (item["soilStageCap"] != null) {
          // Like soilCm, this cap needs a positive first hosted count.
          if (hosts == null || hosts[0] <= 0 ||
              !IsInt(item["soilStageCap"], out soilStageCap)
              || soilStageCap < 1 || soilStageCap > MaxStageCap) {
            throw new FormatException(
              "Decor catalog item " + id + ": invalid soilStageCap.");
          }
        }
        // SoilStageCap stays null when absent, so it is kept apart from any set value, while the
        // numeric fields left unset are stored as 0.
        var entry = new Entry { StageCaps = classes, SoilStageCap = item["soilStageCap"] == null ? (int?)null : (int)soilStageCap, Connects = joining, BloomMonths = (int)bloomMonths,
          LifeYears = (int)lifeYears, BloomSeason = (int)bloomSeason,
          OutlineCm = outlineCm, HeightCm = fitted ? (int?)heightCm : null,
          ClearCm = clearn ? (int?)clearCm : null, LegsCm = legsCm, Lifts = lifts,
          DeepestCm = (int)deepestCm, HighestCm = (int)highestCm, FootCm = (int)footCm,
          Holds = holds, Hosts = hosts, SoilCm = (int)soilCm, Id = id, Kind = kind,
          Attach = kind == "flower" ? attach : null,
          FootprintCm = aboveGround ? 0 : (int)fcm, Palettes = (int)palettes,
          PaletteWeights = weights, Retired = retired != null, PavedCm = pavedCm, Light = light };
        // Duplicates were rejected above, so this assignment never overwrites an entry.
        dict[id] = entry;
        list.Add(entry);
      }
      return (dict, list);
    }

    // Whether a point is within a convex polygon, edges included.
    private static bool HoldsPoint(int[][] poly, int[] p) {
      // Each vertex must lie on the left of, or on, every directed edge, which holds for the
      // counter-clockwise polygons ConvexPolygon accepts. For the square
      // (0,0),(10,0),(10,10),(0,10), the point (5,-1) gives 10*(-1)-0*5 = -10 on the first edge
      // and is outside.
      for (int i = 0; i < poly.Length; i++) {
        int[] a = poly[i], b = poly[(i + 1) % poly.Length];
        // The long casts make the products exact for any int coordinates, not just those within
        // ±400.
        if ((long)(b[0] - a[0]) * (p[1] - a[1]) - (long)(b[1] - a[1]) * (p[0] - a[0]) < 0) {
          return false;
        }
      }
      return true;
    }

    // How a decoration draws where it joins another (7F-25): a kind, a
    // convex outline and, for a frame, its legs, all drawn inside the
    // decoration's own outline.
    private static Joining ReadConnects(JToken token, string kind, int[][] outline,
      bool frame) {
      // Returns null on any invalid part, and Read turns that null into an exception.
      if (!(token is JObject jsaid) || kind != "decoration" || outline == null) {
        return null;
      }
      string said = jsaid["kind"] is JValue jsaidKind && jsaidKind.Type == JTokenType.String
        ? (string)jsaid["kind"] : null;
      int[][] shape;
      if (!ValidId(said) ||
          (shape = ConvexPolygon(jsaid["outlineCm"])) == null) {
        return null;
      }
      int[][][] legs = null;
      // A frame, meaning an item with clearance, must give joined legs; an item without clearance
      // must not.
      if (frame ? !(jsaid["legsCm"] is JArray jlegs && jlegs.Count >= 1 && jlegs.Count <= MaxLegs &&
            (legs = jlegs.Select(ConvexPolygon).ToArray()).All(leg => leg != null))
          : jsaid["legsCm"] != null) {
        return null;
      }
      // The joined outline and every joined leg vertex must lie inside the decoration's own
      // outline.
      var across = legs != null ? legs.Prepend(shape) : new[] { shape };
      foreach (var picture in across) {
        foreach (var vertex in picture) {
          if (!HoldsPoint(outline, vertex)) { return null; }
        }
      }
      return new Joining { Kind = said, OutlineCm = shape, LegsCm = legs };
    }

    // A convex polygon (7F-17): 3 to 16 vertices with coordinates within
    // ±400, each a strict left turn from its neighbours, and the vertical
    // direction changing at most twice so the outline winds only once.
    private static int[][] ConvexPolygon(JToken token) {
      // Coordinates within ±400 keep every difference within 800, so the products below cannot
      // overflow.
      if (!(token is JArray jpolygon) || jpolygon.Count < 3 || jpolygon.Count > 16) {
        return null;
      }
      int[][] poly = new int[jpolygon.Count][];
      for (int i = 0; i < jpolygon.Count; i++) {
        if (!(jpolygon[i] is JArray jvertex) || jvertex.Count != 2 ||
            !IsInt(jvertex[0], out long x) || !IsInt(jvertex[1], out long y) ||
            Math.Abs(x) > 400 || Math.Abs(y) > 400) {
          return null;
        }
        poly[i] = new[] { (int)x, (int)y };
      }
      int turns = 0;
      for (int i = 0; i < poly.Length; i++) {
        int[] p0 = poly[i], p1 = poly[(i + 1) % poly.Length], p2 = poly[(i + 2) % poly.Length];
        // The cross product of p0 to p1 and p0 to p2 must be strictly positive, so points that run
        // straight on or turn right reject the polygon, and the vertices must run
        // counter-clockwise.
        if ((long)(p1[0] - p0[0]) * (p2[1] - p0[1]) -
            (long)(p1[1] - p0[1]) * (p2[0] - p0[0]) <= 0) {
          return null;
        }
        // A change in the sign of the vertical step counts as a turn, except where the next step
        // is flat. For the triangle (0,0),(10,0),(0,10) the steps 0, +10 and -10 give two turns,
        // so it is accepted, while a star that winds twice turns more often.
        if (Math.Sign(p1[1] - p0[1]) != Math.Sign(p2[1] - p1[1]) && p2[1] != p1[1]) {
          turns++;
        }
      }
      return turns <= 2 ? poly : null;
    }

    // A composed lighting (7F-37): one to twelve squares, each a colour
    // index from 0 to 9.
    public static bool ValidLightColors(JToken colors) {
      // The upper bound comes from LightSquares rather than a fixed number.
      if (!(colors is JArray jcolors) || jcolors.Count < 1 || jcolors.Count > LightSquares) {
        return false;
      }
      foreach (var color in jcolors) {
        if (!IsInt(color, out long value) || value < 0 || value >= 10) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// A spot index from 0 to 15.
    /// </summary>
    private static bool ValidSpot(JToken spot) {
      return IsInt(spot, out long value) && value >= 0 && value < MaxSpots;
    }

    // An up value, a whole number between 1 and 244.
    private static bool ValidUp(JToken up) {
      return IsInt(up, out long value) && value >= 1 && value <= OrchidHighestCm;
    }

    /// <summary>
    /// A fine yaw step from -50 to 49, one hundred values.
    /// </summary>
    private static bool ValidYawFine(JToken token) {
      return IsInt(token, out long value) && value >= YawFineLowest && value <= YawFineHighest;
    }

    /// <summary>
    /// A fine up step from -5 to 4, ten values.
    /// </summary>
    private static bool ValidUpFine(JToken token) {
      return IsInt(token, out long value) && value >= UpFineLowest && value <= UpFineHighest;
    }

    // The spin, in tenths of a degree from 0 to 359.9 (7G-26).
    private static bool ValidSpin(JToken token) {
      return IsInt(token, out long value) && value >= 0 && value <= SpinHighest;
    }

    // How long a removal plays before the decoration has gone, in
    // milliseconds, from none to thirty seconds (7F-35).
    private static bool ValidOut(JToken token) {
      return IsInt(token, out long value) && value >= 0 && value <= FadeMs;
    }

    // The level, in whole centimetres from the terrain plane (7F-31),
    // between the deepest and the highest the decoration allows.
    private static bool ValidLift(JToken lift, int deepestCm, int highestCm) {
      // For deepestCm 20 and highestCm 60, levels from -20 to 60 pass.
      return IsInt(lift, out long value) && value >= -deepestCm &&
        value <= highestCm && value % 1 == 0;
    }

    // The level a lifting decoration stands at now (7F-43): never above
    // its highest, whatever level was stored. Anything else keeps the
    // level it was given.
    public static int StandingLiftCm(string id, int lift) {
      // Only the upper end is clamped: with HighestCm 60, a stored 90 becomes 60 while -10 is
      // returned unchanged, and so is any unknown or null id.
      return id != null && Catalog.TryGetValue(id, out Entry entry) && entry.Lifts && lift > entry.HighestCm
        ? entry.HighestCm : lift;
    }

    // A variant (7E-14), from 0 to 15.
    private static bool ValidVariant(JToken variant) {
      return IsInt(variant, out long value) && value >= 0 && value < VariantLimit;
    }

    // A lean, in whole degrees from -30 to 90 (7G-26).
    private static bool ValidTilt(JToken tilt) {
      return IsInt(tilt, out long value) && value >= TiltMin && value <= TiltMax;
    }

    // A placement's camera fields (7F-36): pitch from -80 to 85, fov
    // from 10 to 90, the others from 0 to 23.
    private static bool ValidCameraField(string key, JToken token) {
      // For example, pitch -80 and fov 10 pass, pitch 86 and fov 9 fail, and any other key accepts
      // 0 to 23.
      return IsInt(token, out long value) && (key == "pitch" ? value >= PitchMin && value <= PitchMax
        : key == "fov" ? value >= FovMin && value <= FovMax : value >= HourMin && value <= HourMax);
    }

    /// <summary>
    /// On the camera item, a missing or undefined field fails only when required and a present
    /// field must be valid; on any other item every camera key must be absent.
    /// </summary>
    private static bool ValidCameraFields(JObject fields, string id, bool required) {
      return id == CameraItem
        ? CameraKeys.All(key => fields[key] == null || fields[key].Type == JTokenType.Undefined ? !required
          : ValidCameraField(key, fields[key]))
        : CameraKeys.All(key => fields[key] == null || fields[key].Type == JTokenType.Undefined);
    }

    /// <summary>
    /// Counts camera placements standing at time t across all cells, and returns 0 when the world
    /// has no cells.
    /// </summary>
    public static int CameraCount(JToken world, long t, string siteId) {
      var cells = WorldCells.Of(world);
      if (cells == null) { return 0; }
      int count = 0;
      foreach (string id in cells.Ids) {
        var cell = WorldCells.EntryOf(world, id);
        // The verdict for each cell entry is computed once by the callback and looked up
        // afterwards; a cell whose verdict is NoCamera is skipped without reading its hex.
        if (cell != null && camerasByEntry.GetValue(cell,
            entry => entry.Leaf.MayHaveDecor && Items(entry.Leaf.Leaf).Any(item => (string)item["item"] == CameraItem) ? SomeCamera : NoCamera) == NoCamera) { continue; }
        var hex = WorldCells.Hex(world, id);
        if (!(hex is JObject hexObj) || hexObj["decor"] == null) { continue; }
        // The lives value is read once per cell and shared by every item checked in it.
        uint lives = Lives(world, id);
        foreach (var item in Items(hexObj)) {
          if ((string)item["item"] == CameraItem && Stands(hexObj, item, t, siteId, lives)) {
            count++;
          }
        }
      }
      return count;
    }

    /// <summary>
    /// Unlocked only when the configured value exists and is positive; zero or a missing key keeps
    /// it locked.
    /// </summary>
    public static bool CameraUnlocked(JToken world) {
      return GameplayConfig.WorldValues(world).TryGetValue(CameraUnlockKey, out long value) && value > 0;
    }

    /// <summary>
    /// A null result means placement may go ahead, and any other item id is never refused here.
    /// </summary>
    public static string CameraRefusal(JToken world, string itemId, long t, string siteId) {
      if (itemId != CameraItem) { return null; }
      if (!CameraUnlocked(world)) { return "timelapse-locked"; }
      // The limit is five: with four cameras standing a fifth is allowed, and with five the next
      // is refused.
      return CameraCount(world, t, siteId) < CameraLimit ? null : "decor-camera-limit";
    }

    // The form of a catalogued id: 1 to 48 lowercase letters, digits or
    // hyphens.
    public static bool ValidId(string id) {
      // The check is by character code, so uppercase letters, underscores and non-ASCII characters
      // are rejected.
      return !string.IsNullOrEmpty(id) && id.Length <= 48 &&
        id.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-');
    }

    // A whole number in JSON: the double a decode keeps gives it back only
    // where it is exact (7G-15).
    public static bool IsInt(JToken token, out long value) {
      value = 0;
      // Only integer tokens pass, so 3.0, "3" and true are all rejected.
      if (!(token is JValue jvalue) || jvalue.Type != JTokenType.Integer) {
        return false;
      }
      try {
        // Any exception from the conversion counts as not a whole number.
        value = Convert.ToInt64(jvalue.Value);
      } catch (Exception) {
        return false;
      }
      // The bound is 2^53 - 1, the largest run of integers a double holds exactly; 2^53 itself is
      // rejected even though value already holds it.
      return value >= -((1L << 53) - 1) && value <= (1L << 53) - 1;
    }

    // The decoration entries of a hex state, in stored order (7F-2).
    public static IEnumerable<JObject> Items(JToken state) {
      // A missing decor object or items array gives an empty sequence, and non-object entries are
      // skipped.
      return (state?["decor"]?["items"] as JArray)?.OfType<JObject>()
        ?? Enumerable.Empty<JObject>();
    }

    // The entries that stand there at time t (7F-8, 7F-5).
    public static IEnumerable<JObject> StandingItems(JToken state, long t,
                                                     string siteId, uint lives) {
      // The filter runs lazily, so each enumeration calls Stands again.
      return Items(state).Where(item => Stands(state, item, t, siteId, lives));
    }

    // Whether a placement is mounted on a tree instead of the ground
    // (7F-5).
    public static bool OnTree(JObject item) {
      // Any tree key counts, whatever it holds.
      return item["tree"] != null;
    }

    // The tree with the given id in a hex state, if it still stands
    // there (7F-5).
    private static JObject LivingTree(JToken state, string id) {
      // Returns the first tree with a matching id, or null when the state, the trees array or a
      // match is missing.
      return (state?["plants"]?["trees"] as JArray)
        ?.OfType<JObject>().FirstOrDefault(tree => (string)tree["id"] == id);
    }
  }
}

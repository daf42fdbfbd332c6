/*
 * Decides whether a decor piece may stand at a spot and re-seats pieces that stand on other
 * pieces. Callers reach the checks through SpotRefusal: it builds the piece's body and returns the
 * first refusal code, or null when the spot is allowed. Collision runs in two stages. Obstacles
 * gathers only the nearby items, trees and stumps in the same floor-and-holder layer, using a
 * cheap square prefilter (EdgesOf, Beyond). BodiesMeet then applies the exact prism test (Meets,
 * Apart). The snapping and stacking helpers share HoldsOf, FootOn and the "on" chain of item
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play;

public static partial class Decor
{
  // Separating-axis test on two convex footprints: true when some edge normal
  // of either polygon keeps their projections apart.
  private static bool Apart(long[][] a, long[][] b)
  {
    // Tries every edge normal of both polygons as a candidate axis; one axis whose projections do
    // not overlap is enough to prove the shapes apart.
    foreach (long[][] poly in new[] { a, b })
    {
      for (int i = 0; i < poly.Length; i++)
      {
        long[] from = poly[i];
        // The modulo closes the polygon, so the last vertex pairs with the first.
        long[] to = poly[(i + 1) % poly.Length];
        long normalX = to[1] - from[1];
        long normalZ = from[0] - to[0];
        // Repeated vertices give a zero normal, which separates nothing, so they are skipped.
        if (normalX == 0L && normalZ == 0L)
          continue;
        long minA = long.MaxValue;
        long maxA = long.MinValue;
        long minB = long.MaxValue;
        long maxB = long.MinValue;
        foreach (long[] point in a)
        {
          long projected = point[0] * normalX + point[1] * normalZ;
          if (projected < minA)
            minA = projected;
          if (projected > maxA)
            maxA = projected;
        }
        foreach (long[] point in b)
        {
          long projected = point[0] * normalX + point[1] * normalZ;
          if (projected < minB)
            minB = projected;
          if (projected > maxB)
            maxB = projected;
        }
        // Touching counts as apart: two squares spanning 0..1 and 1..2 give maxA equal to minB on
        // the shared edge's normal, so shapes that only share an edge never collide.
        if (maxA <= minB || maxB <= minA)
          return true;
      }
    }
    // No axis separated the shapes, so the footprints overlap.
    return false;
  }

  /// <summary>
  /// Two bodies meet when some pair of prisms overlaps both in height, with strict bounds so
  /// stacked prisms only touch, and in plan.
  /// </summary>
  private static bool Meets(Prism[] a, Prism[] b)
  {
    foreach (Prism first in a)
      foreach (Prism second in b)
        if (first.Low < second.High && second.Low < first.High && !Apart(first.Poly, second.Poly))
          return true;
    return false;
  }

  private static bool BodiesMeet(Body a, Body b)
  {
    // When either body is not a wall, the solids must meet. Two bodies of the same non-null Kind
    // also need their Cut prisms to meet, so such pieces can overlap in their solids without
    // colliding.
    if (a.Wall is null || b.Wall is null)
      return Meets(a.Solid, b.Solid) &&
        (a.Kind is null || !string.Equals(a.Kind, b.Kind, StringComparison.Ordinal) || Meets(a.Cut, b.Cut));
    return WallsMeet(a, b);
  }

  /// <summary>
  /// Bounds the footprint by the largest |x|+|z| of any vertex. That Manhattan sum is never less
  /// than the vertex's larger coordinate, so a square of this half-size always covers the prisms.
  /// The factor 10 matches the x*10 scale Obstacles uses for item centres.
  /// </summary>
  private static long ReachOf(Prism[] solid)
  {
    long reach = 0L;
    foreach (Prism prism in solid)
      foreach (long[] point in prism.Poly)
        reach = Math.Max(reach, 10L * (Math.Abs(point[0]) + Math.Abs(point[1])));
    return reach;
  }

  private static long? ItemReach(JObject item)
  {
    // Sown pieces share one fixed reach; items missing from the catalog return null, and Obstacles
    // then drops them.
    if (Sown(item))
      return SownReach;
    string name = (string)item["item"];
    if (name is null || !Catalog.TryGetValue(name, out Entry entry))
      return null;
    // When the entry has no Reach yet, it is derived from the entry's solid via ReachOf.
    if (entry.Reach is null)
      entry.Reach = ReachOf(SolidOf(entry, false));
    return entry.Reach;
  }

  // Per prism: each edge normal with the prism's own projected extent on it.
  private static long[][][] EdgesOf(Prism[] near)
  {
    // Each row is {normalX, normalZ, min, max}: the prism's own extent along that normal. Beyond
    // can then test many points without recomputing the extents.
    var edges = new long[near.Length][][];
    for (int p = 0; p < near.Length; p++)
    {
      long[][] poly = near[p].Poly;
      var list = new List<long[]>();
      for (int i = 0; i < poly.Length; i++)
      {
        long[] from = poly[i];
        long[] to = poly[(i + 1) % poly.Length];
        long normalX = to[1] - from[1];
        long normalZ = from[0] - to[0];
        if (normalX == 0L && normalZ == 0L)
          continue;
        long min = long.MaxValue;
        long max = long.MinValue;
        foreach (long[] point in poly)
        {
          long projected = point[0] * normalX + point[1] * normalZ;
          if (projected < min)
            min = projected;
          if (projected > max)
            max = projected;
        }
        list.Add(new[] { normalX, normalZ, min, max });
      }
      edges[p] = list.ToArray();
    }
    return edges;
  }

  // True when a square of half-size reach around (x, z) is clear of every prism.
  private static bool Beyond(long[][][] edges, long x, long z, long reach)
  {
    // This test uses only the prism's normals and never the square's own axes. A false result
    // therefore means "maybe near", and the caller keeps that obstacle for the exact test. With no
    // prisms at all, every point counts as beyond.
    foreach (long[][] prism in edges)
    {
      bool separated = false;
      foreach (long[] edge in prism)
      {
        long normalX = edge[0];
        long normalZ = edge[1];
        // The sign of each normal component picks the square corner that projects lowest or
        // highest. Example: normal (2, -1), centre (100, 0), reach 10 gives low = 2*90 - 1*10 =
        // 170 and high = 2*110 - 1*(-10) = 230.
        long low = normalX * (normalX > 0L ? x - reach : x + reach) + normalZ * (normalZ > 0L ? z - reach : z + reach);
        long high = normalX * (normalX > 0L ? x + reach : x - reach) + normalZ * (normalZ > 0L ? z + reach : z - reach);
        if (edge[3] <= low || high <= edge[2])
        {
          separated = true;
          break;
        }
      }
      if (!separated)
        return false;
    }
    return true;
  }

  /// <summary>
  /// Collects the bodies that could collide with near. Items are kept only when they share near's
  /// floor and holder, with null matching null for the plain ground. An item is dropped when it is
  /// the moving piece, has no position, hangs on a tree, or has faded. Items that fail the reach
  /// prefilter are dropped as well.
  /// </summary>
  private static List<Body> Obstacles(JToken state, long t, string siteId, uint lives, SiteData site, long? skip, long? floor, long? on, Body near)
  {
    var bodies = new List<Body>();
    // Edges are computed once from near and reused for every candidate below.
    long[][][] edges = EdgesOf(near.Solid);
    Dictionary<long, long> carried = null;
    foreach (JObject item in Items(state))
    {
      if (skip.HasValue && (long?)item["n"] == skip)
        continue;
      if (item["x"] is null || OnTree(item))
        continue;
      // An item on a different floor or on a different holder lives in a separate layer and cannot
      // block.
      if ((long?)item["floor"] != floor || (long?)item["on"] != on)
        continue;
      if (item["plantedAt"] is not null && Faded(item, t, lives))
        continue;
      if (item["path"] is not null)
      {
        (long wallX, long wallZ, long wallReach) = DecorWall.Reach(
          DecorWall.Points((long)item["x"], (long)item["z"], item["path"]),
          DecorWall.Height(item));
        if (Beyond(edges, wallX, wallZ, wallReach))
          continue;
      }
      else
      {
        // An unknown item has no reach, so the pattern test fails and the item is skipped rather
        // than given a body.
        if (ItemReach(item) is not long reach ||
            Beyond(edges, (long)item["x"] * 10L, (long)item["z"] * 10L, reach))
          continue;
      }
      // CarriedOver is computed at most once, and only when some item passes every filter.
      carried ??= CarriedOver(state);
      bodies.Add(ItemBody(item, OverOf(carried, (long)item["n"])));
    }
    // A piece on a holder is checked only against other pieces on that same holder; trees and
    // stumps stand on the ground.
    if (on.HasValue)
      return bodies;

    IEnumerable<JObject> trees = (state?["plants"]?["trees"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
    foreach (JObject tree in trees)
    {
      // Trees need finite numeric coordinates; anything else is skipped rather than placed at a
      // default spot.
      if (tree["position"] is not JObject position ||
          position["x"]?.Type is not (JTokenType.Integer or JTokenType.Float) ||
          position["z"]?.Type is not (JTokenType.Integer or JTokenType.Float))
        continue;
      double x = (double)position["x"];
      double z = (double)position["z"];
      if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(z) || double.IsInfinity(z))
        continue;
      long treeX = RoundJs(x * 100d);
      long treeZ = RoundJs(z * 100d);
      // Metres become centimetres, then take the x10 scale; 300 is the 30 cm trunk radius on that
      // scale.
      if (!Beyond(edges, treeX * 10L, treeZ * 10L, 300L))
        bodies.Add(TrunkBody(treeX, treeZ, TrunkCm));
    }

    foreach (JObject dead in FallenTrees.DeadTrees(state))
    {
      FallenTrees.Phase phase = FallenTrees.PhaseAt(FallenTrees.TimesOf(dead, siteId), t);
      // Only the default phase, Snag and Trunk still block. In every other phase the dead tree
      // leaves no obstacle.
      if (phase != default(FallenTrees.Phase) && phase != FallenTrees.Phase.Snag && phase != FallenTrees.Phase.Trunk)
        continue;
      var position = dead["position"] as JObject;
      // A missing position falls back to the origin instead of skipping the stump.
      long stumpX = RoundJs(((double?)position?["x"] ?? 0d) * 100d);
      long stumpZ = RoundJs(((double?)position?["z"] ?? 0d) * 100d);
      // Stumps never get a radius below the 30 cm used for living trunks.
      long radius = Math.Max(TrunkCm, FallenTrees.StumpTopRadiusCm(dead, site));
      if (!Beyond(edges, stumpX * 10L, stumpZ * 10L, radius * 10L))
        bodies.Add(TrunkBody(stumpX, stumpZ, radius));
    }
    return bodies;
  }

  private static bool SpotTaken(JToken state, Body near, long t, string siteId, uint lives, SiteData site, long? skip = null, long? floor = null, long? on = null) =>
    Obstacles(state, t, siteId, lives, site, skip, floor, on, near).Any(other => BodiesMeet(near, other));

  // A turn is blocked only by what the turned body hits and the current one does not.
  private static bool TurnMeets(JToken state, JObject item, Entry entry, int yaw, long t, string siteId, uint lives, SiteData site)
  {
    // Both bodies use the same carried-over value and position, so yaw is the only difference
    // between them.
    long over = OverOf(CarriedOver(state), (long)item["n"]);
    long x = (long)item["x"];
    long z = (long)item["z"];
    Body now = BodyOf(entry, over, x, z, (int)(long)item["yaw"]);
    Body turned = BodyOf(entry, over, x, z, yaw);
    // The obstacle search uses the turned body, and the item itself is skipped by its number.
    // Contacts that already exist are then filtered out, so a piece already overlapping something
    // can still turn.
    return Obstacles(state, t, siteId, lives, site, (long)item["n"], (long?)item["floor"], (long?)item["on"], turned)
      .Any(other => BodiesMeet(turned, other) && !BodiesMeet(now, other));
  }

  internal static long CenterCm(double exact) => RoundJs(exact * 100d);

  /// <summary>
  /// Returns null when the floor can hold a foot of radius r centred at (x, z), or else a refusal
  /// code. The centre must be exactly on that floor level. Eight points on the rim, at 45-degree
  /// steps, must each have some level. Every one of those points must also have a level within the
  /// tolerance.
  /// </summary>
  private static string FloorRefusal(Tops tops, SiteData.Cell cell, long x, long z, long r, long floor)
  {
    long centerX = CenterCm(cell.ExactX) + x;
    long centerZ = CenterCm(cell.ExactZ) + z;
    if (tops is null || !tops.At(centerX, centerZ).Contains(floor))
      return "decor-no-surface";
    // 7071/10000 approximates cos 45°. Example r = 50: diagonal = 35 and allowed = 1 + 450/100 =
    // 5, so each rim point needs a level within 5 of floor.
    long diagonal = r * 7071L / 10000L;
    long allowed = 1L + r * 9L / 100L;
    bool steep = false;
    foreach ((long dx, long dz) in new[]
    {
      (r, 0L), (diagonal, diagonal), (0L, r), (-diagonal, diagonal),
      (-r, 0L), (-diagonal, -diagonal), (0L, -r), (diagonal, -diagonal)
    })
    {
      IReadOnlyList<long> levels = tops.At(centerX + dx, centerZ + dz);
      // A rim point with no surface refuses at once, even when an earlier point already marked the
      // spot as steep.
      if (levels.Count == 0)
        return "decor-no-room";
      if (!levels.Any(level => Math.Abs(level - floor) <= allowed))
        steep = true;
    }
    // Steepness is reported only after all eight rim points have a surface.
    return steep ? "decor-too-steep" : null;
  }

  public static long NearestFloor(Tops tops, SiteData.Cell cell, long x, long z, long level)
  {
    long nearest = level;
    long distance = long.MaxValue;
    // Returns the level at the spot closest to the requested one. Ties keep the first found, and
    // with no levels the request comes back unchanged.
    foreach (long top in tops.At(CenterCm(cell.ExactX) + x, CenterCm(cell.ExactZ) + z))
    {
      if (Math.Abs(top - level) < distance)
      {
        nearest = top;
        distance = Math.Abs(top - level);
      }
    }
    return nearest;
  }

  /// <summary>
  /// Moves a requested point onto the holder's top so that a foot of radius r fits. When the holder
  /// holds nothing, the point goes to the holder's own origin. Walls use SnapOntoWall.
  /// </summary>
  public static (long, long) SnapOntoHolder(JToken holder, double x, double z, long r)
  {
    long holderX = (long)holder["x"];
    long holderZ = (long)holder["z"];
    int[] holds = HoldsOf(holder);
    if (holds is null)
      return (holderX, holderZ);
    if (holder["path"] is not null)
      return SnapOntoWall(holder, holds, x, z, r);

    int yaw = (int)(long)holder["yaw"];
    // The YawSine results are scaled down by 1e7; the value at yaw + 90 serves as the cosine.
    double sin = YawSine(yaw) / 1e7;
    double cos = YawSine((yaw + 90) % 360) / 1e7;
    double dx = x - holderX;
    double dz = z - holderZ;
    double limitAlong = Math.Max(0L, holds[0] - r);
    double limitAcross = Math.Max(0L, holds[1] - r);
    // The offset is rotated into the holder's frame and each axis is clamped to the half-extent
    // minus r, never below 0. Example: holds[0] = 40 and r = 10 clamp along to ±30. The point is
    // then rotated back to world coordinates.
    double along = Math.Clamp(dx * cos + dz * sin, -limitAlong, limitAlong);
    double across = Math.Clamp(dx * sin - dz * cos, -limitAcross, limitAcross);
    double targetX = holderX + along * cos + across * sin;
    double targetZ = holderZ + along * sin - across * cos;
    long baseX = (long)Math.Floor(targetX);
    long baseZ = (long)Math.Floor(targetZ);
    (long, long)? best = null;
    double bestDistance = double.MaxValue;
    // Example: target (12.4, 7.8) tries (12,7), (12,8), (13,7) and (13,8). The nearest one that
    // FootOn accepts wins, so rounding the target never pushes the foot off the top.
    for (int i = 0; i <= 1; i++)
    {
      for (int j = 0; j <= 1; j++)
      {
        long candidateX = baseX + i;
        long candidateZ = baseZ + j;
        double distance = (candidateX - targetX) * (candidateX - targetX) + (candidateZ - targetZ) * (candidateZ - targetZ);
        if (distance < bestDistance && FootOn(holder, holds, candidateX, candidateZ, r))
        {
          best = (candidateX, candidateZ);
          bestDistance = distance;
        }
      }
    }
    // When no corner fits, the holder's origin is the fallback.
    return best ?? (holderX, holderZ);
  }

  private static int[] HoldsOf(JToken item)
  {
    // Gives the holder extents [along, across, height], or null for pieces that cannot hold.
    // Unplaced items and items on trees never hold.
    if (item["x"] is null || item["tree"] is not null)
      return null;
    if (item["path"] is not null)
      return DecorWall.Holds(DecorWall.Height(item));
    return Catalog.TryGetValue((string)item["item"] ?? "", out Entry entry) ? entry.Holds : null;
  }

  private static (long, long) SnapOntoWall(JToken holder, int[] holds, double x, double z, long r)
  {
    long[][] points = DecorWall.Points((long)holder["x"], (long)holder["z"], holder["path"]);
    (double, double)? nearest = DecorWall.NearestOnTop(points, holds[0], x, z, r);
    if (nearest is null)
      return ((long)holder["x"], (long)holder["z"]);
    (double topX, double topZ) = nearest.Value;
    long baseX = (long)Math.Floor(topX);
    long baseZ = (long)Math.Floor(topZ);
    (long, long)? best = null;
    double bestDistance = double.MaxValue;
    for (int i = 0; i <= 1; i++)
    {
      for (int j = 0; j <= 1; j++)
      {
        long candidateX = baseX + i;
        long candidateZ = baseZ + j;
        double distance = (candidateX - topX) * (candidateX - topX) + (candidateZ - topZ) * (candidateZ - topZ);
        if (distance < bestDistance && DecorWall.FootOn(points, holds[0], candidateX, candidateZ, r))
        {
          best = (candidateX, candidateZ);
          bestDistance = distance;
        }
      }
    }
    // This fallback rounds the top point and is not checked with FootOn.
    return best ?? (RoundJs(topX), RoundJs(topZ));
  }

  /// <summary>
  /// Unknown items count as a zero-size foot.
  /// </summary>
  private static int FootOf(JToken item) =>
    Catalog.TryGetValue((string)item["item"] ?? "", out Entry entry) ? entry.FootCm : 0;

  /// <summary>
  /// Returns null when no item has that number.
  /// </summary>
  private static JObject Numbered(IEnumerable<JObject> items, long n) =>
    items.FirstOrDefault(item => (long)item["n"] == n);

  private static bool FootOn(JToken holder, int[] holds, long x, long z, long r)
  {
    if (holder["path"] is not null)
      return DecorWall.FootOn(
        DecorWall.Points((long)holder["x"], (long)holder["z"], holder["path"]),
        holds[0], x, z, r);
    int yaw = (int)(long)holder["yaw"];
    long sin = YawSine(yaw);
    long cos = YawSine((yaw + 90) % 360);
    long dx = x - (long)holder["x"];
    long dz = z - (long)holder["z"];
    // Projections carry the 1e7 scale, so r and the holds are scaled to match before the integer
    // comparison. Example: holds[0] = 40 and r = 10 accept an along offset of 30 cm but not 31.
    return Math.Abs(dx * cos + dz * sin) + r * SineScale <= holds[0] * SineScale &&
      Math.Abs(dx * sin - dz * cos) + r * SineScale <= holds[1] * SineScale;
  }

  public static long StackHeight(IReadOnlyList<JObject> items, JObject item)
  {
    long height = 0L;
    JObject current = item;
    // Adds holds[2] of each holder down the "on" chain. The walk stops at a missing or non-holding
    // holder. The 64-step cap ends the walk even when the links form a loop.
    for (int depth = 0; depth < MaxStack && current?["on"] is not null; depth++)
    {
      JObject below = Numbered(items, (long)current["on"]);
      int[] holds = below is null ? null : HoldsOf(below);
      if (holds is null)
        break;
      height += holds[2];
      current = below;
    }
    return height;
  }

  private static bool StandsOnIt(IReadOnlyList<JObject> items, JObject item, long n)
  {
    JObject current = item;
    // True when n is anywhere below the item in its chain. Callers use this to stop a piece from
    // being placed on something that stands on it.
    for (int depth = 0; depth < MaxStack && current?["on"] is not null; depth++)
    {
      if ((long)current["on"] == n)
        return true;
      current = Numbered(items, (long)current["on"]);
    }
    return false;
  }

  // Re-seats every stacked piece, lowest first, on the highest holder below it
  // that still carries its foot on the same floor.
  public static void Settle(JArray array)
  {
    List<JObject> items = array.OfType<JObject>().ToList();
    if (!items.Any(item => item["on"] is not null))
      return;
    // Heights come from the links as they were before any change, and are not updated inside the
    // loop. ToDictionary throws if two items share a number.
    Dictionary<long, long> level = items.ToDictionary(item => (long)item["n"], item => StackHeight(items, item));
    // Lower pieces go first, so a holder is re-seated before anything standing on it is checked.
    foreach (JObject piece in items.OrderBy(item => level[(long)item["n"]]).ThenBy(item => (long)item["n"]))
    {
      if (piece["on"] is null)
        continue;
      JObject host = Numbered(items, (long)piece["on"]);
      int[] holds = host is null ? null : HoldsOf(host);
      long x = piece["x"] is not null ? (long)piece["x"] : 0L;
      long z = piece["z"] is not null ? (long)piece["z"] : 0L;
      long n = (long)piece["n"];
      long foot = FootOf(piece);
      // A piece stays put when its holder still exists and holds, sits on the same floor, and
      // still carries its whole foot.
      if (holds is not null && (long?)host["floor"] == (long?)piece["floor"] && FootOn(host, holds, x, z, foot))
        continue;

      // A replacement must have its top below the piece's old height, so the piece can only drop.
      // When the old holder is gone or holds nothing, there is no limit.
      long ceiling = holds is not null ? level[n] : long.MaxValue;
      JObject best = null;
      long bestTop = -1L;
      foreach (JObject candidate in items)
      {
        int[] candidateHolds = HoldsOf(candidate);
        if (candidateHolds is null || (long)candidate["n"] == n)
          continue;
        // Candidates that stand on this piece are excluded, because choosing one would close a
        // loop.
        if ((long?)candidate["floor"] != (long?)piece["floor"] ||
            !FootOn(candidate, candidateHolds, x, z, foot) ||
            StandsOnIt(items, candidate, n))
          continue;
        long top = StackHeight(items, candidate) + candidateHolds[2];
        if (top < ceiling && top > bestTop)
        {
          best = candidate;
          bestTop = top;
        }
      }
      // With no candidate left, the "on" link is dropped and the piece rests on its floor.
      piece.Remove("on");
      if (best is not null)
        piece["on"] = (long)best["n"];
    }
  }

  private static bool ValidSupport(JObject action)
  {
    // An action may give a floor within ±10,000,000 or a positive holder number, but not both.
    if (action["floor"] is not null && (!IsInt(action["floor"], out long floor) || Math.Abs(floor) > MaxFloorCm))
      return false;
    if (action["on"] is not null && (!IsInt(action["on"], out long on) || on < 1L))
      return false;
    return action["floor"] is null || action["on"] is null;
  }

  /// <summary>
  /// The order of checks decides which code is returned: the first failure wins, and null means the
  /// spot is allowed. The body is built as a sown piece, a wall along action["path"], or a catalog
  /// piece.
  /// </summary>
  private static string SpotRefusal(JToken state, SiteData.Cell cell, JObject action, Entry entry, long x, long z, long t, long? moving, Tops tops, string siteId, uint lives, SiteData site, int yaw, bool sown = false)
  {
    long? floor = (long?)action["floor"];
    long? on = (long?)action["on"];
    long over = moving.HasValue ? OverOf(CarriedOver(state), moving.Value) : 0L;
    Body body = sown
      ? SownBody(x, z, yaw)
      : action["path"] is not null
        ? WallBody(x, z, action["path"], DecorWall.Height(action))
        : BodyOf(entry, over, x, z, yaw);
    // Pieces that attach to the ground are refused on any floor or holder.
    if ((floor.HasValue || on.HasValue) && entry.Attach == "ground")
      return "decor-needs-soil";

    if (on.HasValue)
    {
      // Only standing items can act as hosts, and the chain walk runs over that same list.
      List<JObject> standing = Items(state).Where(item => Stands(state, item, t, siteId, lives)).ToList();
      JObject host = Numbered(standing, on.Value);
      int[] holds = host is null ? null : HoldsOf(host);
      // A piece cannot be placed on itself, or on anything already resting on the piece being
      // moved.
      if (holds is null || on == moving || (moving.HasValue && StandsOnIt(standing, host, moving.Value)))
        return "decor-no-surface";
      if (!FootOn(host, holds, x, z, entry.FootCm))
        return "decor-no-room";
      // On a wall host, the piece must also lie inside the hex.
      if (host["path"] is not null && !SiteRules.PlantPositionInside(cell, x / 100d, z / 100d))
        return "decor-outside-hex";
      // Collisions are checked only among pieces on the same host, on the host's floor.
      return SpotTaken(state, body, t, siteId, lives, site, moving, (long?)host["floor"], on) ? "decor-spot-taken" : null;
    }

    double px = x / 100d;
    double pz = z / 100d;
    if (!SiteRules.PlantPositionInside(cell, px, pz))
      return "decor-outside-hex";
    if (entry.Attach == "ground")
    {
      if (!cell.plantable)
        return "decor-not-plantable";
      // Ground pieces inside a road's exclusion area return the code "road".
      if (CrownSpace.InsideExclusion(cell, px, pz, false))
        return "road";
    }
    if (floor.HasValue)
    {
      // The foot radius is the one used for the floor's rim test.
      string reason = FloorRefusal(tops, cell, x, z, entry.FootCm, floor.Value);
      if (reason is not null)
        return reason;
    }
    return SpotTaken(state, body, t, siteId, lives, site, moving, floor, null) ? "decor-spot-taken" : null;
  }
}

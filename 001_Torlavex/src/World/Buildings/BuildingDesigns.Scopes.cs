/*
 * Builds building geometry: it turns a run of pad-edge samples into a rock wall, and it holds
 * small scope objects that carry state shared by closures and helper calls. The road and ribbon
 * scopes compute lateral offsets and surface heights for road ribbons, and the frame scope maps
 * local coordinates into world space. The slatted-wall scopes place plank slats whose shade and
 * seed come from a counter that rises with every slat, so the order of calls decides how each slat
 * looks. Callers fill the scope fields before calling their methods; the structs and enums only
 * carry frames, faces and styles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World.Buildings
{
    public static partial class BuildingDesigns
    {
        private sealed partial class PadWallScope
        {
            public BuildingMesh m;
            public SitePad pad;
            public Vector2 center;
            public List<(Vector2 mid, float drop, int edge)> samples;

            /// <summary>Raises a rock wall along one run of the pad's edge samples: a retaining wall where
            /// the natural ground stands above the pad on average, else a wall that drops to the ground.</summary>
            internal void BuildEdgeWall(List<int> indices, uint seed)
            {
                // Three parallel lists, index for index: the kept edge positions, the natural
                // ground height at each, and the running arc length along the run.
                var line = new List<Vector2>();
                var natural = new List<float>();
                var at = new List<float>();
                foreach (int i in indices)
                {
                    Vector2 p = samples[i].Item1;
                    // A point closer than 0.05 to the last kept point is dropped, so every segment
                    // used for interpolation has a length above zero.
                    if (line.Count > 0 && Vector2.Distance(line[line.Count - 1], p) < 0.05f) continue;
                    at.Add(line.Count == 0 ? 0f : at[at.Count - 1] + Vector2.Distance(line[line.Count - 1], p));
                    line.Add(p);
                    natural.Add(samples[i].Item2);
                }
                // A single point or an empty run gives no wall.
                if (line.Count < 2) return;

                float fill = 0f;
                foreach (float n in natural) fill += n - pad.Height;
                // Sums the height gaps rather than averaging them; the sign is the same. A sum of
                // exactly zero counts as a cut.
                bool cut = fill >= 0f;

                // Interpolates natural height linearly along arc length u. For example, at =
                // [0,2,5] and natural = [1,3,0] give u = 3.5 → segment a = 1 → Lerp(3,0,0.5) =
                // 1.5. The clamp holds the end heights beyond either end.
                Func<float, float> naturalAt = u =>
                {
                    int a = 0;
                    while (a + 2 < at.Count && at[a + 1] < u) a++;
                    return Mathf.Lerp(natural[a], natural[a + 1],
                        Mathf.Clamp01((u - at[a]) / Mathf.Max(0.0001f, at[a + 1] - at[a])));
                };

                var points = new List<Vector3>();
                foreach (Vector2 p in line) points.Add(SiteFrame.ToUnity(p.x, 0f, p.y));
                Vector2 mid = (line[0] + line[1]) / 2f;
                // The direction from the pad centre to the middle of the first segment tells the
                // wall which side is outward.
                Vector3 away = SiteFrame.ToUnity(mid.x - center.x, 0f, mid.y - center.y);

                // A cut wall faces the pad, stands on the pad and holds the natural ground behind
                // it, with its top at least RoofModuleStandoff above the pad. A fill wall faces
                // away, drops to the lower of the ground and the pad, and rises WallAbove over the
                // pad. The seed mixes the run seed with the pad centre's x, so runs on different
                // pads differ.
                RockWall.Wall(m, new RockWall.Spec
                {
                    Line = points,
                    Outward = cut ? -away : away,
                    Ground = cut
                        ? new Func<float, float>(_ => pad.Height)
                        : new Func<float, float>(u => Mathf.Min(naturalAt(u), pad.Height)),
                    Top = cut
                        ? new Func<float, float>(u => Mathf.Max(naturalAt(u) + SkirtDepth, pad.Height + RoofModuleStandoff))
                        : new Func<float, float>(_ => pad.Height + pad.WallAbove),
                    Behind = cut
                        ? naturalAt
                        : new Func<float, float>(_ => pad.Height),
                    Palette = pad.WallPalette,
                    RockSize = pad.WallRockMeters,
                    Seed = 7919u * seed + (uint)Mathf.Abs(Mathf.RoundToInt(center.x * 10f)),
                    Shift = RoofModuleDepth,
                    Grass = !pad.KeepsGrass,
                });
            }
        }

        private sealed class GroundScope
        {
            public Func<float, float, float> groundY;
        }

        private sealed class RoadScope
        {
            public SiteRoad road;
            public GroundScope ground;

            internal float HalfWidth(float f)
            {
                // The width is full at the centreline and tapers to zero at f = ±1. For example,
                // Width 4 and f = 0.5 give 1.
                return (1f - Mathf.Abs(f)) * road.Width / 2f;
            }
        }

        private sealed class RibbonScope
        {
            public bool worn;
            public List<Vector2> line;
            public bool litter;
            public RoadScope roadScope;

            internal float Offset(int i, float f)
            {
                // Only worn ribbons change, and only points beyond RoofModuleWidth from the
                // centre. The wobble is divided by the half width, floored at RoofModuleStandoff,
                // so wider roads get a smaller relative wobble.
                if (!worn || !(Mathf.Abs(f) > RoofModuleWidth)) return f;
                return f * (1f + (WornEdge(i, f > 0f) - 0.5f) * 0.24f
                    / Mathf.Max(roadScope.road.Width / 2f, RoofModuleStandoff));
            }

            internal Vector3 Point(int i, float f, float lift = 0f)
            {
                // Litter wins over worn and sits 0.03 below lift. A worn surface is crowned: 0.03
                // above lift at the centre, falling to none at f = ±1.
                return RibbonPoint(roadScope.road, line, i, Offset(i, f), roadScope.ground.groundY,
                    litter ? lift + 0.03f - 0.06f : worn ? lift + 0.03f * (1f - f * f) : lift);
            }
        }

        private sealed class FrameScope
        {
            public Vector3 mid;
            public Vector3 d;
            public Vector3 side;

            internal Vector3 At(float x, float y, float z)
            {
                return mid + d * x + side * z + Vector3.up * y;
            }
        }

        private sealed class SlatWallScope
        {
            public float low;
            public float high;
            public float z0;
            public float z1;
            public int slatIndex;
            public BuildingMesh m;
            public float baseSeed;
            public Color wall;
            public BuildingKit kit;
            public Footprint plan;
            public float slatBottom;
            public float backTop;

            internal float RoofY(float z)
            {
                // Roof height runs linearly from low at z0 to high at z1 and holds at those values
                // outside the range; z0 must differ from z1.
                return Mathf.Lerp(low, high, (z - z0) / (z1 - z0));
            }

            internal void Slat(Vector3 at, Vector3 along, Vector3 across, float bottom, float top)
            {
                slatIndex++;
                // The counter rises before it is used, so the first slat uses 1. The sine hash
                // gives a repeatable shade in [0,1) that scales the wall colour by 0.91 to 1.09.
                float shade = Mathf.Repeat(Mathf.Sin(slatIndex * 12.9898f) * 43758.547f, 1f);
                m.Seed = baseSeed + slatIndex * 0.37f;
                m.Use(wall * (0.91f + 0.18f * shade), Surface.Planks, 0.14f);
                m.TopY = top;
                // The box is centred halfway between bottom and top, with thin half-extents along
                // and across the wall.
                m.Box(at + Vector3.up * (bottom + top) / 2f, along * 0.025f, Vector3.up * (top - bottom) / 2f,
                    across * 0.012f, BoxFace.None);
            }

            internal void BackSlatA(float x)
            {
                // Places a back-wall slat at x on the z0 face, from slatBottom up to backTop.
                Slat(kit.P(x, 0f, z0), plan.Along, plan.Across, slatBottom, backTop);
            }

            internal void BackSlatB(float x)
            {
                Slat(kit.P(x, 0f, z0), plan.Along, plan.Across, slatBottom, backTop);
            }

            internal void BackSlatC(float x)
            {
                Slat(kit.P(x, 0f, z0), plan.Along, plan.Across, slatBottom, backTop);
            }

            internal Vector3 RoofPoint(float x, float z, float lift = 0f)
            {
                return kit.P(x, RoofY(z) + lift, z);
            }

            internal Vector3 AcrossPoint(float x, float y, float off, ref ZFace face)
            {
                // Gives the point at x and y on the face plane at face.z, pushed off along the
                // face normal.
                return kit.P(x, y, face.z) + face.n * off;
            }

            internal Vector3 AlongPoint(float z, float down, float off, ref XFace face)
            {
                // The height follows the roof line, lifted by RoofModuleDepth and lowered by down.
                return kit.P(face.x, RoofY(z) + RoofModuleDepth - down, z) + face.n * off;
            }
        }

        private sealed class SideSlatScope
        {
            public float x;
            public SlatWallScope wall;

            internal void SideSlatA(float z)
            {
                // Side slats run across the plan, and each top stays 0.14 below the sloping roof
                // at its z.
                wall.Slat(wall.kit.P(x, 0f, z), wall.plan.Across, wall.plan.Along, wall.slatBottom, wall.RoofY(z) - 0.14f);
            }

            internal void SideSlatB(float z)
            {
                wall.Slat(wall.kit.P(x, 0f, z), wall.plan.Across, wall.plan.Along, wall.slatBottom, wall.RoofY(z) - 0.14f);
            }
        }

        private struct RoofLevels
        {
            public float backY;
            public float frontY;
            public float W;
        }

        private struct PorchFrame
        {
            public BuildingKit kit;
            public float top;
            public float fall;
            public float wallX;
            public float outerX;
            public float porchSign;
            public BuildingMesh m;
            public float floor;
            public Footprint plan;
        }

        private struct Basis
        {
            public Vector3 center;
            public Vector3 nx;
            public Vector3 ny;
            public Vector3 nz;
        }

        /// <summary>
        /// A face plane at a fixed z, with the normal that AcrossPoint uses to push points off it.
        /// </summary>
        private struct ZFace
        {
            public float z;
            public Vector3 n;
        }

        private struct XFace
        {
            public float x;
            public Vector3 n;
        }

        private struct PlinthFrame
        {
            public bool concrete;
            public float plinthTop;
            public BuildingKit kit;
            public float lowEdge;
            public float top;
            public float D;
        }

        private enum BarnStyle
        {
            Shed,
            Barn,
        }

        private enum ShopUse
        {
            Shop,
            Office,
            Garage,
            Service,
        }
    }
}

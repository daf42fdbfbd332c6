/*
 * Builds a tree mesh from a growth snapshot and writes it into a caller-supplied Mesh. Each
 * non-degenerate segment becomes a tapered open tube, with a tip cap unless a same-axis child
 * continues it, and leafy segments also get quad leaf cards. BuildInto runs in stages. It first
 * stamps per-index lookup arrays (radius, axis, same-axis child) that the radius and cap decisions
 * read. It then counts vertices and indices exactly, allocates once, and emits everything in a
 * second pass. Indices are split into three contiguous submesh ranges: bark, mature foliage, then
 * new-growth foliage. The lookup arrays persist between builds and are invalidated by bumping a
 * stamp instead of clearing.
 */
using System;
using System.Diagnostics;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Malla de la timeline de crecimiento: tallos como tubos por segmento (con tapa en las puntas)
    /// y tarjetas de follaje; la malla destino se reutiliza entre construcciones.
    /// </summary>
    public sealed class GrowthTimelineMeshBuilder
    {
        /// <summary>
        /// Part bytes go in the vertex color blue channel (0 bark, 128 foliage); the macro and
        /// thick bytes go in alpha.
        /// </summary>
        private const byte PartBarkByte = 0;
        private const byte PartFoliageByte = 128;
        private const byte BarkMacroByte = 128;
        private const byte FoliageThickByte = 97;
        /// <summary>
        /// These flags skip bounds recalculation, index validation and user notification, so
        /// emitted indices must stay in range and bounds are assigned by hand after applying.
        /// </summary>
        private const MeshUpdateFlags FastUpdateFlags =
            MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers;

        /// <summary>
        /// Must match TimelineVertex field for field in order and size (120-byte stride);
        /// reordering either side corrupts every vertex.
        /// </summary>
        private static readonly VertexAttributeDescriptor[] Layout =
        {
            new(VertexAttribute.Position,  VertexAttributeFormat.Float32, 3),
            new(VertexAttribute.Normal,    VertexAttributeFormat.Float32, 3),
            new(VertexAttribute.Tangent,   VertexAttributeFormat.Float32, 4),
            new(VertexAttribute.Color,     VertexAttributeFormat.UNorm8,  4),
            new(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 3),
            new(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 4),
            new(VertexAttribute.TexCoord2, VertexAttributeFormat.Float32, 4),
            new(VertexAttribute.TexCoord3, VertexAttributeFormat.Float32, 4),
            new(VertexAttribute.TexCoord4, VertexAttributeFormat.Float32, 4),
        };

        private struct TimelineVertex
        {
            public Vector3 Position;
            public Vector3 Normal;
            public Vector4 Tangent;
            public Color32 Color;
            public Vector3 Uv0;
            public Vector4 Uv1Wind;
            public Vector4 Uv2Pivot;
            public Vector4 Uv3Crown;
            public Vector4 Uv4Tint;
        }
        /// <summary>
        /// Public color constant; its red and green components exceed 1, so it is not limited to
        /// the 0–1 range.
        /// </summary>
        public static readonly Color NewFlushFoliageBaseColor = new Color(1.18f, 1.48f, 0.56f, 1f);

        public static readonly Color NewFlushBarkColor = new Color(0.36f, 0.68f, 0.16f, 0.92f);

        /// <summary>
        /// Ring tables for 4, 5 and 6 sides, each with sides+1 entries, shared by all instances.
        /// </summary>
        private static readonly float[] Cos4 = BuildCos(4), Sin4 = BuildSin(4);
        private static readonly float[] Cos5 = BuildCos(5), Sin5 = BuildSin(5);
        private static readonly float[] Cos6 = BuildCos(6), Sin6 = BuildSin(6);

        // Lookup por índice → (radio, eje): arrays fijos con stamp monótono evitan limpiarlos
        // en cada construcción.
        private float[] radiusByIndex = Array.Empty<float>();
        /// <summary>
        /// Indexed by segment index; valid only where seenStamp equals the current stamp.
        /// </summary>
        private int[] axisByIndex = Array.Empty<int>();
        /// <summary>
        /// True when a segment in the current snapshot continues this one on the same axis; such
        /// segments get no tip cap.
        /// </summary>
        private bool[] hasSameAxisChild = Array.Empty<bool>();
        private int[] seenStamp = Array.Empty<int>();
        private int stamp;

        /// <summary>
        /// Pre-grows the lookup arrays so a later BuildInto need not allocate them; a null data is
        /// ignored.
        /// </summary>
        public void ReserveFor(GrowthTimelineData data)
        {
            if (data == null) return;
            EnsureLookupCapacity(data.MaxSegmentIndex() + 1);
        }

        public GrowthTimelineMeshStats BuildInto(GrowthTimelineData data, GrowthTimelineSnapshot snapshot, Mesh target)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (target == null) throw new ArgumentNullException(nameof(target));

            var sw = Stopwatch.StartNew();
            var segs = snapshot.Segments;
            // A null Segments array is treated as empty, which still yields a mesh with three
            // empty submeshes.
            int n = segs != null ? segs.Length : 0;

            // Mapa local por índice.
            int maxIndex = -1;
            // Parent indices count too, so lookups by ParentIndex stay inside the arrays; a root's
            // -1 never raises the maximum.
            for (int i = 0; i < n; i++)
            {
                if (segs[i].Index > maxIndex) maxIndex = segs[i].Index;
                if (segs[i].ParentIndex > maxIndex) maxIndex = segs[i].ParentIndex;
            }
            EnsureLookupCapacity(maxIndex + 1);
            // A fresh stamp invalidates every entry from earlier builds without clearing the
            // arrays.
            stamp++;
            // Before the counter can overflow, zero seenStamp and restart at 1 so no stale entry
            // can match.
            if (stamp == int.MaxValue)
            {
                Array.Clear(seenStamp, 0, seenStamp.Length);
                stamp = 1;
            }
            for (int i = 0; i < n; i++)
            {
                ref var s = ref segs[i];
                int segIdx = s.Index;
                seenStamp[segIdx] = stamp;
                radiusByIndex[segIdx] = s.Radius;
                axisByIndex[segIdx] = s.Axis;
                // Reset explicitly because the arrays are reused across builds.
                hasSameAxisChild[segIdx] = false;
            }
            for (int i = 0; i < n; i++)
            {
                ref var s = ref segs[i];
                int p = s.ParentIndex;
                // Only a parent stamped in this build counts; otherwise a stale axis from an older
                // snapshot could suppress a cap.
                if (p >= 0 && seenStamp[p] == stamp && axisByIndex[p] == s.Axis
                    && (s.End - s.Start).sqrMagnitude >= 1e-8f) hasSameAxisChild[p] = true;
            }

            // Counting pass: it must mirror the emission loop exactly (same skip threshold,
            // radius, side count and card count), or the buffers overflow or keep unwritten tail
            // data. barkVerts counts all vertices, leaf cards included. Example: 5 sides gives 12
            // ring vertices and 30 indices, a cap adds 1 vertex and 15 indices, and 4 cards add 16
            // vertices and 24 indices.
            int barkVerts = 0, barkIdx = 0, branchLeafIdx = 0, newFlushLeafIdx = 0;
            for (int i = 0; i < n; i++)
            {
                ref var s = ref segs[i];
                if ((s.End - s.Start).sqrMagnitude < 1e-8f) continue;
                float baseR = ComputeBaseRadius(in s);
                int sides = SidesForRadius(baseR);
                barkVerts += (sides + 1) * 2;
                barkIdx += sides * 6;
                if (!hasSameAxisChild[s.Index])
                {
                    barkVerts += 1;
                    barkIdx += sides * 3;
                }
                if (!s.IsLeafy) continue;
                int cardsHere = SprayCardsForSegment(in s);
                barkVerts += cardsHere * 4;
                if (s.IsNewFlush) newFlushLeafIdx += cardsHere * 6;
                else branchLeafIdx += cardsHere * 6;
            }

            // One mesh with 32-bit indices; the index buffer is laid out bark first, then mature
            // foliage, then new-growth foliage.
            const int BarkSubmesh = 0, BranchSubmesh = 1, NewFlushSubmesh = 2;
            var meshData = Mesh.AllocateWritableMeshData(1);
            var md = meshData[0];
            md.SetVertexBufferParams(barkVerts, Layout);
            md.SetIndexBufferParams(barkIdx + branchLeafIdx + newFlushLeafIdx, IndexFormat.UInt32);

            var verts = md.GetVertexData<TimelineVertex>();
            var idx = md.GetIndexData<int>();

            int vCursor = 0;
            int iCursor = 0;
            // Leaf cursors start at their partition offsets, so all three streams can be written
            // in a single pass over segments.
            int branchLeafCursor = barkIdx;
            int newFlushLeafCursor = barkIdx + branchLeafIdx;

            // Height is floored at 0.25 so the normalized row values below never blow up on a tiny
            // or zero height.
            float invHeight = 1f / Mathf.Max(snapshot.HeightMeters, 0.25f);
            // Tile lengths of 0.05 or less fall back to 0.72.
            float barkTile = data.BarkTileMeters > 0.05f ? data.BarkTileMeters : 0.72f;
            float invBarkTile = 1f / barkTile;
            Vector3 crownCenter = snapshot.CrownCenter;
            var tiles = data.SprayTiles;
            int tileCount = tiles != null ? tiles.Length : 0;

            for (int si = 0; si < n; si++)
            {
                ref var s = ref segs[si];

                Vector3 delta = s.End - s.Start;
                float lenSq = delta.sqrMagnitude;
                if (lenSq < 1e-8f) continue;
                float len = Mathf.Sqrt(lenSq);
                Vector3 dir = delta / len;

                // The tip ring uses the segment's own radius and the base ring uses the computed
                // base radius, which gives the taper.
                float branchR = Mathf.Max(s.Radius, 0.0045f);
                float r0 = ComputeBaseRadius(in s);
                int sides = SidesForRadius(r0);
                float[] cosT = sides == 6 ? Cos6 : sides == 5 ? Cos5 : Cos4;
                float[] sinT = sides == 6 ? Sin6 : sides == 5 ? Sin5 : Sin4;
                PerpendicularFrame(dir, out Vector3 f1, out Vector3 f2);

                bool isNew = s.IsNewFlush;
                float newFlushFlag = isNew ? 1f : 0f;

                // Height fraction is remapped to 0.68–1 and stored as a byte; for example, half
                // height gives 0.84 × 255 ≈ 214.
                float startRow = Mathf.Clamp01(s.Start.y * invHeight);
                float endRow = Mathf.Clamp01(s.End.y * invHeight);
                byte uvRow = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(0.68f, 1f, startRow) * 255f), 0, 255);
                byte uvRow1 = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(0.68f, 1f, endRow) * 255f), 0, 255);
                // Grain byte hashes index and axis, so a segment keeps the same value across
                // rebuilds.
                byte uvGrain = (byte)(HashUint(unchecked((uint)(s.Index * 73856093 ^ s.Axis * 19349663))) & 0xFF);

                // Rounding to a whole number of tiles keeps u continuous across the ring seam.
                // Example: r0 0.2 with tile 0.72 gives 2π·0.2/0.72 ≈ 1.75, which rounds to 2. Thin
                // branches round to 0 and are floored at 1.
                float circumference = Mathf.Max(1f, Mathf.Round(2f * Mathf.PI * r0 * invBarkTile));
                // v starts from world height and advances by segment length in tile units.
                float vBase = s.Start.y * invBarkTile;
                float vTip = vBase + len * invBarkTile;
                // Bark tangent holds the reversed segment direction with w = 1; foliage cards use
                // w = -1.
                var wind0 = new Vector4(-dir.x, -dir.y, -dir.z, 1f);
                var pivot0 = new Vector4(s.Start.x, s.Start.y, s.Start.z, len);
                var cBase = new Color32(uvRow, uvGrain, PartBarkByte, BarkMacroByte);
                var cTip = new Color32(uvRow1, uvGrain, PartBarkByte, BarkMacroByte);
                int ringBase = vCursor;
                int ringTip = vCursor + sides + 1;
                float sideInv = 1f / sides;
                // Base ring: k runs to sides inclusive. The last table entry repeats angle 0, so
                // the seam vertex duplicates the first position but carries u = circumference.
                for (int k = 0; k <= sides; k++)
                {
                    float cs = cosT[k], sn = sinT[k];
                    var normal = new Vector3(f1.x * cs + f2.x * sn, f1.y * cs + f2.y * sn, f1.z * cs + f2.z * sn);
                    float u = k * sideInv * circumference;
                    verts[vCursor++] = new TimelineVertex
                    {
                        Position = new Vector3(s.Start.x + normal.x * r0, s.Start.y + normal.y * r0, s.Start.z + normal.z * r0),
                        Normal = normal,
                        Tangent = wind0,
                        Color = cBase,
                        Uv0 = new Vector3(u, vBase, newFlushFlag),
                        Uv1Wind = Vector4.zero,
                        Uv2Pivot = pivot0,
                        Uv3Crown = new Vector4(normal.x, normal.y, normal.z, 0f),
                        Uv4Tint = Vector4.one,
                    };
                }
                for (int k = 0; k <= sides; k++)
                {
                    float cs = cosT[k], sn = sinT[k];
                    var normal = new Vector3(f1.x * cs + f2.x * sn, f1.y * cs + f2.y * sn, f1.z * cs + f2.z * sn);
                    float u = k * sideInv * circumference;
                    verts[vCursor++] = new TimelineVertex
                    {
                        Position = new Vector3(s.End.x + normal.x * branchR, s.End.y + normal.y * branchR, s.End.z + normal.z * branchR),
                        Normal = normal,
                        Tangent = wind0,
                        Color = cTip,
                        Uv0 = new Vector3(u, vTip, newFlushFlag),
                        Uv1Wind = Vector4.zero,
                        Uv2Pivot = pivot0,
                        Uv3Crown = new Vector4(normal.x, normal.y, normal.z, 0f),
                        Uv4Tint = Vector4.one,
                    };
                }
                // Two triangles per side between base vertex a and tip vertex b; the index math
                // relies on both rings having sides+1 vertices laid out back to back.
                for (int k = 0; k < sides; k++)
                {
                    int a0 = ringBase + k;
                    int a1 = a0 + 1;
                    int b0 = ringBase + sides + 1 + k;
                    int b1 = b0 + 1;
                    idx[iCursor++] = a0; idx[iCursor++] = a1; idx[iCursor++] = b0;
                    idx[iCursor++] = a1; idx[iCursor++] = b1; idx[iCursor++] = b0;
                }

                // Cap: one apex vertex 0.6 × tip radius beyond the end, fanned to the tip ring.
                if (!hasSameAxisChild[s.Index])
                {
                    int capIdx = vCursor;
                    verts[vCursor++] = new TimelineVertex
                    {
                        Position = s.End + dir * (branchR * 0.60f),
                        Normal = dir,
                        Tangent = wind0,
                        Color = cTip,
                        Uv0 = new Vector3(0.5f, vTip, newFlushFlag),
                        Uv1Wind = Vector4.zero,
                        Uv2Pivot = pivot0,
                        Uv3Crown = new Vector4(dir.x, dir.y, dir.z, 0f),
                        Uv4Tint = Vector4.one,
                    };
                    int tipRing = ringBase + sides + 1;
                    for (int k = 0; k < sides; k++)
                    {
                        idx[iCursor++] = tipRing + k;
                        idx[iCursor++] = tipRing + k + 1;
                        idx[iCursor++] = capIdx;
                    }
                }

                if (!s.IsLeafy) continue;

                // The only difference between the branches is which partition cursor receives the
                // card indices.
                if (isNew)
                    EmitFoliageSprays(verts, idx, ref vCursor, ref newFlushLeafCursor, in s, dir, len, f1, f2,
                        crownCenter, invHeight, tiles, tileCount, isNew: true);
                else
                    EmitFoliageSprays(verts, idx, ref vCursor, ref branchLeafCursor, in s, dir, len, f1, f2,
                        crownCenter, invHeight, tiles, tileCount, isNew: false);
            }

            // Bark spans the iCursor indices written from 0; each foliage range spans from its
            // partition offset to where its cursor stopped.
            md.subMeshCount = 3;
            md.SetSubMesh(BarkSubmesh,
                new SubMeshDescriptor(0, iCursor, MeshTopology.Triangles),
                FastUpdateFlags);
            md.SetSubMesh(BranchSubmesh,
                new SubMeshDescriptor(barkIdx, branchLeafCursor - barkIdx, MeshTopology.Triangles),
                FastUpdateFlags);
            md.SetSubMesh(NewFlushSubmesh,
                new SubMeshDescriptor(barkIdx + branchLeafIdx, newFlushLeafCursor - (barkIdx + branchLeafIdx), MeshTopology.Triangles),
                FastUpdateFlags);

            // After this call meshData is disposed and must not be touched.
            Mesh.ApplyAndDisposeWritableMeshData(meshData, target, FastUpdateFlags);
            // Los bounds no se recalculan con estas flags: se toman del snapshot.
            target.bounds = snapshot.Bounds.size.sqrMagnitude > 1e-6f
                ? snapshot.Bounds
                : new Bounds(Vector3.up * 0.5f, Vector3.one);

            sw.Stop();
            // Reports total vertices, the bark, mature-leaf and new-leaf triangle counts, and
            // elapsed milliseconds.
            return new GrowthTimelineMeshStats(
                barkVerts,
                iCursor / 3,
                (branchLeafCursor - barkIdx) / 3,
                (newFlushLeafCursor - (barkIdx + branchLeafIdx)) / 3,
                (float)sw.Elapsed.TotalMilliseconds);
        }


        /// <summary>
        /// Reads the lookup arrays, so it is valid only after this build's stamping loop. Example
        /// with a 0.01 radius: a root gives 0.0132. A fork from a 0.03 parent gives min(0.027,
        /// 0.0118) = 0.0118. A same-axis continuation gives max(0.01, 0.03) = 0.03. A parent
        /// missing from the snapshot gives 0.0108.
        /// </summary>
        private float ComputeBaseRadius(in GrowthTimelineSegment seg)
        {
            float branchR = Mathf.Max(seg.Radius, 0.0045f);
            if (seg.ParentIndex < 0) return branchR * 1.32f;  // tronco primario domina
            if (seenStamp[seg.ParentIndex] == stamp)
            {
                float parentR = Mathf.Max(radiusByIndex[seg.ParentIndex], 0.0045f);
                if (axisByIndex[seg.ParentIndex] != seg.Axis)
                    return Mathf.Min(parentR * 0.9f, branchR * 1.18f);  // bifurcación
                return Mathf.Max(branchR, parentR);  // tramo intermedio
            }
            return branchR * 1.08f;  // fallback huérfano
        }

        /// <summary>
        /// Thicker tubes get more sides; for example, r0 0.02 gives 5 and 0.01 gives 4.
        /// </summary>
        private static int SidesForRadius(float r0)
        {
            if (r0 >= 0.045f) return 6;
            if (r0 >= 0.015f) return 5;
            return 4;
        }
        /// <summary>
        /// Shared by the counting and emission passes, so both always agree on the card count.
        /// </summary>
        private static int SprayCardsForSegment(in GrowthTimelineSegment seg) => seg.HasTipBud ? 4 : 3;

        /// <summary>
        /// Emits the segment's leaf cards as quads spaced along it, each with a hash-driven angle,
        /// roll and atlas tile, and writes 6 indices per card at leafIdxCursor. Both cursors are
        /// advanced in place.
        /// </summary>
        private static void EmitFoliageSprays(
            NativeArray<TimelineVertex> verts, NativeArray<int> indices,
            ref int vCursor, ref int leafIdxCursor,
            in GrowthTimelineSegment seg,
            Vector3 dir, float len, Vector3 f1, Vector3 f2, Vector3 crownCenter,
            float invHeight, GrowthTimelineSprayTile[] tiles, int tileCount, bool isNew)
        {
            int cards = SprayCardsForSegment(in seg);
            // Seeded from index and axis, so a segment's cards come out the same on every build.
            uint hashState = HashUint(unchecked((uint)(seg.Index * 747796405 + seg.Axis * 289133645 + 17)));
            var tint = Vector4.one;

            float joySpan = isNew ? 1.25f : 1.48f;

            for (int c = 0; c < cards; c++)
            {
                // The hash is advanced once per card; its low and high 16 bits give two
                // independent 0–1 jitters.
                hashState = HashUint(hashState ^ (0x9E3779B9u + unchecked((uint)(c * 2654435761L))));
                float jitterA = (hashState & 0xFFFF) * (1f / 65535f);
                float jitterB = ((hashState >> 16) & 0xFFFF) * (1f / 65535f);

                Rect atlasRect;
                float tileSize;
                Vector2 anchor;
                if (tileCount > 0)
                {
                    // The tile is picked by the hash modulo the tile count.
                    var tile = tiles[(int)(hashState % (uint)tileCount)];
                    atlasRect = tile.Uv;
                    tileSize = Mathf.Clamp(tile.Size * joySpan, 0.42f, 0.84f);
                    anchor = tile.Anchor;
                }
                else
                {
                    atlasRect = new Rect(0f, 0f, 1f, 1f);
                    // Without tiles, the whole texture is used and the size is unclamped: 0.828
                    // for mature foliage, 0.7 for new growth.
                    tileSize = 0.56f * joySpan; // modo degradado sin mosaico
                    anchor = new Vector2(0.5f, 0.1f);
                }

                // Escala según la longitud del segmento.
                tileSize *= Mathf.Clamp(0.68f + (len * 1.15f), 0.68f, 1.18f);

                // Cards sit at (c + 0.45)/cards along the segment; 4 cards land at 0.11, 0.36,
                // 0.61 and 0.86.
                float along = (c + 0.45f) / cards;
                Vector3 anchorP = seg.Start + dir * (len * along);
                // Cards are spread evenly around the segment, each offset by up to 75 degrees of
                // jitter.
                float spread = (jitterA * 75f + c * (360f / cards)) * Mathf.Deg2Rad;
                Vector3 radial = f1 * Mathf.Cos(spread) + f2 * Mathf.Sin(spread);
                Vector3 normalRaw = dir * 0.52f + radial * 0.82f + Vector3.up * 0.18f;
                Vector3 normal = normalRaw.normalized;
                // When the card normal is nearly vertical the cross product vanishes, so f1 is
                // used instead.
                Vector3 fanAxis = Vector3.Cross(Vector3.up, normal);
                if (fanAxis.sqrMagnitude < 1e-5f) fanAxis = f1;
                else fanAxis.Normalize();
                Vector3 binorm = Vector3.Cross(normal, fanAxis);
                Vector3 tangR = binorm.normalized;
                // Both axes are flipped together so the card's up direction points upward and the
                // pair keeps its orientation.
                if (tangR.y < 0f) { tangR = -tangR; fanAxis = -fanAxis; }

                // Roll is within about ±0.425 radians.
                float roll = (jitterB - 0.5f) * 0.85f;
                float cr = Mathf.Cos(roll), sr = Mathf.Sin(roll);
                Vector3 major = fanAxis * cr + tangR * sr;
                Vector3 minor = tangR * cr - fanAxis * sr;

                float halfW = tileSize * 0.52f;
                // The card extends below the anchor by the tile anchor height (clamped to
                // 0.05–0.30 of its size) and above it by the remainder.
                float halfHBelow = tileSize * Mathf.Clamp(anchor.y, 0.05f, 0.30f);
                float halfHAbove = tileSize - halfHBelow;
                float petioleDrop = tileSize * 0.16f;

                // p00 and p10 are the lower corners and p01 and p11 the upper ones; the upper
                // corners are lowered by petioleDrop.
                Vector3 p00 = anchorP - major * halfW - normal * halfHBelow;
                Vector3 p10 = anchorP + major * halfW - normal * halfHBelow;
                Vector3 p01 = anchorP - major * halfW + normal * halfHAbove - Vector3.up * petioleDrop;
                Vector3 p11 = anchorP + major * halfW + normal * halfHAbove - Vector3.up * petioleDrop;

                const float FacingBlendToCrownBias = 0.72f;
                const float FacingBlendToSprayTangent = 0.28f;
                // Facing points away from the crown center with any downward part removed, blended
                // toward up; at the center itself it is straight up.
                Vector3 gatherPull = anchorP - crownCenter;
                gatherPull.y = Mathf.Max(0f, gatherPull.y);
                Vector3 facing;
                if (gatherPull.sqrMagnitude > 1e-4f)
                {
                    Vector3 corona = gatherPull.normalized * FacingBlendToCrownBias
                                   + Vector3.up * FacingBlendToSprayTangent;
                    facing = corona.normalized;
                }
                else
                {
                    facing = Vector3.up;
                }

                // Foliage rows map height into 0.62–1 instead of the bark's 0.68–1.
                byte rowByte = (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(0.62f, 1f, Mathf.Clamp01(anchorP.y * invHeight)) * 255f), 0, 255);
                byte grainByte = (byte)(hashState & 0xFF);
                var col = new Color32(rowByte, grainByte, PartFoliageByte, FoliageThickByte);
                Vector4 wind0 = new Vector4(major.x, major.y, major.z, -1f);
                Vector4 pivot0 = new Vector4(anchorP.x, anchorP.y, anchorP.z, tileSize);
                Vector4 crown3 = new Vector4(facing.x, facing.y, facing.z, 0f);
                int vertIndex = vCursor;

                verts[vCursor++] = new TimelineVertex
                {
                    Position = p00, Normal = minor, Tangent = wind0, Color = col,
                    Uv0 = new Vector3(atlasRect.xMin, atlasRect.yMin, 0f),
                    Uv1Wind = Vector4.zero, Uv2Pivot = pivot0, Uv3Crown = crown3, Uv4Tint = tint,
                };
                verts[vCursor++] = new TimelineVertex
                {
                    Position = p10, Normal = minor, Tangent = wind0, Color = col,
                    Uv0 = new Vector3(atlasRect.xMax, atlasRect.yMin, 0f),
                    Uv1Wind = Vector4.zero, Uv2Pivot = pivot0, Uv3Crown = crown3, Uv4Tint = tint,
                };
                verts[vCursor++] = new TimelineVertex
                {
                    Position = p01, Normal = minor, Tangent = wind0, Color = col,
                    Uv0 = new Vector3(atlasRect.xMin, atlasRect.yMax, 0f),
                    Uv1Wind = Vector4.zero, Uv2Pivot = pivot0, Uv3Crown = crown3, Uv4Tint = tint,
                };
                verts[vCursor++] = new TimelineVertex
                {
                    Position = p11, Normal = minor, Tangent = wind0, Color = col,
                    Uv0 = new Vector3(atlasRect.xMax, atlasRect.yMax, 0f),
                    Uv1Wind = Vector4.zero, Uv2Pivot = pivot0, Uv3Crown = crown3, Uv4Tint = tint,
                };

                // Winding is (0,2,1) and (1,2,3) over the corner order p00, p10, p01, p11.
                indices[leafIdxCursor++] = vertIndex;
                indices[leafIdxCursor++] = vertIndex + 2;
                indices[leafIdxCursor++] = vertIndex + 1;
                indices[leafIdxCursor++] = vertIndex + 1;
                indices[leafIdxCursor++] = vertIndex + 2;
                indices[leafIdxCursor++] = vertIndex + 3;
            }
        }

        /// <summary>
        /// Grows to the largest of needed, 256 and double the current size. All four arrays are
        /// replaced with zeroed ones, so stamp restarts at 0 and no index reads as seen.
        /// </summary>
        private void EnsureLookupCapacity(int needed)
        {
            if (needed <= radiusByIndex.Length) return;
            int newSize = Math.Max(needed, Math.Max(256, radiusByIndex.Length * 2));
            radiusByIndex = new float[newSize];
            axisByIndex = new int[newSize];
            hasSameAxisChild = new bool[newSize];
            seenStamp = new int[newSize];
            stamp = 0;
        }

        /// <summary>
        /// Uses right instead of up when dir is within about 18 degrees of vertical, to avoid a
        /// degenerate cross product; f1, f2 and dir are mutually orthogonal.
        /// </summary>
        private static void PerpendicularFrame(Vector3 dir, out Vector3 f1, out Vector3 f2)
        {
            Vector3 up = Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right;
            f1 = Vector3.Cross(dir, up).normalized;
            f2 = Vector3.Cross(dir, f1).normalized;
        }

        /// <summary>
        /// Integer mixer of alternating xor-shifts and multiplies; the same input always gives the
        /// same output.
        /// </summary>
        private static uint HashUint(uint x)
        {
            x ^= x >> 16; x *= 0x7feb352dU;
            x ^= x >> 15; x *= 0x846ca68bU;
            x ^= x >> 16; return x;
        }

        /// <summary>
        /// sides+1 entries so the closing angle 2π duplicates entry 0 for the seam vertex.
        /// </summary>
        private static float[] BuildCos(int sides)
        {
            var a = new float[sides + 1];
            for (int i = 0; i <= sides; i++) a[i] = Mathf.Cos(2f * Mathf.PI * i / sides);
            return a;
        }

        private static float[] BuildSin(int sides)
        {
            var a = new float[sides + 1];
            for (int i = 0; i <= sides; i++) a[i] = Mathf.Sin(2f * Mathf.PI * i / sides);
            return a;
        }
    }
}

/*
 * Turns an unskinned cow mesh into a skinned one on a CowLayout, and wraps the near and far
 * results with their coat in a CowModel. Skin visits every vertex once. It takes bone weights from
 * Weight, a muzzle mask from FaceMask and bind poses from BindPoses. Weight and FaceMask both
 * build soft regions by multiplying Smooth ramps. A CowModel returns its plain meshes directly and
 * builds mirrored copies through Mirror only on the first mirrored request, keeping them until
 * DestroyMirrors drops them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    /// <summary>
    /// The near and far LOD meshes of a cow with the coat texture both wear, plus mirrored
    /// copies of the meshes built on first use.
    /// </summary>
    public sealed class CowModel
    {
        public readonly Mesh Near;
        public readonly Mesh Far;
        public readonly Texture2D Coat;

        /// <summary>
        /// Caches that stay null until the first mirrored request, and again after DestroyMirrors,
        /// so the next request builds a fresh copy.
        /// </summary>
        private Mesh nearMirrored;
        private Mesh farMirrored;

        public CowModel(Mesh near, Mesh far, Texture2D coat)
        {
            Near = near;
            Far = far;
            Coat = coat;
        }

        public Mesh NearFor(bool mirrored)
        {
            if (!mirrored)
            {
                return Near;
            }
            return nearMirrored ?? (nearMirrored = Mirror(Near));
        }

        public Mesh FarFor(bool mirrored)
        {
            if (!mirrored)
            {
                return Far;
            }
            return farMirrored ?? (farMirrored = Mirror(Far));
        }

        public void DestroyMirrors()
        {
            // Both are handed to Herd.Kill even when still null; clearing the fields afterwards
            // makes NearFor and FarFor rebuild instead of returning the old meshes.
            Herd.Kill(nearMirrored);
            Herd.Kill(farMirrored);
            nearMirrored = null;
            farMirrored = null;
        }

        /// <summary>Reflection across the x axis. Leg bones are remapped by flipping the low bit
        /// of their offset from the first leg bone, so each vertex stays bound to the matching
        /// leg on the other side; triangle winding is reversed to keep faces outward.</summary>
        public static Mesh Mirror(Mesh source)
        {
            // Offsets 0 to 7 from Upper cover both four-bone leg runs, so XOR 1 pairs 5 with 6, 7
            // with 8, 9 with 10 and 11 with 12; body, neck, head, tail and udder indices lie below
            // Upper or at Udder and are returned unchanged.
            int Swap(int bone) => bone < LayoutBone.Upper || bone >= LayoutBone.Udder
                ? bone
                : LayoutBone.Upper + ((bone - LayoutBone.Upper) ^ 1);
            // Working on an instantiated copy leaves the source mesh untouched; only the data
            // changed below is written back.
            Mesh mirrored = UnityEngine.Object.Instantiate(source);
            mirrored.name = source.name + " mirrored";
            Vector3[] vertices = mirrored.vertices;
            Vector3[] normals = mirrored.normals;
            for (int index = 0; index < vertices.Length; index++)
            {
                vertices[index].x = -vertices[index].x;
            }
            for (int index = 0; index < normals.Length; index++)
            {
                normals[index].x = -normals[index].x;
            }
            // Mesh array properties hand out copies, so the negated values only take effect once
            // assigned back.
            mirrored.vertices = vertices;
            mirrored.normals = normals;
            Vector4[] tangents = mirrored.tangents;
            if (tangents.Length != 0)
            {
                for (int index = 0; index < tangents.Length; index++)
                {
                    // Negating w flips the bitangent sign, keeping the tangent frame consistent
                    // with the reflected normals.
                    tangents[index] = new Vector4(
                        -tangents[index].x,
                        tangents[index].y,
                        tangents[index].z,
                        -tangents[index].w);
                }
                mirrored.tangents = tangents;
            }
            List<Vector2> uvs = new List<Vector2>();
            mirrored.GetUVs(0, uvs);
            for (int index = 0; index < uvs.Count; index++)
            {
                // For meshes built by Skin, UV0 holds 0.6 × x, so negating u keeps UV0 equal to
                // 0.6 × the new x; UV1 and UV2 need no change.
                uvs[index] = new Vector2(-uvs[index].x, uvs[index].y);
            }
            mirrored.SetUVs(0, uvs);
            BoneWeight[] weights = mirrored.boneWeights;
            for (int index = 0; index < weights.Length; index++)
            {
                weights[index].boneIndex0 = Swap(weights[index].boneIndex0);
                weights[index].boneIndex1 = Swap(weights[index].boneIndex1);
                weights[index].boneIndex2 = Swap(weights[index].boneIndex2);
                weights[index].boneIndex3 = Swap(weights[index].boneIndex3);
            }
            mirrored.boneWeights = weights;
            // A reflection turns each triangle's winding around; swapping its last two indices
            // restores the original facing in every submesh.
            for (int sub = 0; sub < mirrored.subMeshCount; sub++)
            {
                int[] triangles = mirrored.GetTriangles(sub);
                for (int index = 0; index < triangles.Length; index += 3)
                {
                    (triangles[index + 1], triangles[index + 2]) =
                        (triangles[index + 2], triangles[index + 1]);
                }
                mirrored.SetTriangles(triangles, sub);
            }
            // The old bounds covered the unreflected x range.
            mirrored.RecalculateBounds();
            return mirrored;
        }

        /// <summary>Null when a mesh or the coat is missing, or a mesh has no bone weights.</summary>
        public static CowModel From(Mesh near, Mesh far, Texture2D coat)
        {
            return near != null
                && far != null
                && coat != null
                && near.boneWeights.Length > 0
                && far.boneWeights.Length > 0
                    ? new CowModel(near, far, coat)
                    : null;
        }

        /// <summary>One matrix per bone: the translation that takes the bone's rest position
        /// back to the origin.</summary>
        public static Matrix4x4[] BindPoses(CowLayout layout)
        {
            // A vertex at rest position r is mapped to r minus the bone's rest position; bones
            // carry no rest rotation or scale. For example, a bone resting at (0, 1, 0.5) takes
            // (0.1, 1.2, 0.5) to (0.1, 0.2, 0).
            Vector3[] rest = layout.RestPositions();
            Matrix4x4[] poses = new Matrix4x4[rest.Length];
            for (int bone = 0; bone < rest.Length; bone++)
            {
                poses[bone] = Matrix4x4.Translate(-rest[bone]);
            }
            return poses;
        }

        /// <summary>Builds a skinned copy of an unskinned mesh on a layout: bone weights per
        /// vertex, the face mask in the green vertex channel, scaled x/z in UV0, scaled height
        /// in UV1 and the source UVs in UV2.</summary>
        public static Mesh Skin(Mesh source, CowLayout layout, string name)
        {
            Vector3[] vertices = source.vertices;
            BoneWeight[] weights = new BoneWeight[vertices.Length];
            Color[] masks = new Color[vertices.Length];
            Vector2[] tufts = new Vector2[vertices.Length];
            Vector2[] measures = new Vector2[vertices.Length];
            for (int index = 0; index < vertices.Length; index++)
            {
                Vector3 point = vertices[index];
                weights[index] = Weight(point, layout);
                // Red and blue are zero and alpha is a fixed 0.5; only green varies, carrying the
                // FaceMask value.
                masks[index] = new Color(0, FaceMask(point, layout), 0, 0.5f);
                // Example: a vertex at (1, 1.5, -0.5) gets UV0 (0.6, -0.3) and UV1 (0.9, 0).
                tufts[index] = new Vector2(point.x * 0.6f, point.z * 0.6f);
                measures[index] = new Vector2(point.y * 0.6f, 0f);
            }
            Mesh mesh = new Mesh { name = name };
            // Only more than 65535 vertices needs 32-bit indices; the format has to be set before
            // SetTriangles.
            mesh.indexFormat = vertices.Length > ushort.MaxValue
                ? IndexFormat.UInt32
                : IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetNormals(source.normals);
            mesh.SetColors(masks);
            mesh.SetUVs(0, tufts);
            mesh.SetUVs(1, measures);
            mesh.SetUVs(2, source.uv);
            // Mesh.triangles gathers the indices of every submesh, so the skinned mesh always has
            // a single submesh.
            mesh.SetTriangles(source.triangles, 0);
            mesh.boneWeights = weights;
            // Weight emits bone indices 0 to 13, and each must index an entry of this array.
            mesh.bindposes = BindPoses(layout);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static float Smooth(float edge0, float edge1, float x)
        {
            // InverseLerp clamps to 0–1 and also takes edge0 above edge1, which gives a falling
            // ramp; SmoothStep then eases it. For example, Smooth(0.08, 0.13, 0.105) is 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(edge0, edge1, x));
        }

        /// <summary>1 on the muzzle and 0 elsewhere.</summary>
        public static float FaceMask(Vector3 p, CowLayout layout)
        {
            // Full strength needs p.z at least 0.16 past the head point, |x| at most 0.08, and p.y
            // no more than 0.05 above the head point; any one factor at 0 clears the mask.
            Vector3 head = layout.NeckRoot + layout.HeadOffset;
            float forward = Smooth(head.z + 0.06f, head.z + 0.16f, p.z);
            float centred = 1f - Smooth(0.08f, 0.13f, Mathf.Abs(p.x));
            float above = 1f - Smooth(head.y + 0.05f, head.y + 0.13f, p.y);
            return forward * centred * above;
        }

        /// <summary>Soft weights from overlapping regions; the two strongest influences are kept
        /// and normalised.</summary>
        public static BoneWeight Weight(Vector3 p, CowLayout layout)
        {
            List<(int bone, float weight)> influences = new List<(int, float)>();
            Vector3 udder = p - layout.UdderCenter;
            // Distance measured in units of the udder's three radii: 1 inside 0.7 of the
            // ellipsoid, 0 at its surface and beyond.
            float udderInfluence =
                1f
                - Smooth(
                    0.7f,
                    1f,
                    new Vector3(
                            udder.x / layout.UdderRadius,
                            udder.y / layout.UdderRadiusY,
                            udder.z / layout.UdderRadiusZ
                        )
                        .magnitude
                );
            Vector3 plumeBowl = layout.TailRoot;
            // The first ramp falls, so this factor is 1 for z at or below root.z - 0.03 and 0 from
            // root.z + 0.03. It also needs |x| under 0.1, and it fades out between 0.28 and 0.12
            // below the root's height.
            float plumeInfluence =
                Smooth(plumeBowl.z + 0.03f, plumeBowl.z - 0.03f, p.z)
                * (1f - Smooth(0.06f, 0.1f, Mathf.Abs(p.x)))
                * (1f - Smooth(plumeBowl.y - 0.28f, plumeBowl.y - 0.12f, p.y));
            int leg = -1;
            float legDistance = float.MaxValue;
            // Each leg is treated as a slanted line from its joint to its foot. At the vertex
            // height the line's z is interpolated (clamped at both ends), its x is the foot's, and
            // the leg nearest in the x/z plane wins.
            for (int index = 0; index < 4; index++)
            {
                Vector3 foot = layout.LegRoots[index];
                Vector3 back = foot + layout.JointOffset(index >= 2);
                float distance = new Vector2(p.x - foot.x, p.z - Mathf.Lerp(back.z, foot.z, Mathf.InverseLerp(back.y, foot.y, p.y))).magnitude;
                if (distance < legDistance)
                {
                    legDistance = distance;
                    leg = index;
                }
            }
            Vector3 jointLocal = layout.LegRoots[leg] + layout.JointOffset(leg >= 2);
            // Full within 0.14 of the leg line and below height 0.6; gone past 0.24 or above 0.82;
            // scaled down wherever the udder or plume claims the vertex.
            float legInfluence =
                (1f - Smooth(0.14f, 0.24f, legDistance))
                * (1f - Smooth(0.6f, 0.82f, p.y))
                * (1f - udderInfluence)
                * (1f - plumeInfluence);
            // Multiplied by (1 - legInfluence) so head weight fades where a leg claims the vertex.
            float headInfluence =
                Smooth(layout.NeckRoot.z + 0.05f, layout.NeckRoot.z + 0.3f, p.z)
                * Smooth(0.72f, 0.88f, p.y)
                * (1f - legInfluence);
            Vector3 head = layout.NeckRoot + layout.HeadOffset;
            // Splits the head weight: 0 at 0.08 behind the head point and 1 from 0.04 ahead of it
            // goes to bone 2; the rest goes to bone 1.
            float muzzle = Smooth(head.z - 0.08f, head.z + 0.04f, p.z);
            // Body gets whatever the other regions leave; overlapping regions can drive it below
            // zero, hence the clamp where it is added.
            float body = 1f;
            if (plumeInfluence > 0f)
            {
                // Falling ramp about the tail's middle joint: points below it go to TailMid,
                // points above to Tail.
                float rootHalf = Smooth(plumeBowl.y + layout.TailMidOffset.y + 0.06f, plumeBowl.y + layout.TailMidOffset.y - 0.06f, p.y);
                AddInfluence(LayoutBone.TailMid, plumeInfluence * rootHalf);
                AddInfluence(LayoutBone.Tail, plumeInfluence * (1f - rootHalf));
                body -= plumeInfluence;
            }
            if (legInfluence > 0f)
            {
                // Falling ramp: 1 from 0.04 below the joint, 0 from 0.05 above it. Points below
                // the joint go to the Lower bone 9 + leg, points above to the Upper bone 5 + leg.
                float knee = Smooth(jointLocal.y + 0.05f, jointLocal.y - 0.04f, p.y);
                AddInfluence(LayoutBone.Lower + leg, legInfluence * knee);
                AddInfluence(LayoutBone.Upper + leg, legInfluence * (1f - knee));
                body -= legInfluence;
            }
            if (udderInfluence > 0f)
            {
                AddInfluence(LayoutBone.Udder, udderInfluence * (1f - legInfluence));
                body -= udderInfluence * (1f - legInfluence);
            }
            if (headInfluence > 0f)
            {
                AddInfluence(LayoutBone.Head, headInfluence * muzzle);
                AddInfluence(LayoutBone.Neck, headInfluence * (1f - muzzle));
                body -= headInfluence;
            }
            AddInfluence(LayoutBone.Body, Mathf.Max(0f, body));
            // Strongest first; only two survive. Example: body 0.6, upper leg 0.3 and lower leg
            // 0.1 keep 0.6 and 0.3, normalised to 0.667 and 0.333.
            influences.Sort((a, b) => b.weight.CompareTo(a.weight));
            (int b0, float w0) = influences[0];
            (int b1, float w1) = influences.Count > 1 ? influences[1] : (0, 0f);
            // With a single influence the second slot is bone 0 at weight 0, and the first
            // normalises to 1.
            float sum = w0 + w1;
            return new BoneWeight
            {
                boneIndex0 = b0,
                weight0 = w0 / sum,
                boneIndex1 = b1,
                weight1 = w1 / sum,
            };

            void AddInfluence(int bone, float weight)
            {
                // Weights at or below 0.001 are dropped, so they never take one of the two slots.
                if (weight > 0.001f)
                {
                    influences.Add((bone, weight));
                }
            }
        }

        /// <summary>
        /// Bone index constants. Upper and Lower each start a run of four consecutive bones, offset
        /// by the leg number Weight picks.
        /// </summary>
        private static class LayoutBone
        {
            public const int Body = 0;
            public const int Neck = 1;
            public const int Head = 2;
            public const int Tail = 3;
            public const int TailMid = 4;
            public const int Upper = 5;
            public const int Lower = 9;
            public const int Udder = 13;
        }
    }
}

/*
 * Builds a one-metre banded post mesh once, holds it switched off, then stands it beside whatever
 * is being measured and switches it on. Create makes the one GameObject that every later call
 * works through, and it can return null, so callers must check for that first. Beside works out a
 * foot point from the subject's bounds, the camera direction, the sun and the world's ground
 * height, then passes it to At, which places the post and switches it on. Top, Hide and Destroy
 * all act on that same object, and Destroy also frees the mesh, material copy and noise texture
 * that Create made.
 */
using System;
using Torlavex.World;
using Torlavex.World.Buildings;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// A post you can measure the world against.
    ///
    /// <para>A building can tell you how big it is, because you know how tall a door is. A
    /// mountain and a lake cannot: a mountain 2 000 metres high against a lake 700 wide both fill
    /// “half the screen”.
    /// </para>
    /// <para>So the player meets a
    /// post, one metre high, in ten bands of a tenth of a metre,
    /// alternating so that every step of it is the same thickness.  It is built out of the same
    /// building material as everything else, because a
    /// measuring stick that stops matching what it measures is the lie again.</para>
    /// <para>It stands beside whatever the player is measuring.</para>
    /// </summary>
    public sealed class ScalePost
    {
        /// <summary>One metre: ten bands of a tenth of a metre each.</summary>
        public const float Height = 1f;

        /// <summary>A tenth of a metre. A whole number of them, or there is a half-band left over at the top.</summary>
        public const float Band = 0.1f;

        /// <summary>Thick enough that the banding reads as banding and not as a thin coat of colour.</summary>
        public const float Radius = 0.022f;

        // Its foot, which sits flat: a pillar with no footing looks like a glitch.
        public const float PlateHalf = 0.08f;

        /// <summary>How far out from the subject it is set.  Enough to be across, not so far that it is background.</summary>
        private const float Gap = 0.18f;

        /// <summary>How far above the ground the top of the foot plate stands.</summary>
        private const float PlateTop = 0.015f;

        /// <summary>How far below the world's own ground the buried part of it sits, so that the
        /// place it was planted reads as a place and not as an edge.</summary>
        private const float PlateBelow = 0.05f;

        /// <summary>
        /// The bands alternate starting from the bottom: band 0 is Pale and band 1 is Dark, and so
        /// on, so the top band (band 9 of ten) is Dark.
        /// </summary>
        private static readonly Color Dark = new Color(0.06f, 0.06f, 0.06f);
        private static readonly Color Pale = new Color(0.86f, 0.86f, 0.83f);
        private static readonly Color Plate = new Color(0.40f, 0.40f, 0.38f);

        // ----- build ------------------------------------------------------------------------

        /// <summary>The one thing that turns it off, so that a run can be compared
        /// with one or without one without rebuilding anything.</summary>
        public static bool Wanted => !LaunchArguments.Has("-noScalePost");

        /// <summary>
        /// This holder is owned by this instance alone; it carries the mesh and the material copy
        /// that Destroy frees.
        /// </summary>
        private readonly GameObject root;

        private ScalePost(GameObject root) { this.root = root; }

        /// <summary>Built once and simply switched off until it is placed. It costs nothing
        /// to hold, so there is no reason to build it on demand.</summary>
        public static ScalePost Create(Transform parent)
        {
            // Only the loaded asset is checked here; it is copied further down and never painted
            // directly.
            var material = Resources.Load<Material>("Buildings/Building");
            if (material == null)
            {
                // The measuring post and the building it measures have to be the same material,
                // or the patch of note only fixes one of them; which is exactly the kind of lie
                // this whole problem is about. If it is missing, say so and do without it.
                Debug.LogWarning("SelfTest: no building material, so no measuring post.");
                // Anything that calls Create has to cope with a null return, because this is how a
                // missing material is reported.
                return null;
            }

            // The mesh is built in local space with its foot at the origin, so the position At
            // gives the holder is exactly where the foot stands.
            var mesh = new BuildingMesh { GroundY = 0f, Seed = 0.17f };

            // A plate at the foot, so that what the player sees is a post and not a
            // post-shaped cutting: the foot of it is partly buried in the ground.
            mesh.Use(Plate, Surface.Paint, 0f);
            // With these numbers the plate's centre is at y = (0.015 − 0.05) / 2 = −0.0175 and its
            // half-height is 0.0325, so it runs from −0.05 to +0.015, and it is 0.16 m square.
            mesh.Box(Vector3.up * (PlateTop - PlateBelow) * 0.5f, Vector3.right * PlateHalf, Vector3.up * (PlateBelow + PlateTop) * 0.5f,
                Vector3.forward * PlateHalf, BoxFace.None);

            // 1f / 0.1f in floating point may land just under 10, so the value is rounded rather
            // than truncated; rounding gives ten bands.
            int bands = Mathf.RoundToInt(Height / Band);
            for (int i = 0; i < bands; i++)
            {
                mesh.Use(i % 2 == 0 ? Pale : Dark, Surface.Paint, 0f);
                // The bottom band starts 0.025 below the ground, inside the buried plate, so there
                // is no gap at the foot. Every other band starts at i × 0.1; band 3, for example,
                // runs from 0.3 to 0.4.
                float from = i == 0 ? -PlateBelow * 0.5f : i * Band;
                // Only the top band is capped: the bands are stacked, so the joins are never seen.
                mesh.Cylinder(Vector3.up * from, Vector3.up * ((i + 1) * Band), Radius, 16, capTop: i == bands - 1, capBottom: false);
            }

            var holder = new GameObject("Measuring post");
            holder.transform.SetParent(parent, false);
            // This mesh is created here and referenced by no asset, so Destroy has to free it.
            holder.AddComponent<MeshFilter>().sharedMesh = mesh.ToMesh("Measuring post");

            // The copy carries its own noise texture, so the shared building material is never
            // changed.
            var painted = new Material(material) { name = "Measuring post" };
            // This texture is read back and destroyed in Destroy, before the material that holds
            // it.
            painted.SetTexture("_NoiseTex", BuildingNoise.Create());
            var view = holder.AddComponent<MeshRenderer>();
            view.sharedMaterial = painted;

            view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            // The post stays invisible until At switches it on.
            holder.SetActive(false);
            return new ScalePost(holder);
        }

        /// <summary>Set the post down where it will be seen from: beside the subject, across
        /// the line from it to the camera, clear of the thing being measured.</summary>
        /// <param name="subject">The bounds of the thing being measured.</param>
        /// <param name="toCamera">From the subject to wherever the camera is sitting.</param>
        /// <param name="groundAt">The world’s own ground at a point, rather than the nearest
        /// collider (which here is the post’s own buried foot plate, and would put it into the
        /// ground by exactly the amount the ground has undulated under it).</param>
        public Vector3 Beside(Bounds subject, Vector3 toCamera, Func<Vector3, float> groundAt)
        {
            // The camera's direction, flattened onto the ground.
            var outward = new Vector3(toCamera.x, 0f, toCamera.z);
            // When the camera is straight above, or toCamera is zero, there is no horizontal
            // direction left, so forward is used; this also avoids normalising a zero vector.
            if (outward.sqrMagnitude < 1e-6f) outward = Vector3.forward;
            outward.Normalize();

            // Either side of the subject works, but side by side is what reads as comparing two
            // things; the side the sun points towards is chosen.
            var side = Vector3.Cross(Vector3.up, outward);
            var sun = RenderSettings.sun != null ? RenderSettings.sun.transform.forward : Vector3.down;
            // side is horizontal and at right angles to outward. With no sun, Vector3.down has no
            // horizontal part, the dot product is 0, and the first side is kept.
            if (Vector3.Dot(side, new Vector3(sun.x, 0f, sun.z)) < 0f) side = -side;

            // Far enough out that the mountain or the building behind it does not touch it,
            // because a measuring stick clipped against a seventy-metre cliff measures
            // nothing at all and looks like a hole in the cliff.
            float clear = Mathf.Abs(side.x) * subject.extents.x + Mathf.Abs(side.z) * subject.extents.z;
            // clear is how far the subject's box reaches along side. For side (1,0,0) and an x
            // extent of 5, the foot lands 5.18 m from the centre.
            var foot = new Vector3(subject.center.x, 0f, subject.center.z) + side * (clear + Gap);
            // The world's own ground at that point, not whatever the post's own buried foot
            // happens to be under it: a post whose foot is pushed up into
            // whichever plate was nearest would stand at a height that means nothing, and by the
            // amount the ground has undulated under it.
            foot.y = groundAt(foot);
            // outward has already been flattened and normalised, so At's own flattening does not
            // change it.
            return At(foot, outward);
        }

        /// <summary>Place it with its foot at an exact point, facing along the flattened
        /// direction to the camera.</summary>
        public Vector3 At(Vector3 foot, Vector3 toCamera)
        {
            // It turns toward the camera, so that the bands are seen face on.
            var back = new Vector3(toCamera.x, 0f, toCamera.z);
            if (back.sqrMagnitude < 1e-6f) back = Vector3.forward;

            // LookRotation points the post's forward axis toward the camera, so the stripes face
            // the viewer.
            root.transform.SetPositionAndRotation(foot, Quaternion.LookRotation(back.normalized));
            root.SetActive(true);
            // The same foot point is returned so that callers can place other things relative to
            // it.
            return foot;
        }

        /// <summary>Where the top of it is, for the caption that says what it is measuring.</summary>
        public Vector3 Top => root.transform.position + Vector3.up * Height;

        public void Hide()
        {
            // Hiding keeps the mesh and material, so At can show the post again later without
            // rebuilding it.
            if (root != null) root.SetActive(false);
        }

        /// <summary>Its mesh and its painted material's noise, which no asset holds.</summary>
        public void Destroy()
        {
            if (root == null) return;

            var renderer = root.GetComponent<MeshRenderer>();
            // Only a renderer that still has a material gets its texture and material freed.
            if (renderer != null && renderer.sharedMaterial is Material painted)
            {
                // The texture is read from the material, so it must be destroyed before the
                // material itself.
                UnityEngine.Object.Destroy(painted.GetTexture("_NoiseTex"));
                UnityEngine.Object.Destroy(painted);
            }

            var filter = root.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) UnityEngine.Object.Destroy(filter.sharedMesh);
            // The holder goes last, after the assets it referenced have been freed.
            UnityEngine.Object.Destroy(root);
        }
    }
}

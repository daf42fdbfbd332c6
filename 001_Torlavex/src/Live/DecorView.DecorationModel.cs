/*
 * Turns placed garden decorations into Unity objects and animates the ghost of the one being
 * placed. BuildDecoration takes a model from a lazily loaded library and builds one LOD tier per
 * mesh level. Each tier gets palette-tinted materials and may add a head, moss shells and a
 * foundation. Where the library or the model is absent it falls back to magenta box parts.
 * DecorationPose and its height helpers compute where a decoration rests on the ground, for set
 * items and the ghost alike. SetGhostRoots reads the seat state that GhostGlided last wrote, so it
 * sees the current frame's glide only when it is called after GhostGlided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using static Torlavex.World.SceneScan;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    /// <summary>The garden's decorations and the ghost of one being placed: library models with
    /// their levels of detail, tints and foundations, or magenta boxes where the library lacks
    /// them.</summary>
    public sealed partial class DecorView : IDecorView, IBulk
    {
        /// <summary>Where the ghost is drawn. An unsettled pose is drawn as given and remembered; once
        /// it settles at the same place the ghost glides from that pose to the settled one over
        /// 0.15 seconds, then rests there.</summary>
        (Vector3, Quaternion) GhostGlided((string, int, int, float, int) place, Vector3 position, Quaternion rotation, bool settled)
        {
            // An unsettled pose resets the glide. The pose becomes the start of the next glide,
            // and seat state 0 tells SetGhostRoots that nothing is gliding.
            if (!settled)
            {
                ghostAsked = (place, position, rotation);
                ghostGlide = null;
                ghostSeatState = 0;
                return (position, rotation);
            }

            // When GhostClockForTest is set it replaces the unscaled clock, so a glide can be
            // stepped by hand. Unscaled time keeps the glide running while the time scale is zero.
            float clock = GhostClockForTest ?? Time.unscaledTime;
            // A glide starts only on the first settled frame after an unsettled one at the same
            // place. Because ghostAsked is cleared below, later settled frames only continue the
            // glide.
            if (ghostAsked is var asked && asked.HasValue && asked.Value.Item1 == place)
            {
                ghostGlide = (place, asked.Value.Item2, asked.Value.Item3, clock);
            }

            ghostAsked = null;
            // Example: 0.075 s after the start the fraction is 0.5 and SmoothStep keeps it at 0.5.
            // The ghost is then drawn halfway between the remembered and settled poses, with seat
            // state 1.
            if (ghostGlide is var g && g.HasValue && g.Value.Item1 == place && clock - g.Value.Item4 < GhostGlideSeconds)
            {
                float t = Mathf.SmoothStep(0f, 1f, (clock - g.Value.Item4) / GhostGlideSeconds);
                ghostSeatState = 1;
                return (Vector3.Lerp(g.Value.Item2, position, t), Quaternion.Slerp(g.Value.Item3, rotation, t));
            }

            // After 0.15 s, or once the place has changed, the ghost rests on the settled pose and
            // seat state 2 marks it as at rest.
            ghostGlide = null;
            ghostSeatState = 2;
            return (position, rotation);
        }

        /// <summary>Grows the ghost's roots onto the tree it is proposed against: seats its mount on
        /// that tree's bark and builds the roots there, or clears them where the tree has no bark or
        /// no seat is found. <paramref name="up"/> is the tree's leaning axis (null upright). The
        /// roots are rebuilt only when the tree, turn, height, offset or seat state change.</summary>
        public void SetGhostRoots(string id, string tree, Vector3 foot, float height, int yaw, int? up, int outMm = 0, int yawFine = 0)
        {
            // Without the ghost or its root holder there is nothing to draw. An id with no mount
            // card also returns early and leaves the current roots as they are.
            if (ghost == null || ghostRoots == null)
            {
                return;
            }

            // The ghost's own variant applies only when id is the ghost's; any other id uses
            // variant 0.
            MountCard mount = MountFor(id, ghostId == id ? ghostVariant : 0);
            if (mount == null)
            {
                return;
            }

            // A missing TreeSurface callback, or a fetch whose flag is false, means there is no
            // bark. The roots are then cleared and the cache key dropped, so the next bark is
            // built fresh.
            var fetched = TreeSurface?.Invoke(tree);
            if (!fetched.HasValue || !fetched.Value.Item1)
            {
                ghostRoots.Clear();
                ghostRootsAt = null;
                return;
            }

            float f = UpOf(tree, foot, height, up, fetched.Value.Item2);
            // outMm is in millimetres, so an offset of 250 reaches FindSoon as 0.25.
            var seat = new DecorSeat();
            var actual = false;
            bool settled = DecorSeats.FindSoon(fetched.Value.Item2, Play.OrchidBearing.Bearing(yaw, yawFine), f, mount, ref seat, ref actual, outMm * 0.001f);
            // The state is -1 when no seat is found and 0 when the seat found is not actual. An
            // actual seat gives 1 while GhostGlided reports a glide, and 2 otherwise.
            int state = settled ? actual ? ghostSeatState == 1 ? 1 : 2 : 0 : -1;
            // State 1 is never skipped, so while gliding the roots are rebuilt every frame with
            // the ghost's current worldToLocalMatrix. The other states skip the rebuild only when
            // tree, yaw, fine yaw, height, offset and state all match exactly.
            if (state != 1 && ghostRootsAt is var at && at.HasValue && at.Value.Item1 == tree && at.Value.Item2 == yaw && at.Value.Item3 == yawFine && at.Value.Item4 == f && at.Value.Item5 == outMm && at.Value.Item6 == state)
            {
                return; // the unchanged drag frame: what is on it is still the answer
            }

            ghostRootsAt = (tree, yaw, yawFine, f, outMm, state);
            // Clearing the carried key makes a later SetGhostRootsCarried rebuild, even on a seat
            // it drew before.
            ghostCarriedAt = null;
            if (!settled)
            {
                ghostRoots.Clear();
                return;
            }
            var cost = OrchidDragCost.Start();
            // The roots are built in the ghost's local frame, using the matrix the ghost's
            // transform has at this moment.
            DecorRoots.Build(ghostRoots, fetched.Value.Item2, seat, mount, DecorRoots.Seed("ghost"), ghost.transform.worldToLocalMatrix, 3, SwayReach, 2);
            OrchidDragCost.Stop("root build", cost);
        }

        /// <summary>The carried flavour: the ghost's roots grow at one of a placed decoration's spots,
        /// on the bark that decoration seats it on. Rebuilt only when the seat changes.</summary>
        public void SetGhostRootsCarried(string id, string cell, long host, int spot, int yaw)
        {
            int variant = ghostId == id ? ghostVariant : 0;
            if (ghost == null || ghostRoots == null)
            {
                return;
            }

            MountCard mount = MountFor(id, variant);
            if (mount == null)
            {
                return;
            }

            Item e;
            BarkSurface surface;
            DecorSeat seat;
            // Every failure clears the roots: no such item, an item not yet placed, a spot outside
            // the look's spot list, or no seat from MountSeat.
            if (!items.TryGetValue(Key(cell, host), out e) || !e.Placed || spot < 0 || spot >= DecorLooks.LookOf(e.Id).Spots.Count || !MountSeat(e, DecorLooks.LookOf(e.Id).Spots[spot], id, yaw, variant, out surface, out seat))
            {
                ClearGhostRoots();
                return;
            }

            (string, long, int, Vector3) at = (cell, host, spot, seat.Position);
            // The key includes the seat position, so the same spot is rebuilt when its seat moves.
            if (ghostCarriedAt is var now && now.HasValue && now.Value == at)
            {
                return; // the same seat under a drifting fingertip: what is drawn still holds
            }

            ghostCarriedAt = at;
            // Dropping the tree key lets a later SetGhostRoots rebuild after carried roots have
            // replaced its own.
            ghostRootsAt = null;
            // The carried flavour builds with the mount's OnDecoration card rather than the mount
            // itself.
            DecorRoots.Build(ghostRoots, surface, seat, mount.OnDecoration, DecorRoots.Seed("ghost"), ghost.transform.worldToLocalMatrix, 3, SwayReach, 2);
        }

        /// <summary>The ghost's flower model: the library prefab's "-play" parts in the ghost
        /// material, casting no shadow.</summary>
        void GhostModel(Transform parent, ModelLibrary.FlowerModel model, string id)
        {
            // Created under the parent without keeping its world position, then reset to the
            // parent's origin and turned by ModelFrame for this id.
            GameObject part = UnityEngine.Object.Instantiate(model.prefab, parent, worldPositionStays: false);
            part.name = "model";
            part.transform.localPosition = Vector3.zero;
            part.transform.localRotation = ModelFrame(id);
            foreach (Renderer r in part.GetComponentsInChildren<Renderer>(includeInactive: true))
            {
                // Only the "-play" parts show, and never a pot: the pot is the decoration's own.
                if (!r.name.Contains("-play") || r.name.StartsWith(PotPrefix, StringComparison.Ordinal))
                {
                    r.gameObject.SetActive(false);
                    continue;
                }

                // Every slot gets the ghost material and the slot count is kept, so each submesh
                // still has a material.
                r.sharedMaterials = Enumerable.Repeat(ghostMaterial, r.sharedMaterials.Length).ToArray();
                r.shadowCastingMode = ShadowCastingMode.Off; // a translucent ghost floats
            }
        }

        // --- the LOD'd model

        /// <summary>The library's decoration tiers.</summary>
        public static int DecorationLevels => DecorationSwitches.Length;

        static ModelLibrary.DecorationModel? Decoration(string id)
        {
            // The library is static and loads at most once for all views. A failed load sets
            // modelsMissing, so it is neither retried nor logged again.
            if (models == null && !modelsMissing)
            {
                try
                {
                    models = ModelLibrary.Load();
                }
                catch (Exception error)
                {
                    modelsMissing = true;
                    Debug.LogError($"Decor: no model library, so the garden decorations draw as magenta boxes ({error.Message}).");
                }
            }

            ModelLibrary.DecorationModel? model = models?.Decoration(id);
            // HashSet.Add returns false for an id already logged, so each missing decoration is
            // logged once. A null result makes callers draw a box.
            if (!model.HasValue && decorationsMissing.Add(id))
            {
                Debug.LogError($"Decor: the model library has no garden decoration \"{id}\" (Art/Decorations/{id}.glb), so it draws as a magenta box. Run unity/tools/gb.sh setup and build again.");
            }

            return model;
        }

        /// <summary>The per-palette tinted clone of a decoration's material, or the shared baked one
        /// when its look does not tint.</summary>
        static Material DecorationMaterial(DecorLooks.Look look, ModelLibrary.DecorationModel model, int palette)
        {
            // The palette picks a tint set, clamped into range. With three sets, palette 5 uses
            // the third and a negative palette uses the first. A look with no sets has no tints.
            Color?[] tints = look.SlotTints.Count == 0 ? Array.Empty<Color?>() : look.SlotTints[Mathf.Clamp(palette, 0, look.SlotTints.Count - 1)];
            if (!tints.Any(t => t.HasValue))
            {
                // With no slot tinted, the shared baked material is used and nothing is cloned.
                return model.material;
            }

            string key = $"{look.Id}/{model.id}/{palette}";
            // Unity's null test also catches a cached material that was destroyed. That material
            // is cloned again and replaces the entry.
            if (decorationMaterials.TryGetValue(key, out Material tinted) && tinted != null)
            {
                return tinted;
            }

            // One clone is made per look, model and palette, and it is shared by every decoration
            // with that key.
            tinted = new Material(model.material) { name = $"{model.id} palette {palette}" };
            tinted.SetVector("_TintA", TintVector(tints, look.SlotDefaults, 0));
            tinted.SetVector("_TintB", TintVector(tints, look.SlotDefaults, 1));
            return decorationMaterials[key] = tinted;
        }

        /// <summary>The moss shells' material: tinted by the palette's first slot where it has one,
        /// the baked one otherwise.</summary>
        static Material MossShellMaterial(DecorLooks.Look look, ModelLibrary.DecorationModel model, int palette)
        {
            Vector4 wool = TintVector(look.SlotTints.Count == 0 ? Array.Empty<Color?>() : look.SlotTints[Mathf.Clamp(palette, 0, look.SlotTints.Count - 1)], look.SlotDefaults, 0);
            // w is 0 when the first slot is untinted or missing, so the moss keeps its baked
            // material.
            if (wool.w == 0f)
            {
                return model.mossMaterial;
            }

            // The moss suffix keeps these clones apart from the body clones in the same cache.
            string key = $"{look.Id}/{model.id}/{palette}/moss";
            if (decorationMaterials.TryGetValue(key, out Material tinted) && tinted != null)
            {
                return tinted;
            }

            tinted = new Material(model.mossMaterial) { name = $"{model.id} moss palette {palette}" };
            tinted.SetVector("_TintA", wool);
            return decorationMaterials[key] = tinted;
        }

        /// <summary>The two-slot shader's multiply for one tint slot: the tint divided by the slot's
        /// default luminance, so the pixel keeps its own value and takes the tint's hue. w is 1 where
        /// the slot is tinted; the vector is zero where it is not.</summary>
        public static Vector4 TintVector(Color?[] tints, Color[] defaults, int k)
        {
            // Out-of-range slots, unset tints and slots with no default all give the zero vector,
            // which callers treat as untinted.
            if (k >= tints.Length || !tints[k].HasValue || k >= defaults.Length)
            {
                return Vector4.zero;
            }

            Color d = defaults[k].linear;
            // This is the luminance of the linear default, floored at 0.0001 so a black default
            // cannot divide by zero. Example: a linear 0.5 grey default has luminance 0.5, so a
            // tint of (0.8, 0.2, 0.1) yields (1.6, 0.4, 0.2, 1).
            float value = Mathf.Max(0.0001f, 0.2126f * d.r + 0.7152f * d.g + 0.0722f * d.b);
            Color a = tints[k].Value.linear;
            return new Vector4(a.r / value, a.g / value, a.b / value, 1f);
        }

        void BuildDecoration(Item item, DecorLooks.Look look)
        {
            // The previous parts and renderers are cleared first, so a rebuilt decoration keeps
            // nothing from before.
            item.Parts = Array.Empty<DecorParts.Part>();
            item.Renderers = Array.Empty<Renderer>();
            item.PickParts = null;
            // With no model, box parts are coloured a fixed magenta and instantiated under the
            // root with the lit material; no LOD group is made.
            if (!(Decoration(look.Decoration) is { } model))
            {
                item.Parts = DecorParts.Build("box");
                foreach (DecorParts.Part part in item.Parts)
                {
                    part.Fixed = Color.magenta;
                }

                item.Renderers = DecorParts.Instantiate(item.Root.transform, item.Parts, lit);
                return;
            }

            // The LOD group and the foundation both hang off this object under the item's root.
            var mesh = new GameObject("model");
            mesh.transform.SetParent(item.Root.transform, false);
            Material material = DecorationMaterial(look, model, item.Palette);
            // A light look with a head model adds a head. If that head is absent from the library,
            // the decoration is built without it.
            ModelLibrary.DecorationModel? top = look.Light?.HeadModel is { } h ? Decoration(h) : null;
            var lods = new LOD[model.levels.Length];
            for (int k = 0; k < model.levels.Length; k++)
            {
                var part = new GameObject("LOD" + k);
                part.transform.SetParent(mesh.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = model.levels[k];
                var renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.On;

                // The moss shells are an extra mesh on the densest tier only, skipped on mobile.
                bool moss = k == 0 && model.mossShells != null && model.mossMaterial != null && !Torlavex.QualityTier.Mobile;
                if (model.mossShells != null)
                {
                    MossLayer.Apply();
                }

                // Renderer slots are body first, head at 1 and moss last. With both head and moss
                // that gives [body, head, moss]; with moss alone it gives [body, moss].
                Renderer[] renderers = new Renderer[1 + (top.HasValue ? 1 : 0) + (moss ? 1 : 0)];
                renderers[0] = renderer;
                if (moss)
                {
                    var shells = new GameObject(MossShellsName);
                    shells.transform.SetParent(part.transform, false);
                    shells.AddComponent<MeshFilter>().sharedMesh = model.mossShells;
                    var mossRenderer = shells.AddComponent<MeshRenderer>();
                    mossRenderer.sharedMaterial = MossShellMaterial(look, model, item.Palette);
                    mossRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderers[renderers.Length - 1] = mossRenderer;
                }

                if (top is { } head)
                {
                    var headObject = new GameObject("head");
                    headObject.transform.SetParent(part.transform, false);
                    // The head sits on its axle, turned by the negative tilt about x, and its
                    // transform is kept in item.Heads.
                    headObject.transform.SetLocalPositionAndRotation(look.Light.HeadAxle, Quaternion.Euler(-item.Tilt, 0f, 0f));
                    item.Heads.Add(headObject.transform);
                    // Head tiers are clamped: a head with two levels uses its second level for
                    // tiers 1 and above.
                    headObject.AddComponent<MeshFilter>().sharedMesh = head.levels[Mathf.Min(k, head.levels.Length - 1)];
                    var topRenderer = headObject.AddComponent<MeshRenderer>();
                    topRenderer.sharedMaterial = DecorationMaterial(look, head, item.Palette);
                    topRenderer.shadowCastingMode = ShadowCastingMode.On;
                    renderers[1] = topRenderer;
                }

                // A model's levels line up with the last switches. With four switches and a
                // two-level model the offset is 2, so tier 0 uses switch 2 and tier 1 uses switch
                // 3. A model with more levels than switches clamps to the last switch.
                lods[k] = new LOD(DecorationSwitches[Mathf.Min(k + Mathf.Max(0, DecorationSwitches.Length - model.levels.Length), DecorationSwitches.Length - 1)], renderers);
            }

            LODGroup group = mesh.AddComponent<LODGroup>();
            // With CrossFade and animated crossfading, tiers blend over time instead of swapping
            // at once.
            group.fadeMode = LODFadeMode.CrossFade;
            group.animateCrossFading = true;
            group.SetLODs(lods);
            group.RecalculateBounds();
            // A foundation needs the Foundations switch, a foundation id on the look, and that id
            // in the library; otherwise the model stands alone.
            if (!Foundations || !(look.Foundation is { } id) || !(Decoration(id) is { } foundation))
            {
                return; // no foundation: the model is all there is
            }

            item.Foundation = new GameObject("foundation").transform;
            // The foundation is parented under the model object, so the group's tiers can include
            // its renderers.
            item.Foundation.SetParent(mesh.transform, false);
            for (int k = 0; k < lods.Length; k++)
            {
                var part = new GameObject("LOD" + k);
                part.transform.SetParent(item.Foundation, false);
                part.AddComponent<MeshFilter>().sharedMesh = foundation.levels[Mathf.Min(k, foundation.levels.Length - 1)];
                var renderer = part.AddComponent<MeshRenderer>();
                // A look with FoundationPalette tints the foundation like the body; otherwise the
                // foundation keeps its baked material.
                renderer.sharedMaterial = look.FoundationPalette ? DecorationMaterial(look, foundation, item.Palette) : foundation.material;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                // LOD is a struct and SetLODs takes a copy, so the group must be given the array
                // again once every tier has its foundation renderer.
                lods[k].renderers = lods[k].renderers.Append(renderer).ToArray();
            }

            group.SetLODs(lods);
        }

        /// <summary>The ghost's decoration: its second tier, and its foundation's where foundations
        /// show, in the ghost material and casting no shadow.</summary>
        void GhostDecoration(Transform parent, ModelLibrary.DecorationModel model, DecorLooks.Look look = null)
        {
            // This is reset first, so a rebuilt ghost without a foundation reports none.
            ghostFoundation = null;
            if (Foundations && look != null && look.Foundation != null && Decoration(look.Foundation) is { } stand)
            {
                var part = new GameObject("foundation");
                part.transform.SetParent(parent, false);
                // Uses tier 1, or tier 0 where the foundation has a single level, matching the
                // body below.
                part.AddComponent<MeshFilter>().sharedMesh = stand.levels[Mathf.Min(1, stand.levels.Length - 1)];
                Renderer standRenderer = part.AddComponent<MeshRenderer>();
                standRenderer.sharedMaterial = ghostMaterial;
                standRenderer.shadowCastingMode = ShadowCastingMode.Off;
                ghostFoundation = part;
            }

            var body = new GameObject("model");
            body.transform.SetParent(parent, false);
            body.AddComponent<MeshFilter>().sharedMesh = model.levels[Mathf.Min(1, model.levels.Length - 1)];
            var renderer = body.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = ghostMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            // ghostModel holds only the body renderer; the foundation is reachable through
            // ghostFoundation.
            ghostModel = renderer;
        }

        /// <summary>Where a decoration of this look, centred at its foot (x,z) and turned by
        /// <paramref name="yaw"/>, sits and turns: a level one at the lowest of its centre and inset
        /// corners (or at its foundation's level), a tilted one on the plane through its inset
        /// corners. Shared by the set model and the ghost, so the preview rests exactly where the
        /// decoration does.</summary>
        public static (Vector3, Quaternion) DecorationPose(DecorLooks.Look look, float x, float z, int yaw, Func<float, float, float> groundY)
        {
            var turn = Quaternion.Euler(0f, yaw, 0f);
            Vector3 forward = turn * Vector3.forward;
            Vector3 side = turn * Vector3.right;
            Vector3 centre = SiteFrame.ToUnity(x, 0f, z);
            // Ground offsets a point along the turned forward and side axes, then maps it back to
            // site coordinates, because groundY takes site x,z.
            Vector3 Ground(float along, float across)
            {
                Vector3 point = centre + forward * along + side * across;
                (float px, float pz) = SiteFrame.FromUnity(point);
                return new Vector3(point.x, groundY(px, pz), point.z);
            }
            // Size.y runs along forward and Size.x runs across. An inset of 0.5 reaches the
            // outline's corners, while tilted looks pull in to 0.45. A 1 m long tilted look
            // therefore samples 0.45 m ahead and behind.
            float inset = look.Stance == "tilt" ? 0.45f : 0.5f;
            float insetLength = look.Size.y * inset;
            float insetWidth = look.Size.x * inset;
            Vector3[] insetCorners = { Ground(insetLength, insetWidth), Ground(insetLength, -insetWidth), Ground(-insetLength, insetWidth), Ground(-insetLength, -insetWidth) };
            if (look.Stance != "tilt")
            {
                // Level looks with a foundation that may lean or rise go to SetIn. Other level
                // looks use LevelHeight while foundations are on. With foundations off, the level
                // is the lowest of the centre and the inset corners.
                if (Foundations && look.Foundation != null && (look.Lean > 0f || look.Rise < float.PositiveInfinity))
                {
                    return SetIn(look, x, z, turn, groundY);
                }
                if (Foundations)
                {
                    return (new Vector3(centre.x, LevelHeight(look, x, z, turn, groundY), centre.z), turn);
                }
                float level = Mathf.Min(groundY(x, z), insetCorners.Min(c => c.y));
                return (new Vector3(centre.x, level, centre.z), turn);
            }

            // A tilted decoration lies on the plane through its inset corners.
            Vector3 ahead = (insetCorners[0] + insetCorners[1]) / 2f;
            Vector3 behind = (insetCorners[2] + insetCorners[3]) / 2f;
            Vector3 across = (insetCorners[0] + insetCorners[2]) / 2f;
            Vector3 down = (insetCorners[1] + insetCorners[3]) / 2f;
            Vector3 normal = Vector3.Cross(ahead - behind, across - down).normalized;
            // The normal is flipped to point up, whichever way the cross product came out.
            if (normal.y < 0f)
            {
                normal = -normal;
            }

            // A degenerate cross product normalizes to zero; this test catches it and uses up
            // instead.
            if (normal.sqrMagnitude < 0.5f)
            {
                normal = Vector3.up;
            }

            Vector3 heading = Vector3.ProjectOnPlane(forward, normal).normalized;
            // The average of the four corners, lowered to the centre's ground where that is lower.
            Vector3 resting = (ahead + behind) / 2f;
            resting.y = Mathf.Min(resting.y, groundY(x, z));
            if (Foundations)
            {
                if (look.Foundation != null)
                {
                    // With foundations on, a look with a foundation is first raised by
                    // ClearOfPlane, then every look is lowered by its sink.
                    resting.y += ClearOfPlane(look, x, z, turn, resting, normal, groundY);
                }

                resting.y -= look.Sink;
            }
            return (resting, Quaternion.LookRotation(heading, normal));
        }

        /// <summary>The lowest and highest ground under a look's outline at (x,z), turned by
        /// <paramref name="turn"/>: sampled on a grid spaced at most <c>StandStep</c> apart, capped
        /// at nine points a side.</summary>
        public static (float, float) GroundUnder(DecorLooks.Look look, float x, float z, Quaternion turn, Func<float, float, float> groundY)
        {
            Vector3 forward = turn * Vector3.forward;
            Vector3 side = turn * Vector3.right;
            Vector3 centre = SiteFrame.ToUnity(x, 0f, z);
            // Steps per side are ceil(extent / StandStep), capped at 4. That gives at most 9
            // points per line and 81 in all, and an extent of zero samples only the centre line.
            int alongs = Mathf.Min(4, Mathf.CeilToInt(look.Outline.x / StandStep));
            int acrosses = Mathf.Min(4, Mathf.CeilToInt(look.Outline.y / StandStep));
            // Index 0 always lies in both ranges, so at least one sample replaces these sentinels.
            float low = float.MaxValue;
            float high = float.MinValue;
            // along ranges over acrosses and scales Outline.y on the forward axis; across ranges
            // over alongs and scales Outline.x sideways. The grid therefore spans ±Outline.y ahead
            // and ±Outline.x to each side.
            for (int along = -acrosses; along <= acrosses; along++)
            {
                for (int across = -alongs; across <= alongs; across++)
                {
                    (float px, float pz) = SiteFrame.FromUnity(centre + forward * (acrosses == 0 ? 0f : look.Outline.y * along / acrosses) + side * (alongs == 0 ? 0f : look.Outline.x * across / alongs));
                    float g = groundY(px, pz);
                    if (g < low)
                    {
                        low = g;
                    }

                    if (g > high)
                    {
                        high = g;
                    }
                }
            }

            return (low, high);
        }

        /// <summary>The Unity height a level decoration rests at: with a foundation, the highest
        /// ground under its outline less its bury, never below the lowest; otherwise the lowest
        /// ground at its centre and at eight points round its foot, less its sink (at least
        /// 1cm).</summary>
        static float LevelHeight(DecorLooks.Look look, float x, float z, Quaternion turn, Func<float, float, float> groundY)
        {
            if (look.Foundation != null)
            {
                (float low, float high) = GroundUnder(look, x, z, turn, groundY);
                // Example: ground from 1.0 to 1.3 with a bury of 0.2 rests at 1.1. With a bury of
                // 0.5 the lowest ground, 1.0, wins.
                return Mathf.Max(low, high - look.Bury);
            }

            // Reach is the catalog's foot size converted from centimetres, or else half the
            // smaller size. A null id is looked up as the empty string.
            float reach = Torlavex.Play.Decor.Catalog.TryGetValue(look.Id ?? "", out Torlavex.Play.Decor.Entry e)
                ? e.FootCm / 100f
                : Mathf.Min(look.Size.x, look.Size.y) / 2f;
            float level = groundY(x, z);
            Vector3 centre = SiteFrame.ToUnity(x, 0f, z);
            for (int k = 0; k < 8; k++)
            {
                // Eight samples at 45° steps on a circle of that reach, in addition to the centre
                // sample taken above.
                float angle = k * Mathf.PI / 4f;
                (float px, float pz) = SiteFrame.FromUnity(centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach);
                level = Mathf.Min(level, groundY(px, pz));
            }

            // Sink is floored at 1 cm, so the lowest ground at 2.00 with a sink of 0 gives 1.99.
            return level - Mathf.Max(look.Sink, 0.01f);
        }

        /// <summary>
        /// Returns null for an unknown cell and number.
        /// </summary>
        public Transform RootOf(string cell, long n) => items.TryGetValue(Key(cell, n), out Item item) ? item.Root.transform : null;

        /// <summary>The ghost's foundation, or null where it has none.</summary>
        public Transform GhostFoundationForTest => ghostFoundation != null ? ghostFoundation.transform : null;

        /// <summary>The set foundations, by decoration and the foundation's own transform — empty in
        /// the boxes world.</summary>
        public IEnumerable<(string, long, Transform)> FoundationsForTest() => items.Values.Where(item => item.Foundation != null).Select(item => (item.Cell, item.N, item.Foundation));

        /// <summary>One set decoration's head transforms, on their tilt pivots — empty for unknown
        /// cells.</summary>
        /// The items drawn on a stump, as (cell, n), for tests.
        public IEnumerable<(string, long)> NodesOnForTest(string stump) => items.Values.Where(item => item.Stump == stump).Select(item => (item.Cell, item.N));
        public IReadOnlyList<Transform> HeadsForTest(string cell, long n) => items.TryGetValue(Key(cell, n), out Item item) ? item.Heads : Array.Empty<Transform>();
    }
}

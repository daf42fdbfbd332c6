/*
 * The decor mode, the selection and hover rings, and the ray and ground queries of the decor view
 * contract: where an item of a kind stands on the ground, which model or holder a ray meets first,
 * and the drag preview at a site point. Rings are repainted only for the items whose state changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Ground;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    public sealed partial class DecorView
    {
        /// <summary>The flower copies drawing parked flower models, when flowers are drawn as copies.</summary>
        public FlowerCopies Copies { get; set; }

        /// <summary>A host tree's bark as the world view reads it; Ok is false without one.</summary>
        public Func<string, (bool Ok, BarkSurface Surface)> TreeSurface { get; set; }

        /// <summary>A host tree's wind, so an epiphyte sways with its host; null without one.</summary>
        public Func<string, CopyWindData?> TreeWind { get; set; }

        /// <summary>Shows or hides every item's ring with the decor mode.</summary>
        public void SetMode(bool on)
        {
            mode = on;
            foreach (var item in items.Values)
                if (item.Ring != null) item.Ring.SetActive(on);
        }

        /// <summary>Hides or shows every decoration, its hung strings and its lamps.</summary>
        public void SetHidden(bool value)
        {
            hidden = value;
            lights?.SetHidden(value);
            foreach (var holder in hungRoots)
                if (holder != null) holder.SetActive(!hidden);
            foreach (var item in items.Values)
            {
                if (item.Root == null || !item.Placed) continue;
                item.Root.SetActive(Visible(item.State) && !hidden);
                SyncCopies(item);
            }
        }

        /// <summary>Replaces the selection; only the rings of items that joined or left it are repainted.</summary>
        public void Select(IReadOnlyCollection<(string, long)> chosen)
        {
            var keys = new HashSet<string>(chosen?.Select(c => Key(c.Item1, c.Item2)) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var changed = new List<string>(selected.Where(k => !keys.Contains(k)));
            changed.AddRange(keys.Where(k => !selected.Contains(k)));
            selected.Clear();
            selected.UnionWith(keys);
            foreach (var key in changed) Repaint(key);
        }

        /// <summary>Marks one item as hovered; a null cell hovers nothing.</summary>
        public void Hover(string cell, long n)
        {
            var key = cell == null ? null : Key(cell, n);
            if (key == hovered) return;
            var was = hovered;
            hovered = key;
            Repaint(was);
            Repaint(key);
        }

        void Repaint(string key)
        {
            if (key != null && items.TryGetValue(key, out var item) && item.Ring != null) PaintRing(item);
        }

        /// <summary>Every shown item of a kind, as (cell, number).</summary>
        public IEnumerable<(string, long)> ItemsOf(string id) =>
            items.Values.Where(item => item.Id == id).Select(item => (item.Cell, item.N)).ToList();

        /// <summary>Poses an item for a drag preview standing at a site point: on the holder when one
        /// is given, else at the floor height, else on the ground, at the item's own lift.</summary>
        public void PreviewAt(string cell, long n, float x, float z, int yaw, bool ok, long? floor = null, (string, long)? holder = null)
        {
            if (!items.TryGetValue(Key(cell, n), out var item)) return;
            var (position, rotation) = StandPose(item.Id, holder?.Item1 ?? cell, x, z, yaw, floor, holder?.Item2, item.LiftCm);
            PreviewPose(cell, n, position, rotation, ok);
        }

        /// <summary>Where an item of this kind stands on the ground at a site point: rested on the
        /// ground and rocks when it rests, on its foundation's plane when it is a decoration,
        /// otherwise upright at the ground's height.</summary>
        public (Vector3 pos, Quaternion rot) GroundPose(string id, float x, float z, int yaw)
        {
            var look = DecorLooks.LookOf(id);
            if (look != null && look.Rest != null && DecorRest.On) return RestPose(look, x, z, yaw);
            if (look != null && Foundations && look.Decoration != null) return DecorationPose(look, x, z, yaw, groundY);
            return (SiteFrame.ToUnity(x, groundY(x, z), z), Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>A resting look's pose on the near ground and the rocks around it.</summary>
        (Vector3, Quaternion) RestPose(DecorLooks.Look look, float x, float z, int yaw)
        {
            var pose = DecorRest.Rest(look, x, z, yaw, RestSurface(look, x, z, false));
            return (pose.Position, pose.Rotation);
        }

        /// <summary>The surface a resting look stands on: the near (or far) ground, raised by the tops
        /// of the shown rocks within its reach.</summary>
        Func<float, float, float> RestSurface(DecorLooks.Look look, float x, float z, bool far)
        {
            var ground = far && FarGroundY != null ? FarGroundY : groundY;
            var tops = RockTops.Near(RockField.Active, x, z, DecorRest.Reach(look), far);
            if (tops == null) return ground;
            return (px, pz) => Mathf.Max(ground(px, pz), tops.At(px, pz));
        }

        /// <summary>The height of a holder's top at a site point: a wall's deck, else the holder's
        /// standing height plus the height it holds at.</summary>
        float TopOf(Item holder, float x, float z) =>
            holder.Wall != null || holder.OldWall != null ? WallTopAt(holder, x, z)
            : holder.NearY + (holder.Holds != null ? holder.Holds[2] / 100f : PavedTopWithoutHolds);

        /// <summary>The first model the ray meets before distance, among placed items that accept;
        /// distance is left at the hit.</summary>
        Item FirstModel(Ray ray, ref float distance, Func<Item, bool> accept)
        {
            Item best = null;
            foreach (var item in items.Values)
            {
                if (!item.Placed || item.Root == null || !item.Root.activeInHierarchy || !accept(item)) continue;
                item.PickParts ??= item.Root.GetComponentsInChildren<Renderer>()
                    .Where(r => item.Ring == null || !r.transform.IsChildOf(item.Ring.transform)).ToArray();
                foreach (var part in item.PickParts)
                {
                    if (part == null || !part.enabled) continue;
                    if (part.bounds.IntersectRay(ray, out var d) && d < distance)
                    {
                        distance = d;
                        best = item;
                    }
                }
            }
            return best;
        }

        /// <summary>The nearest shown model under the ray, before the given distance.</summary>
        public (string, long)? ModelUnder(Ray ray, float before)
        {
            float distance = before;
            var hit = FirstModel(ray, ref distance, _ => true);
            return hit == null ? null : (hit.Cell, hit.N);
        }

        /// <summary>The nearest holder whose top the ray comes down on before the given distance,
        /// leaving out the keys in skip: its cell and number, the distance along the ray and the
        /// site point struck.</summary>
        public (string holder, long cell, float meters, Vector2 point)? HolderUnder(Ray ray, float before, ICollection<(string, long)> skip)
        {
            // A ray that is level or rising never comes down on a top.
            if (ray.direction.y > -1e-4f) return null;
            (string, long, float, Vector2)? best = null;
            float nearest = before;
            foreach (var item in items.Values)
            {
                if (item.Holds == null || !item.Placed || item.MovePreview || item.Root == null || !item.Root.activeInHierarchy) continue;
                if (skip != null && skip.Contains((item.Cell, item.N))) continue;
                // The top is taken under the item's centre, then once more under the first strike,
                // which settles a sloping wall deck.
                float top = TopOf(item, item.SiteX, item.SiteZ);
                float t = (top - ray.origin.y) / ray.direction.y;
                var (sx, sz) = SiteFrame.FromUnity(ray.GetPoint(t));
                top = TopOf(item, sx, sz);
                t = (top - ray.origin.y) / ray.direction.y;
                if (t <= 0f || t >= nearest) continue;
                (sx, sz) = SiteFrame.FromUnity(ray.GetPoint(t));
                if (!Over(item, sx, sz)) continue;
                nearest = t;
                best = (item.Cell, item.N, t, new Vector2(sx, sz));
            }
            return best;
        }

        /// <summary>Whether a site point lies over a holder's top: within half a wall's width of its
        /// line, or within the held rectangle of another holder, turned by its yaw.</summary>
        bool Over(Item holder, float x, float z)
        {
            var p = new Vector2(x, z);
            if (holder.Wall != null)
            {
                var points = holder.Wall.Points;
                float half = Play.DecorWall.Width(Mathf.RoundToInt(holder.Wall.Height * 100f)) / 200f;
                for (int i = 0; i + 1 < points.Length; i++)
                {
                    var edge = points[i + 1] - points[i];
                    float at = edge.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector2.Dot(p - points[i], edge) / edge.sqrMagnitude) : 0f;
                    if ((points[i] + edge * at - p).magnitude <= half) return true;
                }
                return false;
            }
            float yaw = holder.Yaw * Mathf.Deg2Rad, sin = Mathf.Sin(yaw), cos = Mathf.Cos(yaw);
            float dx = x - holder.SiteX, dz = z - holder.SiteZ;
            return Mathf.Abs(dx * cos + dz * sin) <= holder.Holds[0] / 100f
                && Mathf.Abs(dx * sin - dz * cos) <= holder.Holds[1] / 100f;
        }
    }
}

/*
 * Keeps the drawn path walls in step with their records and spreads the work over frames. Set and
 * Remove change the walls map and mark keys dirty. Tick then starts Redraw as a stack of
 * enumerators that Step runs until something yields, so each profile's geometry is built on its
 * own tick. Redraw works out every wall's profile and joins together, redraws the dirty walls plus
 * those whose joins changed, and swaps in each new drawing only if the wall was left unchanged
 * while it was built. Undraw is the one place a drawing and its buffer slots are dropped.
 */
using System;
using System.Collections.Generic;
using Torlavex.World;
using Torlavex.World.Buildings;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Torlavex.Live
{
    public sealed partial class DecorPathWalls
    {
        /// <summary>
        /// Does nothing if the same key already holds an equal record under the same holder.
        /// Otherwise the existing Wall is reused, so its Partners survive and Dirty marks them too.
        /// A holder change drops the old drawing first, so the rebuild is parented under the new
        /// holder.
        /// </summary>
        public void Set(Record record, Transform holder)
        {
            if (walls.TryGetValue(record.Key, out var old) && old.Holder == holder && Same(old.Record, record))
                return;
            if (old != null && old.Holder != holder && old.Drawn != null)
                Undraw(old);
            var wall = old ?? new Wall();
            if (old != null && old.Holder != holder)
                wall.Drawn = null;
            wall.Record = record;
            wall.Holder = holder;
            walls[record.Key] = wall;
            Dirty(wall);
        }

        public void Remove(string key)
        {
            if (!walls.Remove(key, out var wall))
                return;
            // Former partners lose a join, so they are redrawn; the key itself leaves dirty so no
            // pass rebuilds a wall that is gone.
            foreach (var partner in wall.Partners)
                if (walls.ContainsKey(partner))
                    dirty.Add(partner);
            dirty.Remove(key);
            Undraw(wall);
        }

        private void Undraw(Wall wall)
        {
            // Buffer slots are dropped even when nothing is drawn, so a wall with tables but no
            // object still gives them up.
            foreach (var slot in wall.Tables)
                buffers.Remove(slot);
            wall.Tables.Clear();
            if (wall.Drawn == null)
                return;
            // The object is hidden and unparented at once, because Destroy in play mode only takes
            // effect at the end of the frame; DestroyImmediate is the call that works outside play
            // mode.
            wall.Drawn.SetActive(false);
            wall.Drawn.transform.SetParent(null, false);
            if (Application.isPlaying)
                Object.Destroy(wall.Drawn);
            else
                Object.DestroyImmediate(wall.Drawn);
            wall.Drawn = null;
            if (wall.Record != null)
                DrawnChanged?.Invoke(wall.Record.Key);
        }

        public void Clear()
        {
            // Drops everything, including retiring walls and a half-built object, without raising
            // DrawnChanged.
            foreach (var wall in walls.Values)
                if (wall.Drawn != null)
                    Herd.Kill(wall.Drawn);
            foreach (var (wall, _) in retiring)
                if (wall.Drawn != null)
                    Herd.Kill(wall.Drawn);
            retiring.Clear();
            walls.Clear();
            dirty.Clear();
            oldPieces.Clear();
            pieceChain.Clear();
            chainMembers.Clear();
            activeChains.Clear();
            oldPiecesDirty = false;
            // Abandons any redraw in progress; its enumerator is dropped rather than run to its
            // end.
            building = null;
            if (pending != null)
                Herd.Kill(pending);
            pending = null;
            buffers.Dispose();
        }

        // A wall's joins change with it, so its partners are drawn again too.
        private void Dirty(Wall wall)
        {
            dirty.Add(wall.Record.Key);
            foreach (var partner in wall.Partners)
                if (walls.ContainsKey(partner))
                    dirty.Add(partner);
        }

        /// <summary>
        /// Key and holder are left to the caller. Points compare exactly, so any float difference
        /// counts as a change.
        /// </summary>
        private static bool Same(Record a, Record b)
        {
            if (a.Height != b.Height || a.Rocks != b.Rocks || a.Points.Length != b.Points.Length)
                return false;
            for (var i = 0; i < a.Points.Length; ++i)
                if (a.Points[i] != b.Points[i] || a.Corners[i] != b.Corners[i])
                    return false;
            return true;
        }

        public void Tick()
        {
            // While a redraw is running, each tick only advances it; old-piece sync and new dirty
            // keys wait until it finishes.
            if (building != null)
            {
                Step();
                return;
            }
            // Runs before the dirty check, since syncing old pieces calls Set and Remove and so
            // adds dirty keys.
            if (oldPiecesDirty)
                SyncOldPieces();
            if (dirty.Count == 0)
                return;
            var models = library.Invoke();
            // Without a model library nothing starts, and the dirty keys stay for a later tick.
            if (models == null)
                return;
            building = new Stack<System.Collections.IEnumerator>();
            building.Push(Redraw(models));
            Step();
        }

        private void Step()
        {
            // The top enumerator runs until it yields. A yielded IEnumerator is pushed and run
            // first, like a nested coroutine, and any other value ends this tick's work. Once the
            // stack is empty the redraw is over and building returns to null.
            while (building != null && building.Count > 0)
            {
                var step = building.Peek();
                if (!step.MoveNext())
                {
                    building.Pop();
                    continue;
                }
                if (step.Current is System.Collections.IEnumerator nested)
                {
                    building.Push(nested);
                    continue;
                }
                return;
            }
            building = null;
        }

        /// <summary>A wall is drawn at its own landscape level, so ask the landscape in the wall's own frame.</summary>
        private float GroundAtUnity(float x, float z)
        {
            var (bx, bz) = SiteFrame.FromUnity(new Vector3(x, 0f, z));
            return groundY(bx, bz);
        }

        private System.Collections.IEnumerator Redraw(ModelLibrary models)
        {
            // Every wall gets a spec, not only the dirty ones, because profiles and joins are
            // worked out across all walls together.
            var order = new List<Wall>(walls.Values);
            var specs = order.ConvertAll(wall => new WallPath.Spec
            {
                Id = wall.Record.Key,
                Rocks = wall.Record.Rocks,
                Height = wall.Record.Height,
                // Save space is the site frame; the builder's xz are the Unity frame.
                Points = new List<Vector2>(Array.ConvertAll(wall.Record.Points, p => { var u = SiteFrame.ToUnity(p.x, 0f, p.y); return new Vector2(u.x, u.z); })),
                CornerMarks = new List<bool>(wall.Record.Corners),
            });
            // Everything in the dirty set is re-made with all the others.
            var redraw = new HashSet<string>(dirty);
            dirty.Clear();

            // The loop walks from the end so RemoveAt leaves the indexes still to visit in place.
            // Only an ArgumentException from Build drops a wall.
            for (var i = order.Count - 1; i >= 0; --i)
            {
                // An unusable path is logged once and left out; the rest still draw.
                try { WallPath.Build(new WallPath.Spec { Id = specs[i].Id, Height = specs[i].Height, Points = new List<Vector2>(specs[i].Points), CornerMarks = specs[i].CornerMarks }, GroundAtUnity); }
                catch (ArgumentException problem)
                {
                    Debug.LogWarning("Decor walls: " + order[i].Record.Key + " is not drawn: " + problem.Message);
                    Undraw(order[i]);
                    order.RemoveAt(i);
                    specs.RemoveAt(i);
                }
            }

            // The code takes the first order.Count profiles to line up with order, one per wall,
            // and finds each wall's piers by the id prefix of its key plus " pier ".
            var profiles = WallPath.Profiles(specs, GroundAtUnity);
            for (var i = 0; i < order.Count; ++i)
            {
                order[i].Profile = profiles[i];
                var pierId = order[i].Record.Key + " pier ";
                order[i].Piers = profiles.FindAll(profile => profile.Spec.IsPier && profile.Spec.Id.StartsWith(pierId));
            }
            var partners = new Dictionary<string, HashSet<string>>();
            foreach (var wall in order) partners[wall.Record.Key] = new HashSet<string>();
            // Joins are read from the wall profiles only, and each join makes the two walls
            // partners of each other.
            foreach (var (wallIndex, _, withIndex, _) in WallPath.Joins(profiles.GetRange(0, order.Count)))
            {
                var a = order[wallIndex].Record.Key;
                var b = order[withIndex].Record.Key;
                partners[a].Add(b);
                partners[b].Add(a);
            }
            // A wall whose set of partners changed is redrawn along with each of its new partners.
            // For example, if wall B newly meets A, both go into redraw even if neither record
            // changed.
            foreach (var wall in order)
            {
                var wanted = partners[wall.Record.Key];
                if (wanted.SetEquals(wall.Partners))
                    continue;
                redraw.Add(wall.Record.Key);
                foreach (var partner in wanted)
                    redraw.Add(partner);
            }
            if (redraw.Count > 0)
            {
                // Whatever stands on a wall that is drawn again, or on an old
                // piece joined into it, has to notice too.
                var members = new HashSet<string>(redraw, StringComparer.Ordinal);
                foreach (var key in redraw)
                    if (chainMembers.TryGetValue(key, out var pieceMembers))
                        foreach (var member in pieceMembers)
                            members.Add(member);
                TopChanged?.Invoke(members);
            }

            // A phone is built without the topmost detail.
            var firstLevel = QualityTier.Mobile ? 1 : 0;
            // Far ground is asked in the site frame, the same way GroundAtUnity asks for the near
            // ground.
            var far = farGroundY?.Invoke();
            System.Func<float, float, float> farAtUnity = far == null ? null
                : (x, z) => { var (bx, bz) = SiteFrame.FromUnity(new Vector3(x, 0f, z)); return far(bx, bz); };
            var triangles = 0;
            for (var i = 0; i < order.Count; ++i)
            {
                var wall = order[i];
                // Partners are stored for every wall, drawn or not, so the next pass compares
                // against them; a wall with no holder keeps its partners but is not drawn.
                wall.Partners = partners[wall.Record.Key];
                if (!redraw.Contains(wall.Record.Key) || wall.Holder == null)
                    continue;
                // Built hidden and apart from the holder, so a half-made wall never shows.
                var drawn = pending = new GameObject("path wall " + wall.Record.Key);
                drawn.SetActive(false);
                var tables = new List<(string slot, WallBend.Table table, List<(MeshRenderer, int)> renderers)>();
                foreach (var profile in profiles)
                {
                    // Only the wall's own profile and its piers belong to this drawing.
                    if (profile != profiles[i] && !(profile.Spec.IsPier && profile.Spec.Id.StartsWith(wall.Record.Key + " pier ")))
                        continue;
                    if (models.Wall(profile.Spec.Model) is not { } model)
                    {
                        Debug.LogError("Decor walls: no module set " + profile.Spec.Model + ".");
                        continue;
                    }
                    var meshes = new Dictionary<string, Mesh>();
                    foreach (var mesh in model.meshes)
                        if (mesh != null)
                            meshes[mesh.name] = mesh;
                    var pieces = WallPath.Pieces(profile, profile.Seed);

                    // The bends follow the far ground where there is one.
                    WallBend.FarGround(profile, farAtUnity);
                    var table = WallBend.Make(profile, pieces, name =>
                    {
                        // The finest level drawn, or the next coarser one there is.
                        for (var level = firstLevel; level < 3; ++level)
                            if (meshes.TryGetValue($"{name}_LOD{level}", out var mesh))
                                return mesh.bounds;
                        return (Bounds?)null;
                    });
                    var renderers = new List<(MeshRenderer, int)>();
                    var pieceMaterial = DryStoneWall.LookMaterial(model.material, profile.Spec.Rocks, bend: true);

                    var (built, drawn3) = WallBend.Draw(profile.Spec.Id, pieces, table, meshes, pieceMaterial, firstLevel, renderers);
                    built.transform.SetParent(drawn.transform, worldPositionStays: true);
                    triangles += drawn3;
                    tables.Add((profile.Spec.Id, table, renderers));
                    // Builds one profile per tick. Step stops here and the loop resumes on the
                    // next Tick, so walls can change in between.
                    yield return null;
                }
                pending = null;

                // Only if the wall was left alone, then and now.
                if (!walls.TryGetValue(wall.Record.Key, out var still) || still != wall || wall.Holder == null || dirty.Contains(wall.Record.Key))
                {
                    // A wall that was removed, replaced, left without a holder or marked dirty
                    // during the yields throws away its fresh drawing; a dirty key is drawn on a
                    // later pass.
                    Herd.Kill(drawn);
                    continue;
                }

                // The old drawing and its slots go only now, so the wall never shows a gap while
                // its replacement is built.
                Undraw(wall);
                foreach (var (slot, table, renderers) in tables)
                {
                    buffers.Set(slot, table, renderers);
                    wall.Tables.Add(slot);
                }
                drawn.transform.SetParent(wall.Holder, worldPositionStays: true);
                drawn.SetActive(true);
                wall.Drawn = drawn;
                DrawnChanged?.Invoke(wall.Record.Key);
                // Any retiring chain waiting on this key is dropped once all its replacements are
                // drawn.
                FlushRetiring(wall.Record.Key);
            }
            // Called with no key, this undraws every retiring wall still left, so none outlives
            // the pass even if a replacement was skipped.
            FlushRetiring();
            // Logs only when the count changed or something was drawn; lastCount keeps the count
            // from the last pass.
            if (walls.Count != lastCount || triangles > 0)
                Debug.Log($"Decor walls: {walls.Count} path walls, {redraw.Count} drawn again, {triangles} triangles at their first level ({firstLevel}), {buffers.Count} tables.");
            lastCount = walls.Count;
        }
    }
}

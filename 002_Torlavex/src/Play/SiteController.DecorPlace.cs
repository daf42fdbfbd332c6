/*
 * Turns a held decoration and its aimed ghost into decor.place actions, and plans how an existing
 * piece is re-formed or moved by checking each step against the local rules. Planning runs from
 * PlanFormStep through PlanPlaceOrEdit to PlanMoveStep. Each fills a DecorMoveStep and returns a
 * refusal code or null, and a shared scratch map of hex states carries each passing step's result
 * to later checks. StepCarriedPlace cycles a hosted piece through its host's spots. After a touch
 * placement, ProposeNextDecor re-aims the ghost with AimDecor at candidate points and reads the
 * resulting DecorGhost to decide where to aim next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        // MARK: Field decorations

        string PlanFormStep(SiteController.DecorMoveStep step, ValueTuple<string, long> item, JObject record, SiteController.DecorForm form, JObject world, long t, Func<string, JObject> state, Dictionary<string, JObject> scratch)
        {
            // Yaw and pose are set on every path, so the step carries the target form whether it
            // ends as an edit or a re-placement; a missing variant counts as 0.
            step.Yaw = form.Yaw; step.Pose = FormPose((string)record["item"], form, ((int?)record["variant"]) ?? 0);
            // The form is kept only in the same cell on the same anchor: the same host for hosted
            // pieces, or the same stump and middle flag for stump pieces, where a middle that is
            // absent or not a boolean reads as false.
            bool keepsForm = form.Cell.index == item.Item1 && (form.Stump == null
                ? (long?)record["host"] == form.Host
                : (string)record["stump"] == form.Stump && (record["middle"]?.Type == JTokenType.Boolean && (bool)record["middle"]) == form.Middle);
            if (keepsForm)
            {
                // A kept form becomes an edit of the existing record: a stump piece takes the new
                // yaw and, when given, up; a hosted piece takes the new spot.
                step.Edit = DecorEditAction(item);
                if (form.Stump != null) { step.Edit["yaw"] = form.Yaw; if (form.Up is int editUp) step.Edit["up"] = editUp; }
                else step.Edit["spot"] = form.Spot;
                return DecorEditCheck(form.Cell, step.Edit, world, t, state(form.Cell.index), null);
            }
            // Otherwise the fields describe the new anchor, with middle taking precedence over up;
            // keepsForm goes down as false because the kept case was handled above.
            var fields = new JObject { ["yaw"] = form.Yaw };
            if (form.Stump != null) { fields["stump"] = form.Stump; if (form.Middle) fields["middle"] = true; else if (form.Up is int up) fields["up"] = up; }
            else { fields["host"] = form.Host; fields["spot"] = form.Spot; }
            return PlanPlaceOrEdit(step, item, record, form.Cell, fields, false, world, t, state, scratch);
        }

        /// <summary>
        /// Plans an edit when the caller says the form is kept and the cell is unchanged, else a
        /// fresh decor.place built from the record plus the given fields; returns a refusal code or
        /// null.
        /// </summary>
        string PlanPlaceOrEdit(SiteController.DecorMoveStep step, ValueTuple<string, long> item, JObject record, Torlavex.World.SiteData.Cell cell, JObject fields, bool keepsForm, JObject world, long t, Func<string, JObject> state, Dictionary<string, JObject> scratch)
        {
            if (keepsForm && cell.index == item.Item1)
            {
                step.Edit = DecorEditAction(item);
                foreach (var field in fields.Properties()) step.Edit[field.Name] = field.Value.DeepClone();
                return DecorEditCheck(cell, step.Edit, world, t, state(cell.index), null);
            }
            // Within the same cell the new piece is checked against the hex with the old piece
            // already removed, so it cannot collide with itself.
            var home = cell.index == item.Item1 ? Decor.RemoveHex(state(item.Item1), item.Item2, t, Site?.siteId, Decor.Lives(world, item.Item1)) : state(cell.index);
            step.ToCell = cell.index;
            // The new piece's number is the hex's next counter, or 1 when the hex has no decor or
            // no integer counter.
            long next; step.NewN = Decor.IsInt(home?["decor"]?["next"], out next) ? next : 1L;
            step.Place = new JObject { ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = record["item"], ["palette"] = record["palette"] };
            // The record's variant, species, lightColors, tilt and camera keys are carried over as
            // deep copies, so later changes to the action leave the record untouched.
            KeepVariantAndSpecies(step.Place, record);
            foreach (var field in fields.Properties()) step.Place[field.Name] = field.Value.DeepClone();
            Decor.Entry selected; if (record["lightColors"] != null) step.Place["lightColors"] = record["lightColors"].DeepClone();
            if (record["tilt"] != null) step.Place["tilt"] = record["tilt"].DeepClone();
            foreach (var camera in Decor.CameraKeys) if (record[camera] != null) step.Place[camera] = record[camera].DeepClone();
            // Catalogued non-flower items move as one piece; flowers and items missing from the
            // catalog plan returns, check placement against home, and charge the cost only when
            // nothing refuses.
            if (Decor.Catalog.TryGetValue((string)record["item"] ?? "", out selected) && !selected.IsFlower) return PlanMoveStep(step, item, cell, world, t, state, scratch);
            PlanReturns(world, state(item.Item1), item, t);
            string refusal = DecorRefusal(cell, step.Place, world, t, home, null, true, false);
            if (refusal == null) PlanSpend(world, step.Place);
            return refusal;
        }
        /// <summary>
        /// Each check returns the first refusal in a fixed order: target pasture, tutorial lock on
        /// placing, source outside the site, source pasture, tutorial lock on removing, then the
        /// place and move rules.
        /// </summary>
        string PlanMoveStep(SiteController.DecorMoveStep step, ValueTuple<string, long> item, Torlavex.World.SiteData.Cell cell, JObject world, long t, Func<string, JObject> state, Dictionary<string, JObject> scratch)
        {
            step.ToCell = cell.index; step.Place["from"] = item.Item1; step.Place["fromN"] = item.Item2; string vote = Site?.siteId; if (cell.pasture != null) return "neighbor-pasture";
            var tu = Torlavex.Play.Tutorial.Of(Site, world); if (tu != null && tu.Locked(cell.index, "decor.place")) return "area-locked";
            // Past this check Site is non-null, which the later Site.DecorTopsTable and Site
            // arguments rely on.
            if (Site == null || !Site.CellsByIndex.TryGetValue(item.Item1, out var source)) return "outside-play-area";
            if (source.pasture != null) return "neighbor-pasture"; if (tu != null && tu.Locked(source.index, "decor.remove")) return "area-locked";
            // MoveTaken gives either a refusal for an unknown piece or taken, whose Left is the
            // source hex without the piece.
            var (unknown, taken) = Decor.MoveTaken(state(item.Item1), step.Place, t, vote, Decor.Lives(world, item.Item1)); if (unknown != null) return unknown;
            // A move within one cell lands on that emptied hex; if none comes back, the cell's
            // state is copied with its decor removed and used instead.
            bool same = cell.index == item.Item1; var home = same ? taken.Left : state(cell.index); if (same && home == null) { home = (JObject)state(cell.index).DeepClone(); home.Remove("decor"); }
            long next; step.NewN = Decor.IsInt(home?["decor"]?["next"], out next) ? next : 1L;
            var life = Decor.Lives(world, cell.index);
            // Paving sees earlier planned hexes plus the source hex as it will be once the piece
            // leaves; the copy leaves scratch unchanged until the step passes.
            var arriving = new Dictionary<string, JObject>(scratch, StringComparer.Ordinal) { [item.Item1] = same ? home : taken.Left };
            var refusal = Decor.PlaceRefusal(home, Decor.PavedCell(world, Site, cell, arriving), step.Place, t, vote, life, Site.DecorTopsTable, Site, null, Catalog, long.MaxValue) ?? Decor.MoveRefusal(home, step.Place, taken, t, vote, life);
            if (refusal != null) return refusal;
            // Only the first assignment is conditional: a cross-cell move records the emptied
            // source, and every passing move records the target hex so later steps plan against
            // it.
            if (!same) scratch[item.Item1] = taken.Left; scratch[cell.index] = Decor.MoveHex(home, step.Place, taken, t, vote, life);
            return null;
        }

        /// <summary>Steps hosted decor to the next free spot on its host. False when it has no
        /// host spots to step through.</summary>
        bool StepCarriedPlace(ValueTuple<string, long> item, JObject record, int direction)
        {
            // A record without an integer host cannot step and returns false.
            if (((long?)record["host"]) is not long host) return false;
            var standing = Decor.StandingItems(Net.WorldCells.Hex(World, item.Item1), FallenTrees.RuleTime(World), Site?.siteId, Decor.Lives(World, item.Item1)).ToList();
            var carried = standing.FirstOrDefault(other => (long?)other["n"] == host);
            if (carried == null || !Decor.Catalog.TryGetValue((string)carried["item"] ?? "", out var entry) || entry.Hosts == null) return false;
            // Hosts holds the first spot and the spot count, so spots run from lo to lo + count -
            // 1; a missing spot reads as 0, and a spot below lo or a single-spot host gives false.
            int lo = entry.Hosts[0], count = entry.Hosts[1], current = (int?)record["spot"] ?? 0;
            if (current < lo || count <= 1) return false;
            for (int k = 1; k < count; k++)
            {
                // The spot k places away in the given direction, wrapped into range, with the
                // double modulo keeping negatives positive. Example: lo 2, count 3, current 2,
                // direction -1, k 1 gives ((0 - 1) % 3 + 3) % 3 = 2, so next is 4.
                int next = lo + (((current - lo + direction * k) % count) + count) % count;
                // A spot is taken when any standing piece has this host and that spot; the first
                // free one is sent as an edit of spot alone.
                if (standing.Any(other => (long?)other["host"] == host && (int?)other["spot"] == next)) continue;
                var edit = DecorEditAction(item); edit["spot"] = next;
                SubmitDecorEdit(item, edit); return true;
            }
            // All other spots being taken still counts as handled, so true comes back after the
            // crowded problem is reported.
            ReportProblem(GameText.Problem(OrchidCrowded)); return true;
        }

        public void PlaceDecor()
        {
            // Modes are checked in order: a wall in hand finishes the wall, a move in progress
            // commits, and with nothing held there is nothing to do.
            if (DecorWallInHand) { DoneDecorWall(); return; }
            if (DecorMoving) { CommitDecorMove(); return; }
            if (DecorHoldsNothing) return;
            if (!DecorGhost.HasValue) { ReportProblem(TouchLayout ? "Tap the field where it should go." : "Point at the field where it should go."); return; }
            var (cell, x, z, tree, yaw, problem, floor, on, stump, host, spot) = DecorGhost.Value;
            // A crowded spot for a hosted piece gets its own message; other problems go through
            // DecorProblem.
            if (problem != null) { ReportProblem(problem == OrchidCrowded && host != null ? DecorCarriedTaken : DecorProblem(problem)); return; }

            var action = DecorAction(cell, x, z, tree, yaw, floor, on, stump, host, spot);
            // When the submit's first result is false nothing below runs, so counters, yaw and
            // variant change only for an accepted placement.
            if (!Submit(action, null, false).Item1) return;
            // With a snap active the placed yaw becomes the held yaw before the snap is dropped; a
            // missing variant counts as 0.
            DecorPlacedForTest += 1; if (decorSnap != null) DecorYaw = yaw; DropDecorSnap(); PickDecorVariant(((int?)action["variant"]) ?? 0);
            // The next spot is proposed only on touch layouts, with the aim not held and a piece
            // that does not go on a tree.
            if (TouchLayout && !DecorAimHeldForTest && !DecorOnTree) { var sw = Stopwatch.StartNew(); ProposeNextDecor((cell, x, z, tree, yaw, problem, floor, on, stump, host, spot)); DecorNextMsForTest = sw.Elapsed.TotalMilliseconds; }
        }
        /// <summary>
        /// Null until a proposal runs, then kept, moved or cleared; stays null when
        /// ProposeNextDecor returns early.
        /// </summary>
        public string DecorNextForTest { get; private set; } = null;
        public double DecorNextMsForTest { get; private set; } = 0;

        /// <summary>Aims the ghost at a free spot near what was just placed, spiralling out on the
        /// ground and keeping clear of the screen edges and the interface. With no free spot,
        /// or no single answer shared by the spots tried, the proposal is cleared.</summary>
        void ProposeNextDecor(ValueTuple<Torlavex.World.SiteData.Cell, long, long, string, int, string, long?, ValueTuple<long?, string, long?, long?>> placed)
        {
            DecorNextForTest = null;
            // Item4 is the tree, Item6 the problem and Rest.Item2 to Rest.Item4 the stump, host
            // and spot; a piece on a tree, stump or host has no ground offset, so the last touch
            // point is the anchor.
            var anchor = placed.Item4 != null || placed.Rest.Item2 != null || placed.Rest.Item3 != null ? decorTouchPoint : DecorGhostPoint(placed.Item1, placed.Item2, placed.Item3);
            if (anchor is not Vector2 spot || viewCamera == null || DecorItem == null) return;
            // Footprint in metres from the catalog's centimetres, or 0.3 when the item has none.
            float footprint = Decor.Catalog.TryGetValue(DecorItem, out var held) && held.FootprintCm > 0 ? held.FootprintCm / 100f : 0.3f;
            AimDecor(decorTouchPoint, decorTouchRay);
            if (DecorGhost is ValueTuple<Torlavex.World.SiteData.Cell, long, long, string, int, string, long?, ValueTuple<long?, string, long?, long?>> p && p.Item6 == null)
            {
                // A ground aim is kept when its ghost lies at least one footprint from the placed
                // point; an anchored aim is kept when tree, stump, host or spot differ from the
                // placed ones.
                bool kept = p.Item4 == null && p.Rest.Item2 == null && p.Rest.Item3 == null
                    ? (DecorGhostPoint(p.Item1, p.Item2, p.Item3) - spot).magnitude >= footprint
                    : !(p.Item4 == placed.Item4 && p.Rest.Item2 == placed.Rest.Item2 && p.Rest.Item3 == placed.Rest.Item3 && p.Rest.Item4 == placed.Rest.Item4);
                if (kept) { DecorNextForTest = "kept"; return; }
            }
            float w = viewCamera.pixelWidth, h = viewCamera.pixelHeight, shorter = Mathf.Min(w, h);
            Vector3 centre = SiteFrame.ToUnity(spot.x, bootstrap.GroundY(spot.x, spot.y), spot.y);
            var screenCentre = viewCamera.WorldToScreenPoint(centre);
            var viewRight = viewCamera.Right; viewRight.y = 0;
            // Behind the camera, or with the camera's right axis nearly vertical, no screen scale
            // can be found, so the proposal is cleared.
            if (screenCentre.z <= 0 || viewRight.sqrMagnitude < 1e-6f) { ClearDecorProposal(); return; }
            Vector3 beyond = centre + viewRight.normalized;
            var (cx, cz) = SiteFrame.FromUnity(beyond);
            beyond.y = bootstrap.GroundY(cx, cz);
            var screenBeyond = viewCamera.WorldToScreenPoint(beyond);
            // onScreen is the pixel length of one horizontal metre at the anchor, or 0 when that
            // metre falls behind the camera.
            float onScreen = screenBeyond.z > 0 ? ((Vector2)screenBeyond - (Vector2)screenCentre).magnitude : 0f;
            float tooClose = DecorNextScreenShare * shorter;
            // ring, in metres, is at least two footprints plus a margin and at least tooClose
            // pixels out. Example: footprint 0.3 gives 0.9 m; with onScreen 50 px and a 1000 px
            // short side, tooClose is 100 px, 100 / 50 = 2 m, so ring is 2 m.
            float ring = Mathf.Max(2f * footprint + Mathf.Max(footprint / 2, DecorNextGapMeters), onScreen > 0 ? tooClose / onScreen : 0f);
            // gap, in pixels, sets both the screen border band and the interface margin.
            float gap = Mathf.Max(footprint * onScreen, 0.03f * shorter);
            // Spots pointing back toward the middle of the view are preferred, so an anchor right
            // of centre prefers leftward spots.
            var toCentre = viewCamera.WorldToViewportPoint(centre).x > 0.5f ? Vector2.left : Vector2.right;
            float borderX = gap / Mathf.Max(w, 1), borderY = gap / Mathf.Max(h, 1);
            var candidates = new List<(float score, Vector2 point, Vector2 screen)>();
            foreach (float radius in DecorNextRings)
                for (int step = 0; step < 16; step++)
                {
                    float angle = step * Mathf.PI / 8f;
                    // Each ring multiplier gives 16 points at 22.5 degree steps on a flat circle,
                    // each dropped to ground height.
                    Vector3 world = centre + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * (ring * radius);
                    var (px, pz) = SiteFrame.FromUnity(world);
                    world.y = bootstrap.GroundY(px, pz);
                    var sp = viewCamera.WorldToScreenPoint(world);
                    var v = (Vector2)sp - (Vector2)screenCentre;
                    if (sp.z <= 0 || v.magnitude < tooClose) continue;
                    var vp = viewCamera.WorldToViewportPoint(world);
                    if (vp.x < borderX || vp.x > 1 - borderX || vp.y < borderY || vp.y > 1 - borderY) continue;
                    // Score is the ring multiplier plus the angle from the preferred direction
                    // over 120, so 0 to 180 degrees adds 0 to 1.5 and a well-aimed outer point can
                    // beat a backward inner one.
                    candidates.Add((radius + Vector2.Angle(toCentre, v) / 120, new Vector2(px, pz), sp));
                }
            candidates.Sort((a, b) => a.score.CompareTo(b.score));
            string decided = null; bool settled = true; (Vector2 mouse, Ray ray)? agreed = null;
            int looked = 0;
            foreach (var c in candidates)
            {
                // Only candidates clear of the interface count toward the DecorNextAims limit.
                if (!DecorClearOfInterface(c.screen, gap)) continue; if (looked++ >= DecorNextAims) break; var ray = viewCamera.ScreenPointToRay(c.screen);
                AimDecor(c.point, ray);
                // A candidate counts only when the ghost lands on the ground at least max(2
                // footprints, 0.75 ring) from the anchor; the else belongs to the inner if, so a
                // problem-free ghost is taken at once and otherwise the first point is kept and
                // problems compared.
                if (DecorGhost is ValueTuple<Torlavex.World.SiteData.Cell, long, long, string, int, string, long?, ValueTuple<long?, string, long?, long?>> q && q.Item4 == null && q.Rest.Item2 == null && q.Rest.Item3 == null && (DecorGhostPoint(q.Item1, q.Item2, q.Item3) - spot).magnitude >= UnityEngine.Mathf.Max(2f * footprint, ring * 0.75f))
                    if (q.Item6 == null) { decorTouchPoint = c.point; decorTouchRay = ray; DecorNextForTest = "moved"; return; }
                    else { agreed = agreed ?? (c.point, ray); if (decided == null) decided = q.Item6; else if (decided != q.Item6) settled = false; }
            }
            // When every counted candidate showed the same problem, other than a crowded spot, the
            // first is aimed at again, since the ghost was left on a later candidate.
            if (settled && decided != null && decided != OrchidCrowded && agreed.HasValue) { decorTouchPoint = agreed.Value.mouse; decorTouchRay = agreed.Value.ray; AimDecor(agreed.Value.mouse, agreed.Value.ray); DecorNextForTest = "moved"; return; }
            // No candidate worked, so the ghost is cleared rather than left on the last one tried.
            ClearDecorProposal();
        }

        /// <summary>
        /// Offsets are hundredths of a metre: x 150 lies 1.5 m from the cell's x.
        /// </summary>
        static Vector2 DecorGhostPoint(Torlavex.World.SiteData.Cell cell, long x, long z) => new Vector2(cell.x + x / 100f, cell.z + z / 100f);

        /// <summary>Whether a tap here, and a margin around it, would reach the field rather than the interface.</summary>
        bool DecorClearOfInterface(Vector2 screen, float margin)
        {
            // The window's routing, not element picking: that depends on the canvases' raycasters.
            foreach (Vector2 point in new[] { screen, screen + Vector2.right * margin, screen - Vector2.right * margin, screen + Vector2.up * margin, screen - Vector2.up * margin })
                if (InterfaceAt(FixedCanvas.ToWindow(point))) return false;
            // Reached only when the tap and the four points one margin left, right, above and
            // below it all miss the interface.
            return true;
        }

        /// <summary>
        /// Resets the touch anchor, ghost and snap together, so the next aim starts from nothing.
        /// </summary>
        void ClearDecorProposal()
        {
            decorTouchPoint = null;
            decorTouchRay = null;
            DecorGhost = null;
            DropDecorSnap();
            View?.Decor?.HideGhost();
            DecorNextForTest = "cleared";
        }

        /// <summary>
        /// The anchor is exclusive in the order tree, stump, host, free ground; a hosted piece
        /// without a spot gets spot 0, and only ground pieces carry x and z.
        /// </summary>
        JObject DecorAction(Torlavex.World.SiteData.Cell cell, long x, long z, string tree, int yaw, long? floor = null, long? on = null, string stump = null, long? host = null, long? spot = null)
        {
            var action = new JObject { ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = DecorItem, ["palette"] = DecorPalette };
            if (tree != null) action["tree"] = tree;
            else if (stump != null) action["stump"] = stump;
            else if (host != null) { action["host"] = host.Value; action["spot"] = spot ?? 0; }
            else { action["x"] = x; action["z"] = z; }
            if (floor != null) action["floor"] = floor.Value;
            if (on != null) action["on"] = on.Value;
            action["yaw"] = yaw;
            if (stump != null && decorAimMiddle == true) action["middle"] = true;
            else if ((tree != null || stump != null) && decorAimUp is int keyedAim) action["up"] = keyedAim;
            // out and yawFine go only to tree pieces aimed with an up and a positive out; yawFine
            // is inserted right after yaw.
            if (tree != null && decorAimUp != null && decorAimOut > 0) action["out"] = decorAimOut;
            if (tree != null && decorAimUp != null && decorAimOut > 0 && decorAimYawFine != 0) action.Property("yaw").AddAfterSelf(new JProperty("yawFine", decorAimYawFine));
            // Variant 0 is left out; lightColors go only to lit items and species only to plants,
            // both needing a catalog entry.
            if (DecorVariant > 0) action["variant"] = DecorVariant;
            if (Decor.Catalog.TryGetValue(DecorItem, out var entry) && entry.Light != null && DecorLightColors != null) action["lightColors"] = new JArray(DecorLightColors.Select(c => (long)c));
            if (entry != null && entry.IsPlant && DecorSpecies != null) action["species"] = DecorSpecies;
            return action;
        }

        /// <summary>Whether the held decoration goes on a tree.</summary>
        bool DecorOnTree => DecorItem != null && Decor.Catalog.TryGetValue(DecorItem, out var d) && d.OnTree;

        /// <summary>Whether the held decoration is a plant.</summary>
        bool DecorPlantChosen => DecorItem != null && Decor.Catalog.TryGetValue(DecorItem, out var d) && d.IsPlant;

        /// <summary>The spot a point picks in a hex, as the record keeps it (hundredths of a metre
        /// from the centre), pulled in from the edge by a small margin.</summary>
        static (long, long) DecorSpotInHex(Torlavex.World.SiteData.Cell cell, Vector2 point)
        {
            // The clamped offset is shortened by the margin along its own direction, and one
            // within the margin goes to the centre. If the margin were 0.1 m, (0.6, 0.8) at 1.0 m
            // would become (0.54, 0.72), kept as (54, 72).
            var (ddx, ddz) = SiteRules.ClampPlantOffset(cell, point.x - cell.x, point.y - cell.z);
            double dx = ddx, dz = ddz;
            double d = Math.Sqrt(dx * dx + dz * dz);
            if (d > DecorEdgeMarginMeters) { dx *= (d - DecorEdgeMarginMeters) / d; dz *= (d - DecorEdgeMarginMeters) / d; }
            else { dx = 0; dz = 0; } // within the margin: centre
            return ((long)Math.Round(dx * 100), (long)Math.Round(dz * 100));
        }

        /// <summary>Planting depth of a variant (cm). Missing foot = ground level.</summary>
        static int DecorFootCm(string id) => Decor.Catalog.TryGetValue(id ?? "", out var d) ? d.FootCm : 0;

    }
}

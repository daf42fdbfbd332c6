/*
 * Picks the level a plant copy shows from the projected size of its bounding sphere, and reports
 * it with its triangle count. It packs per-prototype look tables into two GPU buffers, one of
 * start offsets and one of look values. It also parses launch-argument overrides and writes them
 * into species materials as each species loads. The overrides are parsed lazily on first use and
 * held in static fields shared by the override, check and report methods, so the check and report
 * only see what earlier override calls recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Vegetation
{
    public sealed partial class VegetationRenderer : MonoBehaviour, IPlantInstances
    {
        public (string what, int triangles) DescribeCopy(int copyHandle, Camera camera)
        {
            // An out-of-range handle, a slot with no prototype, or a copy with flag bit 4u set all
            // report ("none", 0) before any level is worked out.
            if (copyHandle < 0 || copyHandle >= instanceCount) return ("none", 0);
            Prototype pr = owner[copyHandle]; if (pr == null) return ("none", 0);
            ref Instance i = ref instances[copyHandle]; if ((i.flags & 4u) != 0) return ("none", 0);
            int level = 0;
            // A forced level wins over distance but is clamped to the prototype's last level, so
            // forcing 5 on a three-level prototype shows level 2.
            if (ForcedLevel >= 0) level = Mathf.Min(ForcedLevel, pr.levels - 1);
            else if (camera != null && pr.levels > 1)
            {
                // Transforms the prototype's bounding-sphere centre (sphere.xyz) by the copy's
                // three matrix rows to get its world position.
                Vector3 centre = new Vector3(i.row0.x * pr.sphere.x + i.row0.y * pr.sphere.y + i.row0.z * pr.sphere.z + i.row0.w,
                 i.row1.x * pr.sphere.x + i.row1.y * pr.sphere.y + i.row1.z * pr.sphere.z + i.row1.w,
                 i.row2.x * pr.sphere.x + i.row2.y * pr.sphere.y + i.row2.z * pr.sphere.z + i.row2.w);
                // Takes the longest matrix column as the copy's scale, so non-uniform scaling
                // sizes the sphere by its largest axis.
                float scale = Mathf.Max(new Vector3(i.row0.x, i.row1.x, i.row2.x).magnitude, Mathf.Max(new Vector3(i.row0.y, i.row1.y, i.row2.y).magnitude, new Vector3(i.row0.z, i.row1.z, i.row2.z).magnitude));
                float distance = Mathf.Max(Vector3.Distance(camera.transform.position, centre), 0.001f);
                float cot30 = 0.5f / Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                // Screen-size measure: with radius 2, scale 1, a 60° field of view (factor about
                // 0.866) and distance 10, it comes to about 0.173; the 0.001 floor on distance
                // keeps a camera inside the sphere from dividing by zero.
                float pixels = pr.sphere.w * scale * cot30 / distance;
                // Walks the switch thresholds in order and stops at the first one the measure
                // reaches, so a copy below every threshold ends on the last level.
                for (int t = 0; t < pr.levels - 1; t++)
                {
                    if (pixels >= SwitchAt(pr, t)) break;
                    level = t + 1;
                }
            }
            // Levels past the mesh levels or the stage's LOD list are drawn as the impostor, which
            // is reported at a fixed two triangles.
            if (level >= pr.meshLevels || level >= pr.stage.lods.Count) return ("Impostor", 2);
            VegetationSpecies.Lod lod = pr.stage.lods[level];
            // When the near mesh is missing, level 0 falls back to LOD1 so the report names the
            // mesh actually drawn.
            if (lod?.mesh == null && pr.nearMissing && level == 0 && pr.stage.lods.Count > 1) { level = 1; lod = pr.stage.lods[1]; }
            // Sums triangles per submesh, dividing each index count by 3 before adding.
            int triangles = lod?.indexCount == null ? 0 : lod.indexCount.Sum(v => v / 3);
            return (level == 0 && lod == pr.stage.realNear ? "realNear" : $"LOD{level}", triangles);
        }
        /// <summary>
        /// Rebuilds a dirty layout first so the count matches what will be drawn, and leaves shadow
        /// draws out.
        /// </summary>
        public int LayoutDrawCount() { if (layoutDirty) RebuildLayout(); return prototypeList.Sum(prototype => prototype.draws.Count(draw => !draw.shadow)); }
        /// <summary>
        /// Builds a start table indexed by prototype.index and one flat list of looks, so a shader
        /// finds a prototype's looks at values[starts[index]]; prototype indices must stay below
        /// the prototype count.
        /// </summary>
        void UploadCopyLooks()
        {
            // Sized at least 1 so the start buffer is never zero-length; uint.MaxValue marks a
            // prototype with no looks.
            uint[] starts = new uint[Mathf.Max(1, prototypeList.Count)];
            List<Vector4> values = new List<Vector4>();
            for (int p = 0; p < starts.Length; p++) starts[p] = uint.MaxValue;
            foreach (Prototype prototype in prototypeList)
            {
                if (prototype.parts != null)
                {
                    starts[prototype.index] = (uint)values.Count;
                    // A multi-part prototype gets its parts' looks laid end to end in part order,
                    // under a single start.
                    foreach (Prototype part in prototype.parts) values.AddRange(copyLooks[part.species]);
                }
                else if (copyLooks.TryGetValue(prototype.species, out Vector4[] looks))
                {
                    starts[prototype.index] = (uint)values.Count;
                    values.AddRange(looks);
                }
            }
            // One zero look keeps the look buffer from being created empty when no prototype has
            // looks.
            if (values.Count == 0) values.Add(Vector4.zero);
            Replace(ref copyLookStartBuffer, starts.Length, sizeof(uint), "Vegetation copy look starts");
            copyLookStartBuffer.SetData(starts);
            // 16 bytes is the stride of one Vector4, four 4-byte floats.
            Replace(ref copyLookBuffer, values.Count, 16, "Vegetation copy looks");
            copyLookBuffer.SetData(values);
        }
        static void CanopyAboveOverride(VegetationSpecies species, VegetationSpecies.Stage stage)
        {
            // A null table means the argument has not been read yet; after the first call it is
            // non-null, even if emptied in the editor, so it is parsed only once.
            if (canopyAboveShares == null)
            {
                canopyAboveShares = ParseCanopyAboveShares(Torlavex.LaunchArguments.Value("-canopyAboveShare"));
                if (canopyAboveShares.Count > 0 && Application.isEditor) { Debug.LogWarning("[Vegetation] -canopyAboveShare is ignored in the editor: it would change the baked materials. Use a player."); canopyAboveShares.Clear(); }
                // The time of the first call starts the 30-second wait used by CanopyAboveCheck.
                canopyAboveFirst = Time.realtimeSinceStartup;
            }
            if (canopyAboveShares.Count == 0) return;
            string group = SpeciesGroup(species);
            if (!canopyAboveShares.TryGetValue(group, out float share)) return;
            // Recording the matched name lets CanopyAboveCheck tell real names from misspellings.
            canopyAboveMatched.Add(group);
            // The share goes to every material of the stage, the merged material and the impostor
            // material, so near and far drawing agree.
            foreach (Material material in stage.materials) if (material != null) material.SetFloat(CanopyAboveShareId, share);
            if (stage.mergedMaterial != null) stage.mergedMaterial.SetFloat(CanopyAboveShareId, share);
            if (stage.impostor?.material != null) stage.impostor.material.SetFloat(CanopyAboveShareId, share);
            // Logs once per species, however many stages or calls apply it.
            if (canopyAboveLogged.Add(species)) Debug.Log($"[Vegetation] -canopyAboveShare: {species.key} foliage takes {share:0.###} of the canopy-above shade (baked {species.canopyAboveShare:0.###}).");
        }
        // Half a minute after the first plant loads, a -canopyAboveShare name that no loaded
        // species has is a misspelling, said about once rather than in silence.
        static void CanopyAboveCheck()
        {
            // The checked flag makes the warning fire at most once per run.
            if (canopyAboveShares == null || canopyAboveShares.Count == 0 || canopyAboveChecked || Time.realtimeSinceStartup < canopyAboveFirst + 30) return;
            canopyAboveChecked = true;
            foreach (string group in canopyAboveShares.Keys) if (!canopyAboveMatched.Contains(group)) Debug.LogWarning("[Vegetation] -canopyAboveShare: no species named \"" + group + "\" had loaded 30 s after the first plant; the share applies if one loads later.");
        }
        static Dictionary<string, float> ParseCanopyAboveShares(string value)
        {
            Dictionary<string, float> shares = new Dictionary<string, float>();
            if (string.IsNullOrEmpty(value)) return shares;
            // Pairs are comma-separated; a bad pair is logged and skipped while the rest still
            // apply, and a later pair for the same name overwrites an earlier one. For
            // "oak=0.4,pine=2", oak gets 0.4 and pine is rejected.
            foreach (string pair in value.Split(','))
            {
                string[] pieces = pair.Split('=');
                if (pieces.Length == 2 && float.TryParse(pieces[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float share)
                    && share >= 0 && share <= 1) shares[pieces[0].Trim()] = share;
                else Debug.LogError("[Vegetation] -canopyAboveShare: \"" + pair + "\" is not SPECIES=N with N from 0 to 1.");
            }
            return shares;
        }
        static void ImpostorRowOverride(VegetationSpecies species, int stageIndex, VegetationSpecies.Stage stage)
        {
            // Parsed lazily like the canopy table; errors are logged once here, and the editor and
            // kit builds then empty the table.
            if (impostorRows == null)
            {
                List<string> errors = new List<string>();
                impostorRows = ParseImpostorRows(Argument("-impostorRow"), errors);
                foreach (string error in errors) Debug.LogError("[Vegetation] -impostorRow: " + error + "; that row is not replaced.");
                if (impostorRows.Count > 0 && Application.isEditor)
                {
                    Debug.LogWarning("[Vegetation] -impostorRow is ignored in the editor: it would change the baked materials. Use a player.");
                    impostorRows.Clear();
                }
                else if (impostorRows.Count > 0 && !string.IsNullOrEmpty(Torlavex.BuildInfo.KitId))
                {
                    Debug.LogError("[Vegetation] -impostorRow is ignored in a kit (" + Torlavex.BuildInfo.KitId + "): it is for test players (gb.sh build-mac).");
                    impostorRows.Clear();
                }
            }
            // Only stages with an impostor material can take a row.
            if (impostorRows.Count == 0 || !(stage.impostor?.material is Material material)) return;
            string group = SpeciesGroup(species);
            // The parser rejects duplicate species and stage pairs, so at most one row can match.
            ImpostorRow row = impostorRows.FirstOrDefault(r => r.stage == stageIndex && r.species == group);
            if (row == null) return;
            Vector4 shade = material.GetVector(ImpShadeAngleId), coverage = material.GetVector(ImpCoverageAngleId);
            // Only x, y and z are replaced; w keeps its built value.
            Vector4 newShade = ReplaceRow(shade, row.shade), newCoverage = ReplaceRow(coverage, row.coverage);
            material.SetVector(ImpShadeAngleId, newShade);
            material.SetVector(ImpCoverageAngleId, newCoverage);
            string extra = "";
            // NaN means the row did not give that factor.
            if (!float.IsNaN(row.mobile))
            {
                // A picture without the factor has nothing to replace: a row that asks for
                // one says so, so nothing reads as done.
                if (material.HasProperty(ImpMobileShadeId))
                {
                    float old = material.GetFloat(ImpMobileShadeId);
                    material.SetFloat(ImpMobileShadeId, row.mobile);
                    extra = ", mobile " + old.ToString("0.###", CultureInfo.InvariantCulture) + " -> " + row.mobile.ToString("0.###", CultureInfo.InvariantCulture);
                }
                else extra = ", mobile not replaced: this build's far pictures have no phone factor (_ImpMobileShade)";
            }
            if (!float.IsNaN(row.upright))
            {
                if (material.HasProperty(ImpLeafUprightId))
                {
                    float old = material.GetFloat(ImpLeafUprightId);
                    material.SetFloat(ImpLeafUprightId, row.upright);
                    extra += ", upright " + old.ToString("0.###", CultureInfo.InvariantCulture) + " -> " + row.upright.ToString("0.###", CultureInfo.InvariantCulture);
                }
                else extra += ", upright not replaced: this build's far pictures have no upright leaves (_ImpLeafUpright)";
            }
            if (!float.IsNaN(row.skyLift))
            {
                if (material.HasProperty(ImpSkyLiftId))
                {
                    float old = material.GetFloat(ImpSkyLiftId);
                    material.SetFloat(ImpSkyLiftId, row.skyLift);
                    extra += ", sky lift " + old.ToString("0.###", CultureInfo.InvariantCulture) + " -> " + row.skyLift.ToString("0.###", CultureInfo.InvariantCulture);
                }
                else extra += ", sky lift not replaced: this build's far pictures have no sky lift (_ImpSkyLift)";
            }
            // Marks the pair as replaced even if some factors were missing from the material, so
            // the report lists it as taken.
            impostorRowsReplaced.Add((group, stageIndex));
            // Logs once per material, since the same material may be reached more than once.
            if (impostorRowsLogged.Add(material)) Debug.Log($"[Vegetation] -impostorRow: {group} stage {stageIndex} ({species.key}, {material.name}): shade {RowText(shade)} -> {RowText(newShade)}, coverage {RowText(coverage)} -> {RowText(newCoverage)}{extra}.");
        }
        public static string ImpostorRowsReport()
        {
            // Returns null when the argument is absent; otherwise reparses, dropping errors, if no
            // impostor has loaded yet.
            if (!Torlavex.LaunchArguments.Has("-impostorRow")) return null;
            List<ImpostorRow> rows = impostorRows ?? ParseImpostorRows(Argument("-impostorRow"), new List<string>());
            List<string> kept = rows.Where(r => impostorRowsReplaced.Contains((r.species, r.stage))).Select(r => r.text).ToList();
            List<string> dropped = rows.Where(r => !impostorRowsReplaced.Contains((r.species, r.stage))).Select(r => r.text).ToList();
            // For "oak:0:shade=1,_,2/pine:1:mobile=2" with only oak stage 0 applied, the result is
            // "replaced oak:0:shade=1,_,2; no far picture took pine:1:mobile=2". Rows emptied in
            // the editor or a kit report "replaced none".
            return "replaced " + (kept.Count > 0 ? string.Join(" / ", kept) : "none") + (dropped.Count > 0 ? "; no far picture took " + string.Join(" / ", dropped) : "");
        }
        public static List<ImpostorRow> ParseImpostorRows(string value, List<string> errors)
        {
            List<ImpostorRow> rows = new List<ImpostorRow>();
            if (string.IsNullOrEmpty(value)) return rows;
            // Rows are split by '/' and fields by ':'; empty rows are skipped, and each bad row
            // becomes one error while good rows are still kept.
            foreach (string text in value.Split('/'))
            {
                if (text.Length == 0) continue;
                string[] pieces = text.Split(':');
                ImpostorRow row = new ImpostorRow { text = text, species = pieces[0] };
                string problem = null;
                if (pieces.Length < 3 || pieces[0].Length == 0) problem = "is not SPECIES:STAGE:shade=S,T,U (coverage=S,T,U, mobile=F, upright=F and skylift=F too, joined by colons)";
                else if (!int.TryParse(pieces[1], NumberStyles.None, CultureInfo.InvariantCulture, out row.stage)) problem = "names the stage \"" + pieces[1] + "\": a growth stage is 0 (the youngest) or more";
                for (int p = 2; p < pieces.Length && problem == null; p++)
                {
                    int equals = pieces[p].IndexOf('=');
                    // A piece with no '=' or a leading '=' becomes a whole key with an empty body,
                    // which then fails its own check.
                    string key = equals > 0 ? pieces[p].Substring(0, equals) : pieces[p], body = equals > 0 ? pieces[p].Substring(equals + 1) : "";
                    if (key == "shade") problem = ParseRowValues(body, out row.shade);
                    else if (key == "coverage") problem = ParseRowValues(body, out row.coverage);
                    else if (key == "mobile") problem = float.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out row.mobile) && row.mobile > 0 && row.mobile <= 4 ? null : "has mobile=" + body + ": the phone factor is over 0 and at most 4";
                    else if (key == "upright") problem = float.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out row.upright) && row.upright >= 0 && row.upright <= 1 ? null : "has upright=" + body + ": how upright the leaves stand is from 0 to 1";
                    else if (key == "skylift") problem = float.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out row.skyLift) && row.skyLift >= 0.5f && row.skyLift <= 2 ? null : "has skylift=" + body + ": the sky lift is from 0.5 to 2";
                    else problem = "has \"" + pieces[p] + "\": the keys are shade=, coverage=, mobile=, upright= and skylift=";
                }
                // A row has to change at least one thing to be kept.
                if (problem == null && row.shade == null && row.coverage == null && float.IsNaN(row.mobile) && float.IsNaN(row.upright) && float.IsNaN(row.skyLift)) problem = "replaces nothing: give shade=, coverage=, mobile=, upright= or skylift=";
                // Checked against rows already accepted, so the first row for a species and stage
                // wins and the later one is reported.
                if (problem == null && rows.Any(r => r.species == row.species && r.stage == row.stage)) problem = $"names {row.species} stage {row.stage} a second time";
                if (problem != null) errors.Add("\"" + text + "\" " + problem);
                else rows.Add(row);
            }
            return rows;
        }
        static string ParseRowValues(string text, out float[] values)
        {
            values = null;
            string[] pieces = text.Split(',');
            // Example: "1.2,_,0.8" keeps the middle value as built.
            if (pieces.Length != 3) return "has \"" + text + "\": a row is three values, side, 30° and 60° (_ keeps one as built)";
            float[] numbers = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (pieces[i] == "_") { numbers[i] = float.NaN; continue; }
                // The negated "> 0" test also rejects a NaN typed in, which would otherwise read
                // as "keep as built".
                if (!float.TryParse(pieces[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]) || !(numbers[i] > 0) || numbers[i] > 4) return "has \"" + pieces[i] + "\" in \"" + text + "\": a value is over 0 and at most 4, or _";
            }
            values = numbers;
            return null;
        }
        static Vector4 ReplaceRow(Vector4 built, float[] values)
        {
            // Built (1, 1, 1, 0.5) with values (1.2, NaN, 0.8) gives (1.2, 1, 0.8, 0.5); null
            // values leave the vector unchanged.
            return values == null ? built : new Vector4(float.IsNaN(values[0]) ? built.x : values[0], float.IsNaN(values[1]) ? built.y : values[1], float.IsNaN(values[2]) ? built.z : values[2], built.w);
        }
        /// <summary>
        /// Shows only x, y and z, with up to three decimals in invariant culture.
        /// </summary>
        static string RowText(Vector4 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", v.x, v.y, v.z);
        /// <summary>
        /// Reports whether a LOD's non-empty submeshes form one unbroken index range on a shared
        /// base vertex. With starts 0 and 300, counts 300 and 150 and equal base vertices, it gives
        /// first 0 and count 450.
        /// </summary>
        static bool Contiguous(VegetationSpecies.Lod lod, out int first, out int count)
        {
            first = -1; count = 0;
            for (int p = 0; p < lod.indexCount.Length; p++)
            {
                // Empty submeshes are skipped, so they neither break the range nor start it.
                if (lod.indexCount[p] == 0) continue;
                if (first < 0) { first = p; count = lod.indexCount[p]; continue; }
                if (lod.indexStart[p] != lod.indexStart[first] + count || lod.baseVertex[p] != lod.baseVertex[first]) return false;
                count += lod.indexCount[p];
            }
            // A LOD whose submeshes are all empty returns false, with first left at -1.
            return first >= 0;
        }
        /// <summary>
        /// With five stages and bloom stage 3: 2 goes to 3, 3 stays at 3, 0 goes to 1, and 4 stays
        /// at 4, the last stage.
        /// </summary>
        static int NextStage(VegetationSpecies species, int stage)
        {
            int count = species.StageCount;
            if (species.bloomStage >= 0 && stage == species.bloomStage - 1) return species.bloomStage;
            if (stage == species.bloomStage) return stage;
            return Mathf.Min(stage + 1, count - 1);
        }
        /// <summary>
        /// Builds one threshold per transition from the species table, repeating its last entry
        /// when it runs short. For [0.5, 0.2, 0.05], four transitions give [0.5, 0.2, 0.05, 0.05].
        /// </summary>
        public static float[] Switches(float[] species, int transitions, bool impostor)
        {
            float[] result = new float[Mathf.Max(0, transitions)];
            for (int i = 0; i < result.Length; i++)
            {
                // With an impostor, the final transition always takes the species' last entry, so
                // two transitions give [0.5, 0.05].
                int level = i == result.Length - 1 && impostor ? species.Length - 1 : Mathf.Min(i, species.Length - 1);
                // An empty species table falls back to Band, and a negative transition count
                // yields an empty array.
                result[i] = level >= 0 ? species[level] : Band;
            }
            return result;
        }
    }
}

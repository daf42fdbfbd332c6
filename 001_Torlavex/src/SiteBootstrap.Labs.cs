/*
 * Sets up the walkable site and hosts the character creator, cast lab and dog lab behind their
 * interfaces. The static helpers shape site data for the camera and loaders. They read roofs, flat
 * ground outlines, plant model keys and species ids, and they spread load starts over several
 * frames. The camera and render-scale helpers apply URP settings in a set order. Each preview
 * stage is held in its own field and is null while closed, so most interface members guard on that
 * field. Each catalogue is built lazily, once, behind a read flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using static Torlavex.CameraControl.EyeLevel;
using Torlavex.Character;
using Torlavex.Live;
using Torlavex.Packs;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Torlavex
{
    public sealed partial class SiteBootstrap : MonoBehaviour, ISiteHost, ICharacterCreator, ICharacterLab, IDogLab, IFieldOpening, IGraphicsMap
    {
        /// <summary>The roofs of the site's walk-in buildings, for the eye-level camera to stay under.</summary>
        public static List<Roof> CameraRoofs(SiteData site, Func<float, float, float> ground)
        {
            // Builds a new list on each call, so callers may change it freely. A null site gives
            // an empty list rather than an error.
            List<Roof> roofs = new List<Roof>();
            if (site == null) return roofs;
            foreach (SiteProps.PlacedWalkIn walkIn in SiteProps.WalkIns(site, ground))
            {
                // A roof outline needs at least three corners to enclose an area, so shorter
                // outlines are dropped instead of producing a degenerate roof.
                if (walkIn.Roof.Length >= 3) roofs.Add(new Roof(walkIn.Roof, walkIn.RoofEave, walkIn.RoofApex));
            }
            return roofs;
        }

        private static Vector2 Middle(Vector2[] ring)
        {
            // This is the plain average of the corners, not the area centroid. For the square
            // (0,0),(2,0),(2,2),(0,2) it gives (1,1), but a ring with corners bunched on one side
            // is pulled toward that side.
            Vector2 sum = Vector2.zero;
            foreach (Vector2 point in ring) sum += point;
            return sum / ring.Length;
        }

        private static (Vector2[], float, float)? Flat(List<SiteData.Point> points, Func<float, float, float> ground)
        {
            // Fewer than three points cannot make an outline, so the caller gets null and not an
            // empty tuple.
            if (points == null || points.Count < 3) return null;
            Vector2[] ring = new Vector2[points.Count];
            float low = float.MaxValue;
            float high = float.MinValue;
            for (int i = 0; i < ring.Length; i++)
            {
                // Site points are 3D. The outline keeps x and z as the 2D plane, so the Vector2's
                // y holds world z.
                ring[i] = new Vector2(points[i].x, points[i].z);
                // Ground height is sampled only at the corners. Low and high are therefore the
                // lowest and highest corner heights, and terrain dips or bumps inside the outline
                // are not seen.
                float height = ground(points[i].x, points[i].z);
                low = Mathf.Min(low, height);
                high = Mathf.Max(high, height);
            }
            return (ring, low, high);
        }

        private static IEnumerator StartLoadingAssets(SiteData site, ModelLibrary models, IReadOnlyList<string> species,
            IReadOnlyList<string> needed, IReadOnlyList<string> own)
        {
            // Outside play mode the coroutine ends without starting any loads, so editor previews
            // never begin asynchronous fetches.
            if (!Application.isPlaying) yield break;
            // The first three entries must stay in this order, because the marker names chosen
            // below go by list index.
            List<Action> starts = new List<Action>
            {
                () => Prefetch.Start("GroundBake/" + site.siteId, typeof(TextAsset)),
                () => SitePhotoLoad.StartSite(site.siteId),
                () => FarLand.StartLoading(site, FarLand.Requested),
            };
            // On hardware without compute shaders, no plant species or plant models are requested
            // at all. Only the ground bake, photos and far land start.
            if (SystemInfo.supportsComputeShaders)
            {
                // Site stages are flagged here, before any per-species request is queued below.
                PlantSpeciesDemand.WantSiteStages(site.siteId);
                // With no needed list, every catalogue species plus the site's own species is
                // loaded. Union removes ids that appear in both lists. With a needed list, only
                // those ids go through the demand path.
                if (needed == null)
                {
                    // A foreach variable is fresh on each pass in C#, so each lambda captures its
                    // own id and not the last one.
                    foreach (string id in species.Union(own ?? Array.Empty<string>()))
                        starts.Add(() => VegetationSpecies.StartLoading(VegetationSpecies.PlantKey(id)));
                }
                else
                {
                    foreach (string id in needed)
                        starts.Add(() => PlantSpeciesDemand.Request(id));
                }
                // Model keys come after species, so they are started last and may land in later
                // frames.
                foreach (string key in ModelKeys(site, models))
                    starts.Add(() => VegetationSpecies.StartLoading(key));
            }
            // Starting each load costs a little; spread the starts so no frame spends more than ~8 ms on them.
            System.Diagnostics.Stopwatch share = System.Diagnostics.Stopwatch.StartNew();
            // The time check comes before each start. The first start therefore always runs at
            // once, and a single slow start can still push one frame past the 8 ms share.
            for (int i = 0; i < starts.Count; i++)
            {
                if (share.ElapsedMilliseconds > 8)
                {
                    // Yielding hands the rest of the work to the next frame, and the stopwatch
                    // restarts so that frame gets a fresh share.
                    yield return null;
                    share.Restart();
                }
                // Index 0 is the ground bake, 1 the photos, 2 far land, and every later entry
                // counts as a species start. For example, the fifth start (index 4) is profiled as
                // StartSpecies.
                string marker = i == 0 ? "StartGroundBake"
                    : i == 1 ? "StartGroundPhotos"
                    : i == 2 ? "StartFarLand"
                    : "StartSpecies";
                using (PerfMarkers.Load(marker).Auto())
                {
                    starts[i]();
                }
            }
        }

        /// <summary>
        /// Keys may repeat, because a near model used by several pairs is added once per pair. No
        /// deduplication happens here.
        /// </summary>
        private static List<string> ModelKeys(SiteData site, ModelLibrary models)
        {
            List<string> keys = new List<string>();
            if (models != null)
            {
                // Models from the library's KiaweOf set for this site are keyed by their
                // GameObject name.
                foreach (GameObject kiawe in models.KiaweOf(site))
                    keys.Add(VegetationSpecies.ModelKey(kiawe.name));
            }
            List<SiteData.ModelPair> pairs = new List<SiteData.ModelPair>();
            // Canopy and surroundings model pairs are gathered into one list so both are keyed the
            // same way. Either source may be missing.
            if (site.mappedCanopyModels != null) pairs.AddRange(site.mappedCanopyModels.Values);
            if (site.surroundings?.models != null) pairs.AddRange(site.surroundings.models.Values);
            foreach (SiteData.ModelPair pair in pairs)
            {
                // A pair without a near model is skipped entirely, even if it has a far model.
                if (pair == null || pair.near == null) continue;
                // Each pair yields its combined key, plus separate keys for each half. For near A
                // and far B that is PairKey(A,B), ModelKey(A) and ModelKey(B). Without a far model
                // it yields ModelKey(A) twice.
                keys.Add(pair.far != null ? VegetationSpecies.PairKey(pair.near, pair.far) : VegetationSpecies.ModelKey(pair.near));
                keys.Add(VegetationSpecies.ModelKey(pair.near));
                if (pair.far != null) keys.Add(VegetationSpecies.ModelKey(pair.far));
            }
            return keys;
        }

        /// <summary>
        /// This is a lazy iterator. The file is only checked and read when the caller first
        /// enumerates, and it is read again on every new enumeration.
        /// </summary>
        private static IEnumerable<string> SpeciesIds(SiteData site)
        {
            string path = Path.Combine(site.Directory, "species-catalog.json");
            // A site with no species catalogue yields nothing rather than throwing.
            if (!File.Exists(path)) yield break;
            JObject catalog = JObject.Parse(File.ReadAllText(path));
            // A missing or non-array "species" member is treated as an empty list.
            foreach (JToken entry in catalog["species"] as JArray ?? new JArray())
            {
                string id = (string)entry["id"];
                // Entries whose id is missing or null are skipped silently.
                if (id != null) yield return id;
            }
        }

        public static void ConfigureCamera(Camera camera)
        {
            camera.fieldOfView = 42f;
            camera.nearClipPlane = 2f;
            // The far clip plane stretches further when far land is active, so the distant terrain
            // it draws is not cut off.
            camera.farClipPlane = FarLand.Active ? 300000f : 100000f;
            camera.clearFlags = CameraClearFlags.Skybox;
            UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            // Dithering is turned on only when the default antialiasing mode is TAA. SMAA at high
            // quality is still set as the camera's own antialiasing.
            data.dithering = TemporalAntialiasing.DefaultMode == TemporalAntialiasing.Mode.Taa;
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.antialiasingQuality = AntialiasingQuality.High;
            // TAA is applied to the camera before the render scale is set. FixedCanvas then adopts
            // the camera, and the render size is applied last.
            TemporalAntialiasing.ApplyCamera(camera);
            ApplyUsualRenderScale();
            FixedCanvas.AdoptCamera(camera);
            RenderSizeSetting.Apply();
        }

        public static void ApplyUsualRenderScale()
        {
            // While the fixed canvas is active, it owns the render scale, so the usual scale is
            // left untouched.
            if (FixedCanvas.Active) return;
            UniversalRenderPipelineAsset asset =
                UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // Only a URP asset has a render scale. Any other pipeline, or none, leaves this method
            // doing nothing.
            if (asset == null) return;
            float interfaceScale = Mathf.Max(1f, Hud.InterfaceScale());
            // The wish is 1.7 divided by the interface scale, capped at 1. The interface scale is
            // clamped to at least 1 first. For example, scale 1 asks for 1, and scale 2 asks for
            // 0.85. QualityTier then adjusts that wish for the window size.
            asset.renderScale = QualityTier.RenderScale(Mathf.Min(1f, 1.7f / interfaceScale), Screen.width, Screen.height);
            // Supersampling only replaces a scale of full resolution (0.999 or more). A reduced
            // scale is never raised by it.
            if (asset.renderScale >= 0.999f && FixedCanvas.SuperSample > 1f)
                asset.renderScale = FixedCanvas.SuperSample;
            // The pipeline reset comes before Apply, so the render size is worked out again from
            // the new scale.
            RenderSizeSetting.PipelineReset();
            RenderSizeSetting.Apply();
            // Logging happens only when the scale changes from the last logged value, so repeated
            // calls with the same result stay quiet.
            if (Mathf.Approximately(asset.renderScale, loggedRenderScale)) return;
            loggedRenderScale = asset.renderScale;
            // The budget is shown in millions. For example, 2,073,600 pixels prints as "2.07". A
            // zero or negative budget leaves the phrase out.
            string budget = QualityTier.PixelBudget > 0f
                ? string.Format(", pixel budget {0:0.0#} million", QualityTier.PixelBudget / 1e6f)
                : "";
            Debug.Log(string.Format("Render scale: {0:0.00} of the {1}×{2} window ", asset.renderScale, Screen.width, Screen.height) +
                string.Format("({0}×{1} world pixels", Mathf.RoundToInt(Screen.width * asset.renderScale),
                    Mathf.RoundToInt(Screen.height * asset.renderScale)) +
                string.Format("{0}), upscaler {1}.", budget, asset.upscalingFilter));
        }

        private static void DestroyImmediateOrLater(GameObject target)
        {
            // Destroy is only honoured in play mode. In edit mode the object has to be removed at
            // once with DestroyImmediate.
            if (Application.isPlaying) Destroy(target);
            else DestroyImmediate(target);
        }

        /// <summary>The Character Creator's stage, for the test rig to observe.</summary>
        public CharacterStage CharacterStageForTest { get { return characterStage; } }

        CharacterCatalog ICharacterCreator.Catalog
        {
            get
            {
                // A separate read flag means a catalogue that loads as null is kept, and loading
                // is not tried again on every access.
                if (!characterCatalogRead)
                {
                    characterCatalog = CharacterStage.LoadCatalog();
                    characterCatalogRead = true;
                }
                return characterCatalog;
            }
        }

        string ICharacterCreator.Problem
        {
            get { return characterStage != null ? characterStage.Problem : null; }
        }

        bool ICharacterCreator.StageOpen
        {
            get { return characterStage != null; }
        }

        void ICharacterCreator.OpenStage()
        {
            // Opening twice keeps the existing stage instead of making a second one.
            if (characterStage == null) characterStage = CharacterStage.Create();
        }

        void ICharacterCreator.CloseStage()
        {
            if (characterStage == null) return;
            // The stage GameObject is destroyed, and the field is cleared so every guarded member
            // reports the creator as closed.
            Destroy(characterStage.gameObject);
            characterStage = null;
        }

        void ICharacterCreator.Show(CharacterRecord record)
        {
            // Showing a record while the stage is closed is ignored. The catalogue is read, or
            // loaded on first use, through the interface property.
            if (characterStage != null) characterStage.Show(record, ((ICharacterCreator)this).Catalog);
        }

        IReadOnlyList<string> ICharacterCreator.HairstylesOf(string sex)
        {
            return CharacterStage.HairstylesIn(sex);
        }

        string ICharacterCreator.Motion
        {
            // With no stage open, the motion reads as "idle", and writes are dropped.
            get { return characterStage != null ? characterStage.Motion : "idle"; }
            set { if (characterStage != null) characterStage.Motion = value; }
        }

        bool ICharacterCreator.FaceView
        {
            get { return characterStage != null && characterStage.FaceView; }
            set { if (characterStage != null) characterStage.FaceView = value; }
        }

        float ICharacterCreator.Yaw
        {
            get { return characterStage != null ? characterStage.Yaw : 0; }
            set { if (characterStage != null) characterStage.Yaw = value; }
        }

        void ICharacterCreator.Turn(float degrees)
        {
            if (characterStage != null) characterStage.Turn(degrees);
        }

        void ICharacterCreator.SetViewSize(Vector2Int pixels)
        {
            if (characterStage != null) characterStage.SetViewSize(pixels);
        }

        /// <summary>
        /// The view texture is null while the stage is closed, so callers must check for null
        /// before drawing it.
        /// </summary>
        Texture ICharacterCreator.View { get { return characterStage != null ? characterStage.Texture : null; } }

        int ICharacterCreator.RenderedFrames
        {
            get { return characterStage != null ? characterStage.RenderedFrames : 0; }
        }

        /// <summary>The Cast Lab's stage, for the test rig — null until the Lab opens it.</summary>
        public CharacterStage CharacterLabStageForTest { get { return labStage; } }

        CastCatalog ICharacterLab.LabCatalog
        {
            get
            {
                if (!labCatalogRead)
                {
                    // The flag is set before building, so a build that returns null is kept and
                    // not repeated.
                    labCatalogRead = true;
                    labCatalog = BuildLabCatalog();
                }
                return labCatalog;
            }
        }

        /// <summary>Base cast plus the numbered v3 candidates of the Lab catalogue.</summary>
        public static CastCatalog BuildLabCatalog()
        {
            // Base members come first. Lab-only v3 entries are then appended to the same catalogue
            // object.
            CastCatalog catalog = CharacterStage.LoadCastCatalog();
            AppendLabOnlyCandidates(catalog);
            return catalog;
        }

        private static void AppendLabOnlyCandidates(CastCatalog catalog)
        {
            if (catalog == null) return;
            // Mobile quality tiers get the base cast only.
            if (QualityTier.Mobile) return;

            // v3 candidates take numbers 301-316 and ids cast-01-v3 .. cast-16-v3 beside base members 1-16.
            for (int n = 1; n <= 16; n++)
            {
                int number = 300 + n;
                // Numbers already present are skipped, so running this twice over one catalogue
                // adds no duplicates.
                if (catalog.FindMemberExact(number) != null) continue;
                string id = string.Format("cast-{0:00}-v3", n);
                // A candidate is added only if its model is in an installed pack or can be loaded
                // through Prefetch. For example, n = 3 checks "Characters/Cast/cast-03-v3" and, if
                // found, becomes member 303.
                bool assetsThere = PackAssets.Holds("Characters/Cast/" + id) ||
                    Prefetch.Load<GameObject>("Characters/Cast/" + id) != null;
                if (!assetsThere) continue;
                // The v3 candidate inherits what it can from the base member with the same small
                // number. That member may be absent.
                CastMemberInfo baseMember = catalog.FindMemberExact(n);
                bool kaiWoman = n == 9;
                string key = string.Format("c{0:00}", n);
                // The base member counts as tinted when its tint strength (x) is above 0.01 or its
                // w is above 0.5. Because the check needs a non-null base member, the branches
                // below can read it directly.
                bool hasTint = baseMember != null &&
                    (baseMember.HairTintParams.x > 0.01f || baseMember.HairTintParams.w > 0.5f);
                Color tint;
                // Tint is chosen in a set order: number 9 has fixed values, then the base member's
                // own tint, then a per-number table with a shared default.
                if (kaiWoman) tint = new Color(0.015f, 0.012f, 0.01f, 1f);
                else if (hasTint) tint = baseMember.HairTintColor;
                else
                {
                    switch (n)
                    {
                        case 4: tint = new Color(0.055f, 0.04f, 0.03f, 1f).gamma; break;
                        case 6: tint = new Color(0.372f, 0.33f, 0.258f, 1f); break;
                        case 10: tint = new Color(0.075f, 0.048f, 0.032f, 1f).gamma; break;
                        case 11: tint = new Color(0.028f, 0.022f, 0.018f, 1f).gamma; break;
                        case 12: tint = new Color(0.115f, 0.078f, 0.052f, 1f).gamma; break;
                        case 13: tint = new Color(0.38f, 0.36f, 0.34f, 1f).gamma; break;
                        case 14: tint = new Color(0.018f, 0.015f, 0.013f, 1f).gamma; break;
                        case 15: tint = new Color(0.022f, 0.018f, 0.015f, 1f).gamma; break;
                        case 16: tint = new Color(0.24f, 0.155f, 0.09f, 1f).gamma; break;
                        default: tint = new Color(0.08f, 0.055f, 0.04f, 1f).gamma; break;
                    }
                }
                // A tinted base member keeps its y and z, has x raised to at least 1, and always
                // has w set to 1. Untinted members get fixed parameters, with number 6 differing
                // in y.
                Vector4 tintParams = kaiWoman
                    ? new Vector4(1f, 0.78f, 0f, 1f)
                    : (hasTint
                        ? new Vector4(Mathf.Max(baseMember.HairTintParams.x, 1f),
                                      baseMember.HairTintParams.y,
                                      baseMember.HairTintParams.z, 1f)
                        : (n == 6 ? new Vector4(1f, 0.85f, 0f, 1f) : new Vector4(1f, 0.82f, 0f, 1f)));
                // Numbers 9 and 6 get a fixed specular scale. The others reuse the base member's
                // value only if it is above 0.15, and fall back to 0.32 otherwise.
                float specScale = kaiWoman
                    ? 0.28f
                    : (n == 6 ? 0.28f
                        : (baseMember != null && baseMember.HairSpecScale > 0.15f
                            ? baseMember.HairSpecScale : 0.32f));
                // With no base member, defaults fill in. For n = 3 that means the name "Cast 03
                // (v3)", sex "female", sources "Cast03_v3", height 1.72 m and hair
                // "c03_v3_hair_strands".
                catalog.Members.Add(new CastMemberInfo
                {
                    Id = id,
                    RigVersion = 3,
                    Number = number,
                    Name = (baseMember?.Name ?? string.Format("Cast {0:00}", n)) + " (v3)",
                    Sex = baseMember?.Sex ?? "female",
                    HeadSource = kaiWoman ? "Kai_CC0_v3" : (baseMember?.HeadSource ?? string.Format("Cast{0:00}_v3", n)),
                    BodySource = kaiWoman ? "Kai_CC0_v3" : (baseMember?.BodySource ?? string.Format("Cast{0:00}_v3", n)),
                    HasHair = true,
                    HeightMeters = baseMember != null ? baseMember.HeightMeters : 1.72f,
                    SkinToneShift = new Vector4(0, 0, 1, 0),
                    IrisTintColor = kaiWoman
                        ? new Color(0.072f, 0.041f, 0.022f, 1f)
                        : (baseMember != null ? baseMember.IrisTintColor : new Color(0.28f, 0.17f, 0.1f, 1f)),
                    IrisParams = kaiWoman
                        ? new Vector4(0.92f, 1f, 0.56f, 0.52f)
                        : (baseMember != null ? baseMember.IrisParams : new Vector4(0.85f, 1f, 0.45f, 0.42f)),
                    HairCardsAsset = kaiWoman
                        ? "Characters/Cast/Hair/c09_v3_hair_cards"
                        : ("Characters/Cast/Hair/" + key + "_v3_hair_strands"),
                    HairAtlasBase = "Characters/Cast/Textures/shared/hair_v3_atlas",
                    HairTintColor = tint,
                    HairTintParams = tintParams,
                    HairSpecScale = specScale,
                    HairKeepHead = true,
                    BootKey = kaiWoman ? "" : (baseMember?.BootKey ?? ""),
                    ShirtKey = kaiWoman ? "" : (baseMember?.ShirtKey ?? ""),
                    JeansKey = kaiWoman ? "" : (baseMember?.JeansKey ?? ""),
                    JacketKey = kaiWoman ? "" : (baseMember?.JacketKey ?? "")
                });
            }
        }

        /// <summary>
        /// The lab members return null, zero or false while the lab stage is closed. Commands sent
        /// through ?. are dropped silently.
        /// </summary>
        string ICharacterLab.LabViewNote { get { return labStage?.ViewNote; } }

        bool ICharacterLab.LabStageOpen { get { return labStage != null; } }

        Texture ICharacterLab.LabView { get { return labStage?.Texture; } }

        int ICharacterLab.LabRenderedFrames { get { return labStage?.RenderedFrames ?? 0; } }

        CharacterLabSnapshot ICharacterLab.LabSnapshot
        {
            get { return labStage?.GetLabSnapshot(); }
        }

        bool ICharacterLab.LabPaused
        {
            get { return labStage != null && labStage.LabPaused; }
            set { if (labStage != null) labStage.LabPaused = value; }
        }

        void ICharacterLab.OpenLabStage()
        {
            if (labStage != null) return;
            // The stage gets the lab catalogue, including the v3 candidates, before it shows
            // anything. It then opens on cast member 1.
            labStage = CharacterStage.CreateLab();
            labStage.SetLabCatalog(((ICharacterLab)this).LabCatalog);
            labStage.ShowCastMember(1);
        }

        void ICharacterLab.CloseLabStage()
        {
            if (labStage == null) return;
            Destroy(labStage.gameObject);
            // Clearing the field lets a later open build a fresh stage.
            labStage = null;
        }

        void ICharacterLab.ShowCastMember(int number)
        {
            labStage?.ShowCastMember(number);
        }

        void ICharacterLab.TriggerLabMotion(string motionId, float speed)
        {
            labStage?.TriggerLabMotion(motionId, speed);
        }

        void ICharacterLab.SetLabSpeed(float speed)
        {
            labStage?.SetLabSpeed(speed);
        }

        void ICharacterLab.LabOrbit(float dYaw, float dPitch)
        {
            labStage?.LabOrbit(dYaw, dPitch);
        }

        void ICharacterLab.LabZoom(float deltaMeters)
        {
            labStage?.LabZoom(deltaMeters);
        }

        void ICharacterLab.LabPanHeight(float deltaMeters)
        {
            labStage?.LabPanHeight(deltaMeters);
        }

        void ICharacterLab.SetLabPreset(string presetId)
        {
            labStage?.SetLabPreset(presetId);
        }

        void ICharacterLab.ResetLabView()
        {
            labStage?.ResetLabView();
        }

        void ICharacterLab.SetLabViewSize(Vector2Int pixels)
        {
            labStage?.SetViewSize(pixels);
        }

        void ICharacterLab.SetLabLighting(string lightingId)
        {
            labStage?.SetLabLighting(lightingId);
        }

        void ICharacterLab.SetLabWeather(string weatherId)
        {
            labStage?.SetLabWeather(weatherId);
        }

        void ICharacterLab.SetLabRainFx(bool enabled)
        {
            labStage?.SetLabRainFx(enabled);
        }

        void ICharacterLab.SetLabWind(string windId)
        {
            labStage?.SetLabWind(windId);
        }

        void ICharacterLab.SetLabGround(string groundId)
        {
            labStage?.SetLabGround(groundId);
        }

        void ICharacterLab.ResetLabWorld()
        {
            labStage?.ResetLabWorld();
        }

        bool ICharacterLab.CaptureLabScreenshot(string outputPath, out string error)
        {
            // A closed stage is reported through the error text instead of an exception.
            if (labStage == null)
            {
                error = "Character Lab stage is not open.";
                return false;
            }
            // The two trailing zeros are passed through as they stand. How the stage reads them is
            // set there.
            return labStage.CaptureLabScreenshot(outputPath, out error, 0, 0);
        }

        /// <summary>The dog Lab's stage, for the test rig. Null until the dog Lab opens it.</summary>
        public DogStageLab DogLabStageForTest { get { return dogLabStage; } }

        DogLabCatalog IDogLab.DogCatalog
        {
            get
            {
                if (!dogLabCatalogRead)
                {
                    // The flag is set first, so the catalogue is built at most once per bootstrap,
                    // even if the build yields null.
                    dogLabCatalogRead = true;
                    List<string> modelIds = new List<string>();
                    ModelLibrary models = ModelLibrary.Load();
                    // Only animals that have both an id and a prefab are offered to the catalogue,
                    // so entries with no model are left out.
                    if (models?.animals != null)
                        for (int i = 0; i < models.animals.Count; i++)
                            if (!string.IsNullOrEmpty(models.animals[i].id) && models.animals[i].prefab != null)
                                modelIds.Add(models.animals[i].id);
                    // The catalogue is built from the adoption data together with the usable model
                    // ids.
                    dogLabCatalog = DogLabCatalog.Build(DogAdoption.Load(), modelIds);
                }
                return dogLabCatalog;
            }
        }

        string IDogLab.DogProblem { get { return dogLabStage?.Problem; } }

        bool IDogLab.DogStageOpen { get { return dogLabStage != null; } }

        Texture IDogLab.DogView { get { return dogLabStage?.Texture; } }

        int IDogLab.DogRenderedFrames { get { return dogLabStage?.RenderedFrames ?? 0; } }

        DogLabSnapshot IDogLab.DogSnapshot
        {
            get { return dogLabStage?.GetSnapshot(); }
        }

        bool IDogLab.DogPaused
        {
            get { return dogLabStage != null && dogLabStage.LabPaused; }
            set { if (dogLabStage != null) dogLabStage.LabPaused = value; }
        }

        void IDogLab.OpenDogStage()
        {
            if (dogLabStage != null) return;
            // The stage gets the catalogue right after it is created. It opens on the first breed
            // only when there is one, so an empty catalogue leaves the stage blank instead of
            // failing.
            dogLabStage = DogStageLab.Create(null);
            DogLabCatalog catalog = ((IDogLab)this).DogCatalog;
            dogLabStage.SetCatalog(catalog);
            if (catalog != null && catalog.Breeds.Count > 0) dogLabStage.ShowBreed(catalog.Breeds[0].Id);
        }

        void IDogLab.CloseDogStage()
        {
            if (dogLabStage == null) return;
            // The stage is disposed before its GameObject is destroyed, so its own resources are
            // released first. The field is then cleared so it can be opened again.
            dogLabStage.DisposeStage();
            Destroy(dogLabStage.gameObject);
            dogLabStage = null;
        }

        void IDogLab.ShowDogBreed(string breedId)
        {
            // Dog commands sent while the stage is closed are ignored without error.
            dogLabStage?.ShowBreed(breedId);
        }

        void IDogLab.TriggerDogMotion(string motionId, float speed)
        {
            dogLabStage?.TriggerMotion(motionId, speed);
        }

        void IDogLab.SetDogSpeed(float speed)
        {
            dogLabStage?.SetSpeed(speed);
        }

        void IDogLab.DogOrbit(float dYaw, float dPitch)
        {
            dogLabStage?.Orbit(dYaw, dPitch);
        }

        void IDogLab.DogZoom(float deltaMeters)
        {
            dogLabStage?.Zoom(deltaMeters);
        }

        void IDogLab.DogPanHeight(float deltaMeters)
        {
            dogLabStage?.PanHeight(deltaMeters);
        }

        void IDogLab.SetDogPreset(string presetId)
        {
            dogLabStage?.SetPreset(presetId);
        }

        void IDogLab.ResetDogView()
        {
            dogLabStage?.ResetView();
        }

        /// <summary>
        /// Lighting, weather, ground and expression are passed to the stage unchanged. Any checks
        /// on those values happen in the stage.
        /// </summary>
        void IDogLab.SetDogLighting(DogLabLighting lighting)
        {
            dogLabStage?.SetLighting(lighting);
        }

        void IDogLab.SetDogWeather(DogLabWeather weather)
        {
            dogLabStage?.SetWeather(weather);
        }

        void IDogLab.SetDogGround(DogLabGround ground)
        {
            dogLabStage?.SetGround(ground);
        }

        void IDogLab.SetDogExpression(DogLabExpression expression)
        {
            dogLabStage?.SetExpression(expression);
        }

        void IDogLab.SetDogViewSize(Vector2Int pixels)
        {
            // The view size goes straight to the stage, which decides how the preview texture is
            // resized.
            dogLabStage?.SetViewSize(pixels);
        }
    }
}

/*
 * Builds named on/off switches that each turn one piece of the frame off and restore it when
 * switched back on, so frame cost can be compared with and without that piece. Parts starts from
 * the fixed list that FixedParts returns. When names are asked for, it adds species, occlusion and
 * flower switches, and IsWanted decides which names a run should use. Nullable static fields hold
 * a value taken at the first switch-off and restored at switch-on, so those parts expect off
 * before on. Ground and clipmap switches share static masks that are pushed to global shader
 * properties, and dictionaries remember the earlier active state of features and objects.
 */
using System.Collections.Generic;
using System.Reflection;
using Torlavex.Grass;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Play
{
    // The parts of the frame that can be switched off one at a time to measure their GPU cost.
    // Each toggle turns a piece OFF and puts it back when switched on again.
    public static class GpuCost
    {
        /// <summary>
        /// The text after this prefix is the species group, so "species pine" hides or shows the
        /// group "pine" through VegetationRenderer.HiddenSpecies.
        /// </summary>
        public const string SpeciesPrefix = "species ";
        /// <summary>
        /// A requested name that expands to every group VegetationRenderer.DrawnSpeciesGroups
        /// returns, and that IsWanted matches against any species part.
        /// </summary>
        public const string EverySpecies = "every species";
        public const string OcclusionPart = "vegetation occlusion";
        public const string ExactOcclusionPart = "vegetation occlusion exact";
        /// <summary>
        /// A requested name that adds all eight flower parts in Parts and matches any part
        /// beginning "flower " in IsWanted.
        /// </summary>
        public const string FlowerParts = "flower parts";

        /// <summary>
        /// A null value means nothing is saved; the first switch-off stores the live value and
        /// switching on writes it back and usually clears it. A second switch-off therefore never
        /// overwrites the saved value with the reduced one.
        /// </summary>
        static float? savedScale;
        static float? savedCloudResolution;
        static float? savedReach;
        static int? savedCloudSteps;
        static AntialiasingMode? savedAntialiasing;
        static bool? savedPost;
        static LightShadows? savedSunShadows;
        static PlayerLoopSystem? savedLoop;
        /// <summary>
        /// presenterView also marks the presenter part as off: it is non-null only between
        /// switch-off and switch-on, and presenterMask holds the culling mask to restore.
        /// </summary>
        static Camera presenterView;
        static int presenterMask;
        static TemporalAntialiasing.Mode? savedTaa;
        /// <summary>
        /// Shared by the two shadow map variants and never cleared, so both always work from the
        /// resolution first seen.
        /// </summary>
        static int? savedShadowMap;
        static bool? savedHistory;
        static bool? savedShadowPass;
        static int? savedMainMask;
        /// <summary>
        /// Bit mask of skipped ground layers, shared by every GroundSkip part; it starts at zero
        /// and each part flips only its own bit.
        /// </summary>
        static int groundSkip;
        static Vector4? savedRelief;
        static Vector4? savedDeficit;
        /// <summary>
        /// One component per clipmap term, where 1 means skipped; the ClipmapTerm parts share it.
        /// </summary>
        static Vector4 clipmapSkip;

        static readonly int CrownGapsId = Shader.PropertyToID("_TorlavexRealCrown");
        /// <summary>
        /// Keyed by field name only, so the first value read is used to restore that field on every
        /// SSAO feature.
        /// </summary>
        static readonly Dictionary<string, object> ssaoDefaults = new Dictionary<string, object>();
        static readonly int GrassDrawnDeficitId = Shader.PropertyToID("_TorlavexGrassDrawnDeficit");
        static readonly int GroundReliefId = Shader.PropertyToID("_GroundRelief");
        static readonly int GroundSkipId = Shader.PropertyToID("_TorlavexGroundSkip");
        static readonly int ClipmapSkipId = Shader.PropertyToID("_GroundClipmapSkipTerms");
        /// <summary>
        /// An entry exists only while this class holds the feature off; it records the feature's
        /// isActive from before, and the entry is removed on restore.
        /// </summary>
        static readonly Dictionary<ScriptableRendererFeature, bool> featureWas = new Dictionary<ScriptableRendererFeature, bool>();
        /// <summary>
        /// Caches GameObject.Find results by name, because GameObject.Find does not return inactive
        /// objects, and a hidden object could not be found again to show it.
        /// </summary>
        static readonly Dictionary<string, GameObject> found = new Dictionary<string, GameObject>();
        /// <summary>
        /// Like featureWas, but for GameObjects: the entry holds activeSelf from before the first
        /// switch-off.
        /// </summary>
        static readonly Dictionary<GameObject, bool> objectWas = new Dictionary<GameObject, bool>();

        /// <summary>
        /// With wanted null, only the fixed parts come back. Otherwise the optional parts named in
        /// wanted are added after them, and a name is never added twice because each addition first
        /// checks for an existing part of that name.
        /// </summary>
        public static List<(string Name, System.Action<bool> Set)> Parts(SiteBootstrap bootstrap,
            IReadOnlyList<string> wanted = null)
        {
            // FixedParts reads the values its toggles restore at this moment, so the list should
            // be built while the scene is in its normal state.
            var parts = FixedParts(bootstrap);
            // one toggle per species the renderer draws, for the species asked for by name.
            if (wanted != null)
            {
                // Groups can repeat, for example when both "every species" and "species pine" are
                // asked for; the name check below keeps one part per group.
                var groups = new List<string>();
                foreach (var name in wanted)
                    if (name == EverySpecies) groups.AddRange(VegetationRenderer.DrawnSpeciesGroups());
                    else if (name.StartsWith(SpeciesPrefix, System.StringComparison.Ordinal)) groups.Add(name.Substring(SpeciesPrefix.Length));
                foreach (var group in groups)
                    if (!parts.Exists(part => part.Name == SpeciesPrefix + group))
                        parts.Add((SpeciesPrefix + group,
                            on => { if (on) VegetationRenderer.HiddenSpecies.Remove(group); else VegetationRenderer.HiddenSpecies.Add(group); }));
                // the occlusion settings, each put back to the value it had when the list was made.
                var occlusion = VegetationOcclusion.Enabled;
                var exact = VegetationOcclusion.Exact;
                var near = VegetationOcclusion.NearLimitOverride;
                var nearMotion = VegetationOcclusion.NearByMotion;
                // The exact part works inverted: off forces Exact true, and on restores the
                // captured value. Each of these parts is added only when its full name is in
                // wanted.
                foreach (var part in new (string Name, System.Action<bool> Set)[]
                {
                    (OcclusionPart, on => VegetationOcclusion.Enabled = on && occlusion),
                    (ExactOcclusionPart, on => VegetationOcclusion.Exact = !on || exact),
                    ("vegetation occlusion near 0.5", on => VegetationOcclusion.NearLimitOverride = on ? near : 0.5f),
                    ("vegetation occlusion near by motion", on => VegetationOcclusion.NearByMotion = on && nearMotion),
                    ("vegetation occlusion no margins", on => VegetationOcclusion.NoMargins = !on),
                    ("vegetation occlusion screen part", on => VegetationOcclusion.ScreenPart = !on),
                })
                    if (Contains(wanted, part.Name) && !parts.Exists(existing => existing.Name == part.Name)) parts.Add(part);
                // flower draws, each skipping one bit of VegetationRenderer.SkipFlowerDraws;
                // switching on puts the bit back.
                (string Name, System.Action<bool> Set) Flower(string name, int bit) => (name,
                    on => VegetationRenderer.SkipFlowerDraws = on ? VegetationRenderer.SkipFlowerDraws & ~bit
                        : VegetationRenderer.SkipFlowerDraws | bit);
                // Example: SkipFlowerDraws at 0x00, switch "flower level 2" off and it becomes
                // 0x04; switch it on and 0x04 & ~0x04 gives 0x00 again. Other bits are left alone.
                foreach (var part in new (string Name, System.Action<bool> Set)[]
                {
                    Flower("flower level 0", 0x01), Flower("flower level 1", 0x02), Flower("flower level 2", 0x04),
                    Flower("flower level 3", 0x08), Flower("flower level 4", 0x10), Flower("flower cards", 0x200),
                    Flower("flower card meshes", 0x400), Flower("flower shadows", 0x100),
                })
                    if ((Contains(wanted, part.Name) || Contains(wanted, FlowerParts)) && !parts.Exists(existing => existing.Name == part.Name)) parts.Add(part);
                return parts;
            }
            return parts;
        }

        /// <summary>
        /// A plain ordinal search, because the requested list is short.
        /// </summary>
        static bool Contains(IReadOnlyList<string> names, string name)
        {
            foreach (var candidate in names)
                if (candidate == name) return true;
            return false;
        }

        /// <summary>
        /// With no list, every part except the species parts is wanted. With a list, a part is
        /// wanted on an exact name match or through a shorthand; for example "flower shadows"
        /// matches "flower parts".
        /// </summary>
        public static bool IsWanted(string part, IReadOnlyList<string> wanted)
        {
            if (wanted == null) return !part.StartsWith(SpeciesPrefix, System.StringComparison.Ordinal);
            foreach (var name in wanted)
                if (name == part
                    || (name == EverySpecies && part.StartsWith(SpeciesPrefix, System.StringComparison.Ordinal))
                    || (name == FlowerParts && part.StartsWith("flower ", System.StringComparison.Ordinal)))
                    return true;
            return false;
        }

        static List<(string Name, System.Action<bool> Set)> FixedParts(SiteBootstrap bootstrap)
        {
            // the values the toggles put back.
            float wind = WindField.Strength;
            float grassMotion = GrassRenderer.MotionReach;
            var crownGaps = Shader.GetGlobalVector(CrownGapsId);
            bool mobileCuts = Ground.GroundMobileLod.On;
            var parts = new List<(string Name, System.Action<bool> Set)>();
            parts.Add(("vegetation colour", on => VegetationRenderer.SkipMainDraws = !on));
            parts.Add(("vegetation shadows", on => VegetationRenderer.SkipShadowDraws = !on));
            // Switching on shows falling leaves only if the -fallingLeaves launch argument is not
            // "off", so this part never turns them on when the launch disabled them.
            parts.Add(("falling leaves", on => VegetationRenderer.ShowFallingLeaves = on && LaunchArguments.Value("-fallingLeaves") != "off"));
            parts.Add(("vegetation canopy above", on =>
            {
                SiteLighting.CanopyAboveOff = !on;
                SiteLighting.ApplyCanopyAbove();
            }));
            parts.Add(("canopy sky", on => Live.CanopyShadows.SkyOff = !on));
            parts.Add(("canopy sky field draw", on => Live.CanopyShadows.SkyDrawEveryFrame = !on));
            // This and the next part write on directly, so switching on sets true even if the
            // setting was false before.
            parts.Add(("vegetation upload runs", on => VegetationRenderer.UploadRuns = on));
            parts.Add(("vegetation separate cull passes", on => VegetationRenderer.SeparateCullPasses = on));
            parts.Add(("day curve", on => SiteLighting.DayCurveOff = !on));
            parts.Add(("near shade", on => SiteLighting.NearShadeOff = !on));
            parts.Add(("sun motes", on => SunMotes.Hidden = !on));
            parts.Add(("rocks colour", on => Ground.RockRenderer.SkipMainDraws = !on));
            parts.Add(("rock shadows", on => Ground.RockRenderer.SkipShadowDraws = !on));
            parts.Add(("rock occlusion", on => Ground.RockRenderer.Occlusion = on));
            parts.Add(("grass", on =>
            {
                // The renderers are looked up on every toggle, so renderers created after the list
                // was built are covered too; FindObjectsByType without an inactive option returns
                // only active ones.
                foreach (var renderer in Object.FindObjectsByType<GrassRenderer>(FindObjectsSortMode.None))
                    renderer.Hidden = !on;
            }));
            parts.Add(("wind", on => WindField.Strength = on ? wind : 0f));
            parts.Add(("grass push", on => GrassPush.Enabled = on));
            parts.Add(("grass motion vectors", on => GrassRenderer.MotionReach = on ? grassMotion : 0f));
            parts.Add(("photoreal near grass", on => GrassRenderer.NearOff = !on));
            // the per-pixel crown value (_TorlavexRealCrown) off on its own.
            parts.Add(("photoreal crown gaps", on => Shader.SetGlobalVector(CrownGapsId, on ? crownGaps : Vector4.zero)));
            parts.Add(("grass push step", on => GrassPush.Stepping = on));
            parts.Add(("grass push bend", on => GrassPush.Bend = on));
            parts.Add(("all sun shadows", on =>
            {
                // Without a sun light the part does nothing, and switching on without an earlier
                // off does nothing either.
                if (RenderSettings.sun == null) return;
                if (!on)
                {
                    savedSunShadows ??= RenderSettings.sun.shadows;
                    RenderSettings.sun.shadows = LightShadows.None;
                }
                else if (savedSunShadows is { } shadows)
                {
                    RenderSettings.sun.shadows = shadows;
                    savedSunShadows = null;
                }
            }));
            parts.Add(("ambient occlusion", on =>
            {
                // The range is reset before it is suspended. The renderer feature named "Ambient
                // occlusion" then goes through Feature, which restores its earlier active state on
                // switch-on.
                if (!on) AmbientOcclusionRange.Reset();
                AmbientOcclusionRange.Suspended = !on;
                Feature("Ambient occlusion")(on);
            }));
            parts.Add(("volumetric clouds", Feature("Volumetric clouds")));
            parts.Add(("sky", Feature("Physically based sky")));
            parts.Add(("sky ambient probe", on => global::PhysicallyBasedSkyURP.SkipAmbientProbe = !on));
            parts.Add(("sky atmospheric scattering", on => global::PhysicallyBasedSkyURP.SkipAtmosphericScattering = !on));
            // Switching on always sets the Skybox clear flag rather than the earlier flags.
            parts.Add(("sky pixels", on => { if (Camera.main != null) Camera.main.clearFlags = on ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor; }));
            parts.Add(("sky scattering flag", on => global::PhysicallyBasedSkyURP.SkipScatteringFlag = !on));
            // Here the cheap setting is the normal one: on draws one probe face a frame, and off
            // draws all six.
            parts.Add(("sky probe one face a frame", on => global::PhysicallyBasedSkyURP.SkyProbeFacesPerFrame = on ? 1 : 6));
            parts.Add(("post and anti-aliasing", on =>
            {
                if (Camera.main == null) return;
                var data = Camera.main.GetUniversalAdditionalCameraData();
                if (!on)
                {
                    // Both values are saved together on the first switch-off and cleared together
                    // on restore; restoring is keyed on savedPost.
                    savedAntialiasing ??= data.antialiasing;
                    savedPost ??= data.renderPostProcessing;
                    data.renderPostProcessing = false;
                    data.antialiasing = AntialiasingMode.None;
                }
                else if (savedPost is { } post)
                {
                    data.renderPostProcessing = post;
                    data.antialiasing = savedAntialiasing ?? data.antialiasing;
                    savedPost = null;
                    savedAntialiasing = null;
                }
            }));
            // the UI Toolkit repaint rides the player loop, so its systems go out of the loop and back.
            parts.Add(("interface", on =>
            {
                if (!on)
                {
                    // A second switch-off returns here, so the loop without repaint is never saved
                    // as the loop to restore.
                    if (savedLoop != null) return;
                    savedLoop = PlayerLoop.GetCurrentPlayerLoop();
                    // The edit goes through WithoutRepaint, which builds new arrays, so the saved
                    // loop keeps its repaint systems.
                    var loopWithout = PlayerLoop.GetCurrentPlayerLoop();
                    loopWithout.subSystemList = WithoutRepaint(loopWithout.subSystemList, out var removed);
                    PlayerLoop.SetPlayerLoop(loopWithout);
                    // A count of zero means no subsystem name matched, and the loop runs unchanged
                    // apart from being set again.
                    if (removed == 0)
                        Debug.LogWarning("GpuCost: the part \"interface\" found no UI Toolkit repaint in the player loop.");
                }
                else if (savedLoop is { } saved)
                {
                    PlayerLoop.SetPlayerLoop(saved);
                    savedLoop = null;
                }
            }));
            // the presenter's camera draws nothing while the part is off.
            parts.Add(("presenter", on =>
            {
                if (!on)
                {
                    if (presenterView != null) return;
                    // The first camera for which FixedCanvas.IsPresenter returns true; if there is
                    // none, nothing changes and a later switch-on does nothing.
                    presenterView = System.Array.Find(Camera.allCameras, Torlavex.UI.FixedCanvas.IsPresenter);
                    if (presenterView == null) return;
                    presenterMask = presenterView.cullingMask;
                    // A culling mask of 0 leaves the camera drawing no layers.
                    presenterView.cullingMask = 0;
                }
                else if (presenterView != null)
                {
                    presenterView.cullingMask = presenterMask;
                    presenterView = null;
                }
            }));
            // Both named objects go through Objects, each hidden and restored on its own.
            parts.Add(("ground", Objects("Site ground", "Near ground")));
            parts.Add(("ground: detail layers", GroundSkip(0x01)));
            // the relief alone: _GroundRelief.w is its amount.
            parts.Add(("ground: relief", on =>
            {
                // Example: relief (a, b, c, 0.8). Switching off writes (a, b, c, 0) and switching
                // on writes back 0.8 and clears the saved copy. Switching on first just writes the
                // live value back unchanged.
                savedRelief ??= Shader.GetGlobalVector(GroundReliefId);
                var relief = savedRelief.Value;
                if (!on) relief.w = 0f;
                Shader.SetGlobalVector(GroundReliefId, relief);
                if (on) savedRelief = null;
            }));
            parts.Add(("ground: rock cover", GroundSkip(0x04)));
            parts.Add(("ground: trunk collar and crown floor", GroundSkip(0x08)));
            parts.Add(("ground: cover and roads", GroundSkip(0x10)));
            parts.Add(("ground: restoration", GroundSkip(0x20)));
            parts.Add(("ground: mottle", GroundSkip(0x40)));
            parts.Add(("ground: lighting", GroundSkip(0x80)));
            parts.Add(("ground: cloud and canopy shade", GroundSkip(0x100)));
            parts.Add(("ground: blurred photo", GroundSkip(0x200)));
            parts.Add(("ground: soil grass canopy and grade", GroundSkip(0x400)));
            parts.Add(("ground: grass drawn fill", on =>
            {
                // Same pattern as the relief part, except that switching off zeroes the whole
                // vector.
                savedDeficit ??= Shader.GetGlobalVector(GrassDrawnDeficitId);
                Shader.SetGlobalVector(GrassDrawnDeficitId, on ? savedDeficit.Value : Vector4.zero);
                if (on) savedDeficit = null;
            }));
            parts.Add(("ground: stoniness and washes", GroundSkip(0x800)));
            parts.Add(("ground: all after the land colour", GroundSkip(0x1000)));
            parts.Add(("ground: forest floor", GroundSkip(0x2000)));
            // This and the detail mip table part write fixed values, 0 when on and 1 when off, and
            // do not restore an earlier value.
            parts.Add(("ground: skip faint copies", on =>
                Shader.SetGlobalFloat("_TorlavexGroundAllCopies", on ? 0f : 1f)));
            parts.Add(("ground: detail mip table", on =>
                Shader.SetGlobalFloat("_TorlavexGroundNoMipTable", on ? 0f : 1f)));
            parts.Add(("ground clipmap", on => Ground.GroundClipmap.On = on));
            // the clipmap terms one at a time.
            parts.Add(("ground clipmap: land", ClipmapTerm(0)));
            parts.Add(("ground clipmap: cover and copy weights", ClipmapTerm(1)));
            // Switching on restores mobile cuts only if they were on when the list was built.
            parts.Add(("ground mobile cuts", on => Ground.GroundMobileLod.On = on && mobileCuts));
            parts.Add(("far land and sea", on =>
            {
                if (FarLand.Current != null) Show(FarLand.Current.gameObject, on);
            }));
            parts.Add(("buildings", on =>
            {
                // The buildings parent is looked up under WorldRoot on every toggle, unlike
                // Objects, which caches; with no root or no such child nothing happens.
                var parent = bootstrap.WorldRoot != null ? bootstrap.WorldRoot.Find("Infrastructure/Buildings") : null;
                if (parent != null) Show(parent.gameObject, on);
            }));
            parts.Add(("stone walls", Objects("Dry stone walls")));
            parts.Add(("ground shortcuts", on => Ground.GroundLattice.SetUsed(on)));
            parts.Add(("follow portrait", on => Live.FollowPortrait.Enabled = on));
            parts.Add(("animals", on =>
            {
                // Off moves creatures to layer 31 and removes that layer from the main camera's
                // mask; on puts them on layer 0 and restores the mask. A missing View or Living is
                // skipped.
                bootstrap.View?.SetCreatureLayers(on ? 0 : 31, 0);
                bootstrap.Living?.SetLayer(on ? 0 : 31);
                HideLayer31(!on);
            }));
            parts.Add(("decorations", on => bootstrap.View?.Decor?.SetHidden(!on)));
            // Like falling leaves, switching on respects a "-decorLights off" launch argument.
            parts.Add(("decor lights", on => Live.DecorLights.Enabled = on && LaunchArguments.Value("-decorLights") != "off"));
            // cheaper settings to try, each switched in while its part is off.
            if (System.Array.IndexOf(LaunchArguments.All, "-benchmarkGpuVariants") >= 0)
            {
                parts.Add(("variant: ssao after opaque", on => SsaoTuning.SetAfterOpaque(on ? (bool?)null : true)));
                // The old leaf light variant is offered only if the leaf light is on when the list
                // is built; otherwise a warning is logged and the part is left out.
                if (SiteLighting.LeafLight)
                    parts.Add(("variant: old leaf light", on =>
                    {
                        SiteLighting.LeafLightOff = !on;
                        SiteLighting.ApplyLeafLight();
                    }));
                else
                    Debug.LogWarning("GpuCost: no part \"variant: old leaf light\": the old leaf term is on already (the cel look or -vegLeafLight off).");
                // Each scale gets its own part, named with one decimal: 0.3 gives "variant: ssao
                // after opaque x0.3" and 1 gives "x1.0".
                foreach (var scale in new[] { 0.3f, 0.5f, 0.7f, 1f })
                    parts.Add((string.Format(System.Globalization.CultureInfo.InvariantCulture, "variant: ssao after opaque x{0:0.0}", scale),
                        on => SsaoTuning.SetAfterOpaque(on ? (bool?)null : true, scale)));
                // The integers are converted to the enum type of the private field when it is an
                // enum; see Ssao.
                parts.Add(("variant: ssao blur medium", Ssao("BlurQuality", 1)));
                parts.Add(("variant: ssao blur low", Ssao("BlurQuality", 2)));
                parts.Add(("variant: ssao samples low", Ssao("Samples", 2)));
                parts.Add(("variant: no depth priming", on =>
                {
                    // Null removes the override, and Update is then called with true.
                    DepthPriming.Forced = on ? (bool?)null : false;
                    DepthPriming.Update(Camera.main, true);
                }));
                parts.Add(("variant: depth priming on", on => DepthPriming.Forced = on ? (bool?)null : true));
                parts.Add(("variant: plant levels by error", on => PlantLevels.Forced = on ? (PlantLevels.Mode?)null : PlantLevels.Mode.Error));
                parts.Add(("variant: ssao always on", on =>
                {
                    // KeepOn is set before Update reads the main camera.
                    AmbientOcclusionRange.KeepOn = !on;
                    AmbientOcclusionRange.Update(Camera.main);
                }));
                // Switching on returns to the pipeline settings rather than to the light's earlier
                // quality.
                parts.Add(("variant: soft shadows medium", on => SoftShadows(on ? SoftShadowQuality.UsePipelineSettings : SoftShadowQuality.Medium)));
                parts.Add(("variant: soft shadows low", on => SoftShadows(on ? SoftShadowQuality.UsePipelineSettings : SoftShadowQuality.Low)));
                parts.Add(("variant: hard sun shadows", on =>
                {
                    // Switching on writes GraphicsOptions.SunShadows, not the light's earlier
                    // mode.
                    if (RenderSettings.sun != null) RenderSettings.sun.shadows = on ? GraphicsOptions.SunShadows : LightShadows.Hard;
                }));
                parts.Add(("variant: sun in 1-minute steps", on => SiteLighting.LightStepMinutes = on ? 0f : 1f));
                parts.Add(("variant: shadow grid at the world origin", on => ShadowGridAnchor.Enabled = on));
                parts.Add(("variant: no shadow history", on =>
                {
                    // Captured at the first toggle and never cleared, so switching on always
                    // returns to that first value.
                    savedHistory ??= ShadowHistory.Enabled;
                    ShadowHistory.Enabled = on && savedHistory.Value;
                }));
                parts.Add(("variant: term tent by rung", on =>
                    Shader.SetGlobalFloat("_TorlavexTermTentByRung", on && !ContactShadows.TermTentByRung ? 0f : 1f)));
                parts.Add(("variant: vegetation shadows drawn by urp", on =>
                {
                    savedShadowPass ??= VegetationShadowPass.LaunchEnabled;
                    VegetationShadowPass.LaunchEnabled = on && savedShadowPass.Value;
                }));
                parts.Add(("variant: four cascades 5 15 40", on =>
                {
                    // The "5 15 40" in the name matches the split values 0.05, 0.15 and 0.4 of the
                    // four-cascade override; null removes it, and Update applies either choice.
                    EyeLevelShadows.CascadeOverride = on ? null : (4, new Vector3(0.05f, 0.15f, 0.4f));
                    EyeLevelShadows.Update(Camera.main);
                }));
                parts.Add(("variant: shadow map 2048", on => Pipeline(asset =>
                {
                    // Min only lowers the size: 4096 becomes 2048, while 1024 stays 1024.
                    savedShadowMap ??= asset.mainLightShadowmapResolution;
                    var resolution = savedShadowMap.Value;
                    asset.mainLightShadowmapResolution = on ? resolution : Mathf.Min(resolution, 2048);
                })));
                parts.Add(("variant: half shadow map", on => Pipeline(asset =>
                {
                    savedShadowMap ??= asset.mainLightShadowmapResolution;
                    var resolution = savedShadowMap.Value;
                    // Integer halving of the first saved size: 4096 becomes 2048, and 2048 becomes
                    // 1024.
                    asset.mainLightShadowmapResolution = on ? resolution : resolution / 2;
                })));
                parts.Add(("variant: render scale 0.85", on => Pipeline(asset =>
                {
                    // Both render scale variants share savedScale, which is never cleared, so each
                    // scales from the value first seen; 1.0 becomes 0.85.
                    savedScale ??= asset.renderScale;
                    asset.renderScale = on ? savedScale.Value : savedScale.Value * 0.85f;
                })));
                parts.Add(("variant: render scale 0.75", on => Pipeline(asset =>
                {
                    savedScale ??= asset.renderScale;
                    asset.renderScale = on ? savedScale.Value : savedScale.Value * 0.75f;
                })));
                foreach (var steps in new[] { 24, 16 })
                    parts.Add((string.Format("variant: cloud steps {0}", steps), on =>
                    {
                        // When no step count is current, 32 is taken as the value to restore; the
                        // cast drops any fraction.
                        savedCloudSteps ??= (int)(SiteLighting.CloudStepsNow ?? 32f);
                        SiteLighting.SetCloudSteps(on ? savedCloudSteps.Value : steps);
                    }));
                parts.Add(("variant: cloud resolution 0.35", on =>
                {
                    // When no resolution is current, 0.5 is taken as the value to restore.
                    savedCloudResolution ??= SiteLighting.CloudResolutionNow ?? 0.5f;
                    SiteLighting.SetCloudResolution(on ? savedCloudResolution.Value : 0.35f);
                }));
                parts.Add(("variant: smaa instead of taa", on =>
                {
                    // Saved at the first toggle and never cleared; the second argument to Set is
                    // false on both paths.
                    savedTaa ??= TemporalAntialiasing.Current;
                    TemporalAntialiasing.Set(on ? savedTaa.Value : TemporalAntialiasing.Mode.Off, false);
                }));
                foreach (var scale in new[] { 0.7f, 0.5f })
                    parts.Add((string.Format(System.Globalization.CultureInfo.InvariantCulture, "variant: shadow distance x{0:0.0}", scale), on =>
                    {
                        // Both distance variants share savedReach, so 1.0 becomes 0.7 or 0.5 and
                        // either restores 1.0.
                        savedReach ??= EyeLevelShadows.DistanceScale;
                        EyeLevelShadows.DistanceScale = on ? savedReach.Value : savedReach.Value * scale;
                        EyeLevelShadows.Update(Camera.main);
                    }));
            }
            return parts;
        }

        /// <summary>
        /// Runs the change only when the active pipeline is a URP asset; otherwise the variant
        /// silently does nothing.
        /// </summary>
        static void Pipeline(System.Action<UniversalRenderPipelineAsset> change)
        {
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset)
                change(asset);
        }

        /// <summary>
        /// Does nothing without a sun light or when the sun has no UniversalAdditionalLightData.
        /// </summary>
        static void SoftShadows(SoftShadowQuality quality)
        {
            if (RenderSettings.sun != null && RenderSettings.sun.TryGetComponent<UniversalAdditionalLightData>(out var data))
                data.softShadowQuality = quality;
        }

        // one SSAO setting, written through the feature's private settings and put back from the
        // value it had the first time.
        static System.Action<bool> Ssao(string field, object value) => on =>
        {
            foreach (var feature in AmbientOcclusionRange.WorldFeatures())
            {
                // m_Settings is read through reflection as an object, so if it is a struct, the
                // field edit lands on a boxed copy; writing it back afterwards is what makes the
                // change reach the feature.
                var settingsField = typeof(ScreenSpaceAmbientOcclusion).GetField("m_Settings", BindingFlags.Instance | BindingFlags.NonPublic);
                var settings = settingsField != null ? settingsField.GetValue(feature) : null;
                var member = settings?.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
                // A feature whose settings lack the named field is skipped.
                if (member == null) continue;
                // Only the first value read is kept, so later toggles never store an already
                // reduced value as the default.
                if (!ssaoDefaults.ContainsKey(field)) ssaoDefaults[field] = member.GetValue(settings);
                member.SetValue(settings, on ? ssaoDefaults[field]
                    : member.FieldType.IsEnum ? System.Enum.ToObject(member.FieldType, value) : value);
                settingsField.SetValue(feature, settings);
                // Setting the feature inactive and then active leaves it active whatever its state
                // was before.
                feature.SetActive(false);
                feature.SetActive(true);
            }
        };

        /// <summary>
        /// Copies the top-level phase array and replaces each phase's subsystem list with a
        /// filtered one, so the input arrays are not modified. Only one level of subsystems is
        /// searched. Example: a phase of five systems with one repaint system keeps four and adds 1
        /// to removed.
        /// </summary>
        public static PlayerLoopSystem[] WithoutRepaint(PlayerLoopSystem[] phases, out int removed)
        {
            removed = 0;
            var result = (PlayerLoopSystem[])phases.Clone();
            for (int i = 0; i < result.Length; i++)
            {
                var systems = result[i].subSystemList;
                // Phases with no subsystems are left as they are.
                if (systems == null) continue;
                var kept = System.Array.FindAll(systems, system =>
                    system.type == null || !system.type.Name.StartsWith("UIElementsRepaint", System.StringComparison.Ordinal));
                removed += systems.Length - kept.Length;
                result[i].subSystemList = kept;
            }
            return result;
        }

        static void HideLayer31(bool hide)
        {
            // Without a main camera nothing is hidden or restored.
            if (Camera.main == null) return;
            if (hide)
            {
                savedMainMask ??= Camera.main.cullingMask;
                // 1 << 31 is the sign bit, so the mask keeps every layer except 31.
                Camera.main.cullingMask &= ~(1 << 31);
            }
            else if (savedMainMask is { } mask)
            {
                Camera.main.cullingMask = mask;
                savedMainMask = null;
            }
        }

        /// <summary>
        /// Example: groundSkip 0x05. Switching off the 0x08 part gives 0x0D, and then switching on
        /// the 0x01 part gives 0x0C. The whole mask is written to the shader global on each toggle.
        /// </summary>
        static System.Action<bool> GroundSkip(int bit) => on =>
        {
            groundSkip = on ? groundSkip & ~bit : groundSkip | bit;
            Shader.SetGlobalInteger(GroundSkipId, groundSkip);
        };

        /// <summary>
        /// The term index picks a component of the shared vector: 0 for x up to 3 for w. Each
        /// toggle writes the whole vector.
        /// </summary>
        static System.Action<bool> ClipmapTerm(int term) => on =>
        {
            clipmapSkip[term] = on ? 0f : 1f;
            Shader.SetGlobalVector(ClipmapSkipId, clipmapSkip);
        };

        /// <summary>
        /// Searches every loaded ScriptableRendererFeature, in use or not, and switches all of them
        /// whose name matches exactly. Switching on restores only features this class recorded.
        /// </summary>
        static System.Action<bool> Feature(string name) => on =>
        {
            foreach (var feature in Resources.FindObjectsOfTypeAll<ScriptableRendererFeature>())
            {
                if (feature.name != name) continue;
                if (!on)
                {
                    if (!featureWas.ContainsKey(feature)) featureWas[feature] = feature.isActive;
                    feature.SetActive(false);
                }
                else if (featureWas.Remove(feature, out var was))
                    feature.SetActive(was);
            }
        };

        /// <summary>
        /// A cached object that has since been destroyed compares equal to null and is looked up
        /// again; a name with no active match is skipped.
        /// </summary>
        static System.Action<bool> Objects(params string[] names) => on =>
        {
            foreach (var name in names)
            {
                if (!found.TryGetValue(name, out var target) || target == null)
                    found[name] = target = GameObject.Find(name);
                if (target != null) Show(target, on);
            }
        };

        /// <summary>
        /// Switching on without an earlier off leaves the object unchanged, and repeated offs keep
        /// the first recorded activeSelf.
        /// </summary>
        static void Show(GameObject target, bool on)
        {
            if (!on)
            {
                if (!objectWas.ContainsKey(target)) objectWas[target] = target.activeSelf;
                target.SetActive(false);
            }
            else if (objectWas.Remove(target, out var was))
                target.SetActive(was);
        }
    }
}

/*
 * Wires the play layer's FieldHooks to the 3D scene's systems before any scene loads, by assigning
 * delegates and small adapter objects. The adapters forward each interface member to a static 3D
 * system or a wrapped object, so the play layer reads live values on every call. ShownAnimals
 * chooses between site animals and adopted dogs and reuses the wrapper it handed out while the
 * wrapped object stays the same. FieldDev3D, built around a SiteBootstrap, exposes development
 * actions on the living world and frames the camera before a wildlife event is triggered.
 */
using System;
using System.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Torlavex
{
    /// <summary>Binds the Torlavex.Play field's hooks to their 3D producers.</summary>
    internal static class FieldHooks3D
    {
        /// <summary>
        /// SubsystemRegistration runs before BeforeSceneLoad, so these hooks are in place before
        /// the other startup methods in these files run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Register()
        {
            // The Requested flags are wrapped in lambdas so they are read each time they are asked
            // for; TendView, by contrast, is evaluated once here.
            FieldHooks.SelfTestRequested = () => PlayerSelfTest.Requested;
            FieldHooks.TendView = LaunchArguments.Has("-tendTest") || LaunchArguments.Has("-tendView");
            FieldHooks.AutomationRequested = () => PlayerSelfTest.Requested
                || PlayerCapture.Requested || PlayerBenchmark.Requested
                || Flythrough.Requested || LoadBenchmark.Requested || WindowScreenshot.Requested;
            // Each adapter is created once and holds no state of its own; it forwards to the
            // static 3D systems.
            FieldHooks.RenderSize = new RenderSize3D();
            FieldHooks.Portrait = new Portrait3D();
            FieldHooks.WallLoupeTexture = () => DecorWallMarks.LoupeTexture;
            FieldHooks.Outline = new Outline3D();
            // Assigned as a method group, so the choice between site animals and dogs is made
            // again on every call.
            FieldHooks.AmbientAnimals = ShownAnimals;
            FieldHooks.PlantLooks = new PlantLooks3D();
            FieldHooks.GetAnimalHighlight = () => AnimalHighlight.Shown;
            FieldHooks.SetAnimalHighlight = value => AnimalHighlight.Shown = value;
            FieldHooks.PauseLife = paused => LivingWorld.Paused = paused;
            FieldHooks.PowerStatus = () => PowerBudget.Status;
            FieldHooks.PowerFieldNote = () => PowerBudget.FieldNote;
            FieldHooks.QualityTierName = () => QualityTier.Current.ToString().ToLowerInvariant();
            FieldHooks.GpuWork = () => PerfLog.LastGpuText;
            FieldHooks.GpuParts = () => GpuSweep.Last;
            FieldHooks.PerfUse = client => PerfReport.Use(client);
            FieldHooks.PackDetail = (site, seconds) =>
            {
                // Only while packs download: the detail is the download's progress.
                if (!PackAssets.Downloads) return null;
                // Watch receives the elapsed seconds each time the detail is asked for; the site's
                // travel line wins, and StageGroupFetch's waiting line is used when that is null.
                StageGroupFetch.Watch(seconds);
                return PackTravel.DetailLine(site) ?? StageGroupFetch.WaitingLine;
            };
            FieldHooks.ApplyPipeline = TemporalAntialiasing.ApplyPipeline;
            FieldHooks.PlantGroupsLoading = () => VegetationSpecies.GroupsLoading;
            FieldHooks.HexRadius = GroundBuilder.HexRadius;
            FieldHooks.CycleByDefault = () => SiteLighting.CycleByDefault;
            FieldHooks.FlatMaterial = (source, what) => AnimalHighlight.FlatMaterial(source, what);
            // Collects the transforms of every active SelectionOverlay, then every
            // BlockedFeedback, unsorted; the scene is searched each time the hook runs.
            FieldHooks.FieldMarks = () => Object.FindObjectsByType<SelectionOverlay>(FindObjectsSortMode.None).Select(overlay => overlay.transform)
                .Concat(Object.FindObjectsByType<BlockedFeedback>(FindObjectsSortMode.None).Select(feedback => feedback.transform));
            // With no SiteBootstrap in the scene, the null-conditional makes the call do nothing.
            FieldHooks.SwitchServer = setting => Object.FindFirstObjectByType<SiteBootstrap>()?.SwitchServer(setting);
        }

        /// <summary>
        /// Site animals take precedence over dogs. A new wrapper is built only when the wrapped
        /// object changes, so repeated calls for the same site return the same instance, and
        /// switching kind drops the other cached wrapper.
        /// </summary>
        static Play.IAmbientAnimals ShownAnimals()
        {
            var site = SiteAnimals.Active;
            if (site is not null)
            {
                // Clearing the dog wrapper means a later return to dogs builds a new one, even for
                // the same AdoptedDogs.
                lastDogs = null;
                return lastAnimals?.Of == site ? lastAnimals : (lastAnimals = new Animals3D(site));
            }
            lastAnimals = null;
            var dogs = ShownDogs();
            // No site animals and no dogs gives null and clears both caches.
            if (dogs == null) { lastDogs = null; return null; }
            return lastDogs?.Of == dogs ? lastDogs : (lastDogs = new Dogs3D(dogs));
        }

        // The wrapper handed out last, reused while it wraps the same object.
        static FieldHooks3D.Animals3D lastAnimals;
        static FieldHooks3D.Dogs3D lastDogs;

        /// <summary>The adopted dogs shown right now, or null.</summary>
        public static Func<AdoptedDogs> ShownDogs = () => null;

        /// <summary>
        /// Wraps SiteAnimals one to one; every member forwards to the wrapped object, and Of lets
        /// ShownAnimals recognise it.
        /// </summary>
        sealed class Animals3D : Play.IAmbientAnimals
        {
            public Animals3D(SiteAnimals of) => this.of = of;
            private readonly SiteAnimals of;

            public SiteAnimals Of => of;
            public (string id, float distance)? Pick(Ray ray, float maxDistance) => of.Pick(ray, maxDistance);
            public int ChickenCount => of.Chickens.Count;
            public bool Clickable(string id) => of.Clickable(id);
            public GameObject RootOf(string id) => of.RootOf(id);
            public Vector3? DogBodyCentre(string id) => of.DogBodyCentre(id);
        }

        /// <summary>
        /// Adapts AdoptedDogs to the same interface: there are never chickens, and only ids
        /// FieldHooks recognises as adopted dogs are clickable or resolve to a root and body
        /// centre; any other id gives false or null.
        /// </summary>
        sealed class Dogs3D : Play.IAmbientAnimals
        {
            private readonly AdoptedDogs dogs;
            public Dogs3D(AdoptedDogs dogs) => this.dogs = dogs;
            public AdoptedDogs Of => dogs;
            public (string id, float distance)? Pick(Ray ray, float maxDistance) => dogs.Pick(ray, maxDistance);
            public int ChickenCount => 0;
            public bool Clickable(string id) => FieldHooks.IsAdoptedDog(id);
            public GameObject RootOf(string id) => FieldHooks.IsAdoptedDog(id) ? dogs.RootOf(id) : null;
            public Vector3? DogBodyCentre(string id) => FieldHooks.IsAdoptedDog(id) ? dogs.BodyCentre(id) : null;
        }

        sealed class RenderSize3D : Play.IRenderSize
        {
            public float[] Choices => RenderSizeSetting.Choices;
            public float Fraction => RenderSizeSetting.Fraction;
            /// <summary>
            /// The accessors subscribe and unsubscribe straight on RenderSizeSetting.Changed, so
            /// handlers live on that static event, not on this adapter.
            /// </summary>
            public event Action Changed { add => RenderSizeSetting.Changed += value; remove => RenderSizeSetting.Changed -= value; }
            public void Set(float value) => RenderSizeSetting.Set(value);
            public string Suggestion(float fraction) => RenderSizeSetting.Suggestion(fraction);
            public bool ShouldSuggest(bool stillSlow, float fraction, bool shown, bool selfTest) =>
                RenderSizeSetting.ShouldSuggest(stillSlow, fraction, shown, selfTest);
            public bool StillSlow => AutoQuality.StillSlow;
        }

        /// <summary>
        /// Forwards to FollowPortrait; TextureChanged handlers are attached to FollowPortrait's own
        /// static event.
        /// </summary>
        sealed class Portrait3D : Play.IFollowPortrait
        {
            public RenderTexture Texture => FollowPortrait.Texture;
            public event Action TextureChanged { add => FollowPortrait.TextureChanged += value; remove => FollowPortrait.TextureChanged -= value; }
            public bool Enabled => FollowPortrait.Enabled;
            public bool Ready => FollowPortrait.Ready;
            public GameObject Subject => FollowPortrait.Subject;
            public void Display(bool visible, Vector2Int size) => FollowPortrait.Display(visible, size);
            public void Follow(GameObject root, string id) => FollowPortrait.Follow(root, id);
        }

        sealed class Outline3D : Play.IFollowOutline
        {
            public GameObject ReviewTarget => FollowOutline.ReviewTarget;
            public void Show(GameObject root, float tolerance) => FollowOutline.Show(root, tolerance);
        }

        sealed class PlantLooks3D : Play.IPlantLooks
        {
            /// <summary>
            /// Reads and writes VegetationRenderer.LookOverride directly, so a set is seen by every
            /// other reader of that static.
            /// </summary>
            public Vector4 Override { get => VegetationRenderer.LookOverride; set => VegetationRenderer.LookOverride = value; }
            public Vector4 Values(GrowthLook look) => VegetationRenderer.GrowthLookValues(look);
        }
    }

    /// <summary>The 3D site's development operations driven by the Torlavex.Play viewer:
    /// re-arming the first arrivals, listing and triggering wildlife events, and forgetting
    /// the arrival intros.</summary>
    internal sealed class FieldDev3D : Play.IFieldDev
    {
        /// <summary>
        /// Each operation reads bootstrap.Living at call time, so actions give null or an empty
        /// list while no living world exists.
        /// </summary>
        private readonly SiteBootstrap bootstrap;
        public FieldDev3D(SiteBootstrap bootstrap) => this.bootstrap = bootstrap;

        /// <summary>
        /// Null when there is no living world or no arrivals; otherwise whatever Rearm returns.
        /// </summary>
        public string RearmFirstArrivals() => bootstrap.Living != null ? bootstrap.Living.Arrivals?.Rearm() : null;

        /// <summary>
        /// Three event kinds get display labels and any other kind falls back to its enum name;
        /// with no events an empty list is returned, never null.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<(string id, string label)> WildlifeEvents() =>
            bootstrap.Living?.Events == null
                ? new System.Collections.Generic.List<(string, string)>()
                : bootstrap.Living.Events.Events.Select(e => (e.Id, e.Kind switch
                {
                    Live.WildlifeEvents.Kind.BlueSwarm => "Blackburn blues",
                    Live.WildlifeEvents.Kind.SkyDance => "Pueo sky dance",
                    Live.WildlifeEvents.Kind.Goslings => "Nēnē goslings",
                    _ => e.Kind.ToString(),
                })).ToList();

        public string TriggerWildlifeEvent(string id)
        {
            var events = bootstrap.Living != null ? bootstrap.Living.Events : null;
            // Without a living world or its events nothing is framed or triggered.
            if (events == null) return null;
            // Frame the spot the event plays at first, so the player sees it happen.
            var watched = events.Events.FirstOrDefault(e => e.Id == id);
            // Framing is skipped, without failing, when the id is unknown, the spot is null or
            // there is no camera controller; the trigger still runs.
            if (watched != null && events.TriggerSpot(id) is { } spot && bootstrap.CameraController is { } camera)
            {
                // Distance per kind: 7 for blues, 10 for goslings, 45 for the sky dance. A kind
                // without an entry throws here, before Trigger, so that event does not start
                // whenever framing applies.
                var (distance, pitch) = watched.Kind switch
                {
                    Live.WildlifeEvents.Kind.BlueSwarm => (7f, 0.38f),
                    Live.WildlifeEvents.Kind.Goslings => (10f, 0.15f),
                    Live.WildlifeEvents.Kind.SkyDance => (45f, 0.12f),
                    _ => throw new ArgumentOutOfRangeException(nameof(id), $"no Trigger event… framing for the kind {watched.Kind}"),
                };
                // Keeps the camera's current yaw, so only distance and pitch change.
                camera.Frame(spot, distance, pitch, camera.Yaw);
            }
            // The living world's creatures are passed along, and whatever Trigger returns is the
            // method's result.
            return events.Trigger(id, bootstrap.Living.Creatures);
        }

        public int ForgetIntros() => ArrivalCamera.ForgetIntros(bootstrap);

        /// <summary>The height the development pueo sits at.</summary>
        public float PueoDevSit => 30f;
    }
}

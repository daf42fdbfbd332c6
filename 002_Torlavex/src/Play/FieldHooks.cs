/*
 * Holds static delegates and objects that the play scenes assign and the site code calls, so the
 * site can ask about wind, hex detail, render size, portraits, outlines, plant looks, power,
 * quality and servers without referring to those scenes. Most members start with a harmless
 * default: delegates return false, null or empty text, or hand back their input, and the private
 * No classes answer every question with nothing. A few delegates have no default and stay null
 * until a scene fills them. The animal-id helpers are the only members that compute anything from
 * their input.
 */
using System;
using System.Linq;
using UnityEngine;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.CameraControl;
using UnityEngine.Rendering.Universal;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>The seams the play scenes fill in and the site reads.</summary>
    public static class FieldHooks
    {
        /// <summary>Whether plants sway in the wind.</summary>
        public static Func<bool> GetPlantWind;
        /// <summary>
        /// No initializer, unlike most hooks below: this and GetPlantWind stay null until a scene
        /// assigns them, so invoking either before then throws.
        /// </summary>
        public static Action<bool> SetPlantWind;

        /// <summary>
        /// Also null until a scene assigns them, like the wind pair above.
        /// </summary>
        public static Func<bool> HexDetailOpen;
        public static Action<bool> ShowHexDetail;

        /// <summary>
        /// None of these has an initializer, so the two delegates start null and the two bools
        /// start false.
        /// </summary>
        public static Func<bool> HexDetailCoversField;
        public static bool TendView;
        public static Func<string, bool> HexDetailOffered;
        public static bool TouchOnly;

        /// <summary>Whether a site runs the day and the weather by itself.</summary>
        public static Func<bool> CycleByDefault = () => true;
        public static string HexDetailName = "Hex Detail";

        /// <summary>
        /// Both default to false, so nothing asks for a self-test or automation until a scene swaps
        /// in its own check.
        /// </summary>
        public static Func<bool> SelfTestRequested = () => false;
        public static Func<bool> AutomationRequested = () => false;

        /// <summary>How big the displayed world is right now.</summary>
        public static IRenderSize RenderSize = new NoRenderSize();

        /// <summary>Where the centered-on thing's camera is.</summary>
        public static IFollowPortrait Portrait = new NoPortrait();

        /// <summary>The wall loupe's texture, or null.</summary>
        public static Func<RenderTexture> WallLoupeTexture = () => null;

        /// <summary>
        /// Starts as NoOutline, whose Show does nothing and whose ReviewTarget is null.
        /// </summary>
        public static IFollowOutline Outline = new NoOutline();

        /// <summary>The ambient animals. Null here.</summary>
        public static Func<IAmbientAnimals> AmbientAnimals = () => null;
        /// <summary>
        /// Picks a display name from the id's form: "bridge" gives "Bridge", an id starting "dog-"
        /// gives "a dog", and every other id falls through to "a chicken", including null and ids
        /// that IsAmbientAnimal rejects, such as "fox".
        /// </summary>
        public static string AmbientAnimalName(string id) => id == "bridge" ? "Bridge" : IsAdoptedDog(id) ? "a dog" : "a chicken";
        /// <summary>
        /// True only for the exact id "bridge", a "chicken:" prefix or a "dog-" prefix; "chicken:3"
        /// passes, while "chicken3" and null do not. Matching is case-sensitive, so "Bridge" fails.
        /// </summary>
        public static bool IsAmbientAnimal(string id) =>
            id != null && (id == "bridge" || id.StartsWith("chicken:") || IsAdoptedDog(id));
        /// <summary>
        /// The null guard lets the two methods above pass any id straight through.
        /// </summary>
        public static bool IsAdoptedDog(string id) => id != null && id.StartsWith("dog-");

        /// <summary>
        /// Starts as NoPlantLooks, so every look reads as Vector4.zero until a scene supplies its
        /// own.
        /// </summary>
        public static IPlantLooks PlantLooks = new NoPlantLooks();

        /// <summary>The inspector's animal highlight.</summary>
        public static Func<bool> GetAnimalHighlight = () => false;
        /// <summary>
        /// The default discards the value, so with no scene behind it GetAnimalHighlight keeps
        /// answering false.
        /// </summary>
        public static Action<bool> SetAnimalHighlight = _ => { };

        /// <summary>Whether the day and the seasons and the animals hold.</summary>
        public static Action<bool> PauseLife = _ => { };

        /// <summary>The power line's current text.</summary>
        public static Func<string> PowerStatus = () => "";
        /// <summary>The power line's field note.</summary>
        public static Func<string> PowerFieldNote = () => "";

        /// <summary>The latest named quality tier, or none.</summary>
        public static Func<string> QualityTierName = () => "none";
        /// <summary>What is burning the GPU right now; null until one is named.</summary>
        public static Func<string> GpuWork = () => null;
        /// <summary>Which parts of that carry the frame; null until one is named.</summary>
        public static Func<string> GpuParts = () => null;
        /// <summary>
        /// Default no-ops: PerfUse ignores the client, and PackDetail returns null for any text and
        /// number.
        /// </summary>
        public static Action<AuthorityClient> PerfUse = _ => { };
        public static Func<string, float, string> PackDetail = (_, _) => null;
        /// <summary>Points the pipeline at a tier's asset.</summary>
        public static Action<UniversalRenderPipelineAsset> ApplyPipeline = _ => { };

        /// <summary>Whether the plant groups are still to arrive.</summary>
        public static Func<bool> PlantGroupsLoading = () => false;

        /// <summary>How far the hex's ring reaches from its center.</summary>
        public static Func<SiteData, float> HexRadius = _ => 1f;

        /// <summary>A material that takes the flat color.</summary>
        public static Func<Material, UnityEngine.Color, Material> FlatMaterial = (template, _) => template;

        /// <summary>Every mark the field draws its working set with.</summary>
        public static Func<System.Collections.Generic.IEnumerable<Transform>> FieldMarks = () => Array.Empty<Transform>();

        /// <summary>Moves the site to another server.</summary>
        public static Action<ServerSetting> SwitchServer = _ => { };

        /// <summary>
        /// Answers false until a scene replaces it.
        /// </summary>
        public static Func<bool> FlatMap = () => false;

        /// <summary>
        /// Nullable so a scene with no compass can answer null, which is also the default.
        /// </summary>
        public static Func<Quaternion?> CompassRotation = () => null;

        /// <summary>A render fraction with nothing behind it: shown, not offered, not acted on.</summary>
        private sealed class NoRenderSize : IRenderSize
        {
            /// <summary>
            /// Holds only 1f, the same value Fraction reports.
            /// </summary>
            public float[] Choices { get; } = { 1f };
            public float Fraction => 1f;
#pragma warning disable CS0067   // nothing here ever changes; a library build has no scene underneath
            /// <summary>
            /// Required by the interface but never raised, since Set ignores its argument.
            /// </summary>
            public event Action Changed;
#pragma warning restore CS0067

            /// <summary>
            /// Ignores the value, so Fraction stays 1 whatever is asked for.
            /// </summary>
            public void Set(float value) { }
            public string Suggestion(float fraction) => "";
            /// <summary>
            /// Always false, as is StillSlow, so no size suggestion ever comes from this class.
            /// </summary>
            public bool ShouldSuggest(bool stillSlow, float fraction, bool shown, bool selfTest) => false;

            public bool StillSlow => false;
        }

        /// <summary>A portrait channel with nothing drawn: asked about, nothing given back, nothing drawn.</summary>
        private sealed class NoPortrait : IFollowPortrait
        {
            public bool Enabled => false;
            public bool Ready => false;
            public GameObject Subject => null;
            public RenderTexture Texture => null;
#pragma warning disable CS0067   // nothing here ever changes; a library build has no scene underneath
            public event Action TextureChanged;
#pragma warning restore CS0067

            /// <summary>
            /// Both calls accept and drop their arguments; nothing is created or followed.
            /// </summary>
            public void Display(bool visible, Vector2Int size) { }
            public void Follow(GameObject root, string id) { }
        }

        /// <summary>An outline with nothing to mark.</summary>
        private sealed class NoOutline : IFollowOutline
        {
            public void Show(GameObject root, float tolerance) { }
            public GameObject ReviewTarget => null;
        }

        /// <summary>A look's values with no bank behind it: nothing to take from, and nothing kept when asked.</summary>
        private sealed class NoPlantLooks : IPlantLooks
        {
            /// <summary>
            /// Always zero whatever look is asked for; Override is an auto-property and keeps what
            /// is assigned, but Values never reads it.
            /// </summary>
            public Vector4 Values(GrowthLook look) => Vector4.zero;
            public Vector4 Override { get; set; }
        }
    }
}

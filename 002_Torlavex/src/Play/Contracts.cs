/*
 * Contracts between the scene and the rest of play. IWorldView is the hub. It holds the world as
 * JSON and is refreshed through ShowWorld. It also exposes cell marks and the decor view, answers
 * plant lookups by id, and picks or counts animals per cell at a given time. The smaller
 * interfaces cover ambient animals, dev hooks, a follow outline and portrait, the graphics test
 * map, wildlife counts, plant look values, pictures, render size and site lighting.
 */
using System.Collections.Generic;
using System.Collections;
using System;
using UnityEngine;
using Torlavex.Vegetation;
using Torlavex.World;
using Torlavex.Live;
namespace Torlavex.Play
{
    /// <summary>
    /// Cells are named by string index here, the same string form GoatsInCell and CowsInCell take.
    /// </summary>
    public interface ICellMarks
    {
        void SetHovered(string index);
        void SetSelected(string index);
        void SetBlocked(string index);
        void SetRazeTool(bool active);
    }
    public interface IWorldView
    {
        Newtonsoft.Json.Linq.JObject World { get; }
        float[] AuthoredHeights(string species);
        float[] PlantHeights(Newtonsoft.Json.Linq.JObject plant);
        /// <summary>
        /// Nullable, unlike the array-returning height methods, so a plant with no mapped height
        /// gives null.
        /// </summary>
        float? MappedHeight(Newtonsoft.Json.Linq.JObject plant);
        ICellMarks Cells { get; }
        
        IDecorView Decor { get; }
        
        bool ShooAsked(string id, float seconds);
        
        void ExpectDismiss(string dogId);
        
        // Several at once, so that one shoo for a whole selection shows each of them walking away rather than only the first.
        void ExpectShoo(IEnumerable<string> ids);
        
        /// <summary>
        /// Settable by callers: the view calls it with an id and takes the bool as whether that id
        /// is razed.
        /// </summary>
        System.Func<string, bool> Razed { get; set; }
        
        // Where a plant is, as grown, to frame for a close-up. False for a plant this view does not hold.
        bool PlantExtent(string id, IReadOnlyList<string> canopyIds, out Vector3 foot, out float height, out float radius);
        
        /// <summary>
        /// Same shape as PlantExtent: a false return means the out values are not to be used.
        /// </summary>
        bool RibbonMount(string id, out Vector3 centre, out Vector3 up, out float radius, out float height);
        bool BarkSurfaceOf(string id, out BarkSurface surface);
        
        IPlantVisual PlantOf(string id);
        PlantEcology Ecology { get; }
        string PlantCell(string id);
        
        void PreviewMove(string plantId, Torlavex.World.SiteData.Cell cell, UnityEngine.Vector2 offset);
        
        void KeepTimberEffects(UnityEngine.Transform parent, SiteController controller);
        
        void PrefetchFalls(string hex);
        
        /// <summary>
        /// PickGoat and PickCow take a ray and a distance cap and return an id. ShownGoatId takes
        /// no ray.
        /// </summary>
        string PickGoat(Ray ray, float maxDistance);
        string ShownGoatId();
        string PickCow(Ray ray, float maxDistance);
        void ShowWorld(Newtonsoft.Json.Linq.JObject world, IReadOnlyCollection<string> provisional);
        /// <summary>
        /// The double now is a time argument. Passing the same value to AnimalsIn keeps its counts
        /// in step with these lists.
        /// </summary>
        List<string> GoatsInCell(string index, double now);
        List<string> CowsInCell(string index, double now);

        // The root of a pest's visual. Null where there is none.
        UnityEngine.GameObject PestRoot(string id);

        (int Goats, int Cows) AnimalsIn(HashSet<string> hexes, double now);
    }
    public interface IDecorPictures
    {
        /// <summary>A look's picture in the given palette.</summary>
        Texture2D Picture(DecorLooks.Look look, int palette);
    }
    /// <summary>
    /// Pick returns an id with a float, or null when the ray finds nothing.
    /// </summary>
    public interface IAmbientAnimals
    {
        (string id, float distance)? Pick(Ray ray, float maxDistance);
        int ChickenCount { get; }
        bool Clickable(string id);
        GameObject RootOf(string id);
        Vector3? DogBodyCentre(string id);
    }
    /// <summary>
    /// Dev hooks: ForgetIntros reports a count, and the other methods return strings.
    /// </summary>
    public interface IFieldDev
    {
        string RearmFirstArrivals();
        IReadOnlyList<(string id, string label)> WildlifeEvents();
        string TriggerWildlifeEvent(string id);
        int ForgetIntros();
        float PueoDevSit { get; }
    }
    public interface IFollowOutline
    {
        GameObject ReviewTarget { get; }
        void Show(GameObject root, float tolerance);
    }
    /// <summary>
    /// Texture may be replaced, and TextureChanged signals this, so holders should re-read Texture
    /// instead of keeping the old reference.
    /// </summary>
    public interface IFollowPortrait
    {
        RenderTexture Texture { get; }
        event Action TextureChanged;
        bool Enabled { get; }
        bool Ready { get; }
        GameObject Subject { get; }
        void Display(bool visible, Vector2Int size);
        void Follow(GameObject root, string id);
    }
    /// <summary>
    /// BusyText accompanies Busy. Show moves to a test, and eased chooses a gradual move.
    /// </summary>
    public interface IGraphicsMap
    {
        bool OnMap { get; }
        bool Busy { get; }
        string BusyText { get; }
        IReadOnlyList<GraphicsTest> Tests { get; }
        GraphicsTest Current { get; }
        string Problem { get; }
        void OpenMap(string map = null);
        void Leave();
        void Show(GraphicsTest test, bool eased);
    }
    public interface ILivingWorld
    {
        (int butterflies, int birds)? Pollinators { get; }
        (PlantIndex.Plant plant, float height)? PueoPerchNow();
        IReadOnlyList<(PlantIndex.Plant plant, float height)> PueoTrees { get; }
        int WildlifeBuilds { get; }
    }
    public interface IPlantLooks
    {
        Vector4 Override { get; set; }
        Vector4 Values(GrowthLook look);
    }
    public interface IPlantPictures
    {
        Sprite Picture(string species, bool seed);
    }
    /// <summary>
    /// Set takes a value and Changed announces it. ShouldSuggest weighs four flags together before
    /// Suggestion text is offered.
    /// </summary>
    public interface IRenderSize
    {
        float[] Choices { get; }
        float Fraction { get; }
        event Action Changed;
        void Set(float value);
        string Suggestion(float fraction);
        bool ShouldSuggest(bool stillSlow, float fraction, bool shown, bool selfTest);
        bool StillSlow { get; }
    }
    /// <summary>
    /// PhotoHour and SkyNow are nullable, so either may be absent. The lower-case hour and
    /// advanceTime sit beside SetHour and FollowWorldHour.
    /// </summary>
    public interface ISiteLighting
    {
        void Apply();
        float ArrivalHour { get; }
        float? PhotoHour { get; set; }
        SiteSeasons Seasons { get; }
        SiteWeather Weather { get; }
        (Vector3, Vector3, float, double?, float)? SkyNow { get; }
        bool advanceTime { get; set; }
        float hour { get; set; }
        Tutorial SkyTutorial { get; set; }
        void SetHour(float value);
        void FollowWorldHour();
    }
}

/*
 * Declares two preview stages, one for the cast and one for dog breeds, and the enums that the dog
 * stage takes for its world settings. Both stages have the same shape: open the stage, show a
 * subject, trigger motions at a speed, move the camera by relative deltas, render into a texture
 * sized by the caller, and report a frame count, a snapshot and screenshot results. The cast stage
 * names its lighting, weather, wind and ground with string ids. The dog stage takes the enum
 * values instead, so its choices are fixed when the code compiles.
 */
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// Auto is the first member, so it is the value of an unset DogLabExpression.
    /// </summary>
    public enum DogLabExpression
    {
        Auto,
        Neutral,
        Alert,
        Relaxed,
        InnerBrow,
        Blink,
        Sleeping
    }

    /// <summary>
    /// Flat is the first member and so the default of an unset DogLabGround.
    /// </summary>
    public enum DogLabGround
    {
        Flat,
        Slope,
        SideSlope,
        Uneven,
        StepsUp,
        StepsDown
    }

    /// <summary>
    /// Studio is the first member and so the default of an unset DogLabLighting.
    /// </summary>
    public enum DogLabLighting
    {
        Studio,
        Daylight,
        GoldenHour,
        Overcast,
        Shade,
        Night
    }

    /// <summary>
    /// Clear is the first member and so the default of an unset DogLabWeather.
    /// </summary>
    public enum DogLabWeather
    {
        Clear,
        Breeze,
        Rain
    }

    // A stage for previewing the cast members, their motions and the world around them.
    public interface ICharacterLab
    {
        CastCatalog LabCatalog { get; }
        string LabViewNote { get; }
        bool LabStageOpen { get; }
        void OpenLabStage();
        void CloseLabStage();
        /// <summary>
        /// The cast is chosen by number, while the dog stage picks its subject by breed id.
        /// </summary>
        void ShowCastMember(int number);
        void TriggerLabMotion(string motionId, float speed);
        void SetLabSpeed(float speed);
        bool LabPaused { get; set; }
        /// <summary>
        /// Each call adds to the current view rather than setting it: yaw and pitch in degrees,
        /// zoom and height in metres.
        /// </summary>
        void LabOrbit(float deltaYawDegrees, float deltaPitchDegrees);
        void LabZoom(float deltaMeters);
        void LabPanHeight(float deltaMeters);
        void SetLabPreset(string presetId);
        void ResetLabView();
        void SetLabViewSize(Vector2Int pixels);
        void SetLabLighting(string lightingId);
        void SetLabWeather(string weatherId);
        void SetLabRainFx(bool enabled);
        void SetLabWind(string windId);
        void SetLabGround(string groundId);
        void ResetLabWorld();
        Texture LabView { get; }
        int LabRenderedFrames { get; }
        CharacterLabSnapshot LabSnapshot { get; }
        /// <summary>
        /// The bool reports whether the capture happened, and error carries the reason when it did
        /// not.
        /// </summary>
        bool CaptureLabScreenshot(string outputPath, out string error);
    }

    // A stage for previewing the dog breeds, their motions and expressions.
    public interface IDogLab
    {
        DogLabCatalog DogCatalog { get; }
        string DogProblem { get; }
        bool DogStageOpen { get; }
        void OpenDogStage();
        void CloseDogStage();
        void ShowDogBreed(string breedId);
        void TriggerDogMotion(string motionId, float speed);
        void SetDogSpeed(float speed);
        bool DogPaused { get; set; }
        /// <summary>
        /// Relative like LabOrbit: deltas in degrees for orbit and metres for zoom and height.
        /// </summary>
        void DogOrbit(float deltaYawDegrees, float deltaPitchDegrees);
        void DogZoom(float deltaMeters);
        void DogPanHeight(float deltaMeters);
        void SetDogPreset(string presetId);
        void ResetDogView();
        void SetDogLighting(DogLabLighting lighting);
        void SetDogWeather(DogLabWeather weather);
        void SetDogGround(DogLabGround ground);
        void SetDogExpression(DogLabExpression expression);
        void SetDogViewSize(Vector2Int pixels);
        Texture DogView { get; }
        int DogRenderedFrames { get; }
        DogLabSnapshot DogSnapshot { get; }
        /// <summary>
        /// Same shape as CaptureLabScreenshot: check the bool before relying on error.
        /// </summary>
        bool CaptureDogScreenshot(string outputPath, out string error);
    }
}

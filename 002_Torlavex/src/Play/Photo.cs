/*
 * Contracts for taking and saving photos and timelapse video. IPhotoHost runs its capture and save
 * work as coroutines that report through callbacks. The shot given to Take's callback is what Save
 * expects, and Save reports a result for its outcome. BeginAim and EndAim bracket a period of
 * aiming, and Freeze toggles on and off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering;

namespace Torlavex.Play
{
    public interface IFieldProjector
    {
        /// <summary>
        /// Null when the field point has no window position, for example when it cannot be
        /// projected.
        /// </summary>
        Vector2? WindowPoint(double x, double z, float lift);
    }
    public enum PhotoSaveOutcome
    {
        Saved,
        Refused,
        Failed
    }
    public interface IPhotoHost
    {
        void Freeze(bool on);
        float Lens { get; set; }
        (float Min, float Max) LensRange { get; }
        float Exposure { get; set; }
        bool FocusAt(Vector2 screen);
        void ClearFocus();
        /// <summary>
        /// IEnumerators meant to be run as Unity coroutines. Results arrive only through the
        /// callbacks.
        /// </summary>
        IEnumerator Take(Action<PhotoShot> done);
        IEnumerator Save(PhotoShot shot, Action<PhotoSaveResult> done);
        bool AsksPermissionFirst { get; }
        void OpenSettings();
        IEnumerator PickFolder(string place, Action<string> done);
        /// <summary>
        /// The bool tells whether aiming began. Aim then reads the current angles until EndAim.
        /// </summary>
        bool BeginAim(Vector3 eye, float yaw, float pitch, float fov);
        bool Aiming { get; }
        (float Yaw, float Pitch, float Fov) Aim { get; }
        void EndAim();
        void CaptureTimelapseFirst(TimelapseCamera.Spec camera);
        bool SaveVideoShown { get; }
        bool SaveVideoToPhotosShown { get; }
        bool TimelapseEncoding { get; }
        IEnumerator SaveVideo(string mp4Path, string fileName, Action<PhotoSaveResult> done);
    }
}

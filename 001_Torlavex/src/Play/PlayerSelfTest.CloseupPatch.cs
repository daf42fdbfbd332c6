/*
 * Zooms the camera onto a ground cell, optionally saves a window capture, and then returns the
 * camera to the exact view it had before.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using Unity;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using static Torlavex.World.SiteData;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Yields nothing in batch mode or without the capture flag, so the calling step carries
        /// straight on; saved names join the layout and the given name.
        /// </summary>
        IEnumerator WalkCapture(string name)
        {
            if (!Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures"))
                yield return SaveWindow($"walk-{layout}-{name}");
        }

        // Zoom in on `on`, wait out the camera glide, save a window, and put the
        // camera back where it was.
        IEnumerator CloseupPatch(string name, Cell on, float distance)
        {
            // The view is read before framing, because framing replaces these values.
            SiteCameraController camera = bootstrap.CameraController;
            (var target, float from, float pitch, float yaw) = (camera.Target, camera.Distance,
                camera.Pitch, camera.Yaw);
            // Touch layouts stand farther back, so a distance of 10 becomes 13.5.
            Frame(on, playTouch ? distance * 1.35f : distance);
            yield return Frames(8);
            yield return WalkCapture(name);
            // Reapplying the saved view lets later steps start from the same camera.
            camera.Frame(target, from, pitch, yaw);
            yield return Frames(5);
        }
    }
}

/*
 * Creates a child object holding a SiteEdge around the tutorial area and sets it up with a
 * 15-metre field margin and a 3-second lift. The edge is given the win state as its lift condition
 * and the tunable Shown as a second value. The getters and static helpers forward to that
 * SiteEdge, and destroying this component destroys the child.
 */
using System;
using System.Collections.Generic;
using Torlavex.Play;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>Soldera's site edge around the tutorial area; it lifts at the win.</summary>
    public sealed class SolderaEdge : MonoBehaviour
    {
        public const float FieldMargin = 15f;

        SiteEdge edge;

        /// <summary>
        /// Static and marked Tune, so every edge shares one value, read through the lambda passed
        /// to Initialize whenever the edge calls it.
        /// </summary>
        [Tune] public static float Shown = 1f;

        public SiteEdge Edge => edge;
        /// <summary>
        /// These getters give null, zero or false before Initialize or once the edge is destroyed.
        /// </summary>
        public IReadOnlyList<Vector2> OutlinePoints => edge != null ? edge.OutlinePoints : null;
        public float Strength => edge != null ? edge.Strength : 0;
        public bool WallShown => edge != null && edge.WallShown;

        public void Initialize(SiteData site, Func<float, float, float> groundY, Func<Tutorial> tutorialNow, CameraControl.SiteCameraController camera, SiteLighting siteLighting)
        {
            var parent = new GameObject("Soldera edge");
            parent.transform.SetParent(transform, false);
            edge = parent.AddComponent<SiteEdge>();
            edge.FieldMarginMeters = FieldMargin;
            edge.LiftSeconds = 3f;
            edge.Initialize(site, site.tutorial.area, groundY, camera, siteLighting, "Soldera", () => tutorialNow?.Invoke() is { Won: true }, () => Shown);
        }

        void OnDestroy()
        {
            if (edge != null) Destroy(edge.gameObject);
        }

        public static List<Vector2> Outline(SiteData site, IReadOnlyList<string> area) => SiteEdge.Outline(site, area);
        public static float Perimeter(IReadOnlyList<Vector2> loop) => SiteEdge.Perimeter(loop);
    }
}

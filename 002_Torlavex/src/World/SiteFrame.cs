/*
 * Converts between site coordinates (x east, z north, meters from the site center) and Unity's
 * frame by negating z, mirrors the site's yaw convention into Unity rotations, and maps latitude
 * and longitude to meters with a flat-earth approximation around the site center.
 */
using System;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>Exporter sites share one public frame contract: x = east and z = north,
    /// in meters from center.lat/lon with elevation y. Unity is mapped with z = -north
    /// without mutating the generated data.</summary>
    public static class SiteFrame
    {
        const double MetersPerDegree = 111_320.0;

        /// <summary>
        /// Flips the sign of z only; x and y pass through unchanged, and `FromUnity` undoes this.
        /// </summary>
        public static Vector3 ToUnity(float x, float y, float z) => new Vector3(x, y, -z);
        public static Vector3 ToUnity(SiteData.Point point, float y) => new Vector3(point.x, y, -point.z);
        public static Vector3 ToUnity(SiteData.Point point) => ToUnity(point, 0f);
        public static (float x, float z) FromUnity(Vector3 position) => (position.x, -position.z);

        // The site's yaws follow three.js's convention, counter-clockwise viewed from
        // above — so in Unity's left-handed (clockwise-viewed) frame they mirror sign.
        public static Quaternion YawToUnity(float threeYaw) =>
            Quaternion.Euler(0, 180f - threeYaw * Mathf.Rad2Deg, 0);

        /// <summary>
        /// `ToGeo` is its exact inverse. East distance shrinks by the cosine of the center's
        /// latitude; at a center on the equator, 0.001° of longitude gives x = 111.32 m. z grows as
        /// `lat` falls below the center.
        /// </summary>
        public static (double x, double z) FromGeo(SiteData.GeoPoint center, double lat, double lon) =>
            ((lon - center.lon) * MetersPerDegree * Math.Cos(center.lat * Math.PI / 180), (center.lat - lat) * MetersPerDegree);

        public static (double lat, double lon) ToGeo(SiteData.GeoPoint center, double x, double z) =>
            (center.lat - z / MetersPerDegree, center.lon + x / (MetersPerDegree * Math.Cos(center.lat * Math.PI / 180)));
    }
}

/*
 * Reads site records: a prop keeps loose settings in a JObject and converts them only when asked,
 * while a hedge run holds plain fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.World
{
    /// One placed prop on a site.
    public sealed class SiteProp
    {
        public string Id;
        public string Type;
        public string Model;
        public Vector2 Position;   // terrain (x, z)
        public float Heading;      // degrees
        public Color? Color;
        public JObject Data;       // type-specific fields

        public float Get(string key, float fallback)
        {
            // A missing key gives a null token, so the nullable cast is null and the fallback is
            // returned.
            var value = (float?)Data[key];
            return value ?? fallback;
        }

        public bool Flag(string key)
        {
            // Missing, null or false entries all read as false; only a JSON true sets the flag.
            return (bool?)Data[key] == true;
        }

        /// A `[[x,z],...]` field as a list of points.
        public List<Vector2> Points(string key)
        {
            var points = new List<Vector2>();
            // A missing or non-array field gives an empty list, never null.
            if (Data[key] is not JArray array)
            {
                return points;
            }

            foreach (var entry in array)
            {
                // Each entry is read as [x, z] into the Vector2's x and y; elements past the
                // second are ignored.
                points.Add(new Vector2((float)entry[0], (float)entry[1]));
            }

            return points;
        }
    }

    /// One compiled hedge run: a polyline plus its kind.
    public sealed class SiteHedge
    {
        public const string Clipped = "clipped";
        public const string Croton = "croton";
        public const string Ti = "ti";

        public string Id;
        public string Kind;
        public List<Vector2> Points;
        public float Width;
        public float Height;
    }
}

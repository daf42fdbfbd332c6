/*
 * Decodes daily ship tracks from JSON into local-frame polylines and answers where a ship is at a
 * given time. Parse keeps only tracks that come near the site; DayAt and SecondOfDay turn a Unix
 * time into a day and a second within it; At interpolates one track with Catmull-Rom; Behind finds
 * a point some distance back along the same track.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.World {
  /// <summary>
  /// Days of ship traffic decoded from an ocean-boats JSON file: per day, a
  /// set of timestamped tracks converted into the site's local frame, each
  /// with the vessel's kind, length, beam and tow.
  ///
  /// Immutable once parsed.
  /// </summary>
  public sealed class ShipTracks {
    /// <remarks>Seconds of fade at each end of a track.</remarks>
    public const float FadeSeconds = 40f;

    /// <summary>
    /// Metres per second in one knot.
    /// </summary>
    const float Knot = 0.514444f;

    public readonly Day[] days;

    ShipTracks(Day[] days) => this.days = days;

    /// <param name="reach">Keep only tracks that come within this horizontal
    /// distance of the site, so far fewer ships are tracked and rendered.</param>
    public static ShipTracks Parse(string json, SiteData.GeoPoint center,
                                   float reach = 30000f) {
      JObject root = JObject.Parse(json);
      if ((string)root["format"] != "torlavex-ocean-boats")
        throw new FormatException("ocean-boats.json: not a torlavex-ocean-boats file.");
      var list = new List<Day>();
      foreach (JToken d in (JArray)root["days"]) {
        var tracks = new List<Track>();
        foreach (JToken t in (JArray)d["tracks"]) {
          // Points are flat triples: a time, then two values passed to SiteFrame.FromGeo. A
          // trailing partial triple is lost to the integer division.
          double[] p = t["points"].ToObject<double[]>();
          int n = p.Length / 3;
          var time = new float[n];
          var pos = new Vector2[n];
          bool near = false;
          for (int i = 0; i < n; i++) {
            time[i] = (float)p[i * 3];
            (double lateral, double tangential) = SiteFrame.FromGeo(
              center, p[i * 3 + 1], p[i * 3 + 2]);
            pos[i] = new Vector2((float)lateral, (float)tangential);
            // Compares squared lengths, so no square root is taken: a reach of 30000 m becomes
            // 9e8.
            if (pos[i].sqrMagnitude < reach * reach) near = true;
          }
          if (!near || n < 2) continue;
          // A missing tow becomes 0. The seed depends on the day's date and on this track's index
          // among the tracks kept so far.
          tracks.Add(new Track {
            kind = (string)t["kind"], length = (float)t["length"],
            beam = (float)t["beam"], tow = (float?)t["tow"] ?? 0f,
            t = time, p = pos, seed = Humpbacks.Hash(Humpbacks.Fnv((string)d["date"]),
                                               (uint)tracks.Count, 0x5419u, 7u),
          });
        }
        list.Add(new Day { date = (string)d["date"], tracks = tracks.ToArray() });
      }
      return new ShipTracks(list.ToArray());
    }

    /// <summary>
    /// The day's tracks picked for `unixMs`: the UTC day number hashed onto
    /// the parsed days, so every viewer on the same day gets the same one.
    /// </summary>
    public Day DayAt(double unixMs) {
      if (days.Length == 0) return null;
      // Floor puts times before 1970 on the previous day; the day number's low and high 32 bits
      // both feed the hash, whose remainder picks a day.
      long d = (long)Math.Floor(unixMs / 86400000.0);
      return days[Humpbacks.Hash((uint)d, (uint)(d >> 32),
                                 0xB0A7u, 0x5EEDu) % (uint)days.Length];
    }

    /// <summary>The second within the UTC day of `unixMs`.</summary>
    public static float SecondOfDay(double unixMs) {
      double s = (unixMs / 1000.0) % 86400.0;
      // In C#, % keeps the sign of the dividend, so -1000 ms gives -1 s and is wrapped to 86399.
      return (float)(s < 0 ? s + 86400.0 : s);
    }

    public static bool At(Track track, float second, out Vector2 position,
                          out float heading, out float speed, out float fade) {
      position = default; heading = 0f; speed = 0f; fade = 0f;
      // Outside the track's time range, At returns false with every out value zeroed; the search
      // below needs the times in t to ascend.
      if (track.t.Length < 2 || second < track.Start || second > track.End)
        return false;
      // Finds the largest i no greater than n-2 with t[i] <= second, so i+1 is always a valid
      // index; mid rounds up so that lo = mid always moves.
      int lo = 0, hi = track.t.Length - 2;
      while (lo < hi) {
        int mid = (lo + hi + 1) / 2;
        if (track.t[mid] <= second) lo = mid;
        else hi = mid - 1;
      }
      int i = lo;
      // The floor on span keeps duplicate timestamps from causing a division by zero.
      float span = Mathf.Max(0.001f, track.t[i + 1] - track.t[i]);
      float u = Mathf.Clamp01((second - track.t[i]) / span);
      // At the first and last segments the missing neighbour is clamped to the end point.
      Vector2 p0 = track.p[Mathf.Max(0, i - 1)], p1 = track.p[i],
              p2 = track.p[i + 1], p3 = track.p[Mathf.Min(track.p.Length - 1, i + 2)];
      position = CatmullRom(p0, p1, p2, p3, u);
      // The tangent is per unit of u, and dividing by the segment's span turns it into position
      // units per second.
      Vector2 tan = CatmullRomTangent(p0, p1, p2, p3, u) / span;  // m/s, track time
      speed = tan.magnitude;
      // Heading is 0 when moving towards -y and grows towards +x; a stationary ship reports 0.
      heading = speed > 1e-4f ? Mathf.Atan2(tan.x, -tan.y) : 0f;
      // Fade is 0 at either end and 1 once 40 s inside: 10 s after Start it is 0.25.
      fade = Mathf.Clamp01(Mathf.Min(second - track.Start, track.End - second) / FadeSeconds);
      return true;
    }

    /// <summary>A point `metres` of travel behind the vessel's own position,
    /// back along its own track, found from the mean of the speeds at both
    /// ends.</summary>
    public static bool Behind(Track track, float second, float metres,
                              out Vector2 position, out float heading) {
      position = default; heading = 0f;
      if (!At(track, second, out _, out _, out float speed, out _)) return false;
      // A first guess at the time offset uses the current speed, floored at 0.5 m/s: 100 m at 5
      // m/s gives 20 s back.
      float dt = metres / Mathf.Max(speed, 0.5f);
      if (!At(track, second - dt, out position, out heading, out float bow, out _))
        return false;
      // The guess is refined with the mean of the speeds now and at the guessed point; it fails if
      // that earlier time falls before Start.
      float mean = 0.5f * (speed + bow);
      dt = metres / Mathf.Max(mean, 0.5f);
      return At(track, second - dt, out position, out heading, out _, out _);
    }

    public static float Knots(float metresPerSecond) => metresPerSecond / Knot;

    static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float u) {
      // Uniform Catmull-Rom: returns p1 at u 0 and p2 at u 1, with p0 and p3 shaping the curve.
      float u2 = u * u, u3 = u2 * u;
      return 0.5f * (2f * p1 + (p2 - p0) * u
        + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2 + (3f * p1 - p0 - 3f * p2 + p3) * u3);
    }
    static Vector2 CatmullRomTangent(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3,
                                     float u) {
      // The derivative of CatmullRom with respect to u.
      float u2 = u * u;
      return 0.5f * (p2 - p0 + 2f * (2f * p0 - 5f * p1 + 4f * p2 - p3) * u
        + 3f * (3f * p1 - p0 - 3f * p2 + p3) * u2);
    }

    /// <summary>
    /// t and p are parallel arrays of the same length, holding times in seconds of the day and
    /// local-frame positions.
    /// </summary>
    public sealed class Track {
      public string kind;
      public float length, beam, tow;
      public float[] t;  public Vector2[] p;
      public uint seed;
      public float Start => t[0];
      public float End => t[t.Length - 1];
    }
    public sealed class Day { public string date; public Track[] tracks; }
  }
}

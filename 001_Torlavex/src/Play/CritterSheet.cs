/*
 * Reads a sprite sheet from JSON into clips keyed by name, each an array of frame rectangles with
 * pivots on one page, and answers lookups by name, by naming pattern and by time. Parse pairs each
 * clip's settings with the frame array of the same name. At and Phase turn a time or a cycle
 * fraction into a frame index.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Play
{
    /// The loading sprites' sheet: its page size and its clips, each a run of
    /// frames on the page.
    public sealed class CritterSheet
    {
        public int width;
        public int height;
        public readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();

        /// <summary>The clip of that name, or null.</summary>
        public Clip this[string name] => name != null && clips.TryGetValue(name, out var clip) ? clip : null;

        /// <summary>The looks of <paramref name="kind"/> (clips named
        /// kind-look-action) that have a clip for every one of
        /// <paramref name="actions"/>, in ordinal order.</summary>
        public List<string> Looks(string kind, params string[] actions) {
            // The look is whatever lies between "kind-" and the last hyphen, so it may contain
            // hyphens and must not be empty. Example: with cat-grey-walk, cat-grey-sit and
            // cat-tabby-walk, Looks("cat", "walk", "sit") gives only grey, since tabby lacks sit.
            // The ordinal sort makes the order independent of the dictionary's.
            var looks = new List<string>();
            foreach (string name in clips.Keys) {
                if (!name.StartsWith(kind + "-")) continue;
                int last = name.LastIndexOf('-');
                if (last <= kind.Length + 1) continue;
                string look = name.Substring(kind.Length + 1, last - kind.Length - 1);
                if (looks.Contains(look)) continue;
                bool all = true;
                foreach (string action in actions) all &= clips.ContainsKey(kind + "-" + look + "-" + action);
                if (all) looks.Add(look);
            }
            looks.Sort(StringComparer.Ordinal);
            return looks;
        }

        /// <summary>
        /// Expects pageSize as [width, height], frames as arrays of [x, y, width, height, pivot x,
        /// pivot y] under each clip's name, and clips as objects of settings. A missing pageSize or
        /// clips, or a short frame array, throws.
        /// </summary>
        public static CritterSheet Parse(string json) {
            var root = JObject.Parse(json);
            var sheet = new CritterSheet();
            var size = (JArray)root["pageSize"];
            sheet.width = (int)size[0];
            sheet.height = (int)size[1];
            var frames = (JObject)root["frames"];
            foreach (JProperty property in ((JObject)root["clips"]).Properties()) {
                var info = (JObject)property.Value;
                var rects = (JArray)frames[property.Name];
                // a clip without frames is left out
                if (rects == null || rects.Count == 0) continue;
                // Unset settings mean a looping clip with no duration or travel and 1 pixel per
                // metre; kind may stay null.
                var clip = new Clip {
                    name = property.Name,
                    kind = (string)info["kind"],
                    loop = (bool?)info["loop"] ?? true,
                    seconds = (float?)info["seconds"] ?? 0f,
                    cycleMetres = (float?)info["cycleMetres"] ?? 0f,
                    pixelsPerMetre = (float?)info["pixelsPerMetre"] ?? 1f,
                    beatHz = (float?)info["beatHz"] ?? 0f,
                    sizeMetres = (float?)info["sizeMetres"] ?? 0f,
                    frames = new Frame[rects.Count],
                };
                for (int i = 0; i < rects.Count; i++) {
                    var frame = (JArray)rects[i];
                    clip.frames[i] = new Frame(
                        new Rect((float)frame[0], (float)frame[1], (float)frame[2], (float)frame[3]),
                        new Vector2((float)frame[4], (float)frame[5]));
                }
                sheet.clips[clip.name] = clip;
            }
            return sheet;
        }

        public readonly struct Frame
        {
            public readonly Rect rect;
            public readonly Vector2 pivot;

            public Frame(Rect rect, Vector2 pivot) {
                this.rect = rect;
                this.pivot = pivot;
            }
        }

        public sealed class Clip
        {
            public string name;
            public string kind;
            public Frame[] frames;
            public bool loop;
            public float seconds;
            public float cycleMetres;
            public float pixelsPerMetre;
            public float beatHz;
            public float sizeMetres;

            /// <summary>Metres a second, or 0 for a clip without a duration.</summary>
            public float Speed => seconds > 0f ? cycleMetres / seconds : 0f;

            /// <summary>The frame at <paramref name="time"/> seconds: repeating
            /// when looped, held at the ends otherwise.</summary>
            public Frame At(float time) {
                // The time becomes a fraction of the clip, then a frame index. Example with 1 s
                // and 8 frames: looped, 2.3 s repeats to 0.3 and gives frame 2; not looped, it
                // clamps to 1, and index 8 is held at the last frame, 7. With no duration the
                // first frame is returned.
                float phase = seconds > 0f
                    ? (loop ? Mathf.Repeat(time, seconds) : Mathf.Clamp(time, 0f, seconds)) / seconds
                    : 0f;
                return frames[Mathf.Clamp((int)(phase * frames.Length), 0, frames.Length - 1)];
            }

            /// <summary>The frame at a phase of the cycle, 0 to 1 repeating.</summary>
            public Frame Phase(float phase) =>
                frames[Mathf.Clamp((int)(Mathf.Repeat(phase, 1f) * frames.Length), 0, frames.Length - 1)];
        }
    }
}

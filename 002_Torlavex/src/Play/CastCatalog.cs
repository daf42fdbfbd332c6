/*
 * Reads the cast list and the motion list from two JSON texts into CastMemberInfo and
 * CastMotionInfo objects, giving each field its default when its key is missing. Parse is the
 * entry point: it drops members without a positive number, sorts the rest by number, and adds a
 * built-in idle motion when none were read, so the motion list is never empty afterwards.
 * FindMember and FindMotion fall back to the first entry instead of returning null whenever a list
 * has entries. EvaluateContact turns a motion's flattened foot-contact intervals into a 0..1
 * weight for a playback phase. Face offsets are read into CastFaceShape, which is Identity when
 * none are authored.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>Per-member face offsets; Identity leaves the authored face as is.</summary>
    public struct CastFaceShape
    {
        public float SkullWidth;
        public float FaceLength;
        public float FaceDepth;
        public float JawWidthMm;
        public float ChinDropMm;
        public float ChinFwdMm;
        public float CheekWidthMm;
        public float CheekLiftMm;
        public float NoseProjMm;
        public float NoseTiltMm;
        /// <summary>
        /// Identity sets this to 1 because a default struct would hold 0; a parsed face shape also
        /// defaults it to 1, while every other field defaults to 0.
        /// </summary>
        public float NoseScale;
        public float EyeSpacingMm;
        public float UpperLidMm;
        public float LowerLidMm;
        public float EyeTiltDeg;
        public float BrowHeightMm;
        public float BrowArchMm;
        public float MouthWidthMm;
        public float MouthSmileMm;
        public float GazePitchDeg;
        /// <summary>
        /// False only for Identity; ParseFaceShape sets it true for any non-empty face_shape
        /// object, even one whose keys are all unrecognized.
        /// </summary>
        public bool HasVariation;

        /// <summary>
        /// A new value on each access, with every field except NoseScale at zero.
        /// </summary>
        public static CastFaceShape Identity =>
            new CastFaceShape { NoseScale = 1f, HasVariation = false };
    }

    /// <summary>One cast member as the cast list describes it.</summary>
    public sealed class CastMemberInfo
    {
        public string Id;
        /// <summary>
        /// Parse keeps only members with Number above 0, and FindMember and FindMemberExact look
        /// them up by it.
        /// </summary>
        public int Number;
        public string Name;
        public string Sex;
        public string HeadSource;
        public string BodySource;
        public bool HasHair;
        public bool HairKeepHead;
        public bool HairDropLegacyCrown;
        public bool HairDropBackBands;
        public bool HairDropSideTopStrips;
        public float HairFinFade;
        public bool BodyDoubleSided;
        public bool BodyCloseNeckNotch;
        public bool BodyWristSkinInCuffs;
        /// <summary>
        /// These defaults repeat the fallbacks in ParseMember, so a member made in code and one
        /// parsed from an object without these keys end up with the same values.
        /// </summary>
        public string BootKey = "";
        public float HeightMeters = 1.72f;
        public Vector4 SkinToneShift = new Vector4(0f, 0f, 1f, 0f);
        public Color IrisTintColor = new Color(0.28f, 0.17f, 0.1f, 1f);
        public Vector4 IrisParams = new Vector4(0.85f, 1f, 0.45f, 0.42f);
        public string HairCardsAsset = "";
        public string HairAtlasBase = "";
        public Color HairTintColor = Color.white;
        public Vector4 HairTintParams = new Vector4(0f, 1f, 0f, 0f);
        public Vector4 HairShellStrip = Vector4.zero;
        public float HairSpecScale = 1f;
        public int RigVersion = 1;
        public string ShirtKey = "";
        public string JeansKey = "";
        public string JacketKey = "";
        public CastFaceShape FaceShape = CastFaceShape.Identity;
    }

    /// <summary>One motion: its clips, head focus limits and foot contacts.</summary>
    public sealed class CastMotionInfo
    {
        public string Id;
        public string Label;
        public string Category;
        public string ClipFemale;
        public string ClipMale;
        public string ClipName;
        /// <summary>Flattened (start, end) pairs in normalized phase.</summary>
        public float[] ContactIntervalsLeft;
        /// <summary>
        /// Same flattened (start, end) layout as the left side.
        /// </summary>
        public float[] ContactIntervalsRight;
        /// <summary>
        /// A looped motion wraps the phase into 0..1 in EvaluateContact; a non-looped one clamps
        /// it.
        /// </summary>
        public bool Loop = true;
        public string FocusMode = "camera";
        public Vector3 FocusOffset = Vector3.zero;
        public float HeadShare = 0.45f;
        public float NeckShare = 0.35f;
        public float MaxYawDeg = 35f;
        public float MaxPitchUpDeg = 18f;
        public float MaxPitchDownDeg = 24f;

        /// <summary>
        /// True when either foot has at least one full (start, end) pair.
        /// </summary>
        public bool HasContactCurves =>
            (ContactIntervalsLeft != null && ContactIntervalsLeft.Length >= 2)
            || (ContactIntervalsRight != null && ContactIntervalsRight.Length >= 2);

        /// <summary>1 inside a contact interval, easing to 0 within edgeRamp of
        /// its edges (wrapping across the loop point for looped motions).</summary>
        public float EvaluateContact(bool left, float normalizedPhase, float edgeRamp = 0.035f)
        {
            float[] intervals = left ? ContactIntervalsLeft : ContactIntervalsRight;
            if (intervals == null || intervals.Length < 2) return 0f;
            // A phase of 1.25 becomes 0.25 when looped and 1.0 when not.
            float phase = Loop ? Mathf.Repeat(normalizedPhase, 1f) : Mathf.Clamp01(normalizedPhase);
            // The floor keeps the division below defined when edgeRamp is 0 or negative.
            float ramp = Mathf.Max(edgeRamp, 0.0001f);
            float best = 0f;
            // Steps through the array pair by pair; a trailing unpaired value is never read.
            for (int i = 0; i + 1 < intervals.Length; i += 2)
            {
                float start = intervals[i], end = intervals[i + 1];
                // Bounds are inclusive, and being inside any interval returns full weight at once.
                if (phase >= start && phase <= end) return 1f;
                // Distance to the nearer edge of this interval, measured on the side where the
                // phase lies.
                float distance = phase < start ? start - phase : phase - end;
                // For looped motions the distance is measured around the loop to whichever edge
                // is nearer.
                if (Loop) distance = Mathf.Min(Mathf.Repeat(start - phase, 1f), Mathf.Repeat(phase - end, 1f));
                if (distance < ramp)
                {
                    // Smoothstep from 1 at the edge to 0 at the ramp's end: with interval [0.1,
                    // 0.4], phase 0.42 and ramp 0.035, distance is 0.02, t ≈ 0.429 and the weight
                    // is ≈ 0.39.
                    float t = 1f - distance / ramp;
                    best = Mathf.Max(best, t * t * (3f - 2f * t));
                }
            }
            // The largest ramp weight over all intervals, or 0 when the phase is not within the
            // ramp of any edge.
            return best;
        }
    }

    /// <summary>The cast list and the motion list, parsed together.</summary>
    public sealed class CastCatalog
    {
        public readonly List<CastMemberInfo> Members = new List<CastMemberInfo>();
        public readonly List<CastMotionInfo> Motions = new List<CastMotionInfo>();

        /// <summary>
        /// Linear scan returning the first member with that number, or null.
        /// </summary>
        public CastMemberInfo FindMemberExact(int number)
        {
            foreach (var member in Members)
                if (member.Number == number) return member;
            return null;
        }

        /// <summary>The numbered member, else the first one.</summary>
        public CastMemberInfo FindMember(int number)
        {
            // After Parse the list is sorted, so the fallback is the lowest-numbered member; null
            // only when there are no members.
            return FindMemberExact(number) ?? (Members.Count > 0 ? Members[0] : null);
        }

        /// <summary>The motion by id (case-insensitive), else the first one.</summary>
        public CastMotionInfo FindMotion(string id)
        {
            // A null or unknown id falls through to the first motion; null only when Motions is
            // empty, which Parse never leaves it.
            foreach (var motion in Motions)
                if (string.Equals(motion.Id, id, StringComparison.OrdinalIgnoreCase)) return motion;
            return Motions.Count > 0 ? Motions[0] : null;
        }

        public static CastCatalog Parse(string castJson, string motionsJson)
        {
            var cat = new CastCatalog();
            // A blank cast text gives no members, but non-blank invalid JSON throws from
            // JObject.Parse.
            if (!string.IsNullOrWhiteSpace(castJson))
            {
                if (JObject.Parse(castJson)["members"] is JArray members)
                {
                    foreach (var token in members)
                    {
                        // Entries that are not objects are skipped.
                        if (!(token is JObject o)) continue;
                        var member = ParseMember(o);
                        // A missing, zero or negative number drops the member.
                        if (member.Number > 0) cat.Members.Add(member);
                    }
                }
                // List.Sort is not stable, so members that share a number can end up in any order,
                // and FindMemberExact returns whichever comes first.
                cat.Members.Sort((a, b) => a.Number.CompareTo(b.Number));
            }
            // A blank motion text or a missing "motions" array adds nothing here and leads to the
            // default below.
            if (!string.IsNullOrWhiteSpace(motionsJson)
                && JObject.Parse(motionsJson)["motions"] is JArray motions)
            {
                foreach (var token in motions)
                    if (token is JObject o) cat.Motions.Add(ParseMotion(o));
            }
            // Ensures at least one motion, so FindMotion only returns null when Motions is emptied
            // after Parse.
            if (cat.Motions.Count == 0)
                cat.Motions.Add(new CastMotionInfo
                {
                    Id = "idle",
                    Label = "Breathing Idle",
                    Category = "base",
                    Loop = true,
                    ClipFemale = "Characters/Cast/clips-female",
                    ClipMale = "Characters/Cast/clips-male",
                    ClipName = "idle",
                    FocusMode = "camera",
                    HeadShare = 0.45f,
                });
            return cat;
        }

        /// <summary>
        /// Each key falls back to the field's own default; Sex is taken as written and is not
        /// normalized the way CharacterRecord.FromJson does it.
        /// </summary>
        private static CastMemberInfo ParseMember(JObject o) => new CastMemberInfo
        {
            Id = (string)o["id"] ?? "",
            Number = (int?)o["number"] ?? 0,
            Name = (string)o["name"] ?? "",
            Sex = (string)o["sex"] ?? "female",
            HeadSource = (string)o["head_source"] ?? "",
            BodySource = (string)o["body_source"] ?? "",
            BootKey = (string)o["boot_key"] ?? "",
            HasHair = (bool?)o["has_hair"] ?? false,
            HeightMeters = (float?)o["height_m"] ?? 1.72f,
            SkinToneShift = Vec4(o["skin_tone_shift"], new Vector4(0f, 0f, 1f, 0f)),
            IrisTintColor = Col(o["iris_tint_color"], new Color(0.28f, 0.17f, 0.1f, 1f)),
            IrisParams = Vec4(o["iris_params"], new Vector4(0.85f, 1f, 0.45f, 0.42f)),
            HairCardsAsset = (string)o["hair_cards_asset"] ?? "",
            HairAtlasBase = (string)o["hair_atlas_base"] ?? "",
            HairTintColor = Col(o["hair_tint_color"], Color.white),
            HairTintParams = Vec4(o["hair_tint_params"], new Vector4(0f, 1f, 0f, 0f)),
            HairShellStrip = Vec4(o["hair_shell_strip"], Vector4.zero),
            HairKeepHead = (bool?)o["hair_keep_head"] ?? false,
            HairSpecScale = (float?)o["hair_spec_scale"] ?? 1f,
            HairDropLegacyCrown = (bool?)o["hair_drop_legacy_crown"] ?? false,
            HairDropBackBands = (bool?)o["hair_drop_back_bands"] ?? false,
            HairDropSideTopStrips = (bool?)o["hair_drop_side_top_strips"] ?? false,
            HairFinFade = (float?)o["hair_fin_fade"] ?? 0f,
            BodyDoubleSided = (bool?)o["body_double_sided"] ?? false,
            BodyCloseNeckNotch = (bool?)o["body_close_neck_notch"] ?? false,
            BodyWristSkinInCuffs = (bool?)o["body_wrist_skin_in_cuffs"] ?? false,
            RigVersion = (int?)o["rig_version"] ?? 1,
            ShirtKey = (string)o["shirt_key"] ?? "",
            JeansKey = (string)o["jeans_key"] ?? "",
            JacketKey = (string)o["jacket_key"] ?? "",
            FaceShape = ParseFaceShape(o["face_shape"] as JObject),
        };

        private static CastMotionInfo ParseMotion(JObject o)
        {
            // When focus or contacts is absent, the null-conditional reads give null, so every
            // focus value takes its default and both contact arrays become null.
            var focus = o["focus"] as JObject;
            var contacts = o["contacts"] as JObject;
            // Label falls back to the id and then to ""; ClipName falls back to the id and then to
            // "idle".
            return new CastMotionInfo
            {
                Id = (string)o["id"] ?? "",
                Label = (string)o["label"] ?? (string)o["id"] ?? "",
                Category = (string)o["category"] ?? "base",
                Loop = (bool?)o["loop"] ?? true,
                ClipFemale = (string)o["clip_female"] ?? "",
                ClipMale = (string)o["clip_male"] ?? "",
                ClipName = (string)o["clip_name"] ?? (string)o["id"] ?? "idle",
                FocusMode = (string)focus?["mode"] ?? "camera",
                FocusOffset = Vec3(focus?["offset"], Vector3.zero),
                HeadShare = (float?)focus?["head_share"] ?? 0.45f,
                NeckShare = (float?)focus?["neck_share"] ?? 0.35f,
                MaxYawDeg = (float?)focus?["max_yaw_deg"] ?? 35f,
                MaxPitchUpDeg = (float?)focus?["max_pitch_up_deg"] ?? 18f,
                MaxPitchDownDeg = (float?)focus?["max_pitch_down_deg"] ?? 24f,
                ContactIntervalsLeft = ParseIntervals(contacts?["left"] as JArray),
                ContactIntervalsRight = ParseIntervals(contacts?["right"] as JArray),
            };
        }

        /// <summary>[[start, end], ...] → flattened pairs clamped to 0..1;
        /// null when no pair is usable.</summary>
        private static float[] ParseIntervals(JArray arr)
        {
            // A null or empty array gives null, which makes HasContactCurves false for that side.
            if (arr == null || arr.Count == 0) return null;
            var values = new List<float>(arr.Count * 2);
            foreach (var token in arr)
            {
                // Entries that are not arrays of at least two are skipped, extra elements are
                // ignored, and each end is clamped, so [-0.2, 1.3] becomes 0 and 1.
                if (token is JArray pair && pair.Count >= 2)
                {
                    values.Add(Mathf.Clamp01((float)pair[0]));
                    values.Add(Mathf.Clamp01((float)pair[1]));
                }
            }
            // Null when no usable pair remained.
            return values.Count < 2 ? null : values.ToArray();
        }

        private static CastFaceShape ParseFaceShape(JObject fs)
        {
            // A missing or empty face_shape object leaves the authored face as is, with
            // HasVariation false.
            if (fs == null || !fs.HasValues) return CastFaceShape.Identity;
            return new CastFaceShape
            {
                SkullWidth = (float?)fs["skull_width"] ?? 0f,
                FaceLength = (float?)fs["face_length"] ?? 0f,
                FaceDepth = (float?)fs["face_depth"] ?? 0f,
                JawWidthMm = (float?)fs["jaw_width_mm"] ?? 0f,
                ChinDropMm = (float?)fs["chin_drop_mm"] ?? 0f,
                ChinFwdMm = (float?)fs["chin_fwd_mm"] ?? 0f,
                CheekWidthMm = (float?)fs["cheek_width_mm"] ?? 0f,
                CheekLiftMm = (float?)fs["cheek_lift_mm"] ?? 0f,
                NoseProjMm = (float?)fs["nose_proj_mm"] ?? 0f,
                NoseTiltMm = (float?)fs["nose_tilt_mm"] ?? 0f,
                NoseScale = (float?)fs["nose_scale"] ?? 1f,
                EyeSpacingMm = (float?)fs["eye_spacing_mm"] ?? 0f,
                UpperLidMm = (float?)fs["upper_lid_mm"] ?? 0f,
                LowerLidMm = (float?)fs["lower_lid_mm"] ?? 0f,
                EyeTiltDeg = (float?)fs["eye_tilt_deg"] ?? 0f,
                BrowHeightMm = (float?)fs["brow_height_mm"] ?? 0f,
                BrowArchMm = (float?)fs["brow_arch_mm"] ?? 0f,
                MouthWidthMm = (float?)fs["mouth_width_mm"] ?? 0f,
                MouthSmileMm = (float?)fs["mouth_smile_mm"] ?? 0f,
                GazePitchDeg = (float?)fs["gaze_pitch_deg"] ?? 0f,
                HasVariation = true,
            };
        }

        /// <summary>
        /// An array that is too short makes the whole value fall back; extra elements are ignored.
        /// </summary>
        private static Vector4 Vec4(JToken t, Vector4 fallback) =>
            t is JArray a && a.Count >= 4
                ? new Vector4((float)a[0], (float)a[1], (float)a[2], (float)a[3])
                : fallback;

        private static Vector3 Vec3(JToken t, Vector3 fallback) =>
            t is JArray a && a.Count >= 3
                ? new Vector3((float)a[0], (float)a[1], (float)a[2])
                : fallback;

        /// <summary>
        /// Only RGB is read and alpha is always 1, even when a fourth value is present.
        /// </summary>
        private static Color Col(JToken t, Color fallback) =>
            t is JArray a && a.Count >= 3
                ? new Color((float)a[0], (float)a[1], (float)a[2], 1f)
                : fallback;
    }
}

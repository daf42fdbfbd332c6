/*
 * The record of what each picture of a capture shows. A capture names its subject (points in the
 * world, and heights above them to look for) before a picture and calls Record after it; the record
 * says in the log whether the camera sees the subject, and fails the picture when it does not.
 * Sight gathers what can stand between an eye and a point: the ground, the hexes' wild cover,
 * structures and tree crowns. The rest are the helpers the captures share: where pictures go,
 * the headings an aim tries, and hiding the interface for a shot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public static class ShotRecord
    {
        /// <summary>Heights that look at the subject's points alone.</summary>
        public static readonly IReadOnlyList<float> PointOnly = new[] { 0f };

        /// <summary>How high a hex's wild cover stands, in metres.</summary>
        const float CoverMeters = 0.6f;

        /// <summary>How far a line may dip under the sampled ground before the ground blocks it, in metres.</summary>
        const float GroundSlack = 0.05f;

        sealed class Subject
        {
            public string Name, Reason;
            public IReadOnlyList<Vector3> Points;
            public IReadOnlyList<float> Heights;
            public float? Distance;
            public bool KeepInterface;
            public Vector3? Aim;
        }

        static Subject subject;
        static string place;

        /// <summary>The folder a launch flag names for pictures, routed as output folders are; null without the flag.</summary>
        public static string PictureFolder(string flag) => LaunchArguments.OutputFolder(LaunchArguments.Value(flag));

        /// <summary>Names what the next pictures show. A reason says why the subject need not be seen.</summary>
        public static void SetSubject(string name, IReadOnlyList<Vector3> points, float? distance, string reason,
            bool keepInterface, IReadOnlyList<float> heights = null, Vector3? aim = null)
            => subject = new Subject { Name = name, Points = points?.ToList() ?? new List<Vector3>(), Distance = distance,
                Reason = reason, KeepInterface = keepInterface, Heights = heights ?? PointOnly, Aim = aim };

        public static void ClearSubject() => subject = null;

        /// <summary>The capture place the pictures are taken at; null clears it.</summary>
        public static void SetPlace(string at) => place = at;

        /// <summary>Records the picture just taken: whether the main camera sees the subject.</summary>
        public static void Record()
        {
            if (subject == null) return;
            var camera = Camera.main;
            var verdict = subject.Reason != null ? "not judged: " + subject.Reason
                : Unseen(camera, subject.Points, subject.Heights, subject.KeepInterface);
            var line = string.Format(CultureInfo.InvariantCulture, "Shot record: {0}{1}{2}{3}: {4}", subject.Name,
                place != null ? " at the place " + place : "",
                subject.Distance is float d ? $" from {d:0.0} m" : "",
                subject.Aim is Vector3 aim && camera != null ? $", aimed {Vector3.Distance(camera.transform.position, aim):0.0} m away" : "",
                verdict ?? "seen");
            if (subject.Reason == null && verdict != null) Debug.LogError(line);
            else Debug.Log(line);
        }

        /// <summary>Records the pictures saved so far before the view moves on.</summary>
        public static void RecordSaved() => Record();

        /// <summary>Why the camera sees none of the points at any of the heights; null when it sees one.</summary>
        public static string Unseen(Camera camera, IReadOnlyList<Vector3> points, IReadOnlyList<float> heights, bool keepInterface)
        {
            if (camera == null) return "there is no camera";
            if (points == null || points.Count == 0) return "the subject has no points";
            var eye = camera.transform.position;
            var bootstrap = Object.FindAnyObjectByType<SiteBootstrap>();
            var sight = bootstrap != null && bootstrap.Site != null ? SightOf(bootstrap, eye, points, null, 0f) : null;
            string why = null;
            foreach (var point in points)
                foreach (var height in heights ?? PointOnly)
                {
                    var p = point + Vector3.up * height;
                    var v = camera.WorldToViewportPoint(p);
                    if (v.z <= 0f || v.x < 0f || v.x > 1f || v.y < 0f || v.y > 1f)
                    {
                        why ??= $"{At(p)} is outside the frame";
                        continue;
                    }
                    var blocker = sight != null ? Blocker(eye, p, sight) : null;
                    if (blocker == null) return null;
                    why ??= $"{At(p)} is hidden by {blocker}";
                }
            return why;
        }

        /// <summary>A heading for the index-th try: the yaw itself, then turned ±45°, ±90°, ±135° and 180°.</summary>
        public static float AimYawAt(float yaw, int index)
        {
            int step = (index + 1) / 2;
            return yaw + (index % 2 == 1 ? 1f : -1f) * step * Mathf.PI / 4f;
        }

        /// <summary>Frames each of the eight headings until one sees the subject; null, with the planned yaw framed again, when none does.</summary>
        public static float? AimYaw(float planned, Action<float> frame, Func<string> unseen, List<string> log)
        {
            for (int index = 0; index < 8; index++)
            {
                var yaw = AimYawAt(planned, index);
                frame(yaw);
                var why = unseen();
                if (why == null) return yaw;
                log?.Add(string.Format(CultureInfo.InvariantCulture, "aim: yaw {0:0.00}: {1}", yaw, why));
            }
            frame(planned);
            return null;
        }

        /// <summary>An element by its name, or its type and classes.</summary>
        public static string ElementName(VisualElement element)
            => element == null ? "nothing"
                : !string.IsNullOrEmpty(element.name) ? "#" + element.name
                : element.GetType().Name + string.Concat(element.GetClasses().Select(c => "." + c));

        /// <summary>What stands between an eye and the points it looks at.</summary>
        public sealed class Sight
        {
            public struct Block { public string Name; public Bounds Box; }
            public struct Crown { public string Name; public Vector3 Centre; public Vector3 Half; }

            /// <summary>The ground's height at site x, z.</summary>
            public Func<float, float, float> GroundY;
            /// <summary>How high cover stands above the ground at site x, z; 0 where there is none.</summary>
            public Func<float, float, float> Cover;
            public readonly List<Block> Blocks = new List<Block>();
            public readonly List<Crown> Crowns = new List<Crown>();
        }

        /// <summary>The ground, structures and crowns within reach of the eye and the points, and around metres more;
        /// cover is the caller's to add. Renderers under leaveOut do not block.</summary>
        public static Sight SightOf(SiteBootstrap bootstrap, Vector3 eye, IReadOnlyList<Vector3> points,
            ICollection<GameObject> leaveOut, float around)
        {
            var sight = new Sight { GroundY = bootstrap.GroundY };
            float reach = around + (points ?? Array.Empty<Vector3>()).Select(p => Vector3.Distance(eye, p)).DefaultIfEmpty(0f).Max();
            bool Near(Vector3 at, float size) => new Vector2(at.x - eye.x, at.z - eye.z).magnitude <= reach + size;
            var structures = bootstrap.WorldRoot != null ? bootstrap.WorldRoot.Find("Infrastructure") : null;
            if (structures != null)
                foreach (var renderer in structures.GetComponentsInChildren<Renderer>())
                {
                    if (!renderer.enabled || leaveOut != null && leaveOut.Any(root => root != null && renderer.transform.IsChildOf(root.transform))) continue;
                    var box = renderer.bounds;
                    if (Near(box.center, box.extents.magnitude))
                        sight.Blocks.Add(new Sight.Block { Name = renderer.gameObject.name, Box = box });
                }
            foreach (var crown in bootstrap.Canopies?.VisibleFootprints() ?? Enumerable.Empty<MappedCanopies.Footprint>())
            {
                var centre = SiteFrame.ToUnity(crown.X, bootstrap.GroundY(crown.X, crown.Z) + crown.Height * 0.65f, crown.Z);
                if (Near(centre, crown.Radius))
                    sight.Crowns.Add(new Sight.Crown { Name = crown.Id, Centre = centre, Half = new Vector3(crown.Radius, crown.Height * 0.35f, crown.Radius) });
            }
            return sight;
        }

        /// <summary>The hexes' wild cover in the world (the controller's when world is null), over the hexes cells passes (every hex when null).</summary>
        public static Func<float, float, float> CoverOf(SiteBootstrap bootstrap, Func<string, bool> cells, Newtonsoft.Json.Linq.JObject world)
        {
            var site = bootstrap.Site;
            if (site == null) return (x, z) => 0f;
            var locator = CellLocator.For(site);
            return (x, z) =>
            {
                var cell = locator.Find(x, z);
                if (cell == null || cells != null && !cells(cell.index)) return 0f;
                var hex = WorldCells.Hex(world ?? bootstrap.Controller?.World, cell.index);
                return GroundCoverSlots.WildCover(cell, hex).Count > 0 ? CoverMeters : 0f;
            };
        }

        /// <summary>What first stands on the line from viewer to target, the ends' half metre left out; null when the line is clear.</summary>
        public static string Blocker(Vector3 viewer, Vector3 target, Sight sight)
        {
            var line = target - viewer;
            float length = line.magnitude;
            for (float d = 0.5f; d < length - 0.5f; d += 0.25f)
            {
                var p = viewer + line * (d / length);
                var (x, z) = SiteFrame.FromUnity(p);
                float ground = sight.GroundY?.Invoke(x, z) ?? float.NegativeInfinity;
                if (p.y < ground - GroundSlack) return "the ground at " + At(p);
                if (sight.Cover != null && p.y < ground + sight.Cover(x, z)) return "the cover at " + At(p);
                foreach (var block in sight.Blocks)
                    if (block.Box.Contains(p)) return block.Name;
                foreach (var crown in sight.Crowns)
                {
                    var q = p - crown.Centre;
                    var h = crown.Half;
                    if (h.x > 0f && h.y > 0f && h.z > 0f && (q.x / h.x) * (q.x / h.x) + (q.y / h.y) * (q.y / h.y) + (q.z / h.z) * (q.z / h.z) <= 1f)
                        return "the crown of " + crown.Name;
                }
            }
            return null;
        }

        static string At(Vector3 p)
        {
            var (x, z) = SiteFrame.FromUnity(p);
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0}", x, z);
        }

        /// <summary>Hides every interface document while it lives; Dispose shows them again.</summary>
        public sealed class InterfaceHidden : IDisposable
        {
            readonly List<VisualElement> hidden = new List<VisualElement>();

            public InterfaceHidden()
            {
                foreach (var document in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                    if (document.rootVisualElement is { visible: true } root) { root.visible = false; hidden.Add(root); }
            }

            public void Dispose()
            {
                foreach (var root in hidden) root.visible = true;
                hidden.Clear();
            }
        }
    }
}

/*
 * Builds a closed outline around a set of hex cells, turns it into a vertical wall mesh and a
 * ground-line mesh, and fades both towards a strength the caller controls. Initialize runs once;
 * InitializeWholeField picks the hexes and switches on the field look before calling it. Outline
 * merges the cell boundaries into one counterclockwise loop, then resamples it, smooths it and
 * pushes it clear of the hexes. That loop feeds the wall, the line and a thinned copy for the
 * camera's bounds. After that, Update runs TickNote and then Apply, which writes strength,
 * exposure and view-dependent values into the materials only when they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Play;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.World
{
    /// <summary>Draws the edge of a site's hexes as a glowing wall that rises from the
    /// ground, together with a line along the ground, and keeps the camera's look inside
    /// the field while the edge shows. The wall and the line fade out over
    /// <see cref="LiftSeconds"/> when the caller lifts them, and back in when it lets go.</summary>
    public sealed partial class SiteEdge : MonoBehaviour
    {
        /// <summary>The wall's colour.</summary>
        public static readonly Color LineColour = new Color32(0xCF, 0xBE, 0xFF, 0xFF);

        /// <summary>The wall's shader, under Resources.</summary>
        public const string ShaderResource = "Outline/SolderaWall";

        /// <summary>Metres under a wall's outline, so the wall has a foot and no seam up to it.</summary>
        const float WallFootMeters = 0.4f;
        /// <summary>The space between the wall's outline and the field edge, in metres.</summary>
        public const float Clearance = 0.5f;
        /// <summary>How far the field the edges are drawn along strays past the edge itself,
        /// in metres. The camera's transition reaches this far: on a page turned round the
        /// look must follow the field well past its outline, because the ground beyond that
        /// outline holds its shade, not the white of the sea the image calls its field.</summary>
        public const float FieldMargin = 15f;
        /// <summary>How long the line takes to fade when the show lifts, in seconds.</summary>
        public const float DefaultLiftSeconds = 3f;
        /// <summary>The spacing between the line's control points, in metres.</summary>
        public const float SpacingMeters = 1f;
        /// <summary>Laplacian passes over the outline. Enough that the round sampled from
        /// the image's white-to-sea boundary forgets its grid and reads as one smooth curve,
        /// and few enough that the wall under it stays visibly on the outline. The closing
        /// resample leaves the outline with no gap wider than a metre or a little more.</summary>
        public const int SmoothingPasses = 100;
        /// <summary>The strength of the line the style reads as final.</summary>
        public const float LineOpacity = 0.9f;

        /// <summary>The wall's opacity on a site drawn to its edge.</summary>
        [Tune] public static float FieldWallOpacity = 0.26f;
        /// <summary>The wall's height on a site drawn to its edge, in metres. The edge's own
        /// colour field leaves a site no ground line of its own after the first step from it.</summary>
        [Tune] public static float FieldWallMeters = 1.5f;
        /// <summary>The line's width on a site drawn to its edge, in control points.</summary>
        [Tune] public static float FieldLinePoints = 2f;
        /// <summary>Its band's width there, in control points.</summary>
        [Tune] public static float FieldBandPoints = 10f;
        /// <summary>Its brightest point's share of the band there. The clean colour carries
        /// the field's own near-black, so the line only reads where it is visibly brighter.</summary>
        [Tune] public static float FieldLineWeight = 0.75f;
        /// <summary>How far the line reaches outward of the outline there. A site drawn to
        /// its edge texture carries the colour field's ground line already, so the wall's
        /// own line sits on the outline and behind that line instead of a metre outside it.</summary>
        [Tune] public static float FieldInner = 0.3f;
        /// <summary>The share of the ground line a flat-on view of a site drawn to its edge
        /// texture shows, because the texture's own line stands in over the hexes it covers
        /// and the whole outline lies behind those hexes. Where the side being looked at lies
        /// facing the camera, the line shows in full instead.</summary>
        [Tune] public static float FieldHiddenLevel = 0.6f;
        /// <summary>The share of that ground line a view straight up the side being looked at
        /// shows instead of <see cref="FieldHiddenLevel"/>, because the eye is on the plane
        /// of the side and its other edges close together line over line. The eased ramp tops
        /// out above one and stays there, so the most edged-on view reads the fold through
        /// rather than the full line drawn over itself.</summary>
        [Tune] public static float FieldHiddenAbove = 0.95f;
        /// <summary>
        /// Start of the eased ramp in HiddenShare, as a camera pitch in radians from Mathf.Asin:
        /// below this pitch the share stays at FieldHiddenLevel.
        /// </summary>
        [Tune] public static float FieldAboveFrom = 0.55f;
        /// <summary>
        /// End of that ramp, in radians: at this pitch and beyond, the share has reached
        /// FieldHiddenAbove.
        /// </summary>
        [Tune] public static float FieldAboveAt = 1.05f;
        /// <summary>Where the wall's fade with distance begins and ends on a site drawn to
        /// its edge, in metres.</summary>
        [Tune] public static float FieldWallFadeFrom = 700f;
        [Tune] public static float FieldWallFadeTo = 1600f;

        /// <summary>
        /// Property IDs are looked up once for the class, so the per-frame writes in Apply pass
        /// ints rather than hashing strings.
        /// </summary>
        static readonly int StrengthId = Shader.PropertyToID("_Strength");
        static readonly int DisplayId = Shader.PropertyToID("_Display");
        static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int HiddenId = Shader.PropertyToID("_Hidden");

        /// <summary>The multiplier the menu and the settle set, 0-1.</summary>
        [Tune] public static float Shown = 1f;

        /// <summary>How far the field the camera is offered extends past this area's
        /// outline, in metres. <see cref="SiteCameraController"/>.FieldMargin.</summary>
        public float FieldMarginMeters = FieldMargin;
        /// <summary>How long the line and the wall take to fade in or out, in seconds.</summary>
        public float LiftSeconds = DefaultLiftSeconds;

        /// <summary>
        /// Both callbacks are optional: a null lifted means never lifted, and a null callerShown
        /// counts as 1 in Target.
        /// </summary>
        Func<bool> lifted;
        Func<float> callerShown;
        SiteCameraController cameraController;
        SiteLighting lighting;
        Material wallMaterial;
        Material lineMaterial;
        GameObject wall;
        GameObject line;
        List<Vector2> outline;
        List<Vector2> cameraOutline;
        /// <summary>
        /// Three states: null means the camera has not yet been told about the field (at start and
        /// after OnDisable), so the next Apply always pushes the bounds; true or false records what
        /// it was last told.
        /// </summary>
        bool? fieldOn;
        /// <summary>
        /// Set only by InitializeWholeField before it calls Initialize, which reads it to choose
        /// the paler, shorter wall and the line settings.
        /// </summary>
        bool fieldLook;
        float strength = 1f;
        /// <summary>
        /// These hold the values last written to the materials; starting at -1 guarantees that the
        /// first Apply writes everything.
        /// </summary>
        float shownStrength = -1f;
        float shownDisplay = -1f;
        float shownHidden = -1f;
        string widthsProfile;
        /// <summary>
        /// Screen size the line widths were last computed for; (-1, -1) forces the first
        /// KeepLineWidths call to compute them.
        /// </summary>
        Vector2Int widthsFor = new Vector2Int(-1, -1);

        /// <summary>The outline, flat (site x and z), in metres, counterclockwise seen from above.</summary>
        public IReadOnlyList<Vector2> OutlinePoints => outline;
        /// <summary>0-1: how much of the line and the wall are showing right now.</summary>
        public float Strength => strength;
        /// <summary>Whether the wall is drawn this frame.</summary>
        public bool WallShown => wall != null && wall.activeSelf;

        /// <summary>
        /// Must run once before Update does useful work: it stores the callbacks and targets that
        /// Apply reads, and builds the outline, both materials and both child objects. If the
        /// shader is missing, wallMaterial and wall stay null and every later use checks for that.
        /// The label only names objects and log lines.
        /// </summary>
        public void Initialize(
            SiteData site, IReadOnlyList<string> area, Func<float, float, float> groundY,
            SiteCameraController camera, SiteLighting siteLighting,
            string label = "Field", Func<bool> lift = null, Func<float> shown = null)
        {
            // Stored before the outline is built, so the closing Target and Apply calls see the
            // caller's lift state and the camera.
            lifted = lift;
            callerShown = shown;
            cameraController = camera;
            lighting = siteLighting;
            outline = Outline(site, area);
            // The camera damps towards this a little at a time, so a quarter of the points
            // holds its behaviour while the per-frame work stays small.
            cameraOutline = outline.Where((_, i) => i % 4 == 0).ToList();

            Shader shader = Resources.Load<Shader>(ShaderResource);
            if (shader == null || !shader.isSupported)
            {
                // The label still stands in and the camera still stops at the edge, so
                // the wall alone staying down is the loss, and it says why.
                Debug.LogError(
                    label + " edge: the shader Resources/" + ShaderResource + " is missing or not supported " +
                    "on this GPU, so the wall does not show. The ground line and the camera's " +
                    "bounds still do.");
            }
            else
            {
                wallMaterial = new Material(shader) { name = label + " wall" };
                wallMaterial.SetColor("_Color", LineColour);
                // fieldLook is false here unless InitializeWholeField set it just before this
                // call.
                if (fieldLook)
                {
                    // Paler, and down to nothing over a short way: the edge's own sky
                    // glow lights every surface past it, so the wall cannot rest at a
                    // distance, while the hex's own air has no second wall behind it.
                    wallMaterial.SetFloat("_Opacity", FieldWallOpacity);
                    // The fade vector's first two components are kept from the shader's defaults;
                    // only the distance pair in z and w is replaced.
                    Vector4 f = wallMaterial.GetVector("_Fade");
                    wallMaterial.SetVector("_Fade",
                        new Vector4(f.x, f.y, FieldWallFadeFrom, FieldWallFadeTo));
                }
                wall = Part(label + " wall",
                    WallMesh(outline, groundY, fieldLook ? FieldWallMeters : WallMeters), wallMaterial);
            }

            // The ground line does not depend on the wall shader, so it is built even when the
            // wall could not be. A null material leaves line null.
            lineMaterial = GroundMarks.NewMaterial(label + " edge line");
            if (lineMaterial != null)
            {
                if (fieldLook)
                {
                    lineMaterial.SetFloat("_LineWeight", FieldLineWeight);
                    lineMaterial.SetFloat("_Inner", FieldInner);
                }
                line = Part(label + " edge line", LineMesh(outline, groundY), lineMaterial);
            }

            Debug.Log(label + " edge: the wall and the ground line follow " +
                      outline.Count + " points (" + Perimeter(outline).ToString("0") +
                      " m) around " + area.Count + " hexes.");
            // Starting at the target rather than 0 means the outline appears at full strength at
            // once instead of fading in on its first frames.
            strength = Target();
            Apply();
        }

        /// <summary>The whole field's edge: the parts its own texture does not show, where
        /// that is the colour field (the eastern hexes the hypsography leaves blank, and the
        /// shallow band around the spikes).</summary>
        public void InitializeWholeField(
            SiteData site, Func<float, float, float> groundY,
            SiteCameraController camera, SiteLighting siteLighting)
        {
            fieldLook = true;
            Initialize(site, FieldHexes(site), groundY, camera, siteLighting, "Field");
        }

        /// <summary>The line's widths are set in pixels and the mesh is extruded in
        /// metres, so a panel change that keeps the zoom (the bar opening, the view
        /// narrowing) holds the band while the line thickens. Recomputed when the
        /// window's size or the simulated layout profile changes.</summary>
        void KeepLineWidths()
        {
            // Only the field look sets pixel widths on the line material; other outlines keep the
            // material's own values.
            if (!fieldLook || lineMaterial == null)
            {
                return;
            }
            InterfaceLayout.Profile? simulated = InterfaceLayout.Simulated;
            string profile = simulated?.Name;
            // The profile name is compared by reference, and the early return skips the material
            // writes on every frame where nothing changed.
            if (Screen.width == widthsFor.x && Screen.height == widthsFor.y && ReferenceEquals(profile, widthsProfile))
            {
                return;
            }
            widthsFor = new Vector2Int(Screen.width, Screen.height);
            widthsProfile = profile;
            // A simulated profile other than the launch profile supplies its own scale; otherwise
            // the live interface scale is used. The result is raised to at least 1, so with a
            // scale of 1.5 the line is 2 × 1.5 = 3 px wide and the band is 10 × 1.5 = 15 px.
            float scale = simulated.HasValue && InterfaceLayout.LaunchProfile?.Name != simulated.Value.Name
                ? simulated.Value.Scale
                : InterfaceLayout.Scale();
            scale = Mathf.Max(1f, scale);
            lineMaterial.SetFloat("_LinePixels", FieldLinePoints * scale);
            lineMaterial.SetFloat("_MinPixels", FieldBandPoints * scale);
        }

        /// <summary>How much of the ground line the colour field carries, as a lawn the
        /// face's own level dims -- published every frame the line shows, set past one so a
        /// position that lifts the cliff back to its own strength shows the line whole
        /// rather than dimmed. Two levels published apart: where the side being looked at
        /// lies facing the camera the hexes' co-planar edges close together, so the grazing
        /// line the air adds on the texture's matching edges piles up over that direction's
        /// own, and the other sides keep their rule -- hidden, with the set's eased lift
        /// towards the edged-on view.</summary>
        float HiddenShare()
        {
            // Returns -1 to mean "not used"; Apply then leaves _Hidden on the line material
            // untouched.
            if (!fieldLook)
            {
                return -1f;
            }
            // A direction of the camera pitched up at the horizon lies close to its sides'
            // planes, which close together over the face as the horizon rises; pitched down
            // to the ground nothing pinches, so the line shows in full.
            float angle = cameraController != null
                ? Mathf.Asin(Mathf.Clamp(-cameraController.transform.forward.y, -1f, 1f))
                : 0f;
            // Worked example: a pitch of 0.8 rad gives InverseLerp(0.55, 1.05, 0.8) = 0.5, which
            // SmoothStep leaves at 0.5, so the share is halfway between 0.6 and 0.95, that is
            // 0.775.
            return Mathf.Lerp(FieldHiddenLevel, FieldHiddenAbove,
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FieldAboveFrom, FieldAboveAt, angle)));
        }

        /// <summary>
        /// Creates a child object holding the mesh, keeping its local transform so the mesh
        /// coordinates stay relative to this component. Shadows, probes and motion vectors are all
        /// switched off on the renderer.
        /// </summary>
        GameObject Part(string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return go;
        }

        /// <summary>Whoever the caller names holds the line and the wall, the window
        /// included, so the edge lifts wherever the caller's own surface stands.</summary>
        bool Lifted => lifted?.Invoke() ?? false;

        float Target()
        {
            // A lift overrides everything and targets 0. Otherwise the target is the global Shown
            // multiplier times the caller's own share, for example 1 × 0.5 = 0.5.
            return (Lifted ? 0f : Shown * (callerShown?.Invoke() ?? 1f));
        }

        void Update()
        {
            TickNote();

            // While a load step runs the line follows the target directly, so it keeps
            // pace with the site's own dissolves; otherwise it eases towards it over
            // LiftSeconds.
            float target = Target();
            bool loading = LoadingStatus.Step != null;
            // Unscaled time keeps the fade running while the game's time scale is changed. The
            // step of dt / LiftSeconds means a full 1-to-0 fade takes LiftSeconds; at 60 fps with
            // 3 s, each frame moves 0.0056.
            strength = loading ? target : Mathf.MoveTowards(strength, target, Time.unscaledDeltaTime / LiftSeconds);
            Apply();
        }

        void Apply()
        {
            // The camera bounds follow the lift itself rather than the eased strength, so they are
            // dropped the moment the caller lifts, while the wall is still fading out.
            bool shownNow = !Lifted;
            if (cameraController != null && fieldOn != shownNow)
            {
                fieldOn = shownNow;
                cameraController.FieldArea = shownNow ? cameraOutline : null;
                // The margin is pushed together with the area, so a change to FieldMarginMeters
                // takes effect only the next time the shown state flips.
                cameraController.FieldMargin = FieldMarginMeters;
            }

            // Below this threshold both parts are deactivated entirely rather than drawn at
            // near-zero opacity, and all the material work after this point is skipped.
            bool show = strength > 0.001f;
            if (wall != null && wall.activeSelf != show)
            {
                wall.SetActive(show);
            }
            if (line != null && line.activeSelf != show)
            {
                line.SetActive(show);
            }
            if (!show)
            {
                return;
            }

            KeepLineWidths();

            // The site image is under the same exposure correction as the rest, so a
            // wall lit at a fixed level would ride each site's own brightness: 0.34 at
            // the image's own presentation lands where that level did there, and
            // corrects from there.
            float display = lighting != null && lighting.Exposure > 0.0001f ? 0.34f / lighting.Exposure : 1f;
            // SmoothStep eases the linear strength from Update, so the shaders receive a slow-in,
            // slow-out fade; a strength of 0.25 becomes about 0.16.
            float s = Mathf.SmoothStep(0f, 1f, strength);
            float hidden = HiddenShare();

            // Skips the material writes when nothing has changed beyond small tolerances. The
            // display tolerance is relative, one thousandth of its value, because display can vary
            // widely with exposure.
            if (Mathf.Abs(s - shownStrength) < 0.0001f && Mathf.Abs(display - shownDisplay) < 0.001f * display &&
                Mathf.Abs(hidden - shownHidden) < 0.001f)
            {
                return;
            }
            shownStrength = s;
            shownDisplay = display;
            shownHidden = hidden;
            if (lineMaterial != null && hidden >= 0f)
            {
                lineMaterial.SetFloat(HiddenId, hidden);
            }
            if (wallMaterial != null)
            {
                wallMaterial.SetFloat(StrengthId, s);
                wallMaterial.SetFloat(DisplayId, display);
            }

            if (lineMaterial != null)
            {
                lineMaterial.SetFloat(OpacityId, s);
                // The display level is converted from gamma to linear space before it becomes the
                // grey of the line's base colour.
                float u = Mathf.GammaToLinearSpace(display);
                lineMaterial.SetVector(BaseColorId, new Vector4(u, u, u, 1f));
            }
        }

        void OnDisable()
        {
            // The camera gives up the field's bounds while the edge is off.
            if (cameraController != null)
            {
                cameraController.FieldArea = null;
            }
            // Clearing the cached state makes the first Apply after re-enabling push the bounds to
            // the camera again.
            fieldOn = null;
        }

        void OnDestroy()
        {
            // The meshes and materials of this field end with the field, and so does the
            // camera's view of it -- next scene's opening spring reads none of this field's bounds.
            if (cameraController != null)
            {
                cameraController.FieldArea = null;
            }
            if (wallMaterial != null)
            {
                // Materials and meshes created at runtime are not released with their GameObjects,
                // so they are destroyed here explicitly. The child objects themselves go with this
                // object.
                Destroy(wallMaterial);
            }
            if (lineMaterial != null)
            {
                Destroy(lineMaterial);
            }
            foreach (GameObject part in new[] { wall, line })
            {
                // Parts that were never built are null and are skipped, so a missing shader or
                // line material does not break teardown.
                if (part != null && part.GetComponent<MeshFilter>().sharedMesh is Mesh mesh)
                {
                    Destroy(mesh);
                }
            }
        }

        /// <summary>Whether the site's own settings ask for the wall over the whole
        /// field, on a site drawn to its edge texture. The tunings of its overrides
        /// file, so distributing a save carries the answer with the site.</summary>
        public static bool MarksWholeField(string siteId)
        {
            string path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            // An empty id or a missing overrides file means no whole-field wall.
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path))
            {
                return false;
            }
            // A value that casts to null reads as false.
            return ((bool?)SiteOverrides.Read(path)["fieldEdge"]).GetValueOrDefault();
        }

        /// <summary>What the site's own settings write for the player the first time its
        /// hexes are all lit, or <c>null</c> when it writes none and the wall has nothing
        /// to say. The tunings of its overrides file, so a distributed save carries the
        /// wording with the site rather than with the machine that built it.</summary>
        public static string Note(string siteId)
        {
            string path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            if (string.IsNullOrEmpty(siteId) || !File.Exists(path))
            {
                return null;
            }
            string note = (string)SiteOverrides.Read(path)["fieldEdgeNote"];
            // A note that is blank or only whitespace is treated as no note.
            return string.IsNullOrWhiteSpace(note) ? null : note;
        }

        /// <summary>The device key the note's showing is remembered under, one per site.</summary>
        public static string NoteShownKey(string siteId)
        {
            // One key per site id, so showing the note on one site leaves every other site's note
            // pending.
            return "siteEdge.noteShown." + siteId;
        }

        /// <summary>Takes back a site's showing, for the play-back leg that checks a
        /// note appears once and only once.</summary>
        public static void ForgetNoteForTest(string siteId)
        {
            DevicePrefs.DeleteKey(NoteShownKey(siteId));
        }

        /// <summary>Hands the note to a toast once a session arrives on the site, then
        /// forgets it. The wait is a poll: the toast belongs to the field's surface,
        /// which the menu shows before it can carry a toast at all.</summary>
        public void ShowNoteOnce(string siteId, Func<ActionToast> toast, Func<bool> arrived = null)
        {
            // The note is skipped only when it exists and this device has already recorded showing
            // it; with no note, nothing is armed.
            string text = Note(siteId);
            bool shown = text != null && DevicePrefs.GetInt(NoteShownKey(siteId), 0) == 1;
            Debug.Log("Site edge: " + siteId + ": " +
                (text == null ? "no note" : shown ? "this device showed its note before" : "its note waits for the field") + ".");
            if (text == null || shown)
            {
                return;
            }
            noteSite = siteId;
            noteText = text;
            noteToast = toast;
            noteArrived = arrived;
            // A noteAt of 0 lets the first TickNote poll straight away. Calling this again
            // replaces any note that is still pending.
            noteAt = 0f;
        }

        string noteSite, noteText;
        Func<ActionToast> noteToast;
        Func<bool> noteArrived;
        float noteAt;

        /// <summary>The note's hold: it rests at the foot through the settle, so it is
        /// given more of a screen than a two-second save note gets.</summary>
        public const float NoteSeconds = 8f;

        void TickNote()
        {
            // With no note pending, or before the next poll time, this costs one comparison per
            // frame.
            if (noteText == null || Time.unscaledTime < noteAt)
            {
                return;
            }
            // Polls every half second of unscaled time, whether or not this poll gets as far as
            // the toast.
            noteAt = Time.unscaledTime + 0.5f;
            // The note waits while the site view surface is inactive or while the caller's arrived
            // check returns false; a null arrived check never holds it back.
            if (!Surfaces.Active(SurfaceScope.Site) || noteArrived?.Invoke() == false)
            {
                return;
            }
            ActionToast t = noteToast();
            if (t == null)
            {
                return;
            }
            if (t.Text != noteText)
            {
                // Another toast may be up: the note waits until the toast is free, and
                // counts as shown only once the toast carries it.
                if (!t.Visible)
                {
                    t.ShowInfo(noteText, NoteSeconds);
                }
                return;
            }
            // The device flag is written and saved only once the toast carries the note's text, so
            // a toast that never showed it leaves the note pending for a later session.
            DevicePrefs.SetInt(NoteShownKey(noteSite), 1);
            DevicePrefs.Save();
            Debug.Log("Site edge: the note of " + noteSite + " shows once on this device: \"" + noteText + "\"");
            noteText = null;
        }

        /// <summary>Every hex the field draws as edged site rather than the surroundings
        /// the viewer adds. Which side of the line counts is judged from the whole mosaic
        /// by <see cref="SiteData.DrawnAsSurroundings"/>, so one hex standing alone in the
        /// sea keeps its edge instead of being dissolved with its neighbours.</summary>
        public static List<string> FieldHexes(SiteData site)
        {
            // The result holds cell indices in the site's cell order and is passed straight to
            // Initialize as the area.
            return site.cells.Where(cell => !site.DrawnAsSurroundings(cell)).Select(cell => cell.index).ToList();
        }

        /// <summary>The closed outline of the hexes: every cell's boundary, minus every
        /// edge shared with another hex of the set, joined into the longest loop, resampled
        /// at <see cref="SpacingMeters"/>, smoothed with <see cref="SmoothingPasses"/>
        /// Laplacian passes and kept the hexes' outer radius plus <see cref="Clearance"/>
        /// away from every centre.</summary>
        public static List<Vector2> Outline(SiteData site, IReadOnlyList<string> area)
        {
            // Unknown indices and cells with fewer than three boundary points are dropped without
            // error. Only an area left with no usable hex throws.
            var hexes = new List<SiteData.Cell>();
            foreach (string index in area)
            {
                if (site.CellsByIndex.TryGetValue(index, out SiteData.Cell hex) &&
                    hex.boundary != null && hex.boundary.Count >= 3)
                {
                    hexes.Add(hex);
                }
            }
            if (hexes.Count == 0)
            {
                throw new InvalidOperationException("The site edge needs its hexes, with their outlines, in the site data.");
            }

            // The largest distance from any hex's centre to one of its own corners, across every
            // hex; PushOut later uses it as the minimum distance from each centre.
            float maxOutline = 0f;
            // Centres are bucketed in 8 m cells, so the 1 m neighbour test below scans at most a 3
            // by 3 block of buckets.
            var centres = new PointGrid(8f);
            foreach (SiteData.Cell h in hexes)
            {
                centres.Add(new Vector2(h.x, h.z));
            }
            var near = new List<int>();
            var edges = new List<(Vector2, Vector2)>();
            foreach (SiteData.Cell h in hexes)
            {
                var centre = new Vector2(h.x, h.z);
                for (int j = h.boundary.Count, k = 0; k < j; k++)
                {
                    var a = new Vector2(h.boundary[k].x, h.boundary[k].z);
                    var b = new Vector2(h.boundary[(k + 1) % j].x, h.boundary[(k + 1) % j].z);
                    // The hexes' outer radius: the line is later kept this far, and the
                    // clearance, from every centre.
                    maxOutline = Mathf.Max(maxOutline, (a - centre).magnitude);
                    // The hex across this edge has its centre at this centre mirrored
                    // through the edge's midpoint; when it is one of the set, the edge
                    // lies inside the field.
                    centres.Near(a + b - centre, 1f, near);
                    if (near.Count > 0)
                    {
                        continue;
                    }
                    // Counterclockwise as seen from above (x east, z north), so the
                    // inward normal is a counterclockwise quarter turn of the
                    // direction of travel: (-d.z, d.x).
                    edges.Add(Cross(b - a, centre - a) >= 0f ? (a, b) : (b, a));
                }
            }

            // Resampling first evens out the spacing, so each smoothing pass below pulls evenly
            // along the loop instead of favouring long hex edges.
            Vector2[] points = Resample(LongestLoop(edges), SpacingMeters).ToArray();
            // Every point stays the hexes' outer radius plus the clearance from each centre.
            float clearance = maxOutline + Clearance;

            // The line is pushed clear of the hexes before the smoothing and again after
            // every pass, so no pass can draw it back over a hex.
            PushOut(points, centres, clearance, near);
            var next = new Vector2[points.Length];
            for (int pass = 0; pass < SmoothingPasses; pass++)
            {
                for (int i = 0, n = points.Length; i < n; i++)
                {
                    // Each point moves halfway towards the mean of its two neighbours, and the
                    // index wraps so the loop stays closed. For example, (1, 1) between (0, 0) and
                    // (2, 0) becomes (1, 0.5).
                    next[i] = points[i] * 0.5f + (points[(i + n - 1) % n] + points[(i + 1) % n]) * 0.25f;
                }
                (points, next) = (next, points);
                PushOut(points, centres, clearance, near);
            }

            // The smoothing shortens the chords its vertex turns cut, so the gaps it
            // leaves are uneven, and the ground line is drawn from these very points.
            // A second resample over the smoothed loop spaces the wall and the line alike.
            var smoothed = Resample(new List<Vector2>(points), SpacingMeters);
            PushOut(smoothed, centres, clearance, near);

            return smoothed;
        }

        static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        /// <summary>The longest of the closed loops the edges chain into: each edge leads
        /// on to an unused edge that starts where it ends, and the loop with the greatest
        /// perimeter is the outside of the field.</summary>
        static List<Vector2> LongestLoop(List<(Vector2, Vector2)> edges)
        {
            // Edge starts are added in the same order as the edges, so a grid index is also an
            // edge index, and the candidates returned by Near can index edges and used directly.
            var vertices = new PointGrid(1f);
            foreach ((Vector2 a, Vector2 _) in edges)
            {
                vertices.Add(a);
            }
            var used = new bool[edges.Count];
            var near = new List<int>();
            List<Vector2> longest = null;
            float longestLength = -1f;
            // Every unused edge starts a new chain. Holes inside the field and separate islands
            // become their own, shorter loops, and only the longest is kept.
            for (int start = 0; start < edges.Count; start++)
            {
                if (used[start])
                {
                    continue;
                }
                var chain = new List<Vector2>();
                int next;
                // The walk stops when no continuation is found (next is -1) or when it returns to
                // an edge already used. Returning to start closes the loop, because start is the
                // one used edge still allowed as a candidate.
                for (int edge = start; edge >= 0 && !used[edge]; edge = next)
                {
                    used[edge] = true;
                    chain.Add(edges[edge].Item1);

                    // At a vertex three edges meet (two hexes corner to corner, or a hex
                    // cut away from the loop). Of the continuations that have not been
                    // used yet, the one that turns most to the right keeps the loop to one
                    // wall.
                    Vector2 direction = edges[edge].Item2 - edges[edge].Item1;
                    // Edge ends are matched within 0.05 m, which tolerates small float differences
                    // between neighbouring hexes' shared corners.
                    vertices.Near(edges[edge].Item2, 0.05f, near);
                    next = -1;
                    float sharpest = float.MaxValue;
                    foreach (int candidate in near)
                    {
                        if (used[candidate] && candidate != start)
                        {
                            continue;
                        }
                        // Vector2.SignedAngle is positive counterclockwise, so the smallest angle
                        // is the rightmost turn.
                        float turn = Vector2.SignedAngle(direction, edges[candidate].Item2 - edges[candidate].Item1);
                        if (turn < sharpest)
                        {
                            sharpest = turn;
                            next = candidate;
                        }
                    }
                }
                // The perimeter includes the closing step from the last point back to the first.
                float perimeter = Perimeter(chain);
                if (perimeter > longestLength)
                {
                    longestLength = perimeter;
                    longest = chain;
                }
            }
            // If no chain reaches three points there is no area to draw, so the method throws
            // instead of building an empty mesh.
            if (longest == null || longest.Count < 3)
            {
                throw new InvalidOperationException("The site edge: its hexes have no outline.");
            }
            return longest;
        }

        /// <summary>
        /// The loop is treated as closed: the last point joins the first. A single point gives 0.
        /// </summary>
        public static float Perimeter(IReadOnlyList<Vector2> loop)
        {
            float total = 0f;
            for (int i = 0; i < loop.Count; i++)
            {
                total += (loop[(i + 1) % loop.Count] - loop[i]).magnitude;
            }
            return total;
        }

        static List<Vector2> Resample(List<Vector2> loop, float step)
        {
            float perimeter = Perimeter(loop);
            // At least 8 points are always produced. A 123.4 m loop gives 123 points spaced 1.0033
            // m apart, while a 5 m loop gives 8 points spaced 0.625 m apart.
            int count = Mathf.Max(8, Mathf.RoundToInt(perimeter / step));
            float spacing = perimeter / count;
            var result = new List<Vector2>(count);
            int segment = 0;
            float consumed = 0f;
            for (int i = 0; i < count; i++)
            {
                // Targets are arc lengths from the first point. The walk only moves forward
                // through the segments, so the whole pass is linear in the loop's size.
                float target = i * spacing;
                while (true)
                {
                    Vector2 a = loop[segment];
                    Vector2 b = loop[(segment + 1) % loop.Count];
                    float length = (b - a).magnitude;
                    // The last segment, the closing one back to loop[0], accepts any remaining
                    // target, so rounding error cannot push segment out of range.
                    if (target - consumed <= length || segment == loop.Count - 1)
                    {
                        // A zero-length segment yields its start point, avoiding a division by
                        // zero; the clamp keeps the interpolation on the segment.
                        result.Add(length > 1e-6f ? Vector2.Lerp(a, b, Mathf.Clamp01((target - consumed) / length)) : a);
                        break;
                    }
                    consumed += length;
                    segment++;
                }
            }
            return result;
        }

        /// <summary>
        /// Moves each point radially out to exactly keep metres from any centre closer than that. A
        /// point lying almost exactly on a centre has no direction to move in and is left alone.
        /// </summary>
        static void PushOut(IList<Vector2> points, PointGrid centres, float keep, List<int> near)
        {
            for (int i = 0; i < points.Count; i++)
            {
                // One push that clears a cell can land the point within its footprint of
                // another, so the pass repeats, up to three times, until nothing moves.
                for (int pass = 0; pass < 3; pass++)
                {
                    // Near reuses the caller's list and clears it first, so one list serves every
                    // query without allocating.
                    centres.Near(points[i], keep, near);
                    bool moved = false;
                    foreach (int index in near)
                    {
                        Vector2 away = points[i] - centres.Points[index];
                        float distance = away.magnitude;
                        // The small tolerance stops a point that was just pushed to exactly keep
                        // from being pushed again by rounding error.
                        if (distance >= keep - 0.0001f || distance < 0.0001f)
                        {
                            continue;
                        }
                        points[i] = centres.Points[index] + away / distance * keep;
                        moved = true;
                    }
                    if (!moved)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>A spatial grid of points (the hexes' centres, or the edges' starts), so
        /// the points near a position are found without walking them all.</summary>
        sealed class PointGrid
        {
            readonly float size;
            readonly Dictionary<(int, int), List<int>> buckets = new Dictionary<(int, int), List<int>>();
            public readonly List<Vector2> Points = new List<Vector2>();
            public PointGrid(float size) { this.size = size; }
            (int, int) Key(Vector2 p) { return (Mathf.FloorToInt(p.x / size), Mathf.FloorToInt(p.y / size)); }
            public void Add(Vector2 p)
            {
                var key = Key(p);
                if (!buckets.TryGetValue(key, out var list))
                {
                    buckets[key] = list = new List<int>();
                }
                list.Add(Points.Count);
                Points.Add(p);
            }
            public void Near(Vector2 p, float within, List<int> result)
            {
                result.Clear();
                // Enough buckets on each side to cover the radius: 10.5 m on an 8 m grid scans 2
                // buckets each way, a 5 by 5 block.
                int range = Mathf.CeilToInt(within / size);
                var (gx, gz) = Key(p);
                for (int dz = -range; dz <= range; dz++)
                {
                    for (int dx = -range; dx <= range; dx++)
                    {
                        if (!buckets.TryGetValue((gx + dx, gz + dz), out var list))
                        {
                            continue;
                        }
                        foreach (int index in list)
                        {
                            // Squared distances avoid a square root, and the boundary is
                            // inclusive.
                            if ((Points[index] - p).sqrMagnitude <= within * within)
                            {
                                result.Add(index);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>The inward normal at control point <paramref name="i"/> of a
        /// counterclockwise loop, as seen down from above (x east, z north): the
        /// tangent is the difference of the neighbours, and its counterclockwise quarter
        /// turn the inward normal, at unit length.</summary>
        static Vector2 Inward(IReadOnlyList<Vector2> loop, int i)
        {
            int n = loop.Count;
            // Using the neighbours on both sides gives a centred tangent, so the normal at a
            // corner sits between its two segments. The index wraps at both ends.
            Vector2 tangent = (loop[(i + 1) % n] - loop[(i + n - 1) % n]).normalized;
            // (-y, x) is the left-hand perpendicular, which points inward for a counterclockwise
            // loop.
            return new Vector2(-tangent.y, tangent.x);
        }

        /// <summary>The ground line: a closed strip along the loop, inset by
        /// <see cref="GroundMarks.GlowInward"/>, in the glow marks' vertex layout (the inset
        /// side carries its width in UV0.x, the outline 0).</summary>
        static Mesh LineMesh(IReadOnlyList<Vector2> loop, Func<float, float, float> groundY)
        {
            var marks = new MarkMesh();
            int n = loop.Count;
            Vector3 On(Vector2 p) => SiteFrame.ToUnity(p.x, groundY(p.x, p.y), p.y);
            int first = marks.VertexCount;
            for (int i = 0; i < n; i++)
            {
                Vector2 inset = loop[i] + Inward(loop, i) * GroundMarks.GlowInward;
                Vector3 normal = GroundMarks.NormalOf(On(loop[i]), On(inset), On(loop[(i + 1) % n]), On(loop[(i + n - 1) % n]));
                marks.Vertex(On(loop[i]), normal, LineColour, 0f, 0f, Vector2.zero);
                marks.Vertex(On(inset), normal, LineColour, GroundMarks.GlowInward, 0f, Vector2.zero);
            }
            for (int i = 0; i < n; i++)
            {
                int a = first + 2 * i, b = first + 2 * ((i + 1) % n);
                marks.Triangle(a, b, a + 1);
                marks.Triangle(a + 1, b, b + 1);
            }
            return marks.Finish("Site edge line");
        }

        /// <summary>A wall's height, in metres.</summary>
        public const float WallMeters = 3.5f;

        /// <summary>A vertical face along the line, with the same footprint, top
        /// <paramref name="height"/> metres up. The bottom sinks <see cref="WallFootMeters"/>
        /// under the outline and is hidden under the floor. The mesh is a ribbon of quads
        /// with no caps.</summary>
        public static Mesh WallMesh(IReadOnlyList<Vector2> loop, Func<float, float, float> groundY, float height = WallMeters)
        {
            int n = loop.Count;
            // One column of two vertices per point, plus a repeat of the first point, so the seam
            // gets its own u at the full perimeter instead of wrapping back to 0.
            var vertices = new Vector3[(n + 1) * 2];
            var normals = new Vector3[vertices.Length];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[n * 6];
            float accumulated = 0f;
            for (int i = 0; i <= n; i++)
            {
                int j = i % n;
                Vector2 a = loop[j];
                if (i > 0)
                {
                    // At i = n the point is loop[0] again, so this adds the closing segment and
                    // the last column's u equals the perimeter.
                    accumulated += (a - loop[i - 1]).magnitude;
                }
                // groundY is called with the outline's x and z, and its height is used for both
                // the foot and the top of that column, so the wall follows the terrain.
                float ground = groundY(a.x, a.y);
                Vector2 inward = Torlavex.Play.GroundMarks.InwardOf(Inward(loop, j));
                var normal = new Vector3(inward.x, 0f, inward.y);
                vertices[2 * i] = SiteFrame.ToUnity(a.x, ground - WallFootMeters, a.y);
                vertices[2 * i + 1] = SiteFrame.ToUnity(a.x, ground + height, a.y);
                normals[2 * i] = normals[2 * i + 1] = normal;
                // u runs in metres along the line; v is 0 at ground level and 1 on the
                // top edge, so the foot under the ground runs negative.
                uvs[2 * i] = new Vector2(accumulated, -WallFootMeters / height);
                uvs[2 * i + 1] = new Vector2(accumulated, 1f);
            }
            for (int i = 0; i < n; i++)
            {
                int v = 2 * i, t = 6 * i;
                // Each quad between columns i and i + 1 is split into two triangles that share the
                // edge between v + 1 and v + 2.
                triangles[t] = v;
                triangles[t + 1] = v + 1;
                triangles[t + 2] = v + 2;
                triangles[t + 3] = v + 2;
                triangles[t + 4] = v + 1;
                triangles[t + 5] = v + 3;
            }
            // 16-bit indices address at most 65535 vertices, so larger walls switch to 32-bit
            // indices.
            var mesh = new Mesh { name = "Site edge wall", indexFormat = vertices.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            if (!Application.isEditor)
            {
                // Outside the editor the CPU copy of the mesh is released after upload, which
                // makes the mesh unreadable from script from then on.
                mesh.UploadMeshData(true);
            }
            return mesh;
        }
    }
}

/*
 * Shows one resource picture as a full-size background that zooms and drifts on a 60-second cosine
 * loop and fades in over its first 0.8 s. Next chooses the entry from a launch argument, the plain
 * override, or a random draw that avoids the entry stored in device prefs. Show is then called
 * every frame with that entry and the current time: it loads the texture only when the entry
 * changes and otherwise just applies scale, translate and opacity. Resource textures are counted
 * in a static table shared by all instances, so elements showing one entry share one texture and
 * the last Release unloads it. For resource pictures, Show and layout changes also pass the
 * element and its card to LoadingPictureCompositor, and Backdrop stretches the element to the
 * whole screen and hands the picture to FixedCanvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    // A still picture that lives, very slowly, behind the loading card.
    public sealed class LoadingPicture : VisualElement
    {
        /// <summary>
        /// Resources folder holding both the list asset and the pictures; Names reads
        /// Folder/ListName and Jpeg reads Folder/&lt;entry&gt;.jpg.
        /// </summary>
        public const string Folder = "LoadingPictures";
        public const string ListName = "pictures";
        public const string Plain = "plain";
        /// <summary>
        /// DevicePrefs key for the last drawn entry, kept across runs so the next launch avoids
        /// repeating it.
        /// </summary>
        public const string LastKey = "loading-picture-last";

        /// <summary>
        /// The pan's period: scale rises from ScaleMin to ScaleMax and back while the image moves
        /// by up to DriftX and DriftY.
        /// </summary>
        public const float PanSeconds = 60f;
        public const float ScaleMin = 1.08f;
        public const float ScaleMax = 1.16f;
        public const float DriftX = 0.03f;
        public const float DriftY = 0.01f;

        public const float FadeInSeconds = 0.8f;

        /// <summary>
        /// Built by Pool on its first read and then kept for the whole run.
        /// </summary>
        static IReadOnlyList<string> pool;

        public const string Suffix = ".jpg";

        readonly VisualElement image;
        readonly Func<string, Texture2D> load;
        readonly bool fromResources;
        string entry;
        Texture2D texture;
        VisualElement card;
        /// <summary>
        /// -1 until a Show with a new entry sets it to that call's time; the fade and the pan are
        /// both measured from it.
        /// </summary>
        float shownAt = -1f;

        static readonly System.Random random = new System.Random();
        /// <summary>
        /// Textures held by resource-loaded instances, keyed by entry, with the number of instances
        /// showing each; Hold increments the count, Release decrements it and unloads at the last
        /// one.
        /// </summary>
        static readonly Dictionary<string, (Texture2D texture, int count)> shown =
            new Dictionary<string, (Texture2D texture, int count)>();

        /// <summary>
        /// Release calls this to free a texture whose count has reached zero; it is public and
        /// replaceable, and the default picks Destroy or DestroyImmediate.
        /// </summary>
        public static Action<Texture2D> Unload = DestroyTexture;

        /// <summary>
        /// Null while no texture is loaded, including for the plain entry or a missing picture,
        /// even though an entry was requested.
        /// </summary>
        public string Picture => texture != null ? entry : null;

        // The card the compositor's hole follows, or null before one exists.
        public VisualElement Card
        {
            get { return card; }
            set
            {
                // Returning on the same card keeps the layout handler from being registered twice.
                if (card == value) return;
                card?.UnregisterCallback<GeometryChangedEvent>(OnLayout);
                card = value;
                card?.RegisterCallback<GeometryChangedEvent>(OnLayout);
            }
        }

        /// <summary>
        /// True before any Show and whenever there is no texture; false during the first
        /// FadeInSeconds after a new picture appears.
        /// </summary>
        public bool Settled { get; private set; } = true;

        // The fallback when no loader is given: the resources.
        public LoadingPicture() : this(Load, true) { }

        /// <summary>
        /// A custom loader skips the shared table and the compositor; Release returns early for it,
        /// so it never unloads these textures and the loader's caller owns them.
        /// </summary>
        public LoadingPicture(Func<string, Texture2D> load) : this(load, false) { }

        LoadingPicture(Func<string, Texture2D> load, bool fromResources)
        {
            this.load = load ?? throw new ArgumentNullException(nameof(load));
            this.fromResources = fromResources;
            name = "loading-picture";
            AddToClassList("loading-picture");
            // A decor, not a control: every click reaches the gameplay.
            pickingMode = PickingMode.Ignore;

            image = new VisualElement { name = "loading-picture-image", pickingMode = PickingMode.Ignore };
            image.AddToClassList("loading-picture-image");
            Add(image);

            // Absent until Show gives it a picture.
            style.display = DisplayStyle.None;

            // Each geometry change re-places the compositor's layer; the Card setter adds the same
            // handler to the card.
            RegisterCallback<GeometryChangedEvent>(OnLayout);
        }

        void OnLayout(GeometryChangedEvent evt)
        {
            // Only resource pictures use the compositor, and Replace does nothing unless this
            // element currently owns the layer.
            if (fromResources) LoadingPictureCompositor.Replace(this, card);
        }

        public static IReadOnlyList<string> Names()
        {
            // A missing list asset gives null text, which ParseList turns into an empty list, so
            // Pool then holds only Plain.
            return ParseList(Resources.Load<TextAsset>(Folder + "/" + ListName)?.text);
        }

        // One line per file: the name before the first space or tab, a comment after it;
        // blank lines and lines starting with # are skipped.
        public static List<string> ParseList(string text)
        {
            var names = new List<string>();
            // Only '\n' splits lines; Trim also strips a trailing '\r'. For example,
            // "cliffs\tmorning sky\r" yields "cliffs".
            foreach (string line in (text ?? "").Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.Length != 0 && !trimmed.StartsWith("#"))
                {
                    int space = trimmed.IndexOfAny(new[] { ' ', '\t' });
                    names.Add(space < 0 ? trimmed : trimmed.Substring(0, space));
                }
            }
            return names;
        }

        public static IReadOnlyList<string> Pool => pool ?? (pool = MakePool(Names()));

        // The pictures once each, plus the plain case last.
        public static IReadOnlyList<string> MakePool(IEnumerable<string> names)
        {
            // Later duplicates and any listed Plain are dropped, and Plain is appended once at the
            // end: a, b, a, plain becomes a, b, plain.
            var pool = new List<string>();
            foreach (var name in names)
            {
                if (name != Plain && !pool.Contains(name))
                    pool.Add(name);
            }
            pool.Add(Plain);
            return pool;
        }

        // Equal weight per entry, none twice running. If the pool holds only one entry, that is
        // still the answer.
        public static string Pick(IReadOnlyList<string> entries, string previous, System.Random draw)
        {
            if (entries == null || entries.Count == 0)
                return Plain;

            // Counts the entries other than previous; a duplicated entry is counted once per
            // occurrence.
            int choices = 0;
            foreach (var candidate in entries)
            {
                if (candidate != previous)
                    choices++;
            }
            // Every entry equals previous, as in a one-entry pool, so the repeat is allowed.
            if (choices == 0)
                return entries[0];

            // pick indexes only the entries that differ from previous, and the loop below counts
            // down through those entries alone. With a, b, plain, previous b and pick 1, the
            // result is plain.
            int pick = draw.Next(choices);
            foreach (var candidate in entries)
            {
                if (candidate != previous && pick-- == 0)
                    return candidate;
            }
            return Plain;
        }

        public static string Next()
        {
            // A forced entry wins even when it is not in the pool: the error is logged but the
            // entry is still returned, and it is never saved under LastKey.
            string forced = LaunchArguments.Value("-loadingPicture");
            if (forced != null)
            {
                if (!Pool.Contains(forced))
                    Debug.LogError("-loadingPicture " + forced + ": no such entry. The entries: " + string.Join(", ", Pool) + ".");
                return forced;
            }

            // The plain override is also not saved, so it does not change the next launch's draw.
            if (PlainLoadingScreen.Forced)
                return Plain;

            // The draw is stored right away, so the next launch avoids it even if this picture
            // never appears.
            string next = Pick(Pool, DevicePrefs.GetString(LastKey, ""), random);
            DevicePrefs.SetString(LastKey, next);
            return next;
        }

        // The pan: scale and drift over one period, starting and ending with no velocity.
        // The drifts are fractions of the panel's width and height.
        public static (float scale, float x, float y) Pan(float seconds)
        {
            // along = 0.5 - 0.5·cos(2πt/T) is 0 at t = 0 and t = 60, 1 at t = 30, and has zero
            // slope at both ends; Repeat wraps longer times. At t = 15 along is 0.5, which gives
            // scale 1.12, x -0.015 and y -0.005.
            float along = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * Mathf.Repeat(seconds, PanSeconds) / PanSeconds);
            return (Mathf.Lerp(ScaleMin, ScaleMax, along), -DriftX * along, -DriftY * along);
        }

        public static Texture2D Load(string picture)
        {
            // Empty, plain or missing entries give no bytes, so Load returns null and Show hides
            // the element.
            byte[] jpeg = Jpeg(picture);
            if (jpeg == null)
                return null;

            double started = Time.realtimeSinceStartupAsDouble;
            Texture2D decoded = Decode(jpeg, picture);
            if (decoded != null)
            {
                Debug.Log(string.Format("Loading picture {0}: {1} x {2}, decoded in {3:0} ms.",
                    picture, decoded.width, decoded.height, (Time.realtimeSinceStartupAsDouble - started) * 1000d));
            }
            return decoded;
        }

        public static byte[] Jpeg(string picture)
        {
            if (string.IsNullOrEmpty(picture) || picture == Plain)
                return null;

            TextAsset asset = Resources.Load<TextAsset>(Folder + "/" + picture + Suffix);
            if (asset == null)
                return null;

            // The bytes are read before the text asset is unloaded; the texture is built from them
            // alone.
            byte[] bytes = asset.bytes;
            Resources.UnloadAsset(asset);
            return bytes;
        }

        public static Texture2D Decode(byte[] jpeg, string name)
        {
            // The 2×2 size is a placeholder that LoadImage replaces with the JPEG's own size.
            // Passing true marks the result non-readable after upload, and RGB24 carries no alpha.
            var decoded = new Texture2D(2, 2, TextureFormat.RGB24, false) { name = name };
            if (!ImageConversion.LoadImage(decoded, jpeg, true))
            {
                // A failed decode destroys the placeholder before returning null, so nothing is
                // left behind.
                DestroyTexture(decoded);
                Debug.LogError("Loading picture " + name + ": its JPEG does not decode. Run art-pipeline/loading-pictures/encode.py again.");
                return null;
            }
            decoded.wrapMode = TextureWrapMode.Clamp;
            decoded.filterMode = FilterMode.Bilinear;
            return decoded;
        }

        static void DestroyTexture(Texture2D texture)
        {
            // Destroy is deferred and meant for play mode; in the editor outside play mode only
            // DestroyImmediate is allowed.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(texture);
                return;
            }
            UnityEngine.Object.DestroyImmediate(texture);
        }

        public void Show(string picture, float time)
        {
            // Work happens only on an entry change: release, load, and restart the clock. Later
            // calls with the same entry just advance the pan, so a null texture for that entry is
            // not loaded again.
            if (picture != entry)
            {
                // Release must run before entry is overwritten, because it looks up the shared
                // count under the old entry.
                Release();
                entry = picture;
                texture = fromResources ? Hold(picture) : load(picture);
                image.style.backgroundImage = texture != null
                    ? new StyleBackground(texture)
                    : new StyleBackground(StyleKeyword.None);
                shownAt = time;
            }

            style.display = texture != null ? DisplayStyle.Flex : DisplayStyle.None;
            Settled = texture == null || time - shownAt >= FadeInSeconds;
            if (texture == null)
            {
                // With nothing to draw, any compositor layer of this element is closed, and
                // Backdrop gets zero opacity and no texture.
                LoadingPictureCompositor.End(this);
                Backdrop(1f, 0f, 0f, 0f);
                return;
            }

            // Max keeps the pan and fade from running backwards if time is earlier than shownAt.
            float elapsed = Mathf.Max(0f, time - shownAt);
            var (scale, x, y) = Pan(elapsed);

            image.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
            // Translate percentages are of the image element's own size, so a drift of -0.03
            // becomes -3%.
            image.style.translate = new StyleTranslate(new Translate(Length.Percent(x * 100f), Length.Percent(y * 100f)));

            // Fade in over the first moments.
            float opacity = Mathf.Clamp01(elapsed / FadeInSeconds);
            // For example, 0.4 s after the picture appears the opacity is 0.4 / 0.8 = 0.5.
            style.opacity = opacity;

            Backdrop(scale, x, y, opacity);
            if (fromResources)
                LoadingPictureCompositor.Tick(this, entry, elapsed, card);
        }

        public void FadeOut(float seconds)
        {
            // Only the compositor's layer fades; this element's own opacity is not changed.
            LoadingPictureCompositor.Fade(this, seconds);
        }

        // Where the picture covers the window, in fractions of the window, scaled and drifted.
        public static Rect WindowPlace(int pictureWidth, int pictureHeight, int windowWidth, int windowHeight, float scale, float x, float y)
        {
            // Cover fit: the picture fills the window on its tighter axis and overflows on the
            // other. A 1600×900 picture (aspect 1.78) in a 1000×1000 window gives width 1.78 and
            // height 1, which at scale 1.08 is 1.92 by 1.08, starting at x = 0.5 - 0.96 = -0.46.
            // Max(…, 1) avoids dividing by zero heights.
            float pictureAspect = (float)pictureWidth / Mathf.Max(pictureHeight, 1);
            float windowAspect = (float)windowWidth / Mathf.Max(windowHeight, 1);
            float width = (windowAspect > pictureAspect ? 1f : pictureAspect / windowAspect) * scale;
            float height = (windowAspect > pictureAspect ? windowAspect / pictureAspect : 1f) * scale;
            return new Rect(0.5f + x - width / 2f, 0.5f - y - height / 2f, width, height);
        }

        void Backdrop(float scale, float x, float y, float opacity)
        {
            Rect window = FixedCanvas.WindowRect;
            // Parent panel units per screen pixel, from the parent's width over the fixed canvas's
            // width; it is NaN without a parent or with a zero-width window, and NaN fails the > 0
            // test below.
            float perPixel = parent != null && window.width > 0f ? parent.layout.width / window.width : float.NaN;
            if (!FixedCanvas.BackdropOn || !(perPixel > 0f))
            {
                // Zero offsets make the element fill its parent exactly.
                Reach(0f, 0f, 0f, 0f);
                return;
            }

            // Negative offsets push each edge out by the screen margin around the fixed canvas,
            // converted to panel units, so the picture reaches the screen's edges. A 100 px left
            // margin at 0.5 units per pixel gives left = -50.
            Reach(-window.x * perPixel,
                -(Screen.width - window.xMax) * perPixel,
                -(Screen.height - window.yMax) * perPixel,
                -window.y * perPixel);

            // The backdrop takes the parent's background colour, with alpha scaled by how visible
            // the parent is; a fully hidden parent sends nothing.
            Color colour = parent.resolvedStyle.backgroundColor;
            colour.a *= Shown(parent);
            if (colour.a <= 0f)
                return;

            // The place is computed against the whole screen, not the fixed canvas.
            Rect place = texture != null
                ? WindowPlace(texture.width, texture.height, Screen.width, Screen.height, scale, x, y)
                : default(Rect);
            FixedCanvas.SetBackdrop(colour, texture, place, opacity);
        }

        void Reach(float left, float right, float top, float bottom)
        {
            style.left = left;
            style.right = right;
            style.top = top;
            style.bottom = bottom;
        }

        static float Shown(VisualElement element)
        {
            float opacity = 1f;
            // An element outside any panel counts as invisible.
            if (element?.panel == null)
                return 0f;

            // Walks up to the root, multiplying opacities; any ancestor with display None or
            // hidden visibility gives 0. Ancestors at 0.5 and 0.8 give 0.4.
            for (VisualElement at = element; at != null; at = at.parent)
            {
                IResolvedStyle resolved = at.resolvedStyle;
                if (resolved.display == DisplayStyle.None || resolved.visibility == Visibility.Hidden)
                    return 0f;
                opacity *= resolved.opacity;
            }
            return opacity;
        }

        // Shared between pictures showing the same entry, counted, released on the last hide.
        Texture2D Hold(string picture)
        {
            if (string.IsNullOrEmpty(picture))
                return null;

            // An entry whose texture has already been destroyed compares equal to null, so it is
            // loaded again and its count restarts at 1.
            if (shown.TryGetValue(picture, out var held) && held.texture != null)
            {
                shown[picture] = (held.texture, held.count + 1);
                return held.texture;
            }

            // A failed load removes any stale record so a later Hold can try again.
            Texture2D loaded = load(picture);
            if (loaded != null)
                shown[picture] = (loaded, 1);
            else
                shown.Remove(picture);
            return loaded;
        }

        void Release()
        {
            // The layer is closed first, even for custom loaders or an empty texture, so the
            // compositor never keeps drawing an entry that is being left.
            LoadingPictureCompositor.End(this);
            if (texture == null || !fromResources)
                return;

            // The image and FixedCanvas drop the texture before it may be destroyed below.
            image.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            FixedCanvas.DropBackdrop(texture);
            // A count above one means other instances still show this texture, so only the count
            // drops.
            if (shown.TryGetValue(entry, out var held) && held.count > 1)
            {
                shown[entry] = (held.texture, held.count - 1);
            }
            else
            {
                shown.Remove(entry);
                Unload(texture);
            }
            texture = null;
        }
    }
}

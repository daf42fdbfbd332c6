/*
 * Runs the garden decorating parts of the heads-up display: the catalogue (a desktop strip, a
 * touch page or the Frame 5 sheet), a colour page of swatches grouped by family, a wall height
 * panel with a slider, and the wall magnifier and segment readout overlays. The colour and wall
 * height panels take the strip's place: ShowDecorStrip hides the strip while either field is
 * non-null, so each close must null its field before calling ShowDecorStrip. Each floating panel
 * opens through a Surface that is registered once and reused, and Surfaces.Open may refuse it.
 * Plant tiles come from the named seedlings in hand, and DecorSeedlingsChanged caches them so the
 * catalogue is refilled only when they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        /// <summary>Opens the wall height panel for the wall in hand, or
        /// closes it when it is open or no wall is in hand.</summary>
        private void ToggleDecorWallHeightStrip()
        {
            // With no wall in hand, the toggle only closes, so a panel left open for a wall that
            // has been put down goes away.
            if (!controller.DecorWallInHand)
            {
                CloseDecorWallHeightStrip();
                return;
            }
            // A second press closes the open panel and gives selection feedback, unlike the silent
            // close above.
            if (decorWallHeightStrip != null)
            {
                CloseDecorWallHeightStrip();
                Feedback.Raise(Feedback.Kind.Selection);
                return;
            }
            // Only one floating decor panel is open at a time, so any colour page is closed before
            // the panel is built.
            CloseColourPage();
            bool frame5 = Frame5DecorColours;
            // Frame 5 needs its decor frame to hold the panel. Otherwise the panel goes just
            // before the catalogue strip in the strip's parent, so it needs desktop mode and an
            // attached strip; in either case the toggle does nothing.
            if (frame5 ? frDecor == null : touchActive || decorStrip?.parent == null) return;
            // Registered on first use only; later openings reuse the same surface, whose Close
            // callback brings every close back to CloseDecorWallHeightStrip.
            if (decorWallHeightSurface == null)
                decorWallHeightSurface = Surfaces.Register(new Surface
                {
                    Id = "decor-wall-height-strip",
                    Kind = SurfaceKind.Panel,
                    Scope = SurfaceScope.Field,
                    Attach = SurfaceAttach.Edge,
                    Layer = SurfaceLayer.Frame,
                    Modality = SurfaceModality.None,
                    Owner = this,
                    Close = CloseDecorWallHeightStrip,
                });
            // The surface manager can refuse to open, and in that case nothing is built and the
            // fields stay null.
            if (!Surfaces.Open(decorWallHeightSurface)) return;
            VisualElement strip = decorWallHeightStrip = Box(null,
                "decor-wall-height-strip", frame5 ? "fr5-decor-wall-height-strip" : "glass");
            strip.name = frame5 ? "frame-decor-wall-height-strip" : "decor-wall-height-strip";
            strip.RegisterCallback<GeometryChangedEvent>(OnDecorWallHeightStripGeometry);
            if (frame5) frDecor.Add(strip);
            else decorStrip.parent.Insert(decorStrip.parent.IndexOf(decorStrip), strip);
            decorWallHeightSurface.Element = strip;
            Text(strip, "Height", "decor-wall-height-label", "w6");
            // The slider starts at the draft wall's height. The range is fixed at 40 to 120, so a
            // draft outside it is shown clamped by the slider.
            int height = controller.DecorWallDraft.HeightCm;
            SliderInt slider = decorWallHeightSlider = new SliderInt(40, 120)
            {
                name = "decor-wall-height-slider",
                value = height,
                focusable = false,
            };
            slider.AddToClassList("decor-wall-height-slider");
            // Trickle-down registration lets the press reach this handler before the slider's own
            // dragging handles it.
            slider.RegisterCallback<PointerDownEvent>(OnDecorWallHeightPointerDown,
                TrickleDown.TrickleDown);
            slider.RegisterValueChangedCallback(OnDecorWallHeightChanged);
            slider.RegisterCallback<PointerUpEvent>(OnDecorWallHeightPointerUp,
                TrickleDown.TrickleDown);
            slider.RegisterCallback<PointerCancelEvent>(OnDecorWallHeightPointerCancel,
                TrickleDown.TrickleDown);
            // Losing pointer capture is handled separately from pointer up and cancel, so a drag
            // is ended even when the slider loses capture some other way.
            slider.RegisterCallback<PointerCaptureOutEvent>(OnDecorWallHeightCaptureOut);
            strip.Add(slider);
            decorWallHeightValue = Text(strip, $"{height} cm", "decor-wall-height-value", "w6");
            decorWallHeightValue.name = "decor-wall-height-value";
            CloseX(strip, "decor-wall-height-close", CloseDecorWallHeightStrip,
                "decor-colour-strip-x");
            UiFonts.Apply(strip);
            frDecorWallHeight?.EnableInClassList("decor-colour-open-on", true);
            // decorWallHeightStrip is now set, so this call hides the catalogue strip and updates
            // the status placement.
            ShowDecorStrip();
            Feedback.Raise(Feedback.Kind.Selection);
            dirty = true;
        }

        /// <summary>Closes the wall height panel, ending any height change
        /// in progress, and lets the catalogue strip back.</summary>
        private void CloseDecorWallHeightStrip()
        {
            // The guard makes closing idempotent, so both the surface manager's Close callback and
            // direct calls can reach this safely.
            if (decorWallHeightStrip == null) return;
            // Any height change in progress is ended before the panel's elements go, while the
            // controller may still be null.
            controller?.EndDecorWallHeight();
            decorWallHeightStrip.RemoveFromHierarchy();
            // The fields are cleared before ShowDecorStrip, whose check for a null
            // decorWallHeightStrip is what lets the strip show again.
            decorWallHeightStrip = null;
            decorWallHeightSlider = null;
            decorWallHeightValue = null;
            if (decorWallHeightSurface != null)
            {
                decorWallHeightSurface.Element = null;
                // The surface stays registered for reuse; only its element is detached and the
                // manager told it closed.
                Surfaces.Closed(decorWallHeightSurface);
            }
            frDecorWallHeight?.EnableInClassList("decor-colour-open-on", false);
            ShowDecorStrip();
            dirty = true;
        }

        // The height slider drives the draft wall live between a press and its release; any way
        // the press ends (up, cancel, lost capture) ends the change. A new size of the strip
        // asks for the layout again.
        private void OnDecorWallHeightPointerDown(PointerDownEvent e) => controller.BeginDecorWallHeight();

        private void OnDecorWallHeightChanged(ChangeEvent<int> e)
        {
            controller.SetDecorWallHeight(e.newValue, live: true);
            if (decorWallHeightValue != null) decorWallHeightValue.text = $"{e.newValue} cm";
        }

        private void OnDecorWallHeightPointerUp(PointerUpEvent e) => controller.EndDecorWallHeight();

        private void OnDecorWallHeightPointerCancel(PointerCancelEvent e) => controller.EndDecorWallHeight();

        private void OnDecorWallHeightCaptureOut(PointerCaptureOutEvent e) => controller.EndDecorWallHeight();

        private void OnDecorWallHeightStripGeometry(GeometryChangedEvent e) => dirty = true;

        /// <summary>Builds the wall magnifier (its view and cross) and the
        /// wall segment readout, hidden and never picked.</summary>
        private void BuildDecorWallOverlays()
        {
            // Overlays go on the overlay layer when there is one and on the root otherwise.
            VisualElement layer = overlayLayer ?? root;
            wallLoupe = Box(layer, "wall-loupe", "hidden");
            wallLoupe.name = "wall-loupe";
            // Every overlay part ignores picking, so pointer presses pass through to the field
            // below.
            wallLoupe.pickingMode = PickingMode.Ignore;
            wallLoupeView = Box(wallLoupe, "wall-loupe-view");
            wallLoupeView.pickingMode = PickingMode.Ignore;
            Box(wallLoupeView, "wall-loupe-cross-h").pickingMode = PickingMode.Ignore;
            Box(wallLoupeView, "wall-loupe-cross-v").pickingMode = PickingMode.Ignore;
            Box(wallLoupeView, "wall-loupe-cross-dot").pickingMode = PickingMode.Ignore;
            wallLoupeTag = Text(wallLoupe, "", "wall-loupe-tag", "w6", "hidden");
            wallLoupeTag.name = "wall-loupe-tag";
            wallLoupeTag.pickingMode = PickingMode.Ignore;
            wallSegReadout = Text(layer, "", "wall-seg-readout", "w6", "hidden");
            wallSegReadout.name = "wall-seg-readout";
            wallSegReadout.pickingMode = PickingMode.Ignore;
        }

        /// <summary>Places the wall magnifier beside the pointer (below it
        /// when there is no room above) and the segment readout beside the
        /// wall, kept clear of the decor panels at the bottom.</summary>
        private void UpdateDecorWallOverlays()
        {
            if (wallLoupe == null) return;
            // Both overlays hide while outside site mode, while a dialog or any page is open, and
            // while the Frame 5 decor sheet is showing.
            bool open = SiteMode && !DialogOpen && pages.Count == 0 && !fr5DecorSheetShown;
            bool loupeShown = open && controller.DecorWallInHand
                && controller.DecorWallLoupe.HasValue;
            Show(wallLoupe, loupeShown);
            if (loupeShown && controller.DecorWallLoupe is { } loupe)
            {
                RenderTexture texture = FieldHooks.WallLoupeTexture();
                // The background is rebuilt only when the render texture instance changes, not on
                // every update; a null texture clears the image.
                if (texture != wallLoupeBound)
                {
                    wallLoupeBound = texture;
                    wallLoupeView.style.backgroundImage = texture != null
                        ? new StyleBackground(Background.FromRenderTexture(texture))
                        : new StyleBackground(StyleKeyword.None);
                }
                // Dividing by this scale turns captured pointer pixels into panel units. The y
                // value is flipped because pointer positions count up from the bottom, while panel
                // top counts down.
                float scale = FixedCanvas.LayoutScale(Panel) / ActionToast.CaptureScale;
                float x = loupe.Item2.x / scale;
                float y = (FixedCanvas.PointerHeight - loupe.Item2.y) / scale;
                // The fallback sizes apply only before the root has a measured layout.
                float width = root.layout.width > 0f ? root.layout.width : 852f;
                float height = root.layout.height > 0f ? root.layout.height : 393f;
                // The 112-unit loupe is normally centred over the pointer and set 76 units above
                // its top edge. For example, with width 852 and x 400, left is 344, kept between
                // 12 and 728.
                float left = Mathf.Clamp(x - 56f, 12f, Mathf.Max(12f, width - 112f - 12f));
                float top = y - 76f - 112f;
                // When there is no room above, the loupe moves beside the pointer instead. For
                // example, with y 150 the top would be -38, so top becomes clamp(94, 12, …); x 400
                // is left of the middle (426), so left becomes min(728, 476), which is 476.
                if (top < 12f)
                {
                    top = Mathf.Clamp(y - 56f, 12f,
                        Mathf.Max(12f, height - 112f - GraphicsMapListLeastDesktop));
                    left = x > width * 0.5f
                        ? Mathf.Max(12f, x - 76f - 112f)
                        : Mathf.Min(width - 112f - 12f, x + 76f);
                }
                wallLoupe.style.left = left;
                wallLoupe.style.top = top;
                bool tagged = !string.IsNullOrEmpty(loupe.Item3);
                // Text is written only when it changes, to avoid needless relayout; the tag hides
                // when the loupe carries no tag text.
                if (tagged && wallLoupeTag.text != loupe.Item3) wallLoupeTag.text = loupe.Item3;
                Show(wallLoupeTag, tagged);
            }

            // The readout is desktop only, and needs both text and an on-screen position for its
            // segment; the pattern is matched again below to get the values.
            bool readoutShown = open && !touchActive && controller.DecorWallInHand
                && controller.DecorWallSegmentReadout is { } segment
                && !string.IsNullOrEmpty(segment.Item2)
                && controller.DecorWallScreen(segment.Item1).HasValue;
            Show(wallSegReadout, readoutShown);
            if (readoutShown && controller.DecorWallSegmentReadout is { } shown
                && controller.DecorWallScreen(shown.Item1) is Vector2 at)
            {
                if (wallSegReadout.text != shown.Item2) wallSegReadout.text = shown.Item2;
                float scale = FixedCanvas.LayoutScale(Panel) / ActionToast.CaptureScale;
                // The fallbacks for width, readout width and height cover layouts not yet
                // measured; the readout falls back to PortraitMinTitle as its width.
                float width = root.layout.width > 0f ? root.layout.width : 1200f;
                float readoutWidth = wallSegReadout.layout.width > 0f
                    ? wallSegReadout.layout.width : PortraitMinTitle;
                float readoutHeight = wallSegReadout.layout.height > 0f
                    ? wallSegReadout.layout.height : 22f;
                // The readout is centred horizontally on the segment point and kept 8 units from
                // either edge.
                float left = Mathf.Clamp(at.x / scale - readoutWidth * 0.5f, 8f,
                    Mathf.Max(8f, width - readoutWidth - 8f));
                float top = BesidePointer((FixedCanvas.PointerHeight - at.y) / scale,
                    SolderaApproachMeters, readoutHeight);
                // The floor starts at the root's bottom and drops to the highest top edge among
                // visible decor panels. Panels with no height or a top at 0 are skipped, since
                // they give no usable edge.
                float floor = root.layout.height > 0f ? root.layout.height : 900f;
                foreach (VisualElement panel in new VisualElement[]
                    { decorBar, decorStrip, decorWallHeightStrip, decorStatus })
                    if (panel != null && panel.resolvedStyle.display != DisplayStyle.None
                        && panel.worldBound.height > 0f && panel.worldBound.yMin > 0f)
                        floor = Mathf.Min(floor, panel.worldBound.yMin);
                // The bottom is kept 8 units above the floor. For example, a panel top at 700 and
                // a readout height of 22 give a top of at most 670, but never less than 8.
                top = Mathf.Clamp(top, 8f, Mathf.Max(8f, floor - readoutHeight - 8f));
                wallSegReadout.style.left = left;
                wallSegReadout.style.top = top;
            }
        }

        /// <summary>Opens the colour page for a look: its swatches grouped
        /// by colour family, hovering one shows its words, choosing one
        /// hands its index on.</summary>
        private void OpenColourPage(DecorLooks.Look look, int chosen,
            Action<int> choose, string prefix)
        {
            // Opening always closes any previous colour page first, so at most one exists and the
            // surface is reopened fresh.
            CloseColourPage();
            if (decorColourSurface == null)
                decorColourSurface = Surfaces.Register(new Surface
                {
                    Id = "decor-colour-page",
                    Kind = SurfaceKind.Panel,
                    Scope = SurfaceScope.Field,
                    Attach = SurfaceAttach.Anchor,
                    Layer = SurfaceLayer.Overlay,
                    Modality = SurfaceModality.None,
                    Owner = this,
                    Close = CloseColourPage,
                    Place = PlaceColourPage,
                });
            if (!Surfaces.Open(decorColourSurface)) return;
            // decorColourPageOf records which look the page belongs to.
            decorColourPageOf = look.Id;
            VisualElement page = decorColourPage
                = Box(overlayLayer ?? root, "decor-colour-page");
            page.name = "decor-colour-page";
            decorColourChoose = choose;
            decorColourSurface.Element = page;
            // A fixed header: the preview, the look's name, the chosen
            // colour's words and the close.
            VisualElement head = Box(page, "decor-colour-head");
            VisualElement preview = Box(head, "decor-colour-picture");
            preview.name = "decor-colour-picture";
            VisualElement headWords = Box(head, "decor-colour-head-words");
            Text(headWords, DecorTileName(look.Name ?? look.Id),
                "decor-colour-title");
            CloseX(head, "decor-colour-close", CloseColourPage, "decor-colour-close");
            // The phone layout names only one plant in the header words, against three elsewhere.
            int plantsNamed = PhoneLayout ? 1 : 3;
            Label named = Text(headWords, chosen >= 0 && chosen < look.Palettes.Count
                ? ColourWords(look, chosen, plantsNamed) : "", "decor-colour-words");
            ScrollView palettes = new ScrollView(ScrollViewMode.Vertical);
            palettes.AddToClassList("decor-colour-scroll");
            page.Add(palettes);
            // The list is filled below, after the lambda is made; the lambda only reads it when
            // hovered or chosen, by which point the list is complete.
            List<VisualElement> buttons = new List<VisualElement>();
            Action<int> show = index =>
            {
                // A swatch is marked by matching its name, so the prefix given here must be the
                // same one used to name the swatches.
                foreach (VisualElement button in buttons)
                    button.EnableInClassList("decor-swatch-chosen",
                        button.name == $"{prefix}-{index}");
                named.text = index >= 0 && index < look.Palettes.Count
                    ? ColourWords(look, index, plantsNamed) : "";
            };
            // decorColourShown holds the committed choice, while show alone is a passing preview.
            // decorColourShow is stored so outside code can commit a new index and refresh the
            // marks and words.
            decorColourShown = chosen;
            show(chosen);
            decorColourShow = index =>
            {
                decorColourShown = index;
                show(index);
            };
            // Swatches grouped by colour family; the family headings show
            // once any origin names a family.
            foreach (string family in Enumerable.Range(0, look.Palettes.Count)
                    .Where(look.Offers).Select((int i) => look.PaletteOrigins[i].Family)
                    .Distinct())
            {
                // The Any check covers every origin, including palettes not offered. If none names
                // a family, no headings appear at all. An empty family is headed "Other", and
                // others are shown with the first letter upper-cased, so "moss" becomes "Moss".
                if (family.Length > 0 || look.PaletteOrigins.Any(
                        (origin) => origin.Family.Length > 0))
                    Text(palettes.contentContainer, family.Length == 0
                        ? "Other" : char.ToUpperInvariant(family[0]) + family.Substring(1),
                        "decor-colour-family");
                VisualElement grid = Box(palettes.contentContainer, "decor-colour-grid");
                // Each family's grid scans all palettes again and keeps those of this family that
                // are offered, so the swatches keep palette order within a family.
                for (int i = 0; i < look.Palettes.Count; i++)
                {
                    if (look.PaletteOrigins[i].Family != family || !look.Offers(i)) continue;
                    // The loop index is copied so each closure captures its own value rather than
                    // the shared loop variable.
                    int index = i;
                    // The button is made with an empty action, and the real click work is attached
                    // through clicked below.
                    Button swatch = Btn(grid, "", () => { }, "decor-colour-swatch");
                    swatch.name = $"{prefix}-{i}";
                    swatch.tooltip = ColourWords(look, i);
                    // The first colour fills the swatch, and a second colour, when present, is
                    // drawn as an accent box inside it.
                    swatch.style.backgroundColor = look.Palettes[i].Colors[0];
                    if (look.Palettes[i].Colors.Length > 1)
                        Box(swatch, "decor-swatch-accent").style.backgroundColor
                            = look.Palettes[i].Colors[1];
                    swatch.EnableInClassList("decor-swatch-chosen", i == chosen);
                    // A chosen swatch stays shown: it becomes the committed choice that leaving restores.
                    void Hold() => decorColourShow?.Invoke(index);
                    swatch.clicked += () =>
                    {
                        choose?.Invoke(index);
                        Feedback.Raise(Feedback.Kind.Selection);
                        Hold();
                    };
                    swatch.RegisterCallback<PointerEnterEvent>((PointerEnterEvent _) =>
                        show(index));
                    // Leaving a swatch restores the committed choice, undoing the hover preview.
                    swatch.RegisterCallback<PointerLeaveEvent>(
                        (PointerLeaveEvent _) => show(decorColourShown));
                    buttons.Add(swatch);
                }
            }
        }
        /// <summary>
        /// Builds the words from the palette's family and up to `most` of its origin niceties. For
        /// example, five niceties a to e with most 3 give "Green: a, b, c and 2 more"; with no
        /// niceties the result is the family alone.
        /// </summary>
        private static string ColourWords(DecorLooks.Look look, int palette, int most = 3)
        {
            string family = look.PaletteOrigins[palette].Family;
            string[] niceties = look.PaletteOrigins[palette].Varieties;
            if (niceties.Length == 0) return family;
            return family + ": " + string.Join(", ", niceties.Take(most))
                + (niceties.Length > most ? $" and {niceties.Length - most} more" : "");
        }

        /// <summary>The garden catalogue is open (its strip, its own page
        /// or the Frame 5 sheet).</summary>
        public bool DecorCatalogueOpen => decorStrip is { resolvedStyle: { display: not DisplayStyle.None } }
            && decorStrip.ClassListContains("decor-strip-on")
            || decorPage != null && pages.Contains(decorPage) || Frame5DecorSheetOpen;

        /// <summary>Opens the garden catalogue the way its tray button
        /// would (the capture harness); no-op while it is already open.</summary>
        public void OpenDecorCatalogueForTest()
        {
            // The check keeps a call while open from toggling the desktop strip shut.
            if (!DecorCatalogueOpen) OpenDecorCatalogue();
        }
        /// <summary>Closes it again.</summary>
        public void CloseDecorCatalogueForTest() => CloseDecorCatalogue();
        /// <summary>The group the open catalogue shows, the page's before the strip's; null when closed.</summary>
        public string DecorGroupForTest => DecorCatalogueOpen ? (decorPageView ?? decorStripView)?.Group : null;
        /// <summary>The capture harness's shortcut onto decor work: Decor
        /// mode with the strip asked open.</summary>
        private void EnterDecorForCapture()
        {
            controller.SetDecorMode(true);
            // Only the flag is set here, so the strip appears at the next ShowDecorStrip call.
            decorStripOpen = true;
        }
        /// <summary>The catalogue's groups, in the order the panel leads with them.</summary>
        public IEnumerable<string> DecorCatalogueGroups => DecorGroupsListed();

        /// <summary>How many tiles the catalogue lists: one per look, a
        /// plant look one per seedling in hand.</summary>
        public int DecorTileCount
        {
            // Each listed look in a listed group counts once, except plant looks, which count once
            // per named seedling. For example, three other looks and one plant look with four
            // seedlings make 7 tiles.
            get
            {
                List<string> groups = DecorGroupsListed();
                int seedlings = DecorSeedlings().Count;
                return DecorLooks.Ordered.Where(
                    (DecorLooks.Look look) => groups.Contains(look.Group)
                        && DecorLooks.Listed(look)).Sum(
                    (DecorLooks.Look look) => DecorPlantLook(look) ? seedlings : 1);
            }
        }

        /// <summary>The tray's height with the catalogue strip added while
        /// decorating; the strip's last measured height stays while it is
        /// hidden.</summary>
        private float DecorTrayHeight(float natural)
        {
            // On touch, outside decor mode or before the strip exists, the tray keeps its natural
            // height.
            if (touchActive || controller == null || !controller.DecorMode
                || decorStrip == null) return natural;
            float visible = decorStrip.resolvedStyle.display != DisplayStyle.None
                ? (decorStrip.layout.height
                    + decorStrip.resolvedStyle.marginBottom)
                : 0f;
            // The last visible height is kept, so the tray does not shrink while the strip is
            // hidden. For example, natural 80 plus a strip of 120 and margin 8 gives 208, and it
            // stays 208 after hiding.
            if (visible > 0f) decorStripHeight = visible;
            return natural + decorStripHeight;
        }

        /// <summary>The catalogue strip's own height while it is shown,
        /// else zero.</summary>
        private float DecorCatalogueShownHeight =>
            touchActive || decorStrip == null || !decorStrip.ClassListContains("decor-strip-on")
            || !(decorStrip.layout.height > 0f) ? 0f
            : decorStrip.layout.height + decorStrip.resolvedStyle.marginBottom;
        /// <summary>The tray's measured height cap, for the capture's report.</summary>
        public float TrayCapForTest => Resized("tray")?.Cap ?? 1f;

        /// <summary>A tile's own name: a long name loses its bracketed
        /// part - "Sweet myrrh (Myrrhis odorata)" is Sweet myrrh.</summary>
        internal static string DecorTileName(string name)
        {
            // The cut needs a name longer than 26 characters and a bracket with text before it, so
            // a short name keeps its bracket and one starting with " (" stays whole.
            int paren = name.IndexOf(" (", StringComparison.Ordinal);
            return name.Length > 26 && paren > 0 ? name[..paren] : name;
        }

        private void OpenDecorCatalogue()
        {
            // With Frame 5 the sheet is only opened, never toggled. Any editing switches to the
            // Place tool first so the sheet opens ready to place.
            if (Frame5DecorOn)
            {
                if (fr5DecorSheetShown) return;
                Feedback.Raise(Feedback.Kind.Selection);
                if (controller.DecorEditing)
                    controller.SetDecorTool(DecorTool.Place);
                ShowFrame5DecorSheet(true);
                return;
            }
            // Outside Frame 5 the catalogue does not open while editing.
            if (controller.DecorEditing) return;
            Feedback.Raise(Feedback.Kind.Selection);
            if (touchActive)
            {
                TouchPage page = decorPage = NewPage(
                    "decor-catalogue", "Catalogue", "Back to the field", null);
                page.Root.AddToClassList("decor-catalogue-page");
                // The page's own body is hidden and the catalogue fills a separate content box on
                // the page root.
                page.Body.style.display = DisplayStyle.None;
                VisualElement content = Box(page.Root, "decor-page-content");
                decorPageView = new DecorCatalogueView
                    { Close = () => ClosePage(page), Fit = true };
                FillDecorCatalogue(content, decorPageView);
                page.Closed = () =>
                {
                    // The fields are cleared only if they still refer to this page, so a newer
                    // page opened meanwhile is not lost.
                    if (decorPage == page) { decorPage = null; decorPageView = null; }
                };
                UiFonts.Apply(page.Root);
                OpenPage(page);
                return;
            }
            // An open colour or wall height panel yields to the catalogue.
            if (decorColourStrip != null || decorWallHeightStrip != null)
            {
                CloseColourPage();
                CloseDecorWallHeightStrip();
                decorStripOpen = true;
                ShowDecorStrip();
                return;
            }
            decorStripOpen = !decorStripOpen;
            ShowDecorStrip();
        }
        /// <summary>
        /// Returns true only when it actually closed something, so a caller can tell whether the
        /// press was used.
        /// </summary>
        private bool CloseDecorCatalogue()
        {
            if (Frame5DecorOn)
            {
                if (!fr5DecorSheetShown) return false;
                ShowFrame5DecorSheet(false);
                Feedback.Raise(Feedback.Kind.Selection);
                return true;
            }
            // Touch pages close through their own page stack; a strip that is already closed, or
            // held open while editing, is left alone.
            if (touchActive || !decorStripOpen || controller.DecorEditing) return false;
            decorStripOpen = false;
            ShowDecorStrip();
            return true;
        }

        /// <summary>Shows the catalogue strip while decorating on desktop,
        /// asked open and not editing, unless a colour or wall height panel
        /// holds its place.</summary>
        private void ShowDecorStrip()
        {
            if (decorStrip == null) return;
            bool shown = decorShown && !touchActive && !controller.DecorEditing
                && decorStripOpen && decorColourStrip == null
                && decorWallHeightStrip == null;
            // The strip's tiles are built the first time it shows and are then kept, not rebuilt
            // on each showing.
            if (shown && decorStripView == null)
            {
                // Filled on first showing.
                decorStripView = new DecorCatalogueView();
                FillDecorCatalogue(decorStrip, decorStripView);
                UiFonts.Apply(decorStrip);
            }
            Show(decorStrip, shown);
            // Panel scales are reapplied only when the on state actually flips, not on every call.
            bool changed = decorStrip.ClassListContains("decor-strip-on") != shown;
            decorStrip.EnableInClassList("decor-strip-on", shown);
            if (changed) ApplyPanelScales();
            decorItemButton?.EnableInClassList("decor-item-open", shown);
            // The status is placed again on every call, since the strip's presence shifts it.
            PlaceDecorStatus();
        }
        /// <summary>
        /// Groups keep the order of DecorLooks.Groups. A group is listed when at least one listed
        /// look belongs to it, and plant looks count only while seedlings are in hand.
        /// </summary>
        private List<string> DecorGroupsListed()
        {
            bool seedlings = DecorSeedlings().Count > 0;
            // Without seedlings in hand, plant looks list no group.
            return DecorLooks.Groups.Where((string group) =>
                DecorLooks.Ordered.Any((DecorLooks.Look look) => look.Group == group
                    && DecorLooks.Listed(look) && (seedlings || !DecorPlantLook(look)))).ToList();
        }

        /// <summary>Whether a look is a plant, by its registered kind.</summary>
        private static bool DecorPlantLook(DecorLooks.Look look) =>
            look != null && look.Id != null && Decor.Catalog.TryGetValue(look.Id, out Decor.Entry entry)
            && entry.IsPlant;

        /// <summary>The plants tab's tiles, one per named seedling in hand.</summary>
        private List<(string Species, string Name)> DecorSeedlings()
        {
            // No plant item, or one whose look is not listed, gives no seedlings at all; otherwise
            // every named carried item becomes a tile, in carried order.
            string chosen = SiteController.DecorPlantItem;
            if (chosen == null || !DecorLooks.Listed(DecorLooks.LookOf(chosen)))
                return new List<(string, string)>();
            return (current ?? ViewModel()).Carried
                .Where((CarriedView carried) => !carried.Unnamed)
                .Select((CarriedView carried) => (carried.Species, carried.Name))
                .ToList();
        }

        /// <summary>Whether the named seedlings in hand differ from those
        /// last shown; when they do, they become the ones shown.</summary>
        private bool DecorSeedlingsChanged()
        {
            // The seedlings are compared pairwise, in order, with the cached list. For example,
            // cached [(a,x),(b,y)] against a hand now holding only (a,x) ends with index 1, not 2,
            // so the result is changed.
            bool same = true;
            int index = 0;
            string chosen = SiteController.DecorPlantItem;
            if (chosen != null && DecorLooks.Listed(DecorLooks.LookOf(chosen)))
                foreach (CarriedView carried in (current ?? ViewModel()).Carried)
                    if (!carried.Unnamed)
                    {
                        if (index >= decorSeedlingsShown.Count
                            || decorSeedlingsShown[index].Item1 != carried.Species
                            || decorSeedlingsShown[index].Item2 != carried.Name)
                        { same = false; break; }
                        index++;
                    }
            // When nothing differs the cache is left alone. Otherwise it is replaced, so a second
            // call with the same hand returns false.
            if (same && index == decorSeedlingsShown.Count) return false;
            decorSeedlingsShown = DecorSeedlings();
            return true;
        }

        /// <summary>Refills the catalogue's own panel for a new roster, on
        /// the same tab when its group survives (else its first).</summary>
        private void RefillDecorCatalogue(DecorCatalogueView view)
        {
            // A view with no parent was never filled, so there is nothing to refill.
            if (view.Parent == null) return;
            string was = view.Group;
            view.Parent.Clear();
            // The tab map is cleared along with the children, so the refill builds it from
            // scratch.
            view.Tabs.Clear();
            FillDecorCatalogue(view.Parent, view);
            // The earlier tab comes back only when the refill showed a different one and that
            // group still has a tab.
            if (was != null && was != view.Group && view.Tabs.ContainsKey(was))
                ShowDecorTab(view, was);
            UiFonts.Apply(view.Parent);
        }

        /// <summary>How many of a plant kind are in hand: its seedlings,
        /// announced beside it.</summary>
        private long DecorSeedCount(string species) =>
            (current ?? ViewModel()).Carried
                .FirstOrDefault((CarriedView carried) => carried.Species == species)?.Seeds
            ?? 0;

        /// <summary>The picture a plant tile shows: the look's own picture,
        /// loaded from Resources.</summary>
        private static Texture2D DecorSpeciesPicture(
            DecorLooks.Look look, string species)
        {
            // A look with no picture path gives null; Resources.Load also returns null when no
            // asset is found at the path.
            if (look.Picture == null) return null;
            return Resources.Load<Texture2D>(look.Picture);
        }

        /// <summary>One tab's word: a group's first word.</summary>
        private static string DecorTabWord(string group) =>
            group.Split(' ')[0];
    }
}

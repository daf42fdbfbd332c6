/*
 * Runs the planet screen's interface as three UI Toolkit panels: a base panel (order 5) with
 * markers, outlines and the two cards, a banner panel (order 11) and a travel-cover panel (order
 * 20). Attach creates the component and runs Build, and nothing else works before that. Each
 * frame, Update recomposes the banners and applies the surface registry's show/hide decisions. In
 * globe mode it also places the cards, projects and clusters the markers, places the labels and
 * runs tooltips. Cards, menus and notes are registered as surfaces, so the shared registry decides
 * what shows; the `face` field picks which list the card holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Globe
{
    public sealed partial class GlobeHud : MonoBehaviour
    {
        GameDirector director;
        UIDocument document;
        VisualElement root;
        VisualElement upperRoot;
        VisualElement coverRoot;
        VisualElement layout;
        VisualElement markers;
        VisualElement intro;
        VisualElement loading;
        /// <summary>
        /// Owned by the cover: SetCover resets its shots when a load starts and feeds it the load
        /// share under a per-load key.
        /// </summary>
        Torlavex.Play.LoadingBar loadingBar;
        Torlavex.Play.LoadingPicture coverPicture;
        Torlavex.Play.LoadingCritters coverCritters;
        Label coverTitle;
        /// <summary>
        /// The picture entry picked when the current load began; SetCover keeps passing it until
        /// the next load picks another.
        /// </summary>
        string coverEntry;
        VisualElement coverBrand;
        /// <summary>
        /// Counts the loads begun. SetCover builds the bar key "travel-" + covers from it, so each
        /// load gets its own key.
        /// </summary>
        int covers;
        /// <summary>
        /// Mirrors the loadingProject flag of the last SetCover call. A false-to-true change marks
        /// the start of a new load.
        /// </summary>
        bool coverLoading;
        Label serverBanner;
        /// <summary>
        /// One of the banner's three independent sources; RefreshServerBanner joins it with the
        /// failure ledger and the travel notice.
        /// </summary>
        string serverBannerText;
        /// <summary>
        /// The short-lived notice, already trimmed, or null. travelNoticeUntil holds its deadline
        /// in unscaled seconds.
        /// </summary>
        string travelNoticeText;
        Label pendingProblem;
        ScrollView picker;
        ScrollView introScroll;
        Label facts;
        Label terrain;
        Label coordinates;
        Label heading;
        Label tooltipLabel;
        Label loadingStep;
        Button cancel;
        Button travel;
        Button tutorials;
        /// <summary>
        /// The frame on which SetMode entered globe mode. ApplyIntro is held back until frameCount
        /// exceeds this by more than one.
        /// </summary>
        int globeShownFrame;
        /// <summary>
        /// The element whose tooltip is pending or shown. A change restarts the delay held in
        /// tooltipAt (0.7 s after the change).
        /// </summary>
        VisualElement tooltipTarget;
        float tooltipAt;
        /// <summary>
        /// A zero-width vertical span beside the pointer, frozen when the tooltip appears;
        /// PlaceTooltip places the label against it.
        /// </summary>
        Rect tooltipFrom;
        const float StripePeriod = 15.556349f;
        VisualElement outlineLayer;
        VisualElement listCard;
        Label listTitle;
        Label listReadinessHead;
        Label listMoreHead;
        Button listBack;
        const float CardShare = 0.3f;
        const float CentreClear = 48f;
        public const float CardCentreClear = 48f;
        /// <summary>
        /// On desktop the card's top may never rise above the top safe-area inset plus this bar
        /// height (see PlaceCard).
        /// </summary>
        const float DesktopTopBar = 64f;
        const int TutorialRows = 2;
        (Vector2 area, float bottom, float minYTop, float left, bool touch, bool phoneSizes,
            float naturalHeight, IReadOnlyList<FrameOutline.Section> obstacles) cardPlacedFor;
        /// <summary>
        /// The ledger key for a failed tutorial start. It is cleared on destroy, when leaving globe
        /// mode and before each new start, so a stale line never stays.
        /// </summary>
        public const string TutorialStartFailureKey = "globe-tutorial:start";
        const float CardHeightShare = 0.72f;
        /// <summary>
        /// Put on a ⋯ button and on its row while that row's menu is open (see SetRowMenuLit). It
        /// is public so other interfaces can use the same class.
        /// </summary>
        public const string RowMenuOpenClass = "row-menu-open";
        /// <summary>
        /// The site the load note currently speaks for, or null while the note is hidden. The
        /// note's buttons do nothing while it is null.
        /// </summary>
        string loadNoteSite;
        /// <summary>
        /// The site whose row menu is open. A second press on the same row's ⋯ compares against it
        /// and closes the menu.
        /// </summary>
        string rowMenuSite;
        /// <summary>
        /// A request to scroll the load note into view. ScrollLoadNoteIntoView honours it only once
        /// the note and the scroll viewport have real heights.
        /// </summary>
        bool loadNoteScrollPending;
        const float RowMenuWidth = 180f;
        /// <summary>
        /// Handles returned by Surfaces.Register in RegisterSurfaces. bannerSurface stays null
        /// until then, which ApplySurfaces uses as its "not built yet" guard.
        /// </summary>
        Surface introSurface;
        Surface pickerSurface;
        Surface rowMenuSurface;
        Surface bannerSurface;
        Surface pendingSurface;
        /// <summary>
        /// Read by the Wanted callbacks of the banner and pending surfaces; the registry then
        /// decides whether each actually shows.
        /// </summary>
        bool bannerWanted;
        bool pendingWanted;
        (bool touch, bool tablet)? surfaceLayout;
        VisualElement updateNotice;
        Label updateNoticeText;
        /// <summary>
        /// The last pending notice seen. RefreshUpdateNotice rewrites the text only when
        /// DesktopUpdate.Pending differs from it.
        /// </summary>
        DesktopUpdate.Notice updateNoticeShown;
        bool updateNoticeWanted;

        /// <summary>
        /// Exposed so other code can drive or inspect the cover's picture and critters; both exist
        /// only after Build.
        /// </summary>
        public Torlavex.Play.LoadingPicture CoverPicture { get { return coverPicture; } }
        public Torlavex.Play.LoadingCritters CoverCritters { get { return coverCritters; } }
        public bool CoverLoading { get { return coverLoading; } }
        /// <summary>
        /// Null before Build has created the title label.
        /// </summary>
        public string CoverTitle { get { return coverTitle?.text; } }

        // The persistent banner that stays while idle on the planet, for
        // network or local-file problems.
        public void SetServerBanner(string text) { serverBannerText = text; RefreshServerBanner(); }

        // A short-lived notice on the same banner: the immediate cause of a
        // failed start, or the feedback behind a reset.
        public const float TravelNoticeSeconds = 4f;
        /// <summary>
        /// Whitespace-only or null text clears the notice: the deadline becomes negative infinity.
        /// The duration is floored at 0.1 s, so a zero or negative value still shows briefly. For
        /// example, at unscaled time 10 with the default 4 s, the notice lasts until 14.
        /// </summary>
        public void ShowTravelNotice(string text, float seconds = TravelNoticeSeconds)
        {
            // Trimming here means the exclusion in FormatPlayFailures and the duplicate check
            // compare the same text that is displayed.
            var value = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            travelNoticeText = value;
            travelNoticeUntil = value != null
                ? Time.unscaledTime + Mathf.Max(0.1f, seconds) : float.NegativeInfinity;
            // Recomposes at once, so the notice replaces any earlier one on screen in the same
            // frame.
            RefreshServerBanner();
        }

        // Clears the travel notice: the start failed, the flight is gone, the
        // world server is back.
        public void ClearTravelNotice()
        {
            // A repaint is only needed when a notice was actually showing or the failure ledger
            // moved since the last composition.
            var changed = travelNoticeText != null;
            travelNoticeText = null;
            travelNoticeUntil = float.NegativeInfinity;
            // Update also checks the ledger version, but refreshing here keeps a clear and a
            // ledger change from showing up one frame apart.
            if (changed || FailureNotice.Version != failureNoticeVersion) RefreshServerBanner();
        }

        // The travel notice text, for tests and capture aids.
        public string TravelNotice { get { return travelNoticeText; } }

        // The notice goes at its deadline, however the clock got there
        // (frames, or a test advancing the time).
        public void TickTravelNoticeForTest(float now) { TickTravelNotice(now); }
        /// <summary>
        /// Works from any time value, so a test can jump past the deadline without running frames.
        /// It only clears once the time is at or after the deadline.
        /// </summary>
        void TickTravelNotice(float now)
        {
            if (travelNoticeText != null && now >= travelNoticeUntil) ClearTravelNotice();
        }

        /// <summary>
        /// Drops both travel failure keys and the notice together, so no trace of a failed start
        /// survives when leaving the planet.
        /// </summary>
        void ClearTravelStartFailure()
        {
            FailureNotice.Clear("globe-travel");
            FailureNotice.Clear("globe-travel:busy");
            ClearTravelNotice();
        }

        // Whether a multi-line text carries a line exactly, without rebuilding
        // either string (this runs every frame).
        static bool ContainsLine(string multiline, string line)
        {
            // Empty input on either side never matches. An empty line cannot be found even in text
            // with blank lines.
            if (string.IsNullOrEmpty(multiline) || string.IsNullOrEmpty(line)) return false;
            int i = 0;
            // The loop runs with i equal to the length as well, so text ending in '\n' yields one
            // final empty segment, which a non-empty line never matches.
            while (i <= multiline.Length)
            {
                int j = multiline.IndexOf('\n', i);
                // The segment runs to the next '\n', or to the end for the last line. For "a\nbc"
                // and "bc": the first segment has length 1 and fails, then i=2 finds no '\n', so
                // length 2 is compared and matches.
                int len = j < 0 ? multiline.Length - i : j - i;
                if (len == line.Length
                    && string.CompareOrdinal(multiline, i, line, 0, len) == 0) return true;
                if (j < 0) break;
                i = j + 1;
            }
            return false;
        }

        // The pending failure reports for the planet, capped at three lines.
        // The line shown as the travel notice is excluded by its text, never
        // by key.
        static string FormatPlayFailures(string excludedLine)
        {
            // With nothing to exclude, the ledger's own formatter does the capping.
            if (string.IsNullOrEmpty(excludedLine))
                return FailureNotice.Format(FailureNotice.Surface.Play, 3);
            // When the Play surface shows peripheral entries, every entry qualifies; otherwise
            // only player-affecting ones do.
            var peripheral = FailureNotice.ShowsPeripheral(FailureNotice.Surface.Play);
            var all = FailureNotice.Snapshot();
            var lines = new List<string>(all.Count);
            foreach (var entry in all)
                if ((peripheral || entry.PlayerAffecting)
                    && !string.Equals(entry.Text, excludedLine, StringComparison.Ordinal))
                    lines.Add(entry.Text);
            if (lines.Count == 0) return "";
            // Example: five qualifying lines give three shown, joined by newlines, followed by "+2
            // more".
            var shown = Math.Min(lines.Count, 3);
            var hidden = lines.Count - shown;
            if (shown == 1 && hidden == 0) return lines[0];
            var result = string.Join("\n", lines.GetRange(0, shown));
            if (hidden > 0) result += string.Format("\n+{0} more", hidden);
            return result;
        }

        // Composes the banner from independent sources: the server banner
        // string, the failure ledger and the travel notice, so one never
        // erases another. The failure lines come from the ledger at render
        // time, so clearing the ledger clears them here too.
        void RefreshServerBanner()
        {
            // Before Build has created the label there is nothing to paint; Build calls this again
            // at its end.
            if (serverBanner == null) return;
            // Recording the version painted lets Update detect a later ledger change with one
            // integer comparison.
            failureNoticeVersion = FailureNotice.Version;
            // The travel notice's text is left out of the failure lines here because it is
            // appended on its own below, so it never appears twice.
            var failure = FormatPlayFailures(travelNoticeText);
            string combined = "";
            void AppendLine(string part)
            {
                if (string.IsNullOrEmpty(part)) return;
                // A part already present as a whole line is skipped; for example, a server banner
                // equal to a failure line shows once.
                if (ContainsLine(combined, part)) return;
                combined = combined.Length == 0 ? part : combined + "\n" + part;
            }
            // Fixed order: the persistent banner first, then the ledger's lines, then the short
            // notice last.
            AppendLine(serverBannerText);
            AppendLine(failure);
            AppendLine(travelNoticeText);
            serverBanner.text = combined;
            // An empty composition means no banner. The registry hides it through the surface's
            // Wanted callback rather than here.
            bannerWanted = combined.Length > 0;
            ApplySurfaces();
        }

        // What the player can read right now, for tests and capture aids.
        public string ServerBanner
        {
            get
            {
                // Reports null while hidden, so callers see exactly what the player sees, not the
                // stale label text.
                if (serverBanner == null || serverBanner.ClassListContains("hidden")) return null;
                return serverBanner.text;
            }
        }

        // A stale persisted state blocking a first travel; null clears it.
        // Kept separate from <see cref="SetServerBanner"/> so clearing it can
        // never erase an unrelated server banner or the failure notice.
        public void SetPendingProblem(string text)
        {
            // Calls before Build are ignored rather than remembered.
            if (pendingProblem == null) return;
            pendingProblem.text = text ?? "";
            // Only null clears the problem; an empty string still counts as wanted and keeps an
            // empty note shown.
            pendingWanted = text != null;
            ApplySurfaces();
        }

        // What the player can read right now, for tests and capture aids.
        public string PendingProblem
        {
            get
            {
                if (pendingProblem == null || pendingProblem.ClassListContains("hidden")) return null;
                return pendingProblem.text;
            }
        }

        /// <summary>
        /// The base panel's settings; TouchFreeArea, MenuFloor, PlaceCard and PlaceRowMenu read its
        /// scale for the safe-area insets.
        /// </summary>
        public PanelSettings Panel { get; private set; }

        /// <summary>
        /// The director must be set before Build, because Build reads the globe's projects and
        /// wires buttons to director methods.
        /// </summary>
        public static GlobeHud Attach(GameDirector director)
        {
            var hud = new GameObject("Planetary interface").AddComponent<GlobeHud>();
            hud.director = director;
            hud.Build();
            return hud;
        }

        void Build()
        {
            // The base panel; the two layers below use separate documents with higher sorting
            // orders, so banners sit above it and the cover above everything.
            Panel = NewPanel(5);
            document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = Panel;
            root = Prepare(document.rootVisualElement);
            upperRoot = Layer("Planetary interface · banners", 11);
            coverRoot = Layer("Planetary interface · travel cover", 20);
            // One texture, shared by every unavailable marker pill and every all-unavailable
            // cluster.
            pinStripes = Stripes(new Color32(113, 134, 128, 69));
            markers = Box(root, "project-navigation");
            // The outline layer lives inside the markers box, so hiding or fading the markers
            // hides and fades the outlines with them.
            outlineLayer = Box(markers, "project-outlines");
            outlineLayer.style.position = Position.Absolute;
            outlineLayer.style.left = 0f;
            outlineLayer.style.top = 0f;
            outlineLayer.style.right = 0f;
            outlineLayer.style.bottom = 0f;
            // It draws from the outlines list that UpdateMarkers rebuilds each frame and then
            // marks dirty.
            outlineLayer.generateVisualContent += DrawOutlines;
            layout = Box(root, "globe-layer");
            intro = Box(layout, "intro-card", "planet-card", "glass");
            // Scrollbars are hidden and touch scrolling is clamped, so the landing card scrolls
            // without overshoot or visible bars.
            introScroll = new ScrollView(ScrollViewMode.Vertical)
            {
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped
            };
            introScroll.AddToClassList("intro-scroll");
            intro.Add(introScroll);
            Text(introScroll, "ONE EARTH · ONE RESTORATION AT A TIME", "eyebrow", "w8");
            heading = Text(introScroll, "<line-height=0.98em>Bring native forests back.", "intro-heading", "w8");
            var factsRow = Box(introScroll, "intro-facts");
            facts = Text(factsRow, "", "intro-fact");
            terrain = Text(factsRow, "", "intro-fact");
            // The button's own text stays empty; its label and arrow are separate child labels
            // added below.
            travel = Button(introScroll, "", TogglePicker, "primary-button");
            var gradient = VectorIcon.Gradient(new Color32(120, 187, 99, 255), new Color32(63, 139, 92, 255), 120f, 64);
            var brighter = VectorIcon.Gradient(new Color32(130, 202, 107, 255), new Color32(68, 150, 99, 255), 120f, 64);
            travel.style.backgroundImage = gradient;
            // Hovering swaps to the brighter gradient and leaving restores the normal one; both
            // textures are built once here.
            travel.RegisterCallback<PointerEnterEvent>(_ => travel.style.backgroundImage = brighter);
            travel.RegisterCallback<PointerLeaveEvent>(_ => travel.style.backgroundImage = gradient);
            Text(travel, "Explore projects", "w8");
            Text(travel, "→", "w8");
            // Builds the load note inside the scroll between the explore and tutorials buttons,
            // and also creates the row menu that RegisterSurfaces needs.
            BuildStartOver();
            tutorials = Button(introScroll, "Tutorials", OpenTutorialsCard, "secondary-button", "tutorials-button");
            tutorials.tooltip = "Tutorials: short levels that teach the game";
            // RefreshTutorials repeats this check when the gate changes later.
            Show(tutorials, TutorialGate.Open);
            Button(introScroll, "Reset north up", () => director.GlobeInput.NorthUp(), "secondary-button");
            coordinates = Text(introScroll, "", "intro-coordinates");
            // The markers present at build time; RefreshProjects keeps the list in step with later
            // catalog changes.
            foreach (var project in director.Globe.Data.projects)
                AddPin(project);
            serverBanner = Text(upperRoot, "", "server-banner", "w7");
            serverBanner.name = "server-banner";
            // Rich text is off, so failure and server text is shown literally, whatever tags it
            // carries.
            serverBanner.enableRichText = false;
            Show(serverBanner, false);
            pendingProblem = Text(upperRoot, "", "server-banner", "pending-problem", "w7");
            pendingProblem.name = "pending-problem";
            pendingProblem.enableRichText = false;
            Show(pendingProblem, false);
            tooltipLabel = Text(upperRoot, "", "globe-tooltip");
            // The label's size is only known after layout, so it is placed again whenever its
            // geometry changes.
            tooltipLabel.RegisterCallback<GeometryChangedEvent>(_ => PlaceTooltip());
            Show(tooltipLabel, false);
            BuildListCard();
            // The cover starts hidden; SetCover is the only place that shows it.
            loading = Box(coverRoot, "transition-overlay", "hidden");
            coverPicture = new Torlavex.Play.LoadingPicture();
            loading.Add(coverPicture);
            coverCritters = new Torlavex.Play.LoadingCritters();
            loading.Add(coverCritters);
            coverBrand = Box(loading, "descent-brand");
            // The picture is handed the brand card so it can style it along with itself.
            coverPicture.Card = coverBrand;
            var mark = Box(coverBrand, "brand-mark", "descent-mark");
            mark.style.backgroundImage = VectorIcon.Gradient(new Color32(144, 209, 107, 255), new Color32(45, 118, 84, 255), 145f, 64);
            Text(mark, "T", "w8");
            Text(coverBrand, "CYLENEX", "descent-small");
            coverTitle = Text(coverBrand, CoverTitleFor(null), "descent-text", "w5");
            loadingStep = Text(coverBrand, "", "descent-step");
            loadingBar = new Torlavex.Play.LoadingBar(coverBrand);
            // Visible only while a project loads (see SetCover).
            cancel = Button(coverBrand, "Return to orbit", director.CancelEntry, "descent-cancel");
            // The picking pass walks the whole base tree, including the list card that starts slid
            // away, so the next line sets that card back to ignoring the pointer.
            SetPicking(root);
            listCard.Query<VisualElement>().ForEach(element => element.pickingMode = PickingMode.Ignore);
            SetPicking(upperRoot);
            // The update notice is created after the upper layer's picking pass, so that pass does
            // not touch it.
            BuildUpdateNotice();
            SetPicking(coverRoot);
            UiFonts.Apply(root);
            UiFonts.Apply(upperRoot);
            UiFonts.Apply(coverRoot);
            // Registration needs the intro card, list card, row menu and both banners, which all
            // exist by this point.
            RegisterSurfaces();
            // The first composition also sets failureNoticeVersion, so the first Update does not
            // recompose again.
            RefreshServerBanner();
        }

        PanelSettings NewPanel(int order)
        {
            // Each panel gets its own settings asset with the shared theme, constant pixel size at
            // the layout's scale, and the given sorting order.
            var settings = ScriptableObject.CreateInstance<PanelSettings>();
            settings.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/TorlavexTheme");
            settings.scaleMode = PanelScaleMode.ConstantPixelSize;
            settings.scale = InterfaceLayout.Scale();
            settings.sortingOrder = order;
            settings.forceGammaRendering = true;
            FixedCanvas.AdoptPanel(settings);
            return settings;
        }

        /// <summary>
        /// Common setup for all three panel roots.
        /// </summary>
        static VisualElement Prepare(VisualElement panelRoot)
        {
            UiClicks.Watch(panelRoot);
            panelRoot.styleSheets.Add(Resources.Load<StyleSheet>("UI/Hud"));
            panelRoot.styleSheets.Add(Resources.Load<StyleSheet>("UI/Globe"));
            UiPalette.Attach(panelRoot);
            // The phone sheet is added after the others, so its rules follow theirs in the
            // cascade.
            panelRoot.styleSheets.Add(Resources.Load<StyleSheet>("UI/Phone"));
            panelRoot.style.unityFontDefinition = UiFonts.Regular;
            // The root itself ignores the pointer, so presses on empty areas reach the globe.
            panelRoot.pickingMode = PickingMode.Ignore;
            TouchGlide.EndAtEdges(panelRoot);
            return panelRoot;
        }

        /// <summary>
        /// Clears the ledger keys this interface reports under, so their lines do not outlive it on
        /// other screens.
        /// </summary>
        void OnDestroy()
        {
            FailureNotice.Clear(TutorialStartFailureKey);
            FailureNotice.Clear("globe-travel");
            FailureNotice.Clear("globe-travel:busy");
            travelNoticeText = null;
            travelNoticeUntil = float.NegativeInfinity;
            Surfaces.Unregister(this);
            // Stops the cover's animations before its layers go.
            coverCritters?.Show(false, 0f, null);
            coverPicture?.Show(null, 0f);
            // The layer objects are separate root GameObjects made by Layer, not children of this
            // one, so they are destroyed here.
            foreach (var layerObject in layerObjects)
                if (layerObject != null) Destroy(layerObject);
        }

        /// <summary>
        /// Creates one extra panel as its own GameObject. Its settings are listed in OverlayPanels
        /// and the object in layerObjects for OnDestroy.
        /// </summary>
        VisualElement Layer(string name, int order)
        {
            var layerObject = new GameObject(name);
            layerObjects.Add(layerObject);
            var layerDocument = layerObject.AddComponent<UIDocument>();
            layerDocument.panelSettings = NewPanel(order);
            OverlayPanels.Add(layerDocument.panelSettings);
            return Prepare(layerDocument.rootVisualElement);
        }

        // Diagonal stripes marking a project without ground access.
        static Texture2D Stripes(Color32 color)
        {
            // A 64×64 tile that repeats, so stripes continue seamlessly across any pill or cluster
            // size.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear
            };
            var clear = new Color32(color.r, color.g, color.b, 0);
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    // The diagonal coordinate is x − y + 64, since (64 − y − 0.5) flips the row
                    // index. It is scaled by StripePeriod and wrapped at 11, so each period holds
                    // one band and one gap.
                    var distance = (x + 0.5f + (64 - y - 0.5f)) / 64f * StripePeriod / 1.4142135f % 11f;
                    // Coverage is min(d+0.5, 4.5−d), with d−10.5 as a ramp near the wrap. For
                    // example, d=0 gives 0.5, d=2 gives 1, d=4.5 gives 0 and d=10.75 gives 0.25.
                    // The edges are therefore softened and join across the wrap.
                    var amount = Mathf.Clamp01(Mathf.Max(Mathf.Min(distance + 0.5f, 4.5f - distance), distance - 10.5f));
                    texture.SetPixel(x, y, Color32.Lerp(clear, color, amount));
                }
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// A null parent is allowed: the element is created with its classes but left unattached.
        /// </summary>
        static VisualElement Box(VisualElement parent, params string[] classes)
        {
            var element = new VisualElement();
            foreach (var name in classes) element.AddToClassList(name);
            parent?.Add(element);
            return element;
        }

        static Label Text(VisualElement parent, string text, params string[] classes)
        {
            var label = new Label(text);
            foreach (var name in classes) label.AddToClassList(name);
            parent?.Add(label);
            return label;
        }

        static Button Button(VisualElement parent, string text, Action click, params string[] classes)
        {
            var button = new Button(click) { text = text };
            foreach (var name in classes) button.AddToClassList(name);
            parent?.Add(button);
            return button;
        }

        /// <summary>
        /// Visibility here is only the "hidden" class. The test and capture getters read that same
        /// class to report what the player sees.
        /// </summary>
        static void Show(VisualElement element, bool visible)
        {
            element.EnableInClassList("hidden", !visible);
        }

        // Only controls, cards and overlays take the pointer; everything else
        // lets it through to the globe.
        static void SetPicking(VisualElement element)
        {
            // Scrollers are left exactly as they are, with their internal parts untouched.
            if (element is Scroller) return;
            // A toggle takes the pointer as a whole; its children are not walked.
            if (element is Toggle)
            {
                element.pickingMode = PickingMode.Position;
                return;
            }
            // A scroll view and its viewport must take the pointer to scroll. Its Children() are
            // its content rows, which get the usual rules.
            if (element is ScrollView scroll)
            {
                scroll.pickingMode = PickingMode.Position;
                scroll.contentViewport.pickingMode = PickingMode.Position;
                foreach (var child in scroll.Children()) SetPicking(child);
                return;
            }
            // Only buttons and the glass, cover and picker classes take the pointer; every other
            // element lets it through.
            element.pickingMode = element is UnityEngine.UIElements.Button || element.ClassListContains("glass")
                || element.ClassListContains("transition-overlay") || element.ClassListContains("project-picker")
                ? PickingMode.Position : PickingMode.Ignore;
            foreach (var child in element.Children()) SetPicking(child);
        }

        public bool PointerOverInterface(bool wheel = false)
        {
            var mouse = Mouse.current;
            // Without a mouse device this reports false.
            return mouse != null && PointerOverInterfaceAt(mouse.position.ReadValue(), wheel);
        }

        public bool PointerOverInterfaceAt(Vector2 screen, bool wheel = false)
        {
            // Flips y because screen positions count up from the bottom while panel picking counts
            // down from the top.
            VisualElement Picked(VisualElement panelRoot)
            {
                var panel = panelRoot?.panel;
                if (panel == null) return null;
                return panel.Pick(RuntimePanelUtils.ScreenToPanel(panel,
                    new Vector2(screen.x, Screen.height - screen.y)));
            }
            // Layers are checked topmost first: cover, banners, base. A hit on a panel root itself
            // counts as empty space.
            var cover = Picked(coverRoot);
            if (cover != null && cover != coverRoot) return true;
            var upper = Picked(upperRoot);
            if (upper != null && upper != upperRoot) return true;
            var picked = Picked(root);
            // The wheel still zooms the globe over the markers.
            if (picked != null && picked != root && (!wheel || !markers.Contains(picked))) return true;
            // Otherwise the site interface decides; without one the pointer counts as over
            // nothing.
            return director.SiteInterface?.InterfaceAt(screen) ?? false;
        }

        public bool DialogOpen
        {
            get { return director != null && director.SiteInterface != null && director.SiteInterface.DialogOpen; }
        }

        public void SetMode(GameDirector.Mode mode)
        {
            // Both the layout and the markers follow the mode. The tooltip is always hidden and
            // its target reset, so no stale tooltip survives a switch.
            var globe = mode == GameDirector.Mode.Globe;
            Show(layout, globe);
            Show(markers, globe);
            Show(tooltipLabel, false);
            tooltipTarget = null;
            // Leaving the globe closes the list, hides the intro at once and clears the tutorial
            // and travel failure lines.
            if (!globe)
            {
                ClosePicker();
                ShowIntro(false);
                ApplyIntro();
                ClearTutorialStartFailure();
                ClearTravelStartFailure();
                return;
            }
            ShowIntro(true);
            // Entering the globe only records the frame. Update applies the intro two frames
            // later, once layout has run.
            globeShownFrame = Time.frameCount;
        }

        /// <summary>
        /// Only records the wish; the intro surface's Wanted callback reads it and the registry
        /// decides.
        /// </summary>
        public void ShowIntro(bool visible) { introWanted = visible; }

        // Panels used by the cover/loading overlay rather than the base UI.
        public readonly List<PanelSettings> OverlayPanels = new List<PanelSettings>();
        // Whether the intro card may show.
        bool introWanted = true;
        readonly List<Marker> pins = new List<Marker>();
        /// <summary>
        /// Each entry is one parcel ring in panel pixels with its opacity; DrawOutlines strokes
        /// them.
        /// </summary>
        readonly List<(List<Vector2> rings, float opacity)> outlines = new List<(List<Vector2>, float)>();
        /// <summary>
        /// Index-parallel to groups: button i stands for groups[i]. Buttons are created as needed
        /// and never removed, only hidden.
        /// </summary>
        readonly List<Button> clusterButtons = new List<Button>();
        List<Group> groups = new List<Group>();
        /// <summary>
        /// The previous frame's label placements, passed back to MarkerLabels.Place and used to
        /// glide moved labels.
        /// </summary>
        List<(string id, Rect rect, Vector2 anchor)> labels = new List<(string, Rect, Vector2)>();
        readonly List<GameObject> layerObjects = new List<GameObject>();
        float projectRowHeight = 44f; // measured; the first rows set the floor
        float tutorialRowsHeight = 88f; // the two tutorial rows, measured
        /// <summary>
        /// Reset by RefreshProjects, then recounted in ListNaturalHeight.
        /// </summary>
        int playableCount = -1; // rows the list will hold; counted once
        float updateNoticeTop = float.NaN; // unset until first measured

        /// <summary>
        /// Adds the card's vertical padding and borders to the height and vertical margins of each
        /// shown, laid-out child except `skip`. The caller can then add the skipped scroll's
        /// content separately. Children not yet laid out add nothing, so early frames give a
        /// smaller height.
        /// </summary>
        static float Natural(VisualElement card, VisualElement skip)
        {
            var style = card.resolvedStyle;
            var height = style.paddingTop + style.paddingBottom + style.borderTopWidth + style.borderBottomWidth;
            for (var child = 0; child < card.childCount; child++)
            {
                var element = card[child];
                if (element == skip || element.resolvedStyle.display == DisplayStyle.None) continue;
                if (float.IsNaN(element.layout.height)) continue; // not laid out yet
                height += element.layout.height + element.resolvedStyle.marginTop + element.resolvedStyle.marginBottom;
            }
            return height;
        }

        /// <summary>
        /// Per-project state kept across frames: its elements, cached label width, animated name
        /// visibility and whether its parcel can be clicked.
        /// </summary>
        sealed class Marker
        {
            public GlobeData.Project project;
            public Button pin;
            public VisualElement stem, dot;
            public float labelWidth;
            public Vector2? labelPosition;
            /// <summary>
            /// nameAmount runs from 0 (name hidden) to 1 (name shown). nameFrom and nameStart, in
            /// milliseconds, are where its current fade began.
            /// </summary>
            public float nameAmount = -1f; // < 0: not yet seen by UpdateMarkers
            public float nameFrom, nameStart;
            public bool nameTarget;
            /// <summary>
            /// Recomputed every frame in UpdateMarkers; PickParcel only considers markers with this
            /// set.
            /// </summary>
            public bool parcelInteractive;
        }

        /// <summary>
        /// A cluster carried across frames by id. opacity fades between phases; started and
        /// duration are in milliseconds.
        /// </summary>
        sealed class Group
        {
            public string id;
            public List<Marker> members;
            public Vector2 position;
            public string phase; // in | steady | out
            public float opacity, fromOpacity, started, duration;
            /// <summary>
            /// True while the group is not fading out and is more than 0.3 opaque; it enables the
            /// cluster button and the group's pills.
            /// </summary>
            public bool interactive;
        }

        enum Face { Landing, Projects, Tutorials }

        // The area the touch layout leaves free of safe-area insets.
        public (Vector2 viewport, Rect boundary, List<Rect> holes)? TouchFreeArea()
        {
            // Returns null off the touch layout, outside globe mode, or before the root has a
            // size.
            if (!InterfaceLayout.Touch || director.Current != GameDirector.Mode.Globe) return null;
            var viewport = root.layout.size;
            if (viewport.x <= 0 || viewport.y <= 0) return null;
            var insets = InterfaceLayout.SafeInsets(Panel.scale);
            // The larger inset of each pair is used on both sides, so the free area stays centred.
            // For example, insets of 44 left and 0 right leave 44 off each side.
            var horizontal = Mathf.Max(insets.Left, insets.Right);
            var vertical = Mathf.Max(insets.Top, insets.Bottom);
            return (viewport, Rect.MinMaxRect(horizontal, vertical,
                viewport.x - horizontal, viewport.y - vertical), new List<Rect>());
        }

        // Shown face → the two cards: the landing card slides away left while
        // a list face shows, the list card slides away right while landing.
        void ApplyIntro()
        {
            // `landing` here is true when the registry does not show the intro surface; it is
            // passed to both cards as their hidden flag.
            var landing = !Surfaces.Shows(introSurface);
            SetCardFace(intro, landing, face != Face.Landing, "card-away-left");
            SetCardFace(listCard, landing, face == Face.Landing, "card-away-right");
        }

        // Moves the pair of classes every card shares: hidden, and slid away.
        // A card that is hidden or away takes no pointer input.
        static void SetCardFace(VisualElement card, bool hidden, bool away, string awayClass)
        {
            // Returns early when both classes already match, so the per-frame call from Update
            // does not walk the card's tree again.
            if (card == null
                || (card.ClassListContains("intro-hidden") == hidden
                    && card.ClassListContains(awayClass) == away)) return;
            card.EnableInClassList("intro-hidden", hidden);
            card.EnableInClassList(awayClass, away);
            if (hidden || away)
            {
                // A card out of sight must not catch presses meant for the globe.
                card.Query<VisualElement>().ForEach(element => element.pickingMode = PickingMode.Ignore);
            }
            else SetPicking(card);
        }

        // The loading cover and its cancel button: shown during a travel to a
        // site, and fading out while the destination's arrival settles.
        public void SetCover(bool active, bool loadingProject,
            float? share = null, string projectName = null)
        {
            // The cover shows while either flag is set; the opacity below decides how visible it
            // is.
            Show(loading, active || loadingProject);
            // The start of a new load: a fade still running is cut short by hiding the critters at
            // once, the load counter and bar shots reset, and a new picture entry is picked.
            if (loadingProject && !coverLoading)
            {
                if (loadingFade >= 0f) coverCritters.Show(false, 0f, null);
                covers++;
                loadingBar.ResetShots();
                // A fresh picture (or the plain page colour) for each load.
                coverEntry = Torlavex.Play.LoadingPicture.Next();
            }
            // The picture shows only while a load is in charge.
            var wanted = (loadingProject || (share.HasValue && active)) ? coverEntry : null;
            coverPicture.Show(wanted, Time.unscaledTime);
            coverCritters.Show(wanted == "plain", Time.unscaledTime, coverBrand);
            // Over a picture the wordmark takes its picture treatment.
            coverBrand.EnableInClassList("over-picture", coverPicture.Picture != null);
            Show(cancel, loadingProject);
            coverLoading = loadingProject;
            // A share updates the bar. Its key is given only while loading, so a finished load
            // does not start a new record.
            if (share.HasValue) loadingBar.Set(share.Value, Time.unscaledTime,
                loadingProject ? "travel-" + covers : null);
            // While loading, the cover is fully opaque, any fade is reset, and the title and step
            // text track the current load.
            if (loadingProject)
            {
                loadingFade = -1f;
                loading.style.opacity = 1f;
                coverTitle.text = CoverTitleFor(projectName);
                loadingStep.text = LoadingStatus.Step ?? "";
                return;
            }
            // With no share or the cover inactive, it disappears at once instead of fading.
            if (!share.HasValue || !active)
            {
                loadingFade = -1f;
                loading.style.opacity = 0f;
                return;
            }
            // The fade grows by one frame's unscaled time per call, so it depends on SetCover
            // being called every frame while settling.
            loadingFade = loadingFade < 0f ? 0f : loadingFade + Time.unscaledDeltaTime;
            // The picture and its critters start fading the same instant the
            // cover does.
            if (loadingFade == 0f)
            {
                coverCritters.FadeOut(0.3f);
                coverPicture.FadeOut(0.3f);
            }
            // The fade lasts 0.3 s. For example, 0.15 s after it began the cover is at 0.5
            // opacity, and at 0.3 s or later it is at 0.
            loading.style.opacity = Mathf.Clamp01(1f - loadingFade / 0.3f);
        }

        // The cover's title names the project being loaded; before any name
        // is known the literal stands.
        public static string CoverTitleFor(string projectName)
        {
            // For example, "Mill Creek" gives "Loading Mill Creek…", while null, empty or blank
            // gives "Loading project…".
            return string.IsNullOrWhiteSpace(projectName) ? "Loading project…"
                : "Loading " + projectName + "…";
        }

        Face face = Face.Landing;

        /// <summary>
        /// The projects face counts as the picker. CardListOpen covers either list face.
        /// </summary>
        bool PickerOpen { get { return face == Face.Projects; } }
        bool CardListOpen { get { return face != Face.Landing; } }

        // Landing's explore control: opens the projects face and folds it
        // back.
        void TogglePicker()
        {
            // Each card control calls Interrupt on the globe input first, then switches face.
            director.GlobeInput.Interrupt();
            SetFace(PickerOpen ? Face.Landing : Face.Projects);
        }

        // While the world server does not switch tutorials on, the list stays
        // closed.
        void OpenTutorialsCard()
        {
            director.GlobeInput.Interrupt();
            // The tutorials button is normally hidden while the gate is shut; this check also
            // covers a call that arrives anyway.
            if (!TutorialGate.Open)
            {
                Debug.Log("Tutorials: off for this player (the world server does not turn them on); the list stays closed.");
                return;
            }
            SetFace(Face.Tutorials);
        }

        // The lowest edge a popup may reach: the safe bottom of the screen,
        // or the top of the site interface's bottom bars.
        float MenuFloor()
        {
            // Example: a height of 800 with a bottom inset of 34 gives 766. If the site's bottom
            // bars start at 0.9 of the height, the floor becomes 720. Without a site interface,
            // the share counts as 1.
            var height = root.layout.height;
            var insets = InterfaceLayout.SafeInsets(Panel.scale);
            return Mathf.Min(height - insets.Bottom, height * (director.SiteInterface?.BottomBarsTopShare() ?? 1f));
        }

        // The row menu's switch for the drive-in intro on the next visit.
        void IntroCheck(VisualElement row, string siteId)
        {
            // The switch starts on when the intro has not been seen, and each change writes the
            // wish straight through to ArrivalCamera.
            var id = director.IntroId(siteId);
            var check = new Toggle
            {
                text = "Intro",
                value = !ArrivalCamera.IntroSeen(id),
                name = "intro-" + siteId
            };
            var toggle = Hud.AsSwitch(check);
            toggle.AddToClassList("picker-intro");
            toggle.tooltip = "Play the drive-in intro on the next visit";
            toggle.RegisterValueChangedCallback(change => ArrivalCamera.SetIntroWanted(id, change.newValue));
            row.Add(toggle);
        }

        // The list card's keyboard bindings: Esc closes, the arrows, Home and
        // End move the focus through the enabled rows.
        public static void AddShortcuts(ShortcutMap map, GlobeHud hud)
        {
            // All four bindings act only in the GlobePicker context, which ShortcutContextNow
            // reports while a list face is shown.
            var contexts = new[] { ShortcutContext.GlobePicker };
            map.Add("picker-close", "Esc", contexts, _ => hud.EscapePicker(), new[] { Key.Escape });
            map.Add(new ShortcutBinding
            {
                Id = "picker-next",
                Label = "↓",
                Contexts = contexts,
                Keys = new[] { Key.DownArrow },
                Enabled = () => hud.FocusedEntry() >= 0,
                Run = _ => hud.PickerStep((i, n) => (i + 1) % n)
            });
            map.Add(new ShortcutBinding
            {
                Id = "picker-previous",
                Label = "↑",
                Contexts = contexts,
                Keys = new[] { Key.UpArrow },
                Enabled = () => hud.FocusedEntry() >= 0,
                Run = _ => hud.PickerStep((i, n) => (i + n - 1) % n)
            });
            map.Add(new ShortcutBinding
            {
                Id = "picker-first",
                Label = "Home",
                Contexts = contexts,
                Keys = new[] { Key.Home },
                Enabled = () => hud.FocusedEntry() >= 0,
                Run = _ => hud.PickerStep((i, n) => 0)
            });
            map.Add(new ShortcutBinding
            {
                Id = "picker-last",
                Label = "End",
                Contexts = contexts,
                Keys = new[] { Key.End },
                Enabled = () => hud.FocusedEntry() >= 0,
                Run = _ => hud.PickerStep((i, n) => n - 1)
            });
        }

        public ShortcutContext ShortcutContextNow
        {
            get
            {
                // A list face only owns the keys while the intro surface is actually shown.
                return !CardListOpen || !Surfaces.Shows(introSurface)
                    ? ShortcutContext.Globe : ShortcutContext.GlobePicker;
            }
        }

        List<Button> PickerEntries()
        {
            // Project and tutorial rows both carry "list-entry". Disabled rows are left out, so
            // the arrow keys skip tutorials that are not yet available.
            return picker.Query<Button>(className: "list-entry").Where(entry => entry.enabledSelf).ToList();
        }

        int FocusedEntry()
        {
            // Returns −1 on the landing face or when focus is not on an enabled row.
            if (!CardListOpen) return -1;
            return PickerEntries().IndexOf(root.panel?.focusController?.focusedElement as Button);
        }

        // Steps the keyboard cursor through the enabled rows for the
        // picker's own shortcut bindings; the wrap arithmetic is the
        // binding's business.
        void PickerStep(Func<int, int, int> step)
        {
            var entries = PickerEntries();
            var current = entries.IndexOf(root.panel?.focusController?.focusedElement as Button);
            // Without a focused row there is nothing to step from.
            if (current < 0) return;
            var next = step(current, entries.Count);
            var chosen = entries[next];
            // After the key's own dispatch unwinds.
            chosen.schedule.Execute(() =>
            {
                chosen.Focus();
                picker.ScrollTo(chosen);
            });
        }

        public void OpenPickerForCapture() { SetFace(Face.Projects); }

        public void OpenTutorialsCardForCapture() { SetFace(Face.Tutorials); }

        // The project list's scroll surface for tests.
        public ScrollView PickerForTest { get { return picker; } }

        // One project marker: a connecting stem, a dot and a name pill.
        // Hovering a playable marker prefetches its project.
        void AddPin(GlobeData.Project project)
        {
            // Stem and dot are added before the pill, so the pill draws above them; cluster
            // buttons added later draw above all three.
            var marker = new Marker { project = project };
            marker.stem = Box(markers, "project-pin-line");
            marker.dot = Box(markers, "project-pin-dot");
            marker.pin = Button(markers, project.name, () => Select(project), "project-pin");
            marker.pin.EnableInClassList("project-unavailable", !project.playable);
            // Only unavailable projects get the stripes, and their tooltip replaces the name.
            if (!project.playable) marker.pin.style.backgroundImage = pinStripes;
            marker.pin.tooltip = project.playable ? project.name : "Ground access unavailable";
            // Entering a marker asks for its project's data early: tiles
            // and terrain settle while the player is still deciding.
            if (project.playable)
                marker.pin.RegisterCallback<PointerEnterEvent>(_ => FocusPrefetch(project));
            pins.Add(marker);
        }

        // Rebuilds the marker list from the directory's current catalog,
        // so a project arriving or leaving shows without a reload. Existing
        // markers are reused, markers for departed projects are removed,
        // and new ones are created.
        public void RefreshProjects()
        {
            // The playable count may change with the catalog, so the card's height estimate is
            // recounted.
            playableCount = -1; // recounted on the next measurement
            var projects = director.Globe.Data.projects;
            // Markers whose project is no longer in the catalog lose all three elements. Matching
            // uses the project objects' own equality, so a replaced object counts as a new
            // project.
            foreach (var marker in pins.Where(m => !projects.Contains(m.project)).ToList())
            {
                marker.stem.RemoveFromHierarchy();
                marker.dot.RemoveFromHierarchy();
                marker.pin.RemoveFromHierarchy();
                pins.Remove(marker);
            }
            foreach (var project in projects.Where(p => pins.All(m => m.project != p)).ToList())
                AddPin(project);
            // An open projects list is rebuilt in place, with the row menu closed first because
            // its row may be gone.
            if (PickerOpen) { CloseRowMenu(); FillProjects(); SetPicking(picker); UiFonts.Apply(picker); }
        }

        public void RefreshTutorials()
        {
            Show(tutorials, TutorialGate.Open);
            // A shut gate closes an open tutorials list.
            if (face == Face.Tutorials && !TutorialGate.Open) ClosePicker();
        }

        public bool PickerShown { get { return PickerOpen; } }

        public Button ExploreButton { get { return travel; } }

        /// <summary>
        /// Reads the visibility Update sets while a site window or dialog covers the planet.
        /// </summary>
        public bool PinsHidden { get { return markers.resolvedStyle.visibility == Visibility.Hidden; } }

        public Button TutorialsButton { get { return tutorials; } }

        public Button PickerEntry(string projectName)
        {
            // Only project rows carry "picker-entry"; LINQ's First throws when no row shows that
            // name.
            return picker.Query<Button>(className: "picker-entry")
                .Where(b => b.text == projectName).First();
        }

        // The visible rows, in order, for tests.
        public List<string> PickerRowsForTest
        {
            get
            {
                return picker.Query<Button>(className: "picker-entry").ToList()
                    .Select(b => b.text).ToList();
            }
        }

        public Button PinForTest(string projectId)
        {
            // Looks the marker up by project id; null when none matches.
            var marker = pins.FirstOrDefault(m => m.project.id == projectId);
            return marker == null ? null : marker.pin;
        }

        // The marker's central dot, for tests that need to aim at the
        // project rather than at its label pill.
        public VisualElement DotForTest(string projectId)
        {
            var marker = pins.FirstOrDefault(m => m.project.id == projectId);
            return marker == null ? null : marker.dot;
        }

        // The cluster button currently standing for a project's group.
        public Button GroupButtonForTest(string projectId)
        {
            // Relies on buttons and groups sharing indices; returns null when the group has no
            // button yet.
            var index = groups.FindIndex(g => g.members.Any(m => m.project.id == projectId));
            return index < 0 || index >= clusterButtons.Count ? null : clusterButtons[index];
        }

        // The intro toggle on a site's row menu, for tests.
        public Toggle PickerIntro(string siteId)
        {
            // The toggle exists only while that site's row menu is open, because the menu is
            // rebuilt on each open.
            return rowMenu.Q<Toggle>("intro-" + siteId);
        }

        /// Each shown label's place against its pin's anchor, by project id, for tests.
        public Dictionary<string, Vector2> LabelPositions() => labels.Where(l => l.id != null)
            .ToDictionary(l => l.id, l => (pins.FirstOrDefault(m => m.project.id == l.id)?.labelPosition ?? l.rect.position) - l.anchor);

        public bool MarkersSettledForTest
        {
            // False with no groups at all, so an empty globe never reads as settled.
            get { return groups.Count > 0 && groups.All(g => g.phase == "steady"); }
        }

        public void ClosePickerForCapture() { ClosePicker(); }

        // Every panel root the planet interface owns, for tests.
        public IEnumerable<VisualElement> RootsForTest { get { return new[] { root, upperRoot, coverRoot }; } }

        // The cover's Return to orbit button while it shows, for tests.
        public Button CancelEntryButton { get { return cancel != null && !cancel.ClassListContains("hidden") ? cancel : null; } }

        void FocusPrefetch(GlobeData.Project project)
        {
            PackPrefetch.Focus(project.id);
            // The travel entry's centre, where there is one, is preferred for the tile prefetch
            // over the project's own centre.
            var point = director.Globe.Data.travel.TryGetValue(project.id, out var travel)
                ? travel.center : project.center;
            TilePrefetch.Focus(project.id, point.lat, point.lon);
        }

        void Select(GlobeData.Project project)
        {
            // The list always closes, even for a project without ground access, which then does
            // nothing more.
            ClosePicker();
            if (!project.playable) return; // ground access unavailable
            director.Enter(project.id);
        }

        // A click on the globe chooses among the parcels drawn large enough
        // to be aimed at.
        public void PickParcel(Vector2 pointer)
        {
            // Only globe mode takes parcel clicks.
            if (director.Current != GameDirector.Mode.Globe) return;
            var input = director.GlobeInput;
            // Turns the pointer into the globe's −1..1 view coordinates, with y counted from the
            // top. For example, x=750 on a 1000-wide view gives 0.5.
            var viewport = new Vector2(
                2f * pointer.x / input.ViewportWidth - 1f,
                1f - 2f * pointer.y / input.ViewportHeight);
            var chosen = GlobeMath.AimedProject(
                pins.Where(p => p.parcelInteractive).Select(p => p.project),
                (lat, lon) => input.Project(lat, lon, false), viewport, false);
            if (chosen != null) Select(chosen);
        }

        void Update()
        {
            // The update notice, travel notice, banner and surfaces are kept current even outside
            // globe mode.
            RefreshUpdateNotice();
            TickTravelNotice(Time.unscaledTime);
            // A failure that surfaced or cleared since the last paint:
            // recompose so the player never sees a stale banner.
            if (FailureNotice.Version != failureNoticeVersion) RefreshServerBanner();
            // Runs every frame, so a Wanted callback that changed (for example, a site window
            // opening) shows up within one frame.
            ApplySurfaces();
            if (director == null || director.Current != GameDirector.Mode.Globe) return;
            // The picker's open rows own the arrows and Esc while the card
            // is shown.
            director.Shortcuts?.DispatchKeys(ShortcutContextNow);
            // A hidden globe skips the card and marker work entirely.
            if (director.Globe != null && director.Globe.Hidden) return;
            // Matches the intro surface's SetShown: only from the second frame after entering the
            // globe.
            if (Time.frameCount > globeShownFrame + 1) ApplyIntro();
            ScrollLoadNoteIntoView();
            PlaceCard();
            if (root.layout.width > 0)
                heading.style.fontSize = Mathf.Clamp(root.layout.width * 0.040f, 30f, 50f);
            FitPhone();
            // "— H3 cells" until the site's data is known.
            var data = director.SiteData;
            using (PerfMarkers.Load("GlobeHudFacts").Auto())
                facts.text = data != null ? SiteRulesCount(data.ProjectCellCount) + " H3 cells" : "— H3 cells";
            terrain.text = data != null && data.estimated
                ? "Estimated terrain"
                : "USGS 3DEP terrain";
            // Uses the current site's travel entry. With no such entry the coordinates text keeps
            // its previous value.
            var destination = director.Globe.Data.travel.TryGetValue(
                director.SiteProject ?? "", out var destinationTravel) ? destinationTravel.center : null;
            if (destination != null)
                coordinates.text = string.Format("{0:0.0000}° {1} · {2:0.0000}° {3}",
                    Math.Abs(destination.lat), destination.lat < 0 ? "S" : "N",
                    Math.Abs(destination.lon), destination.lon < 0 ? "W" : "E");
            markers.style.opacity = director.MarkerOpacity;
            var siteCovers = SiteWindowOver;
            var visibility = siteCovers ? Visibility.Hidden : Visibility.Visible;
            // Visibility is only written when it changes; PinsHidden reads it back.
            if (markers.style.visibility != visibility) markers.style.visibility = visibility;
            using (PerfMarkers.Load("GlobeHudMarkers").Auto())
                UpdateMarkers(Time.unscaledTime * 1000f);
            using (PerfMarkers.Load("GlobeHudTooltips").Auto())
                Tooltips();
            using (PerfMarkers.Load("GlobeHudFonts").Auto())
                UiFonts.NormalizeButtons(root);
        }

        void FitPhone()
        {
            // Touch and tablet layouts come from the shared layout model, not
            // from pixel counts: a phone and a desktop can share their pixel
            // count.
            var touch = InterfaceLayout.Touch;
            var tablet = InterfaceLayout.Tablet;
            NoteLayout(touch, tablet);
            // Landscape only applies to phones, not tablets or desktop.
            var landscape = touch && !tablet && root.layout.width > root.layout.height;
            var phoneSizes = PhoneSizes;
            // All three layers get the same layout classes, so the banners and cover follow the
            // base panel's layout.
            foreach (var layer in new[] { root, upperRoot, coverRoot })
            {
                layer.EnableInClassList("phone-layout", touch);
                layer.EnableInClassList("tablet-layout", tablet);
                layer.EnableInClassList("ph-landscape", landscape);
                layer.EnableInClassList("tablet-sizes", touch && !phoneSizes);
                layer.EnableInClassList("phone-sizes", phoneSizes);
            }
            if (phoneSizes)
            {
                // A load note shortens the heading in landscape.
                heading.style.fontSize = landscape && intro.ClassListContains("has-load-note") ? 20f : 24f;
            }
        }

        // Whether the phone type sizes apply, worked from the globe's own
        // laid-out width (or the screen's before the first layout).
        bool PhoneSizes
        {
            get
            {
                if (!InterfaceLayout.Touch) return false;
                // Before the root has been laid out, the screen width in panel units stands in;
                // the 0.01 floor keeps a zero scale from dividing by zero.
                var startupWidth = root.layout.width > 0
                    ? root.layout.width
                    : Screen.width / Mathf.Max(0.01f, InterfaceLayout.Scale());
                return !InterfaceLayout.TabletSizesFor(
                    InterfaceLayout.Tablet ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone,
                    startupWidth);
            }
        }

        void Tooltips()
        {
            var mouse = Mouse.current;
            // Nothing happens until both panels are attached and a mouse exists.
            if (root.panel == null || upperRoot.panel == null || mouse == null) return;
            Vector2 screen = mouse.position.ReadValue();
            Vector2 At(IPanel panel) => RuntimePanelUtils.ScreenToPanel(panel,
                new Vector2(screen.x, Screen.height - screen.y));
            VisualElement Under(VisualElement panelRoot)
            {
                // Walks up from the picked element to the nearest one that has a tooltip.
                for (var candidate = panelRoot.panel.Pick(At(panelRoot.panel));
                     candidate != null; candidate = candidate.parent)
                {
                    if (!string.IsNullOrEmpty(candidate.tooltip)) return candidate;
                }
                return null;
            }
            VisualElement target = null;
            // While the travel cover has any amount, no tooltip target is chosen, which hides any
            // tooltip through the change check below.
            if (director.Cover.Amount <= 0f)
            {
                // Banners layered on top win; then the base, unless the site interface is under the pointer.
                target = Under(upperRoot);
                if (target == null && !(director.SiteInterface?.PointerOverInterfaceFromOutside() ?? false))
                    target = Under(root);
            }
            var now = Time.unscaledTime;
            var point = At(upperRoot.panel);
            // A new target, including none, hides the tooltip and restarts the 0.7 s delay.
            if (target != tooltipTarget)
            {
                tooltipTarget = target;
                tooltipAt = now + 0.7f;
                Show(tooltipLabel, false);
                return;
            }
            // Once shown, the tooltip stays where it appeared instead of following the pointer,
            // until the target changes.
            if (target == null || now < tooltipAt || !tooltipLabel.ClassListContains("hidden")) return;
            tooltipLabel.text = target.tooltip;
            // The span runs 12 px right of the pointer, from 8 px above it to 20 px below.
            tooltipFrom = Rect.MinMaxRect(point.x + 12f, point.y - 8f, point.x + 12f, point.y + 20f);
            PlaceTooltip();
            Show(tooltipLabel, true);
        }

        // Places the tooltip beside the pointer, kept inside its panel by the
        // same popup placement the site's popups use.
        void PlaceTooltip()
        {
            // Also runs from the label's geometry callback, which can fire before the label has a
            // parent.
            if (tooltipLabel?.parent == null) return;
            const float popupMargin = 8f;
            // The label's own laid-out size; on the first frame it may be zero, and the geometry
            // callback then places it again.
            var safeArea = tooltipLabel.layout.size;
            var area = SurfaceLayout.Area(tooltipLabel.parent.worldBound,
                popupMargin, popupMargin, popupMargin, popupMargin);
            var worldPosition = SurfaceLayout.PopUpAt(safeArea, area, tooltipFrom);
            var position = tooltipLabel.parent.WorldToLocal(worldPosition);
            tooltipLabel.style.left = position.x;
            tooltipLabel.style.top = position.y;
        }

        // The cell count with thousands separators, whatever the device's
        // culture.
        static string SiteRulesCount(int value)
        {
            // A fixed culture means "12,345" everywhere, never a device-specific separator.
            return value.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
        }

        // Projects every marker, clusters the close ones, fades names in and
        // out with the globe's distance, and places the name labels so they
        // dodge clusters and parcel outlines.
        void UpdateMarkers(float now)
        {
            var input = director.GlobeInput;
            // Falls back to the globe input's viewport before the root is laid out.
            var width = root.layout.width > 0 ? root.layout.width : input.ViewportWidth;
            var height = root.layout.height > 0 ? root.layout.height : input.ViewportHeight;
            (float x, float y, bool visible) Project(double lat, double lon, bool clip = true)
            {
                var p = input.Project(lat, lon, clip);
                // Maps the projection's −1..1 coordinates to panel pixels with y flipped: x=0
                // lands at the centre, y=1 at the top edge.
                return ((p.Item1 + 1f) * width / 2f, (1f - p.Item2) * height / 2f, p.Item3);
            }

            var drawn = pins.Select(m => (marker: m,
                screen: Project(m.project.center.lat, m.project.center.lon))).ToList();
            // Only markers on the visible side take part in clustering.
            var clustered = Cluster(drawn.Where(p => p.screen.visible)
                .Select(p => (p.marker, new Vector2(p.screen.x, p.screen.y))).ToList());
            // Must run before the name fades and cluster buttons below, which read the new groups
            // and their opacities.
            groups = Transition(groups, clustered, now);
            // Names show close to the globe, with some hysteresis so they
            // don't flicker at the threshold.
            labelMode = director.Globe.Distance < (labelMode ? 1.035f : 1.025f);
            foreach (var marker in pins)
            {
                // A marker seen for the first time takes the current state
                // without animating.
                if (marker.nameAmount < 0f) { marker.nameAmount = labelMode ? 1 : 0; marker.nameTarget = labelMode; }
                if (marker.nameTarget != labelMode)
                {
                    marker.nameTarget = labelMode;
                    marker.nameFrom = marker.nameAmount;
                    marker.nameStart = now;
                }
                // A 140 ms smoothstep from where the fade began: 70 ms into a fade from 0 to 1,
                // the amount is 0.5.
                var progress = Mathf.Clamp01((now - marker.nameStart) / 140f);
                marker.nameAmount = marker.nameFrom + ((labelMode ? 1 : 0) - marker.nameFrom)
                    * progress * progress * (3f - 2f * progress);
            }

            // New buttons are added as groups grow. Each captures its index and looks up
            // groups[index] when clicked, so it always frames the group currently in that slot.
            while (clusterButtons.Count < groups.Count)
            {
                var index = clusterButtons.Count;
                var cluster = Button(markers, "", () =>
                {
                    if (index < groups.Count)
                        director.FrameProjects(groups[index].members.Select(m => m.project).ToList());
                }, "project-cluster", "w7");
                cluster.pickingMode = PickingMode.Position;
                UiFonts.Apply(cluster);
                clusterButtons.Add(cluster);
            }
            var blocked = new List<Rect>();
            var parcels = new List<Rect>();
            for (var i = 0; i < clusterButtons.Count; i++)
            {
                var button = clusterButtons[i];
                var group = i < groups.Count ? groups[i] : null;
                // A one-member cluster fades out as its name fades in, so the single dot and pill
                // take its place. Larger clusters stay at the group's opacity.
                var alpha = group == null ? 0f : (group.members.Count == 1
                    ? 1f - group.members[0].nameAmount : 1f) * group.opacity;
                Show(button, group != null && alpha > 0.01f);
                // Hidden clusters add no blocked box for label placement.
                if (group == null || alpha <= 0.01f) continue;
                button.SetEnabled(group.interactive);
                button.text = group.members.Count.ToString();
                // A cluster is unavailable when every member it gathered is.
                var clusterUnavailable = group.members.All(m => !m.project.playable);
                button.EnableInClassList("project-unavailable", clusterUnavailable);
                button.style.backgroundImage = clusterUnavailable ? pinStripes : null;
                button.tooltip = clusterUnavailable ? "Ground access unavailable · click: view area" : "";
                // The button is 48 px square, centred on the group, and the same box is blocked
                // for labels.
                button.style.left = group.position.x - 24;
                button.style.top = group.position.y - 24;
                button.style.opacity = alpha;
                blocked.Add(new Rect(group.position.x - 24, group.position.y - 24, 48, 48));
            }
            // Only one-member groups get names, dots and outlines; markers inside larger clusters
            // show only through their cluster button.
            var byId = groups.Where(g => g.members.Count == 1).ToDictionary(g => g.members[0].project.id);
            outlines.Clear();
            var boxes = new List<(Marker marker, Vector2 position)>();
            // Everything is hidden first and reshown below, so a marker that fails any test
            // disappears this frame.
            foreach (var (marker, screen) in drawn)
            {
                marker.parcelInteractive = false;
                Show(marker.pin, false);
                Show(marker.stem, false);
                Show(marker.dot, false);
                if (!screen.visible || !byId.TryGetValue(marker.project.id, out var group)
                    || marker.nameAmount <= 0.01f) continue;
                var alpha = marker.nameAmount * group.opacity;
                if (alpha <= 0.01f) continue;
                // The boundary is projected without clipping so each point reports whether it is
                // on the visible side.
                var points = marker.project.boundary.Select(p => Project(p[0], p[1], false)).ToList();
                // An outline is drawn only when every point is visible and no cover is present.
                if (points.Count > 1 && points.All(p => p.visible)
                    && director.Cover.Amount <= 0f)
                    outlines.Add((points.Select(p => new Vector2(p.x, p.y)).ToList(), alpha));
                if (points.Count > 0)
                {
                    var minX = points.Min(p => p.x);
                    var maxX = points.Max(p => p.x);
                    var minY = points.Min(p => p.y);
                    var maxY = points.Max(p => p.y);
                    // A parcel can be clicked only while it is wholly on the
                    // visible side and at least 12 pixels across.
                    marker.parcelInteractive = marker.project.playable && group.interactive
                        && alpha > 0.3f && points.All(p => p.visible)
                        && Mathf.Min(maxX - minX, maxY - minY) >= 12f;
                    // Parcel boxes are kept even when not clickable, so labels still avoid them.
                    parcels.Add(Rect.MinMaxRect(minX, minY, maxX, maxY));
                }
                // The label box is sized from the rendered name's measured
                // width, once per marker.
                if (marker.labelWidth <= 0f)
                    using (PerfMarkers.Load("GlobeHudMeasure").Auto())
                        marker.labelWidth = Mathf.Max(60f, marker.pin.MeasureTextSize(marker.pin.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x + 26f);
                boxes.Add((marker, new Vector2(screen.x, screen.y)));
                Show(marker.dot, true);
                // The dot is placed 3 px up and left of the projected point.
                marker.dot.style.left = screen.x - 3;
                marker.dot.style.top = screen.y - 3;
                marker.dot.style.opacity = alpha;
            }
            outlineLayer.MarkDirtyRepaint();
            var old = labels;
            using (PerfMarkers.Load("GlobeHudLabels").Auto())
                labels = MarkerLabels.Place(boxes.Select(l =>
                    (l.marker.project.id, l.position, l.marker.labelWidth)).ToList(),
                    width, height, blocked, parcels, old);
            foreach (var marker in pins)
            {
                var box = labels.FirstOrDefault(l => l.id == marker.project.id);
                // A missing placement gives the default tuple with a null id: the marker shows no
                // pill or stem, and its remembered position is dropped.
                if (box.id == null) { marker.labelPosition = null; continue; }
                var group = byId[marker.project.id];
                var alpha = marker.nameAmount * group.opacity;
                // A pill is clickable only while its group is interactive and the project is
                // playable.
                marker.pin.SetEnabled(group.interactive && marker.project.playable);
                var position = box.rect;
                var previous = old.FirstOrDefault(l => l.id == marker.project.id);
                // A label that moved glides to its new place.
                if (marker.labelPosition is Vector2 at && previous.id != null)
                {
                    // The blend has a 100 ms time constant: at 60 frames per second it is about
                    // 0.15 per frame.
                    var blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 1000f / 100f);
                    var shift = at - previous.anchor;
                    // The label keeps last frame's offset from its anchor and eases from there
                    // toward its new placement, so it moves with the globe while its offset
                    // glides.
                    position.position = box.anchor + shift + (position.position - box.anchor - shift) * blend;
                }
                marker.labelPosition = position.position;
                Show(marker.pin, true);
                marker.pin.style.left = position.x;
                marker.pin.style.top = position.y;
                marker.pin.style.opacity = alpha;
                // The stem runs from the anchor to the nearest point of the label's box; an anchor
                // inside the box gives a zero-length stem.
                var anchor = new Vector2(Mathf.Clamp(box.anchor.x, position.xMin, position.xMax),
                    Mathf.Clamp(box.anchor.y, position.yMin, position.yMax)) - box.anchor;
                Show(marker.stem, true);
                marker.stem.style.left = box.anchor.x;
                marker.stem.style.top = box.anchor.y;
                marker.stem.style.width = anchor.magnitude;
                marker.stem.style.rotate = new StyleRotate(new Rotate(
                    new Angle(Mathf.Atan2(anchor.y, anchor.x) * Mathf.Rad2Deg, AngleUnit.Degree)));
                marker.stem.style.opacity = alpha;
            }
        }

        // Gathers markers whose points lie closer than a cluster button (48 px)
        // into one group, transitively; a group's id is its members' project ids
        // in order, and its position the mean of their points.
        static List<(string id, List<Marker> members, Vector2 position)> Cluster(List<(Marker marker, Vector2 point)> points)
        {
            var owner = Enumerable.Range(0, points.Count).ToArray();
            int Root(int i) { while (owner[i] != i) i = owner[i] = owner[owner[i]]; return i; }
            for (var a = 0; a < points.Count; a++)
                for (var b = a + 1; b < points.Count; b++)
                    if (Vector2.Distance(points[a].point, points[b].point) < 48f) owner[Root(b)] = Root(a);
            return Enumerable.Range(0, points.Count).GroupBy(Root).Select(g =>
            {
                var members = g.Select(i => points[i].marker).OrderBy(m => m.project.id, StringComparer.Ordinal).ToList();
                var position = g.Aggregate(Vector2.zero, (sum, i) => sum + points[i].point) / g.Count();
                return (string.Join("+", members.Select(m => m.project.id)), members, position);
            }).ToList();
        }

        // Carries cluster groups across frames by their id: surviving groups
        // glide to their new position, vanished ones fade out, new ones fade
        // in.
        List<Group> Transition(List<Group> previous, List<(string id,
            List<Marker> members, Vector2 position)> target, float now)
        {
            // All markers that belong to some target group this frame.
            var members = new HashSet<Marker>(target.SelectMany(t => t.members));
            // Target groups are matched to previous ones by id; matched entries are removed below,
            // so the rest are new.
            var byId = target.ToDictionary(t => t.id);
            var result = new List<Group>();
            var away = new List<Group>();
            // Position easing with a 60 ms time constant per frame.
            float blend = 1 - Mathf.Exp(-Time.unscaledDeltaTime * 1000f / 60f);
            foreach (var group in previous)
            {
                var opacity = GroupOpacity(group, now);
                if (!byId.TryGetValue(group.id, out var hit))
                {
                    // A group whose members all live on in other groups fades
                    // out before dropping off the list.
                    if (!group.members.Any(m => !members.Contains(m)))
                    {
                        // The fade-out starts from the current opacity and lasts 120 ms; starting
                        // it only once keeps later frames from restarting it.
                        if (group.phase != "out") { group.phase = "out"; group.fromOpacity = opacity; group.started = now; group.duration = 120f; }
                        // Kept in the list until fully transparent.
                        if (GroupOpacity(group, now) > 0f) away.Add(group);
                    }
                    continue;
                }
                group.members = hit.members;
                group.position += (hit.position - group.position) * blend;
                // A returning group fades back in over 140 ms from wherever its fade-out had
                // reached.
                if (group.phase == "out") { group.phase = "in"; group.fromOpacity = opacity; group.started = now; group.duration = 140f; }
                if (group.phase == "in" && now - group.started >= group.duration) group.phase = "steady";
                result.Add(group);
                byId.Remove(group.id);
            }
            foreach (var group in byId.Values)
            {
                // A new group is not added while a fading-out group sits at the same position.
                if (!away.Any(g => g.position == group.position))
                    result.Add(new Group { id = group.id, members = group.members, position = group.position,
                        phase = previous.Count > 0 ? "in" : "steady", fromOpacity = 0, started = now, duration = 140f });
            }
            // Fading groups go after live ones, so live groups take the lower cluster-button
            // indices.
            result = result.Concat(away).ToList();
            foreach (var group in result)
            {
                group.opacity = GroupOpacity(group, now);
                // Being at or below 0.3 opacity, or fading out, makes a group unclickable.
                group.interactive = group.phase != "out" && group.opacity > 0.3f;
            }
            return result;
        }

        static float GroupOpacity(Group group, float now)
        {
            if (group.phase == "steady") return 1f;
            // A smoothstep over the phase's duration. For example, halfway through a fade-out from
            // 1, the opacity is 0.5.
            var progress = Mathf.Clamp01((now - group.started) / group.duration);
            var eased = progress * progress * (3f - 2f * progress);
            return group.phase == "out"
                ? group.fromOpacity * (1f - eased)
                : group.fromOpacity + (1f - group.fromOpacity) * eased;
        }

        // The card's faces, for tests.
        public string CardFaceForTest { get { return face.ToString().ToLowerInvariant(); } }
        /// <summary>
        /// Null unless the tutorials face is showing.
        /// </summary>
        public VisualElement TutorialsCardForTest { get { return face == Face.Tutorials ? listCard : null; } }
        public VisualElement LandingCardForTest { get { return intro; } }
        public VisualElement ListCardForTest { get { return listCard; } }

        // The list card: a back button, the column heads, and the rows of
        // either projects or tutorials.
        void BuildListCard()
        {
            // The card starts slid away to the right; ApplyIntro moves it in when a list face
            // opens.
            listCard = Box(layout, "planet-card", "list-card", "glass", "card-away-right");
            listCard.name = "planet-list-card";
            var head = Box(listCard, "list-head");
            var titleRow = Box(head, "list-head-title");
            // The back button returns to the landing face through SetFace.
            listBack = Button(titleRow, "", () =>
            {
                director.GlobeInput.Interrupt();
                SetFace(Face.Landing);
            }, "list-back");
            listBack.name = "planet-card-back";
            UiClicks.Soft(listBack);
            listBack.tooltip = "Back";
            var backIcon = VectorIcon.ChevronSide(22f, false);
            backIcon.AddToClassList("list-back-icon");
            listBack.Add(backIcon);
            listTitle = Text(titleRow, "Project", "list-title", "w7");
            listReadinessHead = Text(titleRow, "Readiness", "list-column", "w7");
            // The ⋯ column head, above each row's ⋯ button or its spare space.
            listMoreHead = Text(head, "⋯", "list-more-head", "w7");
            picker = new ScrollView(ScrollViewMode.Vertical);
            picker.AddToClassList("list-rows");
            picker.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            picker.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            listCard.Add(picker);
            // The card starts away, so it takes no pointer input yet.
            listCard.Query<VisualElement>().ForEach(element => element.pickingMode = PickingMode.Ignore);
        }

        // Switches the card between its faces: fills the list, then focuses
        // its first enabled row.
        void SetFace(Face next)
        {
            // Choosing the current face does nothing, so repeated presses cause no rebuild.
            if (next == face) return;
            // Going back to landing always goes through ClosePicker, which also tells the registry
            // the list closed.
            if (next == Face.Landing) { ClosePicker(); return; }
            // Opening a list from landing is refused while another surface
            // holds the place.
            if (face == Face.Landing && !Surfaces.Open(pickerSurface)) return;
            CloseRowMenu();
            face = next;
            // The rows are rebuilt from scratch on every switch, so progress and readiness are
            // current.
            if (next == Face.Projects) FillProjects();
            else FillTutorials();
            SetPicking(picker);
            UiFonts.Apply(listCard);
            ApplyIntro();
            // A newly opened list starts at its top.
            picker.scrollOffset = Vector2.zero;
            var focused = picker.Query<Button>(className: "list-entry")
                .Where(entry => entry.enabledSelf).ToList().FirstOrDefault();
            // Focus is deferred until the new rows exist in the panel, so the arrow keys work
            // straight away.
            focused?.schedule.Execute(() => focused.Focus());
        }

        void FillProjects()
        {
            picker.Clear();
            listTitle.text = "Project";
            Show(listReadinessHead, true);
            Show(listMoreHead, true);
            // Only playable projects are listed; an empty result shows a single message instead of
            // rows.
            var playable = director.Globe.Data.projects.Where(p => p.playable).ToList();
            if (playable.Count == 0) Text(picker, "No projects are available.", "picker-empty");
            // The most ready projects come first.
            foreach (var project in playable.OrderByDescending(p => p.readiness))
            {
                var row = Box(picker, "picker-row");
                row.name = "picker-row-" + project.id;
                var entry = Button(row, project.name, () => Select(project),
                    "list-entry", "picker-entry");
                entry.name = "picker-entry-" + project.id;
                Readiness(entry, project.readiness);
                // Hovering a row asks for this project's data early.
                entry.RegisterCallback<PointerEnterEvent>(_ => FocusPrefetch(project));
                var lesson = SiteTutorial(project.id);
                // A row with nothing behind its ⋯ keeps the same spare
                // space, so every row's readiness lines up.
                if (RowHasMore(project, lesson)) RowMore(row, project, lesson);
                else Box(row, "picker-more-space");
            }
        }

        // One dot per level, green/yellow/orange/red by level.
        static void Readiness(VisualElement entry, int readiness)
        {
            var bar = Box(entry, "readiness");
            // Readiness is clamped to 0–5. For example, 3 gives yellow with three dots, 7 is
            // treated as 5 (green), and 0 shows no colour and no dots.
            var level = Mathf.Clamp(readiness, 0, 5);
            bar.name = "readiness-" + level;
            if (level == 0) return;
            bar.AddToClassList(level >= 4 ? "readiness-green"
                : level == 3 ? "readiness-yellow" : level == 2 ? "readiness-orange" : "readiness-red");
            for (var i = 0; i < level; i++)
                Box(bar, "readiness-dot");
        }

        // The tutorials list: the first two lessons, each with its progress
        // word and its site's readiness.
        void FillTutorials()
        {
            picker.Clear();
            listTitle.text = "Tutorial";
            Show(listReadinessHead, true);
            Show(listMoreHead, true);
            // Only the first two catalogue entries are listed.
            foreach (var tutorial in TutorialCatalog.All.Take(2))
            {
                // The site may be missing from the project list; readiness then falls back to
                // PlayableById, and to 0 when that finds nothing too.
                var project = director.Globe.Data.projects.FirstOrDefault(p => p.id == tutorial.SiteId);
                var row = Box(picker, "picker-row");
                row.name = "tutorial-row-" + tutorial.Id;
                var entry = Button(row, tutorial.Title, () => StartTutorial(tutorial.Id),
                    "list-entry", "tutorial-entry", TutorialClass(tutorial));
                entry.name = "tutorial-" + tutorial.Id;
                entry.tooltip = Tips.TutorialStart(tutorial.Title);
                var word = TutorialWord(tutorial);
                if (word != null)
                {
                    entry.AddToClassList("tutorial-has-word");
                    Text(entry, word, "tutorial-word");
                }
                Readiness(entry, (project ?? director.Globe.Data.PlayableById(tutorial.SiteId))?.readiness ?? 0);
                // Unavailable lessons stay listed but disabled, which also keeps them out of
                // keyboard stepping.
                entry.SetEnabled(tutorial.Available);
                // A ⋯ button needs an available lesson whose project is in the list.
                if (tutorial.Available && project != null && RowHasMore(project, tutorial)) RowMore(row, project, tutorial);
                else Box(row, "picker-more-space");
            }
        }

        static string TutorialClass(TutorialInfo tutorial)
        {
            // An unavailable lesson is "later" whatever its progress.
            if (!tutorial.Available) return "tutorial-later";
            switch (TutorialProgress.State(tutorial.Id))
            {
                case TutorialState.Done: return "tutorial-done";
                case TutorialState.InProgress: return "tutorial-in-progress";
                default: return "tutorial-new";
            }
        }

        static string TutorialWord(TutorialInfo tutorial)
        {
            // The catalogue's own wording for an unavailable lesson is used when given.
            if (!tutorial.Available) return tutorial.Later ?? "Coming later";
            switch (TutorialProgress.State(tutorial.Id))
            {
                case TutorialState.Done: return "Done ✓";
                case TutorialState.InProgress: return "In progress";
                default: return null;
            }
        }

        // The tutorial's title, or a generic name until its catalogue
        // arrives.
        public static string TutorialDisplayName(string id)
        {
            var title = TutorialCatalog.Find(id)?.Title;
            // Blank or missing titles give "the tutorial"; real titles are trimmed.
            return string.IsNullOrWhiteSpace(title) ? "the tutorial" : title.Trim();
        }

        // The player-facing line for a tutorial that could not start, named
        // for the lesson.
        public static string TutorialStartFailureMessage(string id)
        {
            return "Couldn't start " + TutorialDisplayName(id) + " yet. Try again in a moment.";
        }

        // Test seam: what the tutorial row runs.
        public void StartTutorialForTest(string id) => StartTutorial(id);

        void ClearTutorialStartFailure()
        {
            // Only recomposes when the clear actually changed the ledger.
            var before = FailureNotice.Version;
            FailureNotice.Clear(TutorialStartFailureKey);
            if (FailureNotice.Version != before) RefreshServerBanner();
        }

        void StartTutorial(string id)
        {
            // The list closes before anything else, whether or not the start works.
            ClosePicker();
            var hud = director != null ? director.SiteInterface : null;
            // With a site interface, any earlier failure line is cleared before handing the start
            // over.
            if (hud != null) { ClearTutorialStartFailure(); hud.StartTutorialFromOutside(id); }
            else
            {
                // The planet-side row says what failed where the player can
                // see it. The detail is diagnostic, not a player reason.
                var reason = director == null ? "director is null" : "director.SiteInterface is null";
                // An id that is empty or only whitespace is written as "(empty)" in the diagnostic
                // detail.
                var name = string.IsNullOrWhiteSpace(id) ? "(empty)" : id.Trim();
                // The player sees the lesson-named message; the detail string carries the
                // diagnostic reason.
                FailureNotice.ReportPlayerAffecting(TutorialStartFailureKey,
                    TutorialStartFailureMessage(id), "tutorial=" + name + "; " + reason);
                RefreshServerBanner();
            }
        }

        // Places both cards at the bottom-left, clear of the site
        // interface's frame. A frame with nothing changed writes nothing.
        void PlaceCard()
        {
            var area = root.layout.size;
            // Nothing is placed before the root has a size.
            if (area.x <= 0 || area.y <= 0) return;
            var touch = InterfaceLayout.Touch;
            var phoneSizes = PhoneSizes;
            var safe = InterfaceLayout.SafeInsets(Panel.scale);
            // The card keeps a standard margin from the screen edge, past
            // the safe-area insets.
            var marginX = phoneSizes ? 12f : 16f;
            var left = safe.Left + marginX;
            // The bottom edge is the larger of the site's reserved bottom and the bottom inset
            // plus margin. For example, an inset of 34 with a 12 px margin gives 46, and a
            // reservation of 80 raises it to 80.
            var bottom = Mathf.Max(director.SiteInterface?.BottomReserved()
                ?? safe.Bottom + marginX, safe.Bottom + marginX);
            var minYTop = safe.Top + marginX;
            if (!touch) minYTop = Mathf.Max(minYTop, safe.Top + DesktopTopBar);
            else if (director.SiteInterface?.TouchMenuBounds is { } menu
                && menu.xMin < area.x / 2f)
                minYTop = Mathf.Max(minYTop, menu.yMax + marginX);
            // Obstacles apply only to the touch layout.
            var obstacles = touch ? director.SiteInterface?.FrameSections : null;
            // Both faces share one height, taken from the taller of the two, so the card does not
            // jump when switching.
            var naturalHeight = Mathf.Round(Mathf.Max(
                LandingNaturalHeight(), ListNaturalHeight()));
            var placed = (area, bottom, minYTop, left, touch, phoneSizes,
                naturalHeight, obstacles);
            // cardPlacedFor holds the inputs of the last placement; when they are all unchanged,
            // nothing is written this frame.
            if (placed == cardPlacedFor) return;
            cardPlacedFor = placed;
            var minWidth = touch ? 300 : 340;
            var natural = phoneSizes ? 340 : (touch ? 380 : 400);
            // For example, on a 1280×800 desktop: 0.3 × 1280 = 384, which lies within 340–400 and
            // is under 640 − 48 − 16. The card is therefore 384 wide, and its height is capped at
            // 0.72 × 800 = 576.
            var width = Mathf.Clamp(area.x * CardShare, minWidth, natural);
            width = Mathf.Max(0f, Mathf.Min(width, area.x / 2f - CardCentreClear - left));
            var height = Mathf.Min(naturalHeight, area.y * CardHeightShare);
            // The card starts at the bottom-left and is moved clear of the frame sections, given
            // the direction (1, −1) and the margin.
            var placement = FrameClear.Clear(obstacles,
                new Rect(left, area.y - bottom - height, width, height),
                new Vector2(1, -1), marginX);
            // The avoidance caps the height first.
            var available = Mathf.Max(0f, placement.yMax - minYTop);
            height = Mathf.Min(height, available);
            // Wide and short windows would otherwise stretch the card across
            // the globe.
            width = Mathf.Max(0f, Mathf.Min(width, area.x / 2f - CardCentreClear - placement.x));
            // Both cards get the same box, so the slide between faces keeps them aligned.
            foreach (var card in new[] { intro, listCard })
            {
                card.style.left = placement.x;
                card.style.right = StyleKeyword.Auto;
                card.style.bottom = area.y - placement.yMax;
                card.style.top = StyleKeyword.Auto;
                card.style.width = width;
                card.style.height = height;
                card.style.maxHeight = StyleKeyword.None;
            }
            // A shown load note is scrolled into view again after the card
            // changed size.
            if (loadNote != null && !loadNote.ClassListContains("hidden"))
                loadNoteScrollPending = true;
            // The row menu sits beside the card, so it follows every change of placement.
            PlaceRowMenu();
        }

        // The landing card's natural height, measured from what it shows
        // now.
        float LandingNaturalHeight() => Natural(intro, introScroll)
            + Natural(introScroll.contentContainer, null);

        // The list card's natural height: its head plus the rows it can hold,
        // measured from the rows once they are laid out.
        float ListNaturalHeight()
        {
            // playableCount is counted once per catalog, because RefreshProjects resets it.
            if (playableCount < 0)
                playableCount = director.Globe.Data.projects.Count(p => p.playable);
            var content = picker.contentContainer;
            var projectRow = 0f;
            var tutorialRows = 0f;
            for (var i = 0; i < content.childCount; i++)
            {
                var row = content[i];
                if (row.resolvedStyle.display == DisplayStyle.None) continue;
                // Rows not yet laid out are skipped; the remembered heights then stand in.
                if (row.layout.height > 0)
                {
                    var rowHeight = row.layout.height + row.resolvedStyle.marginTop + row.resolvedStyle.marginBottom;
                    projectRow = Mathf.Max(projectRow, rowHeight);
                    tutorialRows += rowHeight;
                }
            }
            // Each face updates only its own measurement: the tallest row for projects, the summed
            // rows for tutorials.
            if (face == Face.Projects && projectRow > 0) projectRowHeight = projectRow;
            if (face == Face.Tutorials && tutorialRows > 0) tutorialRowsHeight = tutorialRows;
            // For example, 6 playable projects at 44 px make 264, against 88 for two tutorial
            // rows, so 264 plus the head is used.
            return Natural(listCard, picker)
                + Mathf.Max(playableCount * projectRowHeight, tutorialRowsHeight);
        }

        // The showing card's box and the panel size it was placed in, for
        // tests.
        public (Rect boundingBox, Vector2 panelSize) CardBoxForTest
        {
            // Reports the box of whichever card matches the current face.
            get { return ((face == Face.Landing ? intro : listCard).worldBound, root.layout.size); }
        }

        // What the load note says right now, or null while it is hidden.
        public string LoadNoteForTest
        {
            // Null while the note is hidden, even though its text may still hold the last message.
            get { return loadNote == null || loadNote.ClassListContains("hidden") ? null : loadNoteText.text; }
        }

        // The note's choices, for tests.
        public Button LoadNoteButtonForTest(string name)
        {
            return loadNote == null ? null : loadNote.Q<Button>(name);
        }

        // A row's ⋯ button, found by its name.
        public Button RowMoreForTest(string projectId)
        {
            return picker.Q<Button>("picker-more-" + projectId);
        }

        // The row menu's reset entry, for tests and capture aids; null
        // while no menu is open.
        public Button RowMenuStartOverForTest
        {
            get
            {
                return rowMenu == null || rowMenu.ClassListContains("hidden") ? null
                    : rowMenu.Q<Button>("picker-start-over");
            }
        }

        void BuildStartOver()
        {
            // Hidden until a project did not finish loading on this device's
            // last visit. The text is filled in per refresh with the
            // project's own name.
            loadNote = Box(introScroll, "load-note");
            loadNote.name = "load-note";
            loadNoteText = Text(loadNote, "", "load-note-text", "w7");
            loadNoteText.enableRichText = false;
            var actions = Box(loadNote, "load-note-actions");
            // Retry and lighter load both go through AnswerLoadNote, which dismisses the note
            // before entering.
            var retryButton = Button(actions, "Try again", () => AnswerLoadNote(director.Enter), "secondary-button", "load-note-button");
            retryButton.name = "load-note-retry";
            var lighterButton = Button(actions, "Lighter load", () => AnswerLoadNote(director.EnterLighter), "secondary-button", "load-note-button");
            lighterButton.name = "load-note-lighter";
            lighterButton.tooltip = "Lighter load: lower graphics for this visit";
            // The reset asks the director for confirmation, and only while the note names a site.
            loadNoteStartOver = Button(actions, "Reset…", () => { if (loadNoteSite != null) director.AskStartOver(loadNoteSite); }, "secondary-button", "load-note-button", "load-note-caution");
            loadNoteStartOver.name = "load-note-start-over";
            Show(loadNote, false);
            loadNote.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Only growth can push the note out of view.
                if (e.newRect.height > e.oldRect.height + 0.5f
                    && !loadNote.ClassListContains("hidden"))
                    loadNoteScrollPending = true;
            });

            // The row menu behind a row's ⋯. A pointer press anywhere but on
            // the menu or on a ⋯ button closes it.
            rowMenu = Box(root, "project-picker", "picker-menu");
            rowMenu.name = "picker-menu";
            Show(rowMenu, false);
            rowMenu.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Only a real size change repositions it, which avoids a loop with its own
                // position changes.
                if (e.oldRect.size != e.newRect.size) PlaceRowMenu();
            });
            // Trickle-down sees the press before any target handles it. Presses on a ⋯ are left to
            // ToggleRowMenu, so a second press there toggles instead of closing and reopening.
            root.RegisterCallback<PointerDownEvent>(e =>
            {
                if (rowMenu.ClassListContains("hidden")) return;
                var from = e.target as VisualElement;
                if (from != null && (rowMenu.Contains(from) || from.ClassListContains("picker-more"))) return;
                CloseRowMenu();
            }, TrickleDown.TrickleDown);
            // Sets the note's first state from the load marker as soon as it exists.
            RefreshLoadNote();
        }

        // One of the note's answers: dismisses the note, then enters the
        // project again in the chosen way.
        void AnswerLoadNote(Action<string> act)
        {
            var siteId = loadNoteSite;
            if (siteId == null) return;
            // The note is dismissed and refreshed before entering, so it is already gone when the
            // travel begins.
            LoadMarker.Dismiss(siteId);
            RefreshLoadNote();
            act(siteId);
        }

        // The only place the note's shown state and site are decided.
        public void RefreshLoadNote()
        {
            if (loadNote == null) return;
            var found = LoadMarker.Found;
            // A marker for a site that is not in the playable catalogue shows no note.
            var project = found == null ? null : director.Globe.Data.PlayableById(found.Site);
            var show = project != null && project.playable;
            loadNoteSite = show ? project.id : null;
            if (show) loadNoteText.text = project.name + " did not finish loading last time.";
            Show(loadNote, show);
            intro.EnableInClassList("has-load-note", show);
            // The reset button needs the marker to belong here and a reset to be offered; when
            // show is false, the short-circuit skips project.id.
            Show(loadNoteStartOver, show && director.MarkerHere(found) && director.StartOverOffered(project.id));
            // A new note starts at the top of the card.
            if (show) { introScroll.scrollOffset = Vector2.zero; loadNoteScrollPending = true; }
        }

        // Shows the note for a given site, for tests and capture aids.
        public void SetLoadNoteForTest(string siteId)
        {
            if (loadNote == null) return;
            if (siteId == null) { RefreshLoadNote(); return; }
            var project = director.Globe.Data.PlayableById(siteId);
            if (project == null || !project.playable) return;
            loadNoteSite = project.id;
            loadNoteText.text = project.name + " did not finish loading last time.";
            Show(loadNote, true);
            intro.EnableInClassList("has-load-note", true);
            Show(loadNoteStartOver, true);
            introScroll.scrollOffset = Vector2.zero;
            loadNoteScrollPending = true;
        }

        // Scrolls the note into view once it and the card have been laid
        // out.
        void ScrollLoadNoteIntoView()
        {
            // The scroll is only attempted while a request is pending and the note is visible.
            if (!loadNoteScrollPending || loadNote == null || loadNote.ClassListContains("hidden"))
                return;
            // The request is kept until both heights are real, so it survives frames without
            // layout.
            if (loadNote.layout.height <= 0f || introScroll.contentViewport.layout.height <= 0f)
                return;
            loadNoteScrollPending = false;
            introScroll.ScrollTo(loadNote);
        }

        // The tutorial that owns this site, if any.
        static TutorialInfo SiteTutorial(string projectId)
        {
            var tutorial = TutorialCatalog.ForSite(projectId);
            // Only tutorials that own their site count.
            return tutorial != null && tutorial.OwnSite ? tutorial : null;
        }

        // Whether the ⋯ menu has anything for this row: the intro switch of
        // a visited site, or a reset.
        bool RowHasMore(GlobeData.Project project, TutorialInfo tutorial)
        {
            // A row gets ⋯ when a visit's intro switch or a reset would appear in its menu;
            // ToggleRowMenu applies the same two tests.
            return SiteArrival.Has(project.id) || ResetOffered(project, tutorial);
        }

        bool ResetOffered(GlobeData.Project project, TutorialInfo tutorial)
        {
            // A tutorial's site offers the tutorial reset; any other site offers the project
            // start-over.
            return tutorial == null
                ? director.StartOverOffered(project.id)
                : director.TutorialResetOffered(tutorial.Id);
        }

        VisualElement rowMenu;
        VisualElement loadNote;
        VisualElement rowMenuAnchor;
        Label loadNoteText;
        Button loadNoteStartOver;

        // The ⋯ button at the end of a row that has something behind it.
        void RowMore(VisualElement row, GlobeData.Project project, TutorialInfo tutorial)
        {
            // `more` is declared first so the click callback captures the variable, which already
            // holds the button when clicked.
            Button more = null;
            more = Button(row, "⋯", () => ToggleRowMenu(project, more, tutorial), "picker-more");
            more.name = "picker-more-" + project.id;
            var arrived = project.playable && SiteArrival.Has(project.id);
            // Tutorial rows and project rows get different tooltips, both depending on whether the
            // site has been arrived at.
            more.tooltip = tutorial != null ? Tips.TutorialMore(arrived)
                : Tips.ProjectMore(arrived, director.StartOverOffered(project.id));
        }

        // Opens a row's menu for captures, unless it is already open on that
        // row.
        public bool OpenRowMenuForCapture(string projectId)
        {
            // The menu lives on the projects face, so that face opens first.
            SetFace(Face.Projects);
            var project = director.Globe.Data.ProjectById(projectId);
            if (project != null)
            {
                var menu = RowMoreForTest(projectId);
                if (menu != null)
                {
                    // Opening on the same row again would close the menu, so it is only toggled
                    // when another row, or no row, has it.
                    if (rowMenuSite != projectId) ToggleRowMenu(project, menu, SiteTutorial(projectId));
                    return true;
                }
            }
            Debug.LogWarning("Capture: " + projectId + " has no row menu in the project list.");
            return false;
        }

        void ToggleRowMenu(GlobeData.Project project, Button anchor, TutorialInfo tutorial)
        {
            // A second press on the open row's ⋯ closes the menu.
            if (!rowMenu.ClassListContains("hidden") && rowMenuSite == project.id) { CloseRowMenu(); return; }
            // The registry may refuse while another surface holds the place; nothing changes then.
            if (!Surfaces.Open(rowMenuSurface)) return;
            // The previous anchor is unlit before the new one is taken, so only one row is ever
            // marked.
            SetRowMenuLit(rowMenuAnchor, false);
            rowMenuSite = project.id;
            rowMenuAnchor = anchor;
            SetRowMenuLit(rowMenuAnchor, true);
            // The menu is rebuilt from scratch each time it opens for a row.
            rowMenu.Clear();
            if (project.playable && SiteArrival.Has(project.id))
                IntroCheck(rowMenu, project.id);
            if (ResetOffered(project, tutorial))
                Button(rowMenu, "Reset…", () =>
                {
                    CloseRowMenu();
                    ClosePicker();
                    if (tutorial != null) director.AskTutorialReset(tutorial.Id); else director.AskStartOver(project.id);
                }, "picker-entry", "picker-start-over").name = "picker-start-over";
            // The menu stays opaque, in the card's own colour.
            rowMenu.style.width = RowMenuWidth;
            var cardColor = listCard.resolvedStyle.backgroundColor;
            // The card's colour is copied at full opacity; a transparent card colour leaves the
            // menu's own background.
            if (cardColor.a > 0f)
                rowMenu.style.backgroundColor = new Color(cardColor.r, cardColor.g, cardColor.b, 1f);
            SetPicking(rowMenu);
            UiFonts.Apply(rowMenu);
            Show(rowMenu, true);
            // Brought in front of the markers and cards on the base panel.
            rowMenu.BringToFront();
            PlaceRowMenu();
        }

        // Places the row menu beside the list card at its row's height, or,
        // where there is no room, as a popup at its ⋯ button — kept within
        // the safe area and above the menu floor.
        void PlaceRowMenu()
        {
            // Nothing is placed without an anchor, while hidden, or once detached.
            if (rowMenuAnchor == null || rowMenu.ClassListContains("hidden") || rowMenu.parent == null) return;
            const float popupMargin = 4f;
            var insetsR = InterfaceLayout.SafeInsets(Panel.scale);
            // The allowed area is inset by the safe-area insets and a 4 px margin, with the bottom
            // raised to the menu floor.
            var safeR = SurfaceLayout.Area(root.worldBound,
                insetsR.Left + popupMargin, insetsR.Top + popupMargin,
                insetsR.Right + popupMargin, root.layout.height - MenuFloor() + popupMargin);
            var popupSize = rowMenu.layout.size;
            // Before its first layout the menu is assumed to be 180×64.
            var fallback = new Vector2(popupSize.x > 0f ? popupSize.x : 180f, popupSize.y > 0f ? popupSize.y : 64f);
            var anchor = rowMenuAnchor.worldBound;
            var card = listCard.parent.LocalToWorld(listCard.layout);
            // The top follows the anchor row but is clamped so the whole menu stays inside the
            // allowed area.
            var top = Mathf.Clamp(anchor.yMin, safeR.yMin, safeR.yMax - fallback.y);
            var right = new Vector2(card.xMax + popupMargin, top);
            // It goes to the right of the card when it fits there; otherwise it pops up around the
            // ⋯ button, aligned to its right edge.
            var worldPosition = right.x + fallback.x <= safeR.xMax && card.width > 0f
                ? right
                : SurfaceLayout.PopUpAt(fallback, safeR,
                    Rect.MinMaxRect(anchor.xMax - fallback.x, anchor.yMin - popupMargin,
                        anchor.xMax, anchor.yMax + popupMargin));
            var position = root.WorldToLocal(worldPosition);
            rowMenu.style.left = position.x;
            rowMenu.style.top = position.y;
        }

        // Escape closes the nearest open thing.
        void EscapePicker()
        {
            // The site interface's topmost way out goes first; then the row menu; then the list
            // itself.
            if (director.SiteInterface?.CloseTopWayOut() ?? false) return;
            if (rowMenu != null && !rowMenu.ClassListContains("hidden")) { CloseRowMenu(); return; }
            ClosePicker();
        }

        // Marks the anchor button and its row while its menu is open.
        public static void SetRowMenuLit(VisualElement anchor, bool lit)
        {
            // A null anchor, as on the first open, is ignored.
            if (anchor == null) return;
            anchor.EnableInClassList(RowMenuOpenClass, lit);
            anchor.parent?.EnableInClassList(RowMenuOpenClass, lit);
        }

        void CloseRowMenu()
        {
            // Can be called again and again; each call tells the registry the menu closed.
            if (rowMenu == null) return;
            Show(rowMenu, false);
            SetRowMenuLit(rowMenuAnchor, false);
            rowMenuSite = null;
            rowMenuAnchor = null;
            Surfaces.Closed(rowMenuSurface);
        }

        // The site's window or a dialog covers the planet outright.
        bool SiteWindowOver
        {
            // A dialog, or an open page of the site interface, counts as covering the planet.
            get { return DialogOpen || (director != null && director.SiteInterface != null
                && director.SiteInterface.PageOpen); }
        }

        /// <summary>
        /// Holds back the intro card while the site interface's start-over question is open.
        /// </summary>
        bool QuestionOver { get { return director != null && director.SiteInterface != null
            && director.SiteInterface.StartOverOpen; } }

        // The planet's surfaces and when each of them wants to show.
        void RegisterSurfaces()
        {
            // The resident card shows unless held back or a start-over
            // question covers it.
            introSurface = Surfaces.Register(new Surface {
                Id = "intro-card", Kind = SurfaceKind.Card, Scope = SurfaceScope.Planet,
                Attach = SurfaceAttach.Screen, Layer = SurfaceLayer.Planet, Standing = true,
                Element = intro, Owner = this,
                Wanted = () => introWanted && !QuestionOver,
                SetShown = shown => { if (!shown || Time.frameCount > globeShownFrame + 1) ApplyIntro(); }});
            // Closing the list card returns to the landing face.
            pickerSurface = Surfaces.Register(new Surface {
                Id = "planet-list-card", Kind = SurfaceKind.Card, Scope = SurfaceScope.Planet,
                Attach = SurfaceAttach.Screen, Layer = SurfaceLayer.Planet, Element = listCard, Owner = this,
                Close = () => { CloseRowMenu(); face = Face.Landing;
                    // The landing face starts at its top again, and a shown load note asks to be
                    // scrolled back into view.
                    if (introScroll != null) introScroll.scrollOffset = Vector2.zero;
                    if (loadNote != null && !loadNote.ClassListContains("hidden")) loadNoteScrollPending = true;
                    // Unlike ClosePicker, this callback does not report the surface closed, since
                    // the registry itself called it.
                    ApplyIntro(); }});
            // The row menu is a disposable menu anchored to the current ⋯ button; the registry
            // closes it through CloseRowMenu.
            rowMenuSurface = Surfaces.Register(new Surface {
                Id = "picker-menu", Kind = SurfaceKind.Menu, Scope = SurfaceScope.Planet,
                Attach = SurfaceAttach.Anchor, Layer = SurfaceLayer.Planet,
                Modality = SurfaceModality.LightDismiss, Element = rowMenu, Owner = this,
                Anchor = () => rowMenuAnchor, Close = CloseRowMenu });
            // A passive status note: resident while something to say exists.
            bannerSurface = Surfaces.Register(new Surface {
                Id = "server-banner", Kind = SurfaceKind.Notice, Scope = SurfaceScope.Planet,
                Attach = SurfaceAttach.Edge, Layer = SurfaceLayer.Planet, Standing = true,
                Element = serverBanner, Owner = this,
                Wanted = () => bannerWanted && !SiteWindowOver,
                SetShown = shown => Show(serverBanner, shown)});
            // The local-file problem stays shown while it exists, even with
            // a window over the planet.
            pendingSurface = Surfaces.Register(new Surface {
                Id = "pending-problem", Kind = SurfaceKind.Notice, Scope = SurfaceScope.App,
                Attach = SurfaceAttach.Corner, Layer = SurfaceLayer.Planet, Standing = true,
                Element = pendingProblem, Owner = this,
                Wanted = () => pendingWanted,
                SetShown = shown => Show(pendingProblem, shown)});
        }

        void ApplySurfaces()
        {
            // Before RegisterSurfaces has run, there is nothing to apply.
            if (bannerSurface == null) return;
            // Only this interface's standing surfaces are pushed their shown state; the cards and
            // menu follow their own open and close calls.
            foreach (var surface in Surfaces.Registered)
                if (surface.Owner == this && surface.Standing)
                    surface.SetShown?.Invoke(Surfaces.Shows(surface));
        }

        void ClosePicker()
        {
            // The row menu closes even when the card is already on its landing face.
            CloseRowMenu();
            if (face == Face.Landing) return;
            face = Face.Landing;
            // The landing card starts again at its head.
            if (introScroll != null) introScroll.scrollOffset = Vector2.zero;
            if (loadNote != null && !loadNote.ClassListContains("hidden")) loadNoteScrollPending = true;
            ApplyIntro();
            // Tells the registry the list card is gone, so another surface may take the place.
            Surfaces.Closed(pickerSurface);
        }

        // The update notice the player can read right now, or null.
        public string UpdateNotice
        {
            get
            {
                // Null while hidden, so a pending but held-back notice reads as absent.
                if (updateNotice == null || updateNotice.ClassListContains("hidden")) return null;
                return updateNoticeShown?.Text;
            }
        }
        // The notice element itself, for tests.
        public VisualElement UpdateNoticeElement { get { return updateNotice; } }

        // The notice's link, pressed the same way a click does.
        public void PressUpdateLinkForTest() { OpenUpdateLink(); }

        // Marks that the update notice is shown on the planet page.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void MarkPlanetPage() { DesktopUpdate.PlanetPage = true; }

        void NoteLayout(bool touch, bool tablet)
        {
            // The first sample only records the layout; later changes of touch or tablet are
            // reported to the registry.
            if (surfaceLayout.HasValue
                && (surfaceLayout.Value.touch != touch || surfaceLayout.Value.tablet != tablet))
                Surfaces.LayoutChanged(this);
            surfaceLayout = (touch, tablet);
        }

        // The update notice, built once above the ordinary banner; a click on
        // its link opens the download page.
        void BuildUpdateNotice()
        {
            updateNotice = Box(upperRoot, "update-notice", "glass");
            updateNotice.name = "globe-update-notice";
            updateNoticeText = Text(updateNotice, "", "update-notice-text");
            updateNoticeText.name = "globe-update-notice-text";
            // Clicks on the rich text's link tag with the id "download" open the link; other tags
            // are ignored.
            updateNoticeText.RegisterCallback<PointerUpLinkTagEvent>(e =>
            {
                if (e.linkID == "download") OpenUpdateLink();
            });
            Show(updateNotice, false);
            Surfaces.Register(new Surface {
                Id = "globe-update-notice", Kind = SurfaceKind.Notice, Scope = SurfaceScope.Planet,
                Attach = SurfaceAttach.Screen, Layer = SurfaceLayer.Planet, Standing = true,
                Element = updateNotice, Owner = this,
                Wanted = () => updateNoticeWanted && !SiteWindowOver,
                SetShown = shown => Show(updateNotice, shown)});
        }

        void RefreshUpdateNotice()
        {
            if (updateNotice == null) return;
            var pending = DesktopUpdate.Pending;
            // The text and the log line change only when a different notice becomes pending.
            if (pending != updateNoticeShown)
            {
                updateNoticeShown = pending;
                updateNoticeText.text = pending?.RichText ?? "";
                if (pending != null)
                    Debug.Log("Update check (planet): the notice is due: " + pending.Latest
                        + " (this copy: " + pending.Current + ")"
                        + (!pending.ForTest && UpdateCheck.FirstLaunch
                            ? "; held for " + UpdateCheck.LaunchedBuild + "'s first launch on this device." : "."));
            }
            // The first launch of a build stays quiet; the next one shows the
            // notice.
            updateNoticeWanted = pending != null && (pending.ForTest || !UpdateCheck.FirstLaunch);
            // While the server banner shows, the notice sits beneath it.
            var top = bannerWanted && !serverBanner.ClassListContains("hidden")
                && serverBanner.layout.height > 0 ? serverBanner.layout.yMax + 8f : float.NaN;
            // float.Equals treats NaN as equal to NaN, so the no-banner case also skips rewriting.
            if (top.Equals(updateNoticeTop)) return;
            updateNoticeTop = top;
            updateNotice.style.top = float.IsNaN(top)
                ? new StyleLength(StyleKeyword.Null) : new StyleLength(top);
        }

        // Opens whatever destination the shown notice names.
        void OpenUpdateLink()
        {
            var shown = updateNoticeShown;
            // Does nothing without a shown notice or without a destination.
            if (shown == null) return;
            var url = shown.Url;
            if (url != null) DesktopUpdate.Open(url);
        }

        /// <summary>
        /// Counts seconds into the cover's fade-out; SetCover sets it to −1 whenever the cover is
        /// held at full or dropped at once.
        /// </summary>
        float loadingFade = -1f; // < 0: holding at full until a real drop begins
        float travelNoticeUntil = float.NegativeInfinity;
        /// <summary>
        /// −1 matches no ledger version, so the first composition always happens; Build's call sets
        /// it.
        /// </summary>
        int failureNoticeVersion = -1;
        /// <summary>
        /// Whether names are shown; the hysteresis in UpdateMarkers needs its previous value.
        /// </summary>
        bool labelMode;
        Texture2D pinStripes;

        void DrawOutlines(MeshGenerationContext context)
        {
            var paint = context.painter2D;
            // A one-pixel line with mitred corners for every parcel.
            paint.lineWidth = 1f;
            paint.lineJoin = LineJoin.Miter;
            // The accent gold at each parcel's opacity.
            foreach (var (rings, opacity) in outlines)
            {
                paint.strokeColor = new Color(0.96470588f, 0.81176471f, 0.40392157f, opacity);
                paint.BeginPath();
                // UpdateMarkers only stores rings of two or more points, so the first point always
                // exists.
                paint.MoveTo(rings[0]);
                for (var j = 1; j < rings.Count; j++) paint.LineTo(rings[j]);
                // Each ring is closed back to its start and stroked on its own, at its own
                // opacity.
                paint.ClosePath();
                paint.Stroke();
            }
        }
    }
}

/*
 * Builds and runs the gameplay interface as a UI Toolkit document parented under the site host.
 * Attach creates the component, and Build assembles the panel, top bar, mission card, inspector,
 * dock and notices, then wires controller events and hands the controller the callbacks it uses to
 * ask about keys, dialogs and pointer hits. Most event handlers only set the dirty flag, so the
 * interface refreshes later rather than inside the event. Interface pictures come from the site
 * directory into a cache keyed by relative path, read at once or, while a travel cover is up,
 * loaded in the background and adopted by TakeImageLoads. Screen queries turn bottom-left screen
 * points into panel points and pick elements, telling the game where the interface covers the
 * view, where the free play band lies and how much of the bottom it keeps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.Live;
using UnityEngine;
using Torlavex.World;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>The gameplay interface: a UI Toolkit document over the 3D scene.</summary>
    public sealed partial class Hud : MonoBehaviour, Torlavex.Play.IFieldProjector
    {
        /// <summary>
        /// Created in Build; null until Attach has run.
        /// </summary>
        public PanelSettings Panel { get; private set; }
        /// <summary>
        /// Raised by the top bar's brand button; the interface only forwards the click and does
        /// nothing else with it.
        /// </summary>
        public event Action BrandClicked;

        /// <summary>
        /// Host and controller are stored before Build runs because Build reads the host's site and
        /// subscribes to controller events. The object becomes a child of the host, so destroying
        /// the host destroys the interface with it.
        /// </summary>
        public static Hud Attach(ISiteHost bootstrap, SiteController controller)
        {
            var created = new GameObject("Interface").AddComponent<Hud>();
            created.transform.SetParent(bootstrap.transform, false);
            created.bootstrap = bootstrap;
            created.controller = controller;
            ScreenFade.Host = bootstrap;
            created.Build();
            return created;
        }

        /// <summary>
        /// The test override wins whenever it is set; otherwise the scale follows whether the fixed
        /// canvas is active.
        /// </summary>
        public static float DesktopPageScale => DesktopPageScaleOverrideForTest ?? DesktopPageScaleFor(FixedCanvas.Active);
        /// <summary>
        /// With the fixed canvas the page is drawn 4/3 larger, about 1.333; without it, at 1.
        /// </summary>
        public static float DesktopPageScaleFor(bool fixedCanvas) => fixedCanvas ? 4f / 3f : 1f;
        public static float? DesktopPageScaleOverrideForTest { get; set; }

        /// <summary>The interface scale: a -uiScale launch argument when one is given, otherwise
        /// 2 on high-density screens and 1 elsewhere.</summary>
        public static float InterfaceScale()
        {
            // Example: arguments "-uiScale 1.5" give 1.5, parsed with the invariant culture so a
            // comma locale cannot misread it. A trailing "-uiScale" with no value, or a value that
            // is not a number, falls through to the screen check.
            string[] args = LaunchArguments.All;
            int flag = Array.IndexOf(args, "-uiScale");
            if (flag >= 0 && flag + 1 < args.Length &&
                float.TryParse(args[flag + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                return value;
            return RetinaScreen ? 2f : 1f;
        }

        /// <summary>
        /// Batch mode always counts as a normal screen, whatever Screen.dpi reports; otherwise dpi
        /// is compared against BandBesideResources.
        /// </summary>
        public static bool RetinaScreen => !Application.isBatchMode && Screen.dpi >= BandBesideResources;

        public void SetSiteMode(bool site, string location)
        {
            SiteMode = site;
            // The mission card shows only on the site and only while no tutorial is running.
            Show(missionCard, site && tutorial == null);
            if (!site) { coachSoft.Set(false, true); }
            // Status panel and dock follow the site flag directly.
            Show(statusPanel, site);
            Show(dockRow, site);
            locationName.text = location;
            if (!site)
            {
                // Clears any held move so nothing keeps moving once the site view is left.
                controller.SetMoveHeld(false, false);
                // The selection's floating readout has no place off the site.
                HideSelectFloating();
            }
            // The actual redraw waits for the next refresh that checks dirty.
            dirty = true;
        }

        /// <summary>Pixels at the bottom the interface keeps for itself: the safe area plus a
        /// margin on touch, the developer bar with a little air when it is laid out, otherwise 14.</summary>
        public float BottomReserved()
        {
            if (touchActive) return phSafe.Bottom + 12f;  // The stick and jump controls float inside the safe area.
            // Example: a laid-out root 800 high with the developer bar's top at 760 reserves 800 -
            // 760 + 8 = 48 pixels. A zero root height skips this and falls to 14.
            if (DevBarTop() is float barTop && root.layout.height > 0f) return root.layout.height - barTop + 8f;
            return 14f;
        }

        /// <summary>The developer bar's top edge, if the bar is laid out and visible. Null with
        /// the bar hidden, so a hidden bar reserves nothing.</summary>
        float? DevBarTop()
        {
            // The bar's own hidden class is the cheap check, made before any layout is read.
            if (developerBar == null || developerBar.ClassListContains("hidden")) return null;
            Rect bound = developerBar.worldBound;
            // Written as a negation so a NaN height is rejected along with zero.
            if (!(bound.height > 0f) || float.IsNaN(bound.yMin)) return null;
            // An ancestor can hide the bar without the bar's own hidden class, and its still-
            // positioned rect must not reserve space then.
            for (VisualElement v = developerBar; v != null; v = v.parent)
                if (v.resolvedStyle.display == DisplayStyle.None || v.resolvedStyle.visibility == Visibility.Hidden) return null;
            return bound.yMin;
        }

        /// <summary>Where the bottom bars begin, as a share of the root's height measured from its
        /// top; 1 when no bar is laid out.</summary>
        public float BottomBarsTopShare()
        {
            // Example: root from 0 to 800 with the bar top at 720 gives 0.9. The clamp keeps a bar
            // drawn outside the root within 0 to 1.
            if (root != null && root.worldBound.height > 0f && DevBarTop() is float top)
                return Mathf.Clamp01((top - root.worldBound.yMin) / root.worldBound.height);
            return 1f;
        }
        public void SetLocation(string name) => locationName.text = name;
        public void OpenHelpFromOutside() => OpenHelp();
        public void ToggleSoundFromOutside() => ToggleSound();
        public bool PointerOverInterfaceFromOutside() => PointerOverInterface();
        public string PointerTargetDescription()
        {
            // Returns a diagnostic string naming the element under the mouse, its classes and its
            // parent's classes, or "none".
            var panel = root?.panel;
            var mouse = MouseInput.Current;
            if (panel == null || mouse == null) return "none";
            Vector2 pointer = mouse.position.ReadValue();
            // The Input System reports the mouse from the bottom left while the panel counts from
            // the top, so y is flipped before the conversion.
            var element = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel,
                new Vector2(pointer.x, Screen.height - pointer.y)));
            if (element == null) return "none";
            return element.GetType().Name + " '" + element.name + "' [" + string.Join(" ", element.GetClasses()) + "] parent [" + string.Join(" ", element.parent?.GetClasses() ?? Array.Empty<string>()) + "]";
        }

        /// <summary>
        /// The order matters: the root must exist before any builder adds to it, SetPicking must
        /// follow the builders whose elements it walks, UiFonts.Apply comes last to reach every
        /// element, and controller wiring follows the elements its handlers touch.
        /// </summary>
        void Build()
        {
            PlayerPicture.Start();
            // An EventSystem with the Input System UI module is added only when the scene has
            // none, so two never compete for input.
            if (UnityEngine.Object.FindAnyObjectByType<EventSystem>() == null)
                new GameObject("Event System", typeof(EventSystem), typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule)).transform.SetParent(transform, false);

            Panel = ScriptableObject.CreateInstance<PanelSettings>();
            Panel.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/TorlavexTheme");
            // Constant pixel size with InterfaceLayout.Scale as the factor, instead of scaling to
            // a reference resolution.
            Panel.scaleMode = PanelScaleMode.ConstantPixelSize;
            Panel.scale = InterfaceLayout.Scale();
            Panel.sortingOrder = 10;
            Panel.forceGammaRendering = true;
            Torlavex.UI.FixedCanvas.AdoptPanel(Panel);
            document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = Panel;
            root = document.rootVisualElement;
            // Records this instance in activeHud.
            activeHud = this;
            UiClicks.Watch(root);
            root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Hud"));
            UiPalette.Attach(root);
            DropdownMenus.Attach(root);
            root.style.unityFontDefinition = UiFonts.Regular;
            // The root ignores the pointer so empty space passes clicks to the scene.
            root.pickingMode = PickingMode.Ignore;
            LayoutLoopProbe.Watch(root);
            TouchGlide.EndAtEdges(root);
            WireTendView();

            hud = Box(root, "hud");
            BuildLayers();
            BuildTopBar();
            var workspace = Box(hud, "workspace");
            // The context column holds the coach card above the mission card, both built into the
            // same scroll view.
            var context = contextColumn = Scroll(workspace, "context-column");
            BuildCoachCard(context);
            BuildMissionCard(context);
            BuildDevPanel(hud);
            Box(workspace, "workspace-spacer");
            inspectorColumn = Scroll(workspace, "inspector-column");
            BuildInspector(inspectorColumn);
            dockRow = Box(hud, "dock-row");
            BuildDock(Box(dockRow, "action-dock"));
            BuildSelect();
            BuildDecor();
            BuildPhotoButton();
            BuildDeveloperBar();
            Box(hud, "footer-space").pickingMode = PickingMode.Ignore;
            // The developer panel is added before later siblings, so it is brought to the front to
            // draw over them.
            devPanel.BringToFront();
            BuildTooltip();
            BuildFocusRing();
            BuildActionToast();
            BuildFailureNotice();
            BuildUpdateNotice();
            BuildSlowNotice();
            BuildSkillsAside();
            BuildPackDetail();
            BuildJobBars();
            BuildFocusArrow();
            BuildGestureIntro();
            // Applied once, after the hud builders; elements made later by BuildResizing or
            // BuildTendView keep the picking they were given.
            SetPicking(hud);
            BuildResizing();
            UiFonts.Apply(root);

            // Controller notifications mostly set dirty, so several changes in one frame cost a
            // single refresh.
            controller.Changed += () => dirty = true;
            bootstrap.VolunteerGreeted += OnVolunteerGreeted;
            controller.Toasted += _ => dirty = true;
            controller.ToolUsed += NoteToolUsed;
            controller.JobStarted += NoteJobStarted;
            controller.FencedAround += NoteFencedAround;
            controller.ProblemPlace = FrontPlace;
            Toast.PlaceHost = PlaceHost;
            controller.SeedChooserRequested += OpenSeedInventory;
            controller.DiagnosticsToggled += ToggleDiagnostics;
            // The predicate is read when the key arrives, so assigning DevPanelKeyWorks on the
            // next line is still in time.
            controller.DevPanelToggled += () => { if (controller.DevPanelKeyWorks()) PressDev(); };
            // The developer panel key works only without touch, with the interface shown, the
            // developer bar shown and developer tools available.
            controller.DevPanelKeyWorks = () => !touchActive && !uiHidden && devPanel != null
                && DeveloperBarShown && DevToolsAvailable;
            controller.DevResolved += TreesDevResolved;
            controller.DevResolved += DroughtDevResolved;
            controller.DevResult += text =>
            {
                // A server reply settles the pending pouch note: a confirmation shows the note,
                // any other server reply shows itself.
                if (pouchNote != null && text.StartsWith("Server"))
                {
                    text = text.StartsWith("Server confirmed") ? pouchNote : text;
                    pouchNote = null;
                }
                // The settled text goes to the result label, the goats handler and the notice
                // alike.
                devResult.text = text;
                GoatsDevResult(text);
                DevNotice(text);
            };
            controller.ToneRequested += (frequency, seconds) => Tones.Play(frequency, seconds);
            // Every change to the message list bumps messageVersion, so a refresh can tell the
            // list moved on without comparing entries.
            controller.Messages.Added += _ => { messageVersion++; dirty = true; };
            controller.Messages.Cleared += () => { messageVersion++; dirty = true; };
            controller.Messages.Updated += entry => { MessageUpdated(debugMessages, entry); messageVersion++; dirty = true; };
            // Keys stay with the interface while a dialog, a focused input, the filter menu, a
            // capture or the timelapse overlay holds them.
            controller.InterfaceBlocksKeys = () => DialogOpen || TextFieldFocused() || FilterMenuOpen || CaptureHoldsKeys || TimelapseOverlayOpen;
            controller.InterfaceShortcutContext = InterfaceShortcutContext;
            controller.InterfaceWayOut = CloseTopWayOut;
            controller.InterfaceBack = CloseTopInterfaceForBack;
            controller.InterfaceBackSurface = CloseTopInterfaceSurfaceForBack;
            controller.InterfaceHidden = () => uiHidden;
            BindRest();
            controller.InterfaceKeysPaused = () =>
            {
                // An open dropdown menu, or one that was open last frame, holds the keys.
                if (DropdownMenuOpen() || dropdownMenuWasOpen) return true;
                // So does a server picker that has not finished.
                if (ServerPicker.Current is { Finished: false }) return true;
                // Otherwise a top-level screen with its own way out decides.
                return TopQuitScreen?.Invoke().Item1 ?? false;
            };
            // Interface shortcuts are registered before conflicts are reported, so the report
            // covers them too.
            AddInterfaceShortcuts(controller.Shortcuts, this);
            controller.Shortcuts.ReportConflicts();
            controller.DialogOpen = () => DialogOpen;
            controller.DialogPassesAt = TeachFieldPassAt;
            controller.PointerOverInterface = PointerOverInterface;
            controller.InterfaceAt = InterfaceAt;
            controller.PlayBand = PlayBand;
            // A focused button owns Space's activation.
            controller.ButtonFocused = () => root.panel?.focusController?.focusedElement is Button;
            RefreshSoundButton();
            BuildTendView();
            RegisterSurfaces();
            // When the site scope is not active at start, the interface begins in planetary mode
            // with that label.
            if (!Surfaces.Active(SurfaceScope.Site)) SetSiteMode(false, "Planetary view");
        }

        /// <summary>
        /// A null parent leaves the new element unattached; the same holds for Scroll, Text and
        /// Btn.
        /// </summary>
        static VisualElement Box(VisualElement parent, params string[] classes)
        {
            var element = new VisualElement();
            foreach (var cssClass in classes) element.AddToClassList(cssClass);
            parent?.Add(element);
            return element;
        }

        static ScrollView Scroll(VisualElement parent, params string[] classes)
        {
            // Both scrollers are hidden; content still scrolls by wheel or drag.
            var element = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden, verticalScrollerVisibility = ScrollerVisibility.Hidden };
            foreach (var cssClass in classes) element.AddToClassList(cssClass);
            parent?.Add(element);
            return element;
        }

        static Label Text(VisualElement parent, string text, params string[] classes)
        {
            var element = new Label(text);
            foreach (var cssClass in classes) element.AddToClassList(cssClass);
            parent?.Add(element);
            return element;
        }

        /// <summary>
        /// Every button made here also answers a shifted click.
        /// </summary>
        static Button Btn(VisualElement parent, string text, Action click, params string[] classes)
        {
            var button = new Button(click) { text = text };
            AcceptShiftClick(button);
            foreach (var cssClass in classes) button.AddToClassList(cssClass);
            parent?.Add(button);
            return button;
        }

        /// <summary>UI Toolkit treats a shifted click as a selection gesture, so pointer-up
        /// never reaches a plain <see cref="Button"/>. Buttons built here accept the shifted
        /// release as well as the plain one, without changing their callbacks.</summary>
        internal static void AcceptShiftClick(Button button)
        {
            // The shifted filter is added beside the default left-button filter, so plain clicks
            // still work.
            button.clickable.activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse, modifiers = EventModifiers.Shift });
        }

        /// <summary>
        /// Visibility depends only on the "hidden" class, so the stylesheet decides what hiding
        /// looks like.
        /// </summary>
        static void Show(VisualElement element, bool visible) => element.EnableInClassList("hidden", !visible);

        // Only buttons, glass panels and pickable elements take the pointer; plain containers
        // pass clicks through to the scene. Input controls keep their own picking.
        static void SetPicking(VisualElement element)
        {
            // Input controls return before their children are visited, so their inner parts keep
            // UI Toolkit's own picking.
            if (element is ScrollView || element is UnityEngine.UIElements.Slider || element is Toggle || element is TextField || element is IntegerField || element is DropdownField) return;
            // The PickThrough class overrides everything else, even on a button.
            element.pickingMode = !element.ClassListContains(PickThrough)
                && (element is Button || element.ClassListContains("glass") || element.ClassListContains("pickable"))
                ? PickingMode.Position : PickingMode.Ignore;
            foreach (var child in element.Children()) SetPicking(child);
        }

        /// <summary>
        /// Failures are cached too: a missing file or a failed decode stores null, so the disk is
        /// tried once per path.
        /// </summary>
        Texture2D Image(string relative)
        {
            if (images.TryGetValue(relative, out var texture)) return texture;
            var path = SiteData.InterfaceImagePath(bootstrap.Site.Directory, relative);
            Texture2D loaded = null;
            if (File.Exists(path))
            {
                // The 2 by 2 texture is only a holder; LoadImage resizes it to the decoded
                // picture, with mipmaps since the flag is true.
                loaded = InterfaceImage(new Texture2D(2, 2, TextureFormat.RGBA32, true), relative);
                if (!loaded.LoadImage(File.ReadAllBytes(path))) { Destroy(loaded); loaded = null; }
            }
            return images[relative] = loaded;
        }

        /// <summary>Names an interface texture after its path and gives it clamped, anisotropic
        /// sampling that ignores the global mipmap limit.</summary>
        public static Texture2D InterfaceImage(Texture2D texture, string relative)
        {
            texture.name = relative;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.anisoLevel = 4;
            // Ignoring the mipmap limit keeps interface pictures sharp when a lower texture
            // quality is chosen.
            texture.ignoreMipmapLimit = true;
            return texture;
        }

        /// <summary>
        /// Looks up "portraits/&lt;species&gt;.png" through the same cache as every other picture.
        /// </summary>
        Texture2D Portrait(string species) => species == null ? null : Image("portraits/" + species + ".png");

        /// <summary>
        /// Tries the revised picture file first, then the host's picture source, then the portrait.
        /// Example: when the path for "oak" is "portraits/oak.png" the picture is not revised, so
        /// it goes straight to the host's source with revised false.
        /// </summary>
        StyleBackground PouchPicture(string species)
        {
            if (species == null) return new StyleBackground((Texture2D)null);
            var path = PouchPicturePath(species);
            bool revised = path != "portraits/" + species + ".png";
            if (revised)
            {
                var revision = Image(path);
                if (revision != null) return new StyleBackground(revision);
            }
            var sprite = bootstrap.Pictures?.Picture(species, revised);
            if (sprite != null) return new StyleBackground(sprite);
            return new StyleBackground(Portrait(species));
        }

        /// <summary>Marks the seed-pouch slot as out of seeds when a species is chosen and
        /// none of its seeds are left.</summary>
        static void MarkSeedOut(VisualElement slot, string species, int seeds)
        {
            // No chosen species never marks the slot, whatever the count; zero or negative seeds
            // with a species do.
            slot.EnableInClassList(SeedOutClass, species != null && seeds <= 0);
        }

        // The pouch picture's path for the species, as the tutorial names it.
        string PouchPicturePath(string species) =>
            TutorialNames.Picture(bootstrap.Site, controller?.World, species);

        /// <summary>Seed-pouch picture that avoids a synchronous read while the travel cover is up:
        /// the cached picture when it is loaded, otherwise the portrait once the revised picture is
        /// known to be missing.</summary>
        StyleBackground PouchPictureOrLater(string species)
        {
            // With a host picture source the ordinary synchronous path is used.
            if (bootstrap.Pictures != null) return PouchPicture(species);
            var path = PouchPicturePath(species);
            var picture = ImageOrLater(path);
            // The portrait is tried only once the revised picture is cached as missing; while its
            // load is still pending the pouch stays blank.
            if (picture == null && images.TryGetValue(path, out var known) && known == null)
                picture = ImageOrLater("portraits/" + species + ".png");
            return new StyleBackground(picture);
        }

        /// <summary>The cached image, a direct read when nothing covers the screen, or else a
        /// background load that repaints the pouch when it finishes; null until then.</summary>
        Texture2D ImageOrLater(string relative)
        {
            // A cached null is returned as well, so a missing file is not looked for again.
            if (images.TryGetValue(relative, out var cached)) return cached;
            var connecting = bootstrap.Director;
            // Without a director, or with its cover down, the image is read at once.
            if (connecting == null || !connecting.Cover.Covered) return Image(relative);
            // A load already pending is not started twice.
            if (imageLoads.ContainsKey(relative)) return null;
            var path = SiteData.InterfaceImagePath(bootstrap.Site.Directory, relative);
            // A missing file is settled at once as null, so no load starts for it.
            if (!File.Exists(path)) return images[relative] = null;
            // TakeImageLoads adopts the finished load like any other interface image.
            imageLoads[relative] = TextureLoad.Start(path, true, true, false);
            return null;
        }

        // Adopts the background image loads that have finished and repaints the pouch.
        void TakeImageLoads()
        {
            // Cheap return on frames with nothing pending.
            if (imageLoads.Count == 0) return;
            List<string> finished = null;
            foreach (var pending in imageLoads)
                if (pending.Value.IsDone) (finished ?? (finished = new List<string>())).Add(pending.Key);
            if (finished == null) return;
            foreach (var key in finished)
            {
                var load = imageLoads[key];
                imageLoads.Remove(key);
                // A load that throws on Take is cached as null so it is not tried again, and the
                // warning names the path.
                try { images[key] = InterfaceImage(load.Take(), key); }
                catch (Exception error) { UnityEngine.Debug.LogWarning("Interface image " + key + ": " + error.Message); images[key] = null; }
            }
            // Clearing pouchKey and setting dirty make the next refresh repaint the pouch with the
            // adopted pictures.
            pouchKey = null;
            dirty = true;
        }

        bool PointerOverInterface()
        {
            var mouse = MouseInput.Current;
            // No mouse means the pointer is never over the interface.
            return mouse != null && InterfaceAt(mouse.position.ReadValue());
        }

        /// <summary>The playing band, measured off the live layout: the screen-space gap between
        /// the top bar's bottom edge and the dock's top edge, as (bottom, top). Null when either
        /// is not laid out or they leave no gap.</summary>
        public (float, float)? PlayBand()
        {
            // The top bar is found by its class rather than held in a field.
            var bar = hud?.Q(className: "topbar");
            if (bar == null || dockRow == null || bar.worldBound.height <= 0f || dockRow.worldBound.height <= 0f) return null;
            // Layout coordinates are scaled into pointer space before being flipped.
            float scale = FixedCanvas.LayoutScale(Panel) / ActionToast.CaptureScale;
            // Example: with PointerHeight 1000, a scale of 1, the bar's bottom at 60 and the
            // dock's top at 900, top is 940 and bottom is 100, giving (100, 940).
            float top = FixedCanvas.PointerHeight - bar.worldBound.yMax * scale;
            float bottom = FixedCanvas.PointerHeight - dockRow.worldBound.yMin * scale;
            // The negation also turns away NaN edges and a dock overlapping the bar.
            if (!(bottom < top)) return null;
            return (bottom, top);
        }

        /// <summary>Whether a screen point, measured from the bottom left, meets the interface.</summary>
        public bool InterfaceAt(Vector2 screen)
        {
            var panel = root?.panel;
            if (panel == null) return false;
            // The y flip turns a bottom-left screen point into the top-left form the panel
            // expects.
            return InterfaceAtPanel(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y)));
        }

        /// <summary>Whether the panel point meets an interface element that takes the pick, so
        /// empty space between panels stays with the scene.</summary>
        public bool InterfaceAtPanel(Vector2 point) => InterfaceElementAtPanel(point) != null;

        /// <summary>The interface element under a panel point, or null where only the root takes
        /// the pick.</summary>
        public VisualElement InterfaceElementAtPanel(Vector2 point)
        {
            var panel = root?.panel;
            var hit = panel?.Pick(point);
            // A pick landing on the root counts as empty space, so the scene keeps it.
            if (hit == null || hit == root) return null;
            return hit;
        }

        public Focusable FocusedElement => root.panel?.focusController?.focusedElement;

        bool TextFieldFocused()
        {
            var focused = root.panel?.focusController?.focusedElement;
            // These controls take keyboard input, so the game must not read keys while one has
            // focus.
            return focused is TextField || focused is IntegerField || focused is UnityEngine.UIElements.Slider
                || focused is SliderInt || focused is Toggle || focused is DropdownField;
        }

        void BuildTopBar()
        {
            var bar = Box(hud, "topbar", "glass");

            // Brand mark on the left.
            var brand = Box(bar, "topbar-left");
            brandButton = Btn(brand, "", () => BrandClicked?.Invoke(), "brand-button");
            brandButton.tooltip = "Zoom out to project overview";
            var mark = Box(brandButton, "brand-mark");
            // A gradient background with a globe icon drawn on top makes the brand mark.
            mark.style.backgroundImage = VectorIcon.Gradient(new Color32(144, 209, 107, 255), new Color32(45, 118, 84, 255), 145f, 64);
            mark.Add(VectorIcon.Globe(26));
            var chip = Box(bar, "location-chip");
            // One project, matched by its name or its project id, always gets a fixed label; every
            // other site shows its own name.
            locationName = Text(chip, bootstrap.Site.name == "Pacific Flight" || bootstrap.Site.ProjectId == "pacific-flight"
                ? "Pacific Flight" : bootstrap.Site.name, "location-name", "w7");
            BuildCalendar(chip);

            var actions = Box(bar, "top-actions");
            soundButton = Btn(actions, "", ToggleSound, "sound-button");
            // The speaker reads the sound flag through a callback, so it draws the current state
            // when repainted.
            speaker = VectorIcon.Speaker(22, () => controller.SoundOn);
            soundButton.Add(speaker);
            RefreshSoundButton();
            // Settings gear, stroked in the text colour.
            var options = Btn(actions, "", OpenSettings, "icon-button", "settings-button");
            var gear = VectorIcon.Gear(22);
            gear.StrokeToken = "text";
            options.Add(gear);
            options.tooltip = "Settings";
            var help = Btn(actions, "?", OpenHelp, "icon-button");
            help.tooltip = "Controls and help";
        }

        void ToggleSound()
        {
            // The flag flips first, and the button, the tone player and the remembered setting all
            // follow it.
            controller.SoundOn = !controller.SoundOn;
            RefreshSoundButton();
            Tones.SoundOn = controller.SoundOn;
            SoundSetting.Remember(controller.SoundOn);   // remembered on this device
            if (controller.SoundOn)
            {
                // Tones.SoundOn is set before this, so the confirming tone is actually heard.
                Tones.Play(ProjectNoticeWidth, 0.08f);
                Torlavex.Live.Soundscape.Prepare();
            }
            else
            {
                Torlavex.Live.Soundscape.Silence();
            }
        }

        public void RefreshSoundButton()
        {
            soundButton.EnableInClassList("on", controller.SoundOn);
            // The tooltip names the action a click would take, not the current state.
            soundButton.tooltip = controller.SoundOn ? "Sound off" : "Sound on";
            // Marked for repaint because the stroke changed outside any layout change.
            speaker.StrokeToken = controller.SoundOn ? "vivid-93" : "text";
            speaker.MarkDirtyRepaint();
        }

        void BuildMissionCard(VisualElement parent)
        {
            var card = missionCard = Box(parent, "mission-card", "glass");
            var opener = missionsOpener = Btn(card, "", OpenMissions, "mission-button");
            Text(opener, "Mission", "eyebrow-muted", "w8");
            missionTitle = Text(opener, "", "mission-title", "w7");
            missionSteps = Box(opener, "mission-progress");
            missionSteps.pickingMode = PickingMode.Ignore;   // the opener around it takes the click
        }

        void RefreshMission(Torlavex.Presentation.SiteViewModel view)
        {
            var mission = view.Mission;
            // Compared first so an unchanged goal does not reassign the text on every refresh; a
            // null goal shows as empty.
            if (missionTitle.text != mission.Goal) missionTitle.text = mission.Goal ?? "";
            // Example: title "Plant", goal "Plant five trees" and detail "Use the seed pouch" give
            // "Plant: Use the seed pouch"; when title equals goal, only the detail is shown.
            var tip = mission.Title == mission.Goal ? mission.Detail : mission.Title + ": " + mission.Detail;
            // missionTip holds the last tooltip, so the button is updated only when it changes.
            if (missionTip != tip) missionsOpener.tooltip = missionTip = tip;
            SetMissionSteps(missionSteps, mission);
        }

        /// <summary>A one-pixel-wide vertical ramp from the bottom colour through the middle
        /// colour to the top colour, shared by every completed mission step.</summary>
        public static Texture2D MissionBarFillTexture()
        {
            // Built once and shared; HideAndDontSave keeps it across scene loads and out of saved
            // assets.
            if (missionBarFill != null) return missionBarFill;
            const int steps = 16;
            var fill = new Texture2D(1, steps, TextureFormat.RGBA32, false)
            {
                name = "MissionBarFill",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            var top = MissionBarTopColor;
            var middle = MissionBarMidColor;
            var bottom = MissionBarBottomColor;
            var pixels = new Color32[steps];
            for (int i = 0; i < steps; i++)
            {
                // With 16 rows, t runs i / 15: row 0 is the bottom colour and row 15 the top.
                float t = i / (float)(steps - 1);
                // Rows at or above PortraitWideShare blend middle toward top over a span of 0.35;
                // Color.Lerp clamps anything past that to the top colour.
                var color = t >= PortraitWideShare
                    ? Color.Lerp(middle, top, (t - PortraitWideShare) / 0.35f)
                    : Color.Lerp(bottom, middle, t / PortraitWideShare);
                pixels[i] = color;
            }
            fill.SetPixels32(pixels);
            // Uploads the rows without generating mipmaps and keeps the pixels readable.
            fill.Apply(false, false);
            return missionBarFill = fill;
        }

        /// <summary>Keeps one plate per mission step, marks the done and current ones, and
        /// lights the done ones with the shared fill ramp.</summary>
        public static void SetMissionSteps(VisualElement steps, Torlavex.Presentation.MissionView mission)
        {
            if (steps == null || mission == null) return;
            // Plates are rebuilt only when the step count changes; otherwise the existing ones are
            // restyled.
            if (steps.childCount != mission.Count)
            {
                steps.Clear();
                for (int i = 0; i < mission.Count; i++)
                {
                    var segment = new VisualElement { pickingMode = PickingMode.Ignore };
                    segment.AddToClassList("mission-progress-part");
                    steps.Add(segment);
                }
            }
            Texture2D fill = null;
            for (int i = 0; i < steps.childCount; i++)
            {
                var segment = steps[i];
                // Example: Count 4 and Step 2 leave plates 0 and 1 done, plate 2 current and plate
                // 3 plain; a Step of 4 or more marks every plate done and none current.
                bool done = i < mission.Step;
                bool current = i == mission.Step;
                segment.EnableInClassList("mission-progress-done", done);
                segment.EnableInClassList("mission-progress-now", current);
                if (done)
                {
                    // The shared texture is fetched only when some plate is done.
                    if (fill == null) fill = MissionBarFillTexture();
                    // Only reassign when the plate does not already show the ramp.
                    if (segment.style.backgroundImage.value.texture != fill)
                        segment.style.backgroundImage = new StyleBackground(fill);
                }
                else if (segment.style.backgroundImage.keyword != StyleKeyword.Null)
                {
                    segment.style.backgroundImage = StyleKeyword.Null;
                }
            }
        }
    }
}

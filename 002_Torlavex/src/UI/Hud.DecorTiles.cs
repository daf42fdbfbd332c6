/*
 * Builds the decorate catalogue and the developer status bar of the Hud. FillDecorCatalogue builds
 * an optional head holding tabs and a close button, then a tile container, and hands off to
 * ShowDecorTab. ShowDecorTab rebuilds the tiles for one group and stores a DecorTileKey in each
 * tile's userData. MarkDecorTiles and MarkDecorCounts later read those keys to mark the chosen
 * tile and to fill the stock counts, and FitDecorTiles sizes the tiles of the fitted variant. The
 * second half decides from capabilities and launch arguments whether developer tools show,
 * composes the skills chip text, and builds the bar, its overflow panel and the debug-message
 * panel as fields that other members share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Play;
using Torlavex.UI.TechTree;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // ----- Decorate: the catalogue's group tabs and tiles -----
        void FillDecorCatalogue(VisualElement parent, DecorCatalogueView view)
        {
            // Stores the host on the view before any of its parts are built.
            view.Parent = parent;
            var groups = DecorGroupsListed();
            // The head carries the tabs and the close button.
            var head = ReferenceEquals(parent, decorStrip) ? Box(parent, "decor-strip-head") : null;
            // With no listed groups, no tab row is built and Tabs stays empty. The opening choice
            // below then falls back to FirstOrDefault, which gives null, and ShowDecorTab with a
            // null group offers every listed look.
            if (groups.Count > 0)
            {
                var tabs = Box(head ?? parent, "decor-tabs");
                tabs.name = "decor-tabs";
                foreach (var group in groups)
                {
                    var name = group;
                    // The click handler captures the copied name, so each button opens its own
                    // group.
                    var button = Btn(tabs, DecorTabWord(group), () =>
                    {
                        Feedback.Raise(Feedback.Kind.Selection);
                        ShowDecorTab(view, name);
                    }, "decor-tab");
                    button.name = "decor-tab-" + group;
                    // ShowDecorTab highlights tabs through this map, and MarkDecorTiles checks it
                    // to tell whether a group has a tab here.
                    view.Tabs[group] = button;
                }
            }
            if (head != null)
                CloseX(head, "decor-strip-close", () =>
                {
                    // Closing clears the open flag first so that ShowDecorStrip applies the closed
                    // state.
                    decorStripOpen = false;
                    ShowDecorStrip();
                }, "decor-strip-x");
            // Fitted tiles sit in a plain box and are resized on every geometry change, because
            // their size depends on the box's resolved size. Otherwise tiles go into the content
            // container of a horizontal scroll, so the Clear and adds in ShowDecorTab act on the
            // scrolled content.
            if (view.Fit)
            {
                view.Tiles = Box(parent, "decor-tiles", "decor-tiles-fit");
                view.Tiles.RegisterCallback<GeometryChangedEvent>(_ => FitDecorTiles(view));
            }
            else
            {
                var scroll = new ScrollView(ScrollViewMode.Horizontal) { verticalScrollerVisibility = ScrollerVisibility.Hidden };
                scroll.AddToClassList("decor-tile-scroll");
                parent.Add(scroll);
                view.Tiles = scroll.contentContainer;
                view.Tiles.AddToClassList("decor-tiles");
            }
            // The opening tab is the current item's group when that group has a tab. The `?? ""`
            // avoids looking up a null key. Otherwise the first tab opens, or null when there are
            // none.
            var group0 = DecorLooks.LookOf(controller.DecorItem).Group;
            ShowDecorTab(view, view.Tabs.ContainsKey(group0 ?? "") ? group0 : view.Tabs.Keys.FirstOrDefault());
        }

        /// <summary>
        /// Rebuilds the whole tile set on every call, then applies fonts, marks the choice, fills
        /// counts and fits, in that order, so that each later step sees the new tiles.
        /// </summary>
        void ShowDecorTab(DecorCatalogueView view, string group)
        {
            BonusTabShown(group);
            view.Group = group;
            foreach (var (name, button) in view.Tabs)
                button.EnableInClassList("decor-tab-on", name == group);
            view.Tiles.Clear();
            // Looks that are not listed are not offered.
            foreach (var look in DecorLooks.Ordered.Where(look =>
                (group == null || look.Group == group) && DecorLooks.Listed(look)))
            {
                // A plant look expands into one tile per seedling species from DecorSeedlings.
                // Every other look gets one item tile.
                if (!DecorPlantLook(look)) AddDecorTile(view, look);
                else foreach (var (species, name) in DecorSeedlings()) AddDecorSpeciesTile(view, look, species, name);
            }
            UiFonts.Apply(view.Tiles);
            // This may switch to another tab through a nested ShowDecorTab. The counts and fitting
            // below then run again on the replaced tiles.
            MarkDecorTiles(view);
            MarkDecorCounts(view, controller.World);
            if (view.Fit) FitDecorTiles(view);
        }

        /// <summary>One look: its picture, its name and its swatch row.</summary>
        void AddDecorTile(DecorCatalogueView view, DecorLooks.Look look)
        {
            var item = look.Id;
            var tile = Box(view.Tiles, "decor-tile");
            // A null species marks a plain item tile. The marking and counting passes match tiles
            // by this key.
            tile.userData = new DecorTileKey(item, null);
            var pick = Btn(tile, "", () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                // The tile body chooses the item with palette index -1, while each swatch passes
                // its own index.
                controller.ChooseDecor(item, -1);
                // Close is optional, so a host without a close action keeps the catalogue open
                // after a pick.
                view.Close?.Invoke();
            }, "decor-tile-pick");
            pick.name = "decor-tile-" + item;
            var picture = Box(pick, "decor-tile-picture");
            var image = DecorPicture(look, 0);
            if (image != null) picture.style.backgroundImage = image;
            else
            {
                // A missing picture is painted magenta and labelled. The error is logged only the
                // first time per item, because Add on the decorPictureMissing set returns false
                // for an item already added.
                picture.style.backgroundColor = Color.magenta;
                Text(picture, "No picture", "decor-tile-missing");
                if (decorPictureMissing.Add(item))
                    Debug.LogError($"Decor: the catalogue has no picture for {item} ({look.Picture ?? "looks.json names none"}): render it into Resources/Decor/Pictures.");
            }
            // Only flower items get a count label. Its name equals DecorTileCountName for a key
            // with a null species, so MarkDecorCounts can find it, and tiles without a label are
            // skipped there.
            if (DecorCounts(item)) DecorCountLabel(picture, "decor-tile-count-" + item);
            Text(pick, DecorTileName(look.Name ?? item), "decor-tile-name");
            var swatches = Box(tile, "decor-tile-swatches");
            FillSwatches(swatches, look, -1, paletteIndex =>
            {
                controller.ChooseDecor(item, paletteIndex);
                view.Close?.Invoke();
            }, "decor-tile-swatch-" + item, "decor-tile-swatch");
        }

        /// <summary>One species of a plant look, with its species' own picture.</summary>
        void AddDecorSpeciesTile(DecorCatalogueView view, DecorLooks.Look look, string species, string name)
        {
            var tile = Box(view.Tiles, "decor-tile");
            tile.userData = new DecorTileKey(look.Id, species);
            var pick = Btn(tile, "", () =>
            {
                Feedback.Raise(Feedback.Kind.Selection);
                controller.ChooseDecorPlant(species);
                view.Close?.Invoke();
            }, "decor-tile-pick");
            pick.name = "decor-tile-" + look.Id + "-" + species;
            var picture = Box(pick, "decor-tile-picture");
            var image = DecorSpeciesPicture(look, species);
            // With no species picture, the square keeps its stylesheet look; there is no magenta
            // fallback here.
            if (!(image is null)) picture.style.backgroundImage = image;
            // Every species tile gets a count label, which shows the held seedlings of that
            // species.
            DecorCountLabel(picture, DecorTileCountName(new DecorTileKey(look.Id, species)));
            Text(pick, DecorTileName(name ?? species), "decor-tile-name");
        }

        /// <summary>
        /// For example, item "rose" with no species gives "decor-tile-count-rose", and with species
        /// "red" it gives "decor-tile-count-rose-red".
        /// </summary>
        static string DecorTileCountName(DecorTileKey key)
            => key.Species == null ? "decor-tile-count-" + key.Item : $"decor-tile-count-{key.Item}-{key.Species}";

        /// <summary>Marks the tile of the current choice. When the chosen item belongs to another
        /// tab and no tile here shows it, switches to that tab once.</summary>
        void MarkDecorTiles(DecorCatalogueView view)
        {
            if (view?.Tiles == null) return;
            var chosen = controller.DecorItem;
            var group = DecorLooks.LookOf(chosen).Group;
            // A switch needs four things: the chosen item's group is not the shown one, that group
            // has a tab, no tile here carries the item, and no switch has yet happened for this
            // item. The last check makes the jump happen once per choice, so a later manual tab
            // change is not undone.
            if (group != view.Group && view.Tabs.ContainsKey(group ?? "")
                && view.Tiles.Children().All(tile => !(tile.userData is DecorTileKey key) || key.Item != chosen)
                && decorMarkedItem != chosen)
            {
                // The nested ShowDecorTab calls this method again for the new group and marks the
                // tiles itself, so this call returns at once.
                decorMarkedItem = chosen;
                ShowDecorTab(view, group);
                return;
            }
            decorMarkedItem = chosen;
            foreach (var tile in view.Tiles.Children())
            {
                // Same compares both the item and the species. Swatches are marked only inside the
                // chosen tile, where their int userData equals the current palette.
                var chosenTile = tile.userData is DecorTileKey key && key.Same(chosen, controller.DecorSpecies);
                tile.EnableInClassList("decor-tile-chosen", chosenTile);
                var swatches = tile.Q(className: "decor-tile-swatches");
                if (swatches != null)
                    foreach (var swatch in swatches.Children())
                        swatch.EnableInClassList("decor-swatch-chosen", chosenTile && swatch.userData is int paletteIndex && paletteIndex == controller.DecorPalette);
            }
        }

        /// <summary>Flower looks offer live counts.</summary>
        static bool DecorCounts(string id)
            => id != null && Decor.Catalog.TryGetValue(id, out var entry) && entry.IsFlower;

        /// <summary>A count label over a tile's picture, hidden until it is set.</summary>
        Label DecorCountLabel(VisualElement picture, string name)
        {
            var label = Text(picture, "", "decor-count");
            label.name = name;
            label.pickingMode = PickingMode.Ignore;
            Show(label, false);
            return label;
        }

        void SetDecorCount(Label label, string text)
        {
            // Returns early when the text is unchanged and the "hidden" class already matches the
            // rule that an empty text is hidden.
            if (label == null || (label.text == text && label.ClassListContains("hidden") == (text.Length == 0))) return;
            label.text = text;
            Show(label, text.Length > 0);
        }

        /// <summary>A tile's count: the held seedlings of its species, otherwise the village's
        /// stock of the item. A tile with none is dimmed.</summary>
        void MarkDecorCounts(DecorCatalogueView view, JObject world)
        {
            if (view?.Tiles == null) return;
            foreach (var tile in view.Tiles.Children())
            {
                if (!(tile.userData is DecorTileKey key)) continue;
                var label = tile.Q<Label>(DecorTileCountName(key));
                if (label == null) continue;
                // Item tiles count the world's stock and species tiles count held seedlings. The
                // text is never empty, so "0" is shown as well and the tile is dimmed when the
                // count is below 1.
                long count = key.Species == null ? Decor.Stock(world, key.Item) : DecorSeedCount(key.Species);
                SetDecorCount(label, count.ToString());
                tile.EnableInClassList("decor-tile-empty", count < 1);
            }
        }

        /// <summary>The fitted variant: the tiles fill the panel and their size follows it. Each
        /// column count is tried until a tile would be narrower than its widest row needs, and the
        /// one giving the biggest picture wins (fewer rows on a tie).</summary>
        void FitDecorTiles(DecorCatalogueView view)
        {
            // Worked example: a 400×300 box holding 6 tiles of 2 children each. need is
            // 2×30+14=74. One column gives side −32 with 6 rows. Two columns give tile width 193
            // and side 18 with 3 rows. Three columns give tile width 126 and side 68 with 2 rows.
            // Four columns tie at side 68 with 2 rows, which is not fewer, so three columns are
            // kept. Five columns give tile width 73, below 74, so the loop stops.
            var box = view.Tiles.contentRect;
            float TileWidth(int columns) => Mathf.Floor(((box.width - columns) / columns) - 6.0f);
            var count = view.Tiles.childCount;
            if (count == 0 || box.width < 1.0f || box.height < 1.0f) return;
            // need comes from the child count of the fullest tile. DefaultIfEmpty keeps Max from
            // failing on an empty sequence.
            var need = (view.Tiles.Children().Select(t => t.childCount).DefaultIfEmpty(0).Max() * FitSwatchStep) + TileFrame;
            var bestColumns = 1;
            var bestSide = 0.0f;
            var bestRows = int.MaxValue;
            for (var columns = 1; columns <= count; columns++)
            {
                // One column is always tried, however narrow it is. Because bestSide starts at 0,
                // when every side is zero or negative the result stays at one column.
                if (columns > 1 && TileWidth(columns) < need) break;
                var rows = Mathf.CeilToInt(count / (float)columns);
                var side = Mathf.Min(148.0f, (box.width / columns) - 6.0f - TileFrame, (box.height / rows) - 6.0f - 76.0f);
                if (side > bestSide || (side == bestSide && rows < bestRows))
                {
                    bestSide = side;
                    bestColumns = columns;
                    bestRows = rows;
                }
            }
            // The picture side is rounded down and clamped between PhotoWordsProbeSize and 148, so
            // it can end up larger than the computed side.
            var picture = Mathf.Clamp(Mathf.Floor(bestSide), PhotoWordsProbeSize, 148.0f);
            var tileWidth = TileWidth(bestColumns);
            foreach (var tile in view.Tiles.Children())
            {
                tile.style.width = tileWidth;
                var square = tile.Q(className: "decor-tile-picture");
                if (square != null) { square.style.width = picture; square.style.height = picture; }
            }
        }

        /// <summary>The one line the decorate catalogue needs of a finished picture: a single-
        /// channel picture wears its mask colour flat, and a non-square one is dragged by the
        /// tile's square. Null when the picture is fine.</summary>
        public static string DecorPictureProblem(VisualElement picture, bool cropped = false)
        {
            // A missing picture, or a background that is not a Texture2D, reports "no picture".
            // Any of the listed single-channel formats reports its format name.
            if (!(picture?.resolvedStyle.backgroundImage.texture is Texture2D painting)) return "no picture";
            switch (painting.format)
            {
                case TextureFormat.Alpha8: case TextureFormat.R8: case TextureFormat.R16: case TextureFormat.RHalf:
                case TextureFormat.RFloat: case TextureFormat.BC4: case TextureFormat.EAC_R: case TextureFormat.EAC_R_SIGNED:
                    return $"single-channel {painting.format}";
            }
            // A cropped picture need not be square.
            if (cropped)
                return null;
            var box = picture.layout;
            // The square test allows a difference of 5% of the longer side. For example, 100×104
            // differs by 4 against 5.2 and passes, while 100×110 reports "100×110".
            return Mathf.Abs(box.height - box.width) <= 0.05f * Mathf.Max(box.width, box.height)
                ? null : $"{box.width:0.#}×{box.height:0.#}";
        }

        // `-devtools 0` on the command line turns the developer bar off.
        static bool DeveloperBarAllowed()
        {
            var args = LaunchArguments.All;
            var option = Array.IndexOf(args, "-devtools");
            // Only "-devtools" followed directly by "0" returns false. A missing flag, a flag that
            // is the last argument, or any other value such as "1" keeps the bar allowed.
            return option < 0 || option + 1 >= args.Length || args[option + 1] != "0";
        }

        bool DatafilesAvailable => DatafileGates.CanOpen(controller.Capabilities);
        bool Stage2 => (string)controller.KnownCapabilities?["releaseChannel"] == "stage2";
        bool DevToolsAvailable => DevToolsShown(controller.KnownCapabilities);
        // Dev tools show on the stage 2 channel, when the server sets `debug`, or when its
        // capabilities open the data files.
        internal static bool DevToolsShown(JObject known)
            => (string)known?["releaseChannel"] == "stage2"
            || DevToolsIn(known);
        static bool DevToolsIn(JObject capabilities)
            => (bool?)capabilities?["debug"] == true
            || DatafileGates.CanOpen(capabilities);
        public bool DeveloperBarShown => developerBar != null && !developerBar.ClassListContains("hidden");
        public void OpenDebugMessages()
        {
            // Opens only when developer tools are enabled and the panel is hidden, and renders the
            // list before marking it opened. dirty is set in every case.
            if (controller.DeveloperToolsEnabled && debugMessagesPanel.ClassListContains("hidden"))
            {
                ShowDebugMessages(true);
                RenderMessages(debugMessages, true);
                MessagesOpened(debugMessages);
            }
            dirty = true;
        }
        void ShowDebugMessages(bool open) => ShowDevSurface(debugMessagesSurface, debugMessagesPanel, open);

        // Skills: one word on the chip, the whole line in its tooltip.
        public string DevFeaturesLine => SkillsAccess.DevLine(SkillsAccessNow);

        public SkillsAccess.Now SkillsAccessNow
        {
            get
            {
                // Progression state is read when there is no skill source or when the source is a
                // ProgressionSkillSource. Any other source reports its own Enabled. Training is
                // read from the world only in SiteMode.
                var switchOn = skillSource == null || skillSource is ProgressionSkillSource ? ProgressionState.Current?.On : skillSource.Enabled;
                var training = SiteMode ? SkillsAccess.TrainingOf(controller.World) : null;
                return SkillsAccess.Of(switchOn, training, Net.ServerFeatures.On("progression"), true);
            }
        }

        public string DevFeaturesChipText
        {
            get
            {
                // Any state not named here reads "server fault".
                var access = SkillsAccessNow.State switch
                {
                    SkillsAccess.State.NoWorld => "no world",
                    SkillsAccess.State.Live => "on",
                    SkillsAccess.State.Tutorial => "tutorial",
                    SkillsAccess.State.SwitchOff => "switch off",
                    SkillsAccess.State.Waiting => "waiting",
                    _ => "server fault",
                };
                var off = Net.ServerFeatures.ShownOff().Select(entry => entry.Id).ToList();
                // For example, this gives "Skills: on" with nothing off, or "Skills: on · Off: a,
                // b" when features a and b are shown as off.
                return $"Skills: {access}" + (off.Count == 0 ? "" : " · Off: " + string.Join(", ", off));
            }
        }

        void UpdateFeaturesChip()
        {
            // Does nothing before the bar is built. Text and tooltip are written only when they
            // change.
            if (featuresChip == null) return;
            var word = DevFeaturesChipText;
            if (featuresValue.text != word) featuresValue.text = word;
            var line = DevFeaturesLine;
            if (featuresChip.tooltip != line) featuresChip.tooltip = line;
        }

        void BuildDeveloperBar()
        {
            // The bar starts hidden. Its children go left side, feedback group, right side, and
            // that order sets their layout order.
            developerBar = Box(hud, "developer-bar", "hidden");
            // The left half holds Dev and the build identity, the right half the status groups.
            var left = devBarLeft = Box(developerBar, "dev-bar-side", "dev-bar-left");
            devToggle = Btn(left, "Dev ⇧`", PressDev, "dev-bar-button", "dev-toggle", "mono");
            buildIdentity = Text(left, BuildInfo.Identity, "build-identity", "mono");
            BuildFeedbackGroup(developerBar);
            devBarRight = Box(developerBar, "dev-bar-side", "dev-bar-right");
            var status = devBarExtras = Box(devBarRight, "dev-bar-group", "dev-bar-extras");
            BuildBuildReady(devBarRight);
            debugToggle = Btn(status, "▶ Debug messages 0", () =>
            {
                // The hidden state is read before toggling, and the list is rendered only when
                // opening.
                var opening = debugMessagesPanel.ClassListContains("hidden");
                ShowDebugMessages(opening);
                if (opening) { RenderMessages(debugMessages, true); MessagesOpened(debugMessages); }
            }, "dev-bar-disclosure", "mono");
            debugToggle.tooltip = "Debug messages: open or close the list";
            var fpsGroup = performanceChip = Box(status, "performance-chip");
            fpsGroup.AddToClassList("pickable");
            fpsGroup.tooltip = "Frames per second";
            fpsValue = Text(fpsGroup, "—", "fps-value", "mono");
            // The fps and altitude values carry WidestText samples of three and four digits.
            fpsValue.userData = new InterfaceOverflow.WidestText { Text = "888" };
            Text(fpsGroup, "FPS", "fps-unit", "mono");
            var altitudeGroup = altitudeChip = Box(status, "performance-chip", "altitude-chip");
            altitudeGroup.AddToClassList("pickable");
            altitudeGroup.tooltip = "Camera height above the ground";
            Text(altitudeGroup, "Alt", "fps-unit", "altitude-label", "mono");
            altitudeValue = Text(altitudeGroup, "—", "fps-value", "altitude-value", "mono");
            altitudeValue.userData = new InterfaceOverflow.WidestText { Text = "8888" };
            Text(altitudeGroup, "m", "fps-unit", "mono");
            // The skills chip goes first in the right half.
            var features = featuresChip = Box(devBarRight, "performance-chip", "features-chip");
            features.name = "dev-bar-features";
            features.AddToClassList("pickable");
            featuresValue = Text(features, "Skills: waiting", "fps-unit", "mono");
            // The chip is created after the status group and the build-ready element, so
            // SendToBack is what moves it to the front of the right half.
            features.SendToBack();
            diagnosticsButton = Btn(status, "Diagnostics `", ToggleDiagnostics, "dev-bar-button", "mono");
            // The overflow button opens a panel on the shared overlay layer holding what the bar
            // has no room for.
            devBarMore = Btn(devBarRight, "…", () => ShowDevBarMore(devBarMorePanel.ClassListContains("hidden")),
                "dev-bar-button", "dev-bar-more", "mono", "hidden");
            devBarMore.tooltip = "More: build, debug messages, FPS, altitude, Diagnostics";
            devBarMore.RegisterCallback<GeometryChangedEvent>(_ => PlaceDevBarMore());
            devBarMorePanel = Box(overlayLayer, "dev-bar-more-panel", "hidden");
            devBarMorePanel.pickingMode = PickingMode.Position;
            InheritSizing(devBarMorePanel, "devbar", new Vector2(1.0f, 1.0f));
            devBarMoreTop = Box(devBarMorePanel, "dev-bar-more-top");
            CloseX(devBarMoreTop, "dev-bar-more-close", () => ShowDevBarMore(false), "close-x");
            devBarMoreBody = Box(devBarMorePanel, "dev-bar-more-body");
            debugMessagesPanel = Box(overlayLayer, "debug-messages-panel", "hidden");
            // Overlay panels follow the developer bar's sizing.
            InheritSizing(debugMessagesPanel, "devbar", new Vector2(1.0f, 1.0f));
            debugMessagesPanel.pickingMode = PickingMode.Position;
            var heading = Box(debugMessagesPanel, "dev-panel-heading-row", "debug-messages-heading");
            Text(heading, "Debug messages", "dev-panel-heading", "mono", "w7");
            CloseX(heading, "debug-messages-close", () => ShowDebugMessages(false), "close-x");
            // Shows "Connecting…" until the sync status is set elsewhere.
            syncStatus = Text(debugMessagesPanel, "Connecting…", "sync-status", "mono");
            var older = Btn(debugMessagesPanel, "Show older debug messages", () => ShowOlderMessages(debugMessages), "dev-bar-button", "debug-older", "mono");
            // MessageList receives the older-messages button and a predicate that reports whether
            // the panel is open.
            debugMessages = MessageList(debugMessagesPanel, "debug", "No debug messages yet.", older, () => !debugMessagesPanel.ClassListContains("hidden"));
            debugMessages.List.AddToClassList("debug-message-list");
        }

        /// <summary>Test-only: the last measured developer-bar widths and texts.</summary>
        public string DevBarWidthsForTest
            => $"side {devBarSide:0.0}, Dev {devBarToggleWidth:0.0}, label {devBarLabelWidth:0.0}, extras {devBarExtrasWidth:0.0}, … {devBarMoreWidth:0.0}, "
            + $"notice {DevBarNoticeWidth:0.0}, FPS “{fpsValue?.text}”, Alt “{altitudeValue?.text}”, “{debugToggle?.text}”";
    }
}

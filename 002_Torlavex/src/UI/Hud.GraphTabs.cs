/*
 * Builds the graph section of the statistics card and decides which graphs exist in the current
 * session. BuildGraphs creates the type and period menus, the view chips, two chart panels with a
 * style table for each, a shared range brush and the notes. The menu callbacks and chips call
 * SelectTab, SelectView or SelectRange, which update the shared sb* state and then call
 * RefreshGraphs. GraphTabs rebuilds the tabs, views and metric ids from sbAvailable and the site's
 * pest kinds. SetGraphsActive always calls ResetGraphsForSession first, so selections, series and
 * pending replies from an earlier session or generation never carry over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.Live;
using Torlavex.Net;
namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// The graph card: the menus that choose a graph and its period, the
        /// view chips, two chart panels and the notes below them.
        /// </summary>
        private void BuildGraphs(VisualElement parent)
        {
            // The card is also kept in sbGraphCard, so RenderGraphControls can reapply fonts to
            // the whole card later.
            VisualElement card = sbGraphCard = Box(parent, "sb-graphs");
            VisualElement menus = Box(card, "gr-top");
            sbGraphType = GraphSelect(menus, "graph-type", "gr-type");
            // The chosen label is matched back to a tab by label, so if two tabs share a label the
            // first one wins. Picking the tab that is already current does nothing, so its hidden
            // lines are not cleared.
            sbGraphType.RegisterValueChangedCallback(evt =>
            {
                GraphTab tab = sbGraphTypes.FirstOrDefault(t => t.Label == evt.newValue);
                if (tab != null && tab.Id != sbTabId)
                {
                    SelectTab(tab.Id);
                }
            });
            Box(menus, "gr-top-space");
            Text(menus, "Time Period:", "gr-period-label");
            sbGraphPeriod = GraphSelect(menus, "graph-period", "gr-period");
            // The period choices are fixed once from SbRanges. The default is set without
            // notifying, so building the card does not start a refresh.
            sbGraphPeriod.choices = SbRanges.Select(r => r.label).ToList();
            sbGraphPeriod.SetValueWithoutNotify(RangeLabel(HistoryCache.Range.All));
            sbGraphPeriod.RegisterValueChangedCallback(evt =>
            {
                // The loop calls SelectRange for every range whose label matches the chosen text.
                foreach ((HistoryCache.Range range, string label) in SbRanges)
                {
                    if (label == evt.newValue)
                    {
                        SelectRange(range);
                    }
                }
            });

            // Why this view shows what it shows. Empty until a view has
            // something to say about itself.
            sbGraphScopeNote = Text(card, "", "gr-scope-note", "hidden");
            // RenderGraphControls fills the chips; the tiles start hidden until a view asks for
            // them.
            sbGraphChips = Box(card, "gr-chips");
            sbGraphTiles = Box(card, "gr-tiles", "hidden");

            // Exactly two panels are built. Each panel's position in sbPanels matches its style
            // table in sbLineStyles, and StyleOf depends on that.
            for (int i = 0; i < 2; i++)
            {
                VisualElement panel = Box(card, "gr-panel");
                Label title = Text(panel, "", "gr-panel-title", "w7");
                Label subtitle = Text(panel, "", "gr-panel-sub");
                // The lambdas capture this copy, so each chart reads its own panel index and not
                // the loop variable's final value of 2.
                int index = i;
                // Each chart asks this class for line names, and asks its own panel's style table
                // for each line's colour and dash.
                HistoryChart chart = new HistoryChart(false)
                {
                    NameOf = MetricLabel,
                    ColorOf = (id, _) => StyleOf(index, id).Color,
                    DashOf = id => StyleOf(index, id).Dash,
                    ValueColorOf = SoilTrendColor,
                };
                panel.Add(chart);
                VisualElement legend = Box(panel, "gr-legend");
                sbPanels.Add((panel, title, subtitle, chart, legend));
                sbLineStyles.Add(new Dictionary<string, SeriesStyle>());
            }
            // sbChart is the first panel's chart.
            sbChart = sbPanels[0].Chart;

            // Both panels share one brush. Resetting it returns every graph to the whole history.
            sbBrush = new RangeBrush { name = "graph-range-brush" };
            sbBrush.Changed += BrushChanged;
            sbBrush.Reset += () => SelectRange(HistoryCache.Range.All);
            // Both charts listen for changes, but only the chart that is currently sbBrushChart
            // realigns the brush, so the brush follows whichever chart holds it.
            foreach ((VisualElement _, Label _, Label _, HistoryChart chart, VisualElement _) in sbPanels)
            {
                chart.PlotChanged += () =>
                {
                    if (chart == sbBrushChart)
                    {
                        AlignBrush();
                    }
                };
                chart.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    if (chart == sbBrushChart)
                    {
                        AlignBrush();
                    }
                });
            }
            // A new layout of the brush or its track also realigns it, because its position
            // depends on their sizes.
            sbBrush.RegisterCallback<GeometryChangedEvent>(_ => AlignBrush());
            sbBrush.Track.RegisterCallback<GeometryChangedEvent>(_ => AlignBrush());

            VisualElement notes = Box(card, "gr-notes");
            sbGraphStatus = Text(notes, "", "gr-status", "hidden");
            sbGraphSummary = Text(notes, "", "gr-note", "hidden");
            // The handler is added when the card enters a panel and removed when it leaves. While
            // detached, a status colour change does not redraw the card.
            card.RegisterCallback<AttachToPanelEvent>(_ => PlantStatusColors.Changed += RecolorGraphs);
            card.RegisterCallback<DetachFromPanelEvent>(_ => PlantStatusColors.Changed -= RecolorGraphs);
            // The card's own laid-out width decides the chart height: a
            // narrow card gets shorter charts.
            card.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // The width is NaN or zero until the first layout pass, and using it then would
                // set the wrong height.
                float cardWidth = card.layout.width;
                if (float.IsNaN(cardWidth) || cardWidth <= 0f)
                {
                    return; // not laid out yet
                }
                // For example, a card 580 wide gets gr-narrow and 200-high charts, and a card 640
                // wide gets 230-high charts.
                card.EnableInClassList("gr-narrow", cardWidth < 600f);
                foreach ((VisualElement _, Label _, Label _, HistoryChart chart, VisualElement _) in sbPanels)
                {
                    chart.style.height = cardWidth < 600f ? 200 : 230;
                }
            });
        }

        /// <summary>The menus that choose the graph, at the head of the card.</summary>
        private static DropdownField GraphSelect(VisualElement parent, string name, string kind)
        {
            // Every menu gets the two shared classes plus its own kind class.
            DropdownField dropdown = new DropdownField { name = name };
            dropdown.AddToClassList("sb-select");
            dropdown.AddToClassList("gr-select");
            dropdown.AddToClassList(kind);
            parent.Add(dropdown);
            return dropdown;
        }

        /// <summary>The menu's name for a range, for reading back into it.</summary>
        private static string RangeLabel(HistoryCache.Range range) =>
            SbRanges.First(r => r.range == range).label;

        /// <summary>Refetch and redraw, for when a status colour changed.</summary>
        private void RecolorGraphs()
        {
            // Redraws only while the graph is open and a graph and view were already shown, using
            // the last ones shown.
            if (sbGraphActive && sbShownGraph != null && sbShownView != null)
            {
                ShowGraph(sbShownGraph, sbShownView);
            }
        }

        /// <summary>
        /// All graph types. New types are added here.
        /// </summary>
        private List<GraphTab> GraphTabs()
        {
            // A scope with no entry gives an empty list, so its views get no metrics instead of
            // failing.
            List<string> Available(string scope) =>
                sbAvailable.TryGetValue(scope, out List<string> metrics) ? metrics : new List<string>();
            // At most this many prefixed ids per view, in id order.
            const int MaxSpeciesLines = 15;
            // Ordinal filtering and sorting keep the order the same under every culture. With 20
            // matching ids, only the first 15 in ordinal order become lines.
            List<string> Prefixed(string scope, string prefix) =>
                Available(scope)
                    .Where(id => id.StartsWith(prefix, StringComparison.Ordinal))
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .Take(MaxSpeciesLines)
                    .ToList();

            // The lines a status graph would draw: one per status, present
            // or not, so a colour means the same in every graph.
            List<string> ByStatus(string kind) => Statuses.Select(status => $"{kind}:{status}").ToList();
            // One chart panel of a view: its title, subtitle, the series it stacks (null: all)
            // and whether it stacks them as percentages.
            GraphPanel btn(string title, string subtitle, Func<string, bool> include, bool percent) =>
                new GraphPanel { Title = title, Subtitle = subtitle, Include = include, Percent = percent };
            // Overview comes first in the returned list, so it is the default when no tab is
            // selected or the selected id is gone.
            GraphTab overview = new GraphTab
            {
                Id = "overview",
                Label = "Overview",
            };
            // The braces below only scope the status view's local variable.
            List<GraphView> ov = overview.Views;
            {
            GraphView status = new GraphView
            {
                Id = "status",
                Label = "Natives and invasives",
                Tiles = true,
                Missing = "This graph starts with this update. For earlier living trees, see Trees & shrubs → Total.",
            };
            // One fetch covers the woody and ground-cover lines for every status, plus four extra
            // ids. Each panel below selects its own lines with its predicate.
            status.Metrics = ByStatus("woody").Concat(ByStatus("groundCover")).Concat(new[]
            {
                "grass:invasive", "coverSlots", "nativeSpecies", "selfSown:native",
            }).ToList();
            // Two panels from one fetch, with one set of tiles.
            status.Panels.Add(btn(
                "Trees and shrubs",
                "Living plants by status",
                id => id.StartsWith("woody:", StringComparison.Ordinal),
                false));
            // Here the predicate keeps only groundCover:* ids, while the first panel keeps woody:*
            // ids.
            status.Panels.Add(btn(
                "Grasses and ground cover",
                "% of ground-cover space (3 slots per hex)",
                id => id.StartsWith("groundCover:", StringComparison.Ordinal),
                true));
            // This is the overview's only view, so no chips are shown for it.
            ov.Add(status);
            }
            GraphTab trees = new GraphTab
            {
                Id = "trees",
                Label = "Trees & shrubs",
            };
            // Tabs with several views get one chip per view, in the order they are added.
            trees.Views.Add(new GraphView
            {
                Id = "status",
                Label = "By status",
                Missing = "This graph starts with this update. For earlier living trees, see Trees & shrubs → Total.",
                Metrics = ByStatus("woody"),
                Panels =
                {
                    btn(
                        "Trees and shrubs",
                        "Living plants by status",
                        null,
                        false),
                },
            });
            // Metrics here is a collection initializer that adds to the view's own list, unlike
            // the views that assign a new list.
            trees.Views.Add(new GraphView
            {
                Id = "total",
                Label = "Total",
                Metrics = { "trees" },
                Panels =
                {
                    btn(
                        "Living trees",
                        "Trees and shrubs, mapped crowns included",
                        null,
                        false),
                },
            });
            // Toggles is set only on views whose metrics come from Prefixed, where the number of
            // lines depends on the data.
            trees.Views.Add(new GraphView
            {
                Id = "species",
                Label = "By species",
                Toggles = true,
                Metrics = Prefixed("project", "plantedSpecies:"),
                Panels =
                {
                    btn(
                        "Trees by species",
                        "Living trees, hand-planted and self-sown",
                        null,
                        false),
                },
            });
            trees.Views.Add(new GraphView
            {
                Id = "player",
                Label = "Hand-planted",
                Toggles = true,
                Metrics = Prefixed("project", "playerSpecies:"),
                Panels =
                {
                    btn(
                        "Hand-planted trees",
                        "Living trees that a player planted, by species",
                        null,
                        false),
                },
            });
            trees.Views.Add(new GraphView
            {
                Id = "natural",
                Label = "Self-sown",
                Toggles = true,
                Metrics = Prefixed("project", "naturalSpecies:"),
                Panels =
                {
                    btn(
                        "Self-sown trees and shrubs",
                        "Living plants that came up by themselves, by species",
                        null,
                        false),
                },
            });

            // The catalogue is what says which cover species are grasses:
            // a form field, not a name.
            List<string> grassSpecies = Prefixed("project", "coverSpecies:")
                .Where(id => IsGrass(id.Substring("coverSpecies:".Length))).ToList();
            // Grasses uses the same status, species and cover ids as the overview, but shows each
            // set as its own view.
            GraphTab grasses = new GraphTab
            {
                Id = "grasses",
                Label = "Grasses",
            };
            // coverSlots is added to the per-status grass lines.
            grasses.Views.Add(new GraphView
            {
                Id = "status",
                Label = "By status",
                Missing = "This graph starts with this update. For earlier living trees, see Trees & shrubs → Total.",
                Metrics = ByStatus("grass").Append("coverSlots").ToList(),
                Panels =
                {
                    btn(
                        "Grasses",
                        "% of ground-cover space: native grass against invasive grasses",
                        null,
                        true),
                },
            });
            // Coverage in every view, alongside whatever the view is about.
            grasses.Views.Add(new GraphView
            {
                Id = "species",
                Label = "By species",
                Toggles = true,
                Missing = "This graph starts with this update. For earlier living trees, see Trees & shrubs → Total.",
                Metrics = grassSpecies.Append("coverSlots").ToList(),
                Panels =
                {
                    btn(
                        "Grasses by species",
                        "% of ground-cover space",
                        null,
                        true),
                },
            });
            // Uses the same groundCover status lines as the overview's second panel, plus
            // coverSlots.
            grasses.Views.Add(new GraphView
            {
                Id = "cover",
                Label = "All ground cover",
                Missing = "This graph starts with this update. For earlier living trees, see Trees & shrubs → Total.",
                Metrics = ByStatus("groundCover").Append("coverSlots").ToList(),
                Panels =
                {
                    btn(
                        "Ground cover",
                        "Grasses and other ground covers, % of ground-cover space",
                        null,
                        true),
                },
            });
            // The flower species list is capped at 15 by Prefixed, like the tree species.
            GraphTab flowers = new GraphTab
            {
                Id = "flowers",
                Label = "Flowers",
            };
            // Flower species ids are named through DecorLooks in MetricLabel, not through the
            // catalogue.
            flowers.Views.Add(new GraphView
            {
                Id = "species",
                Label = "By species",
                Toggles = true,
                Missing = "This graph starts with this update: flowers were not counted before.",
                Metrics = Prefixed("project", "flowerSpecies:"),
                Panels =
                {
                    btn(
                        "Flowers by species",
                        "Living flowers: on the ground, in pots and on trees",
                        null,
                        false),
                },
            });
            flowers.Views.Add(new GraphView
            {
                Id = "total",
                Label = "Total",
                Missing = "This graph starts with this update: flowers were not counted before.",
                Metrics = { "flowers", "flowersGrowing" },
                Panels =
                {
                    btn(
                        "Flowers",
                        "Living flowers, and those still growing from seed",
                        null,
                        false),
                },
            });
            // These are the only views that set a Scope, and "regional" matches the scope passed
            // to Prefixed.
            GraphTab seeds = new GraphTab
            {
                Id = "seeds",
                Label = "Seed bank",
            };
            // Scope tells the fetch where to read from. Views without a Scope set none here.
            seeds.Views.Add(new GraphView
            {
                Id = "total",
                Label = "Total",
                Scope = "regional",
                Metrics = { "storedSeeds" },
                Panels =
                {
                    btn(
                        "Stored seeds",
                        "All species in the regional bank",
                        null,
                        false),
                },
            });
            // Species ids come from the regional list, so a project with no regional entry gets an
            // empty view.
            seeds.Views.Add(new GraphView
            {
                Id = "species",
                Label = "By species",
                Scope = "regional",
                Toggles = true,
                Metrics = Prefixed("regional", "storedSpecies:"),
                Panels =
                {
                    btn(
                        "Stored seeds by species",
                        "Seeds in accessions",
                        null,
                        false),
                },
            });
            // One view per kind of animal the site has; a kind the site lacks
            // has no view.
            IReadOnlyList<PestKind> pestKinds = PestKind.ForSite(controller.Site);
            // With exactly one pest kind, the tab is titled after that kind; with none or several,
            // it gets the generic title.
            GraphTab animals = new GraphTab
            {
                Id = "animals",
                Label = pestKinds.Count == 1 ? $"{PestKindTitles.ManyTitle(pestKinds[0])} & fences" : "Animals & fences",
            };
            // The view ids come from the kind's own id and field names, so each kind adds its own
            // views in the order ForSite returns them.
            foreach (PestKind kind in pestKinds)
            {
                animals.Views.Add(new GraphView
                {
                    Id = kind.Id,
                    Label = $"Living {kind.Many}",
                    Metrics = { kind.Id },
                    Panels = { btn($"Living {kind.Many}", "Animals on the project now", null, false) },
                });
                // The meals view's id and metric are both the kind's MealsField.
                animals.Views.Add(new GraphView
                {
                    Id = kind.MealsField,
                    Label = $"{kind.SingularTitle} meals",
                    Metrics = { kind.MealsField },
                    Panels = { btn($"{kind.SingularTitle} meals", "Plants eaten, counted since measurement began", null, false) },
                });
                // Only the harms this kind has a field for.
                List<string> harms = new[] { kind.TrampledField, kind.ShooedField, kind.BreaksField }
                    .Where(field => field != null).ToList();
                // A kind with no trample, shoo or break field gets no harm view. One with only
                // some of them gets lines for just those.
                if (harms.Count > 0)
                {
                    animals.Views.Add(new GraphView
                    {
                        Id = $"{kind.Id}Harm",
                        Label = "Tramples, shoos, breaks",
                        Metrics = harms,
                        Panels = { btn($"{kind.SingularTitle} tramples, shoos and fence breaks", "Counted since measurement began", null, false) },
                    });
                }
            }
            // Fences is added after the loop, so it is present even on a site with no pest kinds.
            animals.Views.Add(new GraphView
            {
                Id = "fences",
                Label = "Fences",
                Metrics = { "fences" },
                Panels = { btn("Fences", "(posts + lines) ÷ 2", null, false) },
            });

            // Soil: its quality, and the weed seeds in it.
            GraphTab soil = new GraphTab
            {
                Id = "soil",
                Label = "Soil",
            };
            // soilHexes is fetched with the quality line, but the panel's predicate leaves it out.
            soil.Views.Add(new GraphView
            {
                Id = "quality",
                Label = "Soil quality",
                Missing = "This graph starts with this update: the soil was not measured before.",
                Metrics = { "soilQuality", "soilHexes" },
                Panels =
                {
                    btn(
                        "Soil quality",
                        "Every land hex's soil quality added up, 1 to 4 each and 0 below quality 1. " +
                        "Natives raise it as they grow. A tutorial counts its own hexes until the win.",
                        id => id != "soilHexes",
                        false),
                },
            });
            // This view fetches a single line and draws it without a predicate.
            soil.Views.Add(new GraphView
            {
                Id = "weeds",
                Label = "Weed pressure",
                Missing = "This graph starts with this update: the soil was not measured before.",
                Metrics = { "weedPressure" },
                Panels =
                {
                    btn(
                        "Weed pressure",
                        "Invasive seeds in the soil of every hex. It falls as natives replace the weeds.",
                        null,
                        false),
                },
            });

            // These three tabs each have one view, so their chips are hidden.
            GraphTab coverage = new GraphTab
            {
                Id = "coverage",
                Label = "Hexes with trees",
            };
            GraphTab nativeSpecies = new GraphTab
            {
                Id = "nativeSpecies",
                Label = "Native species",
            };
            GraphTab collected = new GraphTab
            {
                Id = "collected",
                Label = "Collected and planted",
            };

            // This panel is built directly as a GraphPanel with Percent set, not through btn.
            coverage.Views.Add(new GraphView
            {
                Id = "coverage",
                Label = "Hexes with trees",
                Metrics = { "treeCoveragePercent" },
                Panels =
                {
                    new GraphPanel
                    {
                        Title = "Hexes with trees",
                        Subtitle = "% of playable hexes",
                        Percent = true,
                    },
                },
            });
            // nativeSpecies here is a single count line; the overview fetches the same id
            // alongside the status lines.
            nativeSpecies.Views.Add(new GraphView
            {
                Id = "nativeSpecies",
                Label = "Native species",
                Missing = "This graph starts with this update. For earlier living trees, see Trees & shrubs → Total.",
                Metrics = { "nativeSpecies" },
                Panels =
                {
                    btn(
                        "Native species",
                        "Native species with at least one living plant",
                        null,
                        false),
                },
            });
            // Three lines share one panel; OwnColor gives each its own fixed colour.
            collected.Views.Add(new GraphView
            {
                Id = "seeds",
                Label = "Collected and planted",
                Metrics = { "seedsCollected", "playerPlanted", "naturallyPlanted" },
                Panels =
                {
                    btn(
                        "Collected and planted seeds",
                        "Counted since measurement began",
                        null,
                        false),
                },
            });

            // This order is the order of the type menu.
            return new List<GraphTab>
            {
                overview,
                trees,
                grasses,
                flowers,
                soil,
                seeds,
                animals,
                coverage,
                nativeSpecies,
                collected,
            };
        }

        /// <summary>
        /// A fixed colour per trend metric.
        /// </summary>
        private static Color TrendColor(string id) => id switch
        {
            "trees" => Rgb(0x7CC54A),
            "treeCoveragePercent" => Rgb(0x5DBFA0),
            "goats" => Rgb(0xE8DCC2),
            "cows" => Rgb(0xD9D4CC),
            "flowers" => Rgb(0xF08CC0),
            _ => Rgb(0xE3BD66),
        };

        /// <summary>
        /// Whether a species is a grass, by its form in the catalogue rather
        /// than by its name.
        /// </summary>
        private bool IsGrass(string speciesId)
        {
            // Get can return null. Then entry?.form is null and the pattern fails, so an unknown
            // species is not counted as a grass.
            SpeciesCatalog.Entry entry = controller.Catalog.Get(speciesId);
            return entry?.form is "bunchgrass" or "stoloniferous-grass";
        }

        /// <summary>
        /// A line's fixed colour: its status colour for a status line, a set
        /// colour for known metrics, or nothing, and the caller uses the
        /// palette.
        /// </summary>
        private Color? OwnColor(string id)
        {
            // A status line has a non-empty prefix before its first colon. For example,
            // "woody:native" gives at = 5 and the suffix "native". An id such as ":native" gives
            // at = 0 and goes to the switch.
            int at = id.IndexOf(':');
            if (at > 0 && Statuses.Contains(id.Substring(at + 1)))
            {
                // Status lines take the shared status colour, so one status keeps the same colour
                // in every graph.
                return PlantStatusColors.ColorOf(id.Substring(at + 1));
            }
            // Known metric ids have fixed colours. Any other id returns null, and the caller falls
            // back to the palette.
            return id switch
            {
                "trees" => Rgb(0x2E7D32),
                "treeCoveragePercent" => Rgb(0x00796B),
                "nativeSpecies" => PlantStatusColors.ColorOf("native"),
                "flowers" => Rgb(0xC2185B),
                "flowersGrowing" => Rgb(0x558B2F),
                "goats" => Rgb(0x8D6E63),
                "goatMeals" => Rgb(0xC2410C),
                "cows" => Rgb(0x6D4C41),
                "cowMeals" => Rgb(0xC2410C),
                "cowTramples" => Rgb(0xA16207),
                "cowsShooed" => Rgb(0x2A78D6),
                "cowBreaks" => Rgb(0x7B1FA2),
                "fences" => Rgb(0xA16207),
                "storedSeeds" or "seedsCollected" => Rgb(0xA16207),
                "playerPlanted" => Rgb(0x2A78D6),
                "naturallyPlanted" => Rgb(0x009E73),
                "soilQuality" => SoilColor(0.5f),
                "weedPressure" => SoilColor(0.5f),
                _ => null,
            };
        }

        /// <summary>
        /// A line's style in one panel: the one assigned to it there, or else
        /// its own colour (the palette's first where it has none) with the
        /// first dash.
        /// </summary>
        private SeriesStyle StyleOf(int panel, string id)
        {
            SeriesStyle style;
            // The bounds check guards a panel index beyond the style tables. An id with no entry
            // in the table falls through to the colour below.
            if (panel < sbLineStyles.Count
                && sbLineStyles[panel].TryGetValue(id, out style))
            {
                return style;
            }
            Color? own = OwnColor(id);
            // The fallback uses dash 0, and the palette's first colour when OwnColor returns null.
            return new SeriesStyle(own ?? GraphStyles.Palette[0], 0);
        }

        /// <summary>Display name for a metric, including per-species ids.</summary>
        private string MetricLabel(string id)
        {
            // Fixed labels come first, so they override the status and species naming below.
            if (SbMetricLabels.TryGetValue(id, out string label))
            {
                return label;
            }
            // Only the part after the first colon is used. For example, "woody:native" becomes a
            // status word, and "plantedSpecies:x" becomes x's catalogue name.
            string[] split = id.Split(':');
            if (split.Length < 2)
            {
                return id;
            }
            // The status check comes before the prefix checks, so any prefix followed by a status
            // name is labelled as a status.
            if (Statuses.Contains(split[1]))
            {
                return PlantStatusColors.Word(split[1]);
            }
            if (split[0] == "flowerSpecies")
            {
                return DecorLooks.LookOf(split[1]).Name;
            }
            // A species missing from the catalogue shows its raw id.
            return controller.Catalog.Get(split[1])?.name ?? split[1];
        }

        /// <summary>The selected graph, or the first.</summary>
        private GraphTab CurrentTab(List<GraphTab> tabs) =>
            tabs.FirstOrDefault(t => t.Id == sbTabId) ?? tabs[0];

        /// <summary>The shown view in a tab, defaulting to its first.</summary>
        private GraphView CurrentView(GraphTab tab) =>
            tab.Views.FirstOrDefault(v =>
                sbViewOfTab.TryGetValue(tab.Id, out string viewId)
                && v.Id == viewId)
            ?? tab.Views[0];

        /// <summary>
        /// Only the selected id is stored here. CurrentTab falls back to the first tab if no tab
        /// has this id.
        /// </summary>
        private void SelectTab(string tabId)
        {
            sbTabId = tabId;
            // Lines hidden in one view are this view's: opening another
            // starts with every line shown, even one that shows the same
            // metric under the same name.
            sbHiddenSeries.Clear();
            // sbHiddenFresh marks the hidden set as freshly cleared for the next refresh.
            sbHiddenFresh = true;
            RefreshGraphs();
        }

        /// <summary>One range for every panel and every graph.</summary>
        private void SelectRange(HistoryCache.Range range)
        {
            // A chosen range replaces any custom window, and -1 clears that window's fetch time.
            sbRange = range;
            sbWindow = null;
            sbWindowFetchAt = -1f;
            RefreshGraphs();
        }

        /// <summary>
        /// Each tab remembers its view, so returning to a tab reopens the same view until the
        /// session resets.
        /// </summary>
        private void SelectView(string tabId, string viewId)
        {
            sbViewOfTab[tabId] = viewId;
            sbHiddenSeries.Clear();
            sbHiddenFresh = true;
            RefreshGraphs();
        }

        /// <summary>
        /// The graph's whole page but the chart. Rebuilt only when the
        /// available views change - rebuilding the choices on every refresh
        /// would close an open menu.
        /// </summary>
        private void RenderGraphControls(
            List<GraphTab> tabs,
            GraphTab tab,
            GraphView view)
        {
            // The key joins every tab's id with its view ids, then the current tab, the view, and
            // the range or "window". For example
            // "overview:status|trees:status,total|…|trees|total|All". A change in metrics that
            // leaves the view ids the same does not rebuild the controls.
            string key = string.Join("|", tabs.Select(t =>
                t.Id + ":" + string.Join(",", t.Views.Select(v => v.Id))))
                + "|" + tab.Id + "|" + view.Id + "|" + (!sbWindow.HasValue
                    ? sbRange.ToString() : "window");
            if (key == sbControlsKey)
            {
                return;
            }
            sbControlsKey = key;
            sbGraphTypes.Clear();
            sbGraphTypes.AddRange(tabs);
            // The values are set without notifying, so rebuilding the controls does not call
            // SelectTab or SelectRange again.
            sbGraphType.choices = tabs.Select(t => t.Label).ToList();
            sbGraphType.SetValueWithoutNotify(tab.Label);
            // While a custom window is active, the period menu shows CustomPeriod instead of a
            // range label.
            sbGraphPeriod.SetValueWithoutNotify(
                !sbWindow.HasValue ? RangeLabel(sbRange) : CustomPeriod);
            sbGraphChips.Clear();
            // One view has nothing to choose between.
            Show(sbGraphChips, tab.Views.Count > 1);
            foreach (GraphView option in tab.Views)
            {
                // Copied per iteration so each chip's click selects its own view.
                string viewId = option.Id;
                VisualElement chip = Btn(
                    sbGraphChips,
                    option.Label,
                    () => SelectView(tab.Id, viewId),
                    "gr-chip");
                // The chip names depend only on the tab and view ids, so they stay the same across
                // rebuilds.
                chip.name = "graph-view-" + tab.Id + "-" + option.Id;
                chip.EnableInClassList("gr-on", option.Id == view.Id);
            }
            // Built after the page exists, so the fallback walk finds its
            // text in the tree.
            UiFonts.Apply(sbGraphCard);
        }

        /// <summary>
        /// An empty message hides the status line.
        /// </summary>
        private void SetGraphStatus(string message)
        {
            sbGraphStatus.text = message;
            Show(sbGraphStatus, message != "");
        }

        /// <summary>
        /// Fetch only while the graph is actually open. Closing drops a late
        /// answer before it can repaint.
        /// </summary>
        private void SetGraphsActive(bool value)
        {
            // The session check runs first, even when closing, so a new session is cleared before
            // anything is fetched.
            ResetGraphsForSession();
            bool active = value && SeedBankOpen;
            if (active == sbGraphActive)
            {
                return;
            }
            sbGraphActive = active;
            if (active)
            {
                // The next periodic refresh is scheduled 5 seconds of unscaled time after opening,
                // and one fetch starts now.
                sbNextGraphRefresh = Time.unscaledTime + 5f;
                RefreshGraphs();
            }
            else
            {
                // Bumping the revision makes any reply still in flight stale, so a late answer
                // cannot repaint the closed graph.
                sbGraphRevision++;
                sbGraphLoading = false;
            }
        }

        /// <summary>
        /// A graph is this session's view of its own history. A new session
        /// or generation must not inherit the old series, tabs, hidden
        /// series, or an old request's reply.
        /// </summary>
        private void ResetGraphsForSession()
        {
            WorldSession session = controller.Session;
            // With no session, the generation is -1.
            long generation = session?.Generation ?? -1L;
            // sbGraphSessionSeen makes the first call always reset, even if a null session and -1
            // already match the stored defaults.
            if (sbGraphSessionSeen
                && ReferenceEquals(session, sbGraphSession)
                && generation == sbGraphGeneration)
            {
                return;
            }
            sbGraphSessionSeen = true;
            sbGraphSession = session;
            sbGraphGeneration = generation;
            // Bumping the revision here invalidates a pending reply that was made for the previous
            // session.
            sbGraphRevision++;
            sbGraphLoading = false;
            // Marking the graph inactive means that SetGraphsActive, which runs this reset first,
            // then sees a change and fetches again if the graph is open.
            sbGraphActive = false;
            sbTabId = "overview";
            sbViewOfTab.Clear();
            sbAvailable.Clear();
            sbHiddenSeries.Clear();
            // An empty key never matches a real key, so the next RenderGraphControls rebuilds the
            // menus and chips.
            sbControlsKey = "";
            sbRange = HistoryCache.Range.All;
            sbWindow = null;
            sbWindowFetchAt = -1f;
            // With no graph shown, RecolorGraphs does nothing until the next draw.
            sbShownGraph = null;
            sbGraphSummary.text = "";
            Show(sbGraphSummary, false);
            Show(sbGraphTiles, false);
            SetGraphStatus("");
            // Both charts and their legends are cleared so no line from the old session stays
            // visible.
            foreach ((VisualElement _, Label _, Label _, HistoryChart chart, VisualElement legend)
                in sbPanels)
            {
                chart.ShowMessage("");
                legend.Clear();
            }
            Show(sbBrush, false);
        }
    }
}

/*
 * Holds the small predicates, key selectors and formatters that the self-test hands to LINQ
 * queries and UI Toolkit lookups. Each method reads one seed record, visual element, job, map
 * cell, renderer, catalogue entry or tuple and returns a yes/no test, a sort key or a piece of
 * text. None of them keeps state between calls, so they can run in any order and any number of
 * times. The methods fall into groups: seed-bank panel and record checks, label and button layout
 * checks, map-cell distance and suitability keys, decoration menu and swatch element matches,
 * light and renderer inspections, and Decor.Entry filters. Several methods have identical bodies,
 * so changing one match rule may need the same change in its twin.
 */
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : UnityEngine.MonoBehaviour
    {
        private sealed partial class afk
        {
            /// <summary>
            /// One shared instance, created once when the type is first used, through which callers
            /// reach these instance methods.
            /// </summary>
            public static readonly afk mth = new afk();

            public afk()
            {
            }

            /// <summary>
            /// Keeps seed records whose "species" entry casts to a non-null string; pairs with qhu,
            /// which then reads that same value.
            /// </summary>
            internal bool qhn(Newtonsoft.Json.Linq.JObject s)
            {
                return (string)s["species"] !=  null;
            }

            /// <summary>
            /// Matches only Button elements whose text contains the exact, case-sensitive phrase
            /// "See all accessions"; every other element type fails the pattern test before the
            /// text is read.
            /// </summary>
            internal bool qho(UnityEngine.UIElements.VisualElement e)
            {
                return e as UnityEngine.UIElements.Button is UnityEngine.UIElements.Button button && button.text.Contains("See all accessions");
            }

            /// <summary>
            /// Both conditions must hold: the element is the named accessions list, and it does not
            /// carry the "hidden" class. A hidden list with the right name is rejected.
            /// </summary>
            internal bool qhp(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "seed-bank-accessions" && !e.ClassListContains("hidden");
            }

            /// <summary>
            /// Class tests match on any one class in the element's class list, so an element with
            /// other classes besides "sb-dialog" still matches.
            /// </summary>
            internal bool qhq(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("sb-dialog");
            }

            internal bool qhr(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("inventory-dialog");
            }

            /// <summary>
            /// Returns null when the record has no "species" value, which is why qhn or qhv filters
            /// come before or after this selector.
            /// </summary>
            internal string qhu(Newtonsoft.Json.Linq.JObject s)
            {
                return (string)s["species"];
            }

            /// <summary>
            /// Drops null strings from a selected sequence, such as species names from qhu; empty
            /// strings still pass.
            /// </summary>
            internal bool qhv(string s)
            {
                return s !=  null;
            }

            /// <summary>
            /// Rows are (name, value, warn) triples; this and qid both pick the value text.
            /// </summary>
            internal string qhw((string name, string value, bool warn) r)
            {
                return r.value;
            }

            /// <summary>
            /// Case-sensitive suffix test on the row's value, so "3 packets, no seeds yet" matches
            /// but "No seeds yet." does not.
            /// </summary>
            internal bool qhx((string name, string value, bool warn) r)
            {
                return r.value.EndsWith("no seeds yet");
            }

            /// <summary>
            /// Formats with exactly two decimals and the invariant culture, so 1.5 becomes "1.50"
            /// whatever the machine's locale.
            /// </summary>
            internal string qhy(double t)
            {
                return t.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Keeps only the rows whose warn flag is set.
            /// </summary>
            internal bool qia((string name, string value, bool warn) r)
            {
                return r.warn;
            }

            /// <summary>
            /// True only when the value text has neither a percent sign nor a slash, so "12" passes
            /// while "40%" and "3/5" fail.
            /// </summary>
            internal bool qib((string name, string value, bool warn) r)
            {
                return !r.value.Contains("%") && !r.value.Contains("/");
            }

            /// <summary>
            /// Selects the cell's index text; qii, qik and qre do the same.
            /// </summary>
            internal string qic(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal string qid((string name, string value, bool warn) r)
            {
                return r.value;
            }

            /// <summary>
            /// Pairs a row with its position in the sequence, so later steps can report where in
            /// the list a row sits.
            /// </summary>
            internal ((string name, string value, bool warn) r, int i) qie((string name, string value, bool warn) r, int i)
            {
                return (r, i);
            }

            /// <summary>
            /// Keeps jobs whose verb is Fertilise; qil does the same for Plant and qjf for Remove.
            /// </summary>
            internal bool qif(JobHandle h)
            {
                return h.Verb == JobVerb.Fertilize;
            }

            /// <summary>
            /// Squared distance of the cell from the origin in the x-z plane. It skips the square
            /// root but still sorts cells in the same order as true distance; a cell at x 3, z 4
            /// gives 25. qih, qij and qll have the same body.
            /// </summary>
            internal float qig(Torlavex.World.SiteData.Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            internal float qih(Torlavex.World.SiteData.Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            internal string qii(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal float qij(Torlavex.World.SiteData.Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            internal string qik(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal bool qil(JobHandle h)
            {
                return h.Verb == JobVerb.Plant;
            }

            /// <summary>
            /// A tuple passes only when its object exists, is active in the hierarchy, and the
            /// lookup of "deathAt" yields null, as it does when the job itself is null or has no
            /// such key. A missing or inactive object fails before the job is read.
            /// </summary>
            internal bool qim((string verb, UnityEngine.GameObject mote, Newtonsoft.Json.Linq.JObject job) g)
            {
                if (g.mote !=  null && g.mote.activeInHierarchy)
                {
                    return (g.job?["deathAt"]) ==  null;
                }
                return false;
            }

            /// <summary>
            /// Both tests must hold: the look belongs to the "Light" group and DecorLooks.Listed
            /// accepts it.
            /// </summary>
            internal bool qit(Torlavex.Live.DecorLooks.Look look)
            {
                return look.Group ==  "Light" && Torlavex.Live.DecorLooks.Listed(look);
            }

            /// <summary>
            /// Names that belong to the decoration menu: five exact names plus any name starting
            /// with "decor-tab-" or "decor-tile-". Prefix tests are case-sensitive.
            /// </summary>
            internal bool qiu(string name)
            {
                return name ==  "decor-button" || name ==  "frame-decorations" || name ==  "decor-catalogue" || name ==  "frame-decor-catalogue" || name ==  "menu-decorate" || name.StartsWith("decor-tab-") || name.StartsWith("decor-tile-");
            }

            /// <summary>
            /// Gives a readable tag for an element: its name when set, or else up to its first
            /// three classes in brackets. An unnamed element with classes "tile", "big", "lit" and
            /// "x" reads "[tile big lit]"; one with no classes reads "[]".
            /// </summary>
            internal string qiv(UnityEngine.UIElements.VisualElement element)
            {
                return string.IsNullOrEmpty(element.name) ? ("[" + string.Join(" ", System.Linq.Enumerable.Take(element.GetClasses(), 3)) + "]") : element.name;
            }

            /// <summary>
            /// An element counts only when it is attached to a panel and PlayerSelfTest.Displayed
            /// also accepts it; the panel test is evaluated first.
            /// </summary>
            internal bool qiw(UnityEngine.UIElements.VisualElement element)
            {
                return element.panel !=  null && PlayerSelfTest.Displayed(element);
            }

            /// <summary>
            /// Picks labels marked with the "active" class.
            /// </summary>
            internal bool qiy(UnityEngine.UIElements.Label l)
            {
                return l.ClassListContains("active");
            }

            /// <summary>
            /// Collects every Label below the button, at any depth, into a list when called, so
            /// later changes to the tree do not alter the returned list.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<UnityEngine.UIElements.Label> qiz(UnityEngine.UIElements.Button b)
            {
                return b.Query<UnityEngine.UIElements.Label>(null, null).ToList();
            }

            /// <summary>
            /// Flags a label whose text does not fit. Empty or null text is never flagged.
            /// Otherwise the label counts as overflowing when its measured text is wider than its
            /// content box by more than half a pixel, or when its own box pokes more than half a
            /// pixel past the left or right edge of the nearest Button above it. Example: text
            /// measuring 120 in a 119.4-wide box gives 120 &gt; 119.9, so it is flagged without
            /// checking the edges.
            /// </summary>
            internal bool qja(UnityEngine.UIElements.Label l)
            {
                if (!string.IsNullOrEmpty(l.text))
                {
                    // The half-pixel margin keeps rounding noise in layout from counting as
                    // overflow.
                    if (!(l.MeasureTextSize(l.text, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined, 0f, UnityEngine.UIElements.VisualElement.MeasureMode.Undefined).x > l.contentRect.width + 0.5f))
                    {
                        if (!(l.worldBound.xMin < l.GetFirstAncestorOfType<UnityEngine.UIElements.Button>().worldBound.xMin - 0.5f))
                        {
                            // Reached only when the text fits and the left edge is inside the
                            // button, so the right edge alone decides the result.
                            return l.worldBound.xMax > l.GetFirstAncestorOfType<UnityEngine.UIElements.Button>().worldBound.xMax + 0.5f;
                        }
                    }
                    return true;
                }
                return false;
            }

            internal string qjb(UnityEngine.UIElements.Label l)
            {
                return l.text;
            }

            /// <summary>
            /// Selects the job's Total, such as for summing counts across jobs.
            /// </summary>
            internal int qjd(JobHandle job)
            {
                return job.Total;
            }

            /// <summary>
            /// Builds a short "verb total" tag, such as "Plant 12", from the enum name and the
            /// count.
            /// </summary>
            internal string qje(JobHandle j)
            {
                return string.Format("{0} {1}", j.Verb, j.Total);
            }

            internal bool qjf(JobHandle job)
            {
                return job.Verb == JobVerb.Delete;
            }

            /// <summary>
            /// True when the cell lists at least one infrastructure item; a null list counts the
            /// same as an empty one.
            /// </summary>
            internal bool qjg(Torlavex.World.SiteData.Cell c)
            {
                System.Collections.Generic.List<string> infrastructure = c.infrastructure;
                return infrastructure !=  null && infrastructure.Count > 0;
            }

            /// <summary>
            /// Never returns null: missing text becomes the empty string, so qji can call Contains
            /// without a null check.
            /// </summary>
            internal string qjh(UnityEngine.UIElements.TextElement t)
            {
                return t.text ?? "";
            }

            internal bool qji(string t)
            {
                return t.Contains("Open seed bank");
            }

            /// <summary>
            /// A strict threshold: 0.01 itself fails and 0.011 passes. qjk is identical.
            /// </summary>
            internal bool qjj(float s)
            {
                return s > 0.01f;
            }

            internal bool qjk(float s)
            {
                return s > 0.01f;
            }

            /// <summary>
            /// Selects the arc value from a (arc, sun, eye, time) sample.
            /// </summary>
            internal float qjl((float arc, UnityEngine.Vector2 sun, UnityEngine.Vector3 eye, float time) s)
            {
                return s.arc;
            }

            internal string qjm(float s)
            {
                return PlayerSelfTest.Num(s, "0");
            }

            /// <summary>
            /// Scales the arc by 1000 before formatting with no decimals, so small arcs still show
            /// as whole numbers in the log.
            /// </summary>
            internal string qjn((float arc, UnityEngine.Vector2 sun, UnityEngine.Vector3 eye, float time) s)
            {
                return PlayerSelfTest.Num(s.arc * 1000f, "0");
            }

            /// <summary>
            /// Formats the eye height with one decimal through PlayerSelfTest.Num.
            /// </summary>
            internal string qjo((float arc, UnityEngine.Vector2 sun, UnityEngine.Vector3 eye, float time) x)
            {
                return PlayerSelfTest.Num(x.eye.y, "0.0");
            }

            /// <summary>
            /// Maps the map point's x and z onto the vector's x and y, dropping height.
            /// </summary>
            internal UnityEngine.Vector2 qjp(Torlavex.World.SiteData.Point b)
            {
                return new UnityEngine.Vector2(b.x, b.z);
            }

            /// <summary>
            /// Case-sensitive prefix test on a log or status line.
            /// </summary>
            internal bool qjq(string line)
            {
                return line.StartsWith("cursor hex");
            }

            internal string qkc(string n)
            {
                return n;
            }

            /// <summary>
            /// Picks the test step named "Diagnostics" out of the list of named runners.
            /// </summary>
            internal bool qkf((string name, System.Func<System.Collections.IEnumerator> run) s)
            {
                return s.name ==  "Diagnostics";
            }

            /// <summary>
            /// Collects every Button below the root that carries the "sb-station" class, at any
            /// depth, into a list when called.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<UnityEngine.UIElements.Button> qkg(UnityEngine.UIElements.VisualElement r)
            {
                return r.Query<UnityEngine.UIElements.Button>(null, "sb-station").ToList();
            }

            /// <summary>
            /// Drops null keys; empty strings still pass.
            /// </summary>
            internal bool qkn(string k)
            {
                return k !=  null;
            }

            internal string qko(UnityEngine.UIElements.TextElement t)
            {
                return t.text;
            }

            internal string qkp(UnityEngine.UIElements.TextElement t)
            {
                return t.text;
            }

            /// <summary>
            /// Joins a (type, item) pair as "type=item"; ("terracotta-pot", "fern") gives
            /// "terracotta-pot=fern". qla has the same body.
            /// </summary>
            internal string qkz((string type, string item) b)
            {
                return b.type + "=" + b.item;
            }

            internal string qla((string type, string item) b)
            {
                return b.type + "=" + b.item;
            }

            /// <summary>
            /// True for any character that is not a decimal digit, such as for trimming or
            /// splitting the numeric part of a name.
            /// </summary>
            internal bool qlg(char c)
            {
                return !char.IsDigit(c);
            }

            /// <summary>
            /// Keeps classes that are not in SweepLitClasses, not "hidden", and not a built-in
            /// "unity-" class. qli applies the same three tests in a different order, with the same
            /// result.
            /// </summary>
            internal bool qlh(string c)
            {
                return !System.Linq.Enumerable.Contains(PlayerSelfTest.SweepLitClasses, c) && c !=  "hidden" && !c.StartsWith("unity-");
            }

            internal bool qli(string c)
            {
                return !c.StartsWith("unity-") && c !=  "hidden" && !System.Linq.Enumerable.Contains(PlayerSelfTest.SweepLitClasses, c);
            }

            internal float qll(Torlavex.World.SiteData.Cell c)
            {
                return c.x * c.x + c.z * c.z;
            }

            /// <summary>
            /// Selects the job's Id.
            /// </summary>
            internal string qlm(JobHandle job)
            {
                return job.Id;
            }

            /// <summary>
            /// Identity filter over flags: keeps only true values.
            /// </summary>
            internal bool qlo(bool d)
            {
                return d;
            }

            internal string qlp((string id, UnityEngine.GameObject mote, Newtonsoft.Json.Linq.JObject job) c)
            {
                return c.id;
            }

            /// <summary>
            /// Maps each tuple's object to a 2D point through PlayerSelfTest.Flat.
            /// </summary>
            internal UnityEngine.Vector2 qlq((string id, UnityEngine.GameObject mote, Newtonsoft.Json.Linq.JObject job) c)
            {
                return PlayerSelfTest.Flat(c.mote.transform.position);
            }

            /// <summary>
            /// Accumulator step: adds one point to a running sum, so a fold over the points from
            /// qlq yields their total.
            /// </summary>
            internal UnityEngine.Vector2 qlr(UnityEngine.Vector2 sum, UnityEngine.Vector2 p)
            {
                return sum + p;
            }

            /// <summary>
            /// Same existence and activity test as qim, without looking at the job.
            /// </summary>
            internal bool qls((string id, UnityEngine.GameObject mote, Newtonsoft.Json.Linq.JObject job) c)
            {
                return c.mote !=  null && c.mote.activeInHierarchy;
            }

            /// <summary>
            /// Matches the quit button by both type and name; a non-Button element named
            /// "settings-quit" does not match.
            /// </summary>
            internal bool qmd(UnityEngine.UIElements.VisualElement e)
            {
                return e as UnityEngine.UIElements.Button is UnityEngine.UIElements.Button && e.name ==  "settings-quit";
            }

            /// <summary>
            /// Formats the laid-out height with at most one decimal in the current culture: 42.0
            /// gives "42" and 42.4 gives "42.4".
            /// </summary>
            internal string qmk(UnityEngine.UIElements.VisualElement r)
            {
                return r.layout.height.ToString("0.#");
            }

            /// <summary>
            /// Looks at the first Label below the row. A row with no label gives null and does not
            /// match; only the exact text "1 day" matches.
            /// </summary>
            internal bool qml(UnityEngine.UIElements.VisualElement r)
            {
                return (r.Q<UnityEngine.UIElements.Label>(null, null)?.text) ==  "1 day";
            }

            internal bool qmq(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor";
            }

            internal bool qmr(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor";
            }

            /// <summary>
            /// Visible means display is not None and visibility is Visible; opacity and size are
            /// not checked.
            /// </summary>
            internal bool qms(UnityEngine.UIElements.Button b)
            {
                return b.resolvedStyle.display != UnityEngine.UIElements.DisplayStyle.None && (b.resolvedStyle.visibility == UnityEngine.UIElements.Visibility.Visible);
            }

            internal bool qmt(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            /// <summary>
            /// True when the name is "decor-colour-page" or "decor-colour-strip". Tracing it: the
            /// page name sets b false and returns true; any other name sets b to "not the strip"
            /// and returns its negation, which is true only for the strip.
            /// </summary>
            internal bool qmu(UnityEngine.UIElements.VisualElement e)
            {
                string a = e.name;
                bool b;
                if (!(a ==  "decor-colour-page"))
                {
                    b = !(a ==  "decor-colour-strip");
                }
                else
                {
                    b = false;
                }
                return !b;
            }

            internal bool qmv(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            /// <summary>
            /// Finds the swatch marked with the "decor-swatch-chosen" class; qnx is the same test.
            /// </summary>
            internal bool qmw(UnityEngine.UIElements.Button sw)
            {
                return sw.ClassListContains("decor-swatch-chosen");
            }

            internal string qmx(UnityEngine.UIElements.Button sw)
            {
                return sw.name;
            }

            internal bool qmy(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-picture";
            }

            /// <summary>
            /// Uses the cell's x coordinate alone as a sort key; qpk, qst and qto do the same, and
            /// qpl and qtp use z.
            /// </summary>
            internal float qmz(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal bool qna(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-menu";
            }

            internal bool qnb(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor";
            }

            internal bool qnc(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-bar";
            }

            internal bool qnd(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("action-grid");
            }

            internal bool qne(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("action-options");
            }

            internal bool qnf(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-button";
            }

            /// <summary>
            /// A row counts only when it is displayed and has at least one child.
            /// </summary>
            internal bool qng(UnityEngine.UIElements.VisualElement row)
            {
                return PlayerSelfTest.Displayed(row) && (row.childCount > 0);
            }

            internal string qnh(UnityEngine.UIElements.Button tile)
            {
                return tile.name;
            }

            /// <summary>
            /// Drops (name, item) pairs whose item is null.
            /// </summary>
            internal bool qni((string name, string item) t)
            {
                return t.item !=  null;
            }

            internal string qnj((string name, string item) t)
            {
                return t.name + " " + t.item;
            }

            internal string qnk(UnityEngine.UIElements.Button tile)
            {
                // Logs a tile's name with its top edge at one decimal, such as "decor-tile-bench
                // 212.5".
                return string.Format("{0} {1:0.#}", tile.name, tile.worldBound.yMin);
            }

            internal string qnl(UnityEngine.UIElements.Button tile)
            {
                // Gives the parent's world rectangle as text, so log lines can show where a tile
                // sits in its container.
                return tile.parent.worldBound.ToString();
            }

            /// <summary>
            /// Ordinal prefix test, so culture rules never change the match.
            /// </summary>
            internal bool qnm(string name)
            {
                return name.StartsWith("decor-tile-placeholder-", System.StringComparison.Ordinal);
            }

            /// <summary>
            /// Strips the "decor-tile-" prefix and asks DecorLooks for that look:
            /// "decor-tile-birdbath" looks up "birdbath". An unknown look gives false through the
            /// null fallback. The name must be at least as long as the prefix or Substring throws.
            /// qno is identical.
            /// </summary>
            internal bool qnn(string name)
            {
                return Torlavex.Live.DecorLooks.LookOf(name.Substring("decor-tile-".Length))?.Held ?? false;
            }

            internal bool qno(string name)
            {
                return Torlavex.Live.DecorLooks.LookOf(name.Substring("decor-tile-".Length))?.Held ?? false;
            }

            /// <summary>
            /// Rounds the top edge to a whole pixel so swatches a fraction apart share one key:
            /// 99.6 and 100.4 both give 100.
            /// </summary>
            internal float qnp(UnityEngine.UIElements.Button sw)
            {
                return UnityEngine.Mathf.Round(sw.worldBound.yMin);
            }

            /// <summary>
            /// Builds a swatch name from its index, such as "decor-swatch-3".
            /// </summary>
            internal string qnq(int i)
            {
                return string.Format("decor-swatch-{0}", i);
            }

            /// <summary>
            /// Uses the left edge as a sort key, ordering swatches from left to right.
            /// </summary>
            internal float qnr(UnityEngine.UIElements.Button sw)
            {
                return sw.worldBound.xMin;
            }

            internal string qns(UnityEngine.UIElements.Button sw)
            {
                return sw.name;
            }

            internal bool qnt(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-next";
            }

            internal bool qnu(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-page";
            }

            /// <summary>
            /// Both must hold: the element has the "decor-item-picture" class and is displayed.
            /// </summary>
            internal bool qnv(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("decor-item-picture") && PlayerSelfTest.Displayed(e);
            }

            internal bool qnw(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            internal bool qnx(UnityEngine.UIElements.Button pageSwatch)
            {
                return pageSwatch.ClassListContains("decor-swatch-chosen");
            }

            internal string qny(UnityEngine.UIElements.Button pageSwatch)
            {
                return pageSwatch.name;
            }

            internal bool qnz(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-status";
            }

            /// <summary>
            /// Casts a JSON token to string for collecting item names; qou is identical.
            /// </summary>
            internal string qoa(Newtonsoft.Json.Linq.JToken v)
            {
                return (string)v;
            }

            internal bool qob(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            internal bool qoc(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-place";
            }

            internal bool qod(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-status";
            }

            internal bool qoe(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            internal bool qof(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("action-grid");
            }

            internal bool qog(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor";
            }

            /// <summary>
            /// Unlike the plain name tests, this also requires display not to be None; visibility
            /// is not checked.
            /// </summary>
            internal bool qoj(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-status" && e.resolvedStyle.display != UnityEngine.UIElements.DisplayStyle.None;
            }

            /// <summary>
            /// Lifts a piece's X and Z into a plain tuple; qol and qom then read each part.
            /// </summary>
            internal (double x, double z) qok(DecorSnap.Piece w)
            {
                return (w.X, w.Z);
            }

            internal double qol((double x, double z) w)
            {
                return w.x;
            }

            internal double qom((double x, double z) w)
            {
                return w.z;
            }

            /// <summary>
            /// Keeps cell and distance pairs strictly closer than 150; exactly 150 fails.
            /// </summary>
            internal bool qor((Torlavex.World.SiteData.Cell cell, float d) c)
            {
                return c.d < 150f;
            }

            internal float qos((Torlavex.World.SiteData.Cell cell, float d) c)
            {
                return c.d;
            }

            internal Torlavex.World.SiteData.Cell qot((Torlavex.World.SiteData.Cell cell, float d) c)
            {
                return c.cell;
            }

            internal string qou(Newtonsoft.Json.Linq.JToken v)
            {
                return (string)v;
            }

            internal bool qov(UnityEngine.Renderer d)
            {
                return d !=  null;
            }

            /// <summary>
            /// Copies the renderer's property block into a new block and reads "_Size" from it, so
            /// the value is the per-renderer override rather than the shared material's.
            /// </summary>
            internal float qow(UnityEngine.Renderer d)
            {
                UnityEngine.MaterialPropertyBlock materialPropertyBlock = new UnityEngine.MaterialPropertyBlock();
                d.GetPropertyBlock(materialPropertyBlock);
                return materialPropertyBlock.GetFloat("_Size");
            }

            /// <summary>
            /// Accepts sizes above zero up to and including 0.6: 0.6 passes, while 0.61 and 0 fail.
            /// </summary>
            internal bool qox(float size)
            {
                return size > 0f && size <= 0.6f;
            }

            internal string qoy(float size)
            {
                // Two decimals in the current culture, for log text.
                return size.ToString("0.00");
            }

            /// <summary>
            /// Keeps renderers that Unity reports as visible to some camera.
            /// </summary>
            internal bool qoz(UnityEngine.Renderer d)
            {
                return d.isVisible;
            }

            internal bool qpa(UnityEngine.Renderer d)
            {
                // Selects renderers that have rendering forced off.
                return d.forceRenderingOff;
            }

            internal UnityEngine.GameObject qpb((string kind, UnityEngine.GameObject stage, float dead) g)
            {
                return g.stage;
            }

            internal bool qpc(UnityEngine.GameObject g)
            {
                return g !=  null;
            }

            /// <summary>
            /// An entry passes only when it is a live "decoration" whose first Hosts value is above
            /// zero and which needs no soil. Null Hosts gives a null number, and a null compared
            /// with 0 is false, so such entries fail. qtg is identical.
            /// </summary>
            internal bool qpd(Decor.Entry entry)
            {
                if (entry.Kind  == "decoration" && !entry.Retired)
                {
                    int? num = entry.Hosts?[0];
                    if (num > 0)
                    {
                        return entry.SoilCm ==  0;
                    }
                }
                return false;
            }

            internal string qpe(Decor.Entry entry)
            {
                return entry.Id;
            }

            /// <summary>
            /// Live "flower" entries only; retired ones are dropped.
            /// </summary>
            internal bool qpf(Decor.Entry entry)
            {
                return entry.Kind  == "flower" && !entry.Retired;
            }

            internal bool qpg(Decor.Entry entry)
            {
                return entry.OnTree;
            }

            internal string qph(Decor.Entry entry)
            {
                return entry.Id;
            }

            /// <summary>
            /// Looks up the entry with this id in Decor.Entries and keeps ids that are not on a
            /// tree. First throws when no entry has the id, so ids must come from that same list.
            /// qpj is the inverse test.
            /// </summary>
            internal bool qpi(string id)
            {
                return !System.Linq.Enumerable.First(Decor.Entries, entry => entry.Id ==  id).OnTree;
            }

            internal bool qpj(string id)
            {
                return System.Linq.Enumerable.First(Decor.Entries, entry => entry.Id ==  id).OnTree;
            }

            internal float qpk(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal float qpl(Torlavex.World.SiteData.Cell c)
            {
                return c.z;
            }

            /// <summary>
            /// Keeps renderers that have no parent or whose parent is not named "foundation"; qsz
            /// gives the same result through a null-conditional name check.
            /// </summary>
            internal bool qqd(UnityEngine.Renderer r)
            {
                return r.transform.parent ==  null || r.transform.parent.name !=  "foundation";
            }

            /// <summary>
            /// Picks placed items whose "item" value is "stump-seat"; a missing key gives null and
            /// does not match.
            /// </summary>
            internal bool qqf(Newtonsoft.Json.Linq.JObject i)
            {
                return (string)i["item"] ==  "stump-seat";
            }

            internal bool qqg(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-status";
            }

            internal bool qqj(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-mission-close";
            }

            /// <summary>
            /// Returns the up vector as a nullable value. Here it always holds a value; qsh and qsj
            /// work the same way for up and position.
            /// </summary>
            internal UnityEngine.Vector3? qqk((UnityEngine.Vector3 pos, UnityEngine.Vector3 up) s)
            {
                return new UnityEngine.Vector3?(s.up);
            }

            internal bool qqm(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-menu";
            }

            internal bool qqn(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "menu-decorate";
            }

            internal bool qqo(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-move";
            }

            internal bool qqp(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-set";
            }

            internal bool qqq(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-set";
            }

            internal bool qqr(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-cancel";
            }

            internal bool qqs(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-move";
            }

            internal bool qqt(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-remove";
            }

            internal bool qqu(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-turn-left";
            }

            internal bool qqv(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-turn-left";
            }

            internal bool qqw(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-move";
            }

            /// <summary>
            /// A cell is usable for planting only when it exists, SoilValue.BarePlantable accepts
            /// it, it is not excluded, it has no pasture, and its infrastructure list is null or
            /// empty. The null check comes first so that a missing cell fails before any field is
            /// read.
            /// </summary>
            internal bool qqx(Torlavex.World.SiteData.Cell c)
            {
                if (c !=  null && SoilValue.BarePlantable(c) && !c.excluded && (c.pasture ==  null))
                {
                    System.Collections.Generic.List<string> infrastructure = c.infrastructure;
                    return !(infrastructure !=  null && infrastructure.Count > 0);
                }
                return false;
            }

            /// <summary>
            /// Flowers that can stand on the ground: not on a tree and not retired.
            /// </summary>
            internal bool qqz(Decor.Entry e)
            {
                return e.IsFlower && !e.OnTree && !e.Retired;
            }

            /// <summary>
            /// Selects the footprint in centimetres, such as for sorting by or totalling space.
            /// </summary>
            internal int qra(Decor.Entry e)
            {
                return e.FootprintCm;
            }

            internal bool qrb(Newtonsoft.Json.Linq.JObject i)
            {
                return (string)i["item"] ==  "terracotta-pot";
            }

            /// <summary>
            /// Expands a cell to its neighbour index strings, for flattening into the set of
            /// adjacent cells.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<string> qrc(Torlavex.World.SiteData.Cell n)
            {
                return n.neighbors;
            }

            internal string qre(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            /// <summary>
            /// Casts a JSON token to int.
            /// </summary>
            internal int qrf(Newtonsoft.Json.Linq.JToken c)
            {
                return (int)c;
            }

            /// <summary>
            /// Picks placements of kind "solar-spotlight"; qsd and qsf pick path lights and
            /// bollards.
            /// </summary>
            internal bool qrg((string kind, string item, long at) g)
            {
                return g.kind ==  "solar-spotlight";
            }

            internal UnityEngine.Vector3 qrh((UnityEngine.Vector3 pos, UnityEngine.Vector3 up) s)
            {
                return s.pos;
            }

            /// <summary>
            /// The element must be named "decor-swatch-open" and must also pass PlayerSelfTest.gfv.
            /// qrs is identical.
            /// </summary>
            internal bool qri(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-swatch-open" && PlayerSelfTest.gfv(e);
            }

            internal bool qrj(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            internal bool qrk(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-light-box-0";
            }

            internal bool qrl(UnityEngine.UIElements.VisualElement e)
            {
                // True when the name contains both "decor" and "tilt" anywhere, case-sensitively,
                // so "frame-decor-tilt-up" matches.
                return e.name.Contains("decor") && e.name.Contains("tilt");
            }

            /// <summary>
            /// Builds a light-box element name from its index, such as "frame-decor-light-box-0".
            /// </summary>
            internal string qrn(int i)
            {
                return string.Format("frame-decor-light-box-{0}", i);
            }

            /// <summary>
            /// Flags a named element that is missing or fails gfv. qrx is the opposite test,
            /// needing the element to exist and pass gfv.
            /// </summary>
            internal bool qro((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.e ==  null || !PlayerSelfTest.gfv(r.e);
            }

            internal string qrp((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.name;
            }

            /// <summary>
            /// Pairs the name with the element's world rectangle. Callers must drop missing
            /// elements first, because e is read without a null check.
            /// </summary>
            internal (string name, UnityEngine.Rect box) qrq((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return (r.name, r.e.worldBound);
            }

            internal string qrr((string name, UnityEngine.Rect box) b)
            {
                return b.name;
            }

            internal bool qrs(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-swatch-open" && PlayerSelfTest.gfv(e);
            }

            internal bool qrt(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-colour-strip";
            }

            internal bool qru(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "frame-decor-light-box-0";
            }

            /// <summary>
            /// True only when the screen is exactly 1280 wide and its height equals
            /// VegShadowHeight.
            /// </summary>
            internal bool qrv()
            {
                return UnityEngine.Screen.width ==  1280 && UnityEngine.Screen.height ==  VegShadowHeight;
            }

            /// <summary>
            /// Builds names such as "decor-light-box-11", which qry looks for.
            /// </summary>
            internal string qrw(int i)
            {
                return string.Format("decor-light-box-{0}", i);
            }

            internal bool qrx((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.e !=  null && PlayerSelfTest.gfv(r.e);
            }

            internal bool qry((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.name ==  "decor-light-box-11";
            }

            internal bool qrz((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.name ==  "decor-light-test";
            }

            internal string qsa((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return r.name;
            }

            internal (string name, UnityEngine.Rect box) qsb((string name, UnityEngine.UIElements.VisualElement e) r)
            {
                return (r.name, r.e.worldBound);
            }

            internal string qsc((string name, UnityEngine.Rect box) b)
            {
                return b.name;
            }

            internal bool qsd((string kind, string item, long at) g)
            {
                return g.kind ==  "solar-path-light" || g.kind ==  "solar-bollard";
            }

            /// <summary>
            /// Drops the kind and keeps the item and its time.
            /// </summary>
            internal (string item, long at) qse((string kind, string item, long at) g)
            {
                return (g.item, g.at);
            }

            internal bool qsf((string kind, string item, long at) g)
            {
                return g.kind ==  "solar-path-light" || g.kind ==  "solar-bollard";
            }

            internal string qsg((string kind, string item, long at) g)
            {
                return g.kind;
            }

            internal UnityEngine.Vector3? qsh((UnityEngine.Vector3 pos, UnityEngine.Vector3 up) b)
            {
                return new UnityEngine.Vector3?(b.up);
            }

            internal UnityEngine.Vector3? qsj((UnityEngine.Vector3 pos, UnityEngine.Vector3 up) s)
            {
                return new UnityEngine.Vector3?(s.pos);
            }

            internal bool qsk(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-tool-place";
            }

            /// <summary>
            /// Everything except boulders passes.
            /// </summary>
            internal bool qsl((string kind, string item, long at) g)
            {
                return g.kind !=  "boulder";
            }

            internal (string item, long at) qsm((string kind, string item, long at) g)
            {
                return (g.item, g.at);
            }

            /// <summary>
            /// Expands a LOD group into its levels, and qso expands each level into its renderers,
            /// so a flattened query reaches every renderer of every level.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<UnityEngine.LOD> qsn(UnityEngine.LODGroup g)
            {
                return g.GetLODs();
            }

            internal System.Collections.Generic.IEnumerable<UnityEngine.Renderer> qso(UnityEngine.LOD l)
            {
                return l.renderers;
            }

            /// <summary>
            /// True when the renderer's mesh filter holds a mesh with at least one vertex. A null
            /// shared mesh gives a null count, which compares false.
            /// </summary>
            internal bool qsp(UnityEngine.Renderer part)
            {
                return part.GetComponent<UnityEngine.MeshFilter>().sharedMesh?.vertexCount > 0;
            }

            /// <summary>
            /// Parses with the invariant culture so "1.25" reads the same in every locale;
            /// malformed text throws.
            /// </summary>
            internal float qsq(string p)
            {
                return float.Parse(p, System.Globalization.CultureInfo.InvariantCulture);
            }

            internal bool qss(UnityEngine.UIElements.VisualElement e)
            {
                return e.name ==  "decor-status";
            }

            internal float qst(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal bool qsu(Newtonsoft.Json.Linq.JObject i)
            {
                return (string)i["item"] ==  PlinthId;
            }

            internal bool qsv(UnityEngine.MeshRenderer r)
            {
                return r.transform.parent?.name ==  "foundation";
            }

            internal float qsw(UnityEngine.MeshRenderer r)
            {
                return r.bounds.min.y;
            }

            /// <summary>
            /// Keeps distances strictly between SkyDayTurnSeconds and 45, with both ends excluded.
            /// </summary>
            internal bool qsx((Torlavex.World.SiteData.Cell cell, float d) c)
            {
                return c.d > SkyDayTurnSeconds && c.d < 45f;
            }

            internal Torlavex.World.SiteData.Cell qsy((Torlavex.World.SiteData.Cell cell, float d) c)
            {
                return c.cell;
            }

            internal bool qsz(UnityEngine.MeshRenderer r)
            {
                return r.transform.parent?.name !=  "foundation";
            }

            internal bool qta(UnityEngine.MeshRenderer r)
            {
                return r.transform.parent?.name ==  "foundation";
            }

            internal bool qtb(Newtonsoft.Json.Linq.JObject i)
            {
                return (string)i["item"] ==  "terracotta-pot";
            }

            internal bool qtc(Newtonsoft.Json.Linq.JObject i)
            {
                return (string)i["item"] ==  PlinthId;
            }

            /// <summary>
            /// Selects the x of the position, for checks such as qte that read it later.
            /// </summary>
            internal float qtd((string item, long id, UnityEngine.Vector2 at, int x, int c) p)
            {
                return p.at.x;
            }

            /// <summary>
            /// Rejects only NaN; infinities still pass.
            /// </summary>
            internal bool qte(float v)
            {
                return !float.IsNaN(v);
            }

            /// <summary>
            /// Keeps placements whose c count is exactly 1.
            /// </summary>
            internal bool qtf((string item, long id, UnityEngine.Vector2 at, int x, int c) p)
            {
                return p.c ==  1;
            }

            internal bool qtg(Decor.Entry entry)
            {
                if (entry.Kind  == "decoration" && !entry.Retired)
                {
                    int? num = entry.Hosts?[0];
                    if (num > 0)
                    {
                        return entry.SoilCm ==  0;
                    }
                }
                return false;
            }

            internal string qth(Decor.Entry entry)
            {
                return entry.Id;
            }

            internal bool qti(Decor.Entry entry)
            {
                // Exactly the live anthurium flower entry.
                return entry.Id ==  "anthurium" && entry.Kind  == "flower" && !entry.Retired;
            }

            internal bool qtj(Decor.Entry entry)
            {
                return entry.Id ==  "potted-plant";
            }

            /// <summary>
            /// Keeps capacity pairs whose value is exactly 2, and qtl then reads their keys.
            /// </summary>
            internal bool qtk(System.Collections.Generic.KeyValuePair<string, int> cap)
            {
                return cap.Value ==  2;
            }

            internal string qtl(System.Collections.Generic.KeyValuePair<string, int> cap)
            {
                return cap.Key;
            }

            internal string qtm(string id)
            {
                return id;
            }

            /// <summary>
            /// Pairs an item id with the fixed "terracotta-pot" type, making the same (type, item)
            /// shape that qkz formats.
            /// </summary>
            internal (string type, string item) qtn(string id)
            {
                return ("terracotta-pot", id);
            }

            internal float qto(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal float qtp(Torlavex.World.SiteData.Cell c)
            {
                return c.z;
            }

            /// <summary>
            /// Drops planned placements whose item is "anthurium"; all other items pass.
            /// </summary>
            internal bool qtq((string verb, string item, Torlavex.World.SiteData.Cell cell, long at, long id) p)
            {
                return p.item !=  "anthurium";
            }
        }
    }
}

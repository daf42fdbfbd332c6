/*
 * Provides small predicates, key selectors and label formatters for the self-test's LINQ queries
 * and UI Toolkit element searches, plus a site helper for fence and drag checks. Selectors matches
 * elements by exact name or USS class, reads cell coordinates and indices, pulls fields out of
 * plant and world JSON, formats labels for tools, jobs, flags, rates and seedlings, and picks
 * vectors out of zoom measurements. SiteScope holds the controller, the running PlayerSelfTest,
 * the HUD and a segment callback; it reads the world's fence segments, decides whether a cell is
 * open ground, looks up cells and drags the mouse across a cell. Both classes are nested in
 * PlayerSelfTest, so they call its static helpers (Locked, Visible, Pulsing, EdgeText) and its
 * instance members (Drag, ScreenOf, Empty, bootstrap). SiteScope's fields must be assigned before
 * any of its methods run, because none of them checks controller or owner for null.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class Selectors
        {
            /// <summary>
            /// Matches by USS class alone, so any element that carries the class counts, whatever
            /// its name or type.
            /// </summary>
            internal bool IsFilterMenuClose(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("filter-menu-close");
            }

            /// <summary>
            /// Returns the raw site-frame x of the cell, not a Unity world position; CellPosition
            /// does that conversion through SiteFrame.ToUnity.
            /// </summary>
            internal float CellX1(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal float CellZ1(Torlavex.World.SiteData.Cell c)
            {
                return c.z;
            }

            internal float CellX2(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal float CellZ2(Torlavex.World.SiteData.Cell c)
            {
                return c.z;
            }

            /// <summary>
            /// Exact, case-sensitive name equality; an element with no name never matches.
            /// </summary>
            internal bool IsFrameCoach1(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-coach";
            }

            /// <summary>
            /// Class matching returns every element that carries coach-menu-dialog, so a query
            /// built on this sees all open coach dialogs at once, not just the first.
            /// </summary>
            internal bool IsCoachMenu1(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("coach-menu-dialog");
            }

            internal bool IsCoachMenu2(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("coach-menu-dialog");
            }

            internal bool IsCoachMenu3(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("coach-menu-dialog");
            }

            /// <summary>
            /// Requires a Button as well as the class, so a label or container styled with
            /// coach-close is never picked as the thing to click.
            /// </summary>
            internal bool IsCoachCloseButton(UnityEngine.UIElements.VisualElement e)
            {
                return e is Button && e.ClassListContains("coach-close");
            }

            internal bool IsCoachMenu4(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("coach-menu-dialog");
            }

            internal bool IsCoachMenu5(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("coach-menu-dialog");
            }

            internal bool IsTutorialDo(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "tutorial-do";
            }

            internal bool IsCoachLine(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("coach-line");
            }

            /// <summary>
            /// Accepts either of the two tutorial pointer elements, so a check built on this passes
            /// while at least one of them is in the tree.
            /// </summary>
            internal bool IsGuideMarkerOrSeedArrow(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "tutorial-guide-marker" || e.name == "tutorial-seed-arrow";
            }

            /// <summary>
            /// VisualElement is not a UnityEngine.Object, so this is a plain reference test with no
            /// destroyed-object semantics.
            /// </summary>
            internal bool IsPresent(UnityEngine.UIElements.VisualElement c)
            {
                return c != null;
            }

            /// <summary>
            /// Counts a plant as placed by the player unless preExisting is exactly true:
            /// {"preExisting": false} gives true, a missing key or a JSON null casts to a null
            /// bool? and also gives true, and only {"preExisting": true} gives false.
            /// </summary>
            internal bool IsPlanted1(Newtonsoft.Json.Linq.JObject p)
            {
                System.Nullable<bool> preExisting = (System.Nullable<bool>)p["preExisting"];
                bool expected = true;
                // The non-short-circuit & evaluates both sides, but the result is the same as with
                // &&: true only when the value is present and equal to true.
                return !(preExisting.GetValueOrDefault() == expected & preExisting.HasValue);
            }

            internal string SpeciesOf1(Newtonsoft.Json.Linq.JObject p)
            {
                // The string cast yields null when the species key is absent, so callers that
                // group or compare species must allow a null entry.
                return (string)p["species"];
            }

            internal string RowText1(Torlavex.Presentation.PlantRowView r)
            {
                return r.Text;
            }

            internal bool IsCoachCount(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-coach-count";
            }

            /// <summary>
            /// Same rule as IsPlanted1: only an explicit preExisting of true excludes the plant.
            /// </summary>
            internal bool IsPlanted2(Newtonsoft.Json.Linq.JObject p)
            {
                System.Nullable<bool> preExisting = (System.Nullable<bool>)p["preExisting"];
                bool expected = true;
                return !(preExisting.GetValueOrDefault() == expected & preExisting.HasValue);
            }

            internal string SpeciesOf2(Newtonsoft.Json.Linq.JObject p)
            {
                return (string)p["species"];
            }

            internal string RowText2(Torlavex.Presentation.PlantRowView r)
            {
                return r.Text;
            }

            internal bool IsSeedArrow(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "tutorial-seed-arrow";
            }

            internal bool IsCoachFold(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-coach-fold";
            }

            internal bool IsFrameCoach2(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-coach";
            }

            internal bool IsFrameDeselect(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-deselect";
            }

            internal bool IsCoachMenu6(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("coach-menu-dialog");
            }

            /// <summary>
            /// Drops null cells from a sequence, for example lookups that found no cell, before
            /// their coordinates or index are read.
            /// </summary>
            internal bool IsCell1(Torlavex.World.SiteData.Cell c)
            {
                return c != null;
            }

            internal float CellX3(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal float CellZ3(Torlavex.World.SiteData.Cell c)
            {
                return c.z;
            }

            internal bool IsCell2(Torlavex.World.SiteData.Cell c)
            {
                return c != null;
            }

            internal string CellIndex1(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            /// <summary>
            /// A null need counts as 0, so zones with no need or a need of 0 or below are excluded;
            /// need 3 passes, need null or -1 does not.
            /// </summary>
            internal bool HasNeed(Torlavex.World.SiteData.PlanZone z)
            {
                return z.need.GetValueOrDefault() > 0;
            }

            /// <summary>
            /// A missing need reads as 0, so summing these over zones adds nothing for zones
            /// without a need.
            /// </summary>
            internal int NeedOf1(Torlavex.World.SiteData.PlanZone z)
            {
                return z.need.GetValueOrDefault();
            }

            internal string CellIndex2(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            /// <summary>
            /// The string cast works for JSON primitives and returns null for a JSON null; casting
            /// an object or array token this way throws.
            /// </summary>
            internal string TokenText1(Newtonsoft.Json.Linq.JToken s)
            {
                return (string)s;
            }

            internal int NeedOf2(Torlavex.World.SiteData.PlanZone z)
            {
                return z.need.GetValueOrDefault();
            }

            internal int NeedOf3(Torlavex.World.SiteData.PlanZone z)
            {
                return z.need.GetValueOrDefault();
            }

            internal bool IsRazeChoices(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("fr-raze-choices");
            }

            internal bool IsRazeConfirmActions(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("raze-confirm-actions");
            }

            /// <summary>
            /// Keeps every shown raze button except raze-cancel; it reads the computed display, so
            /// buttons hidden through a USS class are excluded as well as those hidden by inline
            /// style.
            /// </summary>
            internal bool IsShownRazeOption(UnityEngine.UIElements.VisualElement e)
            {
                return e is Button && e.name != "raze-cancel" && !(e.resolvedStyle.display == DisplayStyle.None);
            }

            internal string SameId1(string id)
            {
                return id;
            }

            /// <summary>
            /// CandidateY and CandidateX read the screen position of a (name, point) pair and serve
            /// as ordering keys.
            /// </summary>
            internal float CandidateY(System.ValueTuple<string, UnityEngine.Vector2> c)
            {
                return c.Item2.y;
            }

            internal float CandidateX(System.ValueTuple<string, UnityEngine.Vector2> c)
            {
                return c.Item2.x;
            }

            /// <summary>
            /// Shaped as a Comparison for List.Sort; only the Vector2 parts go to
            /// PlayerSelfTest.CompareKeys, so the string ids take no part in the order.
            /// </summary>
            internal int CompareCandidates(System.ValueTuple<string, UnityEngine.Vector2> a, System.ValueTuple<string, UnityEngine.Vector2> b)
            {
                return PlayerSelfTest.CompareKeys(a.Item2, b.Item2);
            }

            /// <summary>
            /// Produces "n@cell", for example n 2 and cell "c14" give "2@c14"; both parts go
            /// through their own ToString.
            /// </summary>
            internal string FlagLabel(PlanFlags.Flag f)
            {
                return string.Format("{0}@{1}", f.n, f.cell);
            }

            internal bool IsPlanMapDialog(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "plan-map-dialog";
            }

            internal string CellIndex3(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal string CellIndex4(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal string CellIndex5(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal string CellIndex6(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            /// <summary>
            /// Returns the cell index string of a board tree, which callers can compare against
            /// Cell.index values.
            /// </summary>
            internal string TreeCell1(Torlavex.World.SiteData.BoardTree k)
            {
                return k.cell;
            }

            /// <summary>
            /// A missing growth key or a JSON null both yield 1 rather than 0: {"growth": 3} gives
            /// 3, {} gives 1.
            /// </summary>
            internal int GrowthOf(Newtonsoft.Json.Linq.JObject plant)
            {
                System.Nullable<int> growth = (System.Nullable<int>)plant["growth"];
                if (!growth.HasValue)
                {
                    return 1;
                }

                return growth.GetValueOrDefault();
            }

            internal bool IsWinDialog1(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-win-dialog");
            }

            internal bool IsWinDialog2(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-win-dialog");
            }

            internal bool IsTutorialNext(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-next");
            }

            internal bool IsTutorialStay1(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-stay");
            }

            internal bool IsTutorialStay2(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-stay");
            }

            internal string CellIndex7(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal float CellX4(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal float CellZ4(Torlavex.World.SiteData.Cell c)
            {
                return c.z;
            }

            internal string CellIndex8(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            /// <summary>
            /// Reads currentIndex as a string, null when the key is missing.
            /// </summary>
            internal string CurrentIndexOf1(Newtonsoft.Json.Linq.JObject g)
            {
                return (string)g["currentIndex"];
            }

            internal string CurrentIndexOf2(Newtonsoft.Json.Linq.JObject g)
            {
                return (string)g["currentIndex"];
            }

            internal string SameId2(string id)
            {
                return id;
            }

            internal string TreeCell2(Torlavex.World.SiteData.BoardTree k)
            {
                return k.cell;
            }

            internal string TokenText2(Newtonsoft.Json.Linq.JToken p)
            {
                return (string)p;
            }

            internal string CellIndex9(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            /// <summary>
            /// Splits on '|': "a|b" gives two parts, a key with no '|' gives itself as the only
            /// part, and a null key throws.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<string> SplitKey(string key)
            {
                return key.Split('|');
            }

            internal bool IsFrameCoach3(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-coach";
            }

            /// <summary>
            /// True when PlayerSelfTest.Locked reports the tool's element as not locked.
            /// </summary>
            internal bool IsUnlockedTool(System.ValueTuple<string, UnityEngine.UIElements.VisualElement> tool)
            {
                return !PlayerSelfTest.Locked(tool.Item2);
            }

            /// <summary>
            /// Marks a tool whose element was not found: ("shovel", null) gives "shovel (missing)",
            /// and a found element gives the bare name.
            /// </summary>
            internal string ToolLabel(System.ValueTuple<string, UnityEngine.UIElements.VisualElement> tool)
            {
                return tool.Item1 + (tool.Item2 == null ? " (missing)" : "");
            }

            /// <summary>
            /// The length cap equals the length of "frame-slot-9" (12 characters), so only
            /// one-character suffixes pass: "frame-slot-3" matches, but "frame-slot-10" or
            /// "frame-slot-icon" does not; the null check has to come first because StartsWith
            /// would throw on null.
            /// </summary>
            internal bool IsVisibleSlot(UnityEngine.UIElements.VisualElement e)
            {
                return e.name != null && e.name.StartsWith("frame-slot-") && e.name.Length <= "frame-slot-9".Length
                    && PlayerSelfTest.Visible(e);
            }

            internal string SlotSpecies1(Torlavex.Presentation.PouchSlotView slot)
            {
                return slot.Species;
            }

            /// <summary>
            /// The null-conditional returns null when the resolved background has no texture, for
            /// example when none is set.
            /// </summary>
            internal string BackgroundName(UnityEngine.UIElements.VisualElement e)
            {
                return e.resolvedStyle.backgroundImage.texture?.name;
            }

            /// <summary>
            /// Only a Label whose text equals GameText.TutorialNameHint exactly matches; other
            /// element types fall out at the pattern test.
            /// </summary>
            internal bool IsNameHint(UnityEngine.UIElements.VisualElement e)
            {
                return e is Label label && label.text == GameText.TutorialNameHint;
            }

            internal bool IsTutorialHighlight(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-highlight");
            }

            internal string ElementName1(UnityEngine.UIElements.VisualElement e)
            {
                return e.name;
            }

            /// <summary>
            /// Unparsable text, including null or "", maps to int.MinValue, which is below any
            /// parsed value; "12" gives 12 and "12a" gives int.MinValue.
            /// </summary>
            internal int ParseOrMin(string c)
            {
                int value;
                return int.TryParse(c, out value) ? value : int.MinValue;
            }

            /// <summary>
            /// Positive when the count fell: before 5 and after 4 give 1, which IsSingleStep
            /// accepts, while a rise gives a negative number; in the default unchecked context, 0 -
            /// int.MinValue wraps around to int.MinValue.
            /// </summary>
            internal int Difference(int before, int after)
            {
                return before - after;
            }

            internal bool IsSingleStep(int step)
            {
                return step == 1;
            }

            internal bool IsPlanted3(Newtonsoft.Json.Linq.JObject plant)
            {
                System.Nullable<bool> preExisting = (System.Nullable<bool>)plant["preExisting"];
                bool expected = true;
                return !(preExisting.GetValueOrDefault() == expected & preExisting.HasValue);
            }

            /// <summary>
            /// Returns null when PlantAnchor.TryRead cannot fill the record from the plant JSON, so
            /// a missing anchor stays distinct from a rate of 0.
            /// </summary>
            internal System.Nullable<double> AnchorRate(Newtonsoft.Json.Linq.JObject plant)
            {
                Torlavex.Net.WorldAnchors.PlantAnchor record = default;
                if (!Torlavex.Net.WorldAnchors.PlantAnchor.TryRead(plant, out record))
                {
                    return null;
                }

                return record.Rate;
            }

            /// <summary>
            /// Only a present value of exactly 0 counts; a null rate, meaning no anchor, is false,
            /// and so is NaN.
            /// </summary>
            internal bool IsZeroRate(System.Nullable<double> rate)
            {
                System.Nullable<double> value = rate;
                double zero = 0d;
                return value.GetValueOrDefault() == zero & value.HasValue;
            }

            /// <summary>
            /// A present rate is printed with up to four decimals and no trailing zeros: 0.5 gives
            /// "0.5", 0.123456 gives "0.1235", 2 gives "2"; null gives "no anchor".
            /// </summary>
            internal string RateLabel(System.Nullable<double> rate)
            {
                string text;
                if (!rate.HasValue)
                {
                    text = null;
                }
                else
                {
                    // ToString without a culture uses the current culture, so the decimal
                    // separator can be a comma on some systems.
                    text = rate.GetValueOrDefault().ToString("0.####");
                }

                if (text == null)
                {
                    text = "no anchor";
                }

                return text;
            }

            internal bool IsPositive(int n)
            {
                return n > 0;
            }

            internal string NoteText1(SiteController.HexNote n)
            {
                return n.Text;
            }

            /// <summary>
            /// Entries are (kind, JSON) pairs, and only the kind "tree" passes.
            /// </summary>
            internal bool IsTreeEntry(System.ValueTuple<string, Newtonsoft.Json.Linq.JObject> e)
            {
                return e.Item1 == "tree";
            }

            internal string EntrySpecies(System.ValueTuple<string, Newtonsoft.Json.Linq.JObject> e)
            {
                return (string)e.Item2["species"];
            }

            internal bool IsPlantDisplay1(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-plant-display";
            }

            /// <summary>
            /// Requires both visibility through PlayerSelfTest.Visible and non-empty text, so empty
            /// placeholder labels are skipped.
            /// </summary>
            internal bool IsVisibleText(UnityEngine.UIElements.Label label)
            {
                return PlayerSelfTest.Visible(label) && !string.IsNullOrEmpty(label.text);
            }

            internal string LabelText1(UnityEngine.UIElements.Label label)
            {
                return label.text;
            }

            /// <summary>
            /// string.Contains(string) is an ordinal match, so the leading ʻokina character must be
            /// exactly that code point; a plain apostrophe does not match.
            /// </summary>
            internal bool MentionsIlima(string text)
            {
                return text.Contains("ʻIlima");
            }

            /// <summary>
            /// Falls back to "planted" when establishment or its origin is missing and to "-" when
            /// there is no parent id: species "koa" in "c12" with no establishment gives "koa in
            /// c12 (planted, from -)".
            /// </summary>
            internal string SeedlingLabel(System.ValueTuple<string, Newtonsoft.Json.Linq.JObject> s)
            {
                return string.Format("{0} in {1} ({2}, from {3})", s.Item2["species"], s.Item1, s.Item2["establishment"]?["origin"] ?? (Newtonsoft.Json.Linq.JToken)"planted", s.Item2["establishment"]?["parentPlantId"] ?? (Newtonsoft.Json.Linq.JToken)"-");
            }

            /// <summary>
            /// A missing establishment or origin casts to null, which is not "natural", so such
            /// seedlings count as not natural.
            /// </summary>
            internal bool IsNatural(System.ValueTuple<string, Newtonsoft.Json.Linq.JObject> s)
            {
                return (string)s.Item2["establishment"]?["origin"] == "natural";
            }

            internal bool IsFrameCoach4(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-coach";
            }

            internal bool IsPlantDisplay2(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-plant-display";
            }

            internal bool IsWinDialog3(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-win-dialog");
            }

            internal bool IsWinDialog4(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-win-dialog");
            }

            internal bool IsWinDialog5(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-win-dialog");
            }

            internal bool IsWinDialog6(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-win-dialog");
            }

            internal bool IsWinDialog7(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-win-dialog");
            }

            internal bool IsWinDialog8(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-win-dialog");
            }

            internal bool IsTutorialStay3(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-stay");
            }

            internal bool IsRestartDialog1(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("restart-dialog");
            }

            internal bool IsRestartDialog2(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("restart-dialog");
            }

            internal bool IsTutorialRestart(UnityEngine.UIElements.VisualElement e)
            {
                return e.ClassListContains("tutorial-restart");
            }

            /// <summary>
            /// Reads the global tutorial progress for "backyard", so the result depends on the
            /// saved state at the moment of the call.
            /// </summary>
            internal bool BackyardDone1()
            {
                return Torlavex.Tutorials.TutorialProgress.State("backyard") == Torlavex.Tutorials.TutorialState.Done;
            }

            internal string NodeId(Torlavex.UI.TechTree.SkillNode n)
            {
                return n.Id;
            }

            internal string SameId3(string id)
            {
                return id;
            }

            internal string BranchName(Torlavex.UI.TechTree.SkillBranch b)
            {
                return b.Name;
            }

            /// <summary>
            /// Identity selector for SelectMany, used to flatten a sequence of kind lists into one
            /// sequence.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<string> KindsOf(System.Collections.Generic.List<string> kinds)
            {
                return kinds;
            }

            internal string SlotSpecies2(Torlavex.Presentation.PouchSlotView slot)
            {
                return slot.Species;
            }

            internal bool IsId(string id)
            {
                return id != null;
            }

            internal float CellX5(Torlavex.World.SiteData.Cell c)
            {
                return c.x;
            }

            internal float CellZ5(Torlavex.World.SiteData.Cell c)
            {
                return c.z;
            }

            /// <summary>
            /// Lifts the site x/z into Unity space with the height fixed at 0, so the point lies at
            /// the ground level of the site frame.
            /// </summary>
            internal UnityEngine.Vector3 CellPosition(Torlavex.World.SiteData.Cell c)
            {
                return Torlavex.World.SiteFrame.ToUnity(c.x, 0f, c.z);
            }

            internal float PointX1(UnityEngine.Vector3 p)
            {
                return p.x;
            }

            internal float PointX2(UnityEngine.Vector3 p)
            {
                return p.x;
            }

            internal float PointZ1(UnityEngine.Vector3 p)
            {
                return p.z;
            }

            internal float PointZ2(UnityEngine.Vector3 p)
            {
                return p.z;
            }

            /// <summary>
            /// HasSpecies keeps only pouch slots that hold a species; empty slots have a null
            /// Species.
            /// </summary>
            internal bool HasSpecies(Torlavex.Presentation.PouchSlotView slot)
            {
                return slot.Species != null;
            }

            /// <summary>
            /// Matches the one slot whose Index is 4.
            /// </summary>
            internal bool IsFifthSlot(Torlavex.Presentation.PouchSlotView slot)
            {
                return slot.Index == 4;
            }

            /// <summary>
            /// Same rule as IsPlanted1: only an explicit preExisting of true excludes the plant.
            /// </summary>
            internal bool IsPlanted4(Newtonsoft.Json.Linq.JObject plant)
            {
                System.Nullable<bool> preExisting = (System.Nullable<bool>)plant["preExisting"];
                bool expected = true;
                return !(preExisting.GetValueOrDefault() == expected & preExisting.HasValue);
            }

            internal string SpeciesOf3(Newtonsoft.Json.Linq.JObject plant)
            {
                return (string)plant["species"];
            }

            internal string CellIndex10(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            /// <summary>
            /// Formats "id verb live" from the handle's Id, Verb and Live through their own
            /// ToString, for log lines.
            /// </summary>
            internal string JobLabel(JobHandle handle)
            {
                return string.Format("{0} {1} live {2}", handle.Id, handle.Verb, handle.Live);
            }

            internal float VectorX1(UnityEngine.Vector3 v)
            {
                return v.x;
            }

            internal float VectorX2(UnityEngine.Vector3 v)
            {
                return v.x;
            }

            internal float VectorY1(UnityEngine.Vector3 v)
            {
                return v.y;
            }

            internal float VectorY2(UnityEngine.Vector3 v)
            {
                return v.y;
            }

            internal float VectorX3(UnityEngine.Vector3 v)
            {
                return v.x;
            }

            internal float VectorX4(UnityEngine.Vector3 v)
            {
                return v.x;
            }

            internal float VectorY3(UnityEngine.Vector3 v)
            {
                return v.y;
            }

            internal float VectorY4(UnityEngine.Vector3 v)
            {
                return v.y;
            }

            internal string SlotSpecies3(Torlavex.Presentation.PouchSlotView slot)
            {
                return slot.Species;
            }

            internal string SlotSpecies4(Torlavex.Presentation.PouchSlotView slot)
            {
                return slot.Species;
            }

            internal string SpeciesOf4(Newtonsoft.Json.Linq.JObject p)
            {
                return (string)p["species"];
            }

            /// <summary>
            /// WeightName and HasWeight read a (name, weight) pair; a weight of 0 or below is
            /// filtered out.
            /// </summary>
            internal string WeightName(System.ValueTuple<string, int> w)
            {
                return w.Item1;
            }

            internal bool IsCollectFilterAll(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "collect-filter-all";
            }

            internal bool HasWeight(System.ValueTuple<string, int> w)
            {
                return w.Item2 > 0;
            }

            /// <summary>
            /// The reverse of IsPlanted for pre-existing plants: only plants with preExisting
            /// exactly true and a seeds count above 0 match.
            /// </summary>
            internal bool IsSeedingWild(Newtonsoft.Json.Linq.JObject p)

            {

                System.Nullable<bool> preExisting = (System.Nullable<bool>)p["preExisting"];

                bool expected = true;

                if (preExisting.GetValueOrDefault() == expected & preExisting.HasValue)

                {
                    // A missing or null seeds value reads as 0, so such a plant does not count as
                    // seeding.
                    return ((System.Nullable<int>)p["seeds"]).GetValueOrDefault() > 0;
                }

                return false;

            }

            internal bool IsFrameCoach5(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-coach";
            }

            /// <summary>
            /// Null gives false; only the "hidden" class is checked, not resolved display or the
            /// visibility of parents.
            /// </summary>
            internal bool IsShown(UnityEngine.UIElements.VisualElement v)
            {
                return v != null && !v.ClassListContains("hidden");
            }

            internal bool HasSpeciesName(Newtonsoft.Json.Linq.JObject s)
            {
                return (string)s["species"] != null;
            }

            /// <summary>
            /// Matches walk-in props whose Id ends with "#steps".
            /// </summary>
            internal bool IsSteps(Torlavex.World.SiteProps.PlacedWalkIn w)
            {
                return w.Id.EndsWith("#steps");
            }

            /// <summary>
            /// Null gives false; DirectiveEdge is only asked when the element is not already
            /// pulsing.
            /// </summary>
            internal bool IsDirected(UnityEngine.UIElements.VisualElement e)
            {
                return e != null && (PlayerSelfTest.Pulsing(e) || PlayerSelfTest.DirectiveEdge(e));
            }

            /// <summary>
            /// Gives "missing" for a null element, otherwise the element's name followed by
            /// PlayerSelfTest.EdgeText.
            /// </summary>
            internal string EdgeLabel1(UnityEngine.UIElements.VisualElement e)
            {
                return e == null ? "missing" : e.name + ": " + PlayerSelfTest.EdgeText(e);
            }

            internal bool IsFrameTurnLeft(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-turn-left";
            }

            internal bool IsFrameTurnRight(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == "frame-turn-right";
            }

            internal string EdgeLabel2(UnityEngine.UIElements.VisualElement e)
            {
                return e == null ? "missing" : e.name + ": " + PlayerSelfTest.EdgeText(e);
            }

            /// <summary>
            /// True exactly when the name is one of the two camera turn names: "camera-turn-left"
            /// sets other to false and returns true, "camera-turn-right" makes other false and
            /// returns true, and any other name returns false.
            /// </summary>
            internal bool IsCameraTurn(UnityEngine.UIElements.VisualElement e)
            {
                string name = e.name;
                bool other;
                if (!(name == "camera-turn-left"))
                {
                    other = !(name == "camera-turn-right");
                }
                else
                {
                    other = false;
                }

                return !other;
            }

            internal string ElementName2(UnityEngine.UIElements.VisualElement e)
            {
                return e.name;
            }

            internal string LabelText2(UnityEngine.UIElements.Label l)
            {
                return l.text;
            }

            internal bool BackyardDone2()
            {
                return Torlavex.Tutorials.TutorialProgress.State("backyard") == Torlavex.Tutorials.TutorialState.Done;
            }

            /// <summary>
            /// A slot can be sown only when it holds a species, is not ground cover and has at
            /// least one seed; Seeds 0 fails.
            /// </summary>
            internal bool IsSowable(Torlavex.Presentation.PouchSlotView p)
            {
                return p.Species != null && !p.GroundCover && !(p.Seeds < 1);
            }

            internal bool IsDeselectVerb(UnityEngine.UIElements.Button b)
            {
                return b.ClassListContains("verb-deselect");
            }

            /// <summary>
            /// ScreenX and ScreenY read screen-space Vector2 components as keys for ordering or
            /// bounds.
            /// </summary>
            internal float ScreenX1(UnityEngine.Vector2 p)
            {
                return p.x;
            }

            internal float ScreenY1(UnityEngine.Vector2 p)
            {
                return p.y;
            }

            internal float ScreenX2(UnityEngine.Vector2 p)
            {
                return p.x;
            }

            internal float ScreenY2(UnityEngine.Vector2 p)
            {
                return p.y;
            }

            internal bool IsModeDone(UnityEngine.UIElements.Button b)
            {
                return b.ClassListContains("mode-done");
            }

            internal float ScreenX3(UnityEngine.Vector2 p)
            {
                return p.x;
            }

            internal float ScreenY3(UnityEngine.Vector2 p)
            {
                return p.y;
            }

            internal float ScreenX4(UnityEngine.Vector2 p)
            {
                return p.x;
            }

            internal float ScreenY4(UnityEngine.Vector2 p)
            {
                return p.y;
            }

            internal bool IsRazeOk(UnityEngine.UIElements.Button b)
            {
                return b.name == "raze-ok";
            }

            internal bool IsMoveConfirm(UnityEngine.UIElements.VisualElement e)
            {
                return e is Button && e.name == "move-confirm";
            }

            /// <summary>
            /// A grown entry counts as live when its JSON has no deathAt key (a null JObject also
            /// passes through ?.) and its GameObject exists and is active in the hierarchy; Unity's
            /// overloaded != treats a destroyed GameObject as null.
            /// </summary>
            internal bool IsLiveGrown(System.ValueTuple<string, UnityEngine.GameObject, Newtonsoft.Json.Linq.JObject> g)
            {
                return g.Item3?["deathAt"] == null && g.Item2 != null && g.Item2.activeInHierarchy;
            }

            internal string DogId(System.ValueTuple<string, UnityEngine.GameObject, Torlavex.Live.DogState> d)
            {
                return d.Item1;
            }

            internal bool IsFollowStop(UnityEngine.UIElements.Button b)
            {
                return b.ClassListContains("follow-stop");
            }

            internal bool IsModeCancel(UnityEngine.UIElements.Button b)
            {
                return b.ClassListContains("mode-cancel");
            }

            internal string CellIndex11(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            /// <summary>
            /// Accepts either the progress cancel button or a job chip, so one query finds every
            /// control that acts on a running job.
            /// </summary>
            internal bool IsJobControl(UnityEngine.UIElements.Button b)
            {
                return b.ClassListContains("progress-cancel") || b.ClassListContains("job-chip");
            }

            internal bool HasSeeds1(Newtonsoft.Json.Linq.JObject p)
            {
                return ((System.Nullable<int>)p["seeds"]).GetValueOrDefault() > 0;
            }

            internal bool HasSeeds2(Newtonsoft.Json.Linq.JObject p)
            {
                return ((System.Nullable<int>)p["seeds"]).GetValueOrDefault() > 0;
            }

            /// <summary>
            /// Matches raze filter buttons without the active class; a button with a null name
            /// would throw at StartsWith.
            /// </summary>
            internal bool IsInactiveRazeFilter1(UnityEngine.UIElements.Button b)
            {
                return b.name.StartsWith("raze-filter-") && !b.ClassListContains("active");
            }

            internal bool IsInactiveRazeFilter2(UnityEngine.UIElements.Button b)
            {
                return b.name.StartsWith("raze-filter-") && !b.ClassListContains("active");
            }

            internal string CellIndex12(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            internal string CellIndex13(Torlavex.World.SiteData.Cell c)
            {
                return c.index;
            }

            /// <summary>
            /// Matches by class, so every all-seeds button in the searched subtree is returned.
            /// </summary>
            internal bool IsAllSeedsButton(UnityEngine.UIElements.Button b)
            {
                return b.ClassListContains("all-seeds-button");
            }

            internal string SpeciesOf5(Newtonsoft.Json.Linq.JObject s)
            {
                return (string)s["species"];
            }

            internal string CellIndex14(Torlavex.World.SiteData.Cell cell)
            {
                return cell.index;
            }

            internal string CellIndex15(Torlavex.World.SiteData.Cell cell)
            {
                return cell.index;
            }

            internal string NoteText2(SiteController.HexNote n)
            {
                return n.Text;
            }

            /// <summary>
            /// Must run before ComponentsOf, which dereferences sharedProfile without a check.
            /// </summary>
            internal bool HasProfile(UnityEngine.Rendering.Volume v)
            {
                return v.sharedProfile != null;
            }

            internal System.Collections.Generic.IEnumerable<UnityEngine.Rendering.VolumeComponent> ComponentsOf(UnityEngine.Rendering.Volume v)
            {
                // Reads the shared profile asset, so it does not create the per-volume profile
                // copy that the profile property would.
                return v.sharedProfile.components;
            }

            /// <summary>
            /// Matches on the runtime type name, so any VolumeComponent class named Fog matches,
            /// whatever its namespace.
            /// </summary>
            internal bool IsFog(UnityEngine.Rendering.VolumeComponent c)
            {
                return c.GetType().Name == "Fog";
            }

            /// <summary>
            /// Reads the component's own active flag, not whether its Volume is enabled or
            /// weighted.
            /// </summary>
            internal bool IsActive(UnityEngine.Rendering.VolumeComponent f)
            {
                return f.active;
            }

            internal string PatchName(PlayerSelfTest.ZoomPatch p)
            {
                return p.name;
            }

            /// <summary>
            /// Converts an 8-bit sRGB channel to linear: 255 gives 1, 0 gives 0, and 128 gives
            /// 128/255 ≈ 0.502, which becomes about 0.216.
            /// </summary>
            internal float ToLinear(int v)
            {
                return Mathf.GammaToLinearSpace(v / 255f);
            }

            /// <summary>
            /// Anything whose kind is not "far" counts as near, including a null kind.
            /// </summary>
            internal bool IsNearPatch(PlayerSelfTest.ZoomPatch p)
            {
                return p.kind != "far";
            }

            /// <summary>
            /// Rounds both coordinates to one decimal for compact JSON output: (12.34, 5.67)
            /// becomes [12.3, 5.7]; Mathf.Round sends halfway values to the even neighbour.
            /// </summary>
            internal Newtonsoft.Json.Linq.JArray RoundedPoint(UnityEngine.Vector2 p)
            {
                return new Newtonsoft.Json.Linq.JArray(Mathf.Round(p.x * 10) / 10, Mathf.Round(p.y * 10) / 10);
            }

            /// <summary>
            /// A ground patch is any patch that is neither named road nor of kind far.
            /// </summary>
            internal bool IsGroundPatch(PlayerSelfTest.ZoomPatch p)
            {
                return p.name != "road" && p.kind != "far";
            }

            internal float OutliersOf(PlayerSelfTest.ZoomSample s)
            {
                return s.measure.outliers;
            }

            /// <summary>
            /// The three pairing methods walk the measure's vectors in a fixed chain, full to
            /// noHaze to noGrass to ground, each pair sharing its second vector with the next
            /// pair's first, so differences along the chain can be taken one step at a time.
            /// </summary>
            internal System.ValueTuple<UnityEngine.Vector3, UnityEngine.Vector3> FullToNoHaze(PlayerSelfTest.ZoomMeasure m)
            {
                return (m.full, m.noHaze);
            }

            internal System.ValueTuple<UnityEngine.Vector3, UnityEngine.Vector3> NoHazeToNoGrass(PlayerSelfTest.ZoomMeasure m)
            {
                return (m.noHaze, m.noGrass);
            }

            internal System.ValueTuple<UnityEngine.Vector3, UnityEngine.Vector3> NoGrassToGround(PlayerSelfTest.ZoomMeasure m)
            {
                return (m.noGrass, m.ground);
            }

            /// <summary>
            /// Gives a (sweep, patch) key for grouping samples.
            /// </summary>
            internal System.ValueTuple<string, string> SweepAndPatch(PlayerSelfTest.ZoomSample s)

            {
                return (s.sweep, s.patch);
            }

            internal int ViewOf1(PlayerSelfTest.ZoomSample s)
            {
                return s.view;
            }

            /// <summary>
            /// Shaped for Aggregate, with the running sum first and the sample second, adding
            /// PlayerSelfTest.NoHazePerExposure of each sample to the total.
            /// </summary>
            internal UnityEngine.Vector3 AddOffset(UnityEngine.Vector3 s, PlayerSelfTest.ZoomSample x)
            {
                return s + PlayerSelfTest.NoHazePerExposure(x);
            }

            /// <summary>
            /// Null-tolerant: a missing PlantVisual gives false instead of throwing.
            /// </summary>
            internal bool HasBakedSpecies(Torlavex.Live.PlantVisual p)
            {
                return p?.BakedSpecies != null;
            }

            internal bool HasFlowerSwitches(Torlavex.Vegetation.VegetationSpecies s)
            {
                // Needs source "flower-copies" and a non-empty switchSizes array; the null check
                // keeps Length from throwing.
                return s.source == "flower-copies" && s.switchSizes != null && s.switchSizes.Length > 0;
            }

            /// <summary>
            /// GroupSpecies and GroupStage read the (species, stage) key of a grouped entry.
            /// </summary>
            internal string GroupSpecies(System.Collections.Generic.KeyValuePair<System.ValueTuple<string, int>, System.ValueTuple<Torlavex.Vegetation.VegetationSpecies, int>> g)
            {
                return g.Key.Item1;
            }

            internal int GroupStage(System.Collections.Generic.KeyValuePair<System.ValueTuple<string, int>, System.ValueTuple<Torlavex.Vegetation.VegetationSpecies, int>> g)
            {
                return g.Key.Item2;
            }

            /// <summary>
            /// For a string value ToString returns the raw text without quotes, so "flower"
            /// matches; an object or array value prints as JSON and never matches.
            /// </summary>
            internal bool IsFlower(Newtonsoft.Json.Linq.JProperty p)
            {
                return p.Value.ToString() == "flower";
            }

            internal string PropertyName(Newtonsoft.Json.Linq.JProperty p)
            {
                return p.Name;
            }

            /// <summary>
            /// Each distance is printed with no decimals: plants 12, species koa, stage 2 and
            /// distances [3.4, 10.6] give "12 koa stage 2 switch at 3 m, 11 m"; the token must hold
            /// a distances array of numbers.
            /// </summary>
            internal string SwitchLabel(Newtonsoft.Json.Linq.JToken s)
            {
                return string.Format("{0} {1} stage {2} switch at {3}", s["plants"], s["species"], s["stage"], string.Join(", ", s["distances"].Select(d => string.Format("{0:0} m", (float)d))));
            }

            internal int ViewOf2(PlayerSelfTest.ZoomSample s)
            {
                return s.view;
            }
        }

        private sealed partial class SiteScope
        {
            /// <summary>
            /// Supplies the world JSON read by FenceSegments and the post test in IsOpenCell.
            /// </summary>
            public SiteController controller;

            /// <summary>
            /// The running self-test, used for Drag, ScreenOf, Empty and the bootstrap site lookup.
            /// </summary>
            public PlayerSelfTest owner;

            public Torlavex.UI.Hud hud;

            public bool windowed;

            /// <summary>
            /// A predicate over the same (string, string) pair shape that IsFenced1 takes.
            /// </summary>
            public System.Func<System.ValueTuple<string, string>, bool> segmentPlaced;

            /// <summary>
            /// Sets nothing; callers assign the public fields after construction.
            /// </summary>
            public SiteScope()
            {
            }

            /// <summary>
            /// Rebuilds the set from the current world JSON on every call, so it sees segments
            /// added since the last call; a null World, a missing key or a value that is not an
            /// array all give an empty set.
            /// </summary>
            internal System.Collections.Generic.HashSet<string> FenceSegments()
            {
                return new System.Collections.Generic.HashSet<string>((controller.World?["fenceSegments"] as Newtonsoft.Json.Linq.JArray)?.Select(s => (string)s) ?? System.Linq.Enumerable.Empty<string>());
            }

            /// <summary>
            /// A cell is open only when its soil is bare and plantable, it has no pasture,
            /// infrastructure or canopies, the owner reports it empty, and it is not a post;
            /// infrastructure and canopies must be non-null, because Count is read directly.
            /// </summary>
            internal bool IsOpenCell(Torlavex.World.SiteData.Cell c)
            {
                return SoilValue.BarePlantable(c) && c.pasture == null && c.infrastructure.Count == 0 && c.canopies.Count == 0 && owner.Empty(c) && !controller.IsPost(c.index);
            }

            /// <summary>
            /// Returns an unstarted coroutine for a 40-pixel left-button drag centred on the cell's
            /// screen point plus the offset: a cell at (300, 200) with offset (0, 10) drags from
            /// (280, 210) to (320, 210); the caller must yield on it or start it.
            /// </summary>
            internal System.Collections.IEnumerator DragAcross(Torlavex.World.SiteData.Cell place, UnityEngine.Vector2 offset)
            {
                return owner.Drag(owner.ScreenOf(place) + offset - new Vector2(20f, 0f), owner.ScreenOf(place) + offset + new Vector2(20f, 0f), UnityEngine.InputSystem.LowLevel.MouseButton.Left, false, null);
            }

            /// <summary>
            /// Builds the key for the pair with SiteRules.SegmentKey and looks it up in a fresh
            /// FenceSegments set.
            /// </summary>
            internal bool IsFenced1(System.ValueTuple<string, string> l)
            {
                return FenceSegments().Contains(SiteRules.SegmentKey(l.Item1, l.Item2));
            }

            internal bool IsFenced2(System.ValueTuple<string, string> l)
            {
                return FenceSegments().Contains(SiteRules.SegmentKey(l.Item1, l.Item2));
            }

            /// <summary>
            /// Looks up the cell through the owner's bootstrap site index map.
            /// </summary>
            internal Torlavex.World.SiteData.Cell CellById(string id)
            {
                return owner.bootstrap.Site.CellsByIndex[id];
            }

            /// <summary>
            /// Screen x of the cell's projected point, for ordering cells left to right on screen.
            /// </summary>
            internal float ScreenX(Torlavex.World.SiteData.Cell c)
            {
                return owner.ScreenOf(c).x;
            }
        }
    }
}

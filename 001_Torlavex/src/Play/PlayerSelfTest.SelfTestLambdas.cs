/*
 * Predicates, sort keys and formatters for the self-test. Each one takes a single element of a
 * query and returns a match, a key or a short string. Interface checks match UI Toolkit elements
 * by exact name, USS class and element type, and some also require SurfaceShown, Visible or a
 * click point from InterfaceClick. Game checks read site cells, pouch slots, job handles, dog
 * tuples and Newtonsoft JObject records, where a missing JSON key reads as null. None of these
 * methods writes a field, so their order does not matter, except that RectOf must only see values
 * HasRect has accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
	public sealed partial class PlayerSelfTest : MonoBehaviour
	{
		private sealed partial class SelfTestLambdas
		{
			/// <summary>
			/// Matches a cell that can take a new planting. The cell must be non-null and pass
			/// SoilValue.BarePlantable, must not be excluded and must have no pasture. The null
			/// test comes first so the later member reads never touch a missing cell.
			/// </summary>
			internal bool IsFreeBareCell(SiteData.Cell c)
			{
				if (c != null && SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null)
				{
					// A null infrastructure list counts the same as an empty one. A cell with one
					// infrastructure entry fails even when every other test passes.
					List<string> source = c.infrastructure;
					return !(source != null && source.Count > 0);
				}
				return false;
			}

			/// <summary>
			/// A record with no species key casts to null and compares unequal, so it is not
			/// matched. The match is exact and case-sensitive, so "Kiawe" would not count.
			/// </summary>
			internal bool IsKiawePlant(JObject p)
			{
				return (string)p["species"] == "kiawe";
			}

			/// <summary>
			/// Gives null, not an exception, for a plant record with no id key.
			/// </summary>
			internal string PlantIdOf(JObject p)
			{
				return (string)p["id"];
			}

			/// <summary>
			/// The explicit long cast needs an "n" key to be present; a record without one makes
			/// the cast throw instead of giving zero.
			/// </summary>
			internal long EntryCount(JObject i)
			{
				return (long)i["n"];
			}

			internal long EntryCount2(JObject i)
			{
				return (long)i["n"];
			}

			/// <summary>
			/// Returns the count unchanged, so a sum or ordering that uses it works on the raw
			/// values.
			/// </summary>
			internal long SameLong1(long n)
			{
				return n;
			}

			internal long SameLong2(long n)
			{
				return n;
			}

			internal long SameLong3(long n)
			{
				return n;
			}

			internal long SameLong4(long n)
			{
				return n;
			}

			internal long SameLong5(long n)
			{
				return n;
			}

			/// <summary>
			/// Ignores its argument and gives 0 for every element, so projecting a sequence through
			/// it yields one zero per entry.
			/// </summary>
			internal int ZeroInt1(long a)
			{
				return 0;
			}

			internal long SameLong6(long n)
			{
				return n;
			}

			/// <summary>
			/// Same idea for float results: every element maps to 0f whatever its count.
			/// </summary>
			internal float ZeroFloat1(long a)
			{
				return 0f;
			}

			internal long SameLong7(long n)
			{
				return n;
			}

			internal float ZeroFloat2(long a)
			{
				return 0f;
			}

			internal long SameLong8(long n)
			{
				return n;
			}

			internal int ZeroInt2(long a)
			{
				return 0;
			}

			internal long SameLong9(long n)
			{
				return n;
			}

			internal float ZeroFloat3(long a)
			{
				return 0f;
			}

			internal string StatusOf((string Name, string Status, bool Native) r)
			{
				return r.Status;
			}

			internal bool IsFreeBareCell2(SiteData.Cell c)
			{
				if (c != null && SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null)
				{
					List<string> source = c.infrastructure;
					return !(source != null && source.Count > 0);
				}
				return false;
			}

			internal bool IsKiawePlant2(JObject p)
			{
				return (string)p["species"] == "kiawe";
			}

			internal string PlantIdOf2(JObject p)
			{
				return (string)p["id"];
			}

			/// <summary>
			/// Uses Unity's overloaded GameObject comparison, so a dog whose object has been
			/// destroyed counts as missing even though the reference is still held.
			/// </summary>
			internal bool HasDog((string Id, GameObject Dog, DogState Live) d)
			{
				return d.Dog != null;
			}

			/// <summary>
			/// All three conditions must hold before InterfaceClick.PointOn is consulted. The close
			/// button then matches only when PointOn yields a point, so a button with no point to
			/// click is skipped.
			/// </summary>
			internal bool IsMissionPopupClose(VisualElement e)
			{
				if (e.ClassListContains("fr-popup-close") && InsideNamed(e, "frame-mission-new") && SurfaceShown(e))
				{
					return InterfaceClick.PointOn(e).HasValue;
				}
				return false;
			}

			internal bool IsFirstFrameSlot(VisualElement e)
			{
				return e.name == "frame-slot-0";
			}

			/// <summary>
			/// Needs a Button named "seed-bank-back" that SurfaceShown also accepts; a hidden back
			/// button does not match.
			/// </summary>
			internal bool IsSeedBankBack(VisualElement e)
			{
				if (e is Button && e.name == "seed-bank-back")
				{
					return SurfaceShown(e);
				}
				return false;
			}

			internal bool IsFeedbackOpen(VisualElement e)
			{
				if (e is Button)
				{
					return e.ClassListContains("feedback-open");
				}
				return false;
			}

			/// <summary>
			/// A slot with a null species is empty and never matches, whatever its seed count.
			/// </summary>
			internal bool HasSpecies(PouchSlotView p)
			{
				return p.Species != null;
			}

			/// <summary>
			/// Yields two name pairs for one prefix, the taller variant first and the plain one
			/// second, with both int fields zero. For p "x" that is ("x" + ChipRowTaller, "x", 0,
			/// 0), then ("x", "x", 0, 0).
			/// </summary>
			internal IEnumerable<(string, string, int, int)> ChipRowVariants(string p)
			{
				return new ValueTuple<string, string, int, int>[2]
				{
					new ValueTuple<string, string, int, int>(p + ChipRowTaller, p, 0, 0),
					new ValueTuple<string, string, int, int>(p, p, 0, 0)
				};
			}

			/// <summary>
			/// Key is 0 for the project named exactly "Kaiwiki Baseyard" and 1 for every other
			/// project, so an ascending sort puts that project ahead of the rest.
			/// </summary>
			internal int BaseyardLast(GlobeData.Project p)
			{
				return (p.name == "Kaiwiki Baseyard") ? 0 : 1;
			}

			internal bool IsNotNull(VisualElement r)
			{
				return r != null;
			}

			internal bool IsDualTarget(TendTargets.Target t)
			{
				return t.Verb == JobVerb.Weed;
			}

			internal bool IsHexDetailFrame(VisualElement e)
			{
				return e.name == "frame-hex-detail";
			}

			/// <summary>
			/// Ordinal, case-sensitive compare on the bare file name, so "First.jpg" does not
			/// match.
			/// </summary>
			internal bool IsFirstShot(FileInfo f)
			{
				return f.Name == "first.jpg";
			}

			/// <summary>
			/// FileInfo.Length throws for a file that no longer exists, so the files passed in must
			/// still be on disk.
			/// </summary>
			internal long FileLength(FileInfo f)
			{
				return f.Length;
			}

			internal long FileLength2(FileInfo f)
			{
				return f.Length;
			}

			internal bool HasSpecies2(PouchSlotView p)
			{
				return p.Species != null;
			}

			internal string SpeciesOf(PouchSlotView p)
			{
				return p.Species;
			}

			internal string JobIdOf(JobHandle job)
			{
				return job.Id;
			}

			internal string SpeciesField(JObject s)
			{
				return (string)s["species"];
			}

			internal bool IsNotNullString(string s)
			{
				return s != null;
			}

			/// <summary>
			/// Requires a non-null cell with a non-null infrastructure list, since neither is
			/// guarded here. Unlike IsFreeBareCell it ignores soil and exclusion and checks only
			/// pasture and infrastructure.
			/// </summary>
			internal bool IsUnusedCell(SiteData.Cell c)
			{
				if (c.pasture == null)
				{
					return c.infrastructure.Count == 0;
				}
				return false;
			}

			/// <summary>
			/// Pairs a row's name with its position, so later checks can report where a row sits.
			/// Row 3 named "a" becomes ("a", 3).
			/// </summary>
			internal (string Item1, int) NameWithIndex((string Name, string Status, bool Native) r, int i)
			{
				return (r.Name, i);
			}

			/// <summary>
			/// A null name falls through the null-conditional to false. "wild:koa" matches but
			/// "Wild:koa" does not.
			/// </summary>
			internal bool IsWildRow((string Item1, int) r)
			{
				return r.Item1?.StartsWith("wild:") ?? false;
			}

			internal string NameOf((string Name, string Status, bool Native) r)
			{
				return r.Name;
			}

			internal bool IsCompass(VisualElement e)
			{
				return e.ClassListContains("fr-compass");
			}

			/// <summary>
			/// Needs both a species and at least one seed; a slot holding a species with zero seeds
			/// is left out.
			/// </summary>
			internal bool HasSeeds(PouchSlotView p)
			{
				if (p.Species != null)
				{
					return p.Seeds > 0;
				}
				return false;
			}

			internal bool IsArmedSlot(VisualElement e)
			{
				return e.ClassListContains("fr-slot-armed");
			}

			internal bool IsBrush7(VisualElement e)
			{
				return e is Button && e.name == "brush-7";
			}

			internal bool HasNoPasture(SiteData.Cell c)
			{
				return c.pasture == null;
			}

			internal bool IsFertilizeCellFrame(VisualElement e)
			{
				return e.name == "frame-fertilize-cell";
			}

			internal bool IsFertilizeJob(JobHandle h)
			{
				return h.Verb == JobVerb.Fertilize;
			}

			internal bool IsRazeCancel(VisualElement e)
			{
				if (e is Button button)
				{
					return button.name == "raze-cancel";
				}
				return false;
			}

			internal bool IsRazeAll(VisualElement e)
			{
				if (e is Button button)
				{
					return button.name == "raze-all";
				}
				return false;
			}

			internal bool IsFilterChip(VisualElement e)
			{
				return e.ClassListContains("fr5-filter");
			}

			internal string CellIndex(SiteData.Cell c)
			{
				return c.index;
			}

			internal string PairLabel(KeyValuePair<string, string> h)
			{
				return h.Key + " (" + h.Value + ")";
			}

			internal string LabelText(Label l)
			{
				return l.text;
			}

			internal bool IsSeedBankHero(VisualElement e)
			{
				return e.ClassListContains("sb-hero");
			}

			internal bool IsSeedBankPouch(VisualElement e)
			{
				return e.ClassListContains("sb-pouch");
			}

			internal bool IsSeedBankPouchButton(VisualElement e)
			{
				return e is Button && e.name == "seed-bank-pouch";
			}

			internal bool IsSeedBankStations(VisualElement e)
			{
				return e.ClassListContains("sb-stations");
			}

			/// <summary>
			/// Finds a "+" step button in the seed bank whose parent holds an IntegerField. Q
			/// returns the first such field in the parent's subtree. With value 1 the button
			/// matches and with 2 it does not.
			/// </summary>
			internal bool IsIncrementBelowTwo(VisualElement e)
			{
				if (e is Button button && button.text == "+" && button.ClassListContains("sb-step"))
				{
					// A button with no parent, or a parent holding no IntegerField, gives null
					// here and ends in false.
					IntegerField field = button.parent?.Q<IntegerField>(null, null);
					if (field != null)
					{
						return field.value < 2;
					}
				}
				return false;
			}

			internal bool IsFirstMission(VisualElement e)
			{
				return e.name == "mission-1";
			}

			internal bool IsPageBack(VisualElement e)
			{
				return e is Button && e.name == "page-back";
			}

			internal bool IsPageBack2(VisualElement e)
			{
				return e is Button && e.name == "page-back";
			}

			internal bool IsPageBack3(VisualElement e)
			{
				return e is Button && e.name == "page-back";
			}

			/// <summary>
			/// Keeps only cells that carry exactly one row; cells with zero rows or with two or
			/// more rows are dropped.
			/// </summary>
			internal bool HasSingleRow((SiteData.Cell Cell, List<(string Key, float Unit, float Existing, float Added, float Remaining)> Rows) x)
			{
				return x.Rows.Count == 1;
			}

			/// <summary>
			/// Squared distance from the origin in the x–z plane. The square root is left out
			/// because it does not change the order. A cell at x 3, z 4 gives 25.
			/// </summary>
			internal float RowCellDistanceSq((SiteData.Cell Cell, List<(string Key, float Unit, float Existing, float Added, float Remaining)> Rows) x)
			{
				return x.Cell.x * x.Cell.x + x.Cell.z * x.Cell.z;
			}

			internal bool IsAboveFive(int count)
			{
				return count > 5;
			}

			/// <summary>
			/// Guards against a null name before the prefix test, so unnamed buttons are skipped
			/// instead of throwing.
			/// </summary>
			internal bool IsFrameSlotButton(Button b)
			{
				string name = b.name;
				if (name != null)
				{
					return name.StartsWith("frame-slot-");
				}
				return false;
			}

			/// <summary>
			/// Formats a slot's vertical extent with at most two decimals and no trailing zeros.
			/// yMin 12.5 and yMax 48 give "frame-slot-0 12.5–48".
			/// </summary>
			internal string SlotVerticalSpan(Button b)
			{
				return $"{b.name} {b.worldBound.yMin:0.##}–{b.worldBound.yMax:0.##}";
			}

			/// <summary>
			/// Matches a visible slot button, other than a "-stop" one, whose count label shows
			/// while its name label is missing, blank, not displayed or hidden. A slot whose cancel
			/// band is present and shown is skipped, since the band replaces the normal slot
			/// content.
			/// </summary>
			internal bool HasCountWithoutName(Button b)
			{
				if (Visible(b) && b.name != null && b.name.StartsWith("frame-slot-") && !b.name.EndsWith("-stop"))
				{
					Label count = b.Q<Label>(null, "fr-slot-count");
					if (count != null && count.resolvedStyle.display != DisplayStyle.None)
					{
						// The band is searched from the slot's parent, so a band placed beside the
						// button is found as well as one inside it.
						CancelBand band = b.parent?.Q<CancelBand>(null, null);
						if (band == null || band.ClassListContains("hidden"))
						{
							Label slotName = b.Q<Label>(null, "fr-slot-name");
							// Any one of the four conditions on the name label makes the slot
							// count as nameless.
							return slotName == null || string.IsNullOrWhiteSpace(slotName.text) || slotName.resolvedStyle.display == DisplayStyle.None || slotName.resolvedStyle.visibility == Visibility.Hidden;
						}
					}
				}
				return false;
			}

			internal string ButtonName(Button b)
			{
				return b.name;
			}

			/// <summary>
			/// Same slot filter as HasCountWithoutName without the label tests: visible, named with
			/// the slot prefix and not a "-stop" button.
			/// </summary>
			internal bool IsVisibleFrameSlot(Button b)
			{
				if (Visible(b) && b.name != null && b.name.StartsWith("frame-slot-"))
				{
					return !b.name.EndsWith("-stop");
				}
				return false;
			}

			/// <summary>
			/// Lists every label in the button that is not one of the three expected slot labels
			/// and that shows non-empty text. Each hit is formatted as the button name followed by
			/// the quoted text.
			/// </summary>
			internal IEnumerable<string> StrayLabels(Button b)
			{
				return (from l in b.Query<Label>(null, null).ToList()
					where !l.ClassListContains("fr-slot-name") && !l.ClassListContains("fr-slot-count") && !l.ClassListContains("fr-slot-empty") && !string.IsNullOrEmpty(l.text) && l.resolvedStyle.display != DisplayStyle.None && l.resolvedStyle.visibility != Visibility.Hidden
					select b.name + " \"" + l.text + "\"");
			}

			/// <summary>
			/// The "0" format rounds to whole units. A 63.6 by 40.2 slot gives "frame-slot-1 64 ×
			/// 40".
			/// </summary>
			internal string SlotSize(Button b)
			{
				return $"{b.name} {b.worldBound.width:0} × {b.worldBound.height:0}";
			}

			/// <summary>
			/// A dog counts as living when its object exists and is active in the hierarchy, which
			/// needs the object and all its parents active. Its record must also have no deathAt
			/// key. A null record counts as living.
			/// </summary>
			internal bool IsLivingDog((string Id, GameObject Dog, JObject D) g)
			{
				if (g.Dog != null && g.Dog.activeInHierarchy)
				{
					return g.D?["deathAt"] == null;
				}
				return false;
			}

			internal string DogId((string Id, GameObject Dog, DogState Live) d)
			{
				return d.Id;
			}

			internal bool IsFollowStop(VisualElement e)
			{
				if (e.ClassListContains("follow-stop"))
				{
					return SurfaceShown(e);
				}
				return false;
			}

			/// <summary>
			/// Requires at least two seeds, so a slot holding exactly one seed fails here but
			/// passes HasSeeds.
			/// </summary>
			internal bool HasTwoSeeds(PouchSlotView p)
			{
				if (p.Species != null)
				{
					return p.Seeds >= 2;
				}
				return false;
			}

			internal bool HasSeeds2(PouchSlotView p)
			{
				if (p.Species != null)
				{
					return p.Seeds > 0;
				}
				return false;
			}

			internal int SeedCount(PouchSlotView p)
			{
				return p.Seeds;
			}

			internal bool IsCell(SiteData.Cell c)
			{
				return c != null;
			}

			internal string CellIndex2(SiteData.Cell c)
			{
				return c.index;
			}

			internal string CellIndex3(SiteData.Cell c)
			{
				return c.index;
			}

			internal bool IsFertilizeCellFrame2(VisualElement e)
			{
				return e.name == "frame-fertilize-cell";
			}

			internal string CellIndex4(SiteData.Cell c)
			{
				return c.index;
			}

			/// <summary>
			/// Any cancel timestamp counts, including zero, because only the presence of a value is
			/// tested.
			/// </summary>
			internal bool IsCancelled(JobHandle f)
			{
				return f.CancelledAtMs.HasValue;
			}

			internal bool IsCancelled2(JobHandle f)
			{
				return f.CancelledAtMs.HasValue;
			}

			/// <summary>
			/// Squared distance from the origin, as in RowCellDistanceSq. A cell at x -1, z 2 gives
			/// 5.
			/// </summary>
			internal float CellDistanceSq(SiteData.Cell c)
			{
				return c.x * c.x + c.z * c.z;
			}

			internal float CellDistanceSq2(SiteData.Cell c)
			{
				return c.x * c.x + c.z * c.z;
			}

			internal float CellDistanceSq3(SiteData.Cell c)
			{
				return c.x * c.x + c.z * c.z;
			}

			internal string CellIndex5(SiteData.Cell c)
			{
				return c.index;
			}

			internal bool IsCollectCellFrame(VisualElement e)
			{
				return e.name == "frame-collect-cell";
			}

			internal string TypeOf(JObject c)
			{
				return (string)c["type"];
			}

			/// <summary>
			/// A missing preExisting key or an explicit false both count as newly planted; only an
			/// explicit true excludes the record.
			/// </summary>
			internal bool IsPlantedNew(JObject p)
			{
				bool? flag = (bool?)p["preExisting"];
				return !(flag == true);
			}

			/// <summary>
			/// Tree slots are non-empty slots that are not ground cover. An empty slot is neither a
			/// tree nor ground cover.
			/// </summary>
			internal bool IsTreeSlot(PouchSlotView p)
			{
				if (p.Species != null)
				{
					return !p.GroundCover;
				}
				return false;
			}

			internal bool HasTwoCells(List<SiteData.Cell> g)
			{
				return g.Count == 2;
			}

			internal bool HasThreeCells(List<SiteData.Cell> g)
			{
				return g.Count == 3;
			}

			internal bool IsTrue(bool t)
			{
				return t;
			}

			internal string CellIndex6(SiteData.Cell c)
			{
				return c.index;
			}

			internal string CellIndex7(SiteData.Cell c)
			{
				return c.index;
			}

			internal string TokenString(JToken id)
			{
				return (string)id;
			}

			internal string CellIndex8(SiteData.Cell c)
			{
				return c.index;
			}

			internal string NoteReason((string Why, Vector2 At) n)
			{
				return n.Why;
			}

			/// <summary>
			/// Exact, case-sensitive match on the note's reason text.
			/// </summary>
			internal bool IsTreeInTheWay((string Why, Vector2 At) n)
			{
				return n.Why == "Tree in the way";
			}

			internal bool HasNoPasture2(SiteData.Cell c)
			{
				return c.pasture == null;
			}

			/// <summary>
			/// Passes lo and hi to SiteRules.SegmentKey in the tuple's own order.
			/// </summary>
			internal string SegmentKeyOf((string lo, string hi) l)
			{
				return SiteRules.SegmentKey(l.lo, l.hi);
			}

			internal bool IsFertilizeJob2(JobHandle h)
			{
				return h.Verb == JobVerb.Fertilize;
			}

			internal bool IsFertilizeJob3(JobHandle h)
			{
				return h.Verb == JobVerb.Fertilize;
			}

			internal bool IsFertilizeJob4(JobHandle h)
			{
				return h.Verb == JobVerb.Fertilize;
			}

			internal string CellIndex9(SiteData.Cell c)
			{
				return c.index;
			}

			internal bool IsFertilizeJob5(JobHandle h)
			{
				return h.Verb == JobVerb.Fertilize;
			}

			internal string CellIndex10(SiteData.Cell c)
			{
				return c.index;
			}

			internal float CellDistanceSq4(SiteData.Cell c)
			{
				return c.x * c.x + c.z * c.z;
			}

			internal bool HasSeeds3(PouchSlotView p)
			{
				if (p.Species != null)
				{
					return p.Seeds > 0;
				}
				return false;
			}

			internal string SameString(string i)
			{
				return i;
			}

			internal bool IsRazeButton(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "frame-raze";
				}
				return false;
			}

			internal bool IsRazeNote(VisualElement e)
			{
				return e.name == "frame-raze-note";
			}

			internal string ButtonName2(Button b)
			{
				return b.name;
			}

			internal bool IsRazeAllButton(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "frame-raze-all";
				}
				return false;
			}

			/// <summary>
			/// Needs a species, at least one seed and a slot that is not ground cover; failing any
			/// of the three gives false.
			/// </summary>
			internal bool HasTreeSeeds(PouchSlotView p)
			{
				if (p.Species != null && p.Seeds > 0)
				{
					return !p.GroundCover;
				}
				return false;
			}

			internal bool IsHoldBackdrop(VisualElement e)
			{
				return e.ClassListContains("fr-hold-backdrop");
			}

			/// <summary>
			/// Accepts a point strictly inside the bounds, so values equal to a bound fail. x must
			/// lie between 0.05 and 0.95, and y between DecorFarMostInOneBin and 0.92. A point at
			/// (0.5, 0.92) is rejected.
			/// </summary>
			internal bool IsInsideFrame(Vector2 c)
			{
				if (c.x > 0.05f && c.x < 0.95f && c.y > DecorFarMostInOneBin)
				{
					return c.y < 0.92f;
				}
				return false;
			}

			internal float PointX(Vector2 c)
			{
				return c.x;
			}

			internal float PointX2(Vector2 c)
			{
				return c.x;
			}

			internal float PointY(Vector2 c)
			{
				return c.y;
			}

			internal float PointY2(Vector2 c)
			{
				return c.y;
			}

			internal float PointX3(Vector2 c)
			{
				return c.x;
			}

			internal float PointX4(Vector2 c)
			{
				return c.x;
			}

			internal float PointY3(Vector2 c)
			{
				return c.y;
			}

			internal float PointY4(Vector2 c)
			{
				return c.y;
			}

			internal string StatusOf2((string Name, string Status, bool Native) r)
			{
				return r.Status;
			}

			/// <summary>
			/// A null second element leaves the name part empty, so the label then starts with a
			/// space followed by the side.
			/// </summary>
			internal string SheetLabel((VisualElement, VisualElement, Hud.SheetSide) s)
			{
				return $"{s.Item2?.name} {s.Item3}";
			}

			internal string StatusOf3((string Name, string Status, bool Native) r)
			{
				return r.Status;
			}

			/// <summary>
			/// Matches only entries tagged "tree" whose record has preExisting explicitly true. For
			/// tree entries the record must not be null, since it is read without a guard.
			/// </summary>
			internal bool IsPreExistingTree((string, JObject) e)
			{
				if (e.Item1 == "tree")
				{
					bool? flag = (bool?)e.Item2["preExisting"];
					return flag == true;
				}
				return false;
			}

			internal float RowCellDistanceSq2((SiteData.Cell, List<(string, float, float, float, float)>) x)
			{
				return x.Item1.x * x.Item1.x + x.Item1.z * x.Item1.z;
			}

			internal bool IsHoldNote(VisualElement e)
			{
				if (e is Label)
				{
					return e.name == "hold-note";
				}
				return false;
			}

			/// <summary>
			/// The class test runs before the type test, and the text must equal "Graphics panel"
			/// exactly.
			/// </summary>
			internal bool IsGraphicsPageLabel(VisualElement e)
			{
				if (e.ClassListContains("fr-page-label") && e is Label label)
				{
					return label.text == "Graphics panel";
				}
				return false;
			}

			internal bool IsGraphicsFrame(VisualElement e)
			{
				return e.name == "frame-graphics";
			}

			internal bool IsBottomBar(VisualElement e)
			{
				return e.ClassListContains("fr-bottom");
			}

			internal bool IsCompass2(VisualElement e)
			{
				return e.ClassListContains("fr-compass");
			}

			internal bool IsStyleElement(VisualElement e)
			{
				return e.name == "frame-style" || e.ClassListContains("fr-style-row");
			}

			internal bool IsRail(VisualElement e)
			{
				return e.ClassListContains("fr-rail");
			}

			internal bool IsMissionNewFrame(VisualElement e)
			{
				return e.name == "frame-mission-new";
			}

			internal bool IsPlantDisplayFrame(VisualElement e)
			{
				return e.name == "frame-plant-display";
			}

			internal bool IsCaptureFrame(VisualElement e)
			{
				return e.name == "frame-capture";
			}

			internal bool IsFpsFrame(VisualElement e)
			{
				return e.name == "frame-fps";
			}

			internal bool IsReportPicture(VisualElement e)
			{
				return e.name == "report-picture";
			}

			internal bool IsReportCancel(VisualElement e)
			{
				if (e is Button)
				{
					return e.ClassListContains("report-cancel");
				}
				return false;
			}

			internal bool IsDialogClose(VisualElement e)
			{
				return e.name == "dialog-close";
			}

			internal bool IsFeedbackTile(VisualElement e)
			{
				return e.name == "feedback-tile";
			}

			internal bool IsFeedbackInclude(VisualElement e)
			{
				if (e is Button)
				{
					return e.ClassListContains("feedback-include");
				}
				return false;
			}

			/// <summary>
			/// Matches a "Close" button that has an ancestor and whose grandparent carries the
			/// feedback-dialog class. A missing parent returns false at once, and a missing
			/// grandparent leaves the flag null, which also gives false.
			/// </summary>
			internal bool IsFeedbackClose(VisualElement e)
			{
				if (e is Button button && button.text == "Close" && button.GetFirstAncestorOfType<VisualElement>() != null)
				{
					VisualElement parent = button.parent;
					if (parent == null)
					{
						return false;
					}
					bool? flag = parent.parent?.ClassListContains("feedback-dialog");
					return flag == true;
				}
				return false;
			}

			internal bool IsFeedbackSubmit(VisualElement e)
			{
				if (e is Button)
				{
					return e.ClassListContains("feedback-submit");
				}
				return false;
			}

			/// <summary>
			/// Labels report their text and all other elements report their name, so a label's name
			/// is never used.
			/// </summary>
			internal string TextOrName(VisualElement e)
			{
				return e is Label label ? label.text : e.name;
			}

			internal bool IsSelectSimilarSpecies(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "select-similar-species";
				}
				return false;
			}

			internal bool IsHoldNote2(VisualElement e)
			{
				if (e is Label)
				{
					return e.name == "hold-note";
				}
				return false;
			}

			internal bool IsMoveTree(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "move-tree";
				}
				return false;
			}

			internal bool IsMoveTree2(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "move-tree";
				}
				return false;
			}

			/// <summary>
			/// Keeps cells that came with a point; a cell whose optional point is empty is dropped.
			/// </summary>
			internal bool HasPoint((SiteData.Cell, Vector2?) x)
			{
				return x.Item2.HasValue;
			}

			internal bool IsSelectSimilarHexes(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "select-similar-hexes";
				}
				return false;
			}

			internal bool IsMoveTree3(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "move-tree";
				}
				return false;
			}

			internal bool IsBrush19(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "brush-19";
				}
				return false;
			}

			internal bool IsBrushOff(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "brush-off";
				}
				return false;
			}

			/// <summary>
			/// Matches raze filter buttons not yet marked active. The name is read with no null
			/// check, so the buttons reaching this test must be named.
			/// </summary>
			internal bool IsInactiveRazeFilter(VisualElement e)
			{
				if (e is Button && e.name.StartsWith("raze-filter-"))
				{
					return !e.ClassListContains("active");
				}
				return false;
			}

			internal bool IsFilterMenu(VisualElement e)
			{
				return e.ClassListContains("filter-menu");
			}

			internal bool IsLivingDog2((string Id, GameObject Dog, JObject D) g)
			{
				if (g.Dog != null && g.Dog.activeInHierarchy)
				{
					return g.D?["deathAt"] == null;
				}
				return false;
			}

			/// <summary>
			/// Squared x–z distance of the cell that the plant records belong to, used as a
			/// nearness key in the same way as CellDistanceSq.
			/// </summary>
			internal float PlantCellDistanceSq((SiteData.Cell, List<JObject>) x)
			{
				return x.Item1.x * x.Item1.x + x.Item1.z * x.Item1.z;
			}

			internal SiteData.Cell PlantCellOf((SiteData.Cell, List<JObject>) x)
			{
				return x.Item1;
			}

			internal bool IsCultivateJob(JobHandle h)
			{
				return h.Verb == JobVerb.Weed;
			}

			internal string JobIdOf2(JobHandle h)
			{
				return h.Id;
			}

			internal bool IsCollectFilterGear(VisualElement e)
			{
				return e.name == "collect-filter-gear";
			}

			internal bool IsCollectFilterAll(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "collect-filter-all";
				}
				return false;
			}

			/// <summary>
			/// The opposite of HasSpecies: only slots whose species is null.
			/// </summary>
			internal bool IsEmptySlot(PouchSlotView p)
			{
				return p.Species == null;
			}

			internal bool IsPageBack4(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "page-back";
				}
				return false;
			}

			internal bool IsWiliwili(PouchSlotView p)
			{
				return p.Species == "wiliwili";
			}

			internal bool HasSpecies3(PouchSlotView p)
			{
				return p.Species != null;
			}

			internal float CellX(SiteData.Cell c)
			{
				return c.x;
			}

			internal float CellZ(SiteData.Cell c)
			{
				return c.z;
			}

			internal float CellX2(SiteData.Cell c)
			{
				return c.x;
			}

			internal float CellZ2(SiteData.Cell c)
			{
				return c.z;
			}

			internal bool IsPlantedNew2(JObject p)
			{
				bool? flag = (bool?)p["preExisting"];
				return !(flag == true);
			}

			internal bool IsPlantedNew3(JObject p)
			{
				bool? flag = (bool?)p["preExisting"];
				return !(flag == true);
			}

			internal bool IsToolLine(VisualElement e)
			{
				return e.name == "frame-tool-line";
			}

			internal bool IsToolLine2(VisualElement e)
			{
				return e.name == "frame-tool-line";
			}

			/// <summary>
			/// Use this as a filter before RectOf, since RectOf reads Value directly and throws on
			/// an empty rect.
			/// </summary>
			internal bool HasRect(Rect? b)
			{
				return b.HasValue;
			}

			internal Rect RectOf(Rect? b)
			{
				return b.Value;
			}

			internal string CellIndex11(SiteData.Cell c)
			{
				return c.index;
			}

			internal bool IsBrushOff2(VisualElement e)
			{
				if (e is Button)
				{
					return e.name == "brush-off";
				}
				return false;
			}

			/// <summary>
			/// Ignores the step index, so every step gives the same downward offset of
			/// CloseLookDown and no sideways move.
			/// </summary>
			internal Vector2 LookDownStep(int a)
			{
				return new Vector2(0f, PlayerSelfTest.CloseLookDown);
			}

			/// <summary>
			/// Steps 0 to 19 give a constant 0.5 on x. From step 20 the value shrinks by a factor
			/// of 0.967 per step: step 20 gives 0.5, step 21 about 0.4835 and step 40 about 0.256.
			/// The y part is always 0.
			/// </summary>
			internal Vector2 ZoomStep(int i)
			{
				if (i >= 20)
				{
					return new Vector2(0.5f * Mathf.Pow(0.967f, i - 20), 0f);
				}
				return new Vector2(0.5f, 0f);
			}

			internal bool IsNotNull2(VisualElement e)
			{
				return e != null;
			}

			internal bool IsFreeBareCell3(SiteData.Cell c)
			{
				if (c != null && SoilValue.BarePlantable(c) && !c.excluded && c.pasture == null)
				{
					List<string> source = c.infrastructure;
					return !(source != null && source.Count > 0);
				}
				return false;
			}

			/// <summary>
			/// Matches any slot whose species is neither "wiliwili" nor "aalii", empty slots with a
			/// null species included.
			/// </summary>
			internal bool IsOtherSpecies(PouchSlotView p)
			{
				if (p.Species != "wiliwili")
				{
					return p.Species != "aalii";
				}
				return false;
			}

			internal bool IsWiliwili2(PouchSlotView p)
			{
				return p.Species == "wiliwili";
			}

			/// <summary>
			/// Exact, case-sensitive species match, as in IsWiliwili.
			/// </summary>
			internal bool IsAalii(PouchSlotView p)
			{
				return p.Species == "aalii";
			}
		}
	}
}

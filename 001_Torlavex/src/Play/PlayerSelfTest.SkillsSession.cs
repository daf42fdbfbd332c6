/*
 * Drives the skills page through one scripted session and checks each step. The session levels up,
 * opens the page, buys a skill by holding, uses the developer tree, and then measures the layout
 * at many window sizes and device profiles. A local skill source is shared by the page and the
 * test: the test raises XP on it directly, and clicks on the page spend its points. Later checks
 * rely on earlier steps, for example the single point left after Thrifty Rails is bought. The
 * coroutine yields frames after each action so UI Toolkit can lay out the page before anything is
 * read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
	public sealed partial class PlayerSelfTest : MonoBehaviour
	{
		private System.Collections.IEnumerator SkillsTest()
		{
			var hud = bootstrap.Interface;
			// Closing every dialog first means the session starts with no dialog open, whatever
			// ran before.
			hud.CloseDialogsForTest();
			yield return Frames(3);
			var source = Hud.LocalSkillSource();
			var badges = new List<Hud.SkillsBadge>();
			// The handler records every badge event in order, so later checks can compare the last
			// event with the current badge and count the events raised by a step.
			void changed(Hud.SkillsBadge badge) => badges.Add(badge);
			// The handler is subscribed before the source is assigned, so any badge event raised
			// by the assignment is recorded as well.
			hud.SkillsBadgeChanged += changed;
			hud.SkillSource = source;
			yield return Frames(2);
			// The message uses null-conditional access because this check also runs when the
			// source failed to load.
			Check(source != null && source.Tree != null && source.Error == null,
				"the local skill tree loads from the default config (" + source?.Error + ")");
			// Without a tree nothing else can run. The handler is removed here too, because the
			// hud would otherwise keep a reference to this coroutine's list after it ends.
			if (source?.Tree == null)
			{
				hud.SkillsBadgeChanged -= changed;
				yield break;
			}
			// The badge is a value compared with Equals against an expected one. The same style is
			// used at each later badge check.
			Check(hud.SkillsBadgeNow.Equals(new Hud.SkillsBadge(true, 1, false)),
				$"the Skills badge starts at level 1 with nothing to spend ({hud.SkillsBadgeNow})");
			Check(source.Tree.Branches.Select(b => b.Name).SequenceEqual(new[]
				{ "Fencing", "Seed Banking", "Planting", "Lumberjack", "Efficiency", "Animals" }),
				"the six branches, the fifth named Efficiency and the sixth Animals (r1445) (" +
				string.Join(", ", source.Tree.Branches.Select(b => b.Name)) + ")");

			// The Land Stewardship panel's Skills button.
			var launch = InterfaceElement(e => e.name == "land-skills");
			Check(launch != null && launch.resolvedStyle.display == DisplayStyle.Flex,
				"the Land Stewardship panel has a Skills button");
			yield return SaveWindow("skills-0-entry");

			// Reaching level 3: the toast and the badge say so.
			var level3Xp = source.Tree.LevelXp[2];
			source.SetXp(level3Xp);
			yield return Frames(4);
			Check(source.Progress.Level == 3 && source.Progress.PointsFree == 2,
				$"{level3Xp} XP is level 3 with 2 points ({source.Progress.Level}, {source.Progress.PointsFree})");
			Check(hud.Toast.Text == "Level 3. You have 2 skill points to spend.",
				"the level-up toast (" + hud.Toast.Text + ")");
			// The last recorded event must equal the current badge, so both the property and the
			// event are checked.
			Check(hud.SkillsBadgeNow.Equals(new Hud.SkillsBadge(true, 3, true))
					&& (badges.Count > 0 && badges[badges.Count - 1].Equals(hud.SkillsBadgeNow)),
				$"the Skills badge says level 3 with points to spend, and its event said so ({hud.SkillsBadgeNow}; {badges.Count} events)");
			yield return SaveWindow("skills-1-levelup");

			// K opens the page, 1,600 pt wide.
			yield return Press(Key.K);
			yield return Frames(8);
			Check(hud.SkillsOpen && !hud.SkillsDevMode, "K opens the Skills page");
			// The layout width is multiplied by the page scale to get points. A missing page gives
			// 0 and fails the check, and 1599 allows for rounding just under 1,600.
			var pageWidth = hud.SkillsPageForTest?.layout.width ?? 0f;
			var pageScale0 = pageWidth * hud.SkillsScaleForTest;
			Check(pageScale0 >= 1599f,
				$"the test's page is 1,600 pt wide ({pageScale0:0})");
			// Selecting fence-start makes Fencing the shown branch. The absence of the seeds-start
			// tile proves that only one branch is built.
			hud.SelectSkillForTest("fence-start");
			yield return Frames(4);
			Check(hud.SkillsBranchForTest == "fencing" && hud.SkillTileForTest("fence-start") != null
				&& hud.SkillTileForTest("seeds-start") == null,
				$"the page shows one branch, Fencing ({hud.SkillsBranchForTest})");
			CheckOverflow("Skills page, desktop");
			// The page's landmarks sit where the layout says, at level 3 with 2 points.
			CheckSkillsProfile("desktop", 3, 2);
			yield return SaveWindow("skills-2-open");

			yield return SkillsPictureSteps();

			// One point on Thrifty Rails. The details box names the value before and
			// after, and a tap spends nothing.
			yield return ClickInterface(hud.SkillTileForTest("fence-thrift-1"));
			yield return Frames(4);
			// The learn button is looked up by name again after each step rather than reused, so
			// each check reads the button the page currently holds.
			var unlock = hud.SkillsPageForTest?.Q<Button>("skills-unlock");
			Check(unlock != null && unlock.text == "Hold to learn" && unlock.enabledSelf
					&& UnlockCost(unlock) == "1",
				$"the details offer \"Hold to learn\" for 1 point ({unlock?.text}, {UnlockCost(unlock)})");
			// Each details row is flattened to one string by RowText, so the before-and-after line
			// can be matched as a single phrase.
			var reading = hud.SkillsPageForTest.Query(null, "tt-row")
				.ToList().Select(RowText).ToList();
			Check(reading.Contains("Wood to build a segment 5 → 4 wood"),
				"the details show the value before and after (" + string.Join(" | ", reading) + ")");
			var infoLines = (hud.SkillsPageForTest?.Q("skills-info")?.Query<Label>().ToList()
				.Select(l => l.text).ToList()) ?? new List<string>();
			Check(!infoLines.Any(w => w.Contains("Costs") || w.Contains("You have")),
				"a skill to learn has no cost or points line in its box (" + string.Join(" | ", infoLines) + ")");
			Check(hud.SkillTileForTest("fence-thrift-1").ClassListContains("tt-selected"),
				"the selected tile has the selection ring");
			// The wait is in real time, so it is unaffected by Time.timeScale. The selected tile's
			// style is read only after the wait.
			yield return new WaitForSecondsRealtime(CloseLookDown);
			var picked = hud.SkillTileForTest("fence-thrift-1");
			// A missing tile gives a clear edge colour. The green test treats green above 0.85
			// with red and blue under 0.5 as bright green, which must not be the selection look.
			var ring = picked?.resolvedStyle.borderTopColor ?? Color.clear;
			Check(picked != null && picked.resolvedStyle.borderTopWidth >= WeatherHoldSeconds
					&& picked.resolvedStyle.scale.value.x > 1.02f
					&& !(ring.g > 0.85f && ring.r < 0.5f && ring.b < 0.5f),
				$"the picked tile shows by a thick edge and a lift, not by bright green (edge {ring}, {picked?.resolvedStyle.borderTopWidth:0.#} pt, scale {picked?.resolvedStyle.scale.value.x:0.###})");
			yield return SaveWindow("skills-3-selected");
			// A plain click on the learn button must leave the skill unbought and both points
			// free.
			yield return ClickInterface(unlock);
			yield return Frames(6);
			Check(!source.Progress.Owned.Contains("fence-thrift-1")
					&& source.Progress.PointsFree == 2,
				$"a tap on the learn button spends nothing ({source.Progress.PointsFree} points)");
			// Every label on the page is searched, so hint text placed anywhere under the button
			// would fail the check.
			var tap = hud.SkillsPageForTest.Query<Label>().ToList()
				.FirstOrDefault(l => l.text.Contains("until it fills"));
			Check(tap == null, "a tap shows no line under the button on how to hold it (r759; " + tap?.text + ")");

			unlock = hud.SkillsPageForTest?.Q<Button>("skills-unlock");
			// This hold lasts CloseLookDown and is expected to end before the fill completes.
			// Afterwards both the points and the holding state must be back to rest.
			yield return HoldSkillUnlock(unlock, CloseLookDown, null, null, 3);
			Check(!source.Progress.Owned.Contains("fence-thrift-1")
					&& !hud.SkillsHoldingForTest,
				$"half a hold spends nothing ({source.Progress.PointsFree} points)");

			// XP that arrives while the learn button is held buys the skill. The host
			// works the source directly, as a player's XP does.
			unlock = hud.SkillsPageForTest?.Q<Button>("skills-unlock");
			var fillWidths = new List<float>();
			var xpArrived = false;
			var badgesBefore = badges.Count;
			// Called during the hold. It samples the fill's width, and once two samples exist it
			// raises XP exactly once; xpArrived keeps it from firing again. One XP above the
			// level-3 threshold leaves the level and points unchanged, so the purchase still costs
			// the same point.
			void onHold()
			{
				var fill = hud.SkillsHoldFillForTest;
				if (fill != null)
				{
					fillWidths.Add(fill.layout.width);
				}
				if (!xpArrived && fillWidths.Count >= 2)
				{
					xpArrived = true;
					source.SetXp(level3Xp + 1);
				}
			}
			// A hold lasting HighlightPeriod, saving the picture "skills-4a-holding" while it
			// runs.
			yield return HoldSkillUnlock(unlock, HighlightPeriod, onHold, "skills-4a-holding", int.MaxValue);
			yield return Frames(6);
			Check(xpArrived && source.Progress.Xp == level3Xp + 1,
				$"XP arrived while the button was held ({source.Progress.Xp} of {level3Xp + 1})");
			// Growth means the widest sample exceeds the narrowest by more than 1 pt. Only the
			// first six samples are printed.
			Check(fillWidths.Count >= 2 && fillWidths.Max() > fillWidths.Min() + 1f,
				"the fill grows while the button is held (" +
				string.Join(", ", fillWidths.Take(6).Select(w => w.ToString("0"))) + ")");
			Check(source.Progress.Owned.Contains("fence-thrift-1")
					&& source.Progress.PointsFree == 1,
				$"holding the learn button buys Thrifty Rails for 1 point ({source.Progress.PointsFree} left)");
			// The badge value stays (true, 3, true) through the XP change and the purchase, so any
			// event raised in between counts as a failure.
			Check(badges.Count == badgesBefore
					&& hud.SkillsBadgeNow.Equals(new Hud.SkillsBadge(true, 3, true)),
				$"XP and a spent point with one left raise no badge event ({badges.Count - badgesBefore}; {hud.SkillsBadgeNow})");
			// The page's landmarks are checked again, now with one point left.
			CheckSkillsProfile("after an unlock", 3, 1);
			Check(hud.SkillTileForTest("fence-thrift-1")?.ClassListContains("tt-owned") == true,
				"the bought skill shows as learned");
			yield return SaveWindow("skills-4-unlocked");

			// A skill you have learned gets no state line, and its button is inactive.
			var owned = hud.SkillsPageForTest?.Q<Label>(null, "tt-detail-state");
			unlock = hud.SkillsPageForTest?.Q<Button>("skills-unlock");
			// A learned skill's button still shows its cost of 1 but is disabled.
			Check(owned == null && unlock != null && unlock.text == "Learned" && !unlock.enabledSelf
					&& UnlockCost(unlock) == "1",
				$"a bought skill's box has no state line, and its button reads \"Learned\" with its cost and is inactive ({owned?.text}; {unlock?.text}, {UnlockCost(unlock)}, {unlock?.enabledSelf})");
			var beforeHold = source.Progress.PointsFree;
			// Holding a disabled button must start no hold, draw no fill, spend nothing and leave
			// no page message.
			yield return HoldSkillUnlock(unlock, HighlightPeriod, null, null, int.MaxValue);
			Check(!hud.SkillsHoldingForTest && hud.SkillsHoldFillForTest == null
					&& source.Progress.PointsFree == beforeHold && skillsMessage(hud) == null,
				$"a hold on \"Learned\" does nothing ({source.Progress.PointsFree} points, {skillsMessage(hud)})");
			var learnedLines = hud.SkillsPageForTest?.Q("skills-info")?.Query<Label>().ToList()
				.Select(l => l.text).ToList() ?? new List<string>();
			Check(!learnedLines.Any(w => w.Contains("Costs") || w.Contains("You have")),
				"the details box has no cost or points line ("
				+ string.Join(" | ", learnedLines) + ")");

			// A locked skill says what to learn first.
			yield return ClickInterface(hud.SkillTileForTest("fence-sturdy-2"));
			yield return Frames(4);
			unlock = hud.SkillsPageForTest?.Q<Button>("skills-unlock");
			Check(unlock != null && unlock.text == "Learn Sturdy Rails first" && !unlock.enabledSelf,
				$"a locked skill says what to learn first ({unlock?.text})");

			// A skill short of points says how many more it needs.
			yield return ClickInterface(hud.SkillTileForTest("fence-thrift-2"));
			yield return Frames(4);
			unlock = hud.SkillsPageForTest?.Q<Button>("skills-unlock");
			Check(unlock != null && unlock.text == "Needs 1 more point" && !unlock.enabledSelf,
				$"a skill short of points says how many more ({unlock?.text})");
			yield return EnterHoldUnlock(hud, source);

			// The Efficiency branch button shows that branch's skills.
			yield return ClickInterface(hud.SkillsPageForTest?.Q<Button>("skills-branch-efficiency"));
			yield return Frames(6);
			Check(hud.SkillTileForTest("qol-queue-7") != null
					&& hud.SkillTileForTest("fence-start") == null,
				"a click on Efficiency shows its skills, and only them");
			yield return SaveWindow("skills-5-efficiency");

			yield return EfficiencyAndTopAlignment(hud, source);

			// The queue click shows its details, and the keys reopen on the last branch.
			yield return ClickInterface(hud.SkillTileForTest("qol-queue-7"));
			yield return Frames(4);
			Check(hud.SkillsSelectedForTest == "qol-queue-7",
				"a click on a tile shows it in the details box (" + hud.SkillsSelectedForTest + ")");
			// Escape closes the page and K reopens it. The branch must come back from the device
			// preference "skills-branch", which keeps "efficiency" after this test ends.
			yield return Press(Key.Escape);
			yield return Frames(4);
			Check(!hud.SkillsOpen, "Escape closes the page");
			yield return Press(Key.K);
			yield return Frames(6);
			Check(hud.SkillsOpen && hud.SkillsBranchForTest == "efficiency"
				&& DevicePrefs.GetString("skills-branch", "") == "efficiency",
				"the page opens again on Efficiency, the branch it showed last (" + hud.SkillsBranchForTest + ")");
			Check(hud.SkillsSelectedForTest != null,
				"and its details box shows a skill (" + hud.SkillsSelectedForTest + ")");
			// K also closes an open page, so the same key toggles it both ways.
			yield return Press(Key.K);
			yield return Frames(6);
			Check(!hud.SkillsOpen, "K closes the page");

			// The Dev panel's Dev tree button.
			var devLaunch = InterfaceElement(e => e.name == "dev-tree");
			Check(devLaunch != null, "the Dev panel has a Dev tree button");

			// The Dev tree: one click turns a skill on with its prerequisites, Undo
			// puts it back, Enforce off turns one on alone and shows the broken look,
			// and the return puts the player's own skills back.
			hud.OpenSkills(true);
			yield return Frames(8);
			Check(hud.SkillsOpen && hud.SkillsDevMode, "the Dev tree opens");
			Check(hud.SkillsStatusForTest == null, "the Dev tree starts on the player's own tree");
			hud.SelectSkillForTest("fence-start");
			yield return Frames(6);
			yield return SaveWindow("skills-6-dev");

			// The click targets the tile's inner box. DevNodes then holds the dev set, which must
			// add the prerequisite Sturdy Rails and keep the bought Thrifty Rails.
			yield return ClickInterface(hud.SkillTileForTest("fence-sturdy-2")?.Q(null, "tt-box"));
			yield return Frames(6);
			var turnedOn = source.Progress.DevNodes;
			Check(turnedOn != null && turnedOn.Contains("fence-sturdy-2")
					&& turnedOn.Contains("fence-sturdy-1") && turnedOn.Contains("fence-thrift-1"),
				"a box click turns the skill and its prerequisite on, and keeps the bought ones ("
				+ string.Join(",", turnedOn ?? new HashSet<string>()) + ")");
			Check(hud.SkillsStatusForTest == "Turned on Hardwood Rails. Also turned on: Sturdy Rails.",
				"the status line names the cascade (" + hud.SkillsStatusForTest + ")");
			yield return SaveWindow("skills-7-dev-cascade");

			var undo = hud.SkillsPageForTest?.Q<Button>(null, "tt-undo");
			yield return ClickInterface(undo);
			yield return Frames(6);
			// A null DevNodes marks the player's own tree, so Undo must clear the dev set
			// completely.
			Check(source.Progress.DevNodes == null, "Undo returns to the player's own tree");

			var toggle = hud.SkillsPageForTest?.Q<Toggle>(null, "tt-enforce");
			yield return ClickInterface(toggle);
			yield return Frames(4);
			Check(hud.SkillsPageForTest?.Q<Toggle>(null, "tt-enforce")?.value == false,
				"a click turns Enforce dependencies off");
			// With Enforce off, only the clicked skill joins the dev set, and its tile gains the
			// broken class because its prerequisite is missing.
			yield return ClickInterface(hud.SkillTileForTest("fence-woodpile-2")?.Q(null, "tt-box"));
			yield return Frames(6);
			turnedOn = source.Progress.DevNodes;
			Check(turnedOn != null && turnedOn.Contains("fence-woodpile-2")
					&& !turnedOn.Contains("fence-woodpile-1"),
				"with Enforce off, a skill turns on alone");
			Check(hud.SkillTileForTest("fence-woodpile-2")?.ClassListContains("tt-broken") == true,
				"a skill on without its prerequisite is drawn as broken");
			yield return SaveWindow("skills-8-dev-broken");

			// Back on fills in the prerequisite.
			toggle = hud.SkillsPageForTest?.Q<Toggle>(null, "tt-enforce");
			// Turning Enforce back on fills in the missing prerequisite rather than removing the
			// skill.
			yield return ClickInterface(toggle);
			yield return Frames(6);
			Check(source.Progress.DevNodes?.Contains("fence-woodpile-1") == true,
				"turning Enforce on adds the missing prerequisite (" + hud.SkillsStatusForTest + ")");
			// "All on" turns every skill on; "Back to my own skills" brings them back.
			yield return ClickInterface(hud.SkillsPageForTest?.Query<Button>().ToList()
				.FirstOrDefault(b => b.text == "All on"));
			yield return Frames(4);
			// All on must make the dev set as large as the tree's node list.
			Check(source.Progress.DevNodes?.Count == source.Tree.Nodes.Count, "All on turns every skill on");
			yield return ClickInterface(hud.SkillsPageForTest?.Query<Button>().ToList()
				.FirstOrDefault(b => b.text == "Back to my own skills"));
			yield return Frames(4);
			// Leaving the dev set must restore the player's owned skills, including the one bought
			// earlier in this session.
			Check(source.Progress.DevNodes == null && source.Progress.Owned.Contains("fence-thrift-1"),
				"“Back to my own skills” brings the bought skills back");
			Check(hud.SkillsPageForTest?.Query<Button>().ToList().All(b => b.text != "Use my tree") == true,
				"no button says \"Use my tree\" any more");
			hud.CloseDialogsForTest();
			yield return Frames(4);

			// No snap point clips the details box, at two small windows.
			hud.OpenSkills(false);
			hud.SelectSkillForTest("fence-mend-1");
			// Each AtSize call resizes the window, opens the page on fence-mend-1, and runs the
			// given measurement at that size.
			yield return AtSize(1000, 640, 1f, () => SkillsDetailsAtSize("desktop-1000x640"));
			yield return AtSize(800, PileTraceLines, 1f, () => SkillsAtSize($"desktop-800x{PileTraceLines}"));
			hud.CloseDialogsForTest();
			yield return Frames(4);

			// The smallest desktop window opens at the shared page scale, and its
			// words stay at least 11 pt tall.
			hud.OpenSkills(false);
			hud.SelectSkillForTest("fence-mend-1");
			// Keyed by "WxH". It stores the height of the smallest words, the skill shown, and the
			// page scale at that size, as filled in by SkillLargestWords.
			var smallestWords = new Dictionary<string, (float height, string skill, float scale)>();
			foreach (var (w, h) in new[] { (1920, 1080), (900, 500) })
			{
				yield return AtSize(w, h, 1f, () => SkillLargestWords($"{w}x{h}", smallestWords));
			}
			if (smallestWords.TryGetValue("1920x1080", out var bigWords)
					&& smallestWords.TryGetValue("900x500", out var smallWords))
			{
				var want = Hud.DesktopPageScale;
				Check(Mathf.Abs(smallWords.scale - want) < 0.01f
						&& Mathf.Abs(smallWords.scale - bigWords.scale) < 0.01f,
					$"the smallest desktop window uses the shared desktop page scale " +
					$"(900 x 500: {smallWords.scale:0.###}, 1,920 x 1,080: " +
					$"{bigWords.scale:0.###}, want {want:0.###})");
				// Dividing by the scale turns the measured height into points; for example, 22 at
				// scale 2 is 11 pt. Max(0.01) keeps a zero scale from dividing by zero, and the
				// 0.05 margins allow for rounding.
				var smallest = smallWords.height / Mathf.Max(0.01f, smallWords.scale);
				var bigSmallest = bigWords.height / Mathf.Max(0.01f, bigWords.scale);
				Check(smallest >= bigSmallest - 0.05f && smallest >= 10.95f,
					$"the Skills page's smallest words are at least 11 pt in the smallest desktop " +
					$"window (900 x 500: {smallest:0.##} pt, {smallWords.skill}; " +
					$"1,920 x 1,080: {bigSmallest:0.##} pt, {bigWords.skill})");
			}
			else
			{
				// If either size was not recorded, the step fails outright and lists the sizes
				// that were recorded.
				Check(false, "the Skills page's smallest words were measured at 1,920 x 1,080 " +
					"and 900 x 500 (" + string.Join(", ", smallestWords.Keys) + ")");
			}
			hud.CloseDialogsForTest();
			yield return Frames(4);

			hud.OpenSkills(false);
			hud.SelectSkillForTest("qol-queue-7");
			yield return AtSize(1760, 1000, 1f, () => SkillsAtSize("desktop-1760x1000"));
			hud.CloseDialogsForTest();
			yield return Frames(4);

			// Each profile's backbuffer, and the scaled pairs.
			foreach (var (w, h, skill) in new[]
			{
				(1440, 900, "fence-mend-1"), (1440, 900, "qol-brush-7"), (2560, 1440, "qol-brush-7"),
			})
			{
				hud.OpenSkills(false);
				hud.SelectSkillForTest(skill);
				// The expected scale is read inside each pass, and the lambda captures that pass's
				// copy along with its size and skill.
				var want = Hud.DesktopPageScale;
				yield return AtSize(w, h, 1f, () => SkillsProfile(w, h, skill, want));
				hud.CloseDialogsForTest();
				yield return Frames(4);
			}
			// Four desktop windows, all on the same skill, measured at scale 1.
			foreach (var (w, h) in new[]
			{
				(1280, VegShadowHeight), (1440, 900), (1920, 1080), (2560, 1440),
			})
			{
				hud.OpenSkills(false);
				hud.SelectSkillForTest("fence-mend-1");
				yield return AtSize(w, h, 1f, () => SkillShares(w, h));
				hud.CloseDialogsForTest();
				yield return Frames(4);
			}
			// Each entry carries its own scale. The flag passed to SkillMeasure is true only for
			// the entries at scale 2.
			foreach (var (w, h, scale) in new[]
			{
				(2016, 1134, ClickRiseRatio), (2304, 1296, ClickRiseRatio), (2560, 1440, ClickRiseRatio),
				(1512, 982, 2f), (1728, 1117, 2f),
			})
			{
				hud.OpenSkills(false);
				hud.SelectSkillForTest("fence-mend-1");
				yield return AtSize(w, h, scale, () => RetinaShares(w, h, scale));
				hud.CloseDialogsForTest();
				yield return Frames(4);
			}

			// The phone and tablet layouts.
			foreach (var name in new[] { SkillsSharesDevice, "ipad-pro-11-landscape",
					"android-small-landscape", "iphone17-landscape", "iphone-xs-landscape" })
			{
				// The device profile supplies the size and scale, rounded to whole pixels for
				// AtSize.
				var profile = InterfaceLayout.Find(name).Value;
				InterfaceLayout.Simulate(profile);
				yield return Frames(4);
				hud.OpenSkills(false);
				hud.SelectSkillForTest("fence-mend-1");
				yield return AtSize(Mathf.RoundToInt(profile.Width), Mathf.RoundToInt(profile.Height), profile.Scale,
					() => SkillsOnDevice(name));
				hud.CloseDialogsForTest();
				// Clearing the simulation after each profile means the next profile, and
				// everything after the loop, starts from the real window.
				InterfaceLayout.Simulate(null);
				yield return Frames(6);
			}

			CheckSkillsShares();

			// The handler is removed at the normal end as well, matching the early exit above.
			hud.SkillsBadgeChanged -= changed;

			// The measurements each size runs.
			// The smallest words at a desktop size, under "WxH"; at 900 wide the deepest
			// Efficiency tile must also scroll into clear view.
			IEnumerator SkillLargestWords(string key, Dictionary<string, (float height, string skill, float scale)> into)
			{
				yield return Frames(10);
				into[key] = (SmallestSkillsWords(hud, out var words), words, hud.SkillsScaleForTest);
				if (key != "900x500") yield break;
				SaveSized("skills-desktop-900x500-smallest-words");
				hud.SelectSkillForTest("qol-start");
				yield return Frames(6);
				var scroll = hud.SkillsPageForTest?.Q<ScrollView>(null, "tt-tree");
				var deep = hud.SkillTileForTest("qol-brush-7");
				if (scroll == null || deep == null) { Check(false, "at 900 x 500 the Skills tree scroll view and qol-brush-7 tile exist"); yield break; }
				// From the far corner, so ScrollTo has to move the view back to reach the tile.
				scroll.scrollOffset = new Vector2(scroll.horizontalScroller.highValue, scroll.verticalScroller.highValue);
				yield return Frames(6);
				scroll.ScrollTo(deep);
				yield return Frames(6);
				var viewport = scroll.contentViewport.worldBound;
				var bound = deep.worldBound;
				var info = hud.SkillsPageForTest?.Q(name: "skills-info")?.worldBound ?? default;
				bool inView = bound.width > 0 && bound.xMin >= viewport.xMin - 1 && bound.xMax <= viewport.xMax + 1
					&& bound.yMin >= viewport.yMin - 1 && bound.yMax <= viewport.yMax + 1;
				Check(inView && !bound.Overlaps(info) && deep.enabledInHierarchy,
					$"at 900 x 500 the deepest Efficiency skill scrolls into clear view (tile {bound}, viewport {viewport}, info {info})");
			}
			// The page at a profile's size, and the shared desktop page scale.
			IEnumerator SkillsProfile(int w, int h, string skill, float want)
			{
				yield return SkillsAtSize($"desktop-{w}x{h}-{skill.Split('-')[0]}");
				Check(Mathf.Abs(hud.SkillsScaleForTest - want) < 0.01f,
					$"the desktop Skills page uses the shared desktop page scale ({w} x {h}: {hud.SkillsScaleForTest:0.###}, want {want:0.###})");
			}
			IEnumerator SkillShares(int w, int h)
			{
				yield return Frames(10);
				MeasureSkillsShares($"desktop-{w}x{h}");
				SaveSized($"skills-desktop-{w}x{h}-shares");
				hud.SelectSkillForTest("lumber-yield-1");
				yield return SkillsDetailsEverySkill($"desktop-{w}x{h}", false);
			}
			IEnumerator RetinaShares(int w, int h, float scale)
			{
				yield return Frames(10);
				MeasureSkillsShares($"desktop-retina-{w}x{h}@{scale:0.#}");
				SaveSized($"skills-desktop-retina-{w}x{h}-shares");
			}
			// A device profile: its shares when it is the shares device, then the details run for
			// an iPhone and the plain page run for the rest.
			IEnumerator SkillsOnDevice(string device)
			{
				if (device == SkillsSharesDevice)
				{
					yield return Frames(10);
					MeasureSkillsShares(device);
				}
				yield return device.StartsWith("iphone", StringComparison.Ordinal) ? SkillsDetailsAtSize(device) : SkillsAtSize(device);
				yield return SkillsDetailsEverySkill(device, true);
			}
		}
	}
}

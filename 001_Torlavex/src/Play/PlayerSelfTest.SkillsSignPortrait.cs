/*
 * Checks two things on the skills page, each reporting through Check and waiting a few frames
 * after every change so layout settles before it is measured. SkillsMoreSteps scrolls the branch
 * list to its top and decides from measured heights whether the list overflows. It expects the
 * sign to show exactly then, to sit inside the left column, to hide at the end and to return at
 * the top. SkillsPictureSteps waits for the platform picture lookup to settle, clicks the portrait
 * button twice and expects the portraits and the saved flag to flip and flip back. It then writes
 * back the saved value read before the first click.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The where label tags every message and screenshot, and its text also picks a
        /// device-specific expectation.
        /// </summary>
        private IEnumerator SkillsMoreSteps(string where)
        {
            var skillsPage = bootstrap.Interface.SkillsPageForTest;
            var list = bootstrap.Interface.SkillsBranchListForTest;
            var more = bootstrap.Interface.SkillsMoreForTest;
            // Without any of the three elements nothing can be measured, so one failed check
            // stands for the whole step.
            if (skillsPage == null || list == null || more == null)
            {
                Check(false, "the branch list has its sign (" + where + ")");
                yield break;
            }
            // Starting from the top matters because the sign is expected to show there whenever
            // the list overflows.
            list.scrollOffset = Vector2.zero;
            yield return Frames(4);
            float room = list.contentViewport.layout.height, content = list.contentContainer.layout.height;
            // Overflow means the content is taller than the viewport plus the list's bottom margin
            // plus half a point of slack. With room 400 and margin 12, content must exceed 412.5
            // to count as longer.
            bool longer = content > room + list.resolvedStyle.marginBottom + 0.5f;
            Check(Displayed(more) == longer,
                $"the sign under the branch list shows exactly when the list is longer than its room " +
                $"({where}: {content:0} pt in {room:0}, shown {Displayed(more)})");
            // On this layout the list is required to overflow, so a layout that happens to fit
            // fails here too.
            if (where.Contains("iphone-xs"))
                Check(longer,
                    $"the iPhone XS's branch list is longer than its room, so it shows the sign " +
                    $"({where}: {content:0} pt in {room:0})");
            // When the list fits, the sign is hidden, so its position and the scroll behaviour
            // have nothing to show.
            if (!longer) yield break;
            // It stands just under the list (nothing of the half follows it), in the column's own width
            // (nothing goes off the edge), one text row's height, and takes no touches.
            var left = skillsPage.Q("skills-side");
            // If skills-side is missing, the ?? 0 fallbacks make the column bounds zero and the
            // check fails instead of throwing.
            Check(more.worldBound.yMin >= list.worldBound.yMax - 0.5f &&
                  more.worldBound.yMax <= (left?.worldBound.yMax ?? 0f) + 0.5f &&
                  more.worldBound.height >= FootstepsWalkSeconds &&
                  more.worldBound.xMin >= (left?.worldBound.xMin ?? 0f) - 0.5f &&
                  more.worldBound.xMax <= (left?.worldBound.xMax ?? 0f) + 0.5f,
                $"the sign stands in the strip under the list, in the column ({where}: sign {more.worldBound}, list {list.worldBound})");
            Check(more.pickingMode == PickingMode.Ignore, "the sign takes no touches (" + where + ")");
            // At the bottom the list lets it go, and at the top it is back.
            list.scrollOffset = new Vector2(0f, content);
            yield return Frames(4);
            Check(!Displayed(more), $"at the list's end the sign hides ({where})");
            SaveSized($"skills-{where}-list-end");
            list.scrollOffset = Vector2.zero;
            yield return Frames(4);
            Check(Displayed(more), $"back at the list's top the sign shows again ({where})");
        }

        /// <summary>The platform's own picture of the player, where it has one, can be shown in the
        /// game's portraits. A flag in the save keeps the player's choice; this exercises it and what it
        /// changes: that the start shows what the launch asked for (the platform's picture on a run with
        /// -accountPicture or a saved choice, the game's face otherwise); that the button stands with the
        /// player under the points, in the left column, only while the platform has a picture; that a
        /// click changes the page's portrait together with every portrait on the screen and the flag in
        /// the save; that the same button brings the first picture back; and that the save is left
        /// as it began.</summary>
        private IEnumerator SkillsPictureSteps()
        {
            // The predicate calls Poll before reading Settled, so the lookup keeps advancing while
            // it waits. The check that follows catches a timeout.
            yield return WaitFor(() => { PlayerPicture.Poll(); return PlayerPicture.Settled; }, 10f);
            Check(PlayerPicture.Settled, "the platform's picture was read within 10 s of the start");
            var skillsPage = bootstrap.Interface.SkillsPageForTest;
            var picture = skillsPage?.Q<Button>("skills-picture");
            var ring = skillsPage?.Q<LevelRing>("skills-portrait");
            // The stored flag is read before any click so the end can put it back. The default ""
            // marks a key that was absent.
            var before = DevicePrefs.GetString("torlavex-player-picture-v1", "");
            // The portrait should start with the account picture only when one was found and the
            // choice asks for it.
            bool startsWithPicture =
                PlayerPicture.Found != null && PlayerPicture.UseAccount;
            Check(ring != null && ring.PictureShown == startsWithPicture,
                startsWithPicture
                    ? "the portrait starts with the platform's picture (the default with -accountPicture, or the saved choice)"
                    : "the portrait starts with the game's face (" +
                      (PlayerPicture.Found == null ? "no account picture" : "a self-test without -accountPicture") + ")");
            if (ring == null) yield break;
            // With no account picture the button test ends here, and a missing button passes as
            // well as a hidden one.
            if (PlayerPicture.Found == null)
            {
                // With nothing there is nothing to change to: no button at all, not a disabled one.
                Check(picture == null || !Displayed(picture),
                    "no account picture on this computer: no button (" + (PlayerPicture.Platform ?? "no route") + ")");
                yield break;
            }
            // ownName is the label expected now, offering the picture not shown. otherName is the
            // label expected after one click.
            string other = "Use my " + PlayerPicture.Platform + " picture",
                   ownName = startsWithPicture ? "Use the game's picture" : other;
            string otherName = startsWithPicture ? other : "Use the game's picture";
            Check(picture != null && Displayed(picture) && picture.text == ownName,
                "under the points, the button offers the other picture (" + picture?.text + ")");
            Check(picture != null && picture.parent == skillsPage.Q("skills-profile"),
                "the button stands with the player, in the left column");
            if (picture == null) yield break;
            // The width and the points label's left edge are taken before the click, to show the
            // button neither resizes nor pushes the points aside.
            float widthBefore = picture.layout.width;
            var points = skillsPage.Q<Label>("skills-points");
            float pointsLeft = points?.worldBound.xMin ?? 0f;
            yield return ClickInterface(picture);
            yield return Frames(4);
            // The same width and the same seat whichever name it bears: a button that stepped sideways
            // while it changed its face would be felt the moment it was pressed.
            Check(Mathf.Abs(picture.layout.width - widthBefore) < 0.5f &&
                  Mathf.Abs((points?.worldBound.xMin ?? 0f) - pointsLeft) < 0.5f,
                $"the button keeps its width and the points keep their place " +
                $"({widthBefore:0.#} to {picture.layout.width:0.#} pt; points {pointsLeft:0.#} to {points?.worldBound.xMin:0.#})");
            // The rings are gathered once, after the first click, and the same list is checked
            // again after the second.
            var visibleRings = skillsPage.panel?.visualTree.Query<LevelRing>().ToList();
            Check(PlayerPicture.UseAccount != startsWithPicture &&
                  !ring.PictureShown == startsWithPicture,
                startsWithPicture ? "a click puts the game's face in the page's portrait"
                                  : "a click puts the player's picture in the page's portrait");
            Check(visibleRings != null && visibleRings.Count > 0 &&
                  visibleRings.All(r => r.PictureShown == !startsWithPicture),
                "and in every portrait on the screen (" + visibleRings?.Count(r => r.PictureShown == !startsWithPicture) +
                " of " + visibleRings?.Count + ")");
            Check(picture.text == otherName, "the button now offers the other one (" + picture.text + ")");
            CheckOverflow("Skills page after the picture button");
            // The screenshot is named by what the page shows now, which is the opposite of the
            // start.
            yield return SaveWindow(startsWithPicture ? "skills-2a-face" : "skills-2a-picture");
            // The same button brings the first picture back, everywhere.
            yield return ClickInterface(picture);
            yield return Frames(4);
            // If the panel was missing, the empty list makes All true, so this part of the check
            // passes.
            Check(PlayerPicture.UseAccount == startsWithPicture &&
                  ring.PictureShown == startsWithPicture &&
                  (visibleRings ?? new List<LevelRing>()).All(r => r.PictureShown == startsWithPicture),
                "the same button brings the first picture back everywhere");
            Check(picture.text == ownName, "and offers the other one again (" + picture.text + ")");
            // The reading's choice stays what the player had set: the check leaves the save as it began.
            if (before == "") DevicePrefs.DeleteKey("torlavex-player-picture-v1");
            else DevicePrefs.SetString("torlavex-player-picture-v1", before);
            // Save is called so the restored value is written at once, not only when the game next
            // saves.
            DevicePrefs.Save();
        }
    }
}

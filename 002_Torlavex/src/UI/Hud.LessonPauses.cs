/*
 * Works out what a lesson on Aunty's big card may point at. LessonHex names the lesson's hex: the
 * site's start hex for sizes, the stored seed hex for seeds. LessonInfoShown says whether the
 * player can see that hex's panel. LessonSeedsTarget picks the first visible row that has seed
 * words. Every target goes through TeachShown and stays null until something real is on screen, so
 * a lesson never points at a hidden element.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.Tutorials;
using Torlavex.World;

namespace Torlavex.UI
{
    // The lessons' targets: a lesson may only point at what the player's
    // view shows.
    public sealed partial class Hud
    {
        // The hex a tutorial lesson lets the player see: the yard's
        // starting hex at sizes, its freshly grown hex for seeds; null
        // otherwise.
        string LessonHex =>
            tutorial == null ? null
            : teachStep == "sizes" ? tutorial.Site.startHex
            : teachStep == "seeds" ? teachSeedHex
            : null;

        /// <summary>
        /// The type pattern also fails on null, so a card that is not a lesson never counts as
        /// selected.
        /// </summary>
        bool LessonHexSelected =>
            LessonHex is string hex && controller.Selection.Contains(hex);

        // The lesson's panel is on screen: the rows it may point at are
        // real. Desktop needs the lesson hex selected; touch also needs
        // the sheet's plant display open.
        bool LessonInfoShown => LessonHexSelected
            && (!touchActive || Frame5 && PlantDisplayShown && Frame5HexShowsOpen);

        /// <summary>
        /// Touch points at the parent of the info sheet's titles, or null when they are absent;
        /// desktop points at the action options.
        /// </summary>
        VisualElement LessonInfoTarget => TeachShown(touchActive ? frInfoTitles?.parent : actionOptions);

        // The seed lesson's pointing target: the first shown row whose
        // seeds have words -- touch the info sheet's seed label, desktop
        // the plant row -- or null until one shows.
        VisualElement LessonSeedsTarget => LessonInfoShown
            ? (touchActive
                ? frInfoRowCells
                    .Where(cell => !cell.Item1.ClassListContains("hidden")
                        && !string.IsNullOrEmpty(cell.Item4.text))
                    .Select(cell => TeachShown(cell.Item4)).FirstOrDefault(shown => shown != null)
                : Enumerable.Range(0, plantRowSlots.Count)
                    .Select(i => (i, key: plantRowSlots[i].Item3))
                    .Where(p => p.key != null)
                    .Select(p => (p.i, row: shownRows.FirstOrDefault(r => r.Key == p.key)))
                    .Where(p => p.row != null && SeedWords(p.row.SeedsShort) != "")
                    .Select(p => TeachShown(PlantRowElement(p.i))).FirstOrDefault(shown => shown != null))
            : null;

        // Test view of the seed lesson's target.
        public VisualElement LessonSeedsForTest => LessonSeedsTarget;
    }
}

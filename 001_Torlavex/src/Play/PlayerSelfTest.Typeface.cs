/*
 * Drives the interface the way a player would and records every result through Check. Press is the
 * way in for any control: it first runs CheckLandsOn, which picks the topmost element at the
 * control's panel centre and requires it to be the control or inside it, then clicks or taps
 * depending on tutorialsTouch. OpenTutorialsCard presses the Tutorials button, polls until the
 * card is fully opaque, and hands the card back through a callback because a coroutine cannot
 * return a value. TypefaceTest cycles every typeface, sorts the visible labels into code,
 * fixed-face and ordinary groups, checks glyph coverage in five weights and overflow at each
 * footprint, then restores the starting typeface and saved preference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Torlavex.Globe;
using Torlavex.UI;
using FontAsset = UnityEngine.TextCore.Text.FontAsset;

namespace Torlavex.Play
{

/// <summary>
/// Plays through Torlavex the way a player does — clicks and taps — and checks that what a
/// player presses is reachable, that the tutorials card opens, and that every typeface draws and
/// fits on every interface footprint the game ships.
/// </summary>
public sealed partial class PlayerSelfTest : MonoBehaviour
{
   const float FootstepsWalkSeconds = 12f;
   /// <summary>
   /// When true, Press taps instead of clicking, and failure messages speak of a finger.
   /// </summary>
   bool tutorialsTouch;

   /// <summary>
   /// Height of the middle desktop size, so that size is 1280×720.
   /// </summary>
   const int VegShadowHeight = 720;

/// <summary>
/// Something is playable when the game lets it happen — not when its look says so.
/// UI Toolkit delivers a pointer event to the *top* element under it. So each played control
/// is checked the way a player's pointer reaches it — at its middle, onto the topmost element
/// there — with a check that the middle is the control's own: a card laid over it fails it
/// here, by name.
/// </summary>
void CheckLandsOn(VisualElement control, string what)
{
   // A null control is skipped silently here; Press reports a missing control before it gets this
   // far.
   if (control is null) return;

   Vector2 centre = PanelCenter(control);
   // Picking usually returns a child such as a label or icon, so any descendant of the control
   // counts as a hit, not only the control itself.
   VisualElement top = FingerTarget(centre);
   Check(top is not null && (top == control || control.Contains(top)),
      tutorialsTouch ? $"a finger on {what} lands on it, not on a card over it (at {centre}: {PickChain(top)})"
                    : $"a pointer on {what} lands on it, not on a card over it (at {centre}: {PickChain(top)})");
}

/// <summary>
/// Writes the window around the point the player will press, marked with a pink ring on top
/// of it. A picking-ignored overlay, so the mark never meets a player's finger.
/// </summary>
IEnumerator SaveWindowMarked(IPanel panel, Vector2 screen, string file)
{
   if (panel is null) yield break;

   // Screen y counts up from the bottom and panel y counts down from the top, so y is flipped
   // first: on a 1080-high screen, y 100 becomes 980.
   Vector2 panelPoint = RuntimePanelUtils.ScreenToPanel(panel,
      new Vector2(screen.x, Screen.height - screen.y));
   VisualElement ring = new VisualElement { name = "selftest-tap-mark", pickingMode = PickingMode.Ignore };
   ring.style.position = Position.Absolute;
   // The ring is offset by half its 24-pixel size so it is centred on the point, and the 12-pixel
   // radii turn it into a circle.
   ring.style.left = panelPoint.x - 12f;
   ring.style.top = panelPoint.y - 12f;
   ring.style.width = 24f;
   ring.style.height = 24f;
   ring.style.borderTopWidth = 3f;
   ring.style.borderBottomWidth = 3f;
   ring.style.borderLeftWidth = 3f;
   ring.style.borderRightWidth = 3f;
   Color pink = new Color(1f, 0.15f, 0.6f);
   ring.style.borderTopColor = ring.style.borderBottomColor = ring.style.borderLeftColor = ring.style.borderRightColor = pink;
   ring.style.borderTopLeftRadius = ring.style.borderTopRightRadius =
      ring.style.borderBottomLeftRadius = ring.style.borderBottomRightRadius = 12f;
   // It is added last to the root, so it draws above everything else in the panel.
   panel.visualTree.Add(ring);

   // Two frames let layout and rendering include the ring before the capture; it is removed
   // afterwards so later captures do not show it.
   yield return Frames(2);
   yield return SaveWindow(file);
   ring.RemoveFromHierarchy();
   yield return Frames(1);
}

/// <summary>
/// Presses the Tutorials button the way a player does and waits for the planet's card to show
/// the tutorials. Returns the tutorials card through <paramref name="found"/>.
/// </summary>
IEnumerator OpenTutorialsCard(Action<VisualElement> found)
{
   GameDirector director = bootstrap.Director;
   yield return TutorialsButtonShown(director);
   yield return Press(director.Interface.TutorialsButton, "Tutorials");

   // The card counts as shown only once its opacity reaches 0.99, after any fade, so presses are
   // not aimed at a half-shown card.
   yield return WaitFor(() =>
   {
      VisualElement shown = director.Interface.TutorialsCardForTest;
      return shown is not null && shown.resolvedStyle.opacity >= 0.99f;
   }, 5f);
   // The Check and the callback run even if the wait timed out, so found may receive null.
   yield return Frames(3);
   VisualElement card = director.Interface.TutorialsCardForTest;
   Check(card is not null, $"the landing card's Tutorials button slides the planet's card to the tutorials (face {director.Interface.CardFaceForTest})");
   found(card);
}

/// <summary>
/// The player's card's tutorials page's entry for <paramref name="id"/>: its button.
/// </summary>
static UnityEngine.UIElements.Button TutorialRow(VisualElement card, string id) =>
   card?.Q<UnityEngine.UIElements.Button>("tutorial-" + id);

/// <summary>
/// The entry's word: "New" while it's new, otherwise the text of its word label.
/// </summary>
static string TutorialWord(UnityEngine.UIElements.Button row) =>
   row is null ? null : row.ClassListContains("tutorial-new") ? "New" : row.Q<Label>(null, "tutorial-word")?.text;

/// <summary>
/// The tutorials page's entries and each one's word, by name — for failure messages.
/// </summary>
static string TutorialCardText(VisualElement card) =>
   card == null ? "no card"
                : string.Join(" | ",
                     card.Query<UnityEngine.UIElements.Button>(className: "tutorial-entry").ToList()
                         .Select(row => row.text + ": " + TutorialWord(row)));

/// <summary>
/// Presses a control — clicking it where a player's pointer lands, or, on a tutorials pass,
/// tapping it the way a finger lands — and, along the way, checks that the control is the one
/// on top where the player presses it. On touch a toggle is tapped as a toggle. Needs
/// <paramref name="what"/> only for failure messages.
/// </summary>
IEnumerator Press(VisualElement element, string what)
{
   // A missing control counts as a failed check, and nothing is pressed.
   if (element is null)
   {
      Check(false, what + " exists");
      yield break;
   }

   // The landing check runs before the press, so it sees the layout the player is about to touch.
   CheckLandsOn(element, what);
   if (!tutorialsTouch)
      yield return PlayerClick(element, what);
   else if (element is Toggle toggle)
      yield return TapToggle(toggle, what);
   else
      yield return TapInterface(element, what, false, true, null, null);
   // Three frames let the press take effect before the caller reads any state.
   yield return Frames(3);
}

/// <summary>
/// Checks the current layout for anything crossing its edge (CheckOverflow) and keeps a
/// picture of it at the current size.
/// </summary>
IEnumerator FitAndSave(string where, string capture)
{
   // Both calls run at once; the coroutine shape only suits the AtSize callbacks below.
   CheckOverflow(where);
   SaveSized(capture);
   yield break;
}

/// <summary>
/// Picks every typeface the game ships in turn and checks that each label draws in the face it
/// should, that the ʻokina and kahakō vowels draw in every weight, and that nothing overflows
/// at every footprint the game ships for the current kind of player.
/// </summary>
// The name of the font asset a label draws in (a bundled one is "typeface-weight"), and whether it is one of typeface id's.
static string GoverningFamily(TextElement label) => FontOf(label)?.name;
static bool GovernedIn(string family, string id) => family != null && id != null && family.StartsWith(id + "-");

IEnumerator TypefaceTest()
{
   Hud @interface = bootstrap.Interface;
   // Dialogs are closed first so labels from an open dialog do not enter the counts.
   @interface.CloseDialogsForTest();
   @interface.ForceRefresh();
   yield return Frames(5);
   VisualElement root = @interface.InterfaceRoot;
   string started = UiFonts.Typeface;
   string saved = null;
   // Null means no preference was saved, so the end can delete the key instead of writing a value;
   // a DevicePrefs exception also leaves it null.
   try { saved = DevicePrefs.HasKey("ui-typeface") ? DevicePrefs.GetString("ui-typeface", "") : null; } catch (Exception) {}
   // Only the bundled faces are kept; the system pass uses them to catch labels still drawn in one
   // of them.
   string[] bundledIds = UiFonts.Typefaces.Select(face => face.Item1).Where(id => id != "system").ToArray();
   foreach ((string id, string name) in UiFonts.Typefaces)
   {
      // Null means success; otherwise the returned text is the failure reason.
      string failed = UiFonts.SetTypeface(id);
      Check(failed is null, $"typeface {name}: {failed ?? "every weight is in the build"}");
      yield return Frames(4);
      List<TextElement> labels = root.Query<TextElement>().ToList()
         .Where(label => label.visible && !string.IsNullOrEmpty(label.text)).ToList();
      FontAsset mono = UiFonts.Mono.fontAsset;
      // Labels governed by the Mono asset are code labels and are left out of every face check; if
      // Mono has no font asset, this group is empty.
      List<TextElement> inMono = labels.Where(label => mono != null && FontOf(label) == mono).ToList();
      // Labels that have a fixed face must keep that face whichever typeface is picked.
      List<TextElement> inFixed = labels.Except(inMono).Where(label => UiFonts.FixedFaceOf(label) != null).ToList();
      List<TextElement> stray = inFixed.Where(label => !GovernedIn(GoverningFamily(label), UiFonts.FixedFaceOf(label))).ToList();
      Check(stray.Count == 0,
         $"typeface {name}: name, title and Aunty labels keep their own face ({inFixed.Count} labels, {stray.Count} do not: " +
         string.Join(", ", stray.Take(6).Select(label => "\"" + label.text + "\" in " + GoverningFamily(label) + ", not " + UiFonts.FixedFaceOf(label))) + ")");
      // Everything else has to follow the picked typeface.
      List<TextElement> missed = labels.Except(inMono).Except(inFixed).ToList();
      // With the system font picked, a label fails when it still draws in one of the bundled
      // faces; with a bundled face picked, it fails when it draws in anything else.
      List<TextElement> bypass = id == "system"
         ? missed.Where(label => bundledIds.Any(other => GovernedIn(GoverningFamily(label), other))).ToList()
         : missed.Where(label => !GovernedIn(GoverningFamily(label), id)).ToList();
      // Requiring at least one such label stops an empty interface from passing with nothing
      // checked.
      Check(missed.Count > 0 && bypass.Count == 0,
         $"typeface {name}: every one of {missed.Count} labels draws in it, besides " +
         $"{inMono.Count} code labels and {inFixed.Count} in a fixed face ({bypass.Count} do not: " +
         string.Join(", ", bypass.Take(6).Select(label => "\"" + label.text + "\" in " + GoverningFamily(label))) + ")");

      foreach ((string weight, FontDefinition legs) in new[]
      {
         ("regular", UiFonts.Regular), ("medium", UiFonts.Medium), ("demi bold", UiFonts.DemiBold),
         ("bold", UiFonts.Bold), ("heavy", UiFonts.Heavy)
      })
      {
         string needs = "ʻĀāĒēĪīŌōŪū";
         // Passing false lets fallbacks count, so only this result fails the check; the true
         // result reports gaps in the asset itself and is only logged.
         string missingHere = UiFonts.MissingTextGlyphs(legs, needs, false);
         string missingPerGlyph = UiFonts.MissingTextGlyphs(legs, needs, true);
         if (missingPerGlyph.Length > 0)
            Debug.Log($"SelfTest: typeface {name} {weight}: {(legs.fontAsset)?.name} itself has no {missingPerGlyph}; its fallbacks draw " +
                      (missingHere.Length == 0 ? "them" : "all but " + missingHere) + ".");
         Check(missingHere.Length == 0, $"typeface {name} {weight}: the ʻokina and kahakō vowels draw in text faces (" +
            (missingHere.Length == 0 ? "all" : "missing " + missingHere) + ")");
      }

      // Every footprint a player can open the game at, with word breaks on.
      bool wordBreaks = InterfaceOverflow.WordBreaks;
      // Word breaks stay forced on for the overflow checks and are restored after each typeface.
      InterfaceOverflow.WordBreaks = true;
      if (InterfaceLayout.Current == InterfaceLayout.Kind.Desktop)
      {
         // The three desktop sizes all run at scale 1.
         foreach ((int width, int height) in new[] { (1920, 1080), (1280, VegShadowHeight), (900, 560) })
            yield return AtSize(width, height, 1f,
               () => FitAndSave($"typeface {name} {width}×{height}", $"typeface-{id}-{width}x{height}"));
      }
      else
      {
         // A portrait tablet is checked at iPad landscape profiles, and any other non-desktop kind
         // at phone profiles.
         string[] profiles = InterfaceLayout.Current == InterfaceLayout.Kind.Tablet
            ? new[] { "ipad-air-landscape", "ipad-mini-landscape" }
            : new[] { "iphone-xs-max-landscape", "iphone15-landscape", "android-small-landscape" };
         for (int k = 0; k < profiles.Length; k++)
         {
            string profileName = profiles[k];
            InterfaceLayout.Profile? profile = InterfaceLayout.Find(profileName);
            // A profile name that Find does not know is skipped without a failure.
            if (!profile.HasValue) continue;

            InterfaceLayout.Profile row = profile.GetValueOrDefault();
            // The current kind is remembered before Simulate and Force change it, so it can be put
            // back afterwards.
            InterfaceLayout.Kind layout = InterfaceLayout.Current;
            InterfaceLayout.Simulate(row);
            InterfaceLayout.Force(row.Layout);
            yield return Frames(6);
            yield return AtSize(Mathf.RoundToInt(row.Width), Mathf.RoundToInt(row.Height), row.Scale,
               () => FitAndSave($"typeface {name} {profileName}", $"typeface-{id}-{profileName}"));
            // Simulation is cleared and the previous kind forced again before the next profile,
            // with frames to settle.
            InterfaceLayout.Simulate(null);
            InterfaceLayout.Force(layout);
            yield return Frames(4);
         }
      }
      InterfaceOverflow.WordBreaks = wordBreaks;
   }
   // The return value is ignored here; a failure for this face was already reported in the loop.
   UiFonts.SetTypeface(started);
   try
   {
      // If no preference existed at the start, the key is deleted so it does not remain set.
      if (saved == null) DevicePrefs.DeleteKey("ui-typeface");
      else DevicePrefs.SetString("ui-typeface", saved);
      DevicePrefs.Save();
   }
   catch (Exception) {}
   yield return Frames(3);
}
}
}

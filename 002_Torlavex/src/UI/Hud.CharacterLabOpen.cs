/*
 * Opens and closes the developer Lab page over the host that CharacterLabHost returns, which is
 * the test override when one is set and the bootstrap otherwise. OpenCharacterLab builds the
 * dialog once, opens the stage, resets the member, motion, speed and preset, and drives the host
 * in a fixed order before opening the modal; CharacterLabClosed ends the drag and closes the
 * stage. MountCharacterLabForTest builds and attaches the page into a test panel without opening a
 * dialog.
 */
using System;
using System.Linq;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// The Character Lab page - a developer preview, a modal dialog over the play view, that shows the cast's
    /// members, motions and presets on the Lab stage. The stage population is opened with the page
    /// (ICharacterLab.OpenLabStage) and closed again when the page closes.
    /// </summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>The site's Lab seam over the configured bootstrap singleton; the test mount overrides it.</summary>
        private ICharacterLab CharacterLabHost => clHostOverride ?? bootstrap as ICharacterLab;

        /// <summary>
        /// The page counts as open only when it is built and its dialog is in the open dialog list.
        /// </summary>
        public bool CharacterLabOpenForTest => clDialog != null && dialogs.Contains(clDialog);
        public VisualElement CharacterLabBoxForTest => clBox;
        public VisualElement CharacterLabViewForTest => clView;
        public int CharacterLabSelectedForTest => clSelectedNumber;

        /// <summary>Test seam: mount the Lab page into a panel with the given host.</summary>
        public VisualElement MountCharacterLabForTest(VisualElement panelRoot, ICharacterLab host)
        {
            // The override is set first so that every later CharacterLabHost call reaches the test
            // host; it stays set afterwards.
            clHostOverride = host;
            // The page is built only the first time, and the box is re-added only when it sits
            // under a different parent.
            if (clDialog == null) BuildCharacterLab(host.LabCatalog);
            if (clBox.parent != panelRoot) panelRoot.Add(clBox);
            SetPicking(clBox);
            // After SetPicking, the box itself is set to take pointer hits.
            clBox.pickingMode = PickingMode.Position;
            UiFonts.Apply(clBox);
            return clBox;
        }

        /// <summary>
        /// Opens the page over the base view: builds it once, opens the Lab stage, picks the member (the first
        /// cast member unless the last selection is still in the cast), the first motion at normal speed and the
        /// full preset, resets the stage's world and view, then opens the modal and refreshes the page.
        /// </summary>
        public void OpenCharacterLab()
        {
            // Nothing happens with no host or when the page is already open.
            if (CharacterLabHost is not { } host || CharacterLabOpenForTest) return;
            CastCatalog catalog = host.LabCatalog;
            // With a null or empty cast, a toast shows for 6 seconds and no stage is opened.
            if (catalog == null || catalog.Members.Count == 0)
            {
                Toast.Show("Character Lab cast data is missing (Resources/Characters/Cast/cast.json).", 6f, null);
                return;
            }
            if (touchActive) Feedback.Raise(Feedback.Kind.ToolChanged);
            if (clDialog == null) BuildCharacterLab(catalog);   // first mount
            host.OpenLabStage();                     // the cast appears on the stage
            if (catalog.FindMemberExact(clSelectedNumber) == null)   // a selection no longer in the cast falls to the first member
                clSelectedNumber = catalog.Members[0].Number;
            // With no motions in the catalog, "idle" is used.
            clActiveMotion = catalog.Motions.Count > 0 ? catalog.Motions[0].Id : "idle";
            clSpeed = 1f;
            clActivePreset = "full";                 // every fresh open shows the whole character
            // The member and motion are sent only after the stage is open, and the world and view
            // are then reset.
            host.ShowCastMember(clSelectedNumber);
            host.TriggerLabMotion(clActiveMotion, clSpeed);
            host.ResetLabWorld();
            host.ResetLabView();
            clFit = null;                            // the stage frame changed behind us
            // Fitting and refreshing run only once the dialog has actually opened.
            if (!OpenDialog(clDialog, SurfaceScope.Site)) return;
            FitCharacterLab();
            RefreshCharacterLab();
            // Scheduled once: every 500 ms, refresh the page while the page's own change is pending.
            clPackTick ??= clActivePill?.schedule.Execute(() =>
            {
                // The tick refreshes only while clChangesBySelf is set. Because of ??=, one
                // schedule serves every open; if clActivePill is null, nothing is scheduled and
                // the next open tries again.
                if (clChangesBySelf) RefreshCharacterLab();
            }).Every(500);
        }

        /// <summary>
        /// The page closed: end a drag, drop the viewport image and close the Lab stage population.
        /// </summary>
        private void CharacterLabClosed()
        {
            // Clearing clShown with the image forces the next frame to be applied anew.
            clDragPointer = -1;
            clShown = null;
            if (clView != null) clView.style.backgroundImage = StyleKeyword.None;
            // With no host, the stage close is skipped.
            CharacterLabHost?.CloseLabStage();
        }
    }
}

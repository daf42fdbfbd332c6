/*
 * Decides whether closing the desktop window must wait for a confirmation question and, if so,
 * sends the question to whichever screen is on top. The reset hook runs at subsystem registration:
 * it clears the static state and registers OnWantsToQuit with Application.wantsToQuit.
 * HandleWindowQuit returns true to let the window close or false to keep it open while the
 * question shows. QuitApp sets quitConfirmed before quitting, so the next wantsToQuit pass lets
 * the close through without asking again. The Cancel and Quit contents are shared by the
 * standalone and in-game prompts.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.Net;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour
    {
        // ---- quit ------------------------------------------------------------
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetWindowQuitConfirm()
        {
            quitConfirmed = false;
            ConfirmWindowQuitForTest = null;
            activeHud = null;
            TopQuitScreen = null;
            // Removing the handler before adding it keeps exactly one subscription even when this
            // reset runs more than once in a process.
            Application.wantsToQuit -= OnWantsToQuit;
            Application.wantsToQuit += OnWantsToQuit;
        }

        /// <summary>Whether closing the desktop window should ask first: never once confirmed or restarting, in the editor, batch mode, on phones and tablets, under automation or for unattended launches.</summary>
        public static bool ShouldConfirmWindowQuit(RuntimePlatform platform, bool isEditor,
            bool isBatchMode, bool phoneOrTablet, bool confirmed, bool restarting,
            bool automation, string[] args, bool? testOverride = null)
        {
            // A confirmed quit or a restart wins over everything, including the test override.
            if (confirmed || restarting)
            {
                return false;
            }
            if (testOverride.HasValue)
            {
                return testOverride.Value;
            }

            if (isEditor || isBatchMode || phoneOrTablet)
            {
                return false;
            }
            // Only the Windows and macOS players ever ask.
            if (platform != RuntimePlatform.WindowsPlayer && platform != RuntimePlatform.OSXPlayer)
            {
                return false;
            }

            if (automation)
            {
                return false;
            }
            // Any argument matching either flag list marks the launch as unattended; null args
            // skip both checks.
            if (args != null)
            {
                string[] unattended = LaunchArguments.UnattendedFlags;
                for (int i = 0; i < unattended.Length; i++)
                {
                    if (Array.IndexOf(args, unattended[i]) >= 0)
                    {
                        return false;
                    }
                }

                for (int i = 0; i < ExtraUnattendedQuitFlags.Length; i++)
                {
                    if (Array.IndexOf(args, ExtraUnattendedQuitFlags[i]) >= 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>The Quit action: the test hook when one is set, otherwise the application quits without asking again.</summary>
        public static void QuitApp()
        {
            if (QuitAppForTest != null)
            {
                QuitAppForTest();
                return;
            }
            quitConfirmed = true;
            Application.Quit();
        }

        /// <summary>Draw the Quit confirmation contents: a Cancel and a Quit button, the actions passed in by the owner.</summary>
        public static VisualElement QuitQuestion(Action cancel, Action quit, out Button cancelButton)
        {
            VisualElement box = Box(null, new[] { "confirm-dialog", "glass", "quit-dialog" });
            box.name = "quit-dialog";
            Text(box, QuitQuestionTitle, new[] { "dialog-title", "w7" });
            VisualElement actions = Box(box, new[] { "dialog-actions" });
            cancelButton = Btn(actions, RazeCancelLabel, cancel, new[] { "dialog-button", "primary-button", "quit-cancel" });
            cancelButton.name = "quit-cancel";
            Button quitButton = Btn(actions, QuitLabel, quit, new[] { "dialog-button", "danger", "quit-confirm" });
            quitButton.name = "quit-confirm";
            return box;
        }

        /// <summary>Standalone quit prompt stacked over the current screen; a click on the backdrop closes it.</summary>
        public static VisualElement OpenStandaloneQuitQuestion(VisualElement root, Action close)
        {
            if (root == null)
            {
                return null;
            }

            // The holder covers the root with the backdrop and takes pointer hits itself, so
            // clicks on the backdrop reach it.
            VisualElement holder = Box(root, new[] { "dialog-stacked", "backdrop-help" });
            holder.pickingMode = PickingMode.Position;
            VisualElement box = QuitQuestion(close, delegate
            {
                close();
                QuitApp();
            }, out Button cancelButton);
            holder.Add(box);
            holder.RegisterCallback<PointerUpEvent>(delegate (PointerUpEvent e)
            {
                // Only pointer-ups aimed at the backdrop itself close the prompt; clicks bubbling
                // up from the dialog box do not.
                if (e.target == holder)
                {
                    close();
                }
            });
            UiFonts.Apply(holder);
            // Focus starts on Cancel, so keyboard confirmation cancels rather than quits.
            cancelButton.Focus();
            return holder;
        }

        /// <summary>Whether this HUD shows the Quit question.</summary>
        public bool QuitQuestionOpen
        {
            get
            {
                // Recognised by the "quit-dialog" name that QuitQuestion gives its box.
                for (int i = 0; i < dialogs.Count; i++)
                {
                    if (dialogs[i].Box?.name == "quit-dialog") return true;
                }
                return false;
            }
        }

        /// <summary>Put the Quit question up over the current in-game surface, showing the interface and leaving photo mode first.</summary>
        bool AskQuit()
        {
            // A second request while the question is up reports success without stacking another
            // dialog.
            if (QuitQuestionOpen)
            {
                return true;
            }
            if (uiHidden)
            {
                SetInterfaceHidden(false);
            }
            if (PhotoMode.Active)
            {
                LeavePhotoMode(false);
            }
            // Starts as null so both closures can refer to it; it is assigned before either button
            // can be clicked.
            Dialog dialog = null;
            VisualElement box = QuitQuestion(delegate
            {
                CloseDialog(dialog);
            }, delegate
            {
                CloseDialog(dialog);
                QuitApp();
            }, out Button cancelButton);
            dialog = new Dialog { Box = box, Backdrop = "backdrop-help", Focus = cancelButton, CloseOutside = true };
            return OpenDialog(dialog, SurfaceScope.App);
        }

        static bool OnWantsToQuit()
        {
            return HandleWindowQuit();
        }

        /// <summary>Apply the window close policy: true lets the window close, false keeps it open while the question is asked.</summary>
        public static bool HandleWindowQuit()
        {
            if (!ShouldConfirmWindowQuit(Application.platform, Application.isEditor,
                Application.isBatchMode, InterfaceLayout.PhoneOrTablet, quitConfirmed,
                GameRestart.Requested, FieldHooks.AutomationRequested(), LaunchArguments.All,
                ConfirmWindowQuitForTest))
            {
                return true;
            }
            try
            {
                ServerPicker picker = ServerPicker.Current;
                if (picker != null && !picker.Finished)
                {
                    // If the picker's question is already open, a repeat close lets the window go.
                    // Otherwise the close is held (false) only when the question was actually
                    // shown.
                    return picker.QuitQuestionOpen ? true : !picker.AskQuit();
                }
                // A null result from TopQuitScreen, or no callback set, falls through to the next
                // check.
                if (TopQuitScreen?.Invoke() is (bool open, Func<bool> ask))
                {
                    return open ? true : !(ask?.Invoke() ?? false);
                }
                // In the travel view the window closes without asking.
                if (Surfaces.View == SurfaceScope.Travel)
                {
                    return true;
                }
                if (activeHud != null)
                {
                    return activeHud.QuitQuestionOpen ? true : !activeHud.AskQuit();
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogException(exception);
            }
            return true;
        }

        void AskWindowQuitForCapture()
        {
            // Forces the confirmation on for a single pass and restores the previous override even
            // if HandleWindowQuit throws. The returned close decision is ignored.
            bool? previous = ConfirmWindowQuitForTest;
            ConfirmWindowQuitForTest = true;
            try
            {
                HandleWindowQuit();
            }
            finally
            {
                ConfirmWindowQuitForTest = previous;
            }
        }
    }
}

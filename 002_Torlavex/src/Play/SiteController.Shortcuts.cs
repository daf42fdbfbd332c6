/*
 * Routes each frame's keyboard input in the site and globe views through a ShortcutMap, and builds
 * that map. HandleShortcutKeys and HandleGlobeKeys first update the Shift state, then give
 * hidden-interface keys first claim. Interface contexts dispatch only their own bindings and then
 * stop, so site keys never run under them. For every other context, dispatch goes ahead only when
 * no interface layer blocks keys. BuildShortcuts attaches each binding to the contexts it belongs
 * to, and its Enabled and Run lambdas read the controller `c` each time a key is dispatched.
 * TKeyOf decides what T does, and both the tend-sit Enabled check and RunTKey use it, so the two
 * always agree.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Torlavex.CameraControl;
using Torlavex.World;
using Torlavex.Presentation;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class SiteController
    {
        // Keyboard dispatch.
        private void HandleShortcutKeys()
        {
            // With no keyboard available, nothing is dispatched and the Shift state is left
            // unchanged.
            if (!KeyInput.Available) return;
            if (KeyInput.ShiftPressed) SetShift(true);
            // Shift is also cleared when the stored flag is set but the key is no longer down,
            // even if no release event arrived.
            if (KeyInput.ShiftReleased || (ShiftHeld && !KeyInput.Shift)) SetShift(false);
            // The context is read once, so every check in this pass sees the same value.
            var context = ShortcutContextNow;

            // When a hidden-interface key ran, it ends the pass, so no other binding handles the
            // same press.
            if (DispatchHiddenInterfaceKeys(context)) return;

            // Interface contexts never fall through to the block check below. They dispatch their
            // own bindings unless paused and return either way.
            if (IsInterfaceContext(context))
            {
                if (!InterfaceKeysPaused())
                    Shortcuts.DispatchKeys(context);
                return;
            }
            // Only non-interface contexts reach this point, and a blocking interface layer stops
            // them outright.
            if (InterfaceBlocksKeys()) return;
            Shortcuts.DispatchKeys(context);
        }

        /// The keys that still work while the interface is hidden.
        private bool DispatchHiddenInterfaceKeys(ShortcutContext context)
        {
            // This is skipped in Capture. It counts as handled only when the interface is hidden
            // and DispatchKeys returns a non-null result.
            return context != ShortcutContext.Capture && InterfaceHidden() && Shortcuts.DispatchKeys(ShortcutContext.HiddenInterface) != null;
        }

        /// <summary>
        /// These are the six panel-like contexts. The camera-glide binding also uses this list, to
        /// decide the argument it passes to SpaceGlide.
        /// </summary>
        public static bool IsInterfaceContext(ShortcutContext context)
        {
            return context == ShortcutContext.Dialog || context == ShortcutContext.FilterMenu || context == ShortcutContext.Capture
                || context == ShortcutContext.DevMenu || context == ShortcutContext.SeedBankHistory || context == ShortcutContext.TimelapseOverlay;
        }

        /// <summary>
        /// This mirrors HandleShortcutKeys for the globe. The context comes from the
        /// InterfaceShortcutContext delegate instead of ShortcutContextNow.
        /// </summary>
        private void HandleGlobeKeys()
        {
            if (!KeyInput.Available) return;
            if (KeyInput.ShiftPressed) SetShift(true);
            if (KeyInput.ShiftReleased || (ShiftHeld && !KeyInput.Shift)) SetShift(false);
            // When the delegate is missing or yields no context, Site is used for the
            // hidden-interface check. Site is not Capture, so that check can still run.
            if (DispatchHiddenInterfaceKeys(InterfaceShortcutContext?.Invoke() ?? ShortcutContext.Site)) return;
            // The pattern matches only a non-null context. When one matches, any open interface
            // owns the keys, and the function returns whether or not it dispatched.
            if (InterfaceShortcutContext?.Invoke() is ShortcutContext patch)
            {
                if (!InterfaceKeysPaused()) Shortcuts.DispatchKeys(patch);
                return;
            }
            // Besides the general block, holding Alt suppresses every globe key.
            if (InterfaceBlocksKeys() || KeyInput.Alt) return;
            Shortcuts.DispatchKeys(ShortcutContext.Globe);
        }

        /// <summary>
        /// A held camera key reads as released whenever an interface layer blocks keys.
        /// </summary>
        private bool CameraKeyHeld(string id) => !InterfaceBlocksKeys() && Shortcuts.IsHeld(id, ShortcutContextNow);

        /// <summary>
        /// This maps a verb to its binding id. Plant needs a zero-based slot, which becomes
        /// one-based, so slot 0 gives "plant-1" and slot 9 gives "plant-10", matching the loop in
        /// BuildShortcuts. Without a slot, or for an unlisted verb, it returns null. All four
        /// fence-like verbs share "fence".
        /// </summary>
        /// <summary>The key label a verb's button shows: its binding's label in the declared shortcuts, or "" when it has none.</summary>
        public static string VerbKey(Verb verb, int slot = -1) =>
            VerbShortcutId(verb, slot) is { } id ? Declared.Bindings.FirstOrDefault(binding => binding.Id == id)?.Label ?? "" : "";

        public static string VerbShortcutId(Verb verb, int slot = -1) => verb switch
        {
            Verb.Plant => slot >= 0 ? "plant-" + (slot + 1) : null,
            Verb.FenceAround or Verb.FenceLine or Verb.Follow or Verb.Fence => "fence",
            Verb.Fertilize => "fertilize",
            Verb.Collect => "collect",
            Verb.Raze => "raze",
            Verb.Shoo => "shoo",
            Verb.Move => "move",
            Verb.Brush => "brush",
            Verb.Delete => "delete",
            _ => null,
        };

        /// What T does: stand up when seated, open the hex detail when it is at hand,
        /// sit when a seat is in reach.
        public static TKey TKeyAction(bool seated, bool tendAtHand, bool seatInReach)
        {
            // The order of these checks sets priority. Seated and tendAtHand both true gives
            // Stand, not Tend.
            if (seated) return TKey.Stand;
            if (tendAtHand) return TKey.Tend;
            return seatInReach ? TKey.Sit : TKey.None;
        }

        public TKey TKeyNow => TKeyOf(this);

        /// <summary>
        /// This is false when there is no ShowHexDetail hook. It is true whenever the detail is
        /// already open, so T can close it. Otherwise it needs exactly one selected hex, no decor
        /// or move or path in progress, and HexDetailOffered agreeing for that hex.
        /// </summary>
        public bool HexDetailAtHand
        {
            get
            {
                if (FieldHooks.ShowHexDetail == null) return false;
                if (FieldHooks.HexDetailOpen?.Invoke() ?? false) return true;
                if (Selection.Count != 1 || DecorMode || MoveHeld || PathActive) return false;
                return FieldHooks.HexDetailOffered?.Invoke(Selection.First()) ?? false;
            }
        }

        private static TKey TKeyOf(SiteController c)
        {
            var seat = Seats.Current;
            // If there is no current seat, neither seated nor in reach applies. A null controller
            // makes tendAtHand false.
            return TKeyAction(seat != null && seat.Active, c != null && c.HexDetailAtHand, seat?.Near != null);
        }

        private static void RunTKey(SiteController c)
        {
            // The state is re-evaluated at run time, so the action matches the Enabled check made
            // during the same dispatch.
            switch (TKeyOf(c))
            {
                case TKey.Stand:
                // Stand and Sit both go through SitOrStand, which toggles the seat.
                case TKey.Sit:
                    Seats.Current?.SitOrStand();
                    break;
                case TKey.Tend:
                    // The argument asks to open when the detail is not open and to close when it
                    // is. A missing HexDetailOpen hook counts as not open, so the detail opens.
                    FieldHooks.ShowHexDetail?.Invoke(FieldHooks.HexDetailOpen?.Invoke() != true);
                    break;
            }
        }

        /// The shelf. State queries (selection, phase, held keys) run at dispatch time from
        /// `c`, so the bindings hold no plumbing beyond the points they act on.
        public static ShortcutMap BuildShortcuts(SiteController c)
        {
            var map = new ShortcutMap();

            // ── The shelves ────────────────────────────────────────────────────
            var everywhere = new[] { ShortcutContext.Site, ShortcutContext.Brush, ShortcutContext.FenceLine, ShortcutContext.Move, ShortcutContext.RazeConfirm, ShortcutContext.Decor };
            // interfaceHome leaves out FenceLine, Move and Decor, so the verb and plant keys do
            // nothing mid-gesture. There, the same keys belong to gesture bindings.
            var interfaceHome = new[] { ShortcutContext.Site, ShortcutContext.Brush, ShortcutContext.RazeConfirm };
            var rowPicker = new[] { ShortcutContext.Site, ShortcutContext.Brush };
            var sitting = new[] { ShortcutContext.Seated };
            var moving = new[] { ShortcutContext.Move };
            var fencing = new[] { ShortcutContext.FenceLine };
            var razing = new[] { ShortcutContext.RazeConfirm };
            // domain is the same array instance as everywhere. Append and Concat below build new
            // arrays, so the shared shelves are never changed.
            var domain = everywhere;
            // Camera movement also works in Photo but not in Move, where the arrows nudge instead.
            var frozen = new[] { ShortcutContext.Site, ShortcutContext.Brush, ShortcutContext.FenceLine, ShortcutContext.RazeConfirm, ShortcutContext.Decor, ShortcutContext.Photo };
            // Tilting leaves out Photo because Z and X there mean photo-lower and photo-rise.
            var tilting = new[] { ShortcutContext.Site, ShortcutContext.Brush, ShortcutContext.FenceLine, ShortcutContext.RazeConfirm, ShortcutContext.Decor };
            var decorating = new[] { ShortcutContext.Decor };

            // ── Always open ────────────────────────────────────────────────────
            map.Add(new ShortcutBinding
            {
                Id = "shortcut-sheet", Label = "?", Contexts = everywhere, Keys = new[] { Key.Slash }, Shift = ShiftUse.With,
                Run = _ => c.ShortcutSheetToggled?.Invoke(),
            });
            // The backquote key splits on Shift. Plain ` toggles diagnostics and also works on the
            // globe. ⇧` opens the dev panel, which works only in the site contexts.
            map.Add(new ShortcutBinding
            {
                Id = "diagnostics", Label = "`", Contexts = domain.Append(ShortcutContext.Globe).ToArray(), Keys = new[] { Key.Backquote }, Shift = ShiftUse.Without,
                Enabled = () => c.DeveloperToolsEnabled,
                Run = _ => c.DiagnosticsToggled?.Invoke(),
            });
            map.Add(new ShortcutBinding
            {
                Id = "dev-panel", Label = "⇧`", Contexts = domain, Keys = new[] { Key.Backquote }, Shift = ShiftUse.With,
                Enabled = () => c.DevPanelKeyWorks(),
                Run = _ => c.DevPanelToggled?.Invoke(),
            });
            map.Add("north-up", "N", domain, _ => c.NorthUp(), Key.N);
            map.Add("skills", "K", rowPicker, _ => c.SkillsToggled?.Invoke(), Key.K);

            var photoing = new[] { ShortcutContext.Photo };
            // Only unshifted P toggles photo mode. Shifted P with Command is taken by
            // send-screenshot.
            map.Add(new ShortcutBinding
            {
                Id = "photo-mode", Label = "P", Contexts = rowPicker.Concat(photoing).ToArray(), Keys = new[] { Key.P }, Shift = ShiftUse.Without,
                Enabled = () => PhotoMode.Learned,
                Run = _ => c.PhotoModeToggled?.Invoke(),
            });
            map.Add("photo-take", "Enter", photoing, _ => c.PhotoTakeRequested?.Invoke(), Key.Enter, Key.NumpadEnter);
            // Held bindings carry no Run. They exist to be polled by id through Shortcuts.IsHeld,
            // as CameraKeyHeld does for the camera keys.
            map.Add(new ShortcutBinding { Id = "photo-lower", Label = "Z", Contexts = photoing, Keys = new[] { Key.Z }, Held = true });
            map.Add(new ShortcutBinding { Id = "photo-rise", Label = "X", Contexts = photoing, Keys = new[] { Key.X }, Held = true });
            map.Add("photo-exit", "Esc", photoing, _ => c.PhotoBackRequested?.Invoke(), Key.Escape);
            // T stays inert whenever TKeyOf gives None, because this check uses the same decision
            // as RunTKey.
            map.Add(new ShortcutBinding
            {
                Id = "tend-sit", Label = "T", Contexts = rowPicker.Concat(sitting).ToArray(), Keys = new[] { Key.T },
                Enabled = () => TKeyOf(c) != TKey.None,
                Run = _ => RunTKey(c),
            });
            map.Add(new ShortcutBinding { Id = "stand", Label = "Esc", Contexts = sitting, Keys = new[] { Key.Escape }, Held = true });
            // This works only while debug info is shown.
            map.Add(new ShortcutBinding
            {
                Id = "copy-hex-ids", Label = "⌘⇧C", Contexts = everywhere, Keys = new[] { Key.C }, Shift = ShiftUse.With, Command = true,
                Enabled = () => DebugInfo.Shown,
                Run = _ => c.CopySelectedHexIds(),
            });

            // Screenshot and clip work over the site and over its panels.
            var panelContexts = everywhere.Concat(new[] { ShortcutContext.Globe, ShortcutContext.ProjectPicker, ShortcutContext.Dialog, ShortcutContext.FilterMenu, ShortcutContext.DevMenu, ShortcutContext.SeedBankHistory, ShortcutContext.Seated }).ToArray();
            // panelContexts reaches the globe, the project picker and most panels. It leaves out
            // Capture, TimelapseOverlay and Photo.
            map.Add(new ShortcutBinding
            {
                Id = "send-screenshot", Label = "⌘⇧P", Contexts = panelContexts, Keys = new[] { Key.P }, Shift = ShiftUse.With, Command = true,
                Run = _ => c.SendScreenshotRequested?.Invoke(),
            });
            map.Add(new ShortcutBinding
            {
                Id = "record-clip", Label = "⌘⇧R", Contexts = panelContexts, Keys = new[] { Key.R }, Shift = ShiftUse.With, Command = true,
                Run = _ => c.RecordClipRequested?.Invoke(),
            });

            // ── Camera ─────────────────────────────────────────────────────────
            map.Add(new ShortcutBinding { Id = "camera-forward", Label = "W", Contexts = frozen, Keys = new[] { Key.W }, Held = true });
            map.Add(new ShortcutBinding { Id = "camera-back", Label = "S", Contexts = frozen, Keys = new[] { Key.S }, Held = true });
            map.Add(new ShortcutBinding { Id = "camera-left", Label = "A", Contexts = frozen, Keys = new[] { Key.A }, Held = true });
            map.Add(new ShortcutBinding { Id = "camera-right", Label = "D", Contexts = frozen, Keys = new[] { Key.D }, Held = true });
            map.Add(new ShortcutBinding { Id = "camera-turn-left", Label = "Q", Contexts = frozen, Keys = new[] { Key.Q }, Held = true });
            map.Add(new ShortcutBinding { Id = "camera-turn-right", Label = "E", Contexts = frozen, Keys = new[] { Key.E }, Held = true });
            map.Add(new ShortcutBinding { Id = "camera-tilt-horizon", Label = "Z", Contexts = tilting, Keys = new[] { Key.Z }, Held = true });
            map.Add(new ShortcutBinding { Id = "camera-tilt-above", Label = "X", Contexts = tilting, Keys = new[] { Key.X }, Held = true });
            map.Add(new ShortcutBinding
            {
                Id = "view-zoom", Label = "V",
                Contexts = new[] { ShortcutContext.Site, ShortcutContext.Brush, ShortcutContext.FenceLine, ShortcutContext.Move, ShortcutContext.Decor, ShortcutContext.Photo },
                Keys = new[] { Key.V }, Held = true,
            });
            // Space works in Photo whenever the controller exists, and elsewhere only when
            // SpaceAllowed says so. SpaceGlide receives true only outside Photo and outside
            // interface contexts.
            map.Add(new ShortcutBinding
            {
                Id = "camera-glide", Label = "Space", Contexts = domain.Append(ShortcutContext.Photo).ToArray(), Keys = new[] { Key.Space },
                Enabled = () => c.cameraController != null && (c.ShortcutContextNow == ShortcutContext.Photo || c.cameraController.SpaceAllowed()),
                Run = _ => c.cameraController.SpaceGlide(c.ShortcutContextNow != ShortcutContext.Photo && !IsInterfaceContext(c.ShortcutContextNow)),
            });

            // ── The gestures' ways out (Esc) ───────────────────────────────────
            map.Add("deselect", "Esc", rowPicker, _ => { void back() => c.StepBack(); c.EscBack(back); }, Key.Escape);
            // While razing, Esc cancels the confirmation instead of stepping back.
            map.Add("raze-cancel", "Esc", razing, _ => { void cancel() => c.CancelRazeConfirmation(); c.EscBack(cancel); }, Key.Escape);
            map.Add("fence-line-done", "Esc", fencing, _ => { void back() => c.StepBack(); c.EscBack(back); }, Key.Escape);
            map.Add("move-cancel", "Esc", moving, _ => { void back() => c.StepBack(); c.EscBack(back); }, Key.Escape);

            // ── Decoration ─────────────────────────────────────────────────────
            map.Add(new ShortcutBinding
            {
                Id = "decorate", Label = "O", Contexts = rowPicker.Concat(moving).Concat(fencing).Concat(razing).ToArray(), Keys = new[] { Key.O, Key.Digit0 },
                Enabled = () => c.DecorateOpen,
                Run = _ => c.SetDecorMode(true),
            });
            map.Add("decor-done", "O", decorating, _ => c.SetDecorMode(false), Key.O, Key.Digit0);
            map.Add("decor-back", "Esc", decorating, _ => { void back() => c.DecorStepBack(true); c.EscBack(back); }, Key.Escape);
            map.Add("decor-tool", "F", decorating, _ => c.ToggleDecorTool(), Key.F, Key.Tab);
            map.Add("decor-move", "M", decorating, _ => c.StartDecorMove(), Key.M, Key.Enter, Key.NumpadEnter);
            map.Add("decor-remove", "Del", decorating, _ => c.RemoveDecor(), Key.Delete, Key.Backspace);
            map.Add("decor-height", "H", decorating, _ => c.StartDecorHeight(), Key.H);
            // Run receives the Shift state. Shift gives a fine step of 1, otherwise 5, and holding
            // the key repeats the step.
            map.Add(new ShortcutBinding
            {
                Id = "decor-raise", Label = "]", Contexts = decorating, Keys = new[] { Key.RightBracket, Key.PageUp }, Repeats = true,
                Run = shift => c.StepDecorHeight(shift ? 1 : DecorHeightStep),
            });
            map.Add(new ShortcutBinding
            {
                Id = "decor-lower", Label = "[", Contexts = decorating, Keys = new[] { Key.LeftBracket, Key.PageDown }, Repeats = true,
                Run = shift => c.StepDecorHeight(shift ? -1 : -DecorHeightStep),
            });
            // A plain press turns by DecorTurnStep, and with Shift by 1.
            map.Add(new ShortcutBinding
            {
                Id = "decor-turn-left", Label = ",", Contexts = decorating, Keys = new[] { Key.Comma }, Repeats = true,
                Run = shift => c.TurnDecor(shift ? -1 : -DecorTurnStep),
            });
            map.Add(new ShortcutBinding
            {
                Id = "decor-turn-right", Label = ".", Contexts = decorating, Keys = new[] { Key.Period }, Repeats = true,
                Run = shift => c.TurnDecor(shift ? 1 : DecorTurnStep),
            });
            // Each arrow press or repeat nudges the moved item one unit along one axis.
            map.Add(new ShortcutBinding
            {
                Id = "move-left", Label = "←", Contexts = moving, Keys = new[] { Key.LeftArrow }, Repeats = true,
                Run = _ => c.NudgeMove(-1, 0),
            });
            map.Add(new ShortcutBinding
            {
                Id = "move-right", Label = "→", Contexts = moving, Keys = new[] { Key.RightArrow }, Repeats = true,
                Run = _ => c.NudgeMove(1, 0),
            });
            map.Add(new ShortcutBinding
            {
                Id = "move-up", Label = "↑", Contexts = moving, Keys = new[] { Key.UpArrow }, Repeats = true,
                Run = _ => c.NudgeMove(0, 1),
            });
            map.Add(new ShortcutBinding
            {
                Id = "move-down", Label = "↓", Contexts = moving, Keys = new[] { Key.DownArrow }, Repeats = true,
                Run = _ => c.NudgeMove(0, -1),
            });
            // M also places, so M starts a move from interfaceHome and pressing M again in Move
            // confirms it.
            map.Add("move-place", "Enter", moving, _ => c.ConfirmMove(), Key.Enter, Key.NumpadEnter, Key.M);
            map.Add("fence-line-build", "Enter", fencing, _ => c.CommitPath(), Key.Enter, Key.NumpadEnter);
            // Backspace and Delete repeat here, removing corners one at a time from the end of the
            // path.
            map.Add(new ShortcutBinding
            {
                Id = "fence-line-undo", Label = "⌫", Contexts = fencing, Keys = new[] { Key.Backspace, Key.Delete }, Repeats = true,
                Run = _ => c.RemoveLastCorner(),
            });
            // F in FenceLine finishes through the fence verb, with Shift passed as walk.
            map.Add("fence-line-end", "F", fencing, shift => c.RunVerb(Verb.Fence, keepOn: shift), Key.F);

            // ── Raze confirmation ──────────────────────────────────────────────
            map.Add(new ShortcutBinding
            {
                Id = "raze-yes", Label = "R", Contexts = razing, Keys = new[] { Key.R, Key.Enter, Key.NumpadEnter }, Shift = ShiftUse.Without,
                Run = _ => c.ConfirmRazeDefault(),
            });
            map.Add(new ShortcutBinding
            {
                Id = "raze-at-once", Label = "⇧R", Contexts = razing, Keys = new[] { Key.R }, Shift = ShiftUse.With,
                Run = _ => c.RunVerb(Verb.Raze, keepOn: true),
            });
            // R is not free in RazeConfirm, so "raze everything" uses V. view-zoom has no binding
            // in this context.
            map.Add("raze-everything", "V", razing, _ =>
            {
                c.ConfirmRazeJob(true);
                // V is still down here; spend it so the view zoom doesn't start.
                c.cameraController?.SpendViewZoomKey();
            }, Key.V);

            // ── Plants: 1–9 then - is the tenth row ────────────────────────────
            Key[] digits = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Minus };
            // The ten keys map to slots 0 to 9, and Minus is the tenth. Ids match VerbShortcutId,
            // and labels come from Hud.PouchKeyLabel.
            for (var i = 0; i < digits.Length; ++i)
            {
                int slot = i; // the lambda needs its own copy
                map.Add("plant-" + (slot + 1), Hud.PouchKeyLabel(slot), interfaceHome, walk => c.RunVerb(Verb.Plant, slot, walk), digits[i]);
            }

            // ── Everything else ────────────────────────────────────────────────
            map.Add("fence", "F", interfaceHome, walk =>
            {
                // F first toggles follow for a selected animal. Without Shift, it next follows an
                // animal found on the hex. Otherwise it runs the fence verb, so Shift skips the
                // animal-on-hex case.
                if (c.SelectedAnimal != null) c.ToggleFollow();
                else if (!walk && c.HexAnimalToFollow() is string a) c.FollowFromHex(a);
                else c.RunVerb(Verb.Fence, keepOn: walk);
            }, Key.F);
            map.Add("fertilize", "G", interfaceHome, shift => c.RunVerb(Verb.Fertilize, keepOn: shift), Key.G);
            map.Add("collect", "C", interfaceHome, shift => c.RunVerb(Verb.Collect, keepOn: shift), Key.C);
            // Raze stays out of RazeConfirm, where R confirms instead.
            map.Add("raze", "R", rowPicker, shift => c.RunVerb(Verb.Raze, keepOn: shift), Key.R);
            map.Add("shoo", "H", interfaceHome, shift => c.RunVerb(Verb.Shoo, keepOn: shift), Key.H);
            map.Add("move", "M", interfaceHome, shift => c.RunVerb(Verb.Move, keepOn: shift), Key.M);
            map.Add("brush", "B", interfaceHome, shift =>
            {
                // Shift+B steps the brush size, and plain B toggles adding hexes.
                if (shift) c.StepBrushSize();
                else c.ToggleAddHexes();
            }, Key.B);

            // Delete and Backspace mean different things by context: this verb here, decor-remove
            // in Decor and fence-line-undo in FenceLine. The context sets never overlap.
            map.Add("delete", "Del", interfaceHome, walk => c.RunVerb(Verb.Delete, keepOn: walk), Key.Delete, Key.Backspace);

            // Paging through the plant shelf.
            map.Add("page-back", "[", interfaceHome, _ => { c.PlantPageStep?.Invoke(-1); }, Key.LeftBracket);
            map.Add("page-next", "]", interfaceHome, _ => { c.PlantPageStep?.Invoke(1); }, Key.RightBracket);

            return map;
        }
    }
}

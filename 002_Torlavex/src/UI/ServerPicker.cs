/*
 * Builds, at runtime, a full-screen UI Toolkit page where the visitor picks the staging server, a
 * typed, pasted or linked address on the local network, or a local server. It then runs
 * ServerCheck on that address and saves it as a ServerSetting only when the check says it is
 * ready. Open creates the only live picker and runs Build before Prefill, because Prefill needs
 * the option buttons and address field that Build makes. Connect and Cancel both finish by
 * invoking the caller's callback and destroying the object. Static helpers turn typed text, server
 * codes and app-opening links into addresses. SizeRules, in the same file, derives per-device
 * control, icon and text sizes from a fixed iOS or Android table.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Torlavex.Net;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// Lets the visitor choose the world server: the staging server, a server on this network, or this
    /// computer. The chosen address is checked with the same check the rest of the app runs before it is
    /// saved.
    public sealed class ServerPicker : MonoBehaviour
    {
        public const string StagingUrl = "https://play-server.example";
        public const int LanPort = 7800;
        public const string Scheme = "torlavexation";
        public const string ConnectHost = "connect";

        public enum Purpose { FirstLaunch, Settings }
        public enum Choice { Staging, Lan, ThisComputer }

        public static ServerPicker Current { get; private set; }

        /// What the visitor has chosen, whether or not they have pressed Connect yet.
        public Choice Selected => choice;
        public bool Finished { get; private set; }
        public bool Checking => checking != null;
        public ServerCheck.Result LastResult { get; private set; }
        /// <summary>
        /// Null while the error box is hidden, so a stale title left in the label after HideError
        /// never reads as a current error.
        /// </summary>
        public string ErrorTitle => errorBox != null && errorBox.style.display != DisplayStyle.None ? errorTitle.text : null;
        public bool OpenedForUnreachable { get; private set; }
        /// <summary>
        /// Set by any option press or address edit and by Connect; DismissIfUntouched uses it to
        /// leave alone a picker the visitor has started using.
        /// </summary>
        public bool Touched { get; private set; }

        public Button ConnectButton => connect;
        public Button OptionButton(Choice which) => options.TryGetValue(which, out Button button) ? button : null;

        /// A local `-authority` is used as this computer's address; otherwise the default local server.
        public static string ThisComputerUrl
        {
            get
            {
                var given = LaunchArguments.Value("-authority");
                // The launch argument counts only when ServerSetting.IsLocal accepts it, with
                // trailing slashes trimmed; any other value, or none, falls back to the fixed
                // local address and port.
                return given != null && ServerSetting.IsLocal(given) ? given.TrimEnd('/') : "http://127.0.0.1:7781";
            }
        }

        /// What a setting is shown as, before anyone asks the server who it is.
        public static string Describe(ServerSetting setting)
        {
            // Checks run in priority order: no server means the app default, then an explicit
            // label, then the staging address after normalizing, then local, and last the URL's
            // host and port (or the raw text if it does not parse as an absolute URI).
            if (setting == null || string.IsNullOrEmpty(setting.Server)) return "This app's default server";
            if (!string.IsNullOrEmpty(setting.Label)) return setting.Label;
            if (ServerSetting.Normalize(setting.Server) == StagingUrl) return "Torlavexation staging server";
            if (ServerSetting.IsLocal(setting.Server)) return "This computer";
            return Uri.TryCreate(setting.Server, UriKind.Absolute, out Uri uri) ? uri.Authority : setting.Server;
        }

        /// What the visitor typed, as a server address. A bare host gets the game's own port; a server code
        /// is parsed as a code.
        public static string ServerFromTyped(string typed, out string error)
        {
            error = null;
            string text = typed?.Trim() ?? "";
            if (text.Length == 0)
            {
                error = "Type the server's address, for example 192.168.1.20.";
                return null;
            }

            // Text in the app's own scheme is a full server code, so it skips the address rules
            // below and uses the server that ServerSetting.Parse returns; Parse also supplies the
            // error.
            if (text.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
                return ServerSetting.Parse(text, out error)?.Server;

            if (!text.Contains("://")) text = "http://" + text;
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri uri) || string.IsNullOrEmpty(uri.Host) || uri.Host.Contains(" "))
            {
                error = $"\"{typed.Trim()}\" is not a server address. Type it like 192.168.1.20 or http://192.168.1.20:{LanPort}.";
                return null;
            }
            if (text.IndexOf(':', text.IndexOf("://", StringComparison.Ordinal) + 3) < 0 && uri.Scheme == Uri.UriSchemeHttp)
                text = $"http://{uri.Host}:{LanPort}{uri.AbsolutePath}";

            // A null from Normalize is the last rejection, and it gets the same message as an
            // unparseable address.
            string normal = ServerSetting.Normalize(text);
            if (normal == null) error = $"\"{typed.Trim()}\" is not a server address. Type it like 192.168.1.20 or http://192.168.1.20:{LanPort}.";
            return normal;
        }

        /// "This computer" is offered off mobile, or on mobile behind `-serverPickerDesktop`.
        static bool OffersThisComputer => !Application.isMobilePlatform || LaunchArguments.Has("-serverPickerDesktop");

        public bool CanCancel => canCancel;

        public bool TryCancel()
        {
            // Refused when the picker was opened without a Cancel button (first launch) or has
            // already connected or closed.
            if (!canCancel || Finished) return false;
            Cancel();
            return true;
        }

        /// With the flag, the picker is needed before the app connects.
        public static bool NeededAtStartup => LaunchArguments.Has("-serverPicker");

        /// The server code in the link that opened the app, if any.
        public static ServerSetting StartupLink() => LinkSetting(Application.absoluteURL);

        /// An automated run never picks a server unless it is asked to.
        public static bool AutomationRun => !LaunchArguments.Has("-serverPickerTest")
            && (FieldHooks.AutomationRequested() || Application.isBatchMode);

        static ServerSetting LinkSetting(string url)
        {
            // Only links in the app's scheme count. A parse error is logged, and whatever Parse
            // returned is still handed back to the caller.
            if (string.IsNullOrEmpty(url) || !url.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase)) return null;
            var setting = ServerSetting.Parse(url, out string error);
            if (error != null) Debug.LogError("Server picker: the link that opened the app is not a valid server code: " + error);
            return setting;
        }

        /// <summary>
        /// Runs once after the first scene loads, so links that arrive while the app is running
        /// reach OnLink even when no picker is open.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void ListenForLinks() => Application.deepLinkActivated += OnLink;

        static void OnLink(string url)
        {
            var setting = LinkSetting(url);
            if (setting == null) return;
            Debug.Log($"Server picker: a QR code link names {setting.Server}; switching to it.");
            // Any open picker is destroyed before the switch; its OnDestroy cancels a check that
            // is still running.
            if (Current != null) Destroy(Current.gameObject);
            FieldHooks.SwitchServer(setting);
        }

        public static ServerPicker Open(Purpose purpose, ServerSetting prefill, Action<ServerSetting> connected, Action cancelled = null)
        {
            // Only one picker lives at a time. Current is assigned only after Build and Prefill
            // have run, so Current never points at a half-built picker.
            if (Current != null) Destroy(Current.gameObject);
            var host = new GameObject("Server picker");
            var picker = host.AddComponent<ServerPicker>();
            picker.purpose = purpose;
            picker.connected = connected;
            picker.cancelled = cancelled;
            picker.Build();
            picker.Prefill(prefill);
            Current = picker;
            Debug.Log($"Server picker: open ({purpose}).");
            return picker;
        }

        readonly Dictionary<Choice, Button> options = new Dictionary<Choice, Button>();
        Purpose purpose;
        Choice choice;
        Action<ServerSetting> connected;
        Action cancelled;
        string label = "";
        TextField address;
        Button connect;
        Label status, errorTitle, errorText, errorDetail;
        VisualElement errorBox, lanFields;
        CancellationTokenSource checking;
        ScrollView scroll;
        string details;
        bool canCancel;
        VisualElement pickerPage;
        float pickerSafeBottom, pickerScale = 1f, pickerRoom;
        readonly KeyboardCover.Watch keyboardWatch = new KeyboardCover.Watch();
        VisualElement quitHolder;

        public bool QuitQuestionOpen => quitHolder != null;

        /// Opens the standing quit question over the picker.
        public bool AskQuit()
        {
            if (quitHolder != null) return true;
            quitHolder = Hud.OpenStandaloneQuitQuestion(GetComponent<UIDocument>()?.rootVisualElement, CloseQuit);
            return quitHolder != null;
        }

        public void CloseQuit()
        {
            quitHolder?.RemoveFromHierarchy();
            quitHolder = null;
        }

        void Update()
        {
            if (quitHolder != null && KeyInput.Pressed(Key.Escape) && KeyInput.Claim(Key.Escape, false)) CloseQuit();

            if (pickerPage?.panel == null) return;
            (VisualElement shown, float cover) = keyboardWatch.Read(pickerPage.panel.focusController?.focusedElement, pickerScale);
            if (Mathf.Abs(cover - pickerRoom) > 0.5f)
            {
                // Padding grows by the keyboard's cover, never below the safe area.
                pickerRoom = cover;
                pickerPage.style.paddingBottom = Mathf.Max(pickerSafeBottom, cover > 0 ? cover + 8 : 0);
            }
            if (cover > 0 && keyboardWatch.Settling) KeyboardCover.ScrollIntoView(shown);
        }

        void OnDestroy()
        {
            CloseQuit();
            checking?.Cancel();
            if (Current == this) Current = null;
        }

        void Build()
        {
            // The panel is made in code. It uses a constant pixel size at the interface scale and
            // sorting order 95, so it draws over panels with a lower order.
            var settings = ScriptableObject.CreateInstance<PanelSettings>();
            settings.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/TorlavexTheme");
            settings.scaleMode = PanelScaleMode.ConstantPixelSize;
            float scale = InterfaceLayout.Scale();
            settings.scale = scale;
            settings.sortingOrder = 95f;
            settings.forceGammaRendering = true;
            FixedCanvas.AdoptPanel(settings);

            var document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = settings;
            var root = document.rootVisualElement;
            TouchGlide.EndAtEdges(root);
            root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Hud"));
            root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Globe"));
            root.styleSheets.Add(Resources.Load<StyleSheet>("UI/ServerPicker"));
            UiPalette.Attach(root);
            root.style.unityFontDefinition = UiFonts.Regular;

            var page = Box(root, "server-picker");
            // The safe-area bottom and the scale are kept because Update recomputes the bottom
            // padding when the on-screen keyboard appears.
            var safe = InterfaceLayout.SafeInsets(scale);
            page.style.paddingTop = safe.Top;
            page.style.paddingBottom = safe.Bottom;
            page.style.paddingLeft = safe.Left;
            page.style.paddingRight = safe.Right;
            pickerPage = page;
            pickerSafeBottom = safe.Bottom;
            pickerScale = scale;
            scroll = new ScrollView(ScrollViewMode.Vertical) { style = { flexGrow = 1 } };
            // On touch screens the scroll bar is hidden, and the page still scrolls by dragging.
            if (Application.isMobilePlatform || InterfaceLayout.Touch) scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            page.Add(scroll);
            var card = Box(scroll, "server-card");
            var brand = Box(card, "server-brand");
            var mark = Box(brand, "brand-mark");
            mark.style.backgroundImage = VectorIcon.Gradient(new Color32(144, 209, 107, 255), new Color32(45, 118, 84, 255), 145, 64);
            Text(mark, "T", "w8");
            Text(brand, "TORLAVEXATION", "server-brand-name");
            Text(card, purpose == Purpose.FirstLaunch ? "Choose a world server" : "World server",
                "server-title", "w7");
            Text(card, purpose == Purpose.FirstLaunch
                ? "Choose where to play."
                : "Each server maintains separate worlds", "server-lead");

            Option(card, Choice.Staging, "Torlavexation staging server", null);
            Option(card, Choice.Lan, "A server on this network", "Same Wi-Fi: type its address or scan its QR code.");
            // The address row lives in its own box so Select can hide or show it as a whole when
            // the choice moves away from or onto Lan.
            lanFields = Box(card);
            Text(lanFields, "Server address", "server-field-label");
            // Paste is a button, not only the keyboard's gesture; what it holds goes through the same
            // parsing a typed answer does.
            var addressRow = Box(lanFields, "server-row");
            address = Field(addressRow, "192.168.1.20 or http://192.168.1.20:7800");
            address.keyboardType = TouchScreenKeyboardType.URL;
            address.RegisterValueChangedCallback(_ => Touched = true);
            Small(addressRow, "Paste", PasteFromClipboard);
            // When this option is not built, Select and Prefill fall back away from ThisComputer,
            // because options then has no entry for it.
            if (OffersThisComputer) Option(card, Choice.ThisComputer, "This computer", null);

            connect = new Button(Connect) { text = "Connect" };
            connect.AddToClassList("server-connect");
            connect.AddToClassList("w7");
            card.Add(connect);
            status = Text(card, "", "server-status");

            errorBox = Box(card, "server-error");
            errorTitle = Text(errorBox, "", "server-error-title", "w7");
            errorText = Text(errorBox, "", "server-error-text");
            errorDetail = Text(errorBox, "", "server-error-detail");
            // Rich text is off so that typed text and exception messages shown in the details
            // appear literally, angle brackets included.
            errorDetail.enableRichText = false;
            // The variable is declared first so the click handler can refer to the button it
            // belongs to.
            Button copy = null;
            copy = Small(errorBox, "Copy details", () =>
            {
                copy.text = Clipboard.Copy(details ?? "", out _) ? "Copied" : "Couldn't copy";
                // The button shows the copy result for 2000 ms and then goes back to its own
                // label.
                copy.schedule.Execute(() => copy.text = "Copy details").ExecuteLater(2000);
            });
            errorBox.style.display = DisplayStyle.None;

            if (purpose == Purpose.Settings)
            {
                // Only the Settings picker can be cancelled; on first launch the visitor must
                // connect somewhere.
                canCancel = true;
                var cancelButton = new Button(Cancel) { text = "Cancel" };
                cancelButton.AddToClassList("server-secondary");
                card.Add(cancelButton);
            }
            UiFonts.Apply(root);
            // Staging is the default, and Prefill may move the selection afterwards.
            Select(Choice.Staging);
        }

        void Option(VisualElement parent, Choice which, string title, string detail)
        {
            // Pressing an option counts as the visitor taking part, which stops DismissIfUntouched
            // from closing the picker.
            var button = new Button(() => { Touched = true; Select(which); });
            button.AddToClassList("server-option");
            Text(button, title, "server-option-title", "w7");
            if (detail != null) Text(button, detail, "server-option-detail");
            parent.Add(button);
            options[which] = button;
        }

        public void Select(Choice which)
        {
            // A choice with no built button, such as ThisComputer where it is not offered, becomes
            // Staging rather than leaving nothing selected.
            if (!options.ContainsKey(which)) which = Choice.Staging;
            choice = which;
            foreach (var kv in options) kv.Value.EnableInClassList("selected", kv.Key == which);
            lanFields.style.display = which == Choice.Lan ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void Prefill(ServerSetting setting)
        {
            if (setting == null) return;
            // The label is kept and is saved again only if the visitor connects with the Lan
            // choice.
            label = setting.Label ?? "";
            // A staging address selects Staging, and a local one selects ThisComputer where that
            // option exists. Every other address, including a local one where the option is not
            // offered, is put into the address box under Lan.
            if (ServerSetting.Normalize(setting.Server) == StagingUrl) Select(Choice.Staging);
            else if (ServerSetting.IsLocal(setting.Server) && OffersThisComputer) Select(Choice.ThisComputer);
            else
            {
                address.SetValueWithoutNotify(setting.Server);
                Select(Choice.Lan);
            }
        }

        /// Shows that the given server does not answer.
        public void ShowUnreachable(string server, string detail)
        {
            // Remembered so that DismissIfUntouched can close this picker once the server answers
            // again.
            OpenedForUnreachable = true;
            (string title, string todo) = UnreachableText(server, Application.platform);
            ShowError(title, todo, detail, server);
        }

        /// The headline and the remedy for a server that does not answer, which differ by whether the server
        /// is on this computer.
        public static (string title, string todo) UnreachableText(string server, RuntimePlatform platform)
        {
            // A local server gets the restart instructions for the given platform; any other
            // server gets its host and port in the title.
            if (ServerSetting.IsLocal(server))
                return ("The world server on this computer does not answer",
                    "The game keeps trying. If the server does not come back: " + KitText.RestartServer(platform, null));

            string host = Uri.TryCreate(server, UriKind.Absolute, out Uri uri) ? uri.Authority : server;
            return ($"No world server answers at {host}",
                "The game keeps trying. To play somewhere else now, choose a server and press “Connect”.");
        }

        /// Opens already knowing that the startup server is not answering.
        public void ShowStartupProblem(string what, string detail, string server)
            => ShowError((what ?? "The launch stopped").TrimEnd('.'), "Choose a server and press Connect.", detail, server);

        /// The server answers now: a picker that opened for it and that the visitor has not touched closes.
        public void DismissIfUntouched()
        {
            // Closes only a picker that was opened because the server did not answer, that the
            // visitor has not touched, and that has no check running.
            if (!OpenedForUnreachable || Touched || checking != null) return;
            Debug.Log("Server picker: the world server answers now; closing the picker that opened for it.");
            Cancel();
        }

        /// Sets the address box without marking the visitor as having typed.
        public void SetAddress(string text) => address.SetValueWithoutNotify(text);

        void PasteFromClipboard()
        {
            string text = GUIUtility.systemCopyBuffer?.Trim() ?? "";
            // An empty clipboard is reported in the error box instead of silently clearing the
            // address.
            if (text.Length == 0)
            {
                ShowError("Nothing to paste", "Copy the server's address or the text of its QR code first.", "The clipboard is empty.");
                return;
            }

            if (text.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
            {
                ServerSetting setting = ServerSetting.Parse(text, out string problem);
                // A bad code is shown with at most 120 characters of the pasted text and an
                // ellipsis, so a long paste does not flood the error box.
                if (setting == null) ShowError("That is not a server code", problem, text.Length > 120 ? text.Substring(0, 120) + "…" : text);
                else { Touched = true; Prefill(setting); }
                return;
            }

            // Plain text is only placed in the box; ServerFromTyped checks it when Connect is
            // pressed.
            address.value = text;
        }

        /// Computes the address, runs the server check and saves the setting when the server is ready.
        public async void Connect()
        {
            // A check already in progress makes further presses do nothing, and the button is also
            // disabled while the check runs.
            if (checking != null || Finished) return;
            Touched = true;
            HideError();

            string server;
            switch (choice)
            {
                case Choice.Staging: server = StagingUrl; break;
                case Choice.ThisComputer: server = ThisComputerUrl; break;
                // The Lan address is parsed here. On failure the error box shows the parser's
                // message and the raw typed text, and no check starts.
                default: server = ServerFromTyped(address.value, out string problem); if (server == null) { ShowError("Check the server address", problem, $"Typed: \"{address.value}\"."); return; } break;
            }

            string host = new Uri(server).Authority;
            status.text = $"Checking {host}…";
            connect.SetEnabled(false);
            // The token source doubles as the "checking" flag. Cancel and OnDestroy cancel it,
            // which ends the await below with OperationCanceledException.
            checking = new CancellationTokenSource();
            ServerCheck.Result capability;
            try { capability = await ServerCheck.RunAsync(server, checking.Token); }
            catch (OperationCanceledException) { return; } // the picker was closed; nothing left to show
            catch (Exception error)
            {
                // Any other exception from the check becomes a result with outcome Other, a retry
                // remedy and the exception's type and message. It then takes the same path as a
                // result that is not ready.
                capability = new ServerCheck.Result { Outcome = ServerCheck.Outcome.Other, Title = $"Checking {host} failed", Todo = "Press “Connect” again. If it happens again, send the details to the developers.", Detail = $"{error.GetType().Name}: {error.Message}" };
            }
            finally
            {
                // Runs on every path, including the cancelled return, so Checking is false again
                // afterwards.
                checking?.Dispose();
                checking = null;
                // Unity's overloaded equality makes a destroyed component compare equal to null,
                // so the button is not touched after the picker is gone.
                if (this != null) connect.SetEnabled(true);
            }
            // The picker may have been destroyed during the await; without this return the code
            // below would write to a destroyed UI and could still save and report a connection.
            if (this == null) return;

            LastResult = capability;
            // A server that answers but is not ready shows the check's own title, remedy and
            // detail, and nothing is saved.
            if (!capability.Ready)
            {
                status.text = "";
                ShowError(capability.Title, capability.Todo, capability.Detail, server);
                return;
            }

            // The remembered label is saved only for the Lan choice; staging and this computer are
            // saved unlabelled, so Describe names them from their address.
            var given = new ServerSetting { Server = server, Label = choice == Choice.Lan ? label : "" };
            given.Save();
            status.text = $"Connected to {Describe(given)}.";
            Debug.Log($"Server picker: {Describe(given)} at {server} accepted ({capability.Mode} identity). Saved.");
            // Finished is set before the callback, so TryCancel refuses from then on.
            Finished = true;
            connected?.Invoke(given);
            // Destruction is delayed 0.4 seconds, so the "Connected to" status stays visible
            // briefly after the callback has run.
            Destroy(gameObject, 0.4f);
        }

        void Cancel()
        {
            // Stopping a running check here ends Connect through its cancellation catch, so the
            // callback below is the only one to run.
            checking?.Cancel();
            Finished = true;
            Debug.Log("Server picker: closed without a change.");
            cancelled?.Invoke();
            Destroy(gameObject);
        }

        void ShowError(string title, string todo, string detail, string server = null)
        {
            // The copyable report puts the title, remedy, detail, the server when one is known,
            // the app identity and the device model and OS on separate lines.
            details = "Torlavexation could not connect to a world server.\n" + title + "\n" + todo + "\n"
                + "Details: " + detail + "\n" + (server != null ? "Server: " + server + "\n" : "")
                + "App: " + BuildInfo.Identity + "\n" + "Device: " + SystemInfo.deviceModel + ", " + SystemInfo.operatingSystem;
            errorTitle.text = title;
            errorText.text = todo;
            errorDetail.text = "Details: " + detail;
            errorBox.style.display = DisplayStyle.Flex;
            // Scrolling is deferred 50 ms so the box, just switched to Flex, has been laid out
            // before it is scrolled to.
            errorBox.schedule.Execute(() => scroll.ScrollTo(errorBox)).ExecuteLater(50);
            Debug.LogWarning($"Server picker: {title}. {todo} Details: {detail}" + (server != null ? " Server: " + server + "." : ""));
        }

        void HideError() => errorBox.style.display = DisplayStyle.None;

        static VisualElement Box(VisualElement parent, params string[] classes)
        {
            var e = new VisualElement();
            foreach (var c in classes) e.AddToClassList(c);
            parent.Add(e);
            return e;
        }

        static Label Text(VisualElement parent, string text, params string[] classes)
        {
            var label = new Label(text);
            foreach (var c in classes) label.AddToClassList(c);
            parent.Add(label);
            return label;
        }

        static TextField Field(VisualElement parent, string placeholder)
        {
            var field = new TextField { textEdition = { placeholder = placeholder, hidePlaceholderOnFocus = true } };
            field.AddToClassList("server-field");
            parent.Add(field);
            return field;
        }

        static Button Small(VisualElement parent, string text, Action click)
        {
            var button = new Button(click) { text = text };
            button.AddToClassList("server-small-button");
            parent.Add(button);
            return button;
        }
    }

    /// The control, icon and text sizes per platform as one small table.
    public static class SizeRules
    {
        /// <summary>
        /// The derived sizes handed to layout code, in the same units as the pointsPerUnit given to
        /// For.
        /// </summary>
        public readonly struct Tiers
        {
            public readonly float Primary, Small, Indicator, Touch, Secondary, Row, Badge, Glyph, Body, Label, Least;
            public Tiers(float primary, float small, float indicator, float touch, float secondary, float row, float badge, float glyph, float body, float label, float least)
            {
                Primary = primary; Small = small; Indicator = indicator; Touch = touch; Secondary = secondary;
                Row = row; Badge = badge; Glyph = glyph; Body = body; Label = label; Least = least;
            }
        }

        /// The point sizes a platform's table fixes.
        public readonly struct Inputs
        {
            /// <summary>
            /// One platform's fixed sizes, in its own design units, before any conversion.
            /// </summary>
            public readonly float Control, ControlMinimum, Row, IconPhone, IconTablet, IconIpadPro, IndicatorPhone, IndicatorTablet, Body, Label, Least;
            public Inputs(float control, float controlMinimum, float row, float iconPhone, float iconTablet, float iconIpadPro, float indicatorPhone, float indicatorTablet, float body, float label, float least)
            {
                Control = control; ControlMinimum = controlMinimum; Row = row;
                IconPhone = iconPhone; IconTablet = iconTablet; IconIpadPro = iconIpadPro;
                IndicatorPhone = indicatorPhone; IndicatorTablet = indicatorTablet;
                Body = body; Label = label; Least = least;
            }
        }

        /// The iOS table, in iOS design points.
        public static readonly Inputs Ios = new Inputs(control: 44, controlMinimum: 28, row: 40, iconPhone: 60, iconTablet: 76, iconIpadPro: 83.5f, indicatorPhone: 60, indicatorTablet: 52, body: 17, label: 12, least: 11);

        /// The Android table: only the touch target, the large-tablet icon and the body text differ.
        public static readonly Inputs Android = new Inputs(control: 48, controlMinimum: 28, row: 40, iconPhone: 60, iconTablet: 76, iconIpadPro: 76, indicatorPhone: 60, indicatorTablet: 52, body: 16, label: 12, least: 11);

        /// The share of a control a glyph takes.
        public const float GlyphShare = 0.5f;

        /// The sizes for a kind of device; with a points-per-unit other than 1, each size is rounded up to
        /// half a point.
        public static Tiers For(bool tablet, bool android, float pointsPerUnit = 1f)
        {
            // With a factor other than 1, each size is scaled and rounded up to the next half
            // point. For example, 48 at 1.1 gives 52.8, which doubles to 105.6, rounds up to 106
            // and halves to 53.
            float Pt(float units) => pointsPerUnit == 1f ? units : Mathf.Ceil(units * pointsPerUnit * 2f) / 2f;

            Inputs inputs = android ? Android : Ios;
            // Primary and small controls share the icon size; a tablet uses the tablet icon and
            // indicator, or the phone ones otherwise.
            float icon = Pt(tablet ? inputs.IconTablet : inputs.IconPhone);
            return new Tiers(
                primary: icon,
                small: icon,
                indicator: Pt(tablet ? inputs.IndicatorTablet : inputs.IndicatorPhone),
                touch: Pt(inputs.Control),
                secondary: Pt(inputs.Control),
                row: Pt(inputs.Row),
                badge: Pt(inputs.ControlMinimum),
                glyph: GlyphOf(icon),
                body: Pt(inputs.Body),
                label: Pt(inputs.Label),
                least: Pt(inputs.Least));
        }

        /// <summary>
        /// Half the given control size, so a 60 unit phone icon gets a 30 unit glyph.
        /// </summary>
        public static float GlyphOf(float control) => control * GlyphShare;

        /// The running platform and presentation. A simulated device uses the table's points as they stand.
        public static Tiers Now
        {
            get
            {
                bool tablet = InterfaceLayout.Tablet, android = AndroidNow;
                // Conversion applies only on real Android; iOS and a simulated device use the
                // table's units as they stand.
                float pointsPerUnit = !AndroidNow || InterfaceLayout.Simulated.HasValue ? 1f : AndroidPointsPerDp();
                return For(tablet, android, pointsPerUnit);
            }
        }

        /// <summary>
        /// On a simulated device, a null Model counts as Android; otherwise the real platform
        /// decides.
        /// </summary>
        public static bool AndroidNow => InterfaceLayout.Simulated.HasValue
            ? InterfaceLayout.Simulated.Value.Model == null
            : Application.platform == RuntimePlatform.Android;

        /// Points per dp (160 per inch) at the interface's scale; 1 when the screen reports no dpi.
        public static float AndroidPointsPerDp()
        {
            // The scale is floored at 0.01 so the division below cannot divide by zero. For
            // example, 420 dpi at scale 1.5 gives 420 / 160 = 2.625, then 2.625 / 1.5 = 1.75.
            float scale = Mathf.Max(0.01f, InterfaceLayout.Scale());
            return Screen.dpi > 0 ? Screen.dpi / 160f / scale : 1f;
        }
    }
}

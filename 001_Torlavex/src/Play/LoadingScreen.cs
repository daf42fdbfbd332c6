/*
 * Builds a UI Toolkit overlay that hides scene loading behind a picture, a branded card and a
 * progress bar, then fades out and destroys itself. Show creates the object and builds the tree
 * once. Each frame, Update calls Refresh, which feeds LoadingStatus and pack transfer bytes into
 * LoadingProgress and the bar, while a LoadWatchdog can turn a stalled stage into a failure.
 * Finish starts a FadeSeconds fade, and the object is destroyed when it ends. Fail swaps the card
 * for a scrollable problem box whose buttons reach out through UseServer and CurrentServer. Those
 * buttons can check or switch to the staging server asynchronously, sharing one
 * CancellationTokenSource and a busy flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torlavex.Net;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using InputKey = UnityEngine.InputSystem.Key;
using Result = Torlavex.Net.ServerCheck.Result;

namespace Torlavex.Play
{
  // Covers the pop when leaving the menu scene: the picture stays up while
  // the other scenes load, and only fades away once the world is editable.
  //
  // The same screen also stands in when startup fails. It says what went
  // wrong and what the player can try, and lets them copy the details or
  // open the folder that holds the log (Hud.LogPath).
  public sealed class LoadingScreen : MonoBehaviour
  {
    public const string OpeningTitle = "Loading…";
    /// <summary>
    /// Length of the closing fade in unscaled seconds. Update lowers opacity linearly, so 0.15 s
    /// into the fade the overlay is half transparent.
    /// </summary>
    public const float FadeSeconds = 0.3f;
    // What this stands in for: loading a world, or opening the app.
    bool opensProject;

    /// <summary>
    /// The fraction the bar currently shows, taken from progress, so it matches what the player
    /// sees.
    /// </summary>
    public float Share => progress.Shown;
    public LoadingProgress Progress => progress;
    /// <summary>
    /// Null until Fail runs, then the full details text. Once it is set, later Fail calls do
    /// nothing and Update stops refreshing.
    /// </summary>
    public string Failure { get; private set; }
    // True when pressing Retry does something.
    public bool CanRetry { get; private set; }
    // Which way out the failed screen also offers: start first on the
    // Torlavexation server, or the server chooser. Retry stands on its own.
    public ServerOffer Offer { get; private set; }
    // What each button does. The screen asks rather than leaving: whoever is
    // watching knows what is safe there, and only sets the choice.
    public Action<ServerSetting> UseServer { get; set; }
    /// <summary>
    /// Read once inside Fail. A null delegate or an empty answer removes every server offer.
    /// </summary>
    public Func<string> CurrentServer { get; set; }

    // What a failed screen can offer as a way out besides retrying.
    public enum ServerOffer
    {
      None,
      // "Choose another server…".
      Choose,
      // "Use the Torlavexation server", the server chooser behind it, and
      // the check that backs the first one.
      StagingFirst
    }

    public const string UseStagingText = "Use the Torlavexation server";
    public const string ChooseServerText = "Choose another server";
    // How long a screen must sit without its stage changing before it tells
    // the player to quit instead of leaving them in the dark.
    public const float StuckSeconds = 20f;
    // Below this width of the problem box, its actions stack instead of
    // sitting side by side.
    public const float StackBelowPoints = 560f;

    /// <summary>
    /// Compared with the normalized address in OffersStaging, and used as the base address for both
    /// the health check and the full server check.
    /// </summary>
    const string StagingServer = "https://default-server.example";

    /// <summary>
    /// Null before Fail has built the status line and also while that line is hidden, so callers
    /// can tell an unshown status from an empty one.
    /// </summary>
    public string ServerStatus
    {
      get
      {
        return status != null && status.style.display != DisplayStyle.None
          ? status.text : null;
      }
    }
    /// <summary>
    /// Finds a failed-screen button by its exact caption, such as UseStagingText. The actions box
    /// is null before Fail, so the result is then null.
    /// </summary>
    public Button ActionButton(string text)
    {
      var container = actions;
      return container?.Query<Button>().Where(button => button.text == text).First();
    }
    public List<Button> ActionButtons()
    {
      var container = actions;
      // Never returns null. Before Fail builds the actions box it returns an empty list, so
      // SetActionsEnabled loops over nothing.
      return container?.Query<Button>().ToList() ?? new List<Button>();
    }
    /// <summary>
    /// Null until Copy details is pressed, then the outcome of the latest copy.
    /// </summary>
    public bool? Copied { get; private set; }
    // Null until the check has answered, so a screen never calls the server
    // down before it knows.
    public bool? StagingAnswers { get; private set; }
    public PanelSettings Panel => panel;
    public VisualElement Root =>
      GetComponent<UIDocument>()?.rootVisualElement;

    Label title, step;
    LoadingCritters critters;
    LoadingPicture picture;
    string pictureEntry;
    /// <summary>
    /// Set once the -loadingScreenShot capture has been requested, so the capture happens at most
    /// once, and OnDestroy can warn when it never happened.
    /// </summary>
    bool shotTaken;
    // -loadingLookShot: measured once, when the picture has faded in.
    bool lookTaken;
    LoadingBar bar;
    // Names the world being loaded, found once it exists.
    SiteBootstrap bootstrap;
    PanelSettings panel;
    VisualElement brand;   // the card that holds the logo, the title and the bar

    VisualElement overlay;
    Label status;
    Button copy;
    VisualElement actions;
    CancellationTokenSource checks;
    /// <summary>
    /// True while UseStaging runs its check. It makes Retry, Choose and a second staging press do
    /// nothing, and stops a late health-check answer from overwriting the status.
    /// </summary>
    bool busy;
    // Quit question drawn into this screen, which stands in front of the HUD.
    VisualElement quitHolder;
    /// <summary>
    /// Counts loading frames. Captures wait for at least four of them as well as for the picture
    /// and critters to settle.
    /// </summary>
    int frames;

    public static bool PhoneOrTablet => InterfaceLayout.PhoneOrTablet;

    // True when the address is a server that is neither the one this game
    // ships with nor one the player runs; only then is there a default to offer.
    public static bool OffersStaging(string server)
    {
      // Example: an empty string, an address that normalizes to StagingServer, or one IsLocal
      // accepts all give false; any other remote address gives true.
      return !string.IsNullOrEmpty(server)
             && ServerSetting.Normalize(server) != StagingServer
             && !ServerSetting.IsLocal(server);
    }

    /// <summary>
    /// Sets opensProject before Build, because Build reads it for the first title.
    /// </summary>
    public static LoadingScreen Show(bool opensProject)
    {
      var holder = new GameObject("Loading screen");
      var screen = holder.AddComponent<LoadingScreen>();
      screen.opensProject = opensProject;
      screen.Build();
      return screen;
    }

    // What the screen says while it waits.
    public static string TitleFor(bool opensProject, string siteName)
    {
      // Example: TitleFor(true, "Harbor") gives "Loading Harbor…", while TitleFor(false, "Harbor")
      // or a blank name gives OpeningTitle.
      return opensProject && !string.IsNullOrWhiteSpace(siteName)
        ? "Loading " + siteName + "…" : OpeningTitle;
    }

    public string Title => title?.text;

    void Build()
    {
      // Each screen gets its own PanelSettings at sorting order 90, with constant pixel size and
      // the scale from InterfaceLayout.
      panel = ScriptableObject.CreateInstance<PanelSettings>();
      panel.themeStyleSheet = Resources.Load<ThemeStyleSheet>("UI/TorlavexTheme");
      panel.scaleMode = PanelScaleMode.ConstantPixelSize;
      panel.scale = InterfaceLayout.Scale();
      panel.sortingOrder = 90;
      // Generated gradients use gamma-space vertex colours and would otherwise
      // lift their dark ends.
      panel.forceGammaRendering = true;
      FixedCanvas.AdoptPanel(panel);
      var document = gameObject.AddComponent<UIDocument>();
      document.panelSettings = panel;
      var root = document.rootVisualElement;
      root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Hud"));
      root.styleSheets.Add(Resources.Load<StyleSheet>("UI/Globe"));
      UiPalette.Attach(root);
      root.style.unityFontDefinition = UiFonts.Regular;

      // The overlay is the element Update fades and Finish makes click-through. The picture and
      // critters sit in it beneath the card.
      overlay = Box(root, "transition-overlay");
      picture = new LoadingPicture();
      // The picture entry is chosen once per screen. Refresh shows the critters only when it is
      // "plain".
      pictureEntry = LoadingPicture.Next();
      overlay.Add(picture);
      critters = new LoadingCritters();
      overlay.Add(critters);

      // One card holds the mark, the title, the step and the bar.
      brand = Box(overlay, "descent-brand");
      picture.Card = brand;
      // The mark: a "T" on a two-stop diagonal gradient.
      var mark = Box(brand, "brand-mark", "descent-mark");
      mark.style.backgroundImage = VectorIcon.Gradient(new Color32(144, 209, 107, 255),
        new Color32(45, 118, 84, 255), 145f, 64);
      Text(mark, "T", "w8");
      Text(brand, "TORLAVEXATION", "descent-small");
      // A launch has no site yet, so it says what it is doing, not where.
      title = Text(brand, TitleFor(opensProject, null), "descent-text", "w5");
      // Starts empty. Refresh fills it from LoadingStatus.Step until the fade begins, and Fail
      // overwrites it with what went wrong.
      step = Text(brand, "", "descent-step");
      bar = new LoadingBar(brand);
      // Which build is loading, in a small, lighter line under the bar.
      var build = Text(brand, BuildInfo.About, "descent-step", "loading-build");
      build.name = "loading-build";
      build.style.marginTop = 18;
      build.style.fontSize = 12;
      build.style.color = new Color(0.93f, 0.95f, 0.91f, 0.7f);

      UiFonts.Apply(root);

      // This screen reports its own quit question to the HUD.
      quitScreen = () => (quitHolder != null, AskQuit);
      // The same delegate instance is kept in quitScreen, so Finish and OnDestroy clear
      // Hud.TopQuitScreen only while it still holds this screen's entry and leave another
      // registration alone.
      Hud.TopQuitScreen = quitScreen;
      Refresh();
    }

    Func<(bool, Func<bool>)> quitScreen;

    // Opens the quit question over this screen, once.
    bool AskQuit()
    {
      // Returns true when the question is already open, so a second Quit press does not stack
      // dialogs. Otherwise it is true only when the HUD managed to open one.
      if (quitHolder != null)
        return true;
      quitHolder = Hud.OpenStandaloneQuitQuestion(Root, CloseQuit);
      return quitHolder != null;
    }

    public void CloseQuit()
    {
      if (quitHolder != null) quitHolder.RemoveFromHierarchy();
      quitHolder = null;
    }
    public VisualElement QuitQuestion => quitHolder?.Q("quit-dialog");

    /// <summary>
    /// Runs after the fade and also on an early destroy. Cancelling checks makes any pending server
    /// await end through its OperationCanceledException handler.
    /// </summary>
    void OnDestroy()
    {
      CloseQuit();
      if (quitScreen != null && Hud.TopQuitScreen == quitScreen)
        Hud.TopQuitScreen = null;
      checks?.Cancel();
      checks?.Dispose();
      checks = null;
      picture?.Show(null, 0);
      critters?.Show(false, 0, null);
      if (panel != null)
        Destroy(panel);
      if (!shotTaken && LaunchArguments.Value("-loadingScreenShot") is { } shot)
        Debug.LogWarning("-loadingScreenShot: the screen closed before its picture faded in, so " +
                         shot + " was not saved.");
    }

    float finishing = -1;   // seconds into the fade, or -1 while still loading
    public void Finish()
    {
      // Repeated calls are ignored. Setting 0 marks the first fade frame, which Update uses to
      // start the picture and critter fade-outs exactly once.
      if (finishing >= 0) return;
      finishing = 0;
      // The quit question goes with the screen.
      CloseQuit();
      if (quitScreen != null && Hud.TopQuitScreen == quitScreen)
        Hud.TopQuitScreen = null;
      // Completing progress lets the bar keep running down during the fade.
      progress.Complete();
      // Let clicks reach the world underneath while it fades out.
      if (Root != null)
        Root.pickingMode = PickingMode.Ignore;
      overlay?.Query<VisualElement>().ForEach(element => element.pickingMode = PickingMode.Ignore);
    }

    // Fails the screen once a stage has gone on too long without moving,
    // naming the stage rather than only the time.
    readonly LoadWatchdog watchdog = new LoadWatchdog(LoadWatchdog.LaunchStuckSeconds());

    void Update()
    {
      // Escape closes an open quit question only when KeyInput.Claim succeeds for it.
      if (quitHolder != null && KeyInput.Pressed(InputKey.Escape) &&
          KeyInput.Claim(InputKey.Escape, false))
        CloseQuit();

      // Once failed, the screen neither finishes nor refreshes on its own. Every frame it keeps
      // the picture and critters hidden and skips the watchdog and the captures.
      if (Failure != null)
      {
        // A failed screen shows neither the picture nor the critters.
        picture.Show(null, Time.unscaledTime);
        critters.Show(false, 0, null);
        return;
      }

      if (finishing >= 0)
      {
        // finishing equals 0 only on the first fade frame, because the frame time is added right
        // after.
        if (finishing == 0)
        {
          critters.FadeOut(FadeSeconds);
          picture.FadeOut(FadeSeconds);
        }
        finishing += Time.unscaledDeltaTime;
        Refresh();   // keep the share running down on the way out
        // Example: with FadeSeconds at 0.3 and 0.1 s elapsed, opacity is 1 - 0.1/0.3, about 0.67.
        // At 0.3 s it reaches 0, and the object is destroyed in the same frame.
        overlay.style.opacity = Mathf.Clamp01(1 - finishing / FadeSeconds);
        if (finishing >= FadeSeconds)
          Destroy(gameObject);
        return;
      }

      Refresh();

      // Counted in unscaled time, so a paused game cannot stall the count.
      var currentStep = LoadingStatus.Step;
      // Tick returns true when the step has been stuck past the watchdog's Limit. Fail then sets
      // Failure, so later frames return early and the watchdog is not ticked again.
      if (watchdog.Tick(currentStep, Time.unscaledDeltaTime, LoadingStatus.Progress,
            LoadingStatus.Work))
        Fail(
          $"Loading stopped at \"{currentStep}\" for {watchdog.Limit:0} seconds.",
          "Quit Torlavexation and open it again. If it stops again, copy the " +
          "details and send them to the developers.",
          "Step \"" + currentStep + "\" did not finish.");

      // The frame counter only advances here, so the screenshot waits four loading frames. The
      // look measurement below reuses that count.
      if (++frames >= 4 && !shotTaken && picture.Settled && critters.Settled &&
          LaunchArguments.Value("-loadingScreenShot") is { } shot)
      {
        shotTaken = true;
        ScreenCapture.CaptureScreenshot(shot);
      }

      if (frames >= 4 && !lookTaken && picture.Settled && critters.Settled &&
          PlayerSelfTest.LaunchLookRequested)
      {
        lookTaken = true;
        StartCoroutine(PlayerSelfTest.MeasureLoading(brand));
      }
    }

    /// <summary>
    /// Shared by Refresh, Finish and Share, and ticked on every refresh with the current step and
    /// transferred bytes.
    /// </summary>
    readonly LoadingProgress progress = new LoadingProgress(LoadingProgress.Plan.Startup);

    // Updates the title, the picture, the step and the bar.
    void Refresh()
    {
      // The bootstrap is found once and kept.
      if (bootstrap == null)
        bootstrap = UnityEngine.Object.FindFirstObjectByType<SiteBootstrap>();

      // The title names the site only when a project is being opened and the bootstrap already has
      // a site; otherwise it stays generic.
      title.text = TitleFor(opensProject, bootstrap != null && bootstrap.Site != null
        ? bootstrap.Site.name : null);
      picture.Show(pictureEntry, Time.unscaledTime);
      brand.EnableInClassList("over-picture", picture.Picture != null);
      // Critters show only for the "plain" picture entry, and are handed the card.
      critters.Show(pictureEntry == "plain", Time.unscaledTime, brand);
      // Once fading, the step stays put.
      if (finishing < 0)
        step.text = LoadingStatus.Step ?? "";

      // Bytes travelled so far for the world the bootstrap names.
      var (travelCompleted, travelTotal) =
        Torlavex.Packs.PackTravel.Bytes(bootstrap != null ? bootstrap.siteId : null);

      // Transfer bytes are fed in along with the step. With no bootstrap the site id passed is
      // null.
      progress.Tick(Time.unscaledDeltaTime, LoadingStatus.Step, downloaded: travelCompleted,
        download: travelTotal);
      bar.Set(progress.Shown, Time.unscaledTime, "startup");
    }

    // Offers the way out that the failure allows: changing the server, and,
    // when this address is not the Torlavexation server, checking that one
    // first so the first thing offered is a choice with an honest answer.
    public void Fail(string what, string todo, string detail, Action retry = null,
      ServerOffer servers = ServerOffer.None)
    {
      // Only the first failure is shown. Later calls, including the watchdog's, change nothing.
      if (Failure != null)
        return;

      // The details text is built once and reused for Failure, the log line and Copy details, so
      // all three match.
      var details =
        "Torlavexation could not start.\n" +
        what + "\n" +
        todo + "\n" +
        "Details: " + detail + "\n" +
        "Log: " + Hud.LogPath + "\n" +
        "App: " + BuildInfo.Identity + "\n" +
        $"Device: {SystemInfo.deviceModel}, {SystemInfo.operatingSystem}";

      Failure = details;
      CanRetry = retry != null;
      var server = CurrentServer?.Invoke();
      // Only somewhere to choose when there is a server to choose from.
      if (UseServer == null || string.IsNullOrEmpty(server))
        servers = ServerOffer.None;
      // The default-server offer is for another server; for the bundled one
      // the honest offer is the chooser.
      if (servers == ServerOffer.StagingFirst && !OffersStaging(server))
        servers = ServerOffer.Choose;
      // Example: StagingFirst with the bundled server becomes Choose, and StagingFirst with no
      // UseServer becomes None. Only a remote, non-staging address keeps StagingFirst.
      Offer = servers;
      Debug.LogError($"Startup failed: {details.Replace('\n', ' ')} " +
                     $"Server choice: {servers}.");

      title.text = "Torlavexation could not start";
      step.text = what;
      // The bar track is hidden, and the problem box takes its place on the card.
      bar.Track.style.display = DisplayStyle.None;
      picture.Show(null, Time.unscaledTime);
      brand.RemoveFromClassList("over-picture");

      // The card can outgrow a short window, so it goes in a scroll view.
      MakeScrollable();
      var box = Box(brand, "startup-problem");
      Text(box, todo, "dialog-text", "w7");
      if (servers == ServerOffer.StagingFirst)
        Text(box, "To play now, use the Torlavexation server. Your world on " +
                  Host(server) + " stays there.", "dialog-text", "startup-note");

      // From here the status line exists but stays hidden until ShowStatus, which ServerStatus
      // reflects.
      status = Text(box, "", "startup-status");
      status.style.display = DisplayStyle.None;

      actions = Box(box, "dialog-actions", "startup-actions");
      // The button order is fixed: staging, chooser, Retry, Copy details, then the desktop-only
      // log and quit buttons. The staging button is marked primary.
      if (servers == ServerOffer.StagingFirst)
        AddButton(actions, UseStagingText, UseStaging).AddToClassList("startup-primary");
      if (servers != ServerOffer.None)
        AddButton(actions, ChooseServerText, () => ChooseServer(what, detail, server));
      if (retry != null) AddButton(actions, "Retry", () =>
      {
        // Retry is ignored while UseStaging runs, so it cannot race the switch to the staging
        // server.
        if (busy) return;
        Debug.Log("Startup: Retry.");
        retry();
      });
      // The copy button is kept so CopyDetails can relabel it and SetActionsEnabled can leave it
      // usable while busy.
      copy = AddButton(actions, "Copy details", () => CopyDetails(details));
      // Touch players have no file manager to open the folder with.
      if (!PhoneOrTablet)
        AddButton(actions, "Open log folder", () =>
          Hud.OpenLogFolder(error => { if (error != null) ShowStatus(error, true); }));
      // Closing the failed screen.
      if (!PhoneOrTablet)
        AddButton(actions, "Quit Game", () => AskQuit());

      // Rich text is off so that markup-like characters in the details or the log path appear as
      // typed.
      Text(box, "Details: " + detail, "problem-note").enableRichText = false;
      Text(box, "Log: " + Hud.LogPath, "problem-note").enableRichText = false;

      // The actions stack once the box is too narrow for them side by side.
      box.RegisterCallback<GeometryChangedEvent>(_ =>
        actions.EnableInClassList("stacked", box.layout.width < StackBelowPoints));

      UiFonts.Apply(box);

      // The health check runs without being awaited. Its answer only updates the status line and
      // StagingAnswers.
      if (servers == ServerOffer.StagingFirst)
        _ = CheckStagingAsync();

      // A player self-test checks the failed screen's state.
      if (PlayerSelfTest.Requested && !StartupServerTest.Requested)
        StartCoroutine(PlayerSelfTest.CheckStartupFailure(this));
    }

    // Fills the screen instead of a floating card, and scrolls.
    void MakeScrollable()
    {
      // Runs once per screen, from the first Fail. It moves the existing card out of the overlay
      // into a new ScrollView.
      overlay.AddToClassList("startup-failed");
      // Clear of notches and home indicators on every side.
      var insets = InterfaceLayout.SafeInsets(panel.scale);
      overlay.style.paddingTop = insets.Top;
      overlay.style.paddingBottom = insets.Bottom;
      overlay.style.paddingLeft = insets.Left;
      overlay.style.paddingRight = insets.Right;

      var scroll = new ScrollView(ScrollViewMode.Vertical);
      scroll.AddToClassList("startup-scroll");
      // On touch the vertical scroller is hidden and scrolling is by dragging. The horizontal one
      // is always hidden.
      if (PhoneOrTablet || InterfaceLayout.Touch)
        scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
      scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
      overlay.Add(scroll);
      scroll.Add(brand);

      // Keep the content at least as tall as the viewport.
      var content = scroll.contentContainer;
      scroll.contentViewport.RegisterCallback<GeometryChangedEvent>(change =>
      {
        // The minimum height follows the viewport, so a short card still fills the screen while a
        // tall one scrolls.
        content.style.minHeight = change.newRect.height;
      });
    }

    static string Host(string server)
    {
      // For an absolute URI this returns its Authority, the host plus any port. Other text is
      // returned unchanged, and null stays null.
      return Uri.TryCreate(server ?? "", UriKind.Absolute, out var uri)
        ? uri.Authority : server;
    }

    // Asks whether the Torlavexation server can be reached while the screen
    // is up, so the player knows whether using it is worth a try.
    async System.Threading.Tasks.Task CheckStagingAsync()
    {
      // The token source is shared with UseStaging and cancelled in OnDestroy.
      checks ??= new CancellationTokenSource();
      ShowStatus("Checking the Torlavexation server…", false);
      string failure;
      try
      {
        // The config turns off token persistence and health notices for this one-off client.
        var client = new AuthorityClient(new AuthorityConfig
        {
          BaseUrl = StagingServer,
          PersistToken = false,
          ReportHealthNotices = false
        }, null);
        // A null answer means the server is healthy; any text is the reason it is not.
        failure = await client.CheckHealthAsync(checks.Token);
      }
      catch (OperationCanceledException) { return; }
      catch (Exception error) { failure = error.GetType().Name + ": " + error.Message; }
      // Unity's == override makes a destroyed screen compare equal to null. A busy screen is
      // mid-switch, and its status must not be overwritten.
      if (this == null || busy) return;
      StagingAnswers = failure == null;
      ShowStatus(failure == null
        ? "The Torlavexation server answers."
        : "The Torlavexation server doesn't answer either. Check the internet connection.",
        failure != null);
      if (failure != null)
        Debug.LogWarning("Startup: the staging server at " +
                         StagingServer + " does not answer either: " + failure);
    }

    /// <summary>
    /// Runs the full ServerCheck rather than the health check. It saves the setting and hands it
    /// over only when the result is Ready.
    /// </summary>
    async void UseStaging()
    {
      if (busy) return;
      busy = true;
      checks ??= new CancellationTokenSource();
      // Every button except copy is disabled during the check and enabled again when the check
      // returns.
      SetActionsEnabled(false);
      ShowStatus("Connecting to the Torlavexation server…", false);
      Debug.Log("Startup: the player chose the Torlavexation server (" +
                StagingServer + "); checking it.");
      Result result;
      try { result = await ServerCheck.RunAsync(StagingServer, checks.Token); }
      catch (OperationCanceledException) { return; }
      catch (Exception error)
      {
        result = new ServerCheck.Result
        {
          Outcome = ServerCheck.Outcome.Unreachable,
          Title = "Checking the Torlavexation server failed",
          Todo = "Press the button again. If it happens again, copy the details and send " +
                 "them to the developers.",
          Detail = error.GetType().Name + ": " + error.Message
        };
      }
      if (this == null) return;
      busy = false;
      SetActionsEnabled(true);
      if (!result.Ready)
      {
        StagingAnswers = false;
        // TrimEnd prevents a doubled period: "X failed." followed by " Try again" becomes "X
        // failed. Try again".
        ShowStatus(result.Title.TrimEnd('.') + ". " + result.Todo, true);
        Debug.LogWarning("Startup: the Torlavexation server did not pass the check: " +
          result.Title + ". " + result.Todo + " Details: " + result.Detail);
        return;
      }

      // Saved with an empty label before UseServer receives it.
      var setting = new ServerSetting { Server = StagingServer, Label = "" };
      setting.Save();
      Debug.Log("Startup: the Torlavexation server passed the check (" +
                result.Mode + " identity). Saved; starting again.");
      UseServer(setting);
    }

    void ChooseServer(string what, string detail, string server)
    {
      if (busy) return;
      Debug.Log("Startup: Choose another server.");
      // Falls back to the failing address when no setting is saved, so the picker starts from what
      // was tried.
      var current = ServerSetting.LoadSaved() ?? new ServerSetting { Server = server };
      ServerPicker.Open(ServerPicker.Purpose.FirstLaunch, current,
          setting => UseServer(setting),
          () => Debug.Log("Startup: the server picker closed without a change."))
        .ShowStartupProblem(what, detail, server);
    }

    void CopyDetails(string details)
    {
      var copied = Clipboard.Copy(details, out var error);
      Copied = copied;
      copy.text = copied ? "Copied" : "Couldn't copy";
      if (!copied) ShowStatus("The details could not be copied. " + error, true);
      // After 2000 ms the caption returns to "Copy details", whether or not the copy worked.
      copy.schedule.Execute(() => copy.text = "Copy details").ExecuteLater(2000);
    }

    void ShowStatus(string text, bool problem)
    {
      // Does nothing before Fail has built the status line.
      if (status == null) return;
      status.text = text;
      status.EnableInClassList("problem", problem);
      status.style.display = DisplayStyle.Flex;
    }

    void SetActionsEnabled(bool enabled)
    {
      foreach (var button in ActionButtons())
        if (button != copy)
          button.SetEnabled(enabled);
    }

    static Button AddButton(VisualElement parent, string text, Action click)
    {
      var button = new Button(click) { text = text };
      button.AddToClassList("dialog-button");
      parent.Add(button);
      return button;
    }

    /// <summary>
    /// Creates an element, adds every given class and appends it, so build order is visual order.
    /// </summary>
    static VisualElement Box(VisualElement parent, params string[] classes)
    {
      var element = new VisualElement();
      foreach (var c in classes) element.AddToClassList(c);
      parent.Add(element);
      return element;
    }
    static Label Text(VisualElement parent, string text, params string[] classes)
    {
      var label = new Label(text);
      foreach (var c in classes) label.AddToClassList(c);
      parent.Add(label);
      return label;
    }
  }
}

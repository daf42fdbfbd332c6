/*
 * Runs the fixed-canvas test as a coroutine. It adds a virtual mouse, waits for the world snapshot
 * and checks that the camera and interface draw into the canvas textures. Then, for each window
 * size and for full screen, it calls WaitForWindow followed by CanvasChecks. CanvasChecks checks
 * the canvas rectangle, samples a screenshot, runs SharpnessProbe, and sends clicks through
 * MouseClick at the Deselect button and at a hex found by CanvasHex. The mouse and keyboard fields
 * are shared with CapturesTest, which sets static overrides on Captures and clears them again in a
 * finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;
using Torlavex.CameraControl;
using static Torlavex.CameraControl.EyeLevel;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;
namespace Torlavex.Play;

public sealed partial class PlayerSelfTest : MonoBehaviour
{
  // the first cell that stands more than 15 units clear of every obstacle
  Cell OpenCell(IEnumerable<Cell> cells)
  {
    // Cells are tried in the order the sequence gives them, and the first one clear of all
    // obstacles wins.
    var cameraController = bootstrap.CameraController;
    foreach (var cell in cells)
    {
      var point = new Vector2(cell.x, cell.z);
      // With no obstacles, All is true, so the first cell is returned; an empty sequence gives
      // null.
      if (cameraController.Obstacles.All(o => DistanceToRect(o.Bounds, point) > 15f)) return cell;
    }
    return null;
  }

  // the distance from a point to a rectangle; zero inside it
  static float DistanceToRect(Rect rect, Vector2 point) =>
    new Vector2(Mathf.Max(rect.xMin - point.x, 0f, point.x - rect.xMax),
                Mathf.Max(rect.yMin - point.y, 0f, point.y - rect.yMax)).magnitude;

  // the camera looks at a point just above the ground of a cell
  void StandAt(Cell cell, float distance, float pitch, float yaw) =>
    bootstrap.CameraController.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 4f, cell.z), distance, pitch, yaw);

  /// <summary>
  /// True when the launch arguments contain this flag.
  /// </summary>
  public static bool CanvasTestRequested => LaunchArguments.Has("-canvasTest");

  // ------------------------------------------------------------------------ the canvas

  // The fixed canvas under test: the window's size does not change the picture. The window
  // is driven into smaller and larger sizes, into full screen, and back. In every state the
  // whole canvas is on the screen, in its middle, and a mouse click on a piece of the
  // interface or on a hex acts on it.
  IEnumerator CanvasTest()
  {
    // Every click in the test goes through this device, so MouseClick depends on this field being
    // set first.
    mouse = InputSystem.AddDevice<Mouse>();
    // MakeCurrent makes this device the one returned by Mouse.current.
    mouse.MakeCurrent();

    // the size of the window and of the screen it is on, and whether this is a batch run
    Debug.Log($"SelfTest: canvas test, window {Screen.width}×{Screen.height}, " +
              $"display {Display.main.systemWidth}×{Display.main.systemHeight}, batch {Application.isBatchMode}.");

    // Batch mode has no real window to resize or capture, so the test records one failure and
    // finishes.
    if (Application.isBatchMode)
    {
      // Check only records a result; the yield break below is what stops the test.
      Check(false, "the canvas test needs a real window (gb.sh self-test with WINDOWED=1)");
      Finish();
      yield break;
    }

    // A failure here does not stop the test at once; the combined condition below ends it together
    // with a missing world.
    Check(FixedCanvas.Active, "the fixed canvas is on");

    // the world's ground and grass, and so a capture, arrive a little after the snapshot
    var deadline = Time.realtimeSinceStartup + 30f;
    while (bootstrap.View?.World is null && Time.realtimeSinceStartup < deadline) yield return null;
    // The wait loop gives up after 30 seconds of real time, so this check also fails when the
    // snapshot never came.
    Check(bootstrap.View?.World is not null, "world snapshot received");
    if (!FixedCanvas.Active || bootstrap.View?.World is null) { Finish(); yield break; }
    // Thirty frames give the ground and grass time to appear before anything is captured.
    yield return Frames(30);

    var camera = bootstrap.CameraController.GetComponent<Camera>();
    var hud = bootstrap.Interface;

    // the world is rendered at the canvas, not at the window
    Check(camera.targetTexture == FixedCanvas.WorldTexture
          && camera.pixelWidth == FixedCanvas.Width && camera.pixelHeight == FixedCanvas.Height,
      $"the world camera draws {FixedCanvas.Width}×{FixedCanvas.Height} pixels (camera {camera.pixelWidth}×{camera.pixelHeight})");
    // When the pipeline is not URP the cast gives null, and the render-scale check then passes
    // without comparing.
    var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    Check(asset == null || Mathf.Approximately(asset.renderScale, FixedCanvas.RenderScaleFor(FixedCanvas.Width)),
      $"the render scale is {FixedCanvas.RenderScaleFor(FixedCanvas.Width):0.00} ({asset?.renderScale}): the world renders {FixedCanvas.RenderSize.x}×{FixedCanvas.RenderSize.y} px");

    // the interface draws into the canvas's interface texture and keeps its pixel size there
    var page = hud.InterfaceRoot;
    // The layout is measured in points, so points times InterfaceScale must come back to
    // InterfaceSize pixels, within one point.
    Check(hud.Panel.targetTexture == FixedCanvas.InterfaceTexture
          && Mathf.Abs(page.layout.width - FixedCanvas.InterfaceSize.x / FixedCanvas.InterfaceScale) < 1f
          && Mathf.Abs(page.layout.height - FixedCanvas.InterfaceSize.y / FixedCanvas.InterfaceScale) < 1f,
      $"the interface keeps its pixel size in the canvas ({page.layout.width:0}×{page.layout.height:0} pt at scale {hud.Panel.scale})");
    // Both layout flags must be off, so neither the phone nor the tablet layout may be chosen.
    Check(!hud.PhoneLayout && !hud.TabletLayout, "the canvas uses the desktop layout");

    // The last size is narrower than 16:9, so its bars fall at the top and bottom instead of the
    // sides.
    foreach (var (width, height) in new[] { (1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (1500, 1100) })
    {
      // Each window size is applied and waited for before CanvasChecks runs on it.
      Screen.SetResolution(width, height, FullScreenMode.Windowed);
      yield return WaitForWindow(width, height);
      yield return CanvasChecks($"window {width}×{height}", $"window-{width}x{height}");
    }

    // full screen, at the size of the display
    Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
    // The display's own size is the target, so WaitForWindow can tell when full screen has taken
    // effect.
    yield return WaitForWindow(Display.main.systemWidth, Display.main.systemHeight);
    // The platform may refuse full screen; that case is logged and skipped, not failed.
    if (Screen.fullScreenMode == FullScreenMode.FullScreenWindow)
    {
      yield return CanvasChecks("full screen", "window-fullscreen");
      yield return CleanCaptures();
    }
    else Debug.Log($"SelfTest: full screen was not available ({Screen.fullScreenMode}, {Screen.width}×{Screen.height}); skipped.");

    // The window ends at the canvas's own size.
    Screen.SetResolution(FixedCanvas.Width, FixedCanvas.Height, FullScreenMode.Windowed);
    yield return WaitForWindow(FixedCanvas.Width, FixedCanvas.Height);

    // Finish runs only after the window is back at the canvas size.
    Finish();
  }

  /// <summary>
  /// Captures the whole window into a PNG named after the file argument.
  /// </summary>
  IEnumerator SaveWindow(string file)
  {
    // When WrongShapedWindow is true, nothing is captured or saved.
    if (WrongShapedWindow(file)) yield break;
    // The capture has to wait for the end of the frame, or the frame would not be drawn yet.
    yield return new WaitForEndOfFrame();
    var texture = ScreenCapture.CaptureScreenshotAsTexture();
    var captures = CaptureDirectory;
    // With no capture directory the file is not written, but the texture is still destroyed.
    if (captures is not null)
    {
      System.IO.Directory.CreateDirectory(captures);
      System.IO.File.WriteAllBytes(System.IO.Path.Combine(captures, $"{file}.png"), texture.EncodeToPNG());
      Debug.Log($"SelfTest: saved {file}.png ({texture.width}×{texture.height})");
    }
    // The screenshot texture belongs to this method and is freed on every path after the capture.
    Destroy(texture);
  }

  // the window changes size at the end of a frame; the world texture and the panel follow
  // later still.
  IEnumerator WaitForWindow(int width, int height)
  {
    // The wait is capped at four seconds of real time; a window that never reaches the size is
    // still checked, and the log below shows its real size.
    var until = Time.realtimeSinceStartup + 4f;
    while ((Screen.width != width || Screen.height != height) && Time.realtimeSinceStartup < until) yield return null;
    // Twenty frames let the world texture and the panel follow the new window size.
    yield return Frames(20);
    Debug.Log($"SelfTest: asked for {width}×{height}, the window is {Screen.width}×{Screen.height} ({Screen.fullScreenMode}).");
  }

  // the canvas in the middle of the window, the world on it and the panels over it.
  IEnumerator CanvasChecks(string where, string file)
  {
    var canvas = FixedCanvas.WindowRect;
    // The canvas is only ever shrunk, never enlarged. At 1280×720 the scale is 0.667, so the
    // canvas fills the window with no border. At 2560×1440 the scale stays 1, leaving side borders
    // of 320 px. At 1500×1100 it is 0.78, giving a 1500×844 canvas with bars of 128 px.
    var scale = Mathf.Min(1f, Mathf.Min((float)Screen.width / FixedCanvas.Width, (float)Screen.height / FixedCanvas.Height));
    // The aspect check compares the width-to-height ratio with 1920/1080, within 0.01.
    Check(Mathf.Abs(canvas.width - FixedCanvas.Width * scale) <= 1f
          && Mathf.Abs(canvas.width / canvas.height - 1920f / 1080f) < 0.01f
          && Mathf.Abs(canvas.center.x - Screen.width / 2f) <= 1f
          && Mathf.Abs(canvas.center.y - Screen.height / 2f) <= 1f,
      $"{where} ({Screen.width}×{Screen.height}): the canvas is {canvas.width:0}×{canvas.height:0} at {canvas.x:0},{canvas.y:0}, centered, 16:9{(scale >= 1f ? ", 1:1" : $", scaled {scale:0.00}")}");

    // The screenshot is taken only after the frame has finished drawing.
    yield return new WaitForEndOfFrame();
    var shot = ScreenCapture.CaptureScreenshotAsTexture();
    var cx = Mathf.RoundToInt(canvas.center.x);
    var cy = Mathf.RoundToInt(canvas.center.y);

    // The world is sampled a little below the vertical middle of the canvas, and that pixel must
    // not be dark.
    var middle = shot.GetPixel(cx, Mathf.RoundToInt(canvas.y + canvas.height * 0.45f));
    Check(!Dark(middle), $"{where}: the canvas shows the world (pixel {middle})");
    // Each border is tested only when it is at least 4 px wide; the pixel halfway across it must
    // be dark.
    if (canvas.x >= 4) Check(Dark(shot.GetPixel(Mathf.RoundToInt(canvas.x / 2f), cy)),
      $"{where}: the side borders are black");
    if (canvas.y >= 4) Check(Dark(shot.GetPixel(cx, Mathf.RoundToInt(canvas.y / 2f))),
      $"{where}: the top and bottom borders are black");

    var captures = CaptureDirectory;
    if (captures is not null)
    {
      System.IO.Directory.CreateDirectory(captures);
      System.IO.File.WriteAllBytes(System.IO.Path.Combine(captures, $"{file}.png"), shot.EncodeToPNG());
      Debug.Log($"SelfTest: saved {file}.png ({shot.width}×{shot.height})");
    }
    Destroy(shot);

    // The interface must reach the window without being smoothed: a pattern whose every
    // square is one pixel is drawn on it and read back from a capture.
    yield return SharpnessProbe(where);

    // the panels fit the canvas; with a hex selected, the Deselect button is on the screen
    // and a mouse click on it clears the selection.
    var controller = bootstrap.Controller;
    var hud = bootstrap.Interface;
    CheckOverflow($"canvas, {where}");
    var chosen = CanvasHex();
    // A hex is selected so that the Deselect button appears; when none is found, the count check
    // below fails.
    if (chosen is not null) controller.ApplySelection(new[] { chosen.Value.cell.index }, SiteController.SelectOp.Replace);
    hud.ForceRefresh();
    yield return Frames(3);
    var deselect = hud.DeselectButton;
    Check(deselect is not null && deselect.panel is not null, $"{where}: the Deselect button is present");
    // Exactly one selected hex is expected here.
    Check(controller.Selection.Count == 1, $"{where}: a hex is selected before the Deselect click ({controller.Selection.Count})");
    // The click is skipped if the button has no panel or nothing is selected, so the test cannot
    // hang on it.
    if (deselect is not null && deselect.panel is not null && controller.Selection.Count > 0)
    {
      // WindowOf gives the middle of the button in window pixels.
      var window = WindowOf(deselect);
      var panel = deselect.panel;
      // The window y is flipped against the window height before it is converted into panel
      // coordinates.
      var picked = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(window.x, Screen.height - window.y)));
      // The pick may land on a child of the button, so the button is found by climbing to its
      // nearest Button ancestor.
      var button = picked as Button ?? picked?.GetFirstAncestorOfType<Button>();
      Check(button == deselect, $"{where}: the window point {window} picks the Deselect button");
      yield return MouseClick(window);
      yield return Frames(4);
      // Four frames give the click time to reach the button and clear the selection.
      Check(controller.Selection.Count == 0,
        $"{where}: a mouse click on Deselect clears the selection ({controller.Selection.Count} left)");
      yield return Frames(2); // the hud refreshes to an open view
    }

    // a mouse click inside the canvas picks a hex, and one on the border does nothing.
    chosen = CanvasHex();
    Check(chosen is not null, $"{where}: a hex in open view");
    if (chosen is not null)
    {
      var (cell, _) = chosen.Value;
      // The hex's point on the canvas is converted into window pixels, which is what the mouse
      // uses.
      var point = FixedCanvas.ToWindow(chosen.Value.screen);
      // The selection is cleared first, so the wait below can only end when the click selects a
      // hex.
      controller.SelectCell(null);
      yield return MouseClick(point);
      // The wait lasts at most two seconds; after that the check reports whatever hex, if any, is
      // selected.
      yield return WaitFor(() => controller.SelectedCell is not null, 2f);
      Check(ReferenceEquals(controller.SelectedCell, cell),
        $"{where}: a mouse click at {point} selects hex {cell.index} (selected {controller.SelectedCell?.index ?? "none"})");
    }
    // A border of at least 8 px puts the click, halfway across it, at 4 px or more outside the
    // canvas.
    if (canvas.x >= 8)
    {
      // The current selection is kept so the border click can be shown to leave it unchanged.
      var cell = controller.SelectedCell;
      yield return MouseClick(new Vector2(canvas.x / 2f, canvas.center.y));
      yield return Frames(4);
      Check(ReferenceEquals(controller.SelectedCell, cell), $"{where}: a click on the border changes nothing");
    }
  }

  /// <summary>
  /// Draws a checkerboard onto the interface and reads it back from a screenshot to check that the
  /// interface reaches the window without smoothing.
  /// </summary>
  IEnumerator SharpnessProbe(string where)
  {
    // the interface texture has exactly the canvas's window pixels
    var canvas = FixedCanvas.WindowRect;
    var page = FixedCanvas.InterfaceTexture;
    // If the interface texture differed in size from the canvas's window pixels, compositing would
    // resample it.
    Check(page.width == Mathf.RoundToInt(canvas.width) && page.height == Mathf.RoundToInt(canvas.height),
      $"{where}: the interface draws at the window's pixels ({page.width}×{page.height} px for a canvas of {canvas.width:0}×{canvas.height:0} window px, panel scale {bootstrap.Interface.Panel.scale:0.###})");
    // Point filtering and no mipmaps keep the pattern from blurring inside its own texture.
    var pattern = new Texture2D(64, 64, TextureFormat.RGBA32, false)
    { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
    var squares = new Color32[64 * 64];
    for (var y = 0; y < 64; y++)
      for (var x = 0; x < 64; x++)
        squares[y * 64 + x] = (x + y) % 2 == 0 ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 255);
    pattern.SetPixels32(squares);
    pattern.Apply();
    var scale = bootstrap.Interface.Panel.scale;
    var probe = new VisualElement
    {
      name = "sharpness-probe",
      pickingMode = PickingMode.Ignore,
    };
    probe.style.position = Position.Absolute;
    // Sizes are divided by the panel scale so the probe covers exactly 64×64 window pixels, 96 px
    // from the left edge and halfway down the canvas.
    probe.style.left = 96f / scale;
    probe.style.top = canvas.height / 2f / scale;
    probe.style.width = 64f / scale;
    probe.style.height = 64f / scale;
    probe.style.backgroundImage = new StyleBackground(pattern);
    bootstrap.Interface.InterfaceRoot.Add(probe);
    // Three frames let the probe go through layout and drawing before the capture.
    yield return Frames(3);
    yield return new WaitForEndOfFrame();
    var shot = ScreenCapture.CaptureScreenshotAsTexture();
    probe.RemoveFromHierarchy();
    Destroy(pattern);
    // Panel points times scale, plus the canvas offset, give the capture column. The y value is
    // flipped against the top of the canvas, because capture rows count upward from the bottom.
    var left = Mathf.RoundToInt(canvas.x + probe.worldBound.x * scale);
    var bottom = Mathf.RoundToInt(canvas.yMax - probe.worldBound.y * scale) - 1;
    var best = 0f;
    // The pattern is searched within ±3 px of where it is expected, to absorb rounding, and the
    // best offset is kept.
    for (var dy = -3; dy <= 3; dy++)
      for (var dx = -3; dx <= 3; dx++)
        best = Mathf.Max(best, CheckerShare(shot, left + dx, bottom + dy, 64));
    Destroy(shot);
    // Bilinear smoothing would leave far fewer pure pixels, so at least 98 % must be pure black or
    // white.
    Check(best >= 0.98f,
      $"{where}: the interface probe reaches the window pixel for pixel ({best:P1} of its squares are pure black or white; at least 98 % needed)");
  }

  // Every square of a pattern of 1×1 pixel squares covers one pixel only: bilinear
  // filtering blends each edge pixel with a neighbour and leaves no pure black or white.
  static float CheckerShare(Texture2D shot, int left, int top, int size)
  {
    // the share of pixels that match the pattern in one of its two phases; a border of two
    // pixels is left out.
    var colours = new int[2];
    // With a size of 64 and a 2 px margin on every side, 60×60 = 3600 pixels are read.
    var squares = 0;
    for (var x = 2; x < size - 2; x++)
      for (var y = 2; y < size - 2; y++)
      {
        var px = left + x;
        var py = top - y;
        // Any pixel outside the capture makes this offset score zero.
        if (px < 0 || py < 0 || px >= shot.width || py >= shot.height) return 0f;
        var c = shot.GetPixel(px, py);
        var black = c.r < 0.08f && c.g < 0.08f && c.b < 0.08f;
        var white = c.r > 0.92f && c.g > 0.92f && c.b > 0.92f;
        // Whether the pattern starts on black or white at the guessed corner is not known, so both
        // phases are counted. For example, at x=2, y=3 a white pixel counts for phase 0.
        var odd = (x + y) % 2 == 1;
        squares++;
        if (odd ? white : black) colours[0]++;
        if (odd ? black : white) colours[1]++;
      }
    // The better of the two phases, divided by the number of pixels read, gives the share.
    return squares > 0 ? (float)Mathf.Max(colours[0], colours[1]) / squares : 0f;
  }

  /// <summary>A pixel too dark to be the world: every channel under 0.05.</summary>
  static bool Dark(Color pixel) => Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b)) < 0.05f;

  // the middle of a piece of the interface, in window pixels
  Vector2 WindowOf(VisualElement element)
  {
    // Layout points are scaled to canvas pixels and then flipped in y, because ToWindow takes
    // canvas points that count upward from the bottom.
    var screenScale = FixedCanvas.LayoutScale(bootstrap.Interface.Panel);
    var layoutCenter = element.worldBound.center * screenScale;
    return FixedCanvas.ToWindow(new Vector2(layoutCenter.x, FixedCanvas.Height - layoutCenter.y));
  }

  // an open hex, in the middle of the canvas rather than of the window
  (Cell cell, Vector2 screen)? CanvasHex()
  {
    // only the hexes nearest the middle of the canvas, away from its edges and not under
    // a piece of the interface.
    var camera = bootstrap.CameraController.GetComponent<Camera>();
    var hud = bootstrap.Interface;
    // The aim point is a little below the centre of the canvas.
    var middle = new Vector2(FixedCanvas.Width / 2f, FixedCanvas.Height * 0.55f);
    // Only the 40 cells nearest that point are tried; projecting each cell to the screen happens
    // both in the sort and in the loop.
    foreach (var candidate in bootstrap.Site.cells.OrderBy(c => Vector2.Distance(ScreenOf(c), middle)).Take(40))
    {
      var screen = ScreenOf(candidate);
      // Cells within 40 px of the canvas edge are skipped.
      if (screen.x < 40f || screen.y < 40f || screen.x > FixedCanvas.Width - 40 || screen.y > FixedCanvas.Height - 40) continue;
      // CellAt must pick the same cell back at that point, so a cell that another cell covers is
      // skipped.
      if (!ReferenceEquals(bootstrap.Controller.CellAt(screen), candidate)) continue;
      var window = FixedCanvas.ToWindow(screen);
      // Cells under a piece of the interface are skipped as well.
      if (!hud.InterfaceAt(window)) return (candidate, screen);
    }
    return null;

    Vector2 ScreenOf(Cell cell)
    {
      // The cell is projected at its ground, the point the pick's ray meets (SiteController.CellAt).
      var world = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
      return RectTransformUtility.WorldToScreenPoint(camera, world);
    }
  }

  // a primary-button click at a window point: the point, and then button down and up.
  IEnumerator MouseClick(Vector2 window)
  {
    // The pointer moves first and rests for a few frames, so the press below lands at a position
    // already known.
    InputSystem.QueueStateEvent(mouse, new MouseState { position = window });
    yield return Frames(3);
    InputSystem.QueueStateEvent(mouse, new MouseState { position = window }.WithButton(MouseButton.Left));
    // The button is held down for two frames before it is released.
    yield return Frames(2);
    InputSystem.QueueStateEvent(mouse, new MouseState { position = window });
    yield return Frames(3);
  }

  // ------------------------------------------------------------------------- captures

  // The captures window in a live game: captures go to a fresh folder, and opening the
  // folder is recorded rather than done.
  IEnumerator CapturesTest()
  {
    var hud = bootstrap.Interface;
    // The devices are reused if an earlier test already added them.
    mouse ??= InputSystem.AddDevice<Mouse>();
    keyboard ??= InputSystem.AddDevice<Keyboard>();
    var deadline = Time.realtimeSinceStartup + 30f;
    while (bootstrap.View?.World is null && Time.realtimeSinceStartup < deadline) yield return null;
    Check(bootstrap.View?.World is not null, "world snapshot received");
    if (bootstrap.View?.World is null) yield break;
    yield return Frames(30);
    // Each run gets its own timestamped folder under the temporary cache.
    var captures = System.IO.Path.Combine(Application.temporaryCachePath, $"captures-test-{DateTime.Now:yyyyMMdd-HHmmss}");
    Torlavex.UI.Captures.FolderOverride = captures;
    string opened = null;
    // Opening the folder only records the path, so the steps can read it back through the lambda.
    Torlavex.UI.Captures.OpenFolderOverride = path => opened = path;
    Debug.Log($"SelfTest: captures test, window {Screen.width}×{Screen.height}, captures in {captures}.");
    // The finally block clears both overrides when the iterator finishes or is disposed, so the
    // static Captures settings do not carry over.
    try { yield return CapturesSteps(hud, () => opened); }
    finally
    {
      Torlavex.UI.Captures.FolderOverride = null;
      Torlavex.UI.Captures.OpenFolderOverride = null;
    }
  }
}

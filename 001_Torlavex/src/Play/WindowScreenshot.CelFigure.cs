/*
 * Two capture routines drive the running site and then quit the player with an exit code that
 * reports the outcome. CelFigureCapture waits for the site to load, hides the interface and
 * freezes the clock. For each requested hour it sets the light, poses a fixture camera around a
 * cartoon figure and a realistic one, and saves stills. It then saves walking frames and writes a
 * JSON summary. ClicksFilm records the mixed audio and a frame log while it presses interface
 * elements in order, then writes sound.wav, frames.csv and presses.csv.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        // cel-figure/: the cartoon goat beside a standing realistic review goat,
        // under the site's sun at each -windowHours hour: close, close again for
        // every -windowCelGains set (SUN:SKY or SUN:SKY:BAND), near, from high up,
        // then walking ({hour}-walk-{n}.png). -windowCelFigure takes "X,Z".
        // Quits 0 with the real goat placed, 3 without it, 2 when anything is missing.
        private IEnumerator CelFigureCapture(string folder)
        {
            var fx = new CelScene { output = Path.Combine(folder, "cel-figure") };
            Directory.CreateDirectory(fx.output);
            fx.bootstrap = GetComponent<SiteBootstrap>();
            // Polls once per frame for up to 60 s of real time; the checks below tell a timeout
            // apart from success.
            var deadline = Time.realtimeSinceStartup + 60f;
            while ((fx.bootstrap?.View == null || !fx.bootstrap.View.ReviewGoatsReady
                || fx.bootstrap.CameraController == null || fx.bootstrap.Site == null)
                && Time.realtimeSinceStartup < deadline)
                yield return null;
            // Loaded after the wait but checked only after the world checks, so a missing world is
            // reported first.
            var models = ModelLibrary.Load();
            if (fx.bootstrap?.View == null || fx.bootstrap.Lighting == null || fx.bootstrap.Site == null
                || fx.bootstrap.CameraController == null)
            {
                Debug.LogError("Cel figure capture: no world view, lighting, site or camera after 60 s.");
                Application.Quit(2);
                yield break;
            }
            if (!fx.bootstrap.View.ReviewGoatsReady)
            {
                Debug.LogError("Cel figure capture: the realistic review goats were not ready after 60 s.");
                Application.Quit(2);
                yield break;
            }
            if (models.celGoat == null || models.celGoatClips.Length == 0 || models.celGoatMaterials.Length < 2)
            {
                Debug.LogError("Cel figure capture: the player has no cartoon goat (Art/CelGoat/cel-goat.glb)."
                    + " Run gb.sh setup, then build with UNITY_HOST=local: a build on gb uses gb's own model library.");
                Application.Quit(2);
                yield break;
            }
            var view = fx.bootstrap.View;
            // Every UIDocument root is hidden so the stills show only the world.
            foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                if (document.rootVisualElement != null)
                    document.rootVisualElement.style.display = DisplayStyle.None;
            SiteController.HideHover = true;
            // Default X,Z spot; it is replaced only when the argument splits into exactly two
            // invariant-culture numbers, so "-30,5" works and "-30" keeps the default.
            fx.at = new Vector2(-45f, -10f);
            var split = (Argument("-windowCelFigure") ?? "").Split(',');
            if (split.Length == 2 && float.TryParse(split[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var x) && float.TryParse(split[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var z))
                fx.at = new Vector2(x, z);
            var light = fx.bootstrap.Lighting;
            // Only the first hour fixes the facing, so both goats keep one orientation across
            // every hour even as the sun moves.
            var hour = float.TryParse((Argument("-windowHours") ?? "11").Split(',')[0],
                NumberStyles.Float, CultureInfo.InvariantCulture, out var first) ? first : 11f;
            var facing0 = fx.MapSun(hour);
            // The sun direction rotated a quarter turn: with Sun giving (1,0), facing is (0,1) and
            // ups below is (-1,0), the opposite of that sun.
            fx.facing = new Vector2(-facing0.y, facing0.x); // the stand goat's flank faces the sun
            var ups = new Vector2(-fx.facing.y, fx.facing.x);
            var real = view.AddStandingReviewGoat(fx.at, fx.facing);
            fx.cel = new CelPuppet(models);
            fx.celAt = fx.at + ups * 1.4f; // close to it, side by side
            // "0.6:0.3,0.6:0.3:0.5" becomes [[0.6,0.3],[0.6,0.3,0.5]]; a value that will not parse
            // becomes NaN and is rejected next. An empty argument yields no sets, so the gain loop
            // is skipped.
            var gains = (Argument("-windowCelGains") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(set => set.Split(':').Select(v => float.TryParse(v, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var g) ? g : float.NaN).ToArray()).ToArray();
            if (gains.Any(set => (set.Length != 2 && set.Length != 3) || set.Any(float.IsNaN)))
            {
                Debug.LogError($"Cel figure capture: -windowCelGains takes SUN:SKY or SUN:SKY:BAND sets, comma-separated (0.6:0.3,0.6:0.3:0.5), not '{Argument("-windowCelGains")}'.");
                Application.Quit(2);
                yield break;
            }
            // NaN band means this set leaves _Band untouched.
            var bands = gains.Select(set => (sun: set[0], sky: set[1],
                band: set.Length == 3 ? set[2] : float.NaN)).ToArray();
            fx.walking = false;
            fx.walkStart = 0f;
            var away = Vector2.zero;
            fx.celWalkFrom = Vector2.zero;
            var controller = fx.bootstrap.CameraController;
            fx.eye = Vector3.zero;
            fx.look = Vector3.zero;
            // With the controller off and time frozen, only the fixture's eye and look move the
            // camera and light.hour stays where each stop puts it.
            controller.enabled = false;
            light.advanceTime = false;
            // A different default from the one above, but both start at 11, so the facing hour is
            // the first capture hour.
            var hours = (Argument("-windowHours") ?? "11,17.4").Split(',');
            foreach (var stop in hours)
            {
                // Stops that do not parse are skipped but still appear in the JSON hours list.
                if (!float.TryParse(stop, NumberStyles.Float, CultureInfo.InvariantCulture, out var frameHour)) continue;
                // 11 gives "11h0", 17.4 gives "17h4" and 9 gives "09h0"; these prefix every file
                // name for this hour.
                var frame = frameHour.ToString("00.0", CultureInfo.InvariantCulture).Replace('.', 'h');
                light.hour = frameHour;
                light.Apply();
                fx.walking = false;
                var sunAt = fx.MapSun(frameHour);
                var faceAt = sunAt + fx.facing * OwlLean;
                var blend = WindAcross(faceAt, sunAt);
                // The cartoon goat stands 1.4 out along the blend and the camera looks at the
                // midpoint 0.7 out, keeping both goats in frame.
                fx.celAt = fx.at + blend * 1.4f;
                var stillLook = fx.at + blend * 0.7f;
                fx.Look(stillLook, faceAt, 3.2f, 1.1f, 0.55f);
                yield return fx.HoldFor(2.5f);
                yield return fx.Shot(frame + "-close");
                foreach (var (sun, sky, band) in bands)
                {
                    // _Band is read and set on the first material only, while both gains are set
                    // on every material.
                    var material = models.celGoatMaterials[0];
                    var keptBand = material.GetFloat("_Band");
                    var keptGains = models.celGoatMaterials.Select(m => (sun: m.GetFloat("_SunGain"),
                        sky: m.GetFloat("_SkyGain"))).ToArray();
                    foreach (var m in models.celGoatMaterials) { m.SetFloat("_SunGain", sun); m.SetFloat("_SkyGain", sky); }
                    if (!float.IsNaN(band)) material.SetFloat("_Band", band);
                    yield return fx.HoldFor(0.3f);
                    // Sun 0.6, sky 0.3 and band 0.5 at 11 give
                    // "11h0-close-gains-0.6-0.3-band-0.5"; without a band the suffix is dropped.
                    yield return fx.Shot(string.Format(CultureInfo.InvariantCulture,
                        "{0}-close-gains-{1:0.##}-{2:0.##}{3}", frame, sun, sky,
                        float.IsNaN(band) ? "" : string.Format(CultureInfo.InvariantCulture, "-band-{0:0.##}", band)));
                    // Each set is undone before the next, so every gains shot varies from the same
                    // values and the later shots use them too.
                    for (var s = 0; s < keptGains.Length; s++)
                    { models.celGoatMaterials[s].SetFloat("_SunGain", keptGains[s].sun); models.celGoatMaterials[s].SetFloat("_SkyGain", keptGains[s].sky); }
                    material.SetFloat("_Band", keptBand);
                }
                fx.Look(stillLook, faceAt, 8f, 1.7f, 0.5f);
                yield return fx.HoldFor(CarryToleranceDb);
                yield return fx.Shot(frame + "-near");
                fx.Look(stillLook, faceAt, 60f * Mathf.Cos(0.22f), 0f, 0.5f);
                // With 60 m at 0.22 rad, the horizontal distance is about 58.5 m and the lift
                // about 13.1 m + 1 m. The lift is added after Still, so this order must stay.
                fx.eye = fx.eye + Vector3.up * (60f * Mathf.Sin(0.22f) + 1f);
                yield return fx.HoldFor(2.5f);
                yield return fx.Shot(frame + "-play");
                // The walk starts 3 m behind the stand goat. The cartoon walker starts 1.4 m to
                // the side and 1.2 m ahead of that point.
                away = fx.at - fx.facing * 3f;
                fx.celWalkFrom = away + ups * 1.4f + fx.facing * 1.2f;
                // With no cell index at that point there is no realistic walker, and the walk
                // frames show only the cartoon goat.
                var book = CellLocator.For(fx.bootstrap.Site).Find(away.x, away.y)?.index;
                var walkTo = new Vector2(away.x, away.y) + fx.facing * 8f;
                var walker = book != null
                    ? view.AddWalkingReviewGoat(book, away, walkTo, fx.bootstrap.ServerNow + 300, 0.6f, "walk")
                    : null;
                if (real != null) real.SetActive(false); // the stand pose has no walk; the real one returns at the end
                fx.walking = true;
                // Movement is counted from 0.3 s ahead so the walkers are set up before the
                // distance starts growing.
                fx.walkStart = Time.time + 0.3f;
                yield return fx.HoldFor(1.8f);
                for (var n = 0; n < 4; n++)
                {
                    // Distance walked so far: 2.1 s after walkStart gives 1.26 m, and the camera
                    // looks 0.6 m ahead of it.
                    var head = Mathf.Max(0f, Time.time - fx.walkStart) * 0.6f; // WalkingGoat.speed
                    // Picks whichever side the sun lights, so the walking flank is never in
                    // shadow.
                    var side = Vector2.Dot(fx.MapSun(frameHour), ups) >= 0f ? ups : -ups;
                    fx.Look(away + fx.facing * (head + 0.6f) + ups * 0.7f, side, 4.5f, 1.2f, 0.5f);
                    yield return fx.Shot($"{frame}-walk-{n}");
                    // Between frames the fixture ticks every frame for 0.25 s of real time, so the
                    // walk keeps moving while the camera is idle.
                    var until = Time.realtimeSinceStartup + 0.25f;
                    while (Time.realtimeSinceStartup < until)
                    {
                        fx.Place(); fx.Aim();
                        yield return null;
                    }
                }
                // The walker is removed and the stand goat shown again, so each hour starts from
                // the same scene.
                if (walker != null) view.RemoveReviewGoats(new[] { walker });
                if (real != null) real.SetActive(true);
                fx.walking = false;
            }
            // Hand-built JSON; realGoat records whether the standing goat was placed, and the exit
            // code below mirrors it.
            File.WriteAllText(Path.Combine(fx.output, "cel-figure.json"),
                string.Format(CultureInfo.InvariantCulture,
                    "{{\"at\": [{0:0.##}, {1:0.##}], \"hours\": \"{2}\", \"realGoat\": {3}, \"celClips\": [{4}]}}\n",
                    fx.at.x, fx.at.y, string.Join(",", hours),
                    real != null ? "true" : "false", string.Join(", ",
                        models.celGoatClips.Select(c => $"\"{c.name}\""))));
            Application.Quit(real != null ? 0 : 3);
        }

        // clicks/: the Settings gear, the Settings dialog's ×, a tap on the world,
        // "Explore projects" and a project row's menu and Intro switch, filmed
        // frame by frame with every sound and the time of each press.
        private IEnumerator ClicksFilm(string folder)
        {
            var fx = new WindowClick { dir = Path.Combine(folder, "clicks") };
            Directory.CreateDirectory(fx.dir);
            var bootstrap = GetComponent<SiteBootstrap>();
            var hud = FindAnyObjectByType<Hud>();
            var listener = FindAnyObjectByType<AudioListener>();
            var director = bootstrap != null ? bootstrap.Director : null;
            var controller = bootstrap?.Controller;
            // All four are needed to press, hear and move between stages; without any one of them
            // nothing is recorded.
            if (controller == null || hud == null || listener == null || director == null)
            {
                Debug.LogError("Window clicks: no site, controller, interface, audio listener or planet director.");
                Application.Quit(2);
                yield break;
            }
            // Sound is switched on everywhere so every press's sound lands in the recording.
            bootstrap.Controller.SoundOn = true;
            Tones.SoundOn = true;
            var music = MusicPlayer.Current;
            if (music != null) music.On = true;
            var captureRate = AudioSettings.outputSampleRate;
            var mix = listener.gameObject.AddComponent<MixRecorder>();
            // The 3 s pause comes before recording starts, so the opening stretch of sound is left
            // out.
            yield return new WaitForSecondsRealtime(3f);
            // Rate × 2 × 70 is 70 s of two-channel samples: 6,720,000 at 48000 Hz.
            mix.Begin(captureRate * 2 * 70);
            // Every CSV time is measured from here; each list opens with its header row.
            fx.start = Time.realtimeSinceStartup;
            fx.frames = new System.Collections.Generic.List<string> { "frame,seconds" };
            fx.presses = new System.Collections.Generic.List<string> { "seconds,press" };
            // The flag is set before Film starts, so the filming coroutine runs until it is
            // cleared near the end.
            fx.filming = true;
            var filming = StartCoroutine(fx.Film());
            fx.failed = 0;
            var interfaceRoot = hud.InterfaceRoot;
            yield return fx.Press(Finder(r => r.Q<Button>(className: "settings-gear"), interfaceRoot), "the Settings gear");
            yield return fx.Press(Finder(r => r.Q<Button>(className: "settings-dialog__close"), interfaceRoot), "the Settings dialog's ×");
            yield return new WaitForSecondsRealtime(CarryToleranceDb);
            var centre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // Looks for a field point near the screen centre with no interface on top of it; if
            // none is found the tap counts as a failure.
            if (WorldTap.OpenFieldPoint(bootstrap, centre) is Vector2 place)
            {
                if (!WorldTap.Tap(bootstrap, place))
                {
                    fx.failed++;
                    Debug.LogError($"Window clicks: FAIL a tap on the world at {place}: an interface element took it, so the field got no click");
                }
                else
                {
                    fx.presses.Add(FormattableString.Invariant($"{fx.Elapsed():0.000},a tap on the world"));
                    Debug.Log($"Window clicks: pressed a tap on the world at {place} at {fx.Elapsed():0.00} s");
                }
            }
            else
            {
                fx.failed++;
                Debug.LogError($"Window clicks: FAIL a tap on the world: no field point under no interface near the middle ({centre})");
            }
            yield return new WaitForSecondsRealtime(CarryToleranceDb);
            // Waits up to 40 s of unscaled time for the globe stage with no travel still under
            // way; a timeout is checked next.
            director.ReturnToGlobe();
            var t = 0f;
            while ((director.Current != GameDirector.Mode.Globe || director.Traveling) && t < 40f)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            // Taken after arrival, because the globe clicks look their elements up through it.
            fx.globe = director.Interface;
            if (director.Current != GameDirector.Mode.Globe)
            {
                fx.failed++;
                Debug.LogError("Window clicks: FAIL the site did not return to the planetary view");
            }
            else
            {
                yield return fx.Press(fx.Explore, "Explore projects");
                var introId = director.IntroId("ohia-lani");
                // The intro state is read before the switch is pressed twice. The finally block
                // then sets the wish from that state, so the saved preference ends as it was
                // found.
                var introSeen = ArrivalCamera.IntroSeen(introId);
                try
                {
                    yield return fx.Press(fx.RowMore, "a project row's \"⋯\"");
                    yield return fx.Press(fx.PickerIntro, "the row's Intro switch");
                    yield return fx.Press(fx.PickerIntro, "the Intro switch, back");
                }
                finally
                {
                    ArrivalCamera.SetIntroWanted(introId, !introSeen);
                }
                yield return fx.Press(fx.ListBack, "the project list's Back");
            }
            // The 2 s tail lets the last sound finish before filming stops; yielding the coroutine
            // waits for Film to end.
            yield return new WaitForSecondsRealtime(2f);
            fx.filming = false;
            yield return filming;
            var wave = mix.End();
            var channels = mix.Channels;
            Destroy(mix);
            // An empty mix writes no sound file.
            if (wave.Length != 0) WriteWave(Path.Combine(fx.dir, "sound.wav"), wave, channels, captureRate);
            File.WriteAllLines(Path.Combine(fx.dir, "frames.csv"), fx.frames);
            File.WriteAllLines(Path.Combine(fx.dir, "presses.csv"), fx.presses);
            // Counts leave out the header rows. Seconds are samples ÷ channels ÷ rate, and the Max
            // keeps a zero channel count from dividing by zero.
            Debug.Log($"Window clicks: {fx.presses.Count - 1} presses, {fx.frames.Count - 1} frames, "
                + $"{(float)(wave.Length / Math.Max(1, channels)) / captureRate:0.0} s of sound in {fx.dir}");
            // Any failed press or stage change gives exit 1.
            Application.Quit(fx.failed != 0 ? 1 : 0);
        }
    }
}

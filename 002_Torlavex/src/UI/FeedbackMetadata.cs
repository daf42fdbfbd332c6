/*
 * Gathers a feedback report's metadata into one JSON tree and turns that tree into readable email
 * lines. Collect reads build, device, screen, camera, selection, lighting, audio and GPU hook
 * values, and calls Sky, Audio and NearPlants for the nested sections. It then removes the
 * top-level entries that came out null. Describe walks the finished tree by the key names Collect
 * writes, using NearPlantsWords, SkyWords, AudioWords, Hour and Flat to phrase each part. LogTail
 * stands apart and reads the last lines of the game's log file. All members are static and share
 * no state beyond the constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Torlavex.UI
{
    // What the report already knows about this device, gathered from engine
    // subsystems at submit time so nobody has to answer "what were you doing,
    // on what machine?" — the report's attachments carry that burden.
    public static class FeedbackMetadata
    {
        /// <summary>
        /// The number of trailing log lines LogTail returns when no count is passed.
        /// </summary>
        public const int LogLines = 500;

        // The plants sent are capped; the email says how many stood near the
        // camera in all.
        public const float NearPlantRadiusMeters = 25f;
        /// <summary>
        /// Collect passes this as NearPlants' limit. A limit of 0 still reports the total but lists
        /// no plants, and a negative limit makes NearPlants return null.
        /// </summary>
        public const int NearPlantLimit = 60;

        /// <summary>
        /// Any argument may be null or false; a missing bootstrap or controller simply leaves its
        /// sections out. The lab branch overwrites the view value set in the initial object, so it
        /// must run after that object is built. Describe must treat every key as optional, because
        /// top-level nulls are pruned at the end.
        /// </summary>
        public static JObject Collect(
            ISiteHost bootstrap,
            SiteController controller,
            bool siteMode)
        {
            // Several values here can be JSON nulls: canvas and render when the fixed canvas is
            // inactive, the null-conditional site and session fields, and quality.
            // ElementAtOrDefault gives null rather than throwing when the level falls outside the
            // names array.
            var metadata = new JObject
            {
                ["build"] = new JObject
                {
                    ["label"] = BuildInfo.Label,
                    ["identity"] = BuildInfo.Identity,
                    ["about"] = BuildInfo.About,
                    ["branch"] = BuildInfo.Branch,
                    ["version"] = BuildInfo.Version,
                    ["id"] = BuildInfo.Id,
                },
                ["platform"] = Application.platform.ToString(),
                ["os"] = SystemInfo.operatingSystem,
                ["device"] = SystemInfo.deviceModel,
                ["cpu"] = SystemInfo.processorType,
                ["memoryMB"] = SystemInfo.systemMemorySize,
                ["gpu"] = SystemInfo.graphicsDeviceName,
                ["graphicsApi"] = SystemInfo.graphicsDeviceType.ToString(),
                ["gpuMemoryMB"] = SystemInfo.graphicsMemorySize,
                ["screen"] = new JObject
                {
                    ["width"] = Screen.width,
                    ["height"] = Screen.height,
                    ["dpi"] = Mathf.RoundToInt(Screen.dpi),
                    ["fullScreen"] = Screen.fullScreen,
                },
                ["canvas"] = FixedCanvas.Active
                    ? new JObject { ["width"] = FixedCanvas.Width, ["height"] = FixedCanvas.Height }
                    : null,
                ["render"] = FixedCanvas.Active
                    ? new JObject { ["width"] = FixedCanvas.RenderSize.x, ["height"] = FixedCanvas.RenderSize.y }
                    : null,
                ["quality"] = QualitySettings.names.ElementAtOrDefault(QualitySettings.GetQualityLevel()),
                ["view"] = siteMode ? "site" : "planetary view",
                ["site"] = bootstrap?.Site?.ProjectId,
                ["siteName"] = bootstrap?.Site?.name,
                ["server"] = bootstrap?.Session?.Client?.BaseUrl,
                ["world"] = bootstrap?.Session?.Client?.WorldNamespace,
                ["userId"] = bootstrap?.Session?.Client?.UserId,
                ["fps"] = FrameStats.Summary(),
                ["uptimeSeconds"] = Mathf.RoundToInt(Time.realtimeSinceStartup),
            };

            // The camera section exists only when the controller implements ISiteCamera. Yaw and
            // pitch come in radians and are written in degrees.
            if (bootstrap?.CameraController is ISiteCamera camera)
            {
                Vector3 position = camera.transform.position;
                // Every float goes through Round at two decimals, so a position x of 12.3456 is
                // sent as 12.35.
                metadata["camera"] = new JObject
                {
                    ["x"] = Round(position.x),
                    ["y"] = Round(position.y),
                    ["z"] = Round(position.z),
                    ["targetX"] = Round(camera.Target.x),
                    ["targetY"] = Round(camera.Target.y),
                    ["targetZ"] = Round(camera.Target.z),
                    ["distance"] = Round(camera.Distance),
                    ["yawDegrees"] = Round(camera.Yaw * Mathf.Rad2Deg),
                    ["pitchDegrees"] = Round(camera.Pitch * Mathf.Rad2Deg),
                };
                // Field of view is added only when a Unity camera is attached; the cast reaches
                // back into the object just stored.
                if (camera.ViewCamera != null)
                {
                    ((JObject)metadata["camera"])["fovDegrees"] = Round(camera.ViewCamera.fieldOfView);
                }
                // Absent at rest: view zoom is recorded only while it is in effect.
                if (camera.ViewZoomPower > 1.001f)
                {
                    // This block runs only for a power above 1.001, so a power within 0.001 of 1
                    // counts as at rest. The forward vector keeps four decimals because its
                    // components lie between -1 and 1; at two decimals, 0.1234 would become 0.12.
                    Vector3 aimed = camera.transform.forward;
                    ((JObject)metadata["camera"])["viewZoom"] = new JObject
                    {
                        ["power"] = Round(camera.ViewZoomPower),
                        ["restFovDegrees"] = Round(camera.RestFieldOfView),
                        ["forwardX"] = Math.Round(aimed.x, 4),
                        ["forwardY"] = Math.Round(aimed.y, 4),
                        ["forwardZ"] = Math.Round(aimed.z, 4),
                    };
                }
            }

            // Selection data is recorded only when a controller is passed.
            if (controller != null)
            {
                // At most 50 selected hex indices are sent, and a null Selection gives an empty
                // list instead of failing.
                var selected = controller.Selection?.Take(50).ToList()
                    ?? new List<string>();
                // When nothing is multi-selected, the single selected cell's index stands in. A
                // cell whose index is null adds nothing.
                if (selected.Count == 0 && controller.SelectedCell?.index is {} single)
                {
                    selected.Add(single);
                }
                // The array is always written, even when empty, so selectedHexes exists whenever
                // there is a controller; Describe skips it when it is empty.
                metadata["selectedHexes"] = new JArray(selected);
                // The full count is added only when the list was truncated: 73 selected sends 50
                // hexes plus selectedHexCount 73.
                if ((controller.Selection?.Count ?? 0) > 50)
                {
                    metadata["selectedHexCount"] = controller.Selection.Count;
                }
                if (controller.SelectedAnimal != null)
                {
                    // The key is written only when an animal is selected, so otherwise no
                    // selectedAnimal key exists.
                    metadata["selectedAnimal"] = controller.SelectedAnimal;
                }
            }

            // Lighting supplies the current hour and, when SkyNow has a value, a tuple of sun and
            // moon directions, moon phase, an optional game day and cloud cover.
            ISiteLighting lighting = bootstrap?.Lighting;
            if (lighting != null)
            {
                // Describe turns this rounded hour into clock time through Hour.
                metadata["timeOfDay"] = Round(lighting.hour);
                (Vector3 sun, Vector3 moon, float phase, double? gameDay, float cloudCover)? sky =
                    lighting.SkyNow;
                if (sky is { } now)
                {
                    // When PhotoHour is set, it replaces the live hour as the hour the shown sky
                    // belongs to; Sky uses it to step back from the game day.
                    metadata["sky"] = Sky(lighting.Seasons,
                        now,
                        lighting.PhotoHour ?? lighting.hour,
                        lighting.Weather?.name);
                }
            }

            // Audio is always written, even without a controller, because the listener values need
            // nothing from it.
            metadata["audio"] = Audio(controller);

            // The device GPU's own timings, when the hooks report any.
            string googlePhoto = Torlavex.Play.FieldHooks.GpuWork();
            // Each GPU hook returns text or null, and null keeps its key out. Describe reads these
            // keys back only when they hold strings.
            if (googlePhoto != null)
            {
                metadata["gpuWork"] = googlePhoto;
            }
            // The same timings split by part of the frame.
            string terrain = Torlavex.Play.FieldHooks.GpuParts();
            if (terrain != null)
            {
                metadata["gpuParts"] = terrain;
            }

            // What the draw accounting says this camera was drawn as, unless it is off.
            string drawCheck = DrawCheck.Summary;
            // Both null and the literal text off keep drawCheck out of the report.
            if (drawCheck != null && drawCheck != "off")
            {
                metadata["drawCheck"] = drawCheck;
            }

            // The lab check comes first. While a character lab's stage is open, the plant search
            // is skipped even in site mode.
            if (bootstrap is ICharacterLab lab && lab.LabStageOpen)
            {
                // Lab context is only worth the bytes while the lab is on screen.
                if (lab.LabSnapshot is { } labShot)
                {
                    // The view is relabelled only when a snapshot exists. An open lab without a
                    // snapshot keeps the earlier view and also sends no plants.
                    metadata["view"] = "character lab";
                    metadata["characterLab"] = labShot.ToMetadata();
                }
            }
            // The plants around the camera, only in the site's ground view.
            else if (siteMode && bootstrap?.CameraController is ISiteCamera ground
                    && ground.GroundView && bootstrap.Site != null)
            {
                // Whatever world the view is actually showing.
                if (bootstrap.View?.World is { } world)
                {
                    // The view's ecology is preferred and the controller's is the fallback; with
                    // neither, NearPlants reads the hexes directly.
                    JObject nearPlants = NearPlants(bootstrap.Site,
                        world,
                        ground.transform.position,
                        bootstrap.GroundY,
                        bootstrap.View.Ecology ?? controller?.Ecology,
                        NearPlantRadiusMeters,
                        NearPlantLimit);
                    // NearPlants returns null only for a missing site or world, a non-positive
                    // radius or a negative limit. An empty search still gives an object with total
                    // 0.
                    if (nearPlants != null)
                    {
                        metadata["nearPlants"] = nearPlants;
                    }
                }
            }

            // Null entries are left out rather than sent.
            foreach (JProperty property in metadata.Properties().Where(p => p.Value.Type == JTokenType.Null).ToList())
            {
                // The null properties are copied to a list first, because removing them while
                // walking Properties would alter the sequence being enumerated. Only top-level
                // nulls go; nulls nested inside sections stay.
                property.Remove();
            }
            return metadata;
        }

        /// <summary>
        /// Widens to double and rounds to two decimals, so 3.14159 becomes 3.14. Every rounded
        /// field passes through here except the three- and four-decimal ones.
        /// </summary>
        private static double Round(float value) => Math.Round(value, 2);

        // The plants rooted within a radius of the camera — a count and a list,
        // nearest first, each with its species, stage, hex and distance.
        public static JObject NearPlants(
            SiteData site,
            JObject world,
            Vector3 cameraPosition,
            Func<float, float, float> groundY = null,
            PlantEcology ecology = null,
            float radiusMeters = NearPlantRadiusMeters,
            int limit = NearPlantLimit)
        {
            // Invalid input gives null rather than an empty result. A limit of zero is allowed and
            // yields the total with no plants listed.
            if (site == null || world == null || radiusMeters <= 0f || limit < 0)
            {
                return null;
            }

            (float frameX, float frameZ) = SiteFrame.FromUnity(cameraPosition);
            // Horizontal distances use the site-frame coordinates SiteFrame.FromUnity gives for
            // the camera, while height stays the Unity y.
            float cameraX = frameX;
            float cameraZ = frameZ;
            // Distances are measured in three dimensions rather than only on the
            // horizontal.
            float cameraY = cameraPosition.y;
            // Distances are compared squared, so no square root is taken per plant; the default 25
            // m radius gives an r2 of 625.
            float r2 = radiusMeters * radiusMeters;
            // This one step time sets every plant's growth stage in both branches below.
            long step = WorldAnchors.StepTime(world);

            // CellLocator only narrows the search to candidate cells around the camera; each plant
            // in them is still tested against the radius.
            List<SiteData.Cell> near = CellLocator.For(site).Near(cameraX, cameraZ, radiusMeters);
            // Each hit keeps its squared three-dimensional distance, used for sorting, beside the
            // fields that are sent.
            var hits = new List<(float d2, string species, int stage, string hex, string id)>();
            // The ecology's plant index, where it has one; otherwise the hexes
            // are read directly.
            PlantIndex index = null;
            // TryIndex picks the branch. With an index, plants come with world positions ready;
            // without one, each hex's residents are read from the world JSON.
            if (ecology != null && ecology.TryIndex(WorldCells.Of(world), out index))
            {
                foreach (SiteData.Cell cell in near)
                {
                    // A cell with no index can't be looked up, so it is skipped here and in the
                    // other branch.
                    if (string.IsNullOrEmpty(cell.index))
                    {
                        continue;
                    }
                    foreach (PlantIndex.Plant plant in index.InHex(cell.index))
                    {
                        float dx = plant.WorldX - cameraX;
                        float dz = plant.WorldZ - cameraZ;
                        float d2 = dx * dx + dz * dz;
                        // The horizontal test discards distant plants before any height is worked
                        // out, so groundY is called only for plants that might qualify.
                        if (d2 > r2)
                        {
                            continue;
                        }
                        // Rise is the ground height plus the plant's foot, minus the camera's
                        // height; without a height function the ground counts as zero.
                        float rise = (groundY != null ? groundY(plant.WorldX, plant.WorldZ) : 0f)
                            + plant.Foot - cameraY;
                        // Take a plant 3 m east and 4 m north, with the camera 12 m above it: d2
                        // is 25, rise is -12, and d3 is 169. That is inside 625 for a 25 m radius,
                        // and the plant is later reported at 13 m.
                        float d3 = d2 + rise * rise;
                        if (d3 > r2)
                        {
                            continue;
                        }
                        // The plant's own hex is preferred over the cell's index when it has one.
                        hits.Add((d3, plant.Species, plant.StageAt(step), plant.Hex ?? cell.index, plant.Id));
                    }
                }
            }
            else
            {
            // One list is passed to ResidentsInto for every hex and read back after each call.
            var resident = new List<JObject>();
            foreach (SiteData.Cell cell in near)
            {
                if (string.IsNullOrEmpty(cell.index))
                {
                    continue;
                }
                // A cell whose hex is missing from the world JSON has no residents to read.
                JToken hex = WorldCells.Hex(world, cell.index);
                if (hex == null)
                {
                    continue;
                }
                PlantEcology.ResidentsInto(hex, resident);
                // Fallen trees are looked up lazily, so a hex with none never
                // builds the list.
                List<JObject> dead = null;
                bool deadLoaded = false;
                foreach (JObject entry in resident)
                {
                    // Resident positions are offsets from the cell. A missing position or
                    // coordinate counts as zero, which puts the plant at the cell's own point.
                    JToken position = entry["position"];
                    float x = cell.x + ((float?)position?["x"] ?? 0f);
                    float z = cell.z + ((float?)position?["z"] ?? 0f);
                    float dx = x - cameraX;
                    float dz = z - cameraZ;
                    float d2 = dx * dx + dz * dz;
                    if (d2 > r2)
                    {
                        continue;
                    }
                    // The plant's foot above the ground: a stump's from the
                    // fallen trees, otherwise its own footCm, else none.
                    float foot = 0f;
                    // A plant tied to a fallen tree takes its foot from the stump calculation
                    // using the hex's dead trees. All such plants in one hex share that list.
                    if (FallenTrees.HostOf(entry) != null)
                    {
                        if (!deadLoaded)
                        {
                            dead = FallenTrees.DeadTrees(hex).ToList();
                            deadLoaded = true;
                        }
                        foot = Stumps.Foot(entry, dead, site);
                    }
                    else if (entry["footCm"] != null)
                    {
                        // Here Stumps.Foot gets no dead-tree list and works from the plant's own
                        // footCm. A plant with neither source keeps a foot of zero.
                        foot = Stumps.Foot(entry, null, site);
                    }
                    // Altitude is the terrain's height plus the plant's foot, or
                    // the foot alone where no ground height is given.
                    float rise = (groundY != null ? groundY(x, z) : 0f) + foot - cameraY;
                    float d3 = d2 + rise * rise;
                    if (d3 > r2)
                    {
                        continue;
                    }
                    // The stage uses SoilValue.StageAt with the same step time as the index
                    // branch, and the hex is always the cell's index.
                    hits.Add((d3,
                              (string)entry["species"],
                              SoilValue.StageAt(entry, step),
                              cell.index,
                              (string)entry["id"]));
                }
            }
            }

            // Nearest first, with ties broken deterministically.
            hits.Sort((a, b) =>
            {
                // Sorting by squared distance gives the same order as true distance. Ties fall to
                // hex, then id, then species, all compared ordinally, so equally distant plants
                // come out in the same order under any culture.
                int byDistance = a.d2.CompareTo(b.d2);
                if (byDistance != 0) return byDistance;
                int byHex = string.CompareOrdinal(a.hex, b.hex);
                if (byHex != 0) return byHex;
                int byId = string.CompareOrdinal(a.id, b.id);
                // CompareOrdinal accepts a null hex, id or species and orders null before any
                // string.
                return byId != 0 ? byId : string.CompareOrdinal(a.species, b.species);
            });

            var shown = new JArray();
            // Only the nearest limit hits are serialised, while total counts every hit: 75 hits
            // with limit 60 sends 60 plants and total 75.
            int kept = Math.Min(limit, hits.Count);
            for (int i = 0; i < kept; i++)
            {
                (float d2, string species, int stage, string hexIndex, string id) = hits[i];
                // The squared distance is square-rooted only here, for the plants actually sent.
                var plant = new JObject
                {
                    ["species"] = species,
                    ["stage"] = stage,
                    ["hex"] = hexIndex,
                    ["distanceMeters"] = Round(Mathf.Sqrt(d2)),
                };
                // An empty or null id is left out rather than sent.
                if (!string.IsNullOrEmpty(id))
                {
                    plant["id"] = id;
                }
                shown.Add(plant);
            }

            // The radius is echoed so that the email states the radius actually used.
            return new JObject
            {
                ["radiusMeters"] = Round(radiusMeters),
                ["total"] = hits.Count,
                ["plants"] = shown,
            };
        }

        // How nearPlants reads in the email body. Said in so many words, since
        // zero plants within the radius is itself a finding.
        private static string NearPlantsWords(JObject near)
        {
            // Without a total there is nothing to phrase, and Describe skips the line.
            if (!(near["total"] is JValue totalValue))
            {
                return null;
            }
            int total = (int)totalValue;
            // The radius prints as stored, so 25.0 shows as 25. When the radius is absent, the
            // text falls back to 25, the default.
            string radius = near["radiusMeters"] is JValue radiusValue
                ? Convert.ToString(radiusValue.Value, CultureInfo.InvariantCulture)
                : "25";
            // NearPlants reports an empty search as total 0, not as a missing section, so zero
            // gets its own wording.
            if (total <= 0)
            {
                return "none within " + radius + " m";
            }
            int shown = (near["plants"] as JArray)?.Count ?? 0;
            // Total 75 with 60 plants sent reads "75 within 25 m (nearest 60 sent)"; when every
            // plant was sent, the parenthesis is dropped.
            return shown < total
                ? $"{total} within {radius} m (nearest {shown} sent)"
                : $"{total} within {radius} m";
        }

        /// <summary>
        /// Builds the audio section from the listener, the controller's sound switch, the music
        /// player and the phone's session report. Each source after the listener adds keys only
        /// when it has a value.
        /// </summary>
        private static JObject Audio(SiteController controller)
        {
            var audio = new JObject
            {
                ["listenerVolume"] = Round(AudioListener.volume),
                ["listenerPaused"] = AudioListener.pause,
            };
            if (controller != null)
            {
                // AudioWords reads this switch as on or off.
                audio["sound"] = controller.SoundOn;
            }
            // The music player's own on/off switch, and what it is playing.
            if (MusicPlayer.Available && MusicPlayer.Current is {} player)
            {
                // The player's switch is recorded even when nothing plays. The clip name is added
                // only while the lead source is playing a clip.
                audio["music"] = player.On;
                AudioSource lead = player.LeadSource;
                if (lead is not null && lead.isPlaying && lead.clip != null)
                {
                    // The title is added only beside a playing clip, because it sits inside that
                    // check; AudioWords falls back to the clip name when no title is recorded.
                    audio["musicPlaying"] = lead.clip.name;
                    if (player.Track?.title is {} playing)
                    {
                        audio["musicTitle"] = playing;
                    }
                }
            }
            // The phone's audio session facts, parsed into the metadata tree
            // where they are JSON, kept as text otherwise.
            string session = PhoneAudioSession.ReportFacts();
            if (session != null)
            {
                try
                {
                    // Session text that parses as a JSON object becomes a nested object. Any other
                    // text raises JsonException and is kept as a plain string.
                    audio["session"] = JObject.Parse(session);
                }
                catch (JsonException)
                {
                    audio["session"] = session;
                }
            }
            return audio;
        }

        // The master sound switch and the music, for the human reader.
        // Null when neither was recorded.
        private static string AudioWords(JObject audio)
        {
            // Parts keep a fixed order, sound first and then music, as in "off, music off".
            var parts = new List<string>();
            if (audio["sound"] is JValue sound)
            {
                parts.Add((bool)sound ? "on" : "off");
            }
            if (audio["music"] is JValue music)
            {
                // The title is preferred; the clip name stands in when no title was recorded.
                parts.Add((bool)music
                    ? (audio["musicTitle"] is JValue playing
                        ? $"music playing {playing}"
                        : audio["musicPlaying"] is JValue clip
                            ? $"music playing {clip}"
                            : "music on, no song playing")
                    : "music off");
            }
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }

        // The sky as shown: the game date and the weather of the day where the
        // seasons run, the sun's and moon's places, the cloud cover and the
        // weather preset.
        public static JObject Sky(
            SiteSeasons seasons,
            (Vector3 sun, Vector3 moon, float phase, double? gameDay, float cloudCover) sky,
            float shownHour,
            string preset)
        {
            // Calendar and weather facts are added only while the seasons run live. The sun, moon
            // and cloud values are added in every case.
            var features = new JObject();
            if (seasons != null && seasons.Live)
            {
                Rain.Weather today = seasons.Today;
                features["gameDate"] = SiteSeasons.DateText(seasons.Moment.Day);
                features["gameHour"] = Round(seasons.Hour);
                features["weatherDate"] = SiteSeasons.DateText(seasons.SkyDay);
                // A rain start in minutes after midnight prints as hours and minutes; 810 reads
                // "rain from 13:30".
                features["weather"] = today.Rain
                    ? (today.Start is long m ? $"rain from {m / 60:00}:{m % 60:00}" : "rain")
                    : (today.Cloudy ? "cloudy" : "sunny");
                // Lowercased with the invariant culture, so the text is the same on every device.
                features["weatherChoice"] = seasons.WeatherChoice.ToString().ToLowerInvariant();
                if (seasons.MonthChoice is int month)
                {
                    features["month"] = month;
                }
                features["shower"] = Round(seasons.Shower01);
                // Air keeps three decimals, not Round's two.
                features["air"] = Math.Round(seasons.Air, 3);
            }

            // The date the shown sky is taken at.
            if (sky.gameDay is double day)
            {
                // Subtracting the shown hour as a fraction of a day steps back to the sky's date.
                // A game day of 120.75 with hour 18 gives 120.75 − 0.75 = 120.
                features["sunMoonDate"] = SiteSeasons.DateText((long)Math.Round(day - shownHour / 24.0));
            }

            if (!string.IsNullOrEmpty(preset))
            {
                features["preset"] = preset;
            }
            // Cloud cover and both sky bodies are always written, whatever the seasons' state.
            features["cloudCover"] = Round(sky.cloudCover);

            features["sun"] = Place(sky.sun);
            JObject moon = Place(sky.moon);
            // Only the moon gets a phase; SkyWords reads it as a fraction of the cycle.
            moon["phase"] = Round(sky.phase);
            features["moon"] = moon;
            return features;
        }

        /// <summary>
        /// Azimuth is the atan2 of x over z, wrapped by Repeat into 0 to 360, and elevation is the
        /// arcsine of the normalised y. Clamp keeps Asin's input within -1 to 1. For example, (1,
        /// 0, 0) gives azimuth 90 and elevation 0.
        /// </summary>
        private static JObject Place(Vector3 toward)
        {
            return new JObject
            {
                ["azimuthDegrees"] = Round(Mathf.Repeat(Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, 360f)),
                ["elevationDegrees"] = Round(Mathf.Asin(Mathf.Clamp(toward.normalized.y, -1f, 1f)) * Mathf.Rad2Deg),
            };
        }

        /// <summary>
        /// Returns at most the last lines lines, reading no more than maxBytes from the end of the
        /// file. Non-positive limits and a missing file give an empty string, and any other failure
        /// gives a message instead of an exception.
        /// </summary>
        public static string LogTail(int lines = LogLines, int maxBytes = 262144)
        {
            if (lines <= 0 || maxBytes <= 0)
            {
                return "";
            }
            try
            {
                string path = Hud.LogPath;
                // A leading tilde is replaced by the Personal folder, dropping the first two
                // characters: the tilde and the separator after it.
                if (path.StartsWith("~"))
                {
                    path = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        path.Substring(2));
                }
                if (!File.Exists(path))
                {
                    return "";
                }
                // The share flags let the file open while it is still open elsewhere for writing
                // or deletion.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Reading starts maxBytes before the end, or at zero for a smaller file; a
                // 1,000,000-byte log with the default cap starts at byte 737,856.
                long start = Math.Max(0, stream.Length - maxBytes);
                stream.Seek(start, SeekOrigin.Begin);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                string[] all = reader.ReadToEnd().Split('\n');
                // A read that began mid-file starts with a partial line, so the minimum of 1
                // always drops that first piece. A trailing newline leaves an empty last piece,
                // which counts as one of the lines kept.
                int first = Math.Max(start > 0 ? 1 : 0, all.Length - lines);
                return string.Join("\n", all.Skip(first));
            }
            catch (Exception ex)
            {
                // The failure comes back as text, so the report still carries the reason in place
                // of the log.
                return "(The log could not be read: " + ex.Message + ")";
            }
        }

        // The email body: one line per fact the metadata holds, with its units
        // said — pixels for the window, the canvas and render size apart.
        public static List<string> Describe(JObject metadata, int logLines, IReadOnlyList<string> attachments)
        {
            // Lines follow a fixed order. Add drops any missing or null token, but interpolated
            // lines are always added, so a missing part prints blank; a missing server gives " ·
            // world".
            var lines = new List<string>();
            Add("Build", metadata["build"]?["identity"]);
            Add("Device", $"{metadata["platform"]}, {metadata["os"]}, {metadata["device"]}");
            Add("Graphics", $"{metadata["gpu"]} ({metadata["graphicsApi"]})");
            Add("Window", $"{metadata["screen"]?["width"]} × {metadata["screen"]?["height"]} pixels, {metadata["screen"]?["dpi"]} dpi");
            // The canvas line appears only when Collect found the fixed canvas active.
            if (metadata["canvas"] != null)
            {
                Add("Canvas and render size",
                    $"{metadata["canvas"]["width"]} × {metadata["canvas"]["height"]}, world {metadata["render"]?["width"]} × {metadata["render"]?["height"]}");
            }
            // The project's name is preferred and its id is used otherwise; with neither, the line
            // is skipped.
            Add("Project", metadata["siteName"] ?? metadata["site"]);
            Add("Server and world", $"{metadata["server"]} · {metadata["world"]}");
            // Flat turns the camera object into name-value pairs, nested viewZoom included.
            Add("Camera", metadata["camera"]);
            // An empty selection is passed as null, so no selected-hexes line appears.
            Add("Selected hexes", metadata["selectedHexes"] is JArray hexes && hexes.Count > 0 ? hexes : null);
            if (metadata["nearPlants"] is JObject near && NearPlantsWords(near) is string plants)
            {
                Add("Plants near camera", plants);
            }
            // Hour turns the stored hour into a 12-hour clock time.
            Add("Time of day", metadata["timeOfDay"] is { } hourValue ? Hour((double)hourValue) : null);
            Add("Sky", metadata["sky"] is JObject sky ? SkyWords(sky) : null);
            if (metadata["audio"] is JObject audio && AudioWords(audio) is string sound)
            {
                Add("Sound", sound);
            }
            // Expects fps to be an object with mean, lowest and worstFrameMs; any of these that is
            // missing prints blank.
            Add("Frame rate, last minute",
                metadata["fps"] is JObject fps
                    ? $"mean {fps["mean"]} FPS, lowest second {fps["lowest"]}, longest frame {fps["worstFrameMs"]} ms"
                    : null);
            // The device GPU's own timings, as reported.
            if (metadata["gpuWork"] is JValue gpu && gpu.Type == JTokenType.String)
            {
                // The GPU text goes in as-is, unlabelled, with a note of the window it covers.
                lines.Add(
                    gpu + " (the last 10 s in focus)"
                );
            }
            // The same timings split by part of the frame.
            if (metadata["gpuParts"] is JValue parts && parts.Type == JTokenType.String)
            {
                lines.Add((string)parts);
            }
            lines.Add($"Game log: the last {logLines} lines");
            // The size counts only paths that still exist, while the count includes every listed
            // path.
            lines.Add(attachments.Count == 0
                ? "Attachments: none"
                : $"Attachments: {attachments.Count} ({FeedbackPackage.Megabytes(attachments.Where(File.Exists).Sum(p => new FileInfo(p).Length))})");
            return lines;

            // Local helper that closes over lines. A C# null and a JSON null are both skipped.
            void Add(string label, JToken value)
            {
                if (value is null || value.Type == JTokenType.Null)
                {
                    return;
                }
                // Strings reach Add through JToken's implicit conversion, so plain text and JSON
                // facts share Flat's formatting.
                lines.Add(label + ": " + Flat(value));
            }
        }

        // The sky in words: the weather's date and kind, the sun's height and
        // the moon's phase.
        private static string SkyWords(JObject sky)
        {
            // Works like AudioWords: each fact found is appended in a fixed order, and null is
            // returned when none are found.
            var parts = new List<string>();
            if (sky["weatherDate"] is JValue date)
            {
                parts.Add((string)date);
            }
            if (sky["weather"] is JValue weather)
            {
                parts.Add((string)weather);
            }
            if (sky["sun"]?["elevationDegrees"] is JValue elevation)
            {
                // A negative elevation is reported as a positive depth, so -7.6 reads "sun 8°
                // below the horizon".
                parts.Add((double)elevation >= 0
                    ? $"sun {Math.Round((double)elevation)}° high"
                    : $"sun {Math.Round(-(double)elevation)}° below the horizon");
            }
            if (sky["moon"]?["phase"] is JValue phase)
            {
                // A phase of 0.25 reads "moon 25 % through its cycle".
                parts.Add($"moon {Math.Round((double)phase * 100)} % through its cycle");
            }
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }

        private static string Flat(JToken value)
        {
            // Scalars print with the invariant culture, so decimals always use a point. Arrays
            // join their items, and any other container is treated as an object whose pairs
            // flatten inline.
            if (value is not JValue scalar)
            {
                return value is JArray array
                    ? string.Join(", ", array.Select(Flat))
                    : string.Join(", ", ((JObject)value).Properties().Select(p => $"{p.Name} {Flat(p.Value)}"));
            }
            return Convert.ToString(scalar.Value, CultureInfo.InvariantCulture);
        }

        private static string Hour(double hour)
        {
            // Minutes are rounded and wrapped into one day: hour 13.5 gives 810 minutes and reads
            // 1:30 PM, while 24.0 wraps to 0 and reads 12:00 AM.
            int minutes = (int)Math.Round(hour * 60) % (24 * 60);
            // The fixed midnight base serves only to format the minutes as a clock time; its date
            // is never shown.
            var time = new DateTime(2000, 1, 1).AddMinutes(minutes);
            return time.ToString("h:mm tt", CultureInfo.InvariantCulture);
        }
    }
}

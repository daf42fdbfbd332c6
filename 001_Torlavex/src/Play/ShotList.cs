/*
 * Parses and checks a JSON shot list into ShotList, Shot and Step objects; any rejected input
 * returns null with a message naming the shot, the step and the rule broken. Parse walks the top
 * keys, then each shot's own keys, then hands every step to ParseStep. ParseStep picks the step's
 * single kind word, checks the extra keys against Modifiers and the name tables, and passes a
 * save's "mutate" object to Mutation.Parse. Saved picture names are tracked across the whole list
 * so no file is written twice. ForPhone builds a default list directly from Step objects without
 * going through Parse, and WithHex and WithPlant put a shot's cell or plant into an action before
 * it is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    /// <summary>
    /// One parsed shot list: named shots, each a layout and the steps taken in it,
    /// in order.
    /// </summary>
    public sealed class ShotList
    {
        /// <summary>The nearest a point or dog camera sits, in true metres.</summary>
        public const float NearestMetres = 0.5f;
        /// <summary>The farthest a point or dog camera sits, in true metres.</summary>
        public const float FarthestMetres = 2000f;
        /// <summary>The word in a sent action that stands for the shot's hex.</summary>
        public const string HexWord = "$hex";
        /// <summary>The word in a sent action that stands for the shot's plant.</summary>
        public const string PlantWord = "$plant";
        /// <summary>
        /// Shots in file order; Parse and ForPhone both give each shot an Index equal to its
        /// position here.
        /// </summary>
        public readonly List<Shot> Shots = new List<Shot>();

        /// <summary>The world-start features the run's authority starts with: at most
        /// one of <see cref="Features"/>.</summary>
        public readonly List<string> WorldFeatures = new List<string>();

        /// <summary>That the list holds a shot with a phone or tablet layout.</summary>
        public bool Touch => Shots.Any(s => !s.Desktop);

        /// <summary>
        /// Parse a shot list. On error the returned list is null and error says
        /// what was wrong and where.
        /// </summary>
        public static ShotList Parse(string json, out string error)
        {
            // The error stays null on success, so a caller can test either the returned list or
            // the error.
            error = null;
            JObject root;
            // A syntax error becomes the error text instead of being thrown to the caller.
            try { root = JObject.Parse(json); }
            catch (JsonException error2) { error = "not JSON: " + error2.Message; return null; }

            // Any top key other than these three stops the parse; "about" is accepted and never
            // read here, so it can carry notes for people.
            foreach (JProperty p in root.Properties())
                if (p.Name != "shots" && p.Name != "about" && p.Name != "features")
                { error = $"unknown key \"{p.Name}\" at the top; a shot list has \"shots\", \"features\" and, for its readers, \"about\""; return null; }

            // The "as" cast gives the same message for a missing "shots", a value that is not a
            // list and an empty list.
            JArray shots = root["shots"] as JArray;
            if (shots == null || shots.Count == 0) { error = "the file needs \"shots\": a list with at least one shot"; return null; }

            ShotList result = new ShotList();
            if (root["features"] != null)
            {
                // At most one feature, and each must be a string found in Features: ["tutorial"]
                // passes, ["tutorial", "progression"] fails on the count and [1] fails on the
                // type.
                JArray features = root["features"] as JArray;
                if (features == null
                    || features.Count > 1
                    || features.Any(f => f.Type != JTokenType.String || !Features.Contains((string)f)))
                { error = "\"features\" is a list of at most one of " + string.Join(", ", Features) + ": the world features the run's authority starts with"; return null; }
                result.WorldFeatures.AddRange(features.Select(f => (string)f));
            }
            // Holds layout-plus-name keys for every save in the whole list, not just one shot,
            // because two shots with the same layout would otherwise write the same picture file.
            HashSet<string> savesByName = new HashSet<string>();
            for (int i = 0; i < shots.Count; i++)
            {
                JObject raw = shots[i] as JObject;
                if (raw == null) { error = $"shot {i + 1} is not an object"; return null; }
                // A shot without a name gets one from its position, so the third unnamed shot is
                // called "shot-3"; the name appears in every error message for the shot.
                Shot shot = new Shot { Index = i, Name = (string)raw["name"] ?? $"shot-{i + 1}" };
                string shotName = $"shot {i + 1} \"{shot.Name}\"";
                foreach (JProperty p in raw.Properties())
                    if (!ShotKeys.Contains(p.Name))
                    { error = $"{shotName}: unknown key \"{p.Name}\"; a shot takes {string.Join(", ", ShotKeys)}"; return null; }
                shot.Layout = (string)raw["layout"];
                // Layout is required; any value but "desktop" is taken as a phone or tablet
                // profile name and is not checked against a list here.
                if (string.IsNullOrEmpty(shot.Layout)) { error = $"{shotName}: give \"layout\": a phone profile or \"desktop\""; return null; }
                // Giving either size opens this branch, so both must then be integer pixel counts
                // of at least 64; a desktop shot that gives neither keeps 1920 by 1080.
                if (raw["width"] != null || raw["height"] != null)
                {
                    if (!shot.Desktop) { error = $"{shotName}: \"width\" and \"height\" are for \"desktop\"; a phone profile has its own size"; return null; }
                    if (!Int(raw["width"], out shot.Width) || !Int(raw["height"], out shot.Height) || shot.Width < 64 || shot.Height < 64)
                    { error = $"{shotName}: give both \"width\" and \"height\" in pixels (64 or more)"; return null; }
                }
                shot.Site = (string)raw["site"];
                shot.Cell = (string)raw["cell"];
                JArray steps = raw["steps"] as JArray;
                if (steps == null || steps.Count == 0) { error = $"{shotName}: give \"steps\": a list with at least one step"; return null; }
                for (int s = 0; s < steps.Count; s++)
                {
                    // The step's own reason gets the shot, the step number and the step's compact
                    // JSON in front of it, so the message shows exactly what was written.
                    Step step = ParseStep(steps[s], s, out string why);
                    if (step == null) { error = $"{shotName}, step {s + 1} ({steps[s].ToString(Formatting.None)}): {why}"; return null; }
                    // The key matches the picture file name: if two shots with layout "phone" each
                    // save "menu", both map to phone-menu and the second one fails.
                    if (step.Kind == "save" && !savesByName.Add(shot.Layout + "-" + step.Value))
                    { error = $"{shotName}, {step}: the picture {shot.Layout}-{step.Value}.png is saved twice; give each save its own name"; return null; }
                    shot.Steps.Add(step);
                }
                result.Shots.Add(shot);
            }
            // Checked only once every shot is read, since desktop shots may come before or after
            // touch shots.
            if (result.Touch && result.Shots.Any(s => s.Desktop))
            { error = "the shots mix \"desktop\" with phone or tablet layouts; a run builds the desktop's interface or the touch interface, not both, so put the desktop shots in a list of their own"; return null; }
            return result;
        }

        /// <summary>
        /// Turns one step object into a Step, or returns null with why set; index is the step's
        /// position in its shot and is kept for the report.
        /// </summary>
        private static Step ParseStep(JToken token, int index, out string why)
        {
            why = null;
            if (!(token is JObject raw)) { why = "a step is an object, such as {\"state\": \"menu\"}"; return null; }
            // Only keys that are step kinds count here; other keys are left for the modifier check
            // below.
            List<string> kinds = raw.Properties().Select(p => p.Name).Where(n => Kinds.Contains(n)).ToList();
            // Zero kinds and two kinds both fail, so {"state": "menu", "save": "menu"} is refused
            // and must be written as two steps.
            if (kinds.Count != 1) { why = "a step has exactly one of " + string.Join(", ", Kinds); return null; }
            // Text keeps the step as written, which Step.ToString uses in error reports.
            Step step = new Step { Index = index, Kind = kinds[0], Text = raw.ToString(Formatting.None) };
            // Modifiers must have an entry for every word in Kinds, because it is indexed by the
            // kind here; only waitFor and send list "timeout", so a timeout on any other kind
            // fails at this check.
            foreach (JProperty p in raw.Properties())
                if (p.Name != step.Kind && !Modifiers[step.Kind].Contains(p.Name))
                { why = Modifiers[step.Kind].Length == 0 ? $"unknown key \"{p.Name}\"; a {step.Kind} step takes none" : $"unknown key \"{p.Name}\"; a {step.Kind} step takes {string.Join(", ", Modifiers[step.Kind])}"; return null; }
            JToken value = raw[step.Kind];
            // A timeout must be a finite number above 0; without one the Step keeps its default of
            // 60 seconds.
            if (raw["timeout"] != null)
                if (!Float(raw["timeout"], out step.Timeout) || step.Timeout <= 0) { why = "\"timeout\" is a number of seconds"; return null; }

            // Send is handled first and returns early because its value is an object, not the name
            // that every later kind needs.
            if (step.Kind == "send")
            {
                // An action the shot sends at the game: an object with its type;
                // the session gives it its id.
                if (!(value is JObject action) || action["type"]?.Type != JTokenType.String || string.IsNullOrEmpty((string)action["type"]))
                { why = "\"send\" is an action: an object with its \"type\", such as {\"type\": \"debug.grow\", \"cell\": \"$hex\"}"; return null; }
                // The id is added when the action is sent, so an id written in the file is
                // refused.
                if (action["id"] != null)
                { why = "a sent action has no \"id\": the session gives it one"; return null; }
                // The action object is kept as written, including any "$hex" and "$plant" words,
                // which WithHex and WithPlant fill in later.
                step.Action = action;
                step.Value = (string)action["type"];
                return step;
            }
            if (step.Kind == "hour")
            {
                // The hour goes into Number and may be a fraction: 0 and 23.5 pass, while 24 and
                // -1 are refused.
                if (!Float(value, out step.Number) || step.Number < 0 || step.Number >= 24)
                { why = "\"hour\" is a number from 0 to 24"; return null; }
                return step;
            }
            // Every remaining kind, including press and travel, needs a non-empty string value;
            // press and travel take nothing beyond this name.
            if (value?.Type != JTokenType.String || string.IsNullOrEmpty((string)value)) { why = $"\"{step.Kind}\" is a name"; return null; }
            step.Value = (string)value;
            switch (step.Kind)
            {
                case "state":
                    step.Row = (string)raw["row"];
                    // A row is kept only for the state globe-row-menu; on any other state it is an
                    // error, not ignored.
                    if (step.Row != null && step.Value != "globe-row-menu") { why = "\"row\" is for the state globe-row-menu"; return null; }
                    break;
                case "camera":
                    if (!Cameras.Contains(step.Value)) { why = $"\"camera\" is one of {string.Join(", ", Cameras)}"; return null; }
                    // The point camera fills both Point and View, and here View's first field
                    // holds metres, not the hex camera's zoom distance.
                    if (step.Value == "point")
                    {
                        // A camera at a chosen point and direction: the zoom is
                        // true metres from the point, and the height is the
                        // point's metres over its ground.
                        if (raw["distance"] != null)
                        { why = $"a point camera takes \"metres\", the true metres from the point; \"distance\" is the hex camera's zoom"; return null; }
                        // All five numbers are required; Float also refuses strings, so "x": "10"
                        // fails just as a missing x does.
                        if (!Float(raw["x"], out float x) || !Float(raw["z"], out float z)
                            || !Float(raw["metres"], out float metres) || !Float(raw["pitch"], out float pitch) || !Float(raw["yaw"], out float yaw))
                        { why = $"a point camera needs \"x\" and \"z\" (site metres, x east, z south), \"metres\" (true metres from the point), \"pitch\" and \"yaw\" (radians)"; return null; }
                        // The bounds are inclusive: metres 0.4 and 2500 fail, while 0.5 and 2000
                        // pass.
                        if (metres < NearestMetres || metres > FarthestMetres)
                        { why = $"\"metres\" is {NearestMetres} to {FarthestMetres}"; return null; }
                        // Height defaults to 0, which puts the point on its ground.
                        float height = 0f;
                        if (raw["height"] != null)
                        {
                            if (!Float(raw["height"], out height) || height < 0 || height > 100)
                            { why = "\"height\" is the point's metres over the ground, 0 to 100"; return null; }
                        }
                        step.Point = (x, z, height);
                        step.View = (metres, pitch, yaw);
                        break;
                    }
                    // The dog camera has no ground position of its own, so it sets View and
                    // DogHeight and leaves Point null.
                    if (step.Value == "dog")
                    {
                        // The same camera set on the first adopted dog: the
                        // zoom is true metres from the dog, and the height is
                        // metres over its feet.
                        if (raw["distance"] != null || raw["x"] != null || raw["z"] != null)
                        { why = "a dog camera takes \"metres\", \"pitch\" and \"yaw\": it stands on the first adopted dog"; return null; }
                        // Metres, pitch and yaw are all required; pitch and yaw are taken as
                        // given, with no range check.
                        if (!Float(raw["metres"], out float metres) || !Float(raw["pitch"], out float pitch) || !Float(raw["yaw"], out float yaw))
                        { why = "a dog camera needs \"metres\" (true metres from the dog), \"pitch\" and \"yaw\" (radians)"; return null; }
                        if (metres < NearestMetres || metres > FarthestMetres)
                        { why = $"\"metres\" is {NearestMetres} to {FarthestMetres}"; return null; }
                        float height = 0f;
                        if (raw["height"] != null)
                        {
                            if (!Float(raw["height"], out height) || height < 0 || height > 100)
                            { why = "\"height\" is the metres over the dog's feet, 0 to 100"; return null; }
                        }
                        // DogHeight stays 0 when "height" is absent.
                        step.DogHeight = height;
                        step.View = (metres, pitch, yaw);
                        break;
                    }
                    // Only the overview, hex and game cameras reach this line, and they accept
                    // none of the point and dog keys.
                    if (raw["x"] != null || raw["z"] != null || raw["metres"] != null || raw["height"] != null)
                    { why = "\"x\", \"z\", \"metres\" and \"height\" are for \"camera\": \"point\" (and \"metres\" and \"height\" for \"dog\")"; return null; }
                    // Any one of the three keys opens this branch, so a hex camera must then give
                    // all three; the distance is not range-checked here.
                    if (raw["distance"] != null || raw["pitch"] != null || raw["yaw"] != null)
                    {
                        if (step.Value != "hex") { why = "\"distance\", \"pitch\" and \"yaw\" are for \"camera\": \"hex\" (a point camera takes \"metres\", \"pitch\" and \"yaw\")"; return null; }
                        if (!Float(raw["distance"], out float distance) || !Float(raw["pitch"], out float pitch) || !Float(raw["yaw"], out float yaw))
                        { why = "give all three of \"distance\" (the zoom distance: metres only from 26 up), \"pitch\" and \"yaw\" (radians)"; return null; }
                        // An overview or game camera, or a hex camera with none of the three keys,
                        // leaves View null.
                        step.View = (distance, pitch, yaw);
                    }
                    break;
                case "key":
                    // The hold time shares Number with other kinds; it must be above 0 and at most
                    // 10, and stays 0 when not given.
                    if (raw["seconds"] != null)
                        if (!Float(raw["seconds"], out step.Number) || step.Number <= 0 || step.Number > 10) { why = "\"seconds\" is how long the key is held: above 0 and at most 10"; return null; }
                    if (raw["with"] != null)
                        if (raw["with"].Type != JTokenType.String || string.IsNullOrEmpty((string)raw["with"])) { why = "\"with\" is the name of a second key held with it, such as LeftShift"; return null; }
                    // With stays null when no second key is named.
                    step.With = (string)raw["with"];
                    break;
                case "click":
                    // An interface element tapped the way a player taps it.
                    if (!Clicks.Contains(step.Value)) { why = $"\"click\" is one of {string.Join(", ", Clicks)}"; return null; }
                    break;
                case "waitFor":
                    if (!Waits.Contains(step.Value)) { why = $"\"waitFor\" is one of {string.Join(", ", Waits)}"; return null; }
                    if (raw["optional"] != null)
                        if (raw["optional"].Type != JTokenType.Boolean) { why = "\"optional\" is true or false"; return null; }
                    // Optional defaults to false, so a timed-out wait stops the run unless the
                    // file says otherwise.
                    step.Optional = (bool?)raw["optional"] ?? false;
                    step.Name = (string)raw["name"];
                    // Each wait target takes only its own extra key: name for element, amount for
                    // cover, seconds for seconds and text for text; any of these given to another
                    // target is refused.
                    if (step.Value == "element" && string.IsNullOrEmpty(step.Name)) { why = "waitFor element needs \"name\": the element's name"; return null; }
                    if (step.Value != "element" && raw["name"] != null) { why = "\"name\" is for waitFor element"; return null; }
                    if (raw["amount"] != null && step.Value != "cover") { why = "\"amount\" is for waitFor cover"; return null; }
                    if (raw["seconds"] != null && step.Value != "seconds") { why = "\"seconds\" is for waitFor seconds"; return null; }
                    if (raw["text"] != null && step.Value != "text") { why = "\"text\" is for waitFor text"; return null; }
                    if (step.Value == "text")
                    {
                        if (raw["text"]?.Type != JTokenType.String || string.IsNullOrEmpty((string)raw["text"]))
                        { why = "waitFor text needs \"text\": the words to wait for"; return null; }
                        step.Phrase = (string)raw["text"];
                    }
                    if (step.Value == "cover")
                    {
                        // A cover wait without "amount" waits for a share of 0.55; ForPhone gives
                        // its cover waits the same number.
                        step.Number = 0.55f;
                        if (raw["amount"] != null)
                            if (!Float(raw["amount"], out step.Number) || step.Number <= 0 || step.Number > 1) { why = "\"amount\" is the cover's share, above 0 and at most 1"; return null; }
                    }
                    if (step.Value == "seconds")
                    {
                        // The wait's timeout is its seconds and one more.
                        if (!Float(raw["seconds"], out step.Number) || step.Number < 0) { why = "waitFor seconds needs \"seconds\": a number"; return null; }
                        // This replaces any "timeout" given on the step: seconds 5 gives a timeout
                        // of 6, and seconds 0 gives 1.
                        step.Timeout = step.Number + 1;
                    }
                    break;
                case "save":
                    // Names with a slash, backslash or space, or that start with a dot, are
                    // refused, so "a/b", "my pic" and ".hidden" all fail; the name becomes part of
                    // the layout-name.png file named in the duplicate check.
                    if (step.Value.IndexOfAny(new[] { '/', '\\', ' ' }) >= 0 || step.Value.StartsWith(".")) { why = "a picture name has no slash, space or leading dot"; return null; }
                    if (raw["shows"] != null)
                    {
                        if (raw["shows"].Type != JTokenType.String || string.IsNullOrEmpty((string)raw["shows"])) { why = "\"shows\" is an element's name"; return null; }
                        step.Shows = (string)raw["shows"];
                    }
                    // Mutation.Parse writes its own reason into why, so a failed mutate returns
                    // that reason unchanged.
                    if (raw["mutate"] != null)
                        if ((step.Mutate = Mutation.Parse(raw["mutate"], out why)) == null) return null;
                    // "stage" saves the world frame with no game interface over
                    // it, so it combines with neither "shows" nor "mutate".
                    if (raw["stage"] != null)
                    {
                        // Stage is read after shows and mutate so the check below can see whether
                        // either was given; "stage": false combines with anything.
                        if (raw["stage"].Type != JTokenType.Boolean) { why = "\"stage\" is true or false"; return null; }
                        step.Stage = (bool?)raw["stage"] ?? false;
                        if (step.Stage && (step.Shows != null || step.Mutate != null)) { why = "\"stage\" cannot combine with \"shows\" or \"mutate\""; return null; }
                    }
                    break;
                case "lab":
                    // The game's Character Lab: the stand to show, and how to
                    // pose, light and frame it.
                    if (!Labs.Contains(step.Value)) { why = $"\"lab\" is one of {string.Join(", ", Labs)}"; return null; }
                    // Member must be an integer from 1 to 999 and is only for the character stand;
                    // LabMember stays 0 when absent.
                    if (raw["member"] != null)
                    {
                        if (step.Value != "character") { why = "\"member\" is for lab character"; return null; }
                        if (!Int(raw["member"], out step.LabMember) || step.LabMember < 1 || step.LabMember > 999)
                        { why = "\"member\" is a Character Lab number from 1 to 999"; return null; }
                    }
                    // A breed is only for the dog stand and must be a non-empty string; LabBreed
                    // stays null otherwise.
                    if (raw["breed"] != null)
                    {
                        if (step.Value != "dog") { why = "\"breed\" is for lab dog"; return null; }
                        if (raw["breed"].Type != JTokenType.String || string.IsNullOrEmpty((string)raw["breed"]))
                        { why = "\"breed\" is a breed id"; return null; }
                        step.LabBreed = (string)raw["breed"];
                    }
                    // These four optional names apply to either stand; each one given must be a
                    // non-empty string, and the absent ones stay null.
                    foreach (string key in new[] { "motion", "preset", "lighting", "ground" })
                        if (raw[key] != null && (raw[key].Type != JTokenType.String || string.IsNullOrEmpty((string)raw[key])))
                        { why = $"\"{key}\" is a name"; return null; }
                    step.LabMotion = (string)raw["motion"];
                    step.LabPreset = (string)raw["preset"];
                    step.LabLighting = (string)raw["lighting"];
                    step.LabGround = (string)raw["ground"];
                    // Emote and blink apply only to the character stand; blink is a share from 0
                    // to 1.
                    if (raw["emote"] != null)
                    {
                        if (step.Value != "character") { why = "\"emote\" is for lab character"; return null; }
                        if (raw["emote"].Type != JTokenType.String || string.IsNullOrEmpty((string)raw["emote"]))
                        { why = "\"emote\" is a name"; return null; }
                        step.LabEmote = (string)raw["emote"];
                    }
                    if (raw["blink"] != null)
                    {
                        if (step.Value != "character") { why = "\"blink\" is for lab character"; return null; }
                        if (!Float(raw["blink"], out float blink) || blink < 0 || blink > 1)
                        { why = "\"blink\" is 0 to 1"; return null; }
                        step.LabBlink = blink;
                    }
                    // Settle is checked after motion is read because it needs a motion to run:
                    // "settle": 2 without "motion" fails.
                    if (raw["settle"] != null)
                    {
                        if (step.LabMotion == null) { why = "\"settle\" needs \"motion\""; return null; }
                        if (!Float(raw["settle"], out float settle) || settle < 0 || settle > 30)
                        { why = "\"settle\" is seconds from 0 to 30"; return null; }
                        step.LabSettle = settle;
                    }
                    // Lab yaw and pitch are in degrees, unlike the camera step's radians; yaw runs
                    // from -360 to 360 and pitch from -45 to 80.
                    if (raw["yaw"] != null)
                    {
                        if (!Float(raw["yaw"], out float yaw) || yaw < -360 || yaw > 360)
                        { why = "\"yaw\" is degrees from -360 to 360"; return null; }
                        step.LabYaw = yaw;
                    }
                    if (raw["pitch"] != null)
                    {
                        if (!Float(raw["pitch"], out float pitch) || pitch < -45 || pitch > 80)
                        { why = "\"pitch\" is degrees from -45 to 80"; return null; }
                        step.LabPitch = pitch;
                    }
                    // Distance runs from 0.25 to 10 metres and height from 0 to 3, both inclusive;
                    // the lab fields left unset stay null.
                    if (raw["distance"] != null)
                    {
                        if (!Float(raw["distance"], out float distance) || distance < 0.25f || distance > 10)
                        { why = "\"distance\" is metres from 0.25 to 10"; return null; }
                        step.LabDistance = distance;
                    }
                    if (raw["height"] != null)
                    {
                        if (!Float(raw["height"], out float height) || height < 0 || height > 3)
                        { why = "\"height\" is metres from 0 to 3"; return null; }
                        step.LabHeight = height;
                    }
                    break;
            }
            // Kinds without a case of their own, such as press and travel, return here with only
            // Index, Kind, Value and Text set.
            return step;
        }

        /// <summary>
        /// The action with every "$plant" word set to the plant. An action without
        /// the word comes back as it is; one with it comes back null when there is
        /// no plant.
        /// </summary>
        public static JObject WithPlant(JObject action, string plant)
        {
            // Scans every nested string value for an exact "$plant"; a string that only contains
            // the word, such as "x$plant", is not replaced.
            if (!action.Descendants().OfType<JValue>().Any(v => v.Type == JTokenType.String && (string)v.Value == PlantWord))
                return action;
            // When the word is present and no plant is known, null tells the caller the action
            // cannot be sent.
            if (plant == null)
                return null;
            // Only the copy is changed; an action without the word is returned as the same
            // instance, not a copy.
            JObject copy = (JObject)action.DeepClone();
            foreach (JValue word in copy.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String && (string)v.Value == PlantWord).ToList())
                word.Value = plant;
            return copy;
        }

        /// <summary>
        /// A copy of the action with every "$hex" word set to the hex; null when
        /// the action has the word and there is no hex.
        /// </summary>
        public static JObject WithHex(JObject action, string hex)
        {
            // Unlike WithPlant, this always clones, so the result is a new object even when the
            // action has no "$hex".
            JObject copy = (JObject)action.DeepClone();
            foreach (JValue word in copy.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String && (string)v.Value == HexWord).ToList())
            {
                // The null check is inside the loop, so a missing hex only matters when a word is
                // found; with no word and a null hex, the copy is returned.
                if (hex == null)
                    return null;
                word.Value = hex;
            }
            return copy;
        }

        /// <summary>
        /// Accepts only JSON numbers, integer or fractional, so the string "3" fails; a value too
        /// large for float becomes infinity and is refused, as is NaN.
        /// </summary>
        private static bool Float(JToken token, out float value)
        {
            value = 0f;
            if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer))
                return false;
            value = token.Value<float>();
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Accepts only JSON integers, so 64.0 is refused even though it is whole; Parse uses this
        /// for shot sizes and the lab member.
        /// </summary>
        private static bool Int(JToken token, out int value)
        {
            value = 0;
            if (token == null || token.Type != JTokenType.Integer)
                return false;
            value = token.Value<int>();
            return true;
        }

        /// <summary>
        /// One element's listed change: the element is found by an exact name, or
        /// by one style class with an index when the class doubles, and the listed
        /// fields are changed in place, or the element hidden. Colours are
        /// "#rrggbb" or "#rrggbbaa".
        /// </summary>
        public sealed class Mutation
        {
            /// <summary>
            /// Every key a mutate object may have; any key outside this list stops the parse.
            /// </summary>
            private static readonly string[] Keys = { "element", "class", "index", "width", "height", "x", "y", "text", "fontSize", "color", "background", "opacity", "hide", "family" };
            /// <summary>
            /// A hash followed by six or eight hex digits of either case; "#fff" with three digits
            /// fails.
            /// </summary>
            private static readonly System.Text.RegularExpressions.Regex ColourPattern = new System.Text.RegularExpressions.Regex(@"^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$");
            public string Element;    // a name
            public string Class;      // or a style class
            public int Index;         // when the class doubles
            public float? Width, Height, X, Y, FontSize, Opacity;
            public string Colour, Background, Text;
            public bool Hide;
            public string Family;     // required: the defect family it adds
            public JObject Spec;

            public static Mutation Parse(JToken token, out string why)
            {
                why = null;
                if (!(token is JObject spec))
                { why = "\"mutate\" is an object, such as {\"element\": \"frame-menu\", \"width\": 4, \"family\": \"sibling-size-mismatch\"}"; return null; }
                foreach (JProperty p in spec.Properties())
                    if (!Keys.Contains(p.Name))
                    { why = $"unknown key \"{p.Name}\" in \"mutate\"; it takes {string.Join(", ", Keys)}"; return null; }
                // Spec keeps the mutate object as written, next to the parsed fields.
                Mutation m = new Mutation { Spec = spec };
                // Str returns null for a missing or non-string value, so "element": 5 counts as
                // absent here.
                m.Element = Str(spec, "element");
                m.Class = Str(spec, "class");
                // Exactly one is required: giving both or neither fails.
                if ((m.Element == null) == (m.Class == null))
                { why = "\"mutate\" names its element by exactly one of \"element\" (a name) or \"class\" (a style class)"; return null; }
                if (spec["index"] != null)
                    if (spec["index"].Type != JTokenType.Integer || (int)spec["index"] < 0)
                    { why = "\"index\" in \"mutate\" is a whole number from 0"; return null; }
                // Index defaults to 0 and is accepted with an element name as well as with a
                // class.
                m.Index = spec["index"] != null ? (int)spec["index"] : 0;
                m.Family = Str(spec, "family");
                if (string.IsNullOrEmpty(m.Family))
                { why = "\"mutate\" needs \"family\": the defect family it adds, such as \"separator-height-mismatch\""; return null; }
                // The type checks run first, so Num's cast below only ever sees numbers.
                foreach (string key in new[] { "width", "height", "x", "y", "fontSize", "opacity" })
                    if (spec[key] != null && spec[key].Type != JTokenType.Integer && spec[key].Type != JTokenType.Float)
                    { why = $"\"{key}\" in \"mutate\" is a number"; return null; }
                m.Width = Num(spec, "width");
                m.Height = Num(spec, "height");
                m.X = Num(spec, "x");
                m.Y = Num(spec, "y");
                m.FontSize = Num(spec, "fontSize");
                m.Opacity = Num(spec, "opacity");
                m.Text = Str(spec, "text");
                if (spec["hide"] != null && spec["hide"].Type != JTokenType.Boolean)
                { why = "\"hide\" in \"mutate\" is true or false"; return null; }
                // "hide": false is the same as leaving hide out and counts as no change.
                m.Hide = spec["hide"] != null && (bool)spec["hide"];
                foreach (string key in new[] { "color", "background" })
                    if (spec[key] != null && (spec[key].Type != JTokenType.String || !ColourPattern.IsMatch((string)spec[key])))
                    { why = $"\"{key}\" in \"mutate\" is a colour, #RRGGBB or #RRGGBBAA"; return null; }
                m.Colour = Str(spec, "color");
                m.Background = Str(spec, "background");
                // At least one real change is required; family, element, class and index alone are
                // not enough, while hide true counts as a change.
                if (!m.Width.HasValue && !m.Height.HasValue && !m.X.HasValue && !m.Y.HasValue && !m.FontSize.HasValue && !m.Opacity.HasValue && m.Text == null && m.Colour == null && m.Background == null && !m.Hide)
                { why = "\"mutate\" changes nothing: give at least one of width, height, x, y, text, fontSize, color, background, opacity, hide"; return null; }
                return m;
            }

            private static string Str(JObject o, string key) => o[key]?.Type == JTokenType.String ? (string)o[key] : null;
            /// <summary>
            /// Null when the key is absent; Parse has already checked that any value present is a
            /// number.
            /// </summary>
            private static float? Num(JObject o, string key) => o[key] == null ? (float?)null : (float)o[key];

            /// <summary>
            /// An element prints as "#frame-menu", with "[2]" added only when its index is above 0;
            /// a class always shows its index, as in ".row[0]".
            /// </summary>
            public override string ToString() => Element != null ? "#" + Element + (Index > 0 ? $"[{Index}]" : "") : $".{Class}[{Index}]";
        }

        public sealed class Step
        {
            /// <summary>
            /// The step's position in its shot, counted from 0; ToString adds 1.
            /// </summary>
            public int Index;
            public string Kind;           // the key the step is written under
            public string Value;          // its value: a state, a site, an act id, a name...
            /// <summary>
            /// Number's meaning depends on Kind: the hour, a key's hold seconds, a cover share or a
            /// wait's seconds.
            /// </summary>
            public float Number;          // the hour, the duration, the thresholds
            public string Name;           // "waitFor element": the element's name
            public string Row;            // "state" globe-row-menu: its row
            public string Shows;          // "save": an element to reveal over the picture
            public Mutation Mutate;       // "save": one element's listed change
            public (float distance, float pitch, float yaw)? View;   // "camera": hex, or a point (metres)
            public (float x, float z, float height)? Point;          // "camera": the point's ground and height
            public float DogHeight;                                  // "camera": dog, metres over its feet
            /// <summary>
            /// 60 seconds unless a timeout is given; waitFor seconds sets it to its seconds plus
            /// one.
            /// </summary>
            public float Timeout = 60;    // "waitFor": how long before the run gives up on it
            public bool Optional;         // "waitFor": pass on timeout and carry on
            public JObject Action;        // "send": the full action object to transmit
            public string Phrase;         // "waitFor text": the words waited for
            public string With;            // "key": a second key held down with it
            public bool Stage;            // "save": the world frame with no interface over it
            public int LabMember;         // "lab": the Character Lab stand number
            public string LabBreed;      // "lab dog": the dog stand's breed
            public string LabMotion;      // "lab": the motion to start on
            public string LabPreset;      // "lab": the saved preset to show
            public float? LabSettle;      // "lab": seconds of motion before the grab
            public float? LabYaw;         // "lab": degrees
            public float? LabPitch;       // "lab": degrees
            public float? LabDistance;    // "lab": metres
            public float? LabHeight;      // "lab": metres
            public float? LabBlink;       // "lab": 0 to 1
            public string LabLighting;    // "lab": a lighting name
            public string LabGround;      // "lab": a ground name
            public string LabEmote;       // "lab": an emote to hold over the pose

            public override string ToString() => $"step {Index + 1} ({Text})";
            public string Text;           // the step as written, for the report
        }

        public sealed class Shot
        {
            public int Index;
            public string Name;
            public string Layout;         // a device profile's name, or "desktop"
            /// <summary>
            /// Only desktop shots may change these; Parse leaves them at these values for phone
            /// layouts.
            /// </summary>
            public int Width = 1920, Height = 1080;   // the desktop capture's size
            public string Site;
            public string Cell;
            public readonly List<Step> Steps = new List<Step>();
            /// <summary>
            /// Every other layout counts as touch for ShotList.Touch.
            /// </summary>
            public bool Desktop => Layout == "desktop";
            public override string ToString() => $"shot {Index + 1} \"{Name}\" ({Layout})";
        }

        /// <summary>
        /// A list standing on its own: one shot per device profile, which sets
        /// and saves each chosen site state and, with the globe, each globe state
        /// but the update notice, then travels and saves the travel's cover, its
        /// loading and the landed world.
        /// </summary>
        public static ShotList ForPhone(IEnumerable<string> profiles, IList<string> siteStates, ISet<string> only, bool globe, string cell)
        {
            ShotList list = new ShotList();
            foreach (string profile in profiles)
            {
                // Each profile becomes one shot named after it, with the given cell; Site stays
                // null.
                Shot shot = new Shot { Index = list.Shots.Count, Name = profile, Layout = profile, Cell = cell };
                // AddStep builds steps directly, so none of Parse's checks run; Text is joined
                // from strings for the report, and Timeout keeps its default of 60.
                void AddStep(string kind, string value)
                {
                    shot.Steps.Add(new Step
                    {
                        Index = shot.Steps.Count,
                        Kind = kind,
                        Value = value,
                        Number = kind == "waitFor" && value == "cover" ? 0.55f : 0f,
                        Text = "{\"" + kind + "\":\"" + value + "\"}",
                    });
                }
                // A null only means every state; otherwise just the listed states are set and
                // saved. For example, siteStates ["menu", "map"] with only {"map"} gives just a
                // state map step and a save map step.
                foreach (string state in siteStates)
                    if (only == null || only.Contains(state))
                    {
                        AddStep("state", state);
                        AddStep("save", state);
                    }
                // The globe part needs the globe flag and, when only is given, the word "globe" in
                // it.
                if (globe && (only == null || only.Contains("globe")))
                {
                    // Each globe state except the update notice is set and then saved under its
                    // own name.
                    foreach (string state in GlobeStates.Where(state => state != "globe-update-notice"))
                    {
                        AddStep("state", state);
                        AddStep("save", state);
                    }
                    // After the globe states, the shot travels, waits for the cover at the 0.55
                    // share, then for the cover picture and the landing, and saves a picture after
                    // each wait.
                    AddStep("travel", "pacific-flight");
                    AddStep("waitFor", "cover");
                    AddStep("save", "travel-cover");
                    AddStep("waitFor", "cover-picture");
                    // The cover-picture wait is the last step added, so this marks it optional: a
                    // timeout there does not stop the shot.
                    shot.Steps[shot.Steps.Count - 1].Optional = true;
                    AddStep("save", "travel-loading");
                    AddStep("waitFor", "landed");
                    AddStep("save", "travel-landed");
                }
                list.Shots.Add(shot);
            }
            return list;
        }

        /// <summary>The globe's states a phone list sets and saves.</summary>
        public static readonly string[] GlobeStates =
            { "globe-start", "globe-hawaii", "globe-picker", "globe-row-menu", "globe-tutorials", "globe-update-notice", "startup-loading" };

        public static readonly string[] NearStates =
            { "selected", "brush", "plant", "raze", "species-picker", "picked", "hold-hex", "hold-plant", "move", "fence-ghost", "hud-fence-ghost" };

        /// <summary>
        /// The step words ParseStep looks for; each one needs a Modifiers entry.
        /// </summary>
        public static readonly string[] Kinds = { "state", "press", "travel", "camera", "hour", "waitFor", "save", "send", "key", "click", "lab" };

        /// <summary>The stands a lab step may show.</summary>
        public static readonly string[] Labs = { "character", "dog" };

        /// <summary>The interface elements a click step may name.</summary>
        public static readonly string[] Clicks = { "dog" };

        /// <summary>waitFor's targets: the travel cover, its picture, the world
        /// landed after a travel, a named element, a number of seconds, or some
        /// words shown.</summary>
        public static readonly string[] Waits = { "cover", "cover-picture", "landed", "element", "seconds", "text" };

        /// <summary>The cameras a step may set. Point is placed by ground
        /// coordinates rather than a hex; dog is the same camera set on the
        /// first adopted dog.</summary>
        public static readonly string[] Cameras = { "overview", "hex", "point", "game", "dog" };

        /// <summary>
        /// The only names "features" may hold, checked in Parse.
        /// </summary>
        public static readonly string[] Features = { "tutorial", "progression" };

        /// <summary>
        /// For each kind, the extra keys its step may carry besides the kind word; an empty list
        /// means the step is the kind word alone.
        /// </summary>
        private static readonly Dictionary<string, string[]> Modifiers = new Dictionary<string, string[]>
        {
            ["state"] = new[] { "row" },
            ["press"] = new string[0], ["travel"] = new string[0],
            ["camera"] = new[] { "distance", "pitch", "yaw", "x", "z", "metres", "height" },
            ["hour"] = new string[0],
            ["waitFor"] = new[] { "name", "amount", "seconds", "text", "timeout", "optional" },
            ["save"] = new[] { "shows", "mutate", "stage" },
            ["send"] = new[] { "timeout" },
            ["key"] = new[] { "seconds", "with" },
            ["click"] = new string[0],
            ["lab"] = new[] { "member", "breed", "motion", "settle", "preset", "yaw", "pitch", "distance", "height", "lighting", "ground", "emote", "blink" },
        };

        /// <summary>
        /// The only keys a shot object may have; Parse stops at any other key.
        /// </summary>
        private static readonly string[] ShotKeys = { "name", "layout", "width", "height", "site", "cell", "steps" };
        public ShotList() { }
    }
}

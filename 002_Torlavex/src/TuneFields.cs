/*
 * Lets the -tune launch argument overwrite static fields marked [Tune] before the game's scenes
 * start. Reflection gathers the marked fields from the game assemblies (Marked). Tunable keeps
 * those that Refusal accepts, under their nested names. Read turns the argument text into typed
 * changes through Parse and collects every error on the way. ApplyAtStart applies the changes only
 * when there are no errors, logging each new value beside its built one in Format's text, which
 * Parse reads back; otherwise it logs every name and quits the built player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Torlavex
{
    /// Marks the constants -tune may change. Only these, so the flag cannot reach anything else
    /// and a typed name is looked up in a list of names that exist.
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    [UnityEngine.Scripting.PreserveAttribute]
    public sealed class TuneAttribute : Attribute { }

    /// -tune NAME=VALUE[,NAME=VALUE…]: tuning values read at start up.
    ///
    /// Only static fields marked [Tune] that are neither const nor readonly can be changed.
    /// Nothing is saved anywhere: to keep a value it is edited into the source.
    ///
    /// A bad flag logs every tunable name with its built value and, outside the Editor, quits
    /// with BadFlagExit.
    public static class TuneFields
    {
        public const string Flag = "-tune";
        public const int BadFlagExit = 64;

        /// <summary>
        /// These are the types that both Parse and Format handle; Refusal refuses any other field
        /// type.
        /// </summary>
        public static bool Supported(Type type) =>
            type == typeof(int) || type == typeof(float) || type == typeof(double)
            || type == typeof(bool) || type == typeof(Color) || type == typeof(Color32)
            || type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4)
            || type.IsEnum;

        /// <summary>
        /// Short C# names for the primitives and the type's own name otherwise, as shown in the
        /// messages and the names list.
        /// </summary>
        public static string TypeName(Type type)
        {
            if (type == typeof(int)) return "int";
            if (type == typeof(float)) return "float";
            if (type == typeof(double)) return "double";
            if (type == typeof(bool)) return "bool";
            return type.Name;
        }

        /// The field's name after the names of its type and of every type around that one, such
        /// as Outer.Inner.Field.
        public static string NameOf(FieldInfo field)
        {
            string name = field.Name;
            // Declaring types are added outward, so a field Speed in Inner nested in Outer becomes
            // Outer.Inner.Speed; the namespace is left out.
            for (Type declaring = field.DeclaringType; declaring != null; declaring = declaring.DeclaringType)
            {
                name = declaring.Name + "." + name;
            }
            return name;
        }

        public static IEnumerable<Assembly> GameAssemblies() => AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly =>
            {
                string name = assembly.GetName().Name;
                // Only assemblies whose names start with Torlavex are searched. Editor, test and
                // Spikes assemblies are left out even when their names match.
                return name.StartsWith("Torlavex", StringComparison.Ordinal)
                    && !name.Contains(".Editor") && !name.Contains(".Tests") && !name.Contains(".Spikes");
            });

        public static IEnumerable<FieldInfo> Marked(IEnumerable<Assembly> assemblies)
        {
            // Instance fields are gathered too so that Refusal can name them. DeclaredOnly yields
            // each field from the type that declares it.
            const BindingFlags all = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var assembly in assemblies)
            {
                Type[] types;
                // When some types fail to load, the ones that did load are still searched instead
                // of the whole assembly being skipped.
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    foreach (var field in type.GetFields(all))
                    {
                        if (field.IsDefined(typeof(TuneAttribute), inherit: false))
                        {
                            yield return field;
                        }
                    }
                }
            }
        }

        /// Why a marked field is not tunable, or null when it is.
        public static string Refusal(FieldInfo field)
        {
            // The checks run in this order, and the first one that matches gives the reason.
            if (!field.IsStatic) return "it is not static";
            if (field.IsLiteral) return "it is const (its value is copied into the code that reads it)";
            if (field.IsInitOnly) return "it is readonly";
            // An open generic field has no single storage to set, so it is refused.
            if (field.FieldType.ContainsGenericParameters || field.DeclaringType.ContainsGenericParameters)
            {
                return "its type is generic";
            }
            if (!Supported(field.FieldType))
            {
                return $"-tune cannot read a {TypeName(field.FieldType)}";
            }
            return null;
        }

        /// Key is the exact name the argument must use; two fields cannot share one.
        public static SortedDictionary<string, FieldInfo> Tunable(IEnumerable<FieldInfo> marked)
        {
            // Ordinal, sorted keys make the names list in error messages come out in a stable
            // order.
            var fields = new SortedDictionary<string, FieldInfo>(StringComparer.Ordinal);
            foreach (var field in marked)
            {
                // Refused fields are dropped without a message here. A later field with the same
                // name replaces the earlier one in the map.
                if (Refusal(field) == null) fields[NameOf(field)] = field;
            }
            return fields;
        }

        /// <summary>
        /// Returns null and sets why to the expected form when the text does not parse. Every
        /// success is a non-null boxed value, which is what lets Read treat null as failure.
        /// </summary>
        public static object Parse(Type type, string text, out string why)
        {
            why = null;
            // The text is trimmed, so spaces around a value are allowed, as in Speed= 2.
            text = (text ?? "").Trim();
            if (type == typeof(int))
            {
                // NumberStyles.Integer allows a leading sign: "-3" parses, but "3.0" does not.
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return value;
                why = "an int, such as 30";
            }
            else if (type == typeof(float))
            {
                // NaN and infinity parse but are then refused.
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    && !float.IsNaN(value) && !float.IsInfinity(value)) return value;
                why = "a number, such as 0.85";
            }
            else if (type == typeof(double))
            {
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    && !double.IsNaN(value) && !double.IsInfinity(value)) return value;
                why = "a number, such as 0.85";
            }
            else if (type == typeof(bool))
            {
                // Only lowercase true and false match; True is refused.
                if (text == "true") return true;
                if (text == "false") return false;
                why = "true or false";
            }
            else if (type == typeof(Color) || type == typeof(Color32))
            {
                // TryColour yields a Color32, which is converted when the field is a Color, so
                // both types accept the same text.
                if (TryColour(text, out var colour)) return type == typeof(Color32) ? colour : (Color)colour;
                why = "a colour as #rrggbb or #rrggbbaa, such as #7ce85a";
            }
            else if (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4))
            {
                // A slash rather than a comma, because the flag is already comma-separated.
                int count = type == typeof(Vector2) ? 2 : type == typeof(Vector3) ? 3 : 4;
                // The number of parts must match exactly. "1/2" fits a Vector2 but not a Vector3,
                // and "0.5/1/-2" gives Vector3(0.5, 1, -2).
                string[] parts = text.Split('/');
                var components = new float[4];
                bool ok = parts.Length == count;
                for (int i = 0; ok && i < count; i++)
                {
                    ok = float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out components[i])
                        && !float.IsNaN(components[i]) && !float.IsInfinity(components[i]);
                }
                if (ok)
                {
                    switch (count)
                    {
                        case 3: return new Vector3(components[0], components[1], components[2]);
                        case 2: return new Vector2(components[0], components[1]);
                        default: return new Vector4(components[0], components[1], components[2], components[3]);
                    }
                }
                // The example is cut to count numbers, so a Vector2 shows 0.5/1.
                why = $"{count} numbers joined by /, such as {string.Join("/", new[] { "0.5", "1", "-2", "0" }.Take(count))}";
            }
            else if (type.IsEnum)
            {
                string[] names = Enum.GetNames(type);
                // Names must match exactly, case and all. Numeric values are not accepted, because
                // only the names are looked up.
                if (Array.IndexOf(names, text) >= 0) return Enum.Parse(type, text);
                why = "one of " + string.Join(", ", names);
            }
            else
            {
                why = $"a value -tune cannot read ({type.Name})";
            }
            return null;
        }

        static bool TryColour(string text, out Color32 colour)
        {
            colour = default;
            // Only #rrggbb or #rrggbbaa pass: a length of 7 or 9 with a leading #.
            if ((text.Length != 7 && text.Length != 9) || text[0] != '#')
            {
                return false;
            }
            // Alpha starts at 255, so the six-digit form gives an opaque colour.
            var bytes = new byte[] { 0, 0, 0, 255 };
            // (Length - 1) / 2 reads 3 or 4 bytes, so #7ce85a gives (124, 232, 90, 255).
            for (int i = 0; i < (text.Length - 1) / 2; i++)
            {
                if (!byte.TryParse(text.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out bytes[i])) return false;
            }
            colour = new Color32(bytes[0], bytes[1], bytes[2], bytes[3]);
            return true;
        }

        /// Shortest text that parses back to the same value, so a logged current value can be
        /// pasted straight into -tune.
        public static string Format(object value) => value switch
        {
            float v => v.ToString("R", CultureInfo.InvariantCulture),
            double v => v.ToString("R", CultureInfo.InvariantCulture),
            bool v => v ? "true" : "false",
            Color col => Hex(col),
            Color32 col => Hex(col),
            Vector2 v => string.Join("/", new[] { v.x, v.y }.Select(x => Format(x))),
            Vector3 v => string.Join("/", new[] { v.x, v.y, v.z }.Select(x => Format(x))),
            Vector4 v => string.Join("/", new[] { v.x, v.y, v.z, v.w }.Select(x => Format(x))),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "null",
        };

        /// <summary>
        /// Alpha is written only when it is not 255, mirroring TryColour's default, so an opaque
        /// colour round-trips as #rrggbb. A Color reaches here converted to Color32, so its
        /// channels are rounded to bytes.
        /// </summary>
        static string Hex(Color32 c) =>
            c.a == 255 ? $"#{c.r:x2}{c.g:x2}{c.b:x2}" : $"#{c.r:x2}{c.g:x2}{c.b:x2}{c.a:x2}";

        /// changes is empty when spec is; when errors is empty the changes are valid. Pure —
        /// reads nothing from the launch arguments, writes nothing — so the whole grammar is
        /// checkable without a device.
        public static List<(string name, FieldInfo field, object value)> Read(
            string spec, IReadOnlyDictionary<string, FieldInfo> fields, List<string> errors)
        {
            // Changes come only from parts without errors; the caller checks errors before
            // applying any of them.
            var changes = new List<(string, FieldInfo, object)>();
            // A value starting with - is taken as another flag, so it counts as missing.
            if (string.IsNullOrWhiteSpace(spec) || spec.StartsWith("-", StringComparison.Ordinal))
            {
                errors.Add("-tune needs NAME=VALUE[,NAME=VALUE…] after it");
                return changes;
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Commas split the spec, so a doubled comma gives an empty part, which is reported
            // rather than skipped.
            foreach (string part in spec.Split(','))
            {
                int equals = part.IndexOf('=');
                // A part with = at position 0 has no name and is reported like a part with no = at
                // all. The name is trimmed, so Speed =2 finds Speed.
                string name = equals > 0 ? part.Substring(0, equals).Trim() : "";
                // An = at the very end means an empty value, which is refused here rather than in
                // Parse.
                if (equals <= 0 || equals == part.Length - 1)
                {
                    errors.Add($"\"{part}\" is not NAME=VALUE");
                    continue;
                }
                if (!fields.TryGetValue(name, out var field))
                {
                    errors.Add($"{name} is no [Tune] field");
                    continue;
                }
                // The error falls on the second mention, after the name was found to exist:
                // Speed=2,Speed=3 reports Speed is given twice.
                if (!seen.Add(name))
                {
                    errors.Add($"{name} is given twice");
                    continue;
                }
                object value = Parse(field.FieldType, part.Substring(equals + 1), out var why);
                if (value == null)
                {
                    // The message shows the value as it was typed, untrimmed.
                    errors.Add($"{name}={part.Substring(equals + 1)} is not {why}");
                    continue;
                }
                changes.Add((name, field, value));
            }
            return changes;
        }

        /// All tunable names with their built values, for the bad-flag line.
        public static string Names(IReadOnlyDictionary<string, FieldInfo> fields)
        {
            if (fields.Count == 0) return "(none)";
            // Each name is listed with its type and its current value in Format's text, ready to
            // paste back into -tune.
            return string.Join(", ", fields.Select(f => $"{f.Key} ({TypeName(f.Value.FieldType)}, {Format(Get(f.Value))})"));
        }

        /// A static's value can be set by the class's own static constructor on first access; run
        /// it now so the value read as "built" is the built program's.
        static object Get(FieldInfo field)
        {
            // RunClassConstructor runs the static constructor at most once, so calling it on every
            // Get is harmless, and any value the constructor assigns is in place before the read.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(field.DeclaringType.TypeHandle);
            return field.GetValue(null);
        }

        public static List<string> Apply(IEnumerable<(string name, FieldInfo field, object value)> changes)
        {
            var report = new List<string>();
            foreach (var (name, field, value) in changes)
            {
                // The built value is read before the write, so the report shows both the old and
                // the new value.
                object built = Get(field);
                field.SetValue(null, value);
                report.Add($"-tune: {name} = {Format(value)} (built {Format(built)})");
            }
            return report;
        }

        /// Everywhere but on phones the flag is applied as early as Unity allows, at subsystem
        /// registration.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ApplyEarly()
        {
            // Application.isMobilePlatform picks exactly one of ApplyEarly and ApplyOnPhones, so
            // the flag is never applied twice.
            if (!Application.isMobilePlatform) ApplyAtStart();
        }

        /// On phones the flag is applied before the first scene loads, so every Awake already
        /// sees the tuned values.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplyOnPhones()
        {
            if (Application.isMobilePlatform) ApplyAtStart();
        }

        static void ApplyAtStart()
        {
            // Without the flag nothing is scanned, so an ordinary start pays no reflection cost.
            if (!LaunchArguments.Has(Flag)) return;
            // The scan over every game assembly runs here, once per start with the flag.
            var fields = Tunable(Marked(GameAssemblies()));
            var errors = new List<string>();
            var changes = Read(LaunchArguments.Value(Flag), fields, errors);
            // All or nothing: a single bad part leaves every field at its built value.
            if (errors.Count > 0)
            {
                Debug.LogError($"-tune: {string.Join("; ", errors)}. Nothing was changed. The names: {Names(fields)}.");
                // Outside the Editor the player quits with BadFlagExit. In the Editor only the
                // error is logged, and play goes on.
                if (!Application.isEditor) Application.Quit(BadFlagExit);
                return;
            }
            foreach (string line in Apply(changes)) Debug.Log(line);
        }
    }
}

/*
 * Estimates managed memory by walking object graphs from four kinds of roots in turn: the
 * session's sync object, the site's fields, static fields of the game's assemblies, and game
 * behaviours in the scene. Every walk shares one identity set, so an object reachable from several
 * roots is charged only to the first root that reaches it. The order of the phases in Log
 * therefore decides who owns shared data. Sizes are estimates from field types: 8 bytes per
 * reference, primitive widths for values, and fixed headers for objects, strings and arrays.
 * Reflection results are cached per type in static dictionaries that outlive a single log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Torlavex.UI;
using UnityEngine;

namespace Torlavex
{
    /// <summary>Walks the references from known places to estimate the managed memory they hold.</summary>
    public static class MemoryRoots
    {
        /// <summary>No more objects than this are visited in one log.</summary>
        const int MaxObjects = 30_000_000;
        /// <summary>
        /// True when the game was launched with -memoryRoots.
        /// </summary>
        public static bool Requested => LaunchArguments.Has("-memoryRoots");

        /// <summary>
        /// Instance fields per type, filled by Fields and never cleared.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        /// <summary>
        /// Estimated byte size per value type, filled by SizeOf; reference types are not stored
        /// because they always count 8.
        /// </summary>
        static readonly Dictionary<Type, long> elementSize = new();

        /// <summary>
        /// Gathers the instance fields of the type and of each base type, one level at a time with
        /// DeclaredOnly so that private fields of base classes are included. It stops at object,
        /// MonoBehaviour or ScriptableObject, so Unity's own base members are never walked.
        /// </summary>
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly));
            return fieldCache[type] = list.ToArray();
        }

        /// <summary>
        /// Estimated size of a field or element of this type: 8 for any reference, the primitive
        /// width for primitives, and for a struct the sum of its fields with no padding, at least
        /// 1. A struct of a byte and an int gives 1 + 4 = 5.
        /// </summary>
        static long SizeOf(Type type)
        {
            if (!type.IsValueType) return 8;
            if (elementSize.TryGetValue(type, out var cachedSize)) return cachedSize;
            if (type.IsPrimitive)
                return elementSize[type] = Type.GetTypeCode(type) switch
                {
                    TypeCode.Boolean or TypeCode.Byte or TypeCode.SByte => 1,
                    TypeCode.Char or TypeCode.Int16 or TypeCode.UInt16 => 2,
                    TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Single => 4,
                    _ => 8,
                };
            long size = 0;
            foreach (var field in Fields(type)) size += SizeOf(field.FieldType);
            return elementSize[type] = Math.Max(1, size);
        }

        /// <summary>
        /// Types whose values hold no references to follow; their size is counted but they are
        /// never walked into. Walk still pushes a string it reaches, to count its characters.
        /// </summary>
        static bool Leaf(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsPointer;

        /// <summary>
        /// Compares by reference and identity hash, so objects that override Equals, such as two
        /// equal strings, each count once as themselves.
        /// </summary>
        sealed class Identity : IEqualityComparer<object>
        {
            public bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        /// <summary>Does not follow <see cref="System.Type"/> instances or other reflection members,
        /// which are held once per type by reflection machinery rather than by the structure itself.</summary>
        static (long bytes, long count) Walk(object root, HashSet<object> seen, Dictionary<Type, (long Bytes, long Count)> byType = null)
        {
            // Iterative depth-first walk over an explicit stack, so long chains cannot overflow
            // the call stack. Returns the estimated bytes and object count for everything newly
            // reached from root; objects already in seen add nothing.
            long bytes = 0, lastBytes = 0, count = 0;
            Type lastType = null;
            var stack = new Stack<object>();
            // Charges the bytes added since lastBytes to lastType. It runs as each object is
            // popped and once after the loop, so every object's bytes reach its own type one step
            // later.
            void Count()
            {
                if (byType == null || lastType == null) return;
                byType.TryGetValue(lastType, out var entry);
                byType[lastType] = (entry.Bytes + bytes - lastBytes, entry.Count + 1);
            }
            void Enqueue(object value)
            {
                if (value == null || value is Pointer) return;
                // Assets: a UnityEngine.Object that is not a MonoBehaviour or ScriptableObject
                // is not scanned for references.
                if (value is UnityEngine.Object && value is not MonoBehaviour && value is not ScriptableObject) return;
                if (value is System.Type or System.Reflection.MemberInfo) return;
                // Stops adding once seen holds MaxObjects, so a huge graph ends with an undercount
                // rather than running on; a failed Add means this or an earlier walk already
                // counted the object.
                if (seen.Count < MaxObjects && seen.Add(value)) stack.Push(value);
            }
            Enqueue(root);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                count++;
                var type = current.GetType();
                Count();
                lastType = type;
                lastBytes = bytes;

                // String estimate: 26 bytes plus 2 per char, so a three-char string counts 32.
                if (current is string s) { bytes += 26 + 2L * s.Length; continue; }
                if (current is Array array)
                {
                    var elementType = type.GetElementType();
                    // Array estimate: 32 bytes plus length times element size, so a float[1000]
                    // counts 32 + 4000 = 4032 bytes.
                    bytes += 32 + array.LongLength * SizeOf(elementType);
                    // One scan of the elements, through each one's reference fields: reflecting once per element
                    // repeats the reflection (and its boxing of every value type element) for nothing,
                    // and an array can be as long as a heightmap or a way's polyline.
                    if (elementType == null || (Leaf(elementType) && elementType != typeof(string))) continue;
                    // Each reference element is pushed; null ones are dropped by Enqueue.
                    if (!elementType.IsValueType) foreach (var element in array) Enqueue(element);
                    else
                    {
                        // Only the struct's reference-typed fields are read; structs nested inside
                        // the element are not followed.
                        var fields = Fields(elementType).Where(f => !Leaf(f.FieldType) && !f.FieldType.IsValueType).ToArray();
                        if (fields.Length == 0) continue; // a value type with no nested object fields
                        // Fields that throw on read are skipped silently.
                        foreach (var element in array) foreach (var field in fields) try { Enqueue(field.GetValue(element)); } catch (Exception) { }
                    }
                    continue;
                }
                // Delegates count a flat 64 bytes and their targets are not followed.
                if (current is System.Delegate) { bytes += 64; continue; }
                // Plain object: a 16-byte header plus each field's estimated size; reference
                // fields count 8 here, and their targets are pushed to be counted on their own.
                bytes += 16;
                foreach (var field in Fields(type))
                {
                    bytes += SizeOf(field.FieldType);
                    if (Leaf(field.FieldType) && field.FieldType != typeof(string)) continue;
                    object value;
                    try { value = field.GetValue(current); } catch (Exception) { continue; }
                    // GetValue boxes a struct field; only its direct reference fields are
                    // followed, one level deep.
                    if (field.FieldType.IsValueType)
                    {
                        if (value != null) foreach (var sub in Fields(field.FieldType))
                                if (!Leaf(sub.FieldType) && !sub.FieldType.IsValueType)
                                    try { Enqueue(sub.GetValue(value)); } catch (Exception) { }
                    }
                    else Enqueue(value);
                }
            }
            // Charges the last popped object, which no later pop would.
            Count();
            return (bytes, count);
        }

        static int Depth
        {
            // Levels of named fields under the site. It defaults to 1, and a given value is
            // clamped to 1..6, so -memoryRootsDepth 10 gives 6.
            get { return int.TryParse(LaunchArguments.Value("-memoryRootsDepth"), out var depth) ? Mathf.Clamp(depth, 1, 6) : 1; }
        }
        /// <summary>
        /// Turns an auto-property backing field name such as &lt;Ground&gt;k__BackingField into
        /// Ground.
        /// </summary>
        static string Name(FieldInfo field) { return field.Name.Replace("<", "").Replace(">k__BackingField", ""); }

        public static void Log(string label, object site)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // One seen set for all four phases: an object is charged to the first root that
            // reaches it, so the phase order below decides who is blamed for shared data.
            var seen = new HashSet<object>(new Identity());
            var results = new List<(string Name, long Bytes, long Count)>();

            // 1. Who the snapshot and its tile maps belong to (tiling settings and per-chunk slices).
            var sync = (site as SiteBootstrap)?.Session?.Client?.Sync;
            if (sync != null) foreach (var field in Fields(sync.GetType()))
                    if (!Leaf(field.FieldType))
                    {
                        object value;
                        try { value = field.GetValue(sync); } catch (Exception) { continue; }
                        var (bytes, count) = Walk(value, seen);
                        // Only roots over 1 MiB (1 << 20 bytes) are listed; smaller ones still
                        // mark their objects as seen.
                        if (bytes > 1 << 20) results.Add(("sync." + field.Name, bytes, count));
                    }

            // 2. The site: its named fields, down to -memoryRootsDepth levels, so direct holdings carry names.
            if (site != null)
            {
                // Fields whose names contain an earlier entry are expanded first and so claim
                // shared objects first. Fields matching no entry go last, kept in declaration
                // order by the stable OrderBy: a field named GroundCache sorts at 3, one named
                // grid at 9.
                var order = new[] { "Session", "Controller", "View", "Ground", "Vegetation", "Living", "Canopies", "Site", "Infrastructure" };
                foreach (var field in Fields(site.GetType()).Where(f => !Leaf(f.FieldType))
                    .OrderBy(f => { var i = Array.FindIndex(order, o => f.Name.Contains(o)); return i < 0 ? order.Length : i; }).ToArray())
                {
                    object value;
                    try { value = field.GetValue(site); } catch (Exception) { continue; }
                    if (value == null || (value is UnityEngine.Object && value is not MonoBehaviour && value is not ScriptableObject)) continue;
                    Expand("site." + Name(field), value, Depth, label, site, ref seen, ref results);
                }
            }

            // 3. Statics: caches, pools and settings the site does not reach.
            foreach (var type in new[] { typeof(MemoryRoots).Assembly, typeof(Hud).Assembly }.SelectMany(assembly => assembly.GetTypes()))
            {
                // Open generic types have no readable static fields.
                if (type.ContainsGenericParameters) continue;
                FieldInfo[] fields;
                try { fields = type.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly); } catch (Exception) { continue; }
                foreach (var field in fields)
                {
                    // Constants have no storage to read.
                    if (Leaf(field.FieldType) || field.IsLiteral) continue;
                    object value;
                    try { value = field.GetValue(null); } catch (Exception) { continue; }
                    var (bytes, count) = Walk(value, seen);
                    if (bytes > 1 << 20) results.Add(("static " + type.Name + "." + field.Name, bytes, count));
                }
            }

            // 4. Scene behaviours anywhere.
            foreach (var behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Destroyed behaviours compare equal to null; only types in a Torlavex namespace
                // are walked.
                if (behaviour == null || behaviour.GetType().Namespace?.StartsWith("Torlavex") != true) continue;
                var (bytes, count) = Walk(behaviour, seen);
                if (bytes > 1 << 20) results.Add(("scene " + behaviour.GetType().Name + " " + behaviour.name, bytes, count));
            }

            results.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            // The total sums only the listed roots, so objects under roots below the 1 MiB cut are
            // left out of it, though seen.Count includes them.
            var total = results.Sum(r => r.Bytes);
            // Shows 60 roots when names go deeper than one level, else 30.
            UnityEngine.Debug.Log($"Memory roots {label}: {total / 1048576.0:0} MB estimated in {seen.Count} objects ({sw.Elapsed.TotalSeconds:0.0} s). Largest: " +
                              string.Join("; ", results.Take(Depth > 1 ? 60 : 30).Select(r => $"{r.Name} {r.Bytes / 1048576.0:0.0} MB ({r.Count} objects)")));
        }

        /// <summary>Names the reference fields of an object down to the given depth, then walks what is left of it; the one named by -memoryRootsTypes is also broken down by type.</summary>
        static void Expand(string name, object value, int depth, string label, object site, ref HashSet<object> seen, ref List<(string Name, long Bytes, long Count)> results)
        {
            // Assets are not expanded, by the same rule Walk applies.
            if (value == null || (value is UnityEngine.Object && value is not MonoBehaviour && value is not ScriptableObject)) return;
            // Descends by field only into plain objects; arrays, collections and delegates are
            // walked whole. Adding to seen here keeps a cycle of fields from being expanded twice.
            var expanded = depth > 0 && !Leaf(value.GetType()) && value is not Array && value is not System.Collections.IEnumerable && value is not System.Delegate && seen.Add(value);
            if (expanded)
                foreach (var field in Fields(value.GetType()))
                    if (!Leaf(field.FieldType))
                    {
                        object child;
                        try { child = field.GetValue(value); } catch (Exception) { continue; }
                        // Fields pointing back at the site are skipped, so expansion does not
                        // restart from the top.
                        if (child != site) Expand(name + "." + Name(field), child, depth - 1, label, site, ref seen, ref results);
                    }
            // Only the root whose full dotted name equals -memoryRootsTypes, such as site.Ground,
            // gets a per-type breakdown.
            var byType = name == TypesOf ? new Dictionary<Type, (long Bytes, long Count)>() : null;
            if (expanded) seen.Remove(value);
            var (bytes, count) = Walk(value, seen, byType);
            // Roots that add no new bytes are not listed.
            if (bytes > 0) results.Add((name, bytes, count));
            if (byType != null) UnityEngine.Debug.Log($"Memory roots {label}, types under {name}: " + string.Join("; ", byType.OrderByDescending(e => e.Value.Bytes)
                .Take(20).Select(e => $"{e.Key.Name} {e.Value.Bytes / 1048576.0:0.0} MB ({e.Value.Count})")));
        }

        /// <summary>
        /// Read once when the class is first used; null when the argument is absent, and no root
        /// name equals null.
        /// </summary>
        static readonly string TypesOf = LaunchArguments.Value("-memoryRootsTypes");
    }
}

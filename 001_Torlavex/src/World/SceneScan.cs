/*
 * Collects every component of one type across the loaded scenes, and during play the
 * DontDestroyOnLoad scene, by walking each root's hierarchy and then the samples of registered
 * bulk containers. Register and Unregister keep a static container list, and Components prunes it
 * of destroyed roots before each scan. The surviving roots become a skip list that the recursive
 * Visit checks at every node. The walk and the sample search share one scratch list. A scan over
 * 300 ms logs a one-time timing line for that type, naming the roots that contributed most.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Torlavex.World
{
    /// <summary>
    /// Finds the scene's components of a given type, active and inactive, by walking each loaded scene's transform
    /// trees. A root covered by a bulk container is skipped, and the container's samples are searched in its place. A
    /// container registers itself, and one whose Root is destroyed is dropped at the next scan.
    ///
    /// A result's only order is the walk order, which changes when the scene is rebuilt. Use it to look up an object's own
    /// state, not to walk a level in the objects' order.
    /// </summary>
    public static class SceneScan
    {
        /// <summary>
        /// A bulk container: its Root, which the walk skips, and its samples, which are searched instead.
        /// </summary>
        public interface IBulk
        {
            /// <summary>
            /// Compared by reference against each walked transform. A destroyed Root reads as null
            /// under Unity's equality, and its container is pruned at the next scan.
            /// </summary>
            Transform Root { get; }
            /// <summary>
            /// Appends to the shared list. Each GameObject given is searched with its children,
            /// inactive ones included, and destroyed entries are skipped.
            /// </summary>
            void AddSamples(List<GameObject> into);
        }

        /// <summary>
        /// A fresh list of the scene's components of type T, active and inactive, in any loaded scene. Bulk containers are
        /// registered; roots they don't cover are walked.
        /// </summary>
        public static List<T> Components<T>() where T : Component
        {
            var result = new List<T>();
            // Pruned first, so a destroyed root never enters the skip list and no destroyed
            // container is asked for samples.
            bulks.RemoveAll(bulk => bulk.Root == null);
            var skipped = new List<Transform>(bulks.Count);
            foreach (var bulk in bulks) skipped.Add(bulk.Root);
            // A scratch list reused by every GetComponents call in the walk and in the sample
            // loop, so its contents are copied into result at once.
            var found = new List<T>();
            var roots = new List<GameObject>();
            var stopwatch = Stopwatch.StartNew();
            // The walked roots, by name, with the components each added, for the slow-scan line below.
            var walked = new List<(string Name, int Added)>();
            foreach (var scene in Scenes())
            {
                // A scene that isn't valid or loaded is skipped before its roots are read.
                if (!scene.IsValid() || !scene.isLoaded) continue;
                scene.GetRootGameObjects(roots);
                foreach (var root in roots)
                {
                    var before = result.Count;
                    Visit(root.transform);
                    // Each root's share is the growth of result, which feeds the slow-scan
                    // ranking.
                    walked.Add((root.name, result.Count - before));
                }
            }
            var walkSeconds = stopwatch.Elapsed.TotalMilliseconds;
            var samples = new List<GameObject>();
            foreach (var bulk in bulks) bulk.AddSamples(samples);
            var fromBulks = result.Count;
            foreach (var sample in samples)
            {
                if (sample == null) continue;
                sample.GetComponentsInChildren(true, found);
                result.AddRange(found);
            }
            // HashSet.Add returns false for a type already logged, and it is reached only once the
            // 300 ms threshold is passed, so a fast scan doesn't use up the type's one log.
            if (stopwatch.Elapsed.TotalMilliseconds > 300 && slowLogged.Add(typeof(T)))
            {
                // Once per type, with the roots that added the most.
                walked.Sort((a, b) => b.Added.CompareTo(a.Added));
                UnityEngine.Debug.Log($"Scene scan: {result.Count} {typeof(T).Name} components in {stopwatch.Elapsed.TotalMilliseconds:0} ms (the scene's roots {walkSeconds:0} ms; " +
                                      $"{samples.Count} samples of {bulks.Count} containers, {result.Count - fromBulks} components); most under " +
                                      string.Join(", ", walked.GetRange(0, Math.Min(6, walked.Count)).ConvertAll(w => $"{w.Name} {w.Added}")) + ".");
            }

            // Inactive transforms included. A container's root is skipped; a node with one nested below it is searched per
            // transform, down to the container.
            void Visit(Transform node)
            {
                // Example: a container is rooted at B, under scene root A. Visit(A) finds B below
                // it, takes only A's own components and recurses; Visit(B) returns at once, while
                // A's other children are taken whole.
                var nested = false;
                foreach (var root in skipped)
                {
                    // Equality is tested before IsChildOf because IsChildOf is also true for the
                    // node itself.
                    if (root == node) return;
                    if (root.IsChildOf(node)) nested = true;
                }
                if (!nested)
                {
                    // With no container below, one call takes the whole subtree, inactive objects
                    // included.
                    node.GetComponentsInChildren(true, found);
                    result.AddRange(found);
                    return;
                }
                node.GetComponents(found);
                result.AddRange(found);
                for (var child = 0; child < node.childCount; child++) Visit(node.GetChild(child));
            }

            return result;
        }

        /// <summary>
        /// The loaded scenes, plus, while the game runs, the DontDestroyOnLoad scene.
        /// </summary>
        static IEnumerable<Scene> Scenes()
        {
            for (var i = 0; i < SceneManager.sceneCount; i++) yield return SceneManager.GetSceneAt(i);

            // The DontDestroyOnLoad scene isn't among the loaded scenes; a probe moved into it finds it.
            if (!Application.isPlaying) yield break;
            // During play, each scan creates and destroys this probe only to read the scene it was
            // moved into.
            var probe = new GameObject("scene scan probe");
            UnityEngine.Object.DontDestroyOnLoad(probe);
            var persisted = probe.scene;
            // Destroyed before the scene is yielded, so the probe itself never shows up in the
            // walk.
            UnityEngine.Object.DestroyImmediate(probe);
            yield return persisted;
        }

        /// <summary>
        /// Containers, in registration order.
        /// </summary>
        static readonly List<IBulk> bulks = new List<IBulk>();

        public static void Register(IBulk bulk)
        {
            // Null and a second registration of the same container are ignored, so each
            // container's samples are searched once per scan.
            if (bulk == null || bulks.Contains(bulk)) return;
            bulks.Add(bulk);
        }

        public static void Unregister(IBulk bulk)
        {
            bulks.Remove(bulk);
        }

        /// <summary>
        /// Types the slow-scan line has reported, so it's logged once per type.
        /// </summary>
        static readonly HashSet<Type> slowLogged = new HashSet<Type>();
    }
}

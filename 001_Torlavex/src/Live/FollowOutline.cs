/*
 * Outlines one followed object by giving each of its skinned mesh renderers two copies that share
 * its bones, one with the mark material and one with the green hidden material. Show rebuilds when
 * the target changes or has been destroyed. Each call then copies enabled state and blend-shape
 * weights onto the copies and keeps the main camera's depth texture on. Build also adds the copies
 * to every LODGroup so they switch along with their sources, and stores the original LOD arrays.
 * Clear restores those arrays, destroys the copies and puts back the camera's depth setting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Live {
	// The green outline around the followed animal, drawn by skinned copies of its renderers.
	public static class FollowOutline {
		public const string ShaderResource = "Outline/FollowOutline";
		public static readonly Color Green = new Color(0.25f, 1f, 0.3f, 1f);
		/// <summary>
		/// Both queues sit just below Unity's transparent queue of 3000, so the mark copies draw
		/// before the hidden copies.
		/// </summary>
		const int MarkQueue = 2990;
		const int HiddenQueue = 2991;
		static GameObject target;
		static Material mark;
		static Material hidden;
		static bool reported;
		public static GameObject ReviewTarget;
		/// <summary>
		/// Unity's overloaded comparison makes a destroyed target read as null here, so callers
		/// never receive a dead object.
		/// </summary>
		public static GameObject Target { get { return target != null ? target : null; } }
		
		public static bool IsCopy(Renderer renderer) {
			foreach ((SkinnedMeshRenderer _, SkinnedMeshRenderer copy) in copies)
				if (copy == renderer) return true;
			return false;
		}
		
		public static int CopyCount { get { return copies.Count; } }

		// The camera that draws the world asks the pipeline for its depth texture while the
		// outline is on, so the asking stops when the outline does.
		static UniversalAdditionalCameraData depthCamera;
		static bool depthBefore;

		public static void Show(GameObject root, float tolerance) {
			// The object cast tests the raw reference: a destroyed target still holds one but
			// compares equal to null, so a rebuild happens even when root is that same destroyed
			// object.
			if (root != target || ((object)target != null && target == null)) {
				Clear();
				if (root != null) Build(root);
			}
			if (target == null) return;
			KeepDepthTexture(true);
			if (mark != null) {
				mark.SetFloat("_Tolerance", tolerance);
				hidden.SetFloat("_Tolerance", tolerance);
			}
			foreach ((SkinnedMeshRenderer renderer, SkinnedMeshRenderer copy) in copies) {
				if (renderer == null || copy == null) continue;
				copy.enabled = renderer.enabled;
				Mesh mesh = renderer.sharedMesh;
				// Weights are copied on every call, counting down from blendShapeCount - 1; with
				// no mesh the loop starts at -1 and does nothing.
				for (int weight = mesh != null ? mesh.blendShapeCount - 1 : -1; weight >= 0; weight--)
					copy.SetBlendShapeWeight(weight, renderer.GetBlendShapeWeight(weight));
			}
		}

		public static void Clear() {
			foreach ((LODGroup group, LOD[] lods) in groups) {
				if (group != null) group.SetLODs(lods);
			}
			groups.Clear();
			foreach ((SkinnedMeshRenderer _, SkinnedMeshRenderer copy) in copies) {
				if (copy != null) {
					// Destroy is deferred and is not allowed outside play mode, so the editor path
					// destroys immediately.
					if (Application.isPlaying) UnityEngine.Object.Destroy(copy.gameObject);
					else UnityEngine.Object.DestroyImmediate(copy.gameObject);
				}
			}
			copies.Clear();
			target = null;
			KeepDepthTexture(false);
		}

		static void KeepDepthTexture(bool keep) {
			if (keep) {
				// When a camera is already held, the first saved value stays, so repeated Show
				// calls never overwrite depthBefore with true.
				if (depthCamera != null) return;
				Camera main = Camera.main;
				if ((object)main == null) return;
				depthCamera = main.GetUniversalAdditionalCameraData();
				depthBefore = depthCamera.requiresDepthTexture;
				depthCamera.requiresDepthTexture = true;
			} else if (depthCamera != null) {
				depthCamera.requiresDepthTexture = depthBefore;
				depthCamera = null;
			}
		}

		static readonly List<(SkinnedMeshRenderer renderer, SkinnedMeshRenderer copy)> copies
			= new List<(SkinnedMeshRenderer, SkinnedMeshRenderer)>();

		static void Build(GameObject root) {
			if (mark == null) {
				Shader shader = Resources.Load<Shader>(ShaderResource);
				if (shader == null || !shader.isSupported) {
					// The error is logged only once. Because this returns before target is set,
					// Show stops early on every later call.
					if (!reported) Debug.LogError(
						"Follow outline: the shader Resources/" + ShaderResource + " is missing or not supported on this GPU; "
						+ "the followed animal gets no outline.");
					reported = true;
					return;
				}
				mark = new Material(shader) { name = "Follow outline mark", renderQueue = MarkQueue };
				// Each material has the other's pass disabled, so mark draws only SRPDefaultUnlit
				// and hidden draws only UniversalForward.
				mark.SetShaderPassEnabled("UniversalForward", false);
				hidden = new Material(shader) { name = "Follow outline", renderQueue = HiddenQueue };
				hidden.SetShaderPassEnabled("SRPDefaultUnlit", false);
				hidden.SetColor("_Color", Green);
			}
			target = root;
			// Each renderer's copies, both passes, so the LODGroup swap (below) keeps them
			// together as a set.
			Dictionary<Renderer, Renderer[]> pairsOf = new Dictionary<Renderer, Renderer[]>();
			foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
				// Renderers skipped here get no copies and stay out of pairsOf, so the LOD sets
				// leave them unchanged.
				if (renderer.sharedMesh == null) continue;
				if (renderer.name.StartsWith("BridgeFur", StringComparison.Ordinal)) continue;
				Renderer[] pair = new Renderer[] { Copy(renderer, mark), Copy(renderer, hidden) };
				pairsOf[renderer] = pair;
			}
			foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true)) {
				LOD[] lods = group.GetLODs();
				LOD[] doubled = new LOD[lods.Length];
				for (int i = 0; i < lods.Length; i++) {
					List<Renderer> set = new List<Renderer>(lods[i].renderers);
					foreach (Renderer renderer in lods[i].renderers) {
						if (renderer != null && pairsOf.TryGetValue(renderer, out Renderer[] pair))
							set.AddRange(pair);
					}
					// Each level keeps its own renderers and gains the pair for each copied one,
					// so a level with one copied renderer grows from one entry to three.
					doubled[i] = new LOD(lods[i].screenRelativeTransitionHeight, set.ToArray()) {
						fadeTransitionWidth = lods[i].fadeTransitionWidth
					};
				}
				// The original array is stored before the swap so Clear can put it back.
				groups.Add((group, lods));
				group.SetLODs(doubled);
			}
		}

		static readonly List<(LODGroup group, LOD[] lods)> groups = new List<(LODGroup, LOD[])>();

		static SkinnedMeshRenderer Copy(SkinnedMeshRenderer source, Material material) {
			GameObject holder = new GameObject(source.name + " follow outline") {
				layer = FollowPortrait.WorldLayer(source.gameObject)
			};
			Transform t = holder.transform;
			// The copy takes the same parent and local transform as its source, and it is posed by
			// the shared bones and root bone.
			t.SetParent(source.transform.parent, false);
			t.localPosition = source.transform.localPosition;
			t.localRotation = source.transform.localRotation;
			t.localScale = source.transform.localScale;
			SkinnedMeshRenderer copy = holder.AddComponent<SkinnedMeshRenderer>();
			copy.sharedMesh = source.sharedMesh;
			copy.bones = source.bones;
			copy.rootBone = source.rootBone;
			copy.quality = source.quality;
			copy.updateWhenOffscreen = source.updateWhenOffscreen;
			// Copying localBounds makes the copy cull the same way as its source.
			copy.localBounds = source.localBounds;
			Material[] materials = new Material[source.sharedMesh.subMeshCount];
			// Every submesh gets the outline material, so no part of the mesh draws with its usual
			// look.
			for (int i = 0; i < materials.Length; i++) materials[i] = material;
			copy.sharedMaterials = materials;
			// Shadows, motion vectors and probes are turned off, so the copy adds nothing beyond
			// the outline pass.
			copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			copy.receiveShadows = false;
			copy.skinnedMotionVectors = false;
			copy.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
			copy.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			copy.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
			// Recording the copy here lets Show keep it in step and Clear destroy it.
			copies.Add((source, copy));
			return copy;
		}
	}
}

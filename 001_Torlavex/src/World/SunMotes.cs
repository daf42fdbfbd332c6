/*
 * Attach hangs a hidden, stopped particle system and its own material under the bootstrap, and
 * returns null when -motes off is given or the shader is missing. Each LateUpdate works out a
 * target strength from sun elevation, camera distance and dryness, and eases toward it by one unit
 * per FadeSeconds of unscaled time. At zero the system is stopped and cleared. Above zero the
 * emitter is set just ahead of the camera and the strength is passed to the shader. If the eye
 * moves more than 7 m from where the specks were last started, Refill drops the specks left
 * behind.
 */
using System.Collections.Generic;
using Torlavex.Play;
using UnityEngine;

namespace Torlavex.World {
	// Dust specks drifting in the sunlight close to the eye: 64 on a computer, 28 on a phone. They
	// show with the sun low, the camera near the ground and a dry sky, and come on and go off over
	// a second and a half. -motes off turns them off.
	//
	// How: a particle system that sits on the camera does the work. A cone volume streams from a
	// point 0.8 m ahead; each speck drifts with a little turbulence and fades in, holds and fades
	// out over its 7 to 12 second life.
	public sealed class SunMotes : MonoBehaviour {
		/// <summary>
		/// Count also sets the emission rate in Build: 64 specks over the 9.5 s mean life is about
		/// 6.7 a second, so the live total hovers near the maxParticles cap.
		/// </summary>
		public const int Count = 64;
		public const int CountMobile = 28;

		// Start 0.8 m ahead of the eye.
		public const float NearMeters = 0.8f;
		// Passed to the shader as _Reach.
		public const float ReachMeters = 7f;
		// Full strength with the camera closer than this, gone from that far out.
		public const float FullBelowDistance = 40f;
		/// <summary>
		/// Smooth is called with these two reversed (60 to 40), so 50 m gives t = 0.5 and a factor
		/// of 0.5.
		/// </summary>
		public const float GoneAtDistance = 60f;
		// Full strength with the sun below this elevation, gone from that high up.
		public const float FullBelowElevation = 20f;
		/// <summary>
		/// Used the same reversed way: a sun at 25° gives 0.5, and anything at 30° or higher gives
		/// 0.
		/// </summary>
		public const float GoneAtElevation = 30f;
		public const float LifeMin = 7f;
		public const float LifeMax = 12f;
		// Peak brightness, HDR.
		public const float Brightness = 2f;
		// Seconds to fade in or out as one is wanted.
		public const float FadeSeconds = 1.5f;
		// The random start of the effect for test runs.
		public const uint Seed = 958;

		// For the test harness: hides them.
		public static bool Hidden;

		// "-motes off".
		public static bool Off {
			// Only the exact, case-sensitive value off counts; any other value leaves the motes
			// on.
			get { return LaunchArguments.Value("-motes") == "off"; }
		}

		// Seeded so the effect is the same every run of a test or capture.
		static bool FixedSeed {
			get {
				return PlayerSelfTest.Requested || PlayerCapture.Requested || GraphicsTestCapture.Requested || WindowScreenshot.Requested;
			}
		}

		public float Strength { get { return strength; } }
		/// <summary>
		/// Zero before Build has made the system.
		/// </summary>
		public int SpecksForTest { get { return system != null ? system.particleCount : 0; } }

		SiteBootstrap bootstrap;
		ParticleSystem system;
		ParticleSystemRenderer view;
		ParticleSystem.ShapeModule shape;
		Material material;
		float strength;
		/// <summary>
		/// Start at 0, so the first running frame always shapes the cone.
		/// </summary>
		float shapeFov;
		float shapeAspect;
		/// <summary>
		/// True from the frame the system is started until strength falls to zero, so Play and Stop
		/// run once per change rather than every frame.
		/// </summary>
		bool running;
		bool shownLogged;
		// What the strength depends on, sent to the console every 5 s with -motesLog.
		static readonly bool LogFactors = LaunchArguments.Has("-motesLog");
		/// <summary>
		/// The factors from the last Target call, kept only for the logs; Target can return before
		/// setting them, so a log may show older values.
		/// </summary>
		float lastElevation, lastDistance, lastDry = 1;
		/// <summary>
		/// -1 makes sure the first positive strength reaches the material.
		/// </summary>
		float shownStrength = -1, nextLog;

		// Where the eye was when they were last started or refilled.
		Vector3 startedAt;
		/// <summary>
		/// Reused across refills so no array is allocated per jump.
		/// </summary>
		ParticleSystem.Particle[] specks;

		static readonly Color Warm = new Color(1.0f, 0.86f, 0.64f, 1f);
		static readonly int StrengthId = Shader.PropertyToID("_Strength");
		static readonly int ReachId = Shader.PropertyToID("_Reach");

		public static SunMotes Attach(SiteBootstrap bootstrap) {
			if (Off) {
				Debug.Log("Sun motes: off (-motes off).");
				return null;
			}
			Shader shader = Resources.Load<Shader>("Motes/SunMotes");
			if (shader == null) {
				Debug.LogError("Sun motes: no shader (Resources/Motes/SunMotes.shader); no motes.");
				return null;
			}
			var go = new GameObject("Sun motes");
			go.transform.SetParent(bootstrap.transform, false);
			var motes = go.AddComponent<SunMotes>();
			motes.bootstrap = bootstrap;
			// This count becomes maxParticles and drives the emission rate.
			int count = QualityTier.Mobile ? CountMobile : Count;
			motes.Build(shader, count);
			Debug.Log(string.Format(
				"Sun motes: on, up to {0} specks ({1} tier) with the sun below {2:0}° and the camera under {3:0} m; -motes off turns them off.",
				count, QualityTier.Current, GoneAtElevation, GoneAtDistance));
			return motes;
		}

		void Build(Shader shader, int count) {
			system = gameObject.AddComponent<ParticleSystem>();
			// Stopped and cleared at once; only LateUpdate starts it, once strength rises above
			// zero.
			system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			// The seed is changed while the system is stopped, before the first Play.
			if (FixedSeed) {
				system.useAutoRandomSeed = false;
				system.randomSeed = Seed;
			}
			var main = system.main;
			main.loop = true;
			// Duration matches the longest life, so the prewarm simulates one full life span and
			// starting ages are spread across it.
			main.duration = LifeMax;
			// Prewarmed, so there is no building up.
			main.prewarm = true;
			main.playOnAwake = false;
			main.startLifetime = new ParticleSystem.MinMaxCurve(LifeMin, LifeMax);
			// They drift by their velocity over lifetime only.
			main.startSpeed = 0;
			main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.020f);
			main.startColor = Warm;
			main.maxParticles = count;
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			main.gravityModifier = 0;
			main.scalingMode = ParticleSystemScalingMode.Shape;
			// One in and one out over the average life.
			var emission = system.emission;
			emission.rateOverTime = count / ((LifeMin + LifeMax) / 2f);
			// Aimed with the eye (LateUpdate).
			shape = system.shape;
			shape.shapeType = ParticleSystemShapeType.ConeVolume;
			// 0.8 m ahead plus a 6.2 m cone reaches 7 m, the same as ReachMeters.
			shape.length = 6.2f;

			var velocity = system.velocityOverLifetime;
			velocity.enabled = true;
			velocity.space = ParticleSystemSimulationSpace.World;
			velocity.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.04f);
			// Vertical drift leans upward (-0.01 to 0.03 m/s), while horizontal drift is about ±5
			// cm/s.
			velocity.y = new ParticleSystem.MinMaxCurve(-0.01f, 0.03f);
			velocity.z = new ParticleSystem.MinMaxCurve(-0.05f, 0.04f);
			var noise = system.noise;
			noise.enabled = true;
			noise.quality = ParticleSystemNoiseQuality.Low;
			noise.strength = 0.05f;
			noise.frequency = 0.3f;
			noise.scrollSpeed = 0.06f;
			noise.damping = true;
			// Fade in over the first quarter of the life, hold, and fade out over the last 30%.
			var color = system.colorOverLifetime;
			color.enabled = true;
			var fade = new Gradient();
			fade.SetKeys(
				new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
				new[] {
					new GradientAlphaKey(0f, 0f),
					new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f),
					new GradientAlphaKey(0f, 1f) });
			color.color = fade;

			view = GetComponent<ParticleSystemRenderer>();
			view.renderMode = ParticleSystemRenderMode.Billboard;
			view.sortMode = ParticleSystemSortMode.None;
			view.minParticleSize = 0.0018f;
			view.maxParticleSize = 0.008f;
			view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			view.receiveShadows = false;
			view.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			view.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
			// Only what the shader reads.
			view.SetActiveVertexStreams(new List<ParticleSystemVertexStream> {
				ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color,
				ParticleSystemVertexStream.UV, ParticleSystemVertexStream.StableRandomX });
			material = new Material(shader) { name = "Sun motes" };
			material.SetFloat(ReachId, ReachMeters);
			material.SetFloat(StrengthId, 0f);
			view.sharedMaterial = material;
			// Kept off until LateUpdate first starts the system.
			view.enabled = false;
		}

		/// <summary>
		/// Smoothstep over the clamped ratio. It also works with from above to: Smooth(30, 20, 25)
		/// gives t = 0.5 and returns 0.5.
		/// </summary>
		static float Smooth(float from, float to, float x) {
			float t = Mathf.Clamp01((x - from) / (to - from));
			return t * t * (3 - 2 * t);
		}

		/// <summary>
		/// Returns 0 when any needed object is missing or the site isn't active. Otherwise it
		/// returns the product of the sun, distance and dryness factors.
		/// </summary>
		float Target(Camera camera) {
			var lights = bootstrap.Lighting;
			var controller = bootstrap.CameraController;
			if (lights == null || controller == null || camera == null) return 0;
			var playing = bootstrap.Controller;
			if (playing == null || !playing.SiteActive) return 0;

			float elevation = lastElevation = lights.State.sunElevation;
			lastDistance = controller.Distance;
			// Rises from 0 at -1° to 1 at 3°, holds, then falls to 0 by 30°. For example, a 1° sun
			// gives 0.5 and a 10° sun gives 1.
			float byTemperature = Smooth(-1f, 3f, elevation) * Smooth(GoneAtElevation, FullBelowElevation, elevation);
			if (byTemperature <= 0f) return 0f;
			float byView = Smooth(GoneAtDistance, FullBelowDistance, controller.Distance);
			// Fewer in a shower and under a thick sky.
			var seasons = lights.Seasons;
			// For example, a 0.5 shower under 0.5 cover gives 0.5 × 0.7 = 0.35.
			float byDry = seasons != null && seasons.Live
				? (1f - seasons.Shower01) * (1f - 0.6f * seasons.Cover01)
				: 1f;
			lastDry = byDry;
			return byTemperature * byView * byDry;
		}

		void LateUpdate() {
			var camera = Camera.main;
			float target = Target(camera);
			// Unscaled time, so going fully on or off takes 1.5 s even when the game is paused or
			// slowed.
			strength = Mathf.MoveTowards(strength, target, Time.unscaledDeltaTime / FadeSeconds);
			if (LogFactors && Time.unscaledTime >= nextLog) {
				nextLog = Time.unscaledTime + 5f;
				Debug.Log(string.Format(
					"Sun motes: strength {0:0.00} (target {1:0.00}), sun {2:0.0}°, camera {3:0} m, dry {4:0.00}, {5} specks.",
					strength, target, lastElevation, lastDistance, lastDry, SpecksForTest));
			}
			if (!shownLogged && strength >= 1f) {
				shownLogged = true;
				Debug.Log(string.Format(
					"Sun motes: showing, sun {0:0.0}° up, camera {1:0} m out, {2} specks.",
					lastElevation, lastDistance, SpecksForTest));
			}

			if (strength <= 0f || camera == null) {
				if (running) {
					running = false;
					system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
					view.enabled = false;
				}
				return;
			}

			var t = camera.transform;
			float fov = camera.fieldOfView, aspect = camera.aspect;
			if (fov != shapeFov || aspect != shapeAspect) {
				shapeFov = fov;
				shapeAspect = aspect;
				// Fill the frustum's width at the emitter, capped for very wide or narrow views.
				float wide = Mathf.Tan(0.5f * fov * Mathf.Deg2Rad) * aspect;
				shape.angle = Mathf.Clamp(Mathf.Atan(wide) * Mathf.Rad2Deg, 10f, 80f);
				shape.radius = NearMeters * wide;
			}
			// Specks simulate in world space, so moving the emitter changes only where new ones
			// appear.
			transform.SetPositionAndRotation(t.position + t.forward * NearMeters, t.rotation);

			// 49 is 7² (ReachMeters squared), so this is true once the eye is more than 7 m from
			// startedAt.
			bool jumped = (t.position - startedAt).sqrMagnitude > 49f;
			if (!running) {
				running = true;
				startedAt = t.position;
				view.enabled = true;
				// Clearing before Play means the prewarm fills a fresh cone around the current
				// view rather than adding to old specks.
				system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
				system.Play(true);
			} else if (jumped) {
				startedAt = t.position;
				Refill(t);
			}
			// Checked every running frame, so setting Hidden takes effect without a restart.
			view.enabled = !Hidden;

			if (!Mathf.Approximately(strength, shownStrength)) {
				shownStrength = strength;
				material.SetFloat(StrengthId, Brightness * strength);
			}
		}

		// After the eye has jumped: the specks within 7 m in front of it are kept, and the rest are
		// emitted anew where the effect has just been aimed.
		void Refill(Transform eye) {
			// maxParticles is fixed once Build has run, so one buffer always fits.
			if (specks == null) specks = new ParticleSystem.Particle[system.main.maxParticles];
			int n = system.GetParticles(specks);
			int kept = 0;
			Vector3 forward = eye.forward;
			for (int i = 0; i < n; i++) {
				Vector3 offset = specks[i].position - eye.position;
				// Kept if within 7 m of the eye and in front of it (positive dot with forward).
				bool keep = offset.sqrMagnitude <= 49f && Vector3.Dot(offset, forward) > 0;
				if (keep) specks[kept++] = specks[i];
			}
			if (kept == n) return;
			system.SetParticles(specks, kept);
			// Emits as many as were dropped, so the count stays at n, with the new specks placed
			// in the cone just aimed in LateUpdate.
			system.Emit(n - kept);
		}

		void OnDestroy() {
			// The material is created by this component in Build, so it is destroyed with it.
			if (material != null) Object.Destroy(material);
		}
	}
}

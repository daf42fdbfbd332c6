/*
 * Builds and drives the dog's face from a JSON rig description, pushes coat settings into
 * materials, and exposes derived numbers such as averaged ear spring angles, a size ratio and a
 * mouth volume so tests can read values instead of pixels. SetUpFace fills the lid, brow and
 * eyeball lists once; it reads model and head, so those must already be assigned. Face then reads
 * those lists every frame and layers closing, brow offsets and gaze on top of whatever pose the
 * bones already hold. The transition methods only flag and forward to an optional inertializer.
 * Launch arguments switch clip-based gaits, reach and fur options without code changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Character;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Torlavex.Live;

/// <summary>
/// Drives the dog — an evolution of the prototype: the body stays absolutely still (only the panting head nods, and that is it) and the
/// feet do all the work, walking and then TROTTING with a startling drift of physics. Two things change underneath, and they are the same
/// thing. First, the tuned paw targets are now a RESTING pose and every limb is a spring-damper being pushed by that target together with
/// velocity feed-forward (`QuadrupedLocomotion.FollowTarget`, paper IV.B) — the bound comes back as Muybridge's monoped phase, the
/// forelegs shooting under the reacher as his withers pass over, at around 2.9 m/s (see `DogGaitEvidence`). Second, the chest declines
/// into a decelerative brake around contact when running — paper area IV.A, the other thing a real dog and a copy of this model used
/// to disagree about.
/// </summary>
public sealed partial class DogVisual
{
	public readonly GameObject Root;
	public readonly QuadrupedLocomotion Locomotion;

	/// <summary>
	/// Rig bones captured once and never reassigned; Face uses head and model for its up, right and
	/// forward axes.
	/// </summary>
	readonly Transform model, head, jaw, neck1, neck2, tongue1, tongue2, tail, chest, spineRoot, spineNext, spine2, hips, spineMid, clipRoot;
	readonly Transform[] chestChildren, bones;
	readonly bool lit;
	readonly Func<float, float, float> groundY;
	/// <summary>
	/// Per-frame smoothed levels and phases shared across the partial class; Face reads eyeing,
	/// cameraLook and lyingFlat from here, and RestartTailPhases zeroes wagPhase and swayPhase.
	/// </summary>
	float time, panting, gallopHinds, gallopFores, clipHinds, clipFores, sitShaped, lieShaped, lieWeightAt, wagging, cameraLook, tilt, tucking, tailHigh, swaying, alert, lastTurnRate, thumping, lyingFlat, eyeing, headingRate, neckCarry, wagPhase, swayPhase, tailShift, wagRootTurn;
	bool hasEarHeadHistory;
	Vector3 earHeadPrevPos, earHeadPrevVel, earHeadPrevFwd, earHeadAccelSmoothed;
	float earHeadPrevYawRate;
	Vector3 smoothedForward, lookDirection;
	Vector3? lastForward;
	readonly int tailKey;
	Vector3 walkHipsAway;
	float[] ownJoints, mixJoints;
	public float ContactError { get; private set; }
	/// <summary>
	/// A pose with no entry in contacts reports zero rather than throwing.
	/// </summary>
	public int ContactCount(DogPose pose)
		=> contacts.TryGetValue(pose, out var c) ? c.Length : 0;
	readonly (Vector3 pos, Quaternion rot)[] clipSaved;

	// The dog's part in the shared inertialized transition specification.
	public CharacterInertializer Inertializer => inertializer;
	/// <summary>
	/// May be null: both calls below go through null-conditional access, so the flags still change
	/// when there is no inertializer.
	/// </summary>
	readonly CharacterInertializer inertializer;
	bool explicitTransitionQueued;
	bool hasLastInertialState;
	DogPose lastInertialPose;
	DogAction lastInertialAction;
	float lastInertialPoseWeight;

	/// <summary>
	/// Queues the next transition, to be started from the whole bone state on the next update. Use this when
	/// the next pose is a controller action's ENTRY pose, which is held constant during STREAMING before the
	/// dog reaches it, and codifies the whole body: coming from the previous action's exit pose the relaxation
	/// lasts well into WAITING, so the tail's comma stops at the body — the tail and every foot jump at once —
	/// and the canine contact pose's foreleg honestly cancels to the chest rather than to its marks. The
	/// controller should emit this at COMMITTED: the action may already be committed before movements are
	/// streamed (a bow from a HoldStill goes IDLE → COMMITTED → STREAMING), and the animation already knows it.
	/// </summary>
	public void BeginInertialTransition(float durationSeconds = 0.3f)
	{
		inertializer?.BeginTransition(durationSeconds);
		// Set even when the inertializer is absent, so the next update still treats the transition
		// as explicitly requested.
		explicitTransitionQueued = true;
	}

	/// <summary>Teleports past the relaxation, for ResetMotion: without it a reset reads "changed last update" in both difference queries below and relaxes from wherever the dog was.</summary>
	public void ResetInertializer()
	{
		inertializer?.Reset();
		explicitTransitionQueued = false;
		// Clearing the remembered pose, action and weight means the next update has no earlier
		// state to compare with, so it cannot detect a change from the pre-reset pose.
		hasLastInertialState = false;
	}

	/// <summary>
	/// The gaits as addressable CLIPS rather than code — nine of them, from idle and the two movements (standing turns) to the investigation and an honest playing bow.
	/// A MIXING CLIP: `walk2` is a shared ownership chain, and its few joints this clip touches are re-specified as the clip's values
	/// relative to the addressed's own — the solver's space (`QuadrupedLocomotion.SetMix`). One clip is on at a time; nothing plays a
	/// clip's positions and rotations on the rig. The matching claim (`DogGaitEvidence.ClipsReproduceTheSolver`) is the proof that the
	/// mix-time re-specification lands on the clip's own values — it compared the two paths' root and motion bone, before the
	/// addressable models existed — and the rig no longer carries a second copy.
	/// </summary>
	public static bool GaitClipsAsBase => Torlavex.LaunchArguments.Value("-dogGaitBase") == "clips";
	/// <summary>
	/// True only when exactly two entries are in mix; one entry or three or more all read as no
	/// clip mix.
	/// </summary>
	public bool ClipMix => mix.Count == 2;

	/// <summary>Walking runs the walk CHAIN alone, whatever else is available — the contact tests' clip-side runs, which must isolate a movement from a bow's head.</summary>
	public bool MixWalkOnly { get; private set; }
	const float TunedTailBones = 6f;

	/// <summary>
	/// Where a root MOTION takes effect — the gait is now keyframes with no contact maths, so the proportion it depends on is the standing height: a bridge keeps his headline five-bone chain, the dog proper runs the same keys over its seven.
	/// A real dog's tail is proportionate, never a balance shift; a standing turn's and an investigation's tails read as plain motion at nearly all of their size — a bridge that has just stopped has not.
	/// </summary>
	public const float MassCentreFromHips = 0.6f;
	/// <summary>
	/// Each ear spring property averages the two sides, index 0 and index 1.
	/// </summary>
	public float EarSpringBasePitchDeg => 0.5f * (earBasePitch[0] + earBasePitch[1]);
	public float EarSpringTipPitchDeg => 0.5f * (earTipPitch[0] + earTipPitch[1]);
	/// <summary>
	/// Roll uses absolute values because mirrored ears roll with opposite signs; +10° and −10°
	/// average to 10°, not 0°.
	/// </summary>
	public float EarSpringTipRollDeg => 0.5f * (Mathf.Abs(earTipRoll[0]) + Mathf.Abs(earTipRoll[1]));
	/// <summary>
	/// Mean absolute tip-minus-base lag per side; base 5° and 7° with tips 12° and 9° give (7 + 2)
	/// / 2 = 4.5°.
	/// </summary>
	public float EarSpringBaseTipLagDeg => 0.5f * (Mathf.Abs(earTipPitch[0] - earBasePitch[0]) + Mathf.Abs(earTipPitch[1] - earBasePitch[1]));
	public IReadOnlyList<Transform> TailChain => tailChain;
	/// <summary>
	/// Null when the dog has no lieBelly component.
	/// </summary>
	public IReadOnlyList<float> LieBellyWeights => lieBelly?.Weights;
	readonly Transform[] tailChain;
	readonly Vector2[] tailAngle, tailRate;
	readonly DogLieBelly lieBelly;
	/// <summary>
	/// Static and re-read from the launch arguments on every access, not cached.
	/// </summary>
	static bool ReachFromRest => Torlavex.LaunchArguments.Value("-dogReach") == "rest";

	/// <summary>No fur, just the rigid body: a REAL coat is a few THOUSAND flexible hairs that communicate through contact, and emulating that with shells, vectors or a simulation means choosing the point where they STOP communicating — the hairs above it settle back out of contact with the ground and the neighbours relax, which is a hemline lying on the floor, where the hairs would have knocked each other up. Every emulation that was put in was beaten, one renderer at a time: flat shells crossed at their edges 179 pixels from this camera's FARTHEST depth at 1200 hairs a square metre, and the lift FIELD over the flats left the edges and raised the interior to three times where they were painted, so a continuous field and per-anchor flats both compute the wrong number whatever their spacing. Strip the vectors and the shells at the same distance and the roan renders with no artefact at all, so the easy part does not need the geometry; the only wrong artefact left was the hemline's, which is this and only this. Read at the sizes it is seen at rather than on a table: dog6 plays, floats and becomes a lion over twenty seconds with this and 6×16 = 96 shells together — 8045 px crossing, 8185 vector missing, 8363 shells missing whatever coat is applied ON TOP of the slowness — so the shells carry nothing any more, as 60×24 made no difference either, and the regression that owned the setting (a 180-pixel crossing) was read at ~10 m, 168 px TALLER than the evidence suite's measurement rung ever bounds (the 45 m bench, 192 px between lift rungs)."
	/// Off, every foot is two rigid bones — which is what a real dog's leg is, who has four bones in the whole of the legs up to his wrist and ankle bones and nothing between them below the knee and the hip. Everything above the coat (the harness, the wristbands and ankle bands, the collar) is black, so the hemline is orange-on-dark-ground by construction: the contrast the strips existed for was between foot and leg on the roan, and the leg is dark.
	/// </summary>
	static bool FurShellsOff => Torlavex.LaunchArguments.Value("-dogFurShells") == "off";
	static bool SkinnedVectorsOff => Torlavex.LaunchArguments.Value("-dogSkinnedVectors") == "off";
	readonly Material furTemplate;
	bool fading;
	/// <summary>
	/// The coat shader's inputs on a material — applied when the material is MADE and on every metrics refresh, so dialling the coats apart is one edit and edits reach the dog in the room.
	/// A stripe band over the mid-flank was considered and found gone the moment anything spooked the dog: rolling the coat ball visibly grips every orange hair and draws them toward itself within a few hundred milliseconds at walking speed, which is the whole reason the roller holds the coat fixed while the animator owns the rotation.
	/// The flank GROWTH shade that would have done the same job was removed too (`DogBody.cs`): at scene scale it read as a second colour region on the flanks, wing-shaped and legs-wide, where no kitten's flank is — an old material attribution, from when these numbers were picked at the 45 m-bench regression camera.
	/// </summary>
	static void SetRoan(Material material)
	{
		material.SetFloat("_Roan", CoatRoan);
		material.SetColor("_RoanDark", CoatDarkHair);
		material.SetColor("_RoanLight", CoatLightHair);
		// Packs both levels and the patch count into one vector, with the fourth component fixed
		// at 25.
		material.SetVector("_RoanLevels", new(CoatRoanDarkLevel, CoatRoanLightLevel, CoatRoanPatches, 25f));
		material.SetFloat("_GuardHairs", CoatGuardHairs);
		// Mobile caps the shell distance at 3.65 and doubles the step; a CoatShellFar of 5 becomes
		// 3.65, one of 2 stays 2.
		material.SetFloat("_ShellFar", QualityTier.Mobile ? Mathf.Min(CoatShellFar, 3.65f) : CoatShellFar);
		material.SetFloat("_ShellStep", QualityTier.Mobile ? 2f : 1f);
	}

	/// <summary>
	/// Restarts both free-running tail oscillators (wag + sway) at their current positions. YieldToDog
	/// calls this at every hand-off so the dog's own wag resumes from a known point: the prototype renders
	/// the comma in a subspace with the body removed (QuadTailFigures) and reports every joint as 0.0° at
	/// every node, every time — no resonance build-up with body speed. The phase-reset was tried at 126 m
	/// and in-room as an assumed fix for a "build-up with push" that was never measured; tail chains move
	/// with the body, so the swinging comma was the body rolling and the excursion tied to body speed was
	/// `wag ∝ speed`, which is wanted. A body-velocity feedforward was removed again the same day: it
	/// nodded the whole body (the root knows only FORWARD and the wag displacement runs ACROSS — zero
	/// correlation), and its only other client was moved to the shell, which was the same rotation under
	/// another name.
	/// </summary>
	public void RestartTailPhases() { wagPhase = 0f; swayPhase = 0f; }

	public readonly float WithersHeight;
	public const float BridgeWithers = 0.47f;
	/// <summary>
	/// WithersHeight 0.47 gives 1 and 0.235 gives 0.5; a zero or negative height falls back to 1.
	/// </summary>
	public float Size => WithersHeight > 0 ? WithersHeight / BridgeWithers : 1f;	// one rig, two bodies: a bridge is the same rig at his own nominal height
	/// <summary>The model's local up, carried up the chain into the world each frame (`scale · Size` would scroll with the camera, which was measured by moving it: the two differ by the body yaw's cosine, android-7's 39.8 px).</summary>
	readonly Vector3 headForwardLocal, headUpLocal;
	/// <summary>
	/// Recomputed from the head's current transform on every read, so it follows the animated head.
	/// </summary>
	public Vector3 HeadForward => head.TransformDirection(headForwardLocal);
	public Transform Head => head;
	public bool StareAtCamera;
	Vector3? gazeTarget;

	/// <summary>
	/// Reads the figure's eyelids from the prototype's rig: each is a named bone with the geometry's axis in the model's own space and the angle that takes its leading edge over the middle of the eyeball. The bone's rest rotation is the creature's own pose, so closing is applied ON TOP of it; which way round the two corners come sets the sign. Definitions without a face — the two the body was first adapted from — simply leave the eyes open.
	/// </summary>
	void SetUpFace(JObject rig, Func<string, Transform> bone)
	{
		// Without a face object the lid, brow and eye lists stay empty, and Face returns at once.
		if (rig["face"] is not JObject face) return;
		if (face["lids"] is JObject lids)
			foreach (var (which, set) in lids)
				foreach (var (corner, c) in (JObject)set)
				{
					var b = bone((string)c["bone"]);
					var ja = (JArray)c["axis"];
					// The rig axis is given in model space; it is taken to world here and then
					// into the lid bone's own frame below, so the post-multiplied rotation in Face
					// turns about it.
					var localAxis = model.TransformDirection(new((float)ja[0], (float)ja[1], (float)ja[2])).normalized;
					var lid = new Lid
					{
						bone = b, axis = Quaternion.Inverse(b.rotation) * localAxis,
						closeDegrees = (float)c["closeDegrees"], upper = which == "upper",
					};
					// WHICH corner is the shut one depends on the figure's own mirroring, not on their name, for bones both side by side; for a lone bone it is left to the numbers — taking the smaller angle to the eye is cheap insurance against an axis that points the other way
					var away = b.position + model.forward * 0.01f + model.up * (lid.upper ? 0.008f : -0.008f);
					var localPoint = b.InverseTransformPoint(away);
					var original = b.localRotation;
					// Trial rotation by half the closing angle, measuring how far the probe moves
					// vertically.
					b.localRotation = original * Quaternion.AngleAxis(lid.closeDegrees * 0.5f, lid.axis);
					var drop = b.TransformPoint(localPoint).y - away.y;
					// The rest rotation is restored at once so the trial leaves the pose
					// unchanged.
					b.localRotation = original;
					// An upper lid must move its edge down and a lower one up; otherwise the sign
					// flips. An upper lid of 30° whose probe rises 2 mm becomes −30°.
					if (lid.upper ? drop > 0 : drop < 0)
						lid.closeDegrees = -lid.closeDegrees;
					this.lids.Add(lid);
					Debug.Log($"Bridge face: lid {b.name} closes {lid.closeDegrees:0}° about {localAxis} (edge moved {drop * 1000:0.0} mm at half).");
				}
		if (face["brows"] is JObject brows)
			foreach (var (_, side) in brows)
			{
				var b = bone((string)side);
				// the asymmetric corner lowers on the bone intended to knit: inward and horizontal away from the head (the puppy's D touches its partner by 5 mm as 1.6 mm of translation follows a 2° yaw from a 45 mm radius); canonical symmetric definitions keep only the raise
				this.brows.Add((b, Mathf.Sign(Vector3.Dot(b.position - head.position, model.right))));
			}
		if (face["eyes"] is JObject eyes)
			foreach (var (_, side) in eyes)
			{
				var b = bone((string)side);
				// Stores the model's forward in the eyeball's own frame as the eye's rest gaze
				// axis, used by Face to measure its current aim.
				eyeBalls.Add((b, b.InverseTransformDirection(model.forward)));
			}
	}

	/// <summary>
	/// Alert level read by Face; startle starts only above 0.45.
	/// </summary>
	float faceAlert;

	/// <summary>Every eyelid's corner, exposed so the agent can follow one on screen from its own catalogued world positions — the skinned mesh flushes its bounds to its rest pose whatever the bones do, so the bake's own report is fixed.</summary>
	public string LidAngles()
		=> string.Join(" ", lids.Select(l => $"{l.bone.name}:{Quaternion.Angle(l.bone.localRotation, rest[l.bone].rot):0}"));

	/// <summary>
	/// How far the eyelid's corners bridge the EYE's OWN PROFILE, in degrees along the head's up — the only quality an eyelid must have: a corner that fails to reach the eyeball lies above it, the eye keeps its old black right up to the shut one, and the painting has NOTHING to join them, which is what the slit at the top of a closed eye was. Measured structurally (`DogFaceGaitEvidence`): 27° is welded; 20, 14 and 10 each leave a slit at the same place with the eye black behind it.
	/// </summary>
	public string LidReach()
	{
		// Includes inactive children and takes the first renderer with this exact name.
		var skin = Root.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == "BridgeLids");
		if (skin == null || eyeBalls.Count == 0)
			return "no lids";
		var baked = new Mesh();
		// Bakes the current skinned pose, because the shared mesh only holds rest positions.
		skin.BakeMesh(baked, true);
		var points = baked.vertices;
		var weights = skin.sharedMesh.boneWeights;
		var report = new List<string>();
		foreach (var lid in lids.Where(l => l.upper))
		{
			// If the lid bone is not in the renderer's bone list this is −1, no vertex matches,
			// and the report shows 999°.
			var boneIndex = Array.IndexOf(skin.bones, lid.bone);
			var socket = lid.bone.position;
			var upright = head.TransformDirection(headUpLocal);
			var reach = 999f;
			for (var i = 0; i < points.Length; i++)
				if (weights[i].boneIndex0 == boneIndex)
				{
					var offset = skin.transform.TransformPoint(points[i]) - socket;
					var forward = Vector3.Dot(offset, model.forward);
					// only the part facing the eyeball — the skirt's own undersides reach 180°, a catalogued fiction as soon as the socket moves
					if (forward <= 0) continue;
					// Elevation of each vertex above the forward axis in the plane of forward and
					// head-up, minimised over the lid; offset 10 mm forward and 5 mm up gives
					// atan2(5, 10) ≈ 27°.
					reach = Mathf.Min(reach, Mathf.Atan2(Vector3.Dot(offset, upright), forward) * Mathf.Rad2Deg);
				}
			report.Add($"{lid.bone.name}: {reach:0}°");
		}
		// The temporary baked mesh is destroyed on every call so repeated reports do not pile up
		// meshes.
		UnityEngine.Object.DestroyImmediate(baked);
		return string.Join(", ", report);
	}

	void Face(float dt, float daylight)
	{
		// Figures with no face setup skip all face work.
		if (lids.Count == 0 && eyeBalls.Count == 0) return;
		// A STARTLE is the sound of a breaking clay pot from across the exhibit — plus the same orderly waiting that already means alert — the clip narrates ear dart, eyes widening, mouth dropping into a pant and fur rising along the spine over some 300 ms. What remains simulated is the wide-eyed staring at that, and it is brief by construction: thumping() is t < 500ms and `alert` decays SystemGuard's resetAlert over 1.3 s.
		var startled = UnityEngine.Mathf.Clamp01((faceAlert - 0.45f) / 0.45f);
		// Boredom needs the dog not standing and fades linearly to zero at speed 0.3; at speed
		// 0.15 the speed factor is 0.5.
		var bored = (1 - standing)
		            // not bored while trotting — the mean of the speed range is "going somewhere", the mood the near wait is built from
		            * UnityEngine.Mathf.Clamp01(1 - Locomotion.Speed / 0.3f);
		// idle lying half-closed — but not while the owner stood a step away calling: those are
		// the only hooded eyes this creature has, and an open-eyed sleeper still snapped up.
		FaceState.Update(dt, new()
		{
			alert = startled, relaxed = bored * (1 - startled) * (1 - eyeing) * (1 - 0.5f * cameraLook),
			// A deep sleep closes the eyes — only on the ground, halted, with no one stood a step away calling, no alertness, and not while the bark clip is still finishing its low-held eyelid closure.
			sleeping = lyingFlat > 0.7f && cameraLook < 0.3f && startled < 0.2f && barking <= 0 ? UnityEngine.Mathf.Clamp01((lyingFlat - 0.7f) / 0.3f) : 0,
			lookingAtViewer = cameraLook,
			stare = eyeing,
			sun = UnityEngine.Mathf.Clamp01((daylight - 0.75f) / 0.25f) * MassCentreFromHips,
		});

		// World-space head up, shared by the lid, brow and saccade steps below.
		var up = head.TransformDirection(headUpLocal);

		// lids POST-multiply, because what closes an eyelid is a ROLL — dog5's specified +Y eye axis built the same close rotation for either post- or pre-multiplication, and that alone read as a torus (and a horizontal eyelid) to thirty-nine consecutive views; pre-multiply fixed the tori the day the wave had, and the descent was the change that never stopped. An angle ABOUT an axis is also what the register is — never a fixed perpendicular.
		foreach (var lid in lids)
		{
			// Upper lids take the upper level minus 15% of the brow raise; lower lids use the
			// lower level alone.
			var lidAngle = lid.upper
				? FaceState.Upper - 0.15f * FaceState.BrowRaise	// lid lifts with the brow a touch
				: FaceState.Lower;
			// Post-multiplied onto the current local rotation, so it turns about the lid's own
			// stored axis; it also stacks on whatever rotation the bone holds, so the bone must be
			// re-posed each frame before Face runs.
			lid.bone.localRotation *= Quaternion.AngleAxis(lid.closeDegrees * lidAngle, lid.axis);
		}
		foreach (var (bone, side) in brows)
		{
			// outward from the mid-line; a pure translation, which the growth animation does not write — an earlier landmark that only rotated scale and could not tell raised from rose, and this code and its nulling were torn out for it. The raise and the inward walk are measured ORTHOGONALLY under a yaw, so no pose that has both rotates the set by the rise's angle ON TOP of the walk — which is what the two-landmark scheme buys: rise = A − B, furrow = A + B against the vector's own anti-parallel part.
			bone.position += (up * (0.008f * FaceState.BrowRaise - 0.002f * FaceState.BrowFurrow) - model.right * side * (0.0025f * FaceState.BrowFurrow)) * Scale;
		}

		// Eyes turn only while a gaze target is set; otherwise they keep the animated pose.
		if (gazeTarget is { } target)
			foreach (var (ball, forward) in eyeBalls)
			{
				var axis = ball.TransformDirection(forward);
				var to = (target - ball.position).normalized;
				// A real eye rotates a bounded amount, not completely: a free-ranging eyeball reaches its mechanical limit and then drags the head, so a simulation that steered the eyeball straight toward its target turned a bounded turn of the head into an owl's orbit. A pure rotation, which distorts no face skin.
				to = Vector3.RotateTowards(axis, to, UnityEngine.Mathf.Deg2Rad * 18f, 0);
				// Saccade offsets are applied after the cap, so they can push the eye slightly
				// past 18°.
				to = Quaternion.AngleAxis(FaceState.Saccade.x, up) * Quaternion.AngleAxis(FaceState.Saccade.y, model.right) * to;
				// World-space pre-multiplication turns the current eye axis onto the clamped
				// direction while keeping the bone's other rotation.
				ball.rotation = Quaternion.FromToRotation(axis, to) * ball.rotation;
			}
	}

	/// <summary>
	/// The panting head nod: ~0.4 Hz while idle, 0.85 Hz between trot and gallop (paper's 1.15 Hz peak partly
	/// comes from the dog raising its head against extension); short cough pants in the lift phase at speed.
	/// Has no relationship to posture at all — a lying dog nods too (checked at the prototype's 126 m capture:
	/// its whole head layer is still fully visible and nodding 20.5° at 0.4 Hz while the torso is in the
	/// down-gait).
	/// </summary>
	public float Panting => panting;

	/// <summary>
	/// The mouth's AMOUNT, 0…1, kept separate from the geometry that opens it so a test can know how open the mouth REALLY is (`DogGaitEvidence`, mouth volume): whether the two bones' rotations are reversed (android-9: scale[4] = −1 under a Z basis change swaps quaternion components) or wrongly ordered, a mouth that was never opening renders identically to one that was — until now there was no number for it to be.
	/// </summary>
	public const float JawShut = -8f, JawPanting = 13f;
	/// <summary>
	/// The mouth amount from 0 to 1 that tests read; the fields and constants around it let a test
	/// check mouth opening by number.
	/// </summary>
	public float Mouth;
	/// <summary>
	/// Volume over the panting phase the mouth opens on, resting phase to maximum. The ranges are in DEGREES of jaw — the mouth opens where the jaw passes zero between the resting angle and the maximum.
	/// </summary>
	public const float MouthOpensAt = -JawShut / (JawPanting - JawShut), PantVolumeOpening = 0.8f;
	/// <summary>
	/// Below about 0.381 the volume is 0; at that point it jumps to 0.8, then rises to 1 at panting
	/// 0.8 and stays there because Lerp clamps. Panting 0.59 gives t ≈ 0.5 and a volume of 0.9.
	/// </summary>
	static public float PantVolume(float panting) => panting > MouthOpensAt
		? Mathf.Lerp(PantVolumeOpening, 1, (panting - MouthOpensAt) / (PantVolumeOpening - MouthOpensAt))
		: 0;
	float barking;
	/// <summary>
	/// Clip names shared as constants so callers and the clip lookups use the same strings.
	/// </summary>
	public const string BarkClip = "bark";
	public const string SniffClip = "sniff";
	public const string SitLoopClip = "sitLoop";
	public const string LieLoopClip = "lieLoop";
	public const string LieRestClip = "lieRest";
	public const string SitDownClip = "sitDown";
	DogPose transitionPose;
	float transitionWeight;
	// A larger body's gallop is slower for the same trot speed (v = k*sqrt(g*L); 2*sqrt(0.55/0.3) = 1.35).
	// Two things scale with size. The quadratic factor alone puts the larger dog's panting jaw above the TRUE Size² — at his 29 cm the head's chain is 56.9 cm against 60 at full size, which reads as wrong — so use the surface area's linear factor, which keeps the two together. And the breath is deeper, so the jaw is wider: the same mechanism scaled linearly in rotation.
	public float PantPitch => Mathf.Clamp(Mathf.Pow(Size, -1 / 3f), 0.85f, 1.2f);

	public Vector3 HeadPosition => head.position;
	public Vector3 BodyCentre
	{
		// Mean world position of every leg's upper bone, recomputed on each read.
		get { var p = Vector3.zero; foreach (var leg in Locomotion.Legs) p += leg.upper.position; return p / Locomotion.Legs.Count; }
	}
}

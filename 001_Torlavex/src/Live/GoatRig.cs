/*
 * Turns a goat rig's JSON description into a GoatRig and throws InvalidOperationException for
 * anything outside the one supported layout; it can also build the fixed legacy layout from bone
 * names found in the scene. Parse checks the axes and the walk gait first. It then checks each
 * foot's bone chain against the Transform hierarchy through GoatGait.Find, and only after that the
 * optional run, stand, jump, belly and expression entries. GoatGaitPhase turns the distance a
 * caller reports on each update into a running count of gait cycles, which FootInStance compares
 * with each foot's stance window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using static Newtonsoft.Json.Linq.JTokenType;

namespace Torlavex.Live
{
	public sealed class GoatRig
	{
		/// <summary>
		/// Either +1 or -1, copied from the Z of the rig's forward vector; Legacy uses -1.
		/// </summary>
		public float forwardSign;
		public List<Foot> feet;
		public Gait walk;
		public Gait run;
		public string standClip;
		public Jump jump;
		/// <summary>
		/// Kept when the rig has no bellyHeightMeters entry.
		/// </summary>
		public float bellyHeightMeters = 0.73f;
		/// <summary>
		/// Maps each role to a bone name that Parse has found under the root.
		/// </summary>
		public Dictionary<string, string> expression = new();

		public static GoatRig Parse(JObject rig, Transform root)
		{
			bool IsVector(JToken value)
				=> value is JArray a && a.Count == 3 && a.All(
					z => (z.Type == Float || z.Type == Integer) && double.IsFinite((double)z));
			// Negates X to move glTF's right-handed coordinates into Unity's left-handed ones; Y
			// and Z pass through.
			Vector3 FromGltf(JToken value) => new(-(float)value[0], (float)value[1], (float)value[2]);
			var forward = rig["forward"];
			// Only exact axes pass: forward must be (0, 0, ±1) and up (0, 1, 0). The stride test
			// is written as !(x > 0), so NaN fails as well.
			if ((int?)rig["version"] != 1 || !IsVector(forward) || !IsVector(rig["up"])
				|| Math.Abs((double)forward[2]) != 1 || (double)forward[0] != 0 || (double)forward[1] != 0
				|| (double)rig["up"][0] != 0 || (double)rig["up"][1] != 1 || (double)rig["up"][2] != 0
				|| (rig["strideMeters"]?.Type is not (Float or Integer) || !((double)rig["strideMeters"] > 0))
				|| rig["walkClip"]?.Type is not JTokenType.String || rig["feet"] is not JArray steps || steps.Count != 4)
				throw new InvalidOperationException("Unsupported goatRig. Supply version 1, meters, Y up, Z forward, strideMeters and four feet.");
			GoatRig goat = new()
			{
				forwardSign = (float)(double)forward[2],
				feet = new(),
				walk = new()
				{
					clip = (string)rig["walkClip"],
					strideMeters = (float)rig["strideMeters"],
					stance = new()
				}
			};
			foreach (var step in steps)
			{
				string id = (string)step["id"];
				Foot foot = new()
				{
					id = id,
					upper = (string)step["upper"],
					lower = (string)step["lower"],
					hoof = (string)step["hoof"]
				};
				var upper = GoatGait.Find(root, foot.upper);
				var lower = GoatGait.Find(root, foot.lower);
				var hoof = GoatGait.Find(root, foot.hoof);
				var pastern = step["pastern"];
				// walk.stance doubles as the set of ids already seen, so a repeated id fails here.
				// Without a pastern, the hoof must be the lower bone's direct child. The pole must
				// be at least 1e-6 long, because its squared length is compared with 1e-12.
				if (!FootIds.Contains(id) || goat.walk.stance.ContainsKey(id) || !upper || !lower || !hoof
					|| lower.parent != upper
					|| (pastern == null && hoof.parent != lower)
					|| !IsVector(step["contactOffset"]) || !IsVector(step["pole"])
					|| FromGltf(step["pole"]).sqrMagnitude < 0.000000000001f || !ValidWindow(step))
					throw new InvalidOperationException(
						"Invalid goat foot " + id + ". Check its direct bone chain, sole offset, pole and stance window.");
				if (pastern != null)
				{
					// A pastern must sit exactly between the lower bone and the hoof; a non-string
					// value gives null and fails.
					var bone = pastern.Type == JTokenType.String ? GoatGait.Find(root, (string)pastern) : null;
					if (bone == null || bone.parent != lower || hoof.parent != bone)
						throw new InvalidOperationException(
							"Invalid goat foot " + id + ": pastern must name the bone that " + foot.lower
							+ " parents and that parents " + foot.hoof + ". Re-export the goat.");
					foot.pastern = (string)pastern;
				}
				var top = step["top"];
				if (top != null)
				{
					var bone = top.Type == JTokenType.String ? GoatGait.Find(root, (string)top) : null;
					// "top" starts the climb, which goes up the leg: it must name this foot's
					// upper bone or a bone above it -- the shoulder's or the hip's.
					Transform walker = upper;
					while (walker != null && walker != bone) walker = walker.parent;
					// Walker reaches null when top names no bone at all, or a bone that is neither
					// upper nor one of its ancestors.
					if (walker == null)
						throw new InvalidOperationException(
							"Invalid goat foot " + id + ": top must name its upper bone or a bone above it"
							+ " (the shoulder's or the hip's). Re-export the goat.");
					foot.top = (string)top;
				}
				foot.contactOffset = FromGltf(step["contactOffset"]);
				foot.pole = FromGltf(step["pole"]);
				goat.feet.Add(foot);
				// The same stance window is kept per id for the walk gait.
				goat.walk.stance[id] = ((float)step["stanceStart"], (float)step["stanceFraction"]);
			}
			if (rig["run"] is JObject run)
			{
				var runSteps = run["feet"] as JArray;
				// Run ids must be four distinct foot ids with valid windows, but the run's bones
				// are not checked again.
				if (run["clip"]?.Type is not JTokenType.String || run["strideMeters"]?.Type is not (Float or Integer)
					|| !((double)run["strideMeters"] > 0) || runSteps == null || runSteps.Count != 4
					|| runSteps.Select(f => (string)f["id"]).Distinct().Count() != 4
					|| runSteps.Any(f => !FootIds.Contains((string)f["id"]) || !ValidWindow(f)))
					throw new InvalidOperationException(
						"Goat run gait needs its authored clip, positive stride, and four valid stance windows.");
				goat.run = new()
				{
					clip = (string)run["clip"],
					strideMeters = (float)run["strideMeters"],
					stance = runSteps.ToDictionary(
						f => (string)f["id"], f => ((float)f["stanceStart"], (float)f["stanceFraction"]))
				};
			}
			if (rig["standClip"] is { } clip)
			{
				if (clip.Type is not JTokenType.String || string.IsNullOrEmpty((string)clip))
					throw new InvalidOperationException("goatRig standClip must name the standing clip.");
				goat.standClip = (string)clip;
			}
			if (rig["jump"] is { } jump)
			{
				// The cast gives null for a jump that is not an object, so the later checks can
				// reject it without indexing a non-object.
				var contactFeet = (jump as JObject)?["feet"] as JArray;
				if (jump is not JObject || jump["clip"]?.Type is not JTokenType.String || string.IsNullOrEmpty((string)jump["clip"])
					|| contactFeet is not { Count: 4 } || contactFeet.Any(f => f is not JObject)
					|| contactFeet.Select(f => (string)f["id"]).Distinct().Count() != 4
					|| contactFeet.Any(f => !FootIds.Contains((string)f["id"]) || !ValidContactWindows(f["contacts"])))
					throw new InvalidOperationException(
						"goatRig jump needs its clip and, for each of the four feet, contact windows"
						+ " [start, end] in clip time 0 to 1, in order. Re-export the goat.");
				// Each foot's windows become (Start, End) pairs in their authored order, which
				// ValidContactWindows has already confirmed.
				goat.jump = new()
				{
					clip = (string)jump["clip"],
					contacts = contactFeet.ToDictionary(f => (string)f["id"],
						f => ((JArray)f["contacts"]).Select(w => ((float)w[0], (float)w[1])).ToArray())
				};
			}
			if (rig["bellyHeightMeters"] is { } belly)
			{
				// Both bounds are exclusive, so 0.02 and 2 themselves are rejected.
				if (belly.Type is not (Float or Integer) || !((double)belly > 0.02) || !((double)belly < 2))
					throw new InvalidOperationException(
						"goatRig bellyHeightMeters must be the belly height in model meters.");
				goat.bellyHeightMeters = (float)belly;
			}
			if (rig["expression"] is { } expressed)
			{
				if (expressed is not JObject roles)
					throw new InvalidOperationException("goatRig expression must map roles to bone names.");
				foreach (var (role, bone) in roles)
				{
					if (bone is not { Type: JTokenType.String } || GoatGait.Find(root, (string)bone) == null)
						throw new InvalidOperationException(
							"goatRig expression bone for " + role + " is missing from the goat hierarchy."
							+ " Re-export the goat.");
					goat.expression[role] = (string)bone;
				}
			}
			return goat;
		}

		private static readonly string[] FootIds = { "fl", "fr", "bl", "br" };

		internal static bool IsFiniteNumber(JToken n)
		{
			// A null token fails, because null?.Type matches neither Float nor Integer.
			return n?.Type is Float or Integer && double.IsFinite((double)n);
		}

		// Contact windows are [start, end] pairs of finite numbers in clip time, each
		// starting no earlier than the previous one ended, and ending no later than 1.
		internal static bool ValidContactWindows(JToken windows)
		{
			if (windows is not JArray all) return false;
			// An empty array passes, and so does a window that starts exactly where the previous
			// one ended. For example, [[0,0.3],[0.3,1]] is valid, while [[0.5,0.6],[0.4,0.7]]
			// fails because 0.4 is earlier than 0.6.
			double ends = 0;
			foreach (var token in all)
			{
				if (token is not JArray w || w.Count != 2 || !IsFiniteNumber(w[0]) || !IsFiniteNumber(w[1]))
					return false;
				double start = (double)w[0], end = (double)w[1];
				if (start < ends || end < start || end > 1) return false;
				ends = end;
			}
			return true;
		}

		private static bool ValidWindow(JToken foot)
		{
			if (foot["stanceStart"]?.Type is not (Float or Integer)
				|| foot["stanceFraction"]?.Type is not (Float or Integer))
				return false;
			double start = (double)foot["stanceStart"];
			double stance = (double)foot["stanceFraction"];
			// The start lies in [0, 1) and the fraction in (0, 1), so every foot is on the ground
			// for part of the cycle and in the air for the rest.
			return start >= 0 && start < 1 && stance > 0 && stance < 1;
		}

		public static GoatRig Legacy(Transform root)
		{
			GoatRig goat = new()
			{
				forwardSign = -1,
				feet = new(),
				walk = new()
				{
					clip = "GoatWalk",
					strideMeters = 1.4f,
					stance = new()
				}
			};
			// fl and br start at 0, and fr and bl at 0.5. Each foot is in stance for half a cycle,
			// so the diagonal pairs alternate.
			float[] starts = { 0, 0.5f, 0.5f, 0 };
			for (int i = 0; i < FootIds.Length; i++)
			{
				string id = FootIds[i];
				Transform hoof = GoatGait.Find(root, "hoof_" + id);
				if (hoof == null)
					throw new InvalidOperationException("Legacy goat is missing hoof_" + id
						+ ". Supply goatRig metadata for the replacement asset.");
				// Drops the hoof onto the root's ground plane (y = 0), then expresses that point
				// in the hoof's own space as the sole offset.
				Vector3 sole = root.InverseTransformPoint(hoof.position);
				sole.y = 0;
				goat.feet.Add(new Foot
				{
					id = id,
					upper = "leg_" + id + "_upper",
					lower = "leg_" + id + "_lower",
					hoof = "hoof_" + id,
					contactOffset = hoof.InverseTransformPoint(root.TransformPoint(sole)),
					pole = new Vector3(0,0,-1)
				});
				goat.walk.stance[id] = (starts[i], 0.5f);
			}
			// A second pass checks each chain after all feet are built; every hoof was already
			// found in the first loop.
			foreach (var f in goat.feet)
			{
				var up = GoatGait.Find(root, f.upper);
				var low = GoatGait.Find(root, f.lower);
				var hoof = GoatGait.Find(root, f.hoof);
				if (up == null || low == null || low.parent != up || hoof.parent != low)
					throw new InvalidOperationException("Invalid goat foot " + f.id
						+ ". Check its direct bone chain, sole offset, pole and stance window.");
			}
			return goat;
		}

		public sealed class Foot
		{
			public string id;
			public string upper, lower, hoof, top, pastern;
			public Vector3 contactOffset, pole;
		}

		public sealed class Gait
		{
			public string clip;
			public float strideMeters;
			public Dictionary<string, (float start, float fraction)> stance;
		}

		public sealed class Jump
		{
			public string clip;
			public Dictionary<string, (float Start, float End)[]> contacts;
		}
	}

	public sealed class GoatGaitPhase
	{
		private readonly double strideMeters;
		private double cycles;
		/// <summary>
		/// Inputs from the last Update call; null before the first call.
		/// </summary>
		private (string command, double distance, double scale, bool blocked)? previous;
		public GoatGaitPhase(double strideMeters)
		{
			if (!double.IsFinite(strideMeters) || !(strideMeters > 0))
				throw new ArgumentException("Goat strideMeters must be positive meters per cycle.");
			this.strideMeters = strideMeters;
		}
		public readonly struct Step
		{
			public readonly double Phase, Cycles, Advance, Traveled;
			public readonly bool ResetContacts;
			public Step(double phase, double cycles, double advance, double traveled, bool resetContacts)
			{
				Phase = phase;
				Cycles = cycles;
				Advance = advance;
				Traveled = traveled;
				ResetContacts = resetContacts;
			}
		}
		/// <summary>
		/// Wraps any value into [0, 1), including negative ones. For example, -0.25 gives ((-0.25 %
		/// 1) + 1) % 1 = 0.75.
		/// </summary>
		public static double CycleFraction(double value) => ((value % 1) + 1) % 1;
		/// <summary>
		/// The wrap handles windows that cross the end of the cycle. With phase 0.1, start 0.9 and
		/// fraction 0.5, the offset is -0.8, which wraps to 0.2, and 0.2 &lt; 0.5 means the foot is
		/// in stance.
		/// </summary>
		public static bool FootInStance(double phase, double start, double fraction)
			=> CycleFraction(phase - start) < fraction;
		public Step Update(string command, double distance, double scale, bool blocked)
		{
			if (!double.IsFinite(distance) || distance < 0 || !double.IsFinite(scale) || scale <= 0)
				throw new ArgumentException("Goat gait needs a nonnegative distance and positive scale.");
			// Motion counts only when the command is unchanged, neither this call nor the last was
			// blocked, and the distance has not gone down; otherwise traveled is 0 and no phase
			// advances.
			bool continuous = previous is { } q && q.command == command && !blocked && !q.blocked
				&& distance >= q.distance;
			double traveled = continuous ? distance - previous.Value.distance : 0;
			double from = previous?.scale ?? scale;
			// Averages 1/scale over a scale that changes linearly from the previous value to the
			// current one: ln(scale/from)/(scale - from). Going from 1 to 2 gives about 0.693, and
			// equal scales fall back to 1/scale.
			double inverse = Math.Abs(scale - from) < 0.00000001
				? 1 / scale : Math.Log(scale / from) / (scale - from);
			// For example, traveling 0.7 m at scale 1 with a 1.4 m stride advances half a cycle.
			double advance = traveled * inverse / strideMeters;
			cycles += advance;
			previous = (command, distance, scale, blocked);
			// Contacts reset after a break in motion, and also when one step covers a whole cycle
			// or more, since a planted hoof could not have stayed down through that.
			return new Step(CycleFraction(cycles), cycles, advance, traveled, !continuous || advance >= 1);
		}
	}
}

/*
 * Flies four birds across the camera's view during a timed review, each on a straight path bent by
 * a sine arc, with the clock choosing every point. Start seeds a generator from the id and lays
 * out the passes. Each Step turns elapsed time into poses and hands them, with the previous
 * frame's poses, to the wildlife review. Clear gives the review back. Step does nothing before
 * Start or after Clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Torlavex.Play;

namespace Torlavex.Live
{
	/// <summary>Fly a few near birds past the viewer during a timed review. Paths are closed-form:
	/// the clock picks the point, so a skipped frame costs a re-derived angle rather than a
	/// diverging simulation, and two sittings with the same id frame the same birds the same way.</summary>
	public sealed class RestBirds
	{
		/// <summary>
		/// Each pass picks from this table uniformly, so species 6, listed twice, comes up about
		/// half the time.
		/// </summary>
		static readonly (uint species, float speed)[] Kinds =
		{ (6, 7.5f), (6, 7.5f), (8, 6.5f), (7, 6.0f) };

		struct Pass
		{
			public float start, seconds;
			public uint species;
			public Vector3 from, to, rise;
		}

		public const float WindowSeconds = 30;
		readonly Wildlife wildlife;
		readonly string id; // seeds every pass
		readonly List<Pass> passes = new List<Pass>();
		readonly List<Wildlife.NearCreature> now = new List<Wildlife.NearCreature>(), before = new List<Wildlife.NearCreature>();
		float started = -1, skipped;
		bool cleared;
		readonly float yaw, pitch, fov;
		readonly Wildlife.ReviewDraw modeBefore;
		public int Flying { get; private set; }
		public Vector3? First => now.Count > 0 ? now[0].position : (Vector3?)null;
		public int Flown { get; private set; }

		public RestBirds(Wildlife wildlife, string id, float yaw, float pitch, float fov)
		{
			this.wildlife = wildlife;
			this.id = id;
			this.yaw = yaw;
			this.pitch = pitch;
			this.fov = fov;
			modeBefore = wildlife.ReviewMode;
		}

		public void Start(float time)
		{
			started = time;
			var direction = Quaternion.Euler(-pitch, yaw, 0) * Vector3.forward;
			var forward = new Vector3(direction.x, 0, direction.z).normalized;
			var across = Vector3.Cross(Vector3.up, forward); // the aisle runs sideways
			// Every draw below comes from this one generator in a fixed order, so reordering or
			// adding a draw changes the birds for every id.
			var rng = new System.Random(Seed(id));
			float Range(float low, float high) => low + (float)rng.NextDouble() * (high - low);
			// Each pass crosses the whole frame, starting and ending beyond its horizontal edge.
			float aspect = 16f / 9f;
			// This is the horizontal half-angle of the frame. With fov 60, tan 30° × 16/9 ≈ 1.03,
			// which gives about 45.7°.
			float viewEdge = Mathf.Atan(Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * aspect);
			float[] launches = { 2.5f, 8, 15, 23 };
			for (int i = 0; i < launches.Length; i++)
			{
				var kind = Kinds[rng.Next(Kinds.Length)];
				float distance = Range(5, 11);
				var lateral = forward * distance + Vector3.up * (distance * Mathf.Tan(pitch * Mathf.Deg2Rad) + Range(0.5f, 3.5f));
				// Example: at distance 8 the frame edge is 8.2 m out, so reach is 12–16 m each
				// side. At speed 7.5 a 14 m reach gives seconds = 28 / 7.5 ≈ 3.7.
				float reach = distance * Mathf.Tan(viewEdge) + Range(4, 8); // well past either frame edge
				float side = i % 2 == 0 ? 1 : -1;
				// Jitter is subtracted at one end and added at the other, so the path slants
				// toward or away from the viewer.
				var jitter = forward * Range(-4, 4);
				passes.Add(new Pass
				{
					start = launches[i] + Range(-1.5f, 1.5f), seconds = 2 * reach / kind.speed,
					species = kind.species,
					from = lateral - across * (reach * side) - jitter,
					to = lateral + across * (reach * side) + jitter,
					rise = Vector3.up * Range(-1.2f, 1.6f)
				});
			}
		}

		public void Step(float time, Vector3 eye, float frameSeconds)
		{
			if (started < 0 || cleared) return;
			// Skipped time counts as flown, so a skip jumps every bird forward along its path.
			float elapsed = time - started + skipped;
			before.Clear();
			before.AddRange(now);
			now.Clear();
			int done = 0;
			foreach (var pass in passes)
			{
				float t = (elapsed - pass.start) / pass.seconds;
				if (t >= 1) done++;
				if (t < 0 || t >= 1) continue;
				// Positions are offsets from the eye, so the birds keep their framing as the
				// camera moves. The rise term is zero at both ends of the pass.
				var position = eye + Vector3.Lerp(pass.from, pass.to, t) + pass.rise * Mathf.Sin(t * Mathf.PI);
				// This is the time derivative of the position above, and it sets the heading and
				// climb the bird faces.
				var velocity = (pass.to - pass.from) / pass.seconds
				             + pass.rise * (Mathf.PI * Mathf.Cos(t * Mathf.PI) / pass.seconds);
				float beat = WildlifeFlight.BeatHz[(int)pass.species];
				var pose = new WildlifeFlight.Pose
				{
					position = position,
					yaw = Mathf.Atan2(velocity.x, velocity.z),
					pitch = -Mathf.Atan2(velocity.y, new Vector2(velocity.x, velocity.z).magnitude),
					flap = pass.species == 6 && Mathf.Sin(elapsed * 2.1f) < -0.35f ? 0.15f : 1f, // a glide: wings still
					phase = elapsed * beat, rate = beat
				};
				now.Add(Wildlife.ToNear(pose, pass.species, frameSeconds));
				PowerBudget.NoteMotion(position, velocity.magnitude, 0.2f, "bird");
			}
			Flying = now.Count;
			Flown = done;
			wildlife.ReviewMode = Wildlife.ReviewDraw.BySize;
			// Poses pair with the previous frame's poses by index. When a bird enters or leaves,
			// the indices shift, so the previous list is replaced by this one.
			if (before.Count != now.Count) { before.Clear(); before.AddRange(now); } // first frame: snap, then fly
			wildlife.SetReview(now.ToArray(), before.ToArray());
		}

		public void Skip(float seconds) => skipped += seconds;

		public void Clear()
		{
			if (cleared) return;
			cleared = true;
			if (started >= 0) wildlife.SetReview(Array.Empty<Wildlife.NearCreature>());
			wildlife.ReviewMode = modeBefore;
			Flying = 0;
		}

		// a stable string hash, so an id picks the same flight every time it is taken
		static int Seed(string id)
		{
			unchecked
			{
				int sum = 17;
				// A null id hashes like the empty string, and overflow wraps inside the unchecked
				// block.
				foreach (var c in id ?? "") sum = sum * 31 + c;
				return sum;
			}
		}
	}
}

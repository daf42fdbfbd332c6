/*
 * Runs a camera flight in up to three phases: an optional "clearance" pull-back, a timed "center"
 * rotation at fixed distance, then an "approach" zoom. Create picks the first phase, StartMotion
 * seeds the caller's log-distance state, and Step takes that same state by ref each frame,
 * advances the phases and returns the rotation to apply.
 */
using System;
using UnityEngine;

namespace Torlavex.Globe
{
	/// <summary>Territory dive: retract a low target to periapsis, center it, then descend.</summary>
	public sealed class NavigationFlight
	{
		/// <summary>Pull-back then center / load / zoom — the approved territory-fly arc.</summary>
		public static NavigationFlight Create(Quaternion quaternion, double meters, double lat, double lon,
			double targetMeters, float aspect, bool clearance = true)
		{
			var offAxisRadians = GlobeMath.AngleBetween(quaternion * GlobeMath.LatLonToSphere(lat, lon), Vector3.forward);
			// The target counts as visible when its off-axis arc fits a window built from
			// distance, the 21° half angle and aspect, and that window is never under 25,000.
			var visible = offAxisRadians * GlobeMath.RadiusToMeters(2) <=
				Math.Max(25_000, meters * Math.Tan(21 * Math.PI / 180) * Math.Max(1, aspect) * 2);
			// Pull-back height grows with the off-axis angle, clamped to 0.35–2.15 radians, and is
			// never below the current distance.
			var clearanceMeters = Math.Max(meters,
				GlobeMath.RadiusToMeters(1 + Mathf.Min(2.15f, Mathf.Max(0.35f, offAxisRadians))));
			// The flight pulls back only when clearance is allowed, the target is off-screen and
			// the pull-back gains more than 2% height.
			return new()
			{
				Phase = clearance && !visible && clearanceMeters > meters * 1.02 ? "clearance" : "center",
				HeldMeters = meters, TargetMeters = targetMeters, ClearanceMeters = clearanceMeters,
				StartQuaternion = quaternion,
				TargetQuaternion = GlobeMath.DestinationOrientation(lat, lon),
			};
		}

		public string Phase;
		public float Elapsed;
		public const float CenterDuration = 1.4f;
		public double HeldMeters, TargetMeters, ClearanceMeters;
		public Quaternion StartQuaternion, TargetQuaternion;

		public void StartMotion(out double logDistance, out double logVelocity, out double logTarget)
		{
			logDistance = Math.Log(HeldMeters);
			logVelocity = 0;
			// Outside clearance the target equals the start, so the zoom holds still.
			logTarget = Math.Log(Phase == "clearance" ? ClearanceMeters : HeldMeters);
		}

		public Quaternion Step(ref double logDistance, ref double logVelocity, ref double logTarget,
			float delta, out bool arrived)
		{
			var rotation = StartQuaternion;
			if (Phase == "clearance")
			{
				GlobeMath.StepLogZoom(ref logDistance, ref logVelocity, logTarget, delta, 2.5);
				if (Math.Abs(logDistance - logTarget) < 0.01 && Math.Abs(logVelocity) < 0.03)
				{
					// Once the zoom has settled, centring starts from the distance actually
					// reached.
					Phase = "center";
					Elapsed = 0;
					HeldMeters = Math.Exp(logDistance);
					logTarget = logDistance;
					logVelocity = 0;
				}
			}
			else if (Phase == "center")
			{
				Elapsed = Mathf.Min(CenterDuration, Elapsed + delta);
				var t = Elapsed / CenterDuration;
				// Smoothstep easing: Elapsed 0.35 gives t 0.25 and a weight of 0.15625.
				rotation = Quaternion.Slerp(StartQuaternion, TargetQuaternion, t * t * (3 - 2 * t));
				logDistance = logTarget = Math.Log(HeldMeters);
				logVelocity = 0;
				if (Elapsed >= CenterDuration)
				{
					Phase = "approach";
					logTarget = Math.Log(TargetMeters);
				}
			}
			else
			{
				rotation = TargetQuaternion;
				GlobeMath.StepLogZoom(ref logDistance, ref logVelocity, logTarget, delta, 2.5);
			}
			// Arrival needs thresholds ten times tighter than the clearance handoff.
			arrived = Phase == "approach" && Math.Abs(logDistance - logTarget) < 0.001 &&
				Math.Abs(logVelocity) < 0.003;
			return rotation;
		}
	}
}

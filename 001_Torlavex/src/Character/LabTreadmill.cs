/*
 * Scrolls a stepped floor under a character: Advance accumulates Travel and eases Phase toward a
 * target set by AlignLanding or ShiftPhase. Their sum, Offset, shifts every query, so Steps and
 * RiserShare sample one moving profile built by Flight.
 */
using UnityEngine;

namespace Torlavex.Character
{
    public sealed class LabTreadmill
    {
        public float Travel
        {
            get;
            private set;
        }
        public float Speed
        {
            get;
            private set;
        }
        public float Phase
        {
            get;
            private set;
        }
        public float Run { get; private set; } = DefaultRun;
        public float Offset
        {
            get
            {
                return Travel + Phase;
            }
        }
        public const float StepRise = 0.12f;
        public const float StepBevel = 0.05f;
        public const float LandingShare = 0.45f;
        public const float DefaultRun = 0.7f;
        public const float PhaseSlew = 1.2f;
        float phaseTarget;
        public void SetRun(float run)
        {
            // NaN or non-positive runs are ignored and the current Run is kept; other values are
            // clamped to 0.3–2.
            if (float.IsNaN(run) || run <= 0)
            {
                return;
            }
            Run = Mathf.Clamp(run, 0.3f, 2f);
        }
        public void Advance(float dt, float speedMps)
        {
            Speed = speedMps;
            if (dt <= 0)
            {
                return;
            }
            Travel += speedMps * dt;
            // Phase moves at most PhaseSlew per second, so alignment shifts arrive gradually.
            Phase = Mathf.MoveTowards(Phase, phaseTarget, PhaseSlew * dt);
        }
        public void Reset()
        {
            Travel = Speed = Phase = phaseTarget = 0;
        }
        public void AlignLanding(float landingZ, float travelUntilLanding)
        {
            float strike = landingZ + Travel + travelUntilLanding + phaseTarget + 0.5f * Run;
            float half = Run * 0.5f;
            // Adds the wrapped error in [-half, half): with Run 0.7, a strike of 0.5 gives -0.185,
            // which moves the strike to 0.315, LandingShare of a step.
            phaseTarget += Mathf.Repeat(LandingShare * Run - strike + half, Run) - half;
        }
        public float LandingError(float landingZ)
        {
            float strike = landingZ + Offset + 0.5f * Run;
            float half = Run * 0.5f;
            return Mathf.Repeat(LandingShare * Run - strike + half, Run) - half;
        }
        public void ShiftPhase(float by)
        {
            phaseTarget += by;
        }
        public float Steps(float z, int direction)
        {
            float centre = Offset + 0.5f * Run;
            // Subtracting the offset's average climb keeps heights at a fixed z bounded as Travel
            // grows; down travel negates the profile and lowers it by one rise.
            float raw = Flight(z + centre, StepRise, Run, StepBevel) - centre * StepRise / Run;
            return direction < 0 ? -raw - StepRise : raw;
        }
        public float RiserShare(float z)
        {
            float centred = Mathf.Repeat(z + Offset + 0.5f * Run, Run);
            // Falls linearly from 1 at the step edge to 0 at the bevel's end, and is 0 over the
            // tread.
            return centred < StepBevel ? 1f - centred / StepBevel : 0f;
        }
        public static float Flight(float along, float rise, float run, float bevel)
        {
            float period = Mathf.Floor(along / run);
            float x = along - period * run;
            // A near-zero bevel gives a sheer riser; otherwise height climbs smoothly from
            // rise*(period-1) to rise*period over the bevel.
            float u = bevel > 1e-5f ? Mathf.Clamp01(x / bevel) : 1f;
            u = u * u * (3f - 2f * u);
            return rise * (period - 1f + u);
        }
    }
}

/*
 * The view-zoom lens: a magnifier held by a key, two fingers or the host, that narrows the field
 * of view by a power eased toward a goal while the camera itself stays put. Aimed turns the view
 * so the aim point (tangent offsets from the view centre at the rest lens) stays where it was on
 * screen as the power grows. Now is the power last published to shaders, shared by every reader
 * that sizes detail by apparent distance.
 */
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// Lens state: power, aim, goal and easing.
    /// </summary>
    public sealed class ViewZoom
    {
        /// <summary>Highest power a goal can reach.</summary>
        public const float MaxPower = 16f;
        /// <summary>Power a first hold goes to, until a dial remembers another.</summary>
        public const float DefaultPower = 8f;
        /// <summary>Rate per second at which the power's logarithm closes on the goal's.</summary>
        public const float EaseRate = 8f;
        /// <summary>A let-go lens ends once its power is within this of 1.</summary>
        const float RestEpsilon = 0.002f;

        /// <summary>The lens power published to shaders; 1 without a lens.</summary>
        public static float Now = 1f;

        /// <summary>The distance a thing at distance metres looks at under the current lens.</summary>
        public static float DetailDistance(float distance) => distance / Mathf.Max(1f, Now);

        /// <summary>The field of view of a rest fov narrowed by power: the half-angle tangent divided by it.</summary>
        public static float Narrowed(float restFov, float power)
        {
            return 2f * Mathf.Atan(Mathf.Tan(restFov * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1f, power)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The look turned so the point at aim keeps its place on screen under the narrowed lens:
        /// at the rest lens it lies at tangent offset aim, at power p it must lie at aim / p.
        /// </summary>
        public static Quaternion Aimed(Quaternion look, Vector2 aim, float power)
        {
            if (aim == Vector2.zero || power <= 1f) return look;
            var atRest = new Vector3(aim.x, aim.y, 1f);
            var narrowed = new Vector3(aim.x / power, aim.y / power, 1f);
            return look * Quaternion.FromToRotation(narrowed, atRest);
        }

        public bool Active { get; private set; }
        /// <summary>True while an input holds the lens; a let-go lens eases back to 1 and ends.</summary>
        public bool Held { get; private set; }
        public float Power { get; private set; } = 1f;
        public float Goal { get; private set; } = 1f;
        /// <summary>The last remembered dial, which the next hold goes to.</summary>
        public float Dialled { get; private set; } = DefaultPower;
        /// <summary>Tangent offsets from the view centre at the rest lens.</summary>
        public Vector2 Aim { get; private set; }

        /// <summary>Holds the lens at an aim, heading for power.</summary>
        public void Hold(Vector2 aim, float power)
        {
            if (!Active) Power = 1f;
            Active = Held = true;
            Aim = aim;
            Goal = Mathf.Clamp(power, 1f, MaxPower);
        }

        public void AimAt(Vector2 aim)
        {
            Aim = aim;
        }

        /// <summary>Moves the aim by delta, kept inside ±bounds.</summary>
        public void Slide(Vector2 delta, Vector2 bounds)
        {
            Vector2 aim = Aim + delta;
            Aim = new Vector2(Mathf.Clamp(aim.x, -bounds.x, bounds.x), Mathf.Clamp(aim.y, -bounds.y, bounds.y));
        }

        /// <summary>
        /// Multiplies the goal by ratio, kept between floor and MaxPower; remember makes it the
        /// power the next hold goes to.
        /// </summary>
        public void Dial(float ratio, float floor, bool remember)
        {
            if (!(ratio > 0f)) return;
            Goal = Mathf.Clamp(Goal * ratio, floor, MaxPower);
            if (remember) Dialled = Goal;
        }

        /// <summary>Releases the lens: it eases back to power 1 and then ends.</summary>
        public void LetGo()
        {
            Held = false;
            Goal = 1f;
        }

        /// <summary>Ends the lens at once.</summary>
        public void Stop()
        {
            Active = Held = false;
            Power = Goal = 1f;
            Aim = Vector2.zero;
        }

        /// <summary>Eases the power toward the goal; a let-go lens that reaches rest ends.</summary>
        public void Step(float delta)
        {
            if (!Active) return;
            float k = 1f - Mathf.Exp(-EaseRate * Mathf.Max(0f, delta));
            Power = Mathf.Exp(Mathf.Lerp(Mathf.Log(Power), Mathf.Log(Goal), k));
            if (!Held && Power <= 1f + RestEpsilon) Stop();
        }
    }
}

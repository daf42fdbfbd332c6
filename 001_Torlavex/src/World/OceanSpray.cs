/*
 * Collects, each frame, the foam and spray patches an ocean shader draws into two parallel arrays.
 * A caller clears the set, then calls AddEvent for each whale event and AddWake for each vessel,
 * and the shader reads the first Count slots of centres and shape. Every drop and patch is a pure
 * function of a seed and an age, so asking again for the same time gives the same set. Once the
 * set is full, later patches are dropped without notice, so whatever is added first wins.
 */
using UnityEngine;

namespace Torlavex.World {
  /// <summary>
  /// Foam and spray patches gathered per frame: whale blows, breaches and
  /// flukes, and vessel wakes. Up to Capacity patches, cleared every frame and
  /// refilled; each slot is a centre plus (radius, dissolve, seed, flat).
  /// </summary>
  public sealed class OceanSpray {
    /// <summary>
    /// Add silently rejects anything past this count, so events and wakes added late in a frame
    /// lose out first.
    /// </summary>
    public const int Capacity = 512;

    /// <remarks>Drift applied to every drop of spray, per second of age.</remarks>
    public static readonly Vector3 Wind = new Vector3(-3.5f, 0f, -1.2f);
    /// <summary>
    /// Slot i of centres and slot i of shape describe one patch, and only slots below Count are
    /// valid; slots above it keep stale data from earlier frames.
    /// </summary>
    public readonly Vector3[] centres = new Vector3[Capacity];
    public readonly Vector4[] shape = new Vector4[Capacity];

    public int Count { get; private set; }

    /// <summary>
    /// Resets the count only and leaves the arrays as they are; refilling overwrites them from slot
    /// 0.
    /// </summary>
    public void Clear() => Count = 0;

    void Add(Vector3 centre, float radius, float dissolve, float seed,
             bool flat = false) {
      // A patch needs a free slot, a positive radius and dissolve below 1, so a drop that has
      // fully faded (dissolve 1) never uses up a slot.
      if (Count >= Capacity || dissolve >= 1f || radius <= 0f) return;
      centres[Count] = centre;
      shape[Count] = new Vector4(radius, Mathf.Clamp01(dissolve), seed,
                                 flat ? 1f : 0f);
      Count++;
    }

    /// <summary>
    /// A deterministic per-seed value: the same seed and k always give the same result, and Burst
    /// and Foam use it as a lerp factor.
    /// </summary>
    static float Unit(uint seed, uint k) =>
      (float)Humpbacks.Unit(Humpbacks.Hash(seed, k, 0x5B1A5Bu, 0xCEA7u));

    /// <summary>
    /// The spray and foam one whale event owes at `seconds` into it: a blow's
    /// plume, a breach's rise, fall and splash with the foam it leaves, and a
    /// fluke's drip and the foam where it dived.
    /// </summary>
    public void AddEvent(in Humpbacks.Event e, float seconds, Vector3 sea,
                         Vector3 whale, Vector3 axis) {
      switch (e.kind) {
        case Humpbacks.Kind.Blow: {
          // The plume rises at sea height, 3.9 m ahead of the whale along its flattened axis, and
          // begins 1.3 s into the event.
          Vector3 origin = new Vector3(whale.x, sea.y, whale.z)
                         + Flat(axis) * 3.9f;
          // Each Burst call gets its own channel (1 to 5), so the bursts of one event draw
          // different drops from the same event seed.
          Burst(e.seed, 1u, seconds - 1.3f, origin, 80,
                (5.5f, 9f), (0.1f, 1f), (2.4f, 3.8f), (0.08f, 0.28f),
                drag: 2.0f, gravity: 0.5f, spreadAlong: 0.25f,
                along: Flat(axis), emit: 0.5f, grow: 3.4f, mist: 0.45f);
          return;
        }
        case Humpbacks.Kind.Breach: {
          Vector3 origin = new Vector3(whale.x, sea.y, whale.z)
                         + Flat(axis) * 3.25f;
          Burst(e.seed, 2u, seconds - 0.8f, origin, 30,
                (3f, 8f), (1.5f, 4f), (1.4f, 2.4f), (0.5f, 1.6f),
                drag: 0.35f, gravity: 9.81f, spreadAlong: 2.5f,
                along: Flat(axis));
          // Time since the breach impact; it is negative before impact, and Burst and Foam then
          // return at once.
          float late = seconds - Humpbacks.BreachImpact;
          Vector3 site = new Vector3(whale.x, sea.y, whale.z);
          Burst(e.seed, 3u, late, site, 110,
                (7f, 15f), (2f, 7f), (2.2f, 3.6f), (0.9f, 2.6f),
                drag: 0.3f, gravity: 9.81f, spreadAlong: 6.5f,
                along: Flat(axis));
          // A slow, light mist burst that starts 0.2 s after the impact splash.
          Burst(e.seed, 4u, late - 0.2f, site, 30, (1.5f, 4f), (1.5f, 5f),
                (5f, 8f), (2.5f, 5.5f), drag: 1.2f, gravity: 0.3f,
                spreadAlong: 6f, along: Flat(axis));
          // Foam appears at impact and spreads from 12 to 22 m over 14 s.
          if (late > 0f)
            Foam(e.seed, site, axis, late, 12f, 22f, seconds: 14f);
          return;
        }
        case Humpbacks.Kind.Fluke: {
          // The tail point is 6.11 m back along the axis, and it drips only while it is above the
          // sea surface.
          Vector3 at = whale - axis * 6.11f;
          if (at.y > sea.y)
            Burst(e.seed, 5u, seconds - 2.2f, at, 14, (0.2f, 1.2f), (0.2f, 0.9f),
                  (0.8f, 1.6f), (0.2f, 0.6f), drag: 0.2f, gravity: 9.81f,
                  spreadAlong: 0.6f, repeat: 0.35f);
          if (seconds > 4.5f)
            Foam(e.seed, new Vector3(whale.x, sea.y, whale.z), axis, seconds - 4.5f,
                 r0: 5f, r1: 9f, seconds: 8f);
          return;
        }
      }
    }

    /// <summary>
    /// Gives a horizontal unit direction; a vertical or zero vector falls back to forward rather
    /// than normalizing a near-zero length.
    /// </summary>
    static Vector3 Flat(Vector3 v) {
      v.y = 0f;
      return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
    }

    /// <summary>
    /// A cluster of drops with exponential drag, one hash per drop so the set
    /// is the same for any time it is evaluated at.
    /// <para>
    /// Drag is velocity decay (speed e^-drag*t); 0 is gravity alone. Spread
    /// runs along `along` and across it at a third of that. `repeat`, when
    /// > 0, fires drop i at age - i * repeat instead of a random phase in
    /// [0, emit]. `grow` is width's dependence on age.
    /// </para>
    /// <para>
    /// `mist` is a drop's dissolve at birth; it rises to 1 over the later part
    /// of the drop's life.
    /// </para>
    /// </summary>
    void Burst(uint seed, uint channel, float age, Vector3 origin,
               int count, (float, float) up, (float, float) out_,
               (float, float) life, (float, float) radius,
               float drag, float gravity, float spreadAlong = 0.6f,
               Vector3 along = default, float repeat = 0f,
               float emit = 0.25f, float grow = 0.9f, float mist = 0f) {
      if (age < 0f) return;
      if (along == default) along = Vector3.forward;
      Vector3 cross = Vector3.Cross(Vector3.up, along).normalized;
      // One base hash per event seed and channel; each drop's values then come from that hash with
      // their own index.
      uint s = Humpbacks.Hash(seed, channel, 0xB0B5u, 1u);
      for (uint i = 0u; i < count; i++) {
        // Each drop owns 16 hash indices (i*16 to i*16+15), of which p 0 to 8 are used, so two
        // drops never share a value.
        float U(uint p) => Unit(s, i * 16u + p);
        // With repeat, drops fire in sequence: for repeat 0.35, drop 3 is 1.05 s younger than the
        // burst; otherwise each drop starts at a random point within emit seconds.
        float t = age - (repeat > 0f ? i * repeat : U(0u) * emit);
        if (t < 0f) continue;
        float life_ = Mathf.Lerp(life.Item1, life.Item2, U(1u));
        if (t > life_) continue;
        float a = U(2u) * Mathf.PI * 2f;
        Vector3 h = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))
                  * Mathf.Lerp(out_.Item1, out_.Item2, U(3u));
        Vector3 launch = new Vector3(h.x, Mathf.Lerp(up.Item1, up.Item2, U(4u)),
                                     h.z);
        Vector3 origin_ = origin
          + along  * ((U(5u) * 2f - 1f) * spreadAlong)
          + cross * ((U(6u) * 2f - 1f) * spreadAlong * 0.3f);
        // The distance travelled at speed e^-drag*t, integrated over t: for drag 2 and t 1 that is
        // (1 - e^-2)/2, about 0.43, against 1 with no drag.
        float coast = drag > 0f ? (1f - Mathf.Exp(-drag * t)) / drag : t;
        Vector3 at = origin_ + launch * coast + Wind * (t * 0.6f)
                   + Vector3.down * (0.5f * gravity * t * t);
        // Drops that have fallen more than 0.2 m below the burst origin have sunk and are skipped.
        if (at.y < origin.y - 0.2f) continue;
        // Width scales from 0.55 at birth to 0.55 + grow at the end of life, for example 0.55 to
        // 1.45 with the default grow of 0.9.
        float r = Mathf.Lerp(radius.Item1, radius.Item2, U(7u))
                * (0.55f + grow * Mathf.Sqrt(t / life_));
        // Dissolve holds at mist for the first 35% of the drop's life, then eases to 1, where Add
        // drops the patch.
        float lit = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(life_ * 0.35f, life_, t));
        Add(at, r, Mathf.Lerp(mist, 1f, lit), U(8u));
      }
    }

    /// <summary>
    /// A flat foam patch just above the sea, a little ahead of `at` along the
    /// axis, widening from r0 to r1 and dissolving over `seconds`.
    /// </summary>
    void Foam(uint seed, Vector3 at, Vector3 axis, float age, float r0, float r1,
              float seconds) {
      if (age < 0f || age > seconds) return;
      // Radius grows with the square root of u, so the patch spreads fast at first; dissolve eases
      // from 0 at u 0.15 up to 1 at u 1. The seed is fixed, so the patch keeps one look for its
      // whole life.
      float u = age / seconds;
      Add(at + Flat(axis) * 1.5f + Vector3.up * 0.05f, Mathf.Lerp(r0, r1, Mathf.Sqrt(u)),
          Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 1f, u)), Unit(seed, 99u), flat: true);
    }

    /// <summary>
    /// A vessel's wake: a flat patch at bow and stern that firms up with
    /// speed, then `patches` patches along the trail, wider and fainter the
    /// further back they lie. Nothing below 1.5 m/s.
    /// </summary>
    public void AddWake(uint seed, float speed, float beam,
                        Vector3 bow, Vector3 stern, Vector3[] trail, int patches) {
      if (speed < 1.5f) return;
      // Firmness b runs from 0 at 1.5 m/s to 1 at 6.5 m/s: at 4 m/s b is 0.5, which gives the bow
      // a dissolve of 0.725 and the stern 0.625.
      float b = Mathf.Clamp01((speed - 1.5f) / 5f);
      Add(bow + Vector3.up * 0.05f, beam * 0.55f, 1f - 0.55f * b, Unit(seed, 1u),
          flat: true);
      Add(stern + Vector3.up * 0.05f, beam * 0.7f, 1f - 0.75f * b, Unit(seed, 2u),
          flat: true);
      // trail needs at least patches entries. At low speed the (1 - b) * 0.3 term pushes the far
      // patches to a dissolve of 1 or more, so Add drops them.
      for (int i = 1; i <= patches; i++) {
        float u = (float)i / patches;
        Add(trail[i - 1] + Vector3.up * 0.05f, beam * (1.1f + 1.6f * u),
            Mathf.Lerp(0.30f, 0.95f, u) + (1f - b) * 0.3f, Unit(seed, (uint)(10 + i)),
            flat: true);
      }
    }
  }
}

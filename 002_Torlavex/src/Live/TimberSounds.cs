/*
 * Names, clip counts and base levels of the falling-tree clips sit in parallel arrays indexed by
 * Crack and Crash, so any other id throws.
 */
using UnityEngine;

namespace Torlavex.Live;

/// A timber clip's height-scaled level, and the bank from which a fresh one is drawn.
public static class TimberSounds
{
    public const int Crack = 0;
    public const int Crash = 1;

    /// The height a clip plays at native levels.
    public const float ReferenceHeight = 8f;

    public const float SnapPitch = 1.7f;

    /// The snap's own level: far short of the crack.
    public const float SnapLevel = 0.3f;

    static readonly string[] names = { "timber-crack", "timber-crash" };
    static readonly int[] clipCounts = { 3, 3 };  // each `Ambience/{name}-{n}`

    public static string Name(int sound) => names[sound];
    public static int ClipCount(int sound) => clipCounts[sound];

    /// The Resources path of a sound's `n`th clip.
    public static string Path(int sound, int n) => $"Ambience/{names[sound]}-{n}";

    /// Gain at `height`: the sound's own level, louder for a taller tree.
    public static float Level(int sound, float height) =>
        levels[sound] * Mathf.Clamp(height / ReferenceHeight, 0.5f, 1.2f);

    /// The snap's gain at `height`: its own level, a little quieter on a short tree.
    public static float SnapLevelFor(float height) =>
        SnapLevel * Mathf.Clamp(height / 3f, 0.5f, 1f);

    /// <summary>
    /// The crack plays at 0.75 and the crash at full level; a 4 m crash gives 1 × 0.5 = 0.5, and
    /// trees above 9.6 m are capped at 1.2.
    /// </summary>
    static readonly float[] levels = { 0.75f, 1f };
}

/*
 * Drives one global shader float that hides the hex outline at 1 and shows it at 0. The value is
 * set before the first scene from the launch flag and afterwards by Hide.
 */
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// The hex outline's global kill switch (GROUND-INK.md §7.1) —
    /// presentation only.  SetGlobalFloat rather than a SetColor per
    /// frame: the ink is one shared material, so a per-frame set would
    /// re-upload the material's whole constant buffer every camera
    /// frame (QUALITY.md rule 11).
    /// </summary>
    public static class GroundInk
    {
        /// <summary>
        /// Resolved once, so each Hide passes the integer id instead of looking up the name again.
        /// </summary>
        static readonly int HiddenId = Shader.PropertyToID("_GroundInkHidden");

        /// DEBUG.md: -noHexLines launches with the outline hidden from
        /// the first frame.
        public static bool HiddenByLaunch => LaunchArguments.Has("-noHexLines");

        /// The dialog's Graphics toggle, also on a "view" play (§7.1's
        /// wrinkle: a watcher keeps their own toggle independently of
        /// the owner).
        public static void Hide(bool hidden) => Shader.SetGlobalFloat(HiddenId, hidden ? 1f : 0f);

        /// <summary>
        /// BeforeSceneLoad runs this before any scene loads, so the launch flag takes effect from
        /// the first frame. Later Hide calls override it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void AtLaunch() => Hide(HiddenByLaunch);
    }
}

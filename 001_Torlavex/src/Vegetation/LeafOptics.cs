/*
 * Reads the leaf optics launch flags before the first scene loads, checks them, and publishes them
 * as the global shader values _LeafOptics and _LeafOpticsMobile. Bad values throw an
 * ArgumentException instead of being clamped.
 */
using System;
using System.Globalization;

using UnityEngine;

using Torlavex;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Sets the global leaf optics shader values from the launch arguments: the step
    /// (-leafOptics), the light through a leaf, the light from behind and the crown term.
    /// Mobile tiers draw their steps through _LeafOpticsMobile instead.
    /// </summary>
    public static class LeafOptics
    {
        const int Steps = 5;
        public const int MobileSteps = 4;
        public const int MobileDefault = 4;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Apply()
        {
            bool mobile = QualityTier.Mobile;
            int most = mobile ? MobileSteps : Steps;
            // The default is the highest step for the tier: 5 elsewhere, 4 on mobile.
            float step = Number("-leafOptics") ?? (mobile ? MobileDefault : Steps);
            // The step must be a whole number in range. So 2.5 fails, and on mobile 5 fails
            // because the limit there is 4.
            if (step < 0f || step > most || step != Mathf.Floor(step))
                throw new ArgumentException($"-leafOptics: {step} is not a step from 0 to {most}"
                    + (mobile ? $" (the {QualityTier.Current} tier draws the steps that read no texture, up to {MobileSteps})" : ""));

            float through = Number("-leafOpticsThrough") ?? 1f;
            float behind = Number("-leafOpticsBehind") ?? 3f;
            float crown = Number("-leafOpticsCrown") ?? 0.3f;
            if (through < 0f || behind < 0f || crown < 0f)
                throw new ArgumentException("-leafOpticsThrough, -leafOpticsBehind and -leafOpticsCrown take numbers of 0 or more");

            // Only one output carries the step: on mobile x is 0 and _LeafOpticsMobile holds it,
            // elsewhere the reverse. Behind is scaled by 0.01, so the default 3 becomes 0.03.
            Shader.SetGlobalVector("_LeafOptics", new Vector4(mobile ? 0f : step, through, behind * 0.01f, crown));
            Shader.SetGlobalFloat("_LeafOpticsMobile", mobile ? step : 0f);
        }

        /// <summary>The flag's number, or null where it was not given.</summary>
        static float? Number(string flag)
        {
            string value = LaunchArguments.Value(flag);
            // A missing or empty flag yields null so the caller's default applies. Text that is
            // present but not a number throws.
            if (string.IsNullOrEmpty(value)) return null;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                throw new ArgumentException(flag + ": '" + value + "' is not a number");
            return number;
        }
    }
}

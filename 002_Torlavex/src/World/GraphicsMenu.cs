/*
 * Describes graphics settings for a menu. Each GraphicsOption holds delegates to read, set and
 * restore its value, plus when a change takes effect. From these it derives its label, its hover
 * text and whether it can be changed now. GraphicsMenu gets the option list once from a
 * configurable source, looks options up by Id and restores defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;

namespace Torlavex.World
{
    // One choice in the graphics menu: how it is shown, how it reads and sets its value, and when a
    // change takes effect.
    public sealed class GraphicsOption
    {
        // When a change shows. The menu tells the player before they make it.
        public enum Effect
        {
            Now,        // visible with the next frame
            NextSite,   // the site is made once: shows on the next load
            Restart,    // the graphics backend cannot be traded mid-run; takes with the next start
        }

        public enum Kind { Toggle, Slider }

        public string Id;
        public string Heading, Label, Tooltip, Footnote, Argument;
        public Kind Type;
        public Effect Applies;
        public float Min, Max = 1f, Step;
        public Func<float, string> Format;

        public Func<float> Get;                 // the current value; for a toggle: 1 or 0
        public Action<float> Set;               // applies a value
        public Func<float> Default;             // what Restore defaults means
        public Action Restore;                  // custom restore path; falls back to Set(Default())

        // When the control is disabled, the reason, so a greyed control can say why rather than
        // only no.
        public Func<string> Unavailable;
        /// <summary>
        /// Null means available. Any non-null string marks the option as unavailable and gives the
        /// reason.
        /// </summary>
        public string WhyUnavailable => Unavailable?.Invoke();

        // Whether the player can change it now: it has something to set, takes effect before a
        // restart, and nothing makes it unavailable.
        public bool Changeable => Set != null && Applies != Effect.Restart && WhyUnavailable == null;

        // The label with a note of when a change shows.
        public string LabelText => Applies switch
        {
            Effect.NextSite => Label + " (next site load)",
            Effect.Restart => Label + " (restart)",
            _ => Label,
        };

        public string HoverText
        {
            get
            {
                var text = Tooltip;
                // A null Tooltip acts as an empty string in this concatenation, so the note still
                // appears.
                if (!string.IsNullOrEmpty(Argument)) text += " · " + Tips.LaunchArgument(Argument);
                return text + (Applies switch
                {
                    Effect.NextSite => " · shows on next site load",
                    Effect.Restart => " · restart only",
                    _ => "",
                });
            }
        }
    }

    public static class GraphicsMenu
    {
        public static string SiteId;

        // The options under this menu, however the build configures them. A null source, or one that
        // returns nothing, is the same as no options, so the menu stays out of the way.
        public static Func<List<GraphicsOption>> Source;

        /// <summary>
        /// This is filled on the first call to Source that returns a non-null list. Later changes
        /// to Source are then ignored. While Source is null, or returns null, it is asked again on
        /// every read.
        /// </summary>
        static List<GraphicsOption> all;
        public static IReadOnlyList<GraphicsOption> All =>
            (all ??= Source?.Invoke()) ?? (IReadOnlyList<GraphicsOption>)Array.Empty<GraphicsOption>();
        /// <summary>
        /// Returns the first option with a matching Id if several share one, or null if none
        /// matches.
        /// </summary>
        public static GraphicsOption Find(string id) => All.FirstOrDefault(option => option.Id == id);

        // Put back to what the build picked. An option the player could not reach does not get set
        // just because a reset was asked for.
        public static void RestoreDefaults()
        {
            foreach (var option in All)
            {
                // Changeable is false for options that only apply on restart, so a reset never
                // sets those, along with options that have no Set or are unavailable.
                if (!option.Changeable) continue;
                if (option.Restore != null) option.Restore();
                else option.Set(option.Default());
            }
        }
    }
}

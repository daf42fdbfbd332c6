/*
 * Paints the seasons line from the bootstrap's Seasons. BuildCalendar makes the desktop month and
 * weather labels, hidden through inline display. BuildTouchCalendar makes the touch box, hidden
 * through the "hidden" class. On each throttled refresh, RefreshCalendar shows at most one of the
 * two: only in SiteMode with live seasons, and chosen by touchActive. Text and tooltips are
 * written only when they change. Tapping the touch box puts the month hover in the status line for
 * four seconds.
 */
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // The seasons line: the bootstrap's calendar, a month word and a weather line,
    // painted in the title column on desktop and in its own box on touch.
    public sealed partial class Hud
    {
        /// <summary>Test door: the painted month word or null while hidden.</summary>
        public string? MonthWordForTest => touchActive
            ? (frCalendar == null || frCalendar.ClassListContains("hidden") ? null : frMonth.text)
            : monthLabel != null && monthLabel.style.display != DisplayStyle.None ? monthLabel.text : null;

        /// <summary>Test door: the painted weather sentence or null while hidden.</summary>
        public string? WeatherLineForTest => touchActive
            ? (frCalendar == null || frCalendar.ClassListContains("hidden") ? null : frWeather.text)
            : weatherLabel != null && weatherLabel.style.display != DisplayStyle.None ? weatherLabel.text : null;

        /// <summary>Test door: the touch calendar box, or null before it is built.</summary>
        public VisualElement? TouchCalendarForTest => frCalendar;

        // Pending clear of the touch month hover; replaced on each tap.
        IVisualElementScheduledItem? touchMonthHoverClear;

        /// <summary>World title column, second self-hiding cell. Desktop painter for the
        /// seasons line; the touch rail's path owns its own box.</summary>
        void BuildCalendar(VisualElement chip)
        {
            monthLabel = Text(chip, "", "location-name", "calendar-month", "w5");
            monthLabel.name = "calendar-month";
            // The desktop labels are hidden through inline display rather than a class, and
            // RefreshCalendar toggles that same style.
            monthLabel.style.display = DisplayStyle.None;
            weatherLabel = Text(chip, "", "calendar-weather");
            weatherLabel.name = "calendar-weather";
            weatherLabel.style.display = DisplayStyle.None;
        }

        /// <summary>Touch month box, drawn in phoneRoot.</summary>
        void BuildTouchCalendar()
        {
            frCalendar = Box(phoneRoot, "fr-calendar", "hidden");
            frCalendar.name = "frame-calendar";
            frMonth = Text(frCalendar, "", "fr-calendar-month", "w6");
            frMonth.name = "frame-calendar-month";
            frWeather = Text(frCalendar, "", "fr-calendar-weather");
            frWeather.name = "frame-calendar-weather";
            // Pointerdown, no trickle-down.
            frCalendar.RegisterCallback<PointerDownEvent>(e => { e.StopPropagation(); ShowTouchMonthHover(); });
        }

        void ShowTouchMonthHover()
        {
            var seasons = bootstrap?.Seasons;
            // Nothing is shown unless seasons exist and are live.
            if (seasons == null || !seasons.Live) return;
            SetStatusLine("calendar", seasons.MonthHover);
            touchMonthHoverClear?.Pause();
            touchMonthHoverClear = frCalendar.schedule.Execute(() => SetStatusLine("calendar", null));
            touchMonthHoverClear.ExecuteLater(4000);
        }

        /// <summary>Dock painter: each branch re-applies only on change.</summary>
        void RefreshCalendar()
        {
            var seasons = bootstrap?.Seasons;
            // show is false when Seasons is null, not live, or the HUD is not in SiteMode.
            bool show = SiteMode && seasons is { Live: true };
            if (monthLabel != null)
            {
                // Both labels always share one display state, so only the month label's display is
                // compared before both are set.
                var flex = show && !touchActive ? DisplayStyle.Flex : DisplayStyle.None;
                if (monthLabel.style.display != flex)
                {
                    monthLabel.style.display = flex;
                    weatherLabel.style.display = flex;
                }
                if (show)
                {
                    // The desktop month word is prefixed: "March" paints as "· March". The touch
                    // box shows the bare word.
                    string word = "· " + seasons!.MonthWord;
                    if (monthLabel.text != word) monthLabel.text = word;
                    string line = seasons.WeatherLine;
                    if (weatherLabel.text != line) weatherLabel.text = line;
                    string hover = seasons.MonthHover;
                    // Both labels carry the same hover text, so the month label's tooltip stands
                    // in for both when checking for a change.
                    if (monthLabel.tooltip != hover)
                    {
                        monthLabel.tooltip = hover;
                        weatherLabel.tooltip = hover;
                    }
                }
            }
            // The touch box is null until BuildTouchCalendar has run.
            if (frCalendar != null)
            {
                // Unlike the desktop branch, Show is applied on every refresh.
                Show(frCalendar, show && touchActive);
                if (show && touchActive)
                {
                    if (frMonth.text != seasons!.MonthWord) frMonth.text = seasons.MonthWord;
                    string line = seasons.WeatherLine;
                    if (frWeather.text != line) frWeather.text = line;
                }
            }
        }
    }
}

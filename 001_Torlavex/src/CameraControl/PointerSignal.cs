/*
 * Turns pointer input into PointerSignal records, either from entries of the native Mac event
 * buffer or from whitespace-separated recording lines, so later code can read both sources the
 * same way. Every signal is built through a static factory, which fills the fields its kind does
 * not use with None, false or NaN. Parse reads the seconds and the kind name, then the values that
 * kind needs. It throws a FormatException that quotes the line when a part is missing or
 * unreadable.
 */
using System;
using System.Globalization;

namespace Torlavex.CameraControl
{
    /// <summary>One pointer-device signal, as a normalized record: a native
    /// Mac scroll, magnify or rotate event, a Windows wheel notch together
    /// with how long ago the pad last saw a touch, or a middle-button press.
    /// </summary>
    public readonly struct PointerSignal
    {
        /// <summary>
        /// Which factory built the signal; it decides which of the other fields carry meaning.
        /// </summary>
        public readonly SignalKind Kind;
        /// The scroll's own phase; ScrollPhase.None on Windows.
        public readonly ScrollPhase Phase;
        /// The scroll's momentum phase; Mac only.
        public readonly ScrollPhase Momentum;
        /// True when the scroll carried pixel resolution rather than wheel
        /// notches.
        public readonly bool Precise;
        /// Seconds since the most recent touch of the pointer-device surface;
        /// NaN stands for unknown.
        public readonly double PadAge;
        /// When the event landed, in seconds on the stream's own clock.
        public readonly double Seconds;

        /// <summary>
        /// Private, so every signal comes from a factory; PadAge stays NaN for every kind but
        /// WindowsWheel.
        /// </summary>
        private PointerSignal(SignalKind kind, ScrollPhase phase,
            ScrollPhase momentum, bool precise, double padAge, double seconds)
        {
            Kind = kind; Phase = phase; Momentum = momentum;
            Precise = precise; PadAge = padAge; Seconds = seconds;
        }

        /// A native scroll event, a momentum tail included.
        public static PointerSignal MacScroll(ScrollPhase phase,
            ScrollPhase momentum, bool precise, double seconds = 0.0)
        {
            return new PointerSignal(SignalKind.MacScroll, phase, momentum,
                precise, double.NaN, seconds);
        }

        /// A native magnify event; without a phase it counts as a live change.
        public static PointerSignal Magnify(
            ScrollPhase phase = ScrollPhase.Changed, double seconds = 0.0)
        {
            return new PointerSignal(SignalKind.Magnify, phase,
                ScrollPhase.None, false, double.NaN, seconds);
        }

        /// A native rotate event; without a phase it counts as a live change.
        public static PointerSignal Rotate(
            ScrollPhase phase = ScrollPhase.Changed, double seconds = 0.0)
        {
            return new PointerSignal(SignalKind.Rotate, phase,
                ScrollPhase.None, false, double.NaN, seconds);
        }

        /// A wheel notch; padAge is how long ago the pointer-device surface
        /// last saw a finger down (NaN, unknown).
        public static PointerSignal WindowsWheel(double padAge, double seconds = 0.0)
        {
            return new PointerSignal(SignalKind.WindowsWheel, ScrollPhase.None,
                ScrollPhase.None, false, padAge, seconds);
        }

        /// A middle-button press.
        public static PointerSignal MiddleButton(double seconds = 0.0)
        {
            return new PointerSignal(SignalKind.MiddleButton, ScrollPhase.None,
                ScrollPhase.None, false, double.NaN, seconds);
        }

        /// One entry of the native Mac event buffer turned into a signal.
        /// False for every kind other than scroll, magnify and rotate.
        public static bool FromMac(in MacTrackpad.Event item, out PointerSignal signal)
        {
            var phase = (ScrollPhase)item.Phase;
            switch (item.Kind)
            {
                case 1: // scroll
                    // Bit 0 of Flags sets Precise. Only scrolls carry a momentum phase; magnify
                    // and rotate get ScrollPhase.None.
                    signal = MacScroll(phase, (ScrollPhase)item.MomentumPhase,
                        (item.Flags & 1) != 0, item.Seconds);
                    return true;
                case 2: // magnify
                    signal = Magnify(phase, item.Seconds);
                    return true;
                case 3: // rotate
                    signal = Rotate(phase, item.Seconds);
                    return true;
                default:
                    signal = default;
                    return false;
            }
        }

        /// <summary>
        /// The index of each name is the case number Parse switches on, so reordering this array
        /// changes which factory a name reaches.
        /// </summary>
        private static readonly string[] KindNames =
            { "mac-scroll", "magnify", "rotate", "windows-wheel", "middle-button" };

        /// <summary>
        /// MayBegin is written with a hyphen and every other phase as its lowercased enum name,
        /// which is the text ParsePhase accepts back.
        /// </summary>
        private static string PhaseName(ScrollPhase phase)
        {
            return phase == ScrollPhase.MayBegin
                ? "may-begin"
                : phase.ToString().ToLowerInvariant();
        }

        private static ScrollPhase ParsePhase(string text)
        {
            // Handled by hand because the enum name has no hyphen, so Enum.TryParse would not
            // match this spelling.
            if (text == "may-begin")
                return ScrollPhase.MayBegin;
            // Matching ignores case, so 'Began' works. IsDefined rejects numeric text such as
            // '42', which TryParse would otherwise turn into an undefined phase.
            if (!Enum.TryParse(text, true, out ScrollPhase phase) ||
                !Enum.IsDefined(typeof(ScrollPhase), phase))
                throw new FormatException(
                    "'" + text + "' is no phase (none, began, stationary, " +
                    "changed, ended, cancelled, may-begin)");
            return phase;
        }

        /// One recording line, seconds then kind then the kind's own values:
        ///   seconds mac-scroll phase momentum-phase precise|wheel
        ///   seconds magnify [phase]
        ///   seconds rotate [phase]
        ///   seconds windows-wheel pad-seconds|none|off
        ///   seconds middle-button
        public static PointerSignal Parse(string line)
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries lets a run
            // of spaces or tabs count as a single gap.
            var parts = line.Split((char[])null,
                StringSplitOptions.RemoveEmptyEntries);
            // Seconds are read with the invariant culture, so '0.5' parses the same under every
            // locale.
            if (parts.Length < 2 || !double.TryParse(parts[0],
                NumberStyles.Float, CultureInfo.InvariantCulture,
                out double seconds))
                throw new FormatException("'" + line +
                    "': a line starts with the seconds and the kind");
            // An unknown kind name gives -1 and falls through to the default case, which lists the
            // valid names.
            int kind = Array.IndexOf(KindNames, parts[1]);

            // Only the known-kind cases call this, so KindNames[kind] is in range. A mac-scroll
            // line without its fifth token fails at Part(4) and reports that it needs 3 values
            // after the kind.
            string Part(int index) => index < parts.Length
                ? parts[index]
                : throw new FormatException(
                    "'" + line + "': " + KindNames[kind] +
                    " needs " + (index - 1) + " values after the kind");

            switch (kind)
            {
                // For example, '1.25 mac-scroll began none precise' gives phase Began, momentum
                // None and Precise true at 1.25 seconds.
                case 0:
                {
                    var precise = Part(4);
                    if (precise != "precise" && precise != "wheel")
                        throw new FormatException("'" + line +
                            "': the last value is precise or wheel");
                    return MacScroll(ParsePhase(Part(2)), ParsePhase(Part(3)),
                        precise == "precise", seconds);
                }
                // The phase is optional: '0.5 magnify' yields a Changed magnify at 0.5 seconds,
                // and rotate below works the same way.
                case 1:
                    return Magnify(parts.Length > 2 ? ParsePhase(parts[2])
                        : ScrollPhase.Changed, seconds);
                case 2:
                    return Rotate(parts.Length > 2 ? ParsePhase(parts[2])
                        : ScrollPhase.Changed, seconds);
                case 3:
                {
                    var pad = Part(2);
                    double padAge;
                    switch (pad)
                    {
                        // 'off' keeps the age unknown as NaN. 'none' means no touch was ever seen,
                        // and its infinite age lies past every threshold the detector compares
                        // against.
                        case "off":
                            padAge = double.NaN;
                            break;
                        case "none":
                            padAge = double.PositiveInfinity;
                            break;
                        default:
                            // The test !(age >= 0.0) rejects negative ages and also NaN, because
                            // every comparison with NaN is false.
                            if (!double.TryParse(pad, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out var age)
                                || !(age >= 0.0))
                                throw new FormatException("'" + line +
                                    "': the pad age is seconds, none or off");
                            padAge = age;
                            break;
                    }
                    return WindowsWheel(padAge, seconds);
                }
                case 4:
                    return MiddleButton(seconds);
                default:
                    // Reached for the -1 index of an unrecognised kind name.
                    throw new FormatException("'" + line + "': '" + parts[1] +
                        "' is no kind (" + string.Join(", ", KindNames) + ")");
            }
        }
    }
}

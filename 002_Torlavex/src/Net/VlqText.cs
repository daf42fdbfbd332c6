/*
 * Turns world-file values into text and back. Whole numbers are written as little-endian VLQ
 * digits from the base64url alphabet, and signed ones are first zigzag-mapped to unsigned. Doubles
 * are written as eleven characters of their big-endian bytes, and strings are escaped the way
 * encodeURIComponent does. Crc32Hex gives a checksum over a span of the text. Writer appends to
 * one StringBuilder, and Reader walks one string through its public position At, so both sides
 * must handle Raw pieces and values in the same order. Every failure surfaces as a FormatException
 * that starts with "World file:".
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Torlavex.Net {
    /// <summary>The world file's base64 VLQ numbers, its URI escaping of strings,
    /// its doubles and its CRC-32.</summary>
    public static class VlqText {
        /// <summary>
        /// The base64url digits, in value order.
        /// </summary>
        private const string Digits = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

        /// <summary>
        /// Reverse lookup of Digits for the 128 ASCII codes; characters not in Digits map to -1.
        /// Reader checks c &lt; 0x80 before indexing, so other characters never reach the array.
        /// </summary>
        private static sbyte[] MakeValues() {
            sbyte[] values = new sbyte[128];
            for (int i = 0; i < values.Length; i++) {
                values[i] = -1;
            }

            // Each digit character gets its position in Digits, so 'A' maps to 0 and '_' maps to
            // 63.
            for (int digitIndex = 0; digitIndex < Digits.Length; digitIndex++) {
                values[Digits[digitIndex]] = (sbyte)digitIndex;
            }

            return values;
        }

        /// <summary>
        /// Interleaves signs so small magnitudes stay small: 3 becomes 6 and -3 becomes 7.
        /// </summary>
        public static long Zigzag(long n) {
            return n >= 0
                ? n * 2
                : -n * 2 + 1;
        }

        /// <summary>
        /// Inverse of Zigzag: even 6 gives 3, and odd 7 gives -(7 - 1) / 2 = -3.
        /// </summary>
        public static long Unzigzag(long z) {
            return z % 2 == 0
                ? z / 2
                : -(z - 1) / 2;
        }

        /// <summary>
        /// Writer.Signed rejects any magnitude above this before zigzag doubles the value.
        /// </summary>
        public const long Limit = 0x4000000000000L;

        /// <summary>
        /// 2^53 - 1; both the writer and the reader refuse counts above it.
        /// </summary>
        public const long MaxSafeInteger = 9007199254740991L;

        /// <summary>A whole number no larger than 2^53 - 1 either way.</summary>
        /// <param name='x'>The value.</param>
        public static bool IsSafeInteger(double x) {
            // Example: 2^53 passes the floor test but fails the magnitude test, and 1.5 fails the
            // floor test.
            return !double.IsNaN(x)
                && !double.IsInfinity(x)
                && Math.Floor(x) == x
                && Math.Abs(x) <= MaxSafeInteger;
        }

        /// <summary>
        /// Round to the nearest whole number; a .5 tie goes up, as JavaScript's Math.round
        /// does, where .NET's Math.Round would send a tie to the even one.
        /// </summary>
        public static double JsRound(double x) {
            // NaN and the infinities are returned unchanged, since Floor cannot place them.
            if (double.IsNaN(x) || double.IsInfinity(x)) {
                return x;
            }

            double down = Math.Floor(x);
            // Example: 2.5 has floor 2 and remainder 0.5, so it gives 3. -2.5 has floor -3 and
            // remainder 0.5, so it gives -2.
            return x - down >= 0.5
                ? down + 1
                : down;
        }

        /// <summary>
        /// URL-safe base64 without padding.
        /// </summary>
        public static string Base64Url(byte[] bytes) {
            // Standard base64 with '=' padding removed and '+' and '/' swapped for '-' and '_'.
            // Eight bytes become twelve characters with one '=', so eleven remain.
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>URL-safe base64 without padding, back into bytes.</summary>
        public static byte[] FromBase64Url(string text) {
            // Undo the character swap, then restore the padding that Base64Url removed.
            string padded = text.Replace('-', '+').Replace('_', '/');
            // Unpadded base64 length mod 4 is 0, 2 or 3. A remainder of 1 cannot come from any
            // byte count, so it is rejected.
            switch (padded.Length % 4) {
                case 2:
                    padded += "==";
                    break;
                case 3:
                    padded += "=";
                    break;
                case 1:
                    throw new FormatException("World file: a broken base64 value.");
                default:
                    break;
            }

            return Convert.FromBase64String(padded);
        }

        /// <summary>JavaScript's encodeURIComponent, written out: the characters it
        /// leaves alone stay, the rest become %XX escapes of their UTF-8 bytes.</summary>
        /// <param name='text'>The text to encode.</param>
        public static string EncodeUriComponent(string text) {
            // Stays null while every character so far is unreserved, so text with no escapes is
            // returned as the same string with no copy made.
            StringBuilder output = null;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                // The c < 128 test keeps every non-ASCII character out of the unreserved set.
                bool reserved = c < 128 && Unreserved(c);
                if (reserved) {
                    output?.Append(c);
                } else {
                    if (output == null) {
                        // On the first character that needs escaping, the builder starts with the
                        // unreserved prefix text[0..i).
                        output = new StringBuilder(text, 0, i, text.Length + 16);
                    }

                    int codePoint;
                    // A valid surrogate pair is joined into one code point, and i skips the low
                    // half. Example: U+1F600 becomes four UTF-8 bytes, so four %XX escapes.
                    if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) {
                        codePoint = char.ConvertToUtf32(c, text[i + 1]);
                        i++;
                    } else if (char.IsSurrogate(c)) {
                        // A surrogate without its partner has no UTF-8 form.
                        throw new FormatException("World file: a string with a lone surrogate cannot be written (URIError in JavaScript).");
                    } else {
                        codePoint = c;
                    }

                    byte[] utf8 = Encoding.UTF8.GetBytes(char.ConvertFromUtf32(codePoint));
                    foreach (byte b in utf8) {
                        // Each byte is written as two uppercase hex digits, high nibble first: "é"
                        // becomes "%C3%A9" and a space becomes "%20".
                        output.Append('%').Append(HexUpper[b >> 4]).Append(HexUpper[b & 15]);
                    }
                }
            }

            return output?.ToString() ?? text;
        }

        /// <summary>
        /// ASCII characters that encodeURIComponent leaves as they are: letters, digits, and - _ .
        /// ! ~ * ' ( ).
        /// </summary>
        private static bool Unreserved(char c) {
            switch (c) {
                case '!':
                case '\'':
                case '(':
                case ')':
                case '*':
                case '-':
                case '.':
                    return true;
                default:
                    return c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_' || c == '~';
            }
        }

        private const string HexUpper = "0123456789ABCDEF";

        /// <summary>
        /// decodeURIComponent: %XX sequences, UTF-8; a broken escape or a broken
        /// sequence raises rather than decoding to something different.
        /// </summary>
        public static string DecodeUriComponent(string text) {
            // Text without '%' has nothing to decode and is returned as is.
            if (text.IndexOf('%') < 0) {
                return text;
            }

            StringBuilder output = new StringBuilder(text.Length);
            List<byte> run = new List<byte>();
            // A strict decoder: invalid UTF-8 raises instead of decoding to
            // different text.
            UTF8Encoding strictUtf8 = new UTF8Encoding(false, true);
            int at = 0;
            while (at < text.Length) {
                if (text[at] != '%') {
                    output.Append(text[at++]);
                    continue;
                }

                run.Clear();
                // Consecutive escapes are gathered into one byte run so a multi-byte character
                // split across escapes decodes whole. "%C3%A9" gives the run [C3, A9], which
                // decodes to "é".
                while (at < text.Length && text[at] == '%') {
                    // Each escape needs two characters after the '%'; "%4" at the end of the text
                    // fails here.
                    if (at + 2 >= text.Length) {
                        throw new FormatException("World file: a broken escape in a string.");
                    }

                    run.Add(Convert.ToByte(text.Substring(at + 1, 2), 16));
                    at += 3;
                }

                try {
                    // The run must be complete UTF-8 by itself. "%C3x" ends the run after one lead
                    // byte and is rejected.
                    output.Append(strictUtf8.GetString(run.ToArray()));
                } catch (ArgumentException) {
                    throw new FormatException("World file: a string holds invalid UTF-8.");
                }
            }

            return output.ToString();
        }

        /// <summary>CRC-32 over the low bytes of text's characters
        /// `start .. start + length - 1`, as eight lowercase hex digits.</summary>
        public static string Crc32Hex(string text, int start, int length) {
            // Standard CRC-32 register handling: start at all ones and invert at the end.
            uint crc = 0xFFFFFFFFU;
            for (int at = start; at < start + length; at++) {
                // Only the low eight bits of each character reach the table index, so characters
                // above 255 count only by their low byte. The range must lie inside text.
                crc = CrcTable[(int)((crc ^ text[at]) & 255)] ^ (crc >> 8);
            }

            // "x8" keeps leading zeros, so the result is always eight lowercase hex digits.
            return (crc ^ 0xFFFFFFFFU).ToString("x8");
        }

        private static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>
        /// Byte-at-a-time CRC table: entry n is n shifted right through eight bits with the
        /// polynomial XORed in whenever a one bit drops out.
        /// </summary>
        private static uint[] MakeCrcTable() {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (int k = 0; k < 8; k++) {
                    c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : c >> 1;
                }

                table[n] = c;
            }

            return table;
        }

        /// <summary>
        /// Writes VLQ numbers in groups of five bits, low first; the 32 bit of a
        /// digit says another group follows.
        /// </summary>
        public sealed class Writer {
            /// <summary>
            /// Either the caller's builder or a new one; values are appended to it in call order.
            /// </summary>
            private readonly StringBuilder text;

            public Writer(StringBuilder text = null) {
                this.text = text ?? new StringBuilder();
            }

            /// <summary>
            /// Example: 100 gives groups 4 (with 32 added because more follows, so 'k') and then 3
            /// ('D'), which writes "kD".
            /// </summary>
            public void Unsigned(long n) {
                if (n < 0 || n > MaxSafeInteger) {
                    throw new FormatException($"World file: cannot write {n} as a count.");
                }

                // Values below 32 take one digit with no continuation bit.
                if (n < 32) {
                    text.Append(Digits[(int)n]); return;
                }

                do {
                    int group = (int)(n % 32);
                    n /= 32;
                    if (n > 0) {
                        group += 32;
                    }

                    text.Append(Digits[group]);
                } while (n > 0);
            }

            /// <summary>
            /// The bound is checked before Zigzag because the doubling needs a bounded input.
            /// </summary>
            public void Signed(long n) {
                if (Math.Abs(n) > Limit) {
                    throw new FormatException($"World file: cannot write {n} as a difference.");
                }

                Unsigned(VlqText.Zigzag(n));
            }

            /// <summary>A double: eight bytes, most significant first, as URL-safe
            /// base64.</summary>
            /// <param name='value'>A double the world file keeps.</param>
            public void Float(double value) {
                // Bytes are reversed on little-endian machines so the text is always big-endian
                // whatever the host.
                byte[] bytes = BitConverter.GetBytes(value);
                if (BitConverter.IsLittleEndian) {
                    Array.Reverse(bytes);
                }

                text.Append(Base64Url(bytes));
            }

            /// <summary>
            /// Appends text as it is, such as separators or already escaped strings, between VLQ
            /// values.
            /// </summary>
            public void Raw(string raw) {
                text.Append(raw);
            }

            public void Raw(char raw) {
                text.Append(raw);
            }

            /// <summary>
            /// The shared builder, so a caller can read or keep appending to the written text.
            /// </summary>
            public StringBuilder Text => text;
        }

        public sealed class Reader {
            private readonly string text;
            /// <summary>
            /// Public read position; Raw and the value readers advance it, and a caller may move it
            /// by hand.
            /// </summary>
            public int At;
            /// <summary>
            /// A label placed at the front of every error message.
            /// </summary>
            private readonly string where;

            public Reader(string text, string where, int at = 0) {
                this.text = text;
                this.where = where;
                At = at;
            }

            public bool Done => At >= text.Length;

            /// <summary>
            /// Gives '\0' at the end instead of throwing, so a caller can look ahead safely.
            /// </summary>
            public char Peek => At < text.Length
                ? text[At]
                : '\0';

            /// <summary>
            /// Reading "kD": 'k' has value 36, so n = 4 and the 32 bit says more follows; 'D' has
            /// value 3, adding 3 * 32 to give 100.
            /// </summary>
            public long Unsigned() {
                long n = 0L;
                long shift = 1;
                int group;
                int value;
                do {
                    if (At >= text.Length) {
                        throw Fail(where + " ends inside a number");
                    }

                    char c = text[At++];
                    value = c < 0x80
                        ? Values[c]
                        : -1;
                    if (value < 0) {
                        throw Fail($"{where} has the character '{c}' inside a number");
                    }

                    // A group that pushes the shift past 2^53 is not a number.
                    if (shift > MaxSafeInteger) {
                        throw Fail(where + " has a number that is too large");
                    }

                    n += (value & 31) * shift;
                    shift *= 32;
                } while ((group = value) >= 0
                    && ((group & 32) != 0));

                // An eleventh digit can still push the sum past 2^53 - 1, so the total is checked
                // too.
                if (n > MaxSafeInteger) {
                    throw Fail(where + " has a number that is too large");
                }

                return n;
            }

            public long Signed() {
                // Reverses Writer.Signed: unzigzag of the unsigned value.
                return VlqText.Unzigzag(Unsigned());
            }

            /// <summary>Reads eleven base64url characters back into the eight
            /// bytes of a double.</summary>
            public double Float() {
                // Eleven characters are padded with one '=' to give eight bytes; any other count
                // is a broken value.
                byte[] bytes = FromBase64Url(Raw(11));
                if (bytes.Length != 8) {
                    throw Fail(where + " has a broken double");
                }

                // The bytes were written big-endian, so they are flipped back before conversion on
                // a little-endian host.
                if (BitConverter.IsLittleEndian) {
                    Array.Reverse(bytes);
                }

                return BitConverter.ToDouble(bytes, 0);
            }

            public string Raw(int length) {
                // A negative length or one that runs past the end fails without moving At.
                if (length < 0 || At + length > text.Length) {
                    throw Fail(where + " ends inside a value");
                }

                string result = text.Substring(At, length);
                At += length;
                return result;
            }

            /// <summary>
            /// Returns the exception instead of throwing it so callers write "throw Fail(...)" and
            /// the compiler sees the exit.
            /// </summary>
            private Exception Fail(string message) {
                return new FormatException("World file: " + message + ".");
            }
        }

        /// <summary>
        /// Set at type initialisation from Digits and read by Reader.Unsigned.
        /// </summary>
        private static readonly sbyte[] Values = MakeValues();
    }
}

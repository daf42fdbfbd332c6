/*
 * Supplies the device name and a default player name for requests, and turns arbitrary text into a
 * header value. The device name comes from a launch flag override or from Unity's system info.
 * HeaderValue sends plain printable ASCII unchanged and percent-encodes anything else after a
 * charset prefix. The player name comes from the Windows display name through a native call,
 * falling back to the login account name.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Torlavex.Net
{
    /// <summary>The client's device name and default player name, and a header-safe form for such text.</summary>
    public static class ClientIdentity
    {
        /// <summary>The launch flag that overrides the device name.</summary>
        public const string DeviceNameFlag = "-deviceNameOverride";
        /// <summary>
        /// Order: a non-empty launch flag value, then SystemInfo.deviceName unless it is null,
        /// empty or "&lt;unknown&gt;", then SystemInfo.deviceModel.
        /// </summary>
        public static string DeviceName => LaunchArguments.Value(DeviceNameFlag) is { Length: > 0 } overridden ? overridden : SystemInfo.deviceName is { } name and not "" and not "<unknown>" ? name : SystemInfo.deviceModel;
        /// <summary>Printable ASCII passes through verbatim; anything else, or text that already starts with this prefix, is sent as RFC 8187
        /// UTF-8'' percent-encoding. Text the strict encoder rejects (a lone surrogate) falls back to the given value.</summary>
        public const string EncodedPrefix = "UTF-8''";
        public static string HeaderValue(string text, string fallback)
        {
            // The fallback is returned as given, so a null fallback yields null.
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // Text that already begins with the prefix, in any case, is encoded again so a reader
            // cannot take it for an encoded value.
            bool ascii = !text.StartsWith(EncodedPrefix, StringComparison.OrdinalIgnoreCase);
            // Example: "Lab PC 2" stays as it is, while "Zoë" becomes UTF-8''Zo%C3%AB because ë is
            // two UTF-8 bytes that are not attribute characters.
            for (int i = 0; ascii && i < text.Length; i++) ascii = text[i] >= 0x20 && text[i] <= 0x7E;
            if (ascii) return text;
            byte[] bytes;
            // The strict encoder throws rather than substituting a replacement character, and its
            // exception derives from ArgumentException.
            try { bytes = StrictUtf8.GetBytes(text); }
            catch (ArgumentException) { return fallback; }
            // The capacity covers the worst case of three characters per byte.
            var value = new StringBuilder(EncodedPrefix, EncodedPrefix.Length + bytes.Length * 3);
            foreach (byte b in bytes)
                if (IsAttrChar(b)) value.Append((char)b);
                else value.Append('%').Append("0123456789ABCDEF"[b >> 4]).Append("0123456789ABCDEF"[b & 0xF]);
            return value.ToString();
        }
        /// <summary>
        /// This is the attribute-character set that RFC 8187 allows unescaped. Space, quotes, '%'
        /// and every byte of 0x80 or above are escaped.
        /// </summary>
        static bool IsAttrChar(byte b) => (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || "!#$&+-.^_`|~".IndexOf((char)b) >= 0;
        /// <summary>
        /// No byte order mark, and invalid input throws.
        /// </summary>
        static readonly UTF8Encoding StrictUtf8 = new(false, true);
        /// <summary>The Windows display name, else the login account name, else null.</summary>
        public static string DefaultPlayerName
        {
            get
            {
                // WindowsDisplayName returns null when the call fails, and that null moves on to
                // the account name.
                try { return WindowsDisplayName() ?? AccountName(); } catch (Exception) { return AccountName(); }
            }
        }
        static string AccountName() { try { var n = Environment.UserName; return string.IsNullOrEmpty(n) ? null : n; } catch (Exception) { return null; } }
        static string FirstWord(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int GetUserNameEx(int nameFormat, StringBuilder userName, ref int userNameSize);
        static string WindowsDisplayName()
        {
            try
            {
                // The first call passes no buffer so the API reports the size it needs through
                // size.
                int size = 0; GetUserNameEx(3, null, ref size);
                if (size <= 0) return null;
                var buffer = new StringBuilder(size);
                // A nonzero return means success, and an empty buffer still yields null.
                return GetUserNameEx(3, buffer, ref size) != 0 && buffer.Length > 0 ? buffer.ToString() : null;
            }
            catch (Exception) { return null; }
        }
    }
}

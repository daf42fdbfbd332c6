/*
 * Turns the authority's capabilities object into yes-or-no answers about saving and loading
 * datafiles, and into a size limit. Before an upload, UploadBytes measures the body and TooLarge
 * compares it with MaxBytes to phrase a refusal. After a failed request, Refused recognises the
 * authority's own size refusals. A null capabilities object grants nothing and gets the default
 * limit.
 */
using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.Net;

namespace Torlavex.UI
{
    /// What one connection can do with a datafile, read from the
    /// authority's capabilities: saving needs the datafileExport grant or
    /// server-held datafiles, and loading needs server-held datafiles.
    public static class DatafileGates
    {
        /// Default when the authority publishes no datafileMaxBytes.
        public const long DefaultMaxBytes = 64L * 1024 * 1024;

        /// <summary>
        /// A missing key and a null capabilities object both read as false.
        /// </summary>
        static bool Flag(JObject capabilities, string name)
            => (bool?)capabilities?[name] ?? false;

        /// True when a datafile can be saved to this connection: either an explicit
        /// datafileExport grant or the server-held datafiles capability.
        public static bool CanSave(JObject capabilities)
            => Flag(capabilities, "datafileExport") || Flag(capabilities, "datafiles");

        /// True when a datafile can be loaded from the server.
        public static bool CanLoad(JObject capabilities)
            => Flag(capabilities, "datafiles");

        /// True when either saving or loading is possible.
        public static bool CanOpen(JObject capabilities)
            => CanSave(capabilities) || CanLoad(capabilities);

        /// The largest datafile the authority is willing to accept or store,
        /// from its capabilities: the published datafileMaxBytes figure when
        /// it names a positive one, otherwise DefaultMaxBytes.
        public static long MaxBytes(JObject capabilities)
            => capabilities?["datafileMaxBytes"]?.Type is JTokenType.Integer or JTokenType.Float
               && (long)capabilities["datafileMaxBytes"] > 0
                ? (long)capabilities["datafileMaxBytes"]
                : DefaultMaxBytes;

        /// The encoded size of a request body, for naming an over-size datafile before
        /// anything is sent.
        public static long UploadBytes(JObject body)
            => Encoding.UTF8.GetByteCount(body.ToString(Newtonsoft.Json.Formatting.None));

        /// The sentence naming an over-size datafile, or null when it fits.
        public static string TooLarge(long bytes, JObject capabilities)
        {
            // Example: 73,924,608 bytes against a 64 MiB limit gives "70.5" and "64"; a size
            // exactly at the limit passes.
            long limit = MaxBytes(capabilities);
            if (bytes <= limit)
                return null;
            // Whole mebibytes print with no decimal and others with one, in the invariant culture,
            // so the decimal mark is always a point.
            string mb(long value) => (value / 1048576.0).ToString(
                value % 1048576 == 0 ? "0" : "0.0", CultureInfo.InvariantCulture);
            return "This datafile is " + mb(bytes) + " MiB. This server loads datafiles under "
                   + mb(limit) + " MiB, so it was not sent.";
        }

        /// A refusal from the authority that names an over-size datafile: 413 always,
        /// and the named codes wherever they arrive.
        public static bool Refused(AuthorityException error)
        {
            // Status 413 is enough on its own, whatever the reply holds.
            if (error.Status == 413)
                return true;
            // A missing reply or missing code gives null here, which matches neither code.
            string code = (string)error.Reply?["code"];
            return code == "request-too-large" || code == "memory-high";
        }
    }
}

/*
 * Turns the reply to a Start over request, or the failure that took its place, into one result.
 * FromReply fills in the reset's details for a success, and FromError picks a Kind from the status
 * and the server's code. The caller makes one request id with NewRequestId and passes it to either
 * factory, so a resend can reuse it. Retryable decides from the raw status and body whether that
 * resend is allowed. PlayerText gives the line to show, and it tells a server that never answered
 * apart from one that refused.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>
    /// The outcome of a Start over request, taken from the server's reply or
    /// its error, with what to tell the player and whether the same request
    /// may be sent again.
    /// </summary>
    public sealed class StartOverResult
    {
        public enum Kind
        {
            /// <summary>A successful reply stating what happened.</summary>
            Done,

            /// <summary>Nothing has ever been saved for this account.</summary>
            NothingSaved,

            /// <summary>Reset is off here. Nothing was touched.</summary>
            Off,

            /// <summary>Any other error, or no reply at all.</summary>
            Failed,
        }

        public Kind Outcome;

        /// <summary>
        /// The name every attempt carries. Resending the same one lets the
        /// server recognise a request it already handled.
        /// </summary>
        public string RequestId;

        /// <summary>
        /// Site through EditRevision are filled only by FromReply; an error result leaves them null
        /// or zero.
        /// </summary>
        public string Site;
        public string BackupId;
        public string KeptUntil;
        public long Generation;
        public long EditRevision;

        /// <summary>True when the answer said this request was already handled.</summary>
        public bool Replayed;

        /// <summary>The reply's code or error, or else the message.</summary>
        public string Error;

        /// <summary>The reply's detail, or else the message.</summary>
        public string Detail;

        /// <summary>0 = never reached.</summary>
        public int Status;

        public static string NewRequestId()
        {
            // Format "N" gives the 32 hex digits with no hyphens, so every id is the prefix
            // followed by one unbroken token.
            return "start-over-" + Guid.NewGuid().ToString("N");
        }

        public static StartOverResult FromReply(string requestId, JObject reply)
        {
            // A null reply still gives Done, with null strings, zero numbers and Replayed false.
            // Status is always 200 here. KeptUntil uses ToString instead of a string cast, so a
            // value that is not a string still becomes text.
            return new StartOverResult
            {
                Outcome = Kind.Done,
                RequestId = requestId,
                Status = 200,
                Site = (string)reply?["site"],
                Generation = (long?)reply?["generation"] ?? 0,
                EditRevision = (long?)reply?["editRevision"] ?? 0,
                BackupId = (string)reply?["backupId"],
                KeptUntil = reply?["keptUntil"]?.ToString(),
                Replayed = (bool?)reply?["replayed"] ?? false,
            };
        }

        /// <param name="status">0 means the request never reached a server.</param>
        public static StartOverResult FromError(string requestId, int status, JObject reply, string message)
        {
            // Only string tokens count, and a "code" string takes precedence over "error", so
            // {error:"x", code:"y"} gives "y".
            var error = reply?["error"]?.Type == JTokenType.String ? (string)reply["error"] : null;
            if (reply?["code"]?.Type == JTokenType.String) error = (string)reply["code"];

            // The kind follows the server's code and never the fallback message. A 404 with
            // "no-saved-world" is NothingSaved, while a 404 with any other code is Failed.
            return new StartOverResult
            {
                RequestId = requestId,
                Status = status,
                Error = error ?? message,
                Detail = (string)reply?["detail"] ?? message,
                Outcome = status == 404 && error == "no-saved-world" ? Kind.NothingSaved
                        : status == 403 && error == "start-over-off" ? Kind.Off
                        : Kind.Failed,
            };
        }

        /// <summary>
        /// Whether the same request may be asked again. Transport trouble,
        /// rate limiting and a busy or catching-up server qualify; any other
        /// answer does not.
        /// </summary>
        public static bool Retryable(int status, JObject reply)
        {
            // Prefers "code" over "error", as FromError does. For example, a 503 with
            // "server-busy" may be retried, but a 503 with any other code or none may not.
            var code = (string)reply?["code"] ?? (string)reply?["error"];
            if (status == 0 || status == 502 || status == 504) return true;
            if (status == 429) return true;
            return status == 503 && (code == "catching-up" || code == "server-busy");
        }

        /// <summary>
        /// True when no server answered: the request never got through, or a
        /// gateway replied 502 or 504 in its place.
        /// </summary>
        public bool NoAnswer
        {
            get { return Status == 0 || Status == 502 || Status == 504; }
        }

        public string PlayerText()
        {
            switch (Outcome)
            {
                // Success has no message, and null here means there is nothing to show.
                case Kind.Done: return null;

                case Kind.NothingSaved:
                    return "There's nothing to reset yet. You haven't played here.";

                case Kind.Off:
                    return "This world can't be reset here. It is unchanged.";

                default:
                    // NoAnswer splits Failed into two cases: a server that never answered, which
                    // gets an invitation to try again soon, and any other failure.
                    if (NoAnswer) return "The world server didn't answer. Try again in a moment.";
                    return "That didn't work. Your world is unchanged. Try again later.";
            }
        }
    }
}

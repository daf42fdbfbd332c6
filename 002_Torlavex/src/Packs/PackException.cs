/*
 * Turns a download that ran out of URLs into an exception whose fields carry the pack label, the
 * byte counts and the list of per-host attempts. It also builds a readable message from the same
 * data. Each Attempt records one host's outcome, and HostCannotServe tells a caller whether
 * retrying that host is pointless.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlavex.Packs
{
    /// <summary>
    /// A download that failed EVERY URL it had, carried out as data rather than as
    /// the text of a message, so that code can read it and choose what to do.
    /// </summary>
    public sealed class PackException : Exception
    {
        public readonly string Label;
        public readonly IReadOnlyList<Attempt> Attempts;
        public readonly long Expected;
        public readonly long Received;

        public PackException(string label, string summary,
            IReadOnlyList<Attempt> attempts, long expected, long received)
            : base(Compose(label, summary, attempts, expected, received))
        {
            Label = label;
            Attempts = attempts;
            Expected = expected;
            Received = received;
        }

        /// <summary>
        /// Sizes print as MB with one decimal, dividing by 1048576, so an expected 5242880 prints
        /// as 5.0. The attempts list must not be null, because its Count is read.
        /// </summary>
        static string Compose(string label, string summary, IReadOnlyList<Attempt> attempts, long expected, long received)
        {
            string message = string.Format("Cannot download {0} ({1:N1} MB; {2:N1} MB on this device).",
                label, expected / 1048576.0, received / 1048576.0);
            if (!string.IsNullOrEmpty(summary)) message += " " + summary;
            if (attempts.Count > 0)
            {
                // Attempts with identical text are folded into one entry with a count, so three
                // identical failures from one host read once with "(3 times)". GroupBy keeps the
                // groups in first-seen order.
                IEnumerable<string> chain = attempts.GroupBy(a => a.ToString())
                    .Select(g => g.Count() > 1 ? string.Format("{0} ({1} times)", g.Key, g.Count()) : g.Key);
                message += " Tried: " + string.Join("; ", chain) + ".";
            }
            return message;
        }

        /// <summary>One failed attempt at one host.</summary>
        public sealed class Attempt
        {
            public readonly string Host;
            public readonly int Status;
            public readonly string Problem;
            public readonly long BytesOnDevice;
            /// <summary>
            /// It is only exposed through HostCannotServe.
            /// </summary>
            readonly bool wrongFile;
            /// <summary>The host gave NO answer, rather than an answer we rejected.</summary>
            public readonly bool NoAnswer;

            /// <summary>
            /// A host that has ANSWERED, and would not send THIS thing, has said so:
            /// retrying the identical request cannot get a different answer. A host that
            /// sent the wrong file is in this set regardless of its status line.
            /// </summary>
            public bool HostCannotServe =>
                wrongFile || Status == 404 || Status == 403 || Status == 410;

            /// <summary>
            /// Nothing is validated here; a null host or problem concatenates as empty text in
            /// ToString and in the message.
            /// </summary>
            public Attempt(string host, int status, string problem, long bytesOnDevice, bool transferStarted = false, bool noAnswer = false)
            {
                Host = host;
                Status = status;
                Problem = problem;
                BytesOnDevice = bytesOnDevice;
                wrongFile = transferStarted;
                NoAnswer = noAnswer;
            }

            public override string ToString() => Host + ": " + Problem;
        }
    }
}

/*
 * A server that has a report route switched off says so once; the sender then stops asking it.
 */
using System;

namespace Torlavex.Net
{
    /// <summary>The server refused a request it will keep refusing: the route is switched off there.</summary>
    public sealed class AuthorityRefusedException : Exception
    {
        /// <summary>The server's error word, "disabled" for a route switched off.</summary>
        public string Error { get; }
        public int Status { get; }

        public AuthorityRefusedException(string error, int status)
            : base($"The server refused the request (HTTP {status}: {error}).")
        {
            Error = error;
            Status = status;
        }
    }
}

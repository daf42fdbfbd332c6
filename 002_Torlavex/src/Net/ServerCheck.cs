/*
 * Checks one server address before sign-in and turns what it finds into a Result that the screens
 * can show. RunAsync works in a fixed order: the address rule, GET /health, the ruleset and
 * protocol that reply reports, GET /auth-config and its mode, and for player servers a POST
 * /session. The first step that fails returns at once, and later requests are never sent.
 * SendAsync makes every request and folds transport errors, HTTP status, the JSON body and
 * Retry-After into a Reply, and Failure maps a refused session onto an Outcome by the reply's
 * code. Cancellation never becomes a Result: it leaves RunAsync as an exception.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Torlavex.Net
{
    // The app asks a server a few questions before it asks someone to sign in: is it there, does it speak
    // this game's version, and how does it sign people in. Each check answers one question, stops on the
    // first failure, and is read by people who may never see a log line; the status screen and the server
    // dialog both show the same answers (SERVER-PICKER.md "Before asking for a player name").
    public static class ServerCheck
    {
        /// <summary>
        /// Only Ready lets sign-in go on. Full and Busy are told apart by the reply's code, not by
        /// its status, since Failure switches on the code alone.
        /// </summary>
        public enum Outcome
        {
            Ready,        // the server is there, speaks this game, and wants no access code
            Unreachable,  // nothing answered, or the connection died part way
            HttpBlocked,  // plain HTTP to a server this device may not use (SERVER-PICKER.md "Plain HTTP on the home network")
            NotAServer,   // something answered, but not the game's server
            UpdateApp,    // the server's ruleset is not this app's; an update is the answer (VersionGap.cs)
            SignInMode,   // a sign-in like nothing this game's servers offer
            OldCodeServer, // the build still asks for an access code (ACCESS-CODE.md); every request gets refused
            Full,         // 429 the limit of players; a reconnect with the same player id is still let in
            Busy,         // 429 too many sign-ins at once, or too many new players too soon
            Other,        // an answer nothing we know explains
        }

        // What the screens say about an OldCodeServer outcome, shared so the two players-facing screens
        // (BootScreen, SetupScreen) say the same thing (ACCESS-CODE.md "Still in the app for now").
        public const string OldCodeServerTitle = "This server still asks for an access code";

        public const string OldCodeServerTodo =
            "Access codes were removed, and this app has none. Ask the team to update the server to a current kit, or choose another server.";

        public sealed class Result
        {
            public Outcome Outcome;
            public string Title;   // what happened, as the player sees it
            public string Todo;    // a short sentence about what to do next
            public string Detail;  // the technical line for the copy button (Form.cs)
            public string Mode;    // the server's "mode": "development" or "player"
            public bool Ready => Outcome == Outcome.Ready;
        }

        // A little patience on a slow network, and not much: a LAN server answers in milliseconds.
        private const int TimeoutSeconds = 8;

        /// <summary>
        /// Makes at most three requests, one after another, each bounded by TimeoutSeconds, so a
        /// full check can take about three times that long before it answers. A development server
        /// stops after the second request.
        /// </summary>
        public static async Task<Result> RunAsync(string server, CancellationToken cancel)
        {
            var hint = Uri.TryCreate(server, UriKind.Absolute, out var parsed) ? parsed.Authority : server;
            // True for an address that is neither on this device (IsLocal) nor https. It only
            // picks the advice text when /health cannot be reached.
            var local = !ServerSetting.IsLocal(server)
                        && !server.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            // Checked before anything is sent, so an address this rule refuses never reaches the
            // network. A refusal from the transport itself is handled again at health.Blocked.
            if (!ServerSetting.SecureEnough(server))
                return Notice(Outcome.HttpBlocked,
                              "This app uses plain HTTP only on your home network",
                              "Use the server's https:// address, or a home-network address such as " +
                              "192.168.1.20.",
                              $"{server}: plain HTTP to an internet address (ServerSetting.SecureEnough).");

            // The health check knows no player yet, so it cannot be the wrong ruleset (VersionGap.cs).
            var health = await SendAsync("GET", server + "/health", null, cancel);
            // Blocked is only ever set together with Unreachable, so it must be tested first or
            // this case would read as an unreachable server.
            if (health.Blocked)
                return Notice(Outcome.HttpBlocked,
                              "This app can't use plain HTTP to network servers",
                              "Use the server's https:// address, or a server on this device. "
                              + "Developers: see SERVER-PICKER.md \"Plain HTTP on the home network\".",
                              health.Detail);
            // There are three kinds of advice: a server on this device, a plain-HTTP network
            // address (local), and anything else, which here can only be an https address.
            if (health.Unreachable)
                return Notice(Outcome.Unreachable,
                              "Can't reach " + hint,
                              ServerSetting.IsLocal(server)
                                  ? "Start the world server on this computer. Then press “Connect” again."
                                  : local
                                      ? "Check the address. Check that this device is on the same Wi-Fi as " +
                                        "the server, and that LAN mode is on there." +
                                        ServerSetting.LocalNetworkHint(Application.platform)
                                      : "Check this device's internet connection. Then press “Connect” again.",
                              health.Detail);
            // Any parsed JSON object counts as an answer here, whatever its HTTP status. An HTML
            // page or an empty body leaves Json null.
            if (health.Json == null)
                return Notice(Outcome.NotAServer, $"{hint} is not a Cylenex world server",
                              "Check the address. A dev kit's LAN address usually ends in :7800.",
                              health.Detail);

            // A server that says so is stale, and there is nothing to try: an update is the answer.
            var theirRuleset = (string)health.Json["rulesetVersion"];
            // A missing or empty rulesetVersion passes, so only a server that states a different
            // one is turned away.
            if (!string.IsNullOrEmpty(theirRuleset) && theirRuleset != "pac-flight-272")
            {
                var note = VersionGap.Text("pac-flight-272", theirRuleset, VersionGap.AppCopy.Current);
                return Notice(Outcome.UpdateApp,
                              VersionGap.Compare("pac-flight-272", theirRuleset) == VersionGap.Direction.AppNewer
                                  ? "This app is newer than the server"
                                  : "This app is older than the server",
                              note.Action, note.Explanation);
            }

            // A kit that states its protocol states a number this app does not support (SERVER-PICKER.md).
            var protocol = health.Json.Value<int?>("protocolVersion");
            // A missing protocolVersion passes, and so does 1; any other number, say 2, ends the
            // check here.
            if (protocol is not null and not 1)
                return Notice(Outcome.UpdateApp,
                              "This app and the server use different game versions",
                              "Update the app to the latest version. Then press “Connect” again.",
                              $"Server protocol {protocol}, app protocol 1.");

            // A blocked or timed-out request and a non-JSON body end the same way here. The server
            // already answered /health, so this is reported as Other rather than Unreachable.
            var config = await SendAsync("GET", server + "/auth-config", null, cancel);
            if (config.Unreachable || config.Json == null)
                return Notice(Outcome.Other, $"{hint} did not say how to sign in",
                              "Press “Connect” again. If it happens again, report it to the developers.",
                              config.Detail);

            // A missing mode is null and falls to the SignInMode notice below, where Detail shows
            // it as an empty quoted mode.
            var mode = (string)config.Json["mode"];

            // A dev kit's server keeps no accounts, and the fixed development identity
            // (DistantWorldClientApp.cs) is what lets several Unity windows share a city.
            if (mode == "development")
                return new Result { Outcome = Outcome.Ready, Mode = mode };
            if (mode != "player")
                return Notice(Outcome.SignInMode, $"{hint} needs a sign-in this app doesn't support",
                              "Choose another server. Phones connect to the staging server and to dev kits "
                              + "in LAN mode.",
                              $"Sign-in mode \"{mode}\".");

            // The playtest server says it wants a password, and every request from this build is refused
            // before it reads one (ACCESS-CODE.md). Say so now, naming the cause, rather than letting the
            // sign-in below fail as "access code required" seconds later.
            if (config.Json.Value<bool?>("accessCode") == true)
                return Notice(Outcome.OldCodeServer, OldCodeServerTitle, OldCodeServerTodo,
                              "GET /auth-config: accessCode true.");

            // A player server is proven now with the player's technical identity (ServerSetting.PlayerIdFor,
            // SERVER-PICKER.md "Accounts and progression") and the name typed this time. Nothing is stored,
            // and a server that ignores `displayName` is not failing.
            var body = new JObject { ["playerId"] = ServerSetting.PlayerIdFor(server, ServerSetting.ServerIdFrom(health.Json)) };
            // The body always has playerId. displayName is added only when a name is held, so a
            // null name leaves the key out instead of sending JSON null.
            var name = ServerSetting.DisplayName;
            if (name != null) body["displayName"] = name;

            // This is the only request whose refusal Failure explains. Its Detail carries the
            // status and the code for the copy button.
            var session = await SendAsync("POST", server + "/session", body, cancel);
            // Ok needs both a 2xx status and a JSON body, so a 200 with an empty or HTML body also
            // lands in Failure, as Other.
            if (!session.Ok) return Failure(session, hint, mode);

            return new Result { Outcome = Outcome.Ready, Mode = mode };
        }

        /// <summary>
        /// Every Result built here shares the reply's Detail and the mode through Make, so from
        /// case to case only the outcome and the two player-facing sentences differ.
        /// </summary>
        private static Result Failure(Reply reply, string hint, string mode)
        {
            Result Make(Outcome outcome, string title, string todo)
                => new Result { Outcome = outcome, Mode = mode, Title = title, Todo = todo, Detail = reply.Detail };
            var code = (string)reply.Json?["code"];
            // Retry-After seconds become whole minutes, rounded up and never below one: 90 gives
            // ceil(1.5) = 2, "Wait 2 minute(s).", while 0 or 20 give 1. With no header the text
            // stays empty.
            var secondsToWait = reply.RetryAfterSeconds is { } s
                ? $" Wait {Math.Max(1, (int)Math.Ceiling(s / 60.0))} minute(s)."
                : "";

            // Tested before the code, because an unreachable reply has no JSON and would otherwise
            // fall to the default refusal text.
            if (reply.Unreachable)
                return Make(Outcome.Unreachable, "Can't reach " + hint,
                            "Check the connection. Then press “Connect” again.");

            // A null code, from a reply with no JSON or no code field, goes to default.
            switch (code)
            {
                // A build that still asks for a password says so on every request (ACCESS-CODE.md).
                case "access-code-required":
                case "access-code-wrong":
                case "access-code-changed":
                case "too-many-attempts":
                    return Make(Outcome.OldCodeServer, OldCodeServerTitle, OldCodeServerTodo);
                case "server-full":
                    return Make(Outcome.Full, "The server is full",
                                "It has its maximum number of players. Players who joined before can still "
                                + "connect. Ask your team, or choose another server.");
                case "server-busy":
                case "session-rate-limit":
                    // Uses the server's wait when it sent one and a fixed minute otherwise. The
                    // new-player case below adds nothing when no wait was sent.
                    return Make(Outcome.Busy, "The server is busy",
                                "Too many people are connecting at once." + (secondsToWait.Length > 0 ? secondsToWait : " Try again in a minute."));
                case "new-player-rate-limit":
                    return Make(Outcome.Busy, "Too many new players from this network",
                                "Try again later." + secondsToWait);
                default:
                    return Make(Outcome.Other, hint + " refused the connection",
                                "Press “Connect” again. If it happens again, copy the details and send "
                                + "them to the developers.");
            }
        }

        /// <summary>
        /// Unreachable marks every failure before a usable HTTP answer, and also a 502, 503 or 504
        /// with no JSON. Ok is set only for a 2xx JSON answer, so Ok and Unreachable are never both
        /// true.
        /// </summary>
        private sealed class Reply
        {
            public bool Ok;
            public bool Unreachable;
            public bool Blocked; // plain HTTP to a server ServerSetting.SecureEnough refused (Form.cs)
            public JObject Json;         // null when the body is not JSON, which is what a marketing site returns
            public string Detail;
            public double? RetryAfterSeconds; // the server's Retry-After header, when it sent one
        }

        /// <summary>
        /// Never returns a Reply for cancellation: an OperationCanceledException leaves the method.
        /// The request is disposed in finally on every path.
        /// </summary>
        private static async Task<Reply> SendAsync(string method, string url, JObject body, CancellationToken cancel)
        {
            // The timeout is in seconds and applies to this request alone.
            var request = new UnityWebRequest(url, method)
            {
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = TimeoutSeconds,
            };
            try
            {
                AuthorityClient.AddVersionHeaders(request);
                // POST /session is an identity proof; /auth-config ignores the headers, so sending them
                // always is simpler than knowing which request this is.
                AuthorityClient.AddIdentityHeaders(request, new AuthorityConfig { DisplayName = LaunchArguments.Value("-playerName") });

                if (body != null)
                {
                    // The body goes as compact UTF-8 JSON. Content-Type is set only here, when
                    // there is a body.
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None)));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                // Holds only the method and the path, such as "GET /health", so Detail never
                // repeats the host or the query.
                var what = $"{method} {new Uri(url).AbsolutePath}";

                var dispatched = request.SendWebRequest();
                // Cancelling aborts the request in flight through the registration, which is
                // disposed once the await ends. The filter lets OperationCanceledException
                // through, and any other exception from the send becomes an unreachable Reply.
                try { using (cancel.Register(request.Abort)) await dispatched; }
                catch (Exception e) when (e is not OperationCanceledException) // plain HTTP refused unless ServerSetting.SecureEnough allowed it (Form.cs)
                {
                    // Blocked rests only on the exception message containing "Insecure
                    // connection". Any other send exception gives a plain unreachable reply.
                    return new Reply { Unreachable = true, Blocked = e.Message.Contains("Insecure connection"),
                                       Detail = $"{what}: the app refused to send the request ({e.GetType().Name}: {e.Message})." };
                }
                // An abort can end the await without an exception, so cancellation is checked
                // again here, before the result is read as a network failure.
                cancel.ThrowIfCancellationRequested();

                // ProtocolError, an HTTP error status, is not in this list, so 4xx and 5xx answers
                // go on to have their status and body read.
                if (request.result is UnityWebRequest.Result.ConnectionError or UnityWebRequest.Result.DataProcessingError)
                    return new Reply { Unreachable = true, Detail = $"{what}: {request.error}." };

                var status = (int)request.responseCode;
                JObject json = null;
                // Any parse failure leaves json null. Callers read that as "not the game's server"
                // or, for /session, as a failure.
                try { json = AuthorityClient.ParseJson(request.downloadHandler.data); } catch (Exception) {}
                // Only a number of seconds is taken, read with the invariant culture so "1.5"
                // parses whatever the device locale is. An HTTP-date value or a missing header
                // gives null.
                double? retryAfter = double.TryParse(request.GetResponseHeader("Retry-After"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : null;

                // For a 429 whose body is {"code":"server-full"} this reads "POST /session: HTTP
                // 429, server-full.", and a 200 HTML page reads "GET /health: HTTP 200, not a JSON
                // reply.".
                var detail = $"{what}: HTTP {status}"
                             + (json?["code"] != null ? $", {json["code"]}" : "")
                             + (json?["error"] != null ? $" ({json["error"]})" : "")
                             + (json == null ? ", not a JSON reply" : "") + ".";

                // Kiawe's 502 gateway says what happened; a marketing site's 502 HTML does not, so the
                // connection is what failed.
                if (json == null && status is 502 or 503 or 504)
                    return new Reply { Unreachable = true, Detail = detail };

                // Non-2xx JSON answers come back with Ok false but keep Json and
                // RetryAfterSeconds, which are what Failure reads.
                return new Reply { Ok = status is >= 200 and < 300 && json != null, Json = json,
                                   Detail = detail, RetryAfterSeconds = retryAfter };
            }
            finally { request.Dispose(); }
        }

        /// <summary>
        /// Leaves Mode null, so a Notice result never says which sign-in mode the server uses.
        /// </summary>
        internal static Result Notice(Outcome outcome, string title, string todo, string detail)
            => new() { Outcome = outcome, Title = title, Todo = todo, Detail = detail };
    }
}

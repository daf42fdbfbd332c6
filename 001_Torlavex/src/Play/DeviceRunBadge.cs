/*
 * Sends this device's push token to the game server at most once per day for the same server, body
 * and UTC date. Body builds the JSON, with a cleaned and shortened build label. Send compares a
 * signature of server, body and date with the one kept in DevicePrefs, and stops early when they
 * match or when the server fails the HTTPS check. Otherwise it posts the body with a bearer id
 * made once per device plus identity headers, and it stores the signature only after a 2xx reply,
 * so a failed send is tried again on the next start.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Torlavex.Play
{
    /// <summary>
    /// Sends this device's push token to the world's intake route. The same token, build and server
    /// are sent at most once a day.
    /// </summary>
    public sealed class DeviceRunBadge : MonoBehaviour
    {
        public const string Route = "dev/push-token";

        private const string SentKey = "push-token-sent";
        private const string SenderKey = "push-token-sender";
        private const float StateSeconds = 5f;
        private const float TokenSeconds = 30f;
        private const float SendSeconds = 30f;

        /// <summary>The body the world's intake route takes, testable: the app, the model, the token, the
        /// environment and the build. In the build, characters outside [0-9A-Za-z._-] become dashes, and
        /// the build is cut to 64 characters.</summary>
        public static JObject Body(string app, string model, string token, string environment, string build)
        {
            // A null or empty build becomes "unknown"; for example, "1.2 (45)" becomes "1.2--45-",
            // and only then is it cut to 64 characters.
            string cleaned = Regex.Replace(string.IsNullOrEmpty(build) ? "unknown" : build, @"[^0-9A-Za-z._-]", "-");
            // Any environment other than exactly "development", null included, is sent as
            // "production".
            return new JObject
            {
                ["app"] = app,
                ["platform"] = "ios",
                ["model"] = model,
                ["token"] = token,
                ["environment"] = environment == "development" ? "development" : "production",
                ["build"] = cleaned.Length > 64 ? cleaned.Substring(0, 64) : cleaned
            };
        }

        /// <summary>The 32-hex id this device sends as its bearer. It is made once and then kept.</summary>
        private static string SenderId
        {
            get
            {
                string id = DevicePrefs.GetString(SenderKey, "");
                // A stored id of any other length, including the empty default, is replaced by a
                // new Guid in "N" form (32 hex digits) and saved, so later calls return that same
                // id.
                if (id.Length != 32)
                {
                    DevicePrefs.SetString(SenderKey, id = Guid.NewGuid().ToString("N"));
                }
                return id;
            }
        }

        private static IEnumerator Send(string token, string environment)
        {
            const string world = "https://push.studio.example";
            JObject body = Body(Application.identifier, SystemInfo.deviceModel, token, environment, BuildInfo.Id);
            // The UTC day is part of the signature, so a new day, token, build or server sends
            // again, while a repeat within the same day stops here.
            string signature = $"{world} {body.ToString(Formatting.None)} {DateTime.UtcNow:yyyy-MM-dd}";
            if (DevicePrefs.GetString(SentKey, "") == signature)
            {
                yield break;
            }
            if (!Torlavex.Net.ServerSetting.SecureEnough(world))
            {
                Debug.LogWarning($"Device run badge: {world} is not HTTPS, so no push token goes there.");
                yield break;
            }
            UnityWebRequest request = new UnityWebRequest($"{world.TrimEnd('/')}/{Route}", UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body.ToString(Formatting.None))),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 30
            };
            using (request)
            {
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("Authorization", $"Bearer {SenderId}");
                Torlavex.Net.AuthorityClient.AddIdentityHeaders(request, new Torlavex.Net.AuthorityConfig { BaseUrl = world });
                yield return request.SendWebRequest();
                long code = request.responseCode;
                // Both a transport success and a 2xx status are needed; a code of 0 means no
                // status came back, so the warning below shows the request error instead.
                if (request.result == UnityWebRequest.Result.Success && code >= 200 && code < 300)
                {
                    // Only a success stores the signature; on failure the old one stays, and the
                    // next start retries.
                    DevicePrefs.SetString(SentKey, signature);
                    Debug.Log($"Device run badge: the push token reached {world} ({code}).");
                }
                else
                {
                    Debug.LogWarning($"Device run badge: the push token did not reach {world} ({(code == 0 ? request.error : code.ToString())}); the next start tries again.");
                }
            }
        }
    }
}

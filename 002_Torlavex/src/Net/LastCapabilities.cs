/*
 * Keeps process-wide memory of the last capability objects seen, each tagged with the host string
 * it came from. One comes from a /version style answer and the other is converted from a /health
 * answer. Of prefers the /version object when both were taken from the same address, and Forget
 * clears both.
 */
using Newtonsoft.Json.Linq;

namespace Torlavex.Net;

/// <summary>
/// A server's advertised capability object, remembered long enough for the connection that follows.
/// It is held per host, so one host's capabilities are never read as another's.
/// </summary>
public static class LastCapabilities
{
    static string server;
    static string healthServer;
    static JObject capabilities;
    static JObject fromHealth;

    /// <summary>
    /// The capabilities a /health answer carries as top-level fields, in the shape a /version answer has.
    /// Each received field copies through untouched and a missing one stays out; a health answer that
    /// names none of debugEnabled, datafilesEnabled and releaseChannel returns no capabilities at all.
    /// </summary>
    public static JObject FromHealth(JObject health)
    {
        // A health answer that carries only other fields, such as datafileMaxBytes, counts as
        // carrying no capabilities.
        if (health is null || (health["debugEnabled"] is null && health["datafilesEnabled"] is null && health["releaseChannel"] is null))
        {
            return null;
        }

        var result = new JObject();
        void Copy(string from, string to)
        {
            // Only scalar values are copied, renamed to the /version field names, so an object or
            // array under a known name is left out.
            if (health[from] is JValue value) result[to] = value.DeepClone();
        }
        Copy("debugEnabled", "debug");
        Copy("datafilesEnabled", "datafiles");
        Copy("datafileExportEnabled", "datafileExport");
        Copy("datafileMaxBytes", "datafileMaxBytes");
        Copy("releaseChannel", "releaseChannel");
        Copy("worldStartOver", "worldStartOver");
        return result;
    }

    public static void TakeHealth(string from, JObject capabilitiesFromHealth)
    {
        // A null host or object leaves the earlier memory in place rather than clearing it.
        if (from is null || capabilitiesFromHealth is null) return;
        healthServer = from;
        fromHealth = capabilitiesFromHealth;
    }

    public static void Take(string from, JObject answer)
    {
        if (from is null || answer is null) return;
        server = from;
        capabilities = answer;
    }

    public static JObject Of(string address) => address switch
    {
        null => null,
        _ when address == server => capabilities,
        _ when address == healthServer => fromHealth,
        _ => null,
    };

    public static void Forget()
    {
        healthServer = null;
        server = null;
        fromHealth = null;
        capabilities = null;
    }
}

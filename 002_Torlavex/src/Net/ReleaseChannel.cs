/*
 * Names the build's release channel for requests and for players. The recorded channel is filtered
 * into a bounded header value, a TC or experimental channel gets a display label, and each channel
 * maps to a page and kit address on one host. The parameterless properties apply the same helpers
 * to BuildInfo.Channel.
 */
using System.Text.RegularExpressions;

namespace Torlavex.Net;

/// <summary>
/// Which channel of the game a build belongs to: tc is a tagged Testing Checkpoint, experimental the main
/// testing build, dev a playtest build or one run from the Unity editor.
/// </summary>
public static class ReleaseChannel
{
    public const string Tc = "tc";
    public const string Experimental = "experimental";
    public const string Dev = "dev";

    /// <summary>
    /// The header a client request carries, so the server can tell the channels apart.
    /// </summary>
    public const string Header = "X-Torlavex-Channel";

    public const string Unknown = "unknown";

    /// <summary>
    /// One to 32 letters, digits, dots, underscores or hyphens, ending with \z rather than $ so
    /// that a trailing newline cannot pass.
    /// </summary>
    static readonly Regex HeaderSafe = new(@"^[A-Za-z0-9._-]{1,32}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// What a request tells the server, bounded: a recorded channel the header cannot safely carry is
    /// Unknown, and a build that records no channel is Dev.
    /// </summary>
    public static string HeaderValue =>
        BuildInfo.ChannelText is string recorded
            ? HeaderSafe.IsMatch(recorded) ? recorded : Unknown
            : Dev;

    /// <summary>
    /// Whether this build's channel is experimental or dev.
    /// </summary>
    public static bool OwnBuild =>
        HeaderValue is Experimental or Dev;

    /// <summary>
    /// The name a player sees for a build of this channel and release, or null when there is none worth
    /// showing. A TC release is dots and digits only; one that does not match has no name.
    /// </summary>
    static readonly Regex ReleasePattern = new(@"^[1-9][0-9]{0,2}(\.[1-9][0-9]{0,3})?\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Example: ("tc", "12") gives "Testing Checkpoint 12" and ("tc", "1.5") gives "TC 1.5". ("tc",
    /// "01") fails the pattern, which forbids leading zeros, so it gives null. For the experimental
    /// channel the release is ignored.
    /// </summary>
    public static string LabelOf(string channel, string release) =>
        channel == Tc && release is { } version && ReleasePattern.IsMatch(version)
            ? version.Contains('.') ? $"TC {version}" : $"Testing Checkpoint {version}"
            : channel == Experimental ? "Experimental"
            : null;

    /// <summary>
    /// The page served for this channel, and the kit file beside it.
    /// </summary>
    public static string PageUrlOf(string channel) => $"https://{PageNameOf(channel)}/";
    /// <summary>
    /// The experimental page sits under a path on Host. PageUrlOf closes either name with a slash,
    /// and KitUrlOf appends the file name to that.
    /// </summary>
    public static string PageNameOf(string channel) =>
        channel == Experimental ? $"{Host}/experimental" : Host;
    public static string KitUrlOf(string channel) => PageUrlOf(channel) + "kit.json";

    /// <summary>The host the channel pages are served from.</summary>
    public const string Host = "www.channel-page.example";

    public static string PageUrl => PageUrlOf(BuildInfo.Channel);
    public static string PageName => PageNameOf(BuildInfo.Channel);
    public static string KitUrl => KitUrlOf(BuildInfo.Channel);
}

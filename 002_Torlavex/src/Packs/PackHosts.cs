/*
 * Where packs are downloaded from. Four sources are asked in order: every -packHost on the command
 * line, the hosts the world server named in its auth-config, the hosts an install pack of the app
 * names (a hosts.txt beside the catalog), and the hosts the catalog itself names. Each host is an
 * absolute URL; repeats are dropped and the first source to name a host keeps its place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Torlavex.Packs
{
    public static class PackHosts
    {
        /// <summary>The launch flag that adds a host; it may be given more than once.</summary>
        public const string Flag = "-packHost";

        /// <summary>The hosts the world server named in its last auth-config; empty until one was read.</summary>
        public static IReadOnlyList<string> FromServer
        {
            get => fromServer;
            set => fromServer = value ?? Array.Empty<string>();
        }
        static IReadOnlyList<string> fromServer = Array.Empty<string>();

        /// <summary>The hosts an install pack of the app names, one absolute URL a line in
        /// Torlavex/Generated/packs/hosts.txt; read once, empty when there is no such file.</summary>
        public static IReadOnlyList<string> FromInstall => fromInstall ??= ReadInstall();
        static IReadOnlyList<string> fromInstall;

        /// <summary>
        /// The pack hosts an auth-config reply names: "packHosts" (a list) or "packHost" (one). A
        /// relative address is taken relative to the server's own address, so "/packs" on
        /// http://10.0.0.2:7781 gives http://10.0.0.2:7781/packs.
        /// </summary>
        public static IReadOnlyList<string> FromAuthConfig(JObject config, string baseUrl)
        {
            var hosts = new List<string>();
            if (config == null) return hosts;
            var named = new List<string>();
            if (config["packHosts"] is JArray list)
                foreach (var entry in list)
                    if (entry.Type == JTokenType.String) named.Add((string)entry);
            if (config["packHost"] is JValue one && one.Type == JTokenType.String) named.Add((string)one);
            foreach (var host in named)
                if (Absolute(host, baseUrl) is string url && !hosts.Contains(url)) hosts.Add(url);
            return hosts;
        }

        /// <summary>Every host to try for a catalog's bundles, in order.</summary>
        public static IReadOnlyList<string> For(PackCatalog catalog)
        {
            var hosts = new List<string>();
            void add(string host)
            {
                if (Absolute(host, null) is string url && !hosts.Contains(url)) hosts.Add(url);
            }
            var args = LaunchArguments.All;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == Flag) add(args[i + 1]);
            foreach (var host in FromServer) add(host);
            foreach (var host in FromInstall) add(host);
            if (catalog?.hosts != null)
                foreach (var host in catalog.hosts) add(host);
            return hosts;
        }

        /// <summary>An absolute http(s) URL without a trailing slash, or null when the text is not one.</summary>
        static string Absolute(string host, string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(host)) return null;
            host = host.Trim();
            static bool web(Uri u) => u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps;
            // On Unix "/packs" parses as an absolute file URI, so only http(s) counts as absolute here.
            if (Uri.TryCreate(host, UriKind.Absolute, out var uri) && web(uri)) return uri.AbsoluteUri.TrimEnd('/');
            if (baseUrl != null && Uri.TryCreate(baseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var root) && web(root)
                && Uri.TryCreate(root, host.TrimStart('/'), out uri))
                return uri.AbsoluteUri.TrimEnd('/');
            return null;
        }

        static IReadOnlyList<string> ReadInstall()
        {
            var hosts = new List<string>();
            try
            {
                var path = Path.Combine(StreamingFiles.Root, StreamingFiles.GameFolder, "Generated", "packs", "hosts.txt");
                if (!File.Exists(path)) return hosts;
                foreach (var line in File.ReadAllLines(path))
                    if (Absolute(line, null) is string url && !hosts.Contains(url)) hosts.Add(url);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return hosts;
        }
    }
}

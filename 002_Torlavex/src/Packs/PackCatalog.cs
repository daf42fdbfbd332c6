/*
 * The pack catalog a build ships as Torlavex/Generated/packs/catalog.json: which packs exist, which
 * assets each holds and which bundle carries it, and for one platform each bundle's hash, size,
 * wire form and dependencies. Parse reads the text for the running platform and refuses a catalog
 * that has no bundles for it or whose bundles another Unity version built. Packs keep the order
 * the file lists them in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlavex.Packs
{
    public sealed class PackCatalog
    {
        /// <summary>One pack: a named set of assets that one bundle carries.</summary>
        public sealed class Pack
        {
            public string id;
            /// <summary>"project", "trees", "region", "species", "group" or "characters".</summary>
            public string kind;
            /// <summary>The bundle that carries the pack on this platform; null for a pack with no assets here.</summary>
            public string bundle;
            /// <summary>For a species or group pack, the species it holds; for a group pack, its stage group.</summary>
            public string species, group;
            /// <summary>Project paths of the assets the pack holds.</summary>
            public List<string> assets = new List<string>();
            /// <summary>Ids of the packs this one needs loaded with it.</summary>
            public List<string> dependencies = new List<string>();
            /// <summary>For a project pack: the highest growth stage each species is planted at.</summary>
            public Dictionary<string, int> plantedStages = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>What fetching the pack's bundle costs, filled in by Parse from the bundle.</summary>
            [JsonIgnore] public long downloadBytes;
        }

        /// <summary>One bundle file of the platform.</summary>
        public sealed class Bundle
        {
            [JsonIgnore] public string name;
            /// <summary>Hash and size of the final file as it lies in the cache.</summary>
            public string sha256;
            public long bytes;
            /// <summary>Bundle names this one needs opened first.</summary>
            public string[] dependencies = Array.Empty<string>();
            /// <summary>"gzip" when the host serves a gzip copy, hashed and sized by the transport fields.</summary>
            public string transport, transportSha256;
            public long transportBytes;
            /// <summary>"lzma" when the bundle is built LZMA and must be recompressed after download.</summary>
            public string compression;

            /// <summary>What goes over the wire: the gzip copy's size when there is one.</summary>
            public long DownloadBytes => transport == "gzip" && transportBytes > 0 ? transportBytes : bytes;
        }

        /// <summary>A map file the packs name by content.</summary>
        public sealed class MapFile
        {
            public string sha256;
        }

        sealed class Platform
        {
            public string unityVersion;
            public bool bundled;
            public List<string> inApp = new List<string>();
            public List<string> core = new List<string>();
            public Dictionary<string, Bundle> bundles = new Dictionary<string, Bundle>(StringComparer.Ordinal);
        }

        sealed class Document
        {
            public string commit;
            public List<string> hosts = new List<string>();
            public Dictionary<string, Pack> packs = new Dictionary<string, Pack>(StringComparer.Ordinal);
            public Dictionary<string, Platform> platforms = new Dictionary<string, Platform>(StringComparer.Ordinal);
        }

        /// <summary>Every pack by id, in the catalog's order.</summary>
        public readonly Dictionary<string, Pack> packs;
        /// <summary>This platform's bundles by name.</summary>
        public readonly Dictionary<string, Bundle> bundles;
        /// <summary>Whether every bundle ships in the app, so nothing is downloaded.</summary>
        public readonly bool bundled;
        /// <summary>The platform the bundles were built for, as Unity names it.</summary>
        public readonly string platform;
        /// <summary>The commit the packs were built from.</summary>
        public readonly string commit;
        /// <summary>Bundles that stay loaded for the whole run.</summary>
        public readonly string[] core;
        /// <summary>Pack hosts the build names.</summary>
        public readonly IReadOnlyList<string> hosts;

        readonly HashSet<string> inApp;
        readonly Dictionary<(string species, string group), Pack> groupPacks = new Dictionary<(string, string), Pack>();

        PackCatalog(Document file, string platformName, Platform at)
        {
            platform = platformName;
            commit = file.commit;
            hosts = file.hosts ?? new List<string>();
            packs = file.packs ?? new Dictionary<string, Pack>(StringComparer.Ordinal);
            bundles = at.bundles ?? new Dictionary<string, Bundle>(StringComparer.Ordinal);
            bundled = at.bundled;
            core = (at.core ?? new List<string>()).ToArray();
            inApp = new HashSet<string>(at.inApp ?? new List<string>(), StringComparer.Ordinal);
            foreach (var (name, bundle) in bundles) bundle.name = name;
            foreach (var (id, pack) in packs)
            {
                pack.id = id;
                pack.assets ??= new List<string>();
                pack.dependencies ??= new List<string>();
                pack.plantedStages ??= new Dictionary<string, int>(StringComparer.Ordinal);
                // A pack costs what its bundle costs; a bundle the app carries costs nothing.
                pack.downloadBytes = pack.bundle != null && !InApp(pack.bundle) && bundles.TryGetValue(pack.bundle, out var b)
                    ? b.DownloadBytes : 0;
                if (pack.species != null && pack.group != null) groupPacks[(pack.species, pack.group)] = pack;
            }
        }

        /// <summary>Reads a catalog for one platform. Throws when the text is not a catalog, names no
        /// bundles for the platform, or its bundles were built by another Unity version than this app's.</summary>
        public static PackCatalog Parse(string text, string platform, string unityVersion)
        {
            var file = JObject.Parse(text).ToObject<Document>()
                ?? throw new InvalidDataException("it is empty.");
            if (file.platforms == null || !file.platforms.TryGetValue(platform, out var at) || at == null)
                throw new InvalidDataException($"it has no bundles for {platform}.");
            if (!string.IsNullOrEmpty(at.unityVersion) && !string.IsNullOrEmpty(unityVersion) && at.unityVersion != unityVersion)
                throw new InvalidDataException($"its {platform} bundles were built with Unity {at.unityVersion}, and this app runs {unityVersion}.");
            return new PackCatalog(file, platform, at);
        }

        /// <summary>Whether a bundle ships inside the app.</summary>
        public bool InApp(string bundle) => bundled || (bundle != null && inApp.Contains(bundle));

        /// <summary>A species' pack of one stage group, or null when the catalog has none.</summary>
        public Pack GroupPack(string species, string group)
            => species != null && group != null && groupPacks.TryGetValue((species, group), out var pack) ? pack : null;

        /// <summary>A pack followed by every pack it depends on, each once, depth first; nothing for an unknown id.</summary>
        public IEnumerable<Pack> WithDependencies(string id)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var order = new List<Pack>();
            void visit(string at)
            {
                if (at == null || !seen.Add(at) || !packs.TryGetValue(at, out var pack)) return;
                order.Add(pack);
                foreach (var dependency in pack.dependencies) visit(dependency);
            }
            visit(id);
            return order;
        }

        /// <summary>The bundles these packs are carried in, with every bundle they depend on, each
        /// once, leaving out what ships in the app.</summary>
        public List<Bundle> BundlesFor(IEnumerable<Pack> of)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var list = new List<Bundle>();
            void add(string name)
            {
                if (name == null || InApp(name) || !seen.Add(name) || !bundles.TryGetValue(name, out var bundle)) return;
                list.Add(bundle);
                foreach (var dependency in bundle.dependencies ?? Array.Empty<string>()) add(dependency);
            }
            foreach (var pack in of) add(pack.bundle);
            return list;
        }

        /// <summary>Where a bundle lies on a pack host, relative to the host: the gzip copy when the
        /// catalog has one.</summary>
        public string BundleUrl(Bundle bundle)
            => platform + "/" + bundle.name + ".bundle" + (bundle.transport == "gzip" ? ".gz" : "");
    }
}

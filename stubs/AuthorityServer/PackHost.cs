// The pack host of the world authority stand-in, not a real pack host: it serves the pack files of
// a folder at /packs/<path>, as PackFetcher asks for them (PackCatalog.BundleUrl:
// <platform>/<bundle>.bundle), with Range requests answered 206 so a cut download resumes from its
// .part file. auth-config names it as "packHosts": ["/packs"] (Packs/PackHosts.cs). The folder is
// the packs folder beside the catalog (Assets/StreamingAssets/Torlavex/Generated/packs), or the one
// the packFolder setting names (--packFolder DIR, or the packFolder environment variable); a file
// the folder lacks is a 404.
static class PackHost
{
    public const string Path = "/packs";

    public static void Map(WebApplication app, string generated)
    {
        string folder = System.IO.Path.GetFullPath(app.Configuration["packFolder"] is { Length: > 0 } named
            ? named : System.IO.Path.Combine(generated, "packs"));
        app.MapGet(Path + "/{**file}", (string file) =>
        {
            string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, file ?? ""));
            if (!path.StartsWith(folder + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
                return Results.NotFound();
            return Results.File(path, "application/octet-stream", enableRangeProcessing: true);
        });
    }
}

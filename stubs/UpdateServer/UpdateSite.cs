// Stand-in for the game's update server; not the real service. At start it computes the manifest
// from SITE/client/** and SITE/events.json; it then serves manifest.json and each file as it is on
// disk when asked, so a file changed after start fails the launcher's SHA-256 check.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace UpdateServer;

public static class UpdateSite
{
    /// <summary>
    /// Listens on prefix (such as http://127.0.0.1:8080/); a file is served from its path under client/.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string site, string prefix)
    {
        var client = Path.GetFullPath(Path.Combine(site, "client"));
        var manifest = new JsonObject
        {
            ["files"] = new JsonArray(Directory.GetFiles(client, "*", SearchOption.AllDirectories).Order().Select(file => (JsonNode)new JsonObject
            {
                ["path"] = Path.GetRelativePath(client, file).Replace('\\', '/'),
                ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)))
            }).ToArray()),
            ["events"] = JsonNode.Parse(File.ReadAllText(Path.Combine(site, "events.json")))
        }.ToJsonString();
        var app = WebApplication.Create();
        app.Urls.Add(prefix);
        app.MapGet("/manifest.json", () => Results.Text(manifest, "application/json"));
        app.MapGet("/{**path}", (string path) => File.Exists(Path.Combine(client, path)) ? Results.File(Path.Combine(client, path)) : Results.NotFound());
        await app.StartAsync();
        return app;
    }
}

using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace KarmaLauncher;

public enum ClientState { Install, Update, Ready }

public sealed record ManifestFile(string Path, string Sha256);

public sealed record CalendarEvent(string Date, string Title);

public sealed record Manifest(ManifestFile[] Files, CalendarEvent[] Events);

/// <summary>
/// The contents of launcher.json. Relative paths are under root; a command is the program and
/// then its arguments.
/// </summary>
public sealed record LauncherSettings(string Manifest, string Client, string[] Play, string[] Verify);

/// <summary>
/// Installs the files of the server's manifest under root/Client, tells whether they are current,
/// and runs the configured play and verify commands.
/// </summary>
public sealed class ClientUpdater
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    static readonly HttpClient Http = new();
    readonly string root;
    readonly LauncherSettings settings;

    public ClientUpdater(string root)
    {
        this.root = root;
        settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path.Combine(root, "launcher.json")), Json)!;
    }

    public async Task<Manifest> FetchManifestAsync() => (await Http.GetFromJsonAsync<Manifest>(settings.Manifest, Json))!;

    /// <summary>
    /// Ready when every file matches its SHA-256, Install when none is present, else Update.
    /// </summary>
    public ClientState StateOf(Manifest manifest) =>
        manifest.Files.All(Matches) ? ClientState.Ready : manifest.Files.Any(file => File.Exists(Installed(file))) ? ClientState.Update : ClientState.Install;

    /// <summary>
    /// Downloads every file that is missing or differs into root/Runtime/staging and checks its
    /// SHA-256; only when all match are they moved into place. On a mismatch or an HTTP error it
    /// throws before anything is installed. The staging folder is removed either way.
    /// </summary>
    public async Task SyncAsync(Manifest manifest, Action<int> progress)
    {
        var wanted = manifest.Files.Where(file => !Matches(file)).ToArray();
        var staging = Path.Combine(root, "Runtime", "staging");
        Directory.CreateDirectory(staging);
        try
        {
            for (var i = 0; i < wanted.Length; i++)
            {
                var staged = Path.Combine(staging, i.ToString());
                await using (var target = File.Create(staged))
                await using (var source = await Http.GetStreamAsync(new Uri(new Uri(settings.Manifest), wanted[i].Path)))
                    await source.CopyToAsync(target);
                if (!HashIs(staged, wanted[i].Sha256)) throw new InvalidDataException("SHA-256 mismatch: " + wanted[i].Path);
                progress((i + 1) * 90 / wanted.Length);
            }
            for (var i = 0; i < wanted.Length; i++)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Installed(wanted[i]))!);
                File.Move(Path.Combine(staging, i.ToString()), Installed(wanted[i]), true);
            }
            progress(100);
        }
        finally
        {
            Directory.Delete(staging, true);
        }
    }

    public Task PlayAsync() => RunAsync(settings.Play);

    public Task VerifyAsync() => RunAsync(settings.Verify);

    /// <summary>
    /// True while a process runs whose executable is the configured client path.
    /// </summary>
    public bool ClientRunning()
    {
        var client = Path.GetFullPath(settings.Client, root);
        return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(client)).Any(process =>
        {
            using (process)
                try { return string.Equals(process.MainModule?.FileName, client, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
        });
    }

    string Installed(ManifestFile file) => Path.Combine(root, "Client", file.Path);

    bool Matches(ManifestFile file) => HashIs(Installed(file), file.Sha256);

    static bool HashIs(string path, string sha256)
    {
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A program named with a folder is taken under root, a bare name from PATH. It runs in root;
    /// a non-zero exit code throws.
    /// </summary>
    async Task RunAsync(string[] command)
    {
        var start = new ProcessStartInfo(Path.GetDirectoryName(command[0]) is "" ? command[0] : Path.GetFullPath(command[0], root)) { WorkingDirectory = root };
        foreach (var argument in command.Skip(1)) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{command[0]} exited with code {process.ExitCode}");
    }
}

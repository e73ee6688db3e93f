/*
 * Exercises ClientUpdater end to end against a real HTTP server that UpdateSite starts on a
 * loopback port chosen by the OS. Each test gets new temporary site and root directories.
 * InitializeAsync writes two served client files, an events list and a launcher.json that points
 * at the server. DisposeAsync stops the server and deletes both trees. The tests copy /bin/sh and
 * /bin/sleep and run shell commands, so they need a Unix-like host.
 */
using System.Diagnostics;
using KarmaLauncher;
using Microsoft.AspNetCore.Builder;
using UpdateServer;
using Xunit;

namespace KarmaLauncher.Tests;

/// <summary>
/// Each test serves a fresh site through the update-server stand-in on a free loopback port and
/// installs into a fresh root.
/// </summary>
public sealed class ClientUpdaterTests : IAsyncLifetime
{
    readonly string site = Directory.CreateTempSubdirectory().FullName, root = Directory.CreateTempSubdirectory().FullName;
    WebApplication server = null!;
    ClientUpdater updater = null!;

    /// <summary>
    /// Served files live under site/client, while installed files live under root/Client with a
    /// capital C.
    /// </summary>
    string Served(string path) => Path.Combine(site, "client", path);

    string Installed(string path) => Path.Combine(root, "Client", path);

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Served("bin/data"));
        File.WriteAllText(Served("bin/client.exe"), "client v1");
        File.WriteAllText(Served("bin/data/fixture.txt"), "fixture v1");
        File.WriteAllText(Path.Combine(site, "events.json"), """[{"date": "2026-12-24", "title": "Noite de Natal"}]""");
        // Port 0 lets the OS pick a free port, and the real address is only known from
        // server.Urls. That is why launcher.json is written after the server starts.
        server = await UpdateSite.StartAsync(site, "http://127.0.0.1:0/");
        // play runs a relative tools/sh, which exists only once the commands test copies it in. It
        // sleeps 0.2 s, then writes played.txt. verify exits non-zero unless played.txt exists.
        // The client path is the one ClientRunning matches against.
        File.WriteAllText(Path.Combine(root, "launcher.json"), $$"""
            {"manifest": "{{server.Urls.First()}}/manifest.json", "client": "Client/bin/client",
             "play": ["tools/sh", "-c", "sleep 0.2; pwd > played.txt"], "verify": ["sh", "-c", "pwd > verified.txt; test -f played.txt"]}
            """);
        updater = new ClientUpdater(root);
    }

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        Directory.Delete(site, true);
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task InstallsIntoEmptyRoot()
    {
        var manifest = await updater.FetchManifestAsync();
        Assert.Equal(ClientState.Install, updater.StateOf(manifest));
        var reports = new List<int>();
        await updater.SyncAsync(manifest, reports.Add);
        Assert.Equal("client v1", File.ReadAllText(Installed("bin/client.exe")));
        Assert.Equal("fixture v1", File.ReadAllText(Installed("bin/data/fixture.txt")));
        Assert.Equal(ClientState.Ready, updater.StateOf(manifest));
        // The final progress report must be 100 once the sync completes.
        Assert.Equal(100, reports.Last());
        Assert.Equal("Noite de Natal", manifest.Events.Single().Title);
    }

    [Fact]
    public async Task RepairsChangedAndMissingFiles()
    {
        var manifest = await updater.FetchManifestAsync();
        await updater.SyncAsync(manifest, _ => { });
        File.WriteAllText(Installed("bin/client.exe"), "changed");
        File.Delete(Installed("bin/data/fixture.txt"));
        // A changed file and a missing file both give Update, not Install, because part of the
        // client is still present.
        Assert.Equal(ClientState.Update, updater.StateOf(manifest));
        await updater.SyncAsync(manifest, _ => { });
        Assert.Equal("client v1", File.ReadAllText(Installed("bin/client.exe")));
        Assert.Equal(ClientState.Ready, updater.StateOf(manifest));
    }

    [Fact]
    public async Task FailedDownloadInstallsNothing()
    {
        var manifest = await updater.FetchManifestAsync();
        await updater.SyncAsync(manifest, _ => { });
        File.WriteAllText(Installed("bin/client.exe"), "old client");
        File.WriteAllText(Installed("bin/data/fixture.txt"), "old fixture");
        // client.exe downloads and matches, but must wait for fixture.txt, which no longer does.
        File.WriteAllText(Served("bin/data/fixture.txt"), "fixture v2");
        await Assert.ThrowsAsync<InvalidDataException>(() => updater.SyncAsync(manifest, _ => { }));
        Assert.Equal("old client", File.ReadAllText(Installed("bin/client.exe")));
        Assert.Equal("old fixture", File.ReadAllText(Installed("bin/data/fixture.txt")));
        // A failed sync must also remove the staging directory under Runtime, not just leave the
        // installed files alone.
        Assert.False(Directory.Exists(Path.Combine(root, "Runtime", "staging")));
        // With the served file gone, the download itself fails over HTTP instead of failing a
        // content check. The installed client and staging must stay untouched in this case as
        // well.
        File.Delete(Served("bin/data/fixture.txt"));
        await Assert.ThrowsAsync<HttpRequestException>(() => updater.SyncAsync(manifest, _ => { }));
        Assert.Equal("old client", File.ReadAllText(Installed("bin/client.exe")));
        Assert.False(Directory.Exists(Path.Combine(root, "Runtime", "staging")));
    }

    [Fact]
    public async Task CommandsRunInRootAndFailOnNonZeroExit()
    {
        Directory.CreateDirectory(Path.Combine(root, "tools"));
        File.Copy("/bin/sh", Path.Combine(root, "tools", "sh"));
        // played.txt does not exist yet, so verify's test -f exits non-zero, and the test expects
        // VerifyAsync to throw. played.txt is read right after PlayAsync returns, which relies on
        // PlayAsync waiting for the command to exit after its 0.2 s sleep.
        await Assert.ThrowsAsync<InvalidOperationException>(updater.VerifyAsync);
        await updater.PlayAsync();
        // pwd printing root shows that commands run with root as their working directory.
        Assert.Equal(root, File.ReadAllText(Path.Combine(root, "played.txt")).Trim());
        await updater.VerifyAsync();
        Assert.Equal(root, File.ReadAllText(Path.Combine(root, "verified.txt")).Trim());
    }

    [Fact]
    public async Task SeesOnlyAClientRunningFromTheConfiguredPath()
    {
        Directory.CreateDirectory(Installed("bin"));
        Directory.CreateDirectory(Path.Combine(root, "elsewhere"));
        File.Copy("/bin/sleep", Installed("bin/client"));
        File.Copy("/bin/sleep", Path.Combine(root, "elsewhere", "client"));
        // Both copies are the same binary, so they share a process name. Only the executable's
        // path can tell the configured client apart from the copy elsewhere.
        using (var elsewhere = Process.Start(Path.Combine(root, "elsewhere", "client"), "30"))
        {
            Assert.False(updater.ClientRunning());
            elsewhere.Kill();
        }
        using var client = Process.Start(Installed("bin/client"), "30");
        Assert.True(updater.ClientRunning());
        client.Kill();
        // Waiting for exit before the last assert keeps the killed process from still being
        // listed.
        await client.WaitForExitAsync();
        Assert.False(updater.ClientRunning());
    }
}

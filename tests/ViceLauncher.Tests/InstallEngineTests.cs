/*
 * Runs InstallEngine, UpdateChecker, PortTools and the checks against real folders, a local bare
 * git repository and an in-process HTTP server, so installs make real git, file and network calls.
 * Each test builds its own game folder with MakeGame and its own settings with TestEnv.Settings.
 * Install runs the engine on a pool thread with a fresh or given PortState, and throws progress
 * and log lines away. The tests cover git and archive sources, cleanup after a checksum failure,
 * refusing an unsafe ports folder, cancelling, repair, uninstall, game-folder checks and the setup
 * check.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

public class InstallEngineTests
{
    /// <summary>
    /// A Progress with no handler, so reports go nowhere.
    /// </summary>
    static readonly IProgress<InstallProgress> NoProgress = new Progress<InstallProgress>();

    /// <summary>A game folder as the Xbox install lays it out, plus a mod's state file.</summary>
    static string MakeGame()
    {
        // Writes five files: the executable, the config and one .rpf, which the checks look for; a
        // settings.ini that the tests' writable "*.ini" matches; and a mod's status file.
        var game = TestEnv.Temp("game");
        Directory.CreateDirectory(Path.Combine(game, "pack"));
        File.WriteAllText(Path.Combine(game, "game_scarlett_master.exe"), "MZ game");
        File.WriteAllText(Path.Combine(game, "MicrosoftGame.config"), "<Game/>");
        File.WriteAllText(Path.Combine(game, "pack", "a.rpf"), new string('r', 2048));
        File.WriteAllText(Path.Combine(game, "settings.ini"), "fps=30");
        File.WriteAllText(Path.Combine(game, "RTXMFG-Universal.status.json"), "{}");
        return game;
    }

    /// <summary>
    /// The -c settings give git an identity so commits work where none is configured. A null result
    /// from RunCapture becomes an exception.
    /// </summary>
    static string Git(string dir, string args) =>
        Runner.RunCapture("git", dir, "-c user.name=Test -c user.email=test@example.test " + args)
        ?? throw new InvalidOperationException("git " + args + " failed");

    /// <summary>
    /// Because ct is also passed to Task.Run, a token that is already cancelled never starts the
    /// engine.
    /// </summary>
    static Task<PortState> Install(Settings s, string id, Recipe recipe, CancellationToken ct = default, PortState? state = null) =>
        Task.Run(() => new InstallEngine(s, new Effort { Id = id, Name = id }, recipe).InstallAsync(state ?? new PortState(), NoProgress, _ => { }, ct), ct);

    [Fact]
    public async Task AGitPortClonesLinksTheGameAndUpdatesToTheRemotesLatest()
    {
        var origin = Directory.CreateDirectory(Path.Combine(TestEnv.Temp("origin"), "port.git")).FullName;
        var work = TestEnv.Temp("upstream");
        Git(origin, "init --bare -b main");
        Git(work, "init -b main");
        File.WriteAllText(Path.Combine(work, "port.exe"), "v1");
        Git(work, "add -A");
        Git(work, "commit -m one");
        Git(work, $"push {origin} main");

        var game = MakeGame();
        var s = TestEnv.Settings(game);
        // Writable "*.ini" makes settings.ini a copy, and Files writes port.toml into the port
        // folder.
        var recipe = new Recipe
        {
            Id = "gitport", Repo = "file://" + origin, Branch = "main", Source = { Type = "git" },
            Run = new RunSpec { Exe = "app/port.exe" }, Writable = { "*.ini" },
            Files = { new RecipeFile { Path = "config/port.toml", Text = "fps = 60" } },
        };
        var portDir = PathService.PortDir(s, "gitport");

        var state = await Install(s, "gitport", recipe);
        Assert.Equal(("Ready", "commit"), (state.Phase, state.RefKind));
        Assert.Equal(Git(origin, "rev-parse main"), state.InstalledRef);
        Assert.Equal(Path.Combine(portDir, "app", "port.exe"), state.Exe);
        Assert.True(state.CanLaunch);
        Assert.Equal(game, state.GameRoot);
        // The five snapshot entries are the five files MakeGame writes.
        Assert.Equal(5, state.Snapshot.Count);
        Assert.Equal("fps = 60", File.ReadAllText(Path.Combine(portDir, "config", "port.toml")));
        // The port's archive is the game's own file: a change to one shows in the other.
        File.AppendAllText(Path.Combine(game, "pack", "a.rpf"), "+");
        Assert.Equal(File.ReadAllText(Path.Combine(game, "pack", "a.rpf")), File.ReadAllText(Path.Combine(portDir, "game", "pack", "a.rpf")));

        // A new commit upstream: the update check sees it through git ls-remote, and installing
        // again brings the checkout to it.
        File.WriteAllText(Path.Combine(work, "port.exe"), "v2");
        Git(work, "commit -am two");
        Git(work, $"push {origin} main");
        // The new head is read from the origin so both the update check and the reinstall can be
        // compared with it.
        var head = Git(origin, "rev-parse main");
        var effort = new Effort { Id = "gitport" };
        var status = await UpdateChecker.CheckAsync(effort, recipe, state, portDir, default);
        Assert.True(status!.Available);
        Assert.Equal(head, status.LatestRef);

        // The earlier state is passed back in, as a later install would pass it.
        state = await Install(s, "gitport", recipe, state: state);
        Assert.Equal(head, state.InstalledRef);
        Assert.Equal("v2", File.ReadAllText(state.Exe!));
        // After the reinstall the installed ref equals the remote head, so no update is reported.
        Assert.False((await UpdateChecker.CheckAsync(effort, recipe, state, portDir, default))!.Available);
    }

    [Fact]
    public async Task AnArchivePortIsDownloadedCheckedUnpackedAndBuilt()
    {
        using var server = new LoopServer();
        // Files are served by name from the server's root.
        server.Files["port.zip"] = Zip("bin/port.exe", "MZ port");
        server.Files["loader.dll"] = Encoding.UTF8.GetBytes("MZ loader");
        var game = MakeGame();
        var s = TestEnv.Settings(game);
        // A local function, so the good and bad installs differ only in the archive's expected
        // SHA-256. The build step runs /bin/sh in the port folder, which ties this test to a
        // machine that has it.
        Recipe Recipe(string sha) => new()
        {
            Source = { Type = "archive", Url = server.Url + "port.zip", Sha256 = sha },
            Prep = { Files = { new PrepFile { Path = "fix/loader.dll", Url = server.Url + "loader.dll", Sha256 = Sha(server.Files["loader.dll"]) } } },
            Build = { new RunSpec { Exe = "/bin/sh", Args = "-c \"cat > app/built.txt\"", Stdin = "Y" } },
            Run = new RunSpec { Exe = "app/bin/port.exe" },
        };

        // The assertions together show every stage ran: the archive was downloaded, checked and
        // unpacked into app; the prep file was downloaded into the game folder; and the build
        // command read "Y" from its stdin.
        var state = await Install(s, "zipport", Recipe(Sha(server.Files["port.zip"])));
        var portDir = PathService.PortDir(s, "zipport");
        Assert.Equal("Ready", state.Phase);
        Assert.Equal("MZ port", File.ReadAllText(state.Exe!));
        Assert.Equal("MZ loader", File.ReadAllText(Path.Combine(portDir, "game", "fix", "loader.dll")));
        Assert.Equal("Y", File.ReadAllText(Path.Combine(portDir, "app", "built.txt")).Trim());

        // A download that is not the published file is deleted and named as a checksum problem.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Install(s, "badport", Recipe(new string('0', 64))));
        Assert.Equal("the download did not match its published checksum", FailureClassifier.ClassifyInstall(ex.Message).Reason);
        var badDir = PathService.PortDir(s, "badport");
        // Neither the downloaded archive nor anything unpacked from it is left behind.
        Assert.False(File.Exists(Path.Combine(badDir, "archive", "port.zip")));
        Assert.False(File.Exists(Path.Combine(badDir, "app", "bin", "port.exe")));
    }

    [Fact]
    public async Task AnUnsafeWorkspaceIsRefusedBeforeAnyDownloadAndACancelStopsADownload()
    {
        using var server = new LoopServer();
        var game = MakeGame();
        var s = TestEnv.Settings(game);
        // Setting the ports folder to the game folder must fail before any request is made, which
        // the request counter confirms.
        s.WorkspaceRoot = game;
        var recipe = new Recipe { Source = { Type = "archive", Url = server.Url + "stall" } };
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Install(s, "unsafe", recipe));
        Assert.Equal("The ports folder cannot be the game folder.", ex.Message);
        Assert.Equal(0, server.Requests);
        Assert.False(Directory.Exists(Path.Combine(game, "unsafe")));

        // The server never answers; only the token ends the install.
        s = TestEnv.Settings(game);
        // The token fires after 500 ms while the request is still waiting for an answer.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Install(s, "stalled", recipe, cts.Token));
    }

    [Fact]
    public async Task RepairRelinksADeletedGameFileAndUninstallLeavesTheGame()
    {
        var game = MakeGame();
        var s = TestEnv.Settings(game);
        var recipe = new Recipe { Writable = { "*.ini" } };
        var state = new PortState();
        // On a fresh state, repair links the game into the port: four files linked and
        // settings.ini copied.
        var first = await PortTools.RepairAsync(s, "fixme", recipe, state, _ => { });
        Assert.Equal((4, 1), (first.Linked, first.Copied));

        var rpf = Path.Combine(PathService.GameDir(s, "fixme"), "pack", "a.rpf");
        File.Delete(rpf);
        // Only the deleted a.rpf is linked again; the other four already exist and are skipped.
        var again = await PortTools.RepairAsync(s, "fixme", recipe, state, _ => { });
        Assert.Equal((1, 0, 4), (again.Linked, again.Copied, again.Skipped));
        Assert.True(File.Exists(rpf));
        // Repair saves a snapshot of all five game files in the stored state.
        Assert.Equal(5, PortStore.LoadState(s, "fixme").Snapshot.Count);

        // Uninstall: the port's folder goes, read-only files included; the game stays.
        var portDir = PathService.PortDir(s, "fixme");
        var locked = Path.Combine(portDir, "app", "data.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(locked)!);
        File.WriteAllText(locked, "x");
        // The read-only file shows that DeleteTree removes such files too.
        File.SetAttributes(locked, FileAttributes.ReadOnly);
        FsUtil.DeleteTree(portDir);
        Assert.False(Directory.Exists(portDir));
        // The port's a.rpf was a hardlink, so deleting it leaves the game's own name for that
        // file.
        Assert.True(File.Exists(Path.Combine(game, "pack", "a.rpf")));
    }

    [Fact]
    public void TheGameFolderCheckCountsOnlyTheGamesOwnFiles()
    {
        var game = MakeGame();
        // The snapshot is taken from the game folder itself, so every file starts out matching.
        var state = new PortState { GameRoot = game, Snapshot = Hardlinker.Snapshot(game) };
        // The mod's status file changes without being reported, because only the game's own files
        // count.
        File.AppendAllText(Path.Combine(game, "RTXMFG-Universal.status.json"), "{\"on\":1}");
        Assert.Empty(InstallEngine.VerifyGameFolder(state));
        File.AppendAllText(Path.Combine(game, "pack", "a.rpf"), "!");
        File.Delete(Path.Combine(game, "game_scarlett_master.exe"));
        // Two changes are found: a.rpf modified and the executable deleted. Order() makes the
        // comparison independent of the order the check lists them in.
        Assert.Equal(new[] { "game_scarlett_master.exe", Path.Combine("pack", "a.rpf") }, InstallEngine.VerifyGameFolder(state).Order());

        var s = TestEnv.Settings(game);
        // CheckGameFolder gives a single message in each case: how many files changed, that the
        // install was made against another folder, or that no folder is set.
        Assert.Contains("2 game file(s) changed", Assert.Single(Checksums.CheckGameFolder(s, state, null)));
        s.GameFolder = TestEnv.Temp("elsewhere");
        Assert.Contains("installed against", Assert.Single(Checksums.CheckGameFolder(s, state, null)));
        s.GameFolder = null;
        Assert.Equal("No game folder is set.", Assert.Single(Checksums.CheckGameFolder(s, state, null)));
    }

    [Fact]
    public void SetupCheckFindsTheGameAndGit()
    {
        // Keyed by Name, so each check is looked up by name.
        var items = SetupCheck.Run(TestEnv.Settings(MakeGame())).ToDictionary(i => i.Name);
        Assert.Equal("game_scarlett_master.exe found", items["Game folder"].Detail);
        foreach (var name in new[] { "Game folder", "Game folder readable", "Ports folder writable", "git" })
            Assert.True(items[name].Ok, name + ": " + items[name].Detail);

        var empty = SetupCheck.Run(TestEnv.Settings(TestEnv.Temp("empty")));
        // An empty folder fails the first two checks in this order: no executable, then an empty
        // folder.
        Assert.Equal(("No GTA VI executable in it.", "The folder is empty."), (empty[0].Detail, empty[1].Detail));

        // A tool that fills its error pipe before it closes its output is still read to the end.
        var chatty = Task.Run(() => Runner.RunCapture("/bin/sh", TestEnv.Temp("run"), "-c \"printf %0200000d 0 >&2; echo done\""));
        Assert.True(chatty.Wait(TimeSpan.FromSeconds(20)));
        // RunCapture returns stdout first and stderr after it: "done\n" followed by the zeros.
        Assert.Equal("done\n" + new string('0', 200_000), chatty.Result);
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form this test's Sha256 fields use.
    /// </summary>
    static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    static byte[] Zip(string entry, string text)
    {
        var ms = new MemoryStream();
        // The archive must be disposed before ToArray so its central directory is written, and
        // leaveOpen keeps the MemoryStream usable after that.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (var w = new StreamWriter(zip.CreateEntry(entry).Open()))
            w.Write(text);
        return ms.ToArray();
    }

    /// <summary>
    /// A file server on a free loopback port. Unknown names get a 404; "stall" is never answered.
    /// </summary>
    sealed class LoopServer : IDisposable
    {
        readonly HttpListener _listener = new();
        public readonly Dictionary<string, byte[]> Files = new();
        public int Requests;
        public string Url { get; }

        public LoopServer()
        {
            // Binding to port 0 lets the OS choose a free port; the probe stops at once so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Serve runs in the background until Dispose closes the listener.
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Closing the listener makes GetContextAsync throw, which ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Counts every request, stalled and unknown ones included; Interlocked because the
                // test reads the count from another thread.
                Interlocked.Increment(ref Requests);
                var name = ctx.Request.Url!.AbsolutePath.TrimStart('/');
                // A stalled request is never answered or closed, so the client waits until it
                // cancels.
                if (name == "stall") continue;
                if (!Files.TryGetValue(name, out var body)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); continue; }
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}

/*
 * Integration tests that copy a sample patch and the built launcher into a fresh temporary folder
 * for each test. Each test starts a Python script that serves the patch copy, then runs the
 * launcher as a child process with PATCH_BASE set to that script's address. It then checks the
 * exit code, the combined output and the files left in app/. Serve stores the process so Dispose
 * can kill it before the folder is deleted.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

// Runs Launcher.dll as its users do, from its own folder, against the patch server stand-in.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The path comes from where this source file was compiled, so stubs/ beside tests/ is found
    /// whatever the working directory is at run time.
    /// </summary>
    static readonly string Stubs = Path.Combine(Path.GetDirectoryName(SourceFile())!, "..", "stubs");
    static string SourceFile([CallerFilePath] string path = "") => path;

    // Each test gets a copy of the sample patch in patch/ and the program in app/.
    readonly string dir = Directory.CreateTempSubdirectory("launcher").FullName;
    string Patch => Path.Combine(dir, "patch");
    string App => Path.Combine(dir, "app");
    Process? server;

    public LauncherTests()
    {
        var sample = Path.Combine(Stubs, "patch");
        foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(Patch, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        Directory.CreateDirectory(App);
        // Only these three files go into app/, which is enough for dotnet to run Launcher.dll, so
        // app/ holds nothing from the patch until a sync fills it.
        foreach (var name in new[] { "Launcher.dll", "Launcher.runtimeconfig.json", "Launcher.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(App, name));
    }

    public void Dispose()
    {
        // Not every test calls Serve, so server can still be null here.
        server?.Kill();
        Directory.Delete(dir, true);
    }

    // Starts the patch server stand-in on the copy of the patch and returns its address.
    string Serve()
    {
        // ReadLine blocks until the script writes its first line, and that line is used as the
        // base address.
        server = Process.Start(new ProcessStartInfo("python3", [Path.Combine(Stubs, "patch-server.py"), Patch, "0"])
        {
            RedirectStandardOutput = true
        })!;
        return server.StandardOutput.ReadLine()!;
    }

    // Reads until every writer of the output has closed it, the launched client included.
    (int Code, string Output) Run(string patchBase)
    {
        var psi = new ProcessStartInfo("dotnet", [Path.Combine(App, "Launcher.dll")])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.Environment["PATCH_BASE"] = patchBase;
        using var process = Process.Start(psi)!;
        // Closing stdin at once means any read from the console gets end-of-input and never waits.
        process.StandardInput.Close();
        // Stderr drains in the background while stdout is read; reading them one after the other
        // could hang if the child filled the unread pipe.
        var error = process.StandardError.ReadToEndAsync();
        // Stderr text is appended after all of stdout, so the two streams are not interleaved in
        // order.
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void SyncFetchesOnlyWhatDiffers()
    {
        var patchBase = Serve();
        var (code, output) = Run(patchBase);
        Assert.Equal(0, code);
        Assert.Contains("Ambiente sincronizzato.", output);
        foreach (var file in Directory.GetFiles(Patch, "*", SearchOption.AllDirectories))
            if (Path.GetFileName(file) != "manifest.json")
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(App, Path.GetRelativePath(Patch, file))));

        // A second run on unchanged files must find nothing to update.
        Assert.Contains("Da aggiornare: 0/", Run(patchBase).Output);

        var art = Path.Combine(App, "client", "art.mul");
        var bytes = File.ReadAllBytes(art);
        // Flipping one bit keeps the size, so only the hash can reveal the change, and exactly one
        // file should be fetched.
        bytes[0] ^= 1;
        File.WriteAllBytes(art, bytes);
        Assert.Contains("[1/1] client/art.mul", Run(patchBase).Output);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Patch, "client", "art.mul")), File.ReadAllBytes(art));
    }

    [Fact]
    public void ServerThatDoesNotAnswerEndsWithCodeOne()
    {
        // Binding to port 0 takes a free port, and stopping the listener leaves nothing answering
        // on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var (code, output) = Run($"http://127.0.0.1:{port}");
        Assert.Equal(1, code);
        Assert.Contains("Impossibile contattare il patch server", output);
    }

    [Fact]
    public void PathLeavingTheFolderIsIgnored()
    {
        var patchBase = Serve();
        var manifest = Path.Combine(Patch, "manifest.json");
        var json = JsonNode.Parse(File.ReadAllText(manifest))!;
        // The bad entry goes first, so the sync must carry on past it and still fetch the real
        // files.
        json["files"]!.AsArray().Insert(0, new JsonObject { ["path"] = "../x", ["size"] = 1, ["sha256"] = "00" });
        File.WriteAllText(manifest, json.ToJsonString());
        var (_, output) = Run(patchBase);
        Assert.Contains("Percorso non valido nel manifest, ignorato: ../x", output);
        // "../x" resolved against app/ would land in dir itself.
        Assert.False(File.Exists(Path.Combine(dir, "x")));
        Assert.Contains("Ambiente sincronizzato.", output);
        Assert.True(File.Exists(Path.Combine(App, "client", "art.mul")));
    }

    [Fact]
    public void DownloadThatFailsItsHashIsNotWritten()
    {
        var patchBase = Serve();
        // The served file changes but the manifest keeps its old hash, so the download must fail
        // verification.
        File.WriteAllText(Path.Combine(Patch, "client", "art.mul"), "contenuto cambiato");
        var art = Path.Combine(App, "client", "art.mul");
        Directory.CreateDirectory(Path.GetDirectoryName(art)!);
        File.WriteAllText(art, "copia locale");
        var (code, output) = Run(patchBase);
        Assert.NotEqual(0, code);
        Assert.Contains("SHA-256 non corrispondente per client/art.mul", output);
        Assert.DoesNotContain("Ambiente sincronizzato.", output);
        // The failed download must leave the existing local file untouched.
        Assert.Equal("copia locale", File.ReadAllText(art));
    }

    [Fact]
    public void LaunchWritesSettingsAndStartsTheClient()
    {
        var patchBase = Serve();
        var (code, output) = Run(patchBase);
        Assert.Equal(0, code);
        var cuo = Path.Combine(App, "cuo", "linux");
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(cuo, "settings.json")))!;
        Assert.Equal(Path.Combine(App, "client"), (string?)settings["ultimaonlinedirectory"]);
        Assert.Equal("203.0.113.10", (string?)settings["ip"]);
        Assert.Equal(2593, (int)settings["port"]!);
        // The "\n" checks that the folder path ends the line, with nothing after it.
        Assert.Contains($"Cartella: {cuo}\n", output);
    }

    [Fact]
    public void PatchWithoutTheClientForThisOsSaysSo()
    {
        // Removed before Serve, so the served patch has no client for this OS.
        Directory.Delete(Path.Combine(Patch, "cuo", "linux"), true);
        var patchBase = Serve();
        var (code, output) = Run(patchBase);
        Assert.Equal(0, code);
        Assert.Contains("ClassicUO per 'linux' non ancora nel patch", output);
        // Without the client, no settings file is written for it.
        Assert.False(File.Exists(Path.Combine(App, "cuo", "linux", "settings.json")));
    }
}

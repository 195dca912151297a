using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

// Runs Launcher.dll as its users do, from its own folder, against the patch server stand-in.
public class LauncherTests : IDisposable
{
    static readonly string Stubs = Path.Combine(Path.GetDirectoryName(SourceFile())!, "..", "stubs");
    static string SourceFile([CallerFilePath] string path = "") => path;

    // Each test gets a copy of the sample patch in patch/ and the program in app/.
    readonly string dir = Directory.CreateTempSubdirectory("launcher").FullName;
    string Patch => Path.Combine(dir, "patch");
    string App => Path.Combine(dir, "app");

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
        foreach (var name in new[] { "Launcher.dll", "Launcher.runtimeconfig.json", "Launcher.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(App, name));
    }

    public void Dispose() => Directory.Delete(dir, true);

    sealed class PatchServer : IDisposable
    {
        readonly Process process;
        public readonly string Base;

        public PatchServer(string patch)
        {
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(Stubs, "patch-server.py"));
            psi.ArgumentList.Add(patch);
            psi.ArgumentList.Add("0");
            process = Process.Start(psi)!;
            Base = process.StandardOutput.ReadLine()!;
        }

        public void Dispose() => process.Kill();
    }

    // Reads until every writer of the output has closed it, the launched client included.
    (int Code, string Output) Run(string patchBase)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        psi.ArgumentList.Add(Path.Combine(App, "Launcher.dll"));
        psi.Environment["PATCH_BASE"] = patchBase;
        using var process = Process.Start(psi)!;
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void SyncFetchesOnlyWhatDiffers()
    {
        using var server = new PatchServer(Patch);
        var (code, output) = Run(server.Base);
        Assert.Equal(0, code);
        Assert.Contains("Ambiente sincronizzato.", output);
        foreach (var file in Directory.GetFiles(Patch, "*", SearchOption.AllDirectories))
            if (Path.GetFileName(file) != "manifest.json")
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(App, Path.GetRelativePath(Patch, file))));

        Assert.Contains("Da aggiornare: 0/", Run(server.Base).Output);

        var art = Path.Combine(App, "client", "art.mul");
        var bytes = File.ReadAllBytes(art);
        bytes[0] ^= 1;
        File.WriteAllBytes(art, bytes);
        Assert.Contains("[1/1] client/art.mul", Run(server.Base).Output);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Patch, "client", "art.mul")), File.ReadAllBytes(art));
    }

    [Fact]
    public void ServerThatDoesNotAnswerEndsWithCodeOne()
    {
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
        using var server = new PatchServer(Patch);
        var manifest = Path.Combine(Patch, "manifest.json");
        var json = JsonNode.Parse(File.ReadAllText(manifest))!;
        json["files"]!.AsArray().Insert(0, new JsonObject { ["path"] = "../x", ["size"] = 1, ["sha256"] = "00" });
        File.WriteAllText(manifest, json.ToJsonString());
        var (_, output) = Run(server.Base);
        Assert.Contains("Percorso non valido nel manifest, ignorato: ../x", output);
        Assert.False(File.Exists(Path.Combine(dir, "x")));
        Assert.Contains("Ambiente sincronizzato.", output);
        Assert.True(File.Exists(Path.Combine(App, "client", "art.mul")));
    }

    [Fact]
    public void DownloadThatFailsItsHashIsNotWritten()
    {
        using var server = new PatchServer(Patch);
        File.WriteAllText(Path.Combine(Patch, "client", "art.mul"), "contenuto cambiato");
        var art = Path.Combine(App, "client", "art.mul");
        Directory.CreateDirectory(Path.GetDirectoryName(art)!);
        File.WriteAllText(art, "copia locale");
        var (code, output) = Run(server.Base);
        Assert.NotEqual(0, code);
        Assert.Contains("SHA-256 non corrispondente per client/art.mul", output);
        Assert.DoesNotContain("Ambiente sincronizzato.", output);
        Assert.Equal("copia locale", File.ReadAllText(art));
    }
}

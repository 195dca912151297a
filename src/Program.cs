/*
 * Downloads a JSON manifest from the patch server, decides which listed files are missing or
 * differ in size or SHA-256 from the local copy, and fetches only those. Downloads run up to six
 * at a time, and each file is hash-checked before it is written. After syncing, it picks a client
 * folder for the current OS, writes its settings file, and starts the client. If that folder is
 * absent, it stops after syncing.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;

// Cantico del Tramonto — D20 Realms launcher/autopatch.
// Scarica il manifest dal patch server, verifica SHA-256 di ogni file,
// scarica solo quelli non aderenti, poi lancia ClassicUO per il SO corrente.
// Cross-platform: un solo eseguibile per Win/Mac/Linux.

var PatchBase = Environment.GetEnvironmentVariable("PATCH_BASE") ?? "https://patch.shard.example";

Console.OutputEncoding = System.Text.Encoding.UTF8;
var root = AppContext.BaseDirectory;
Console.WriteLine("========================================");
Console.WriteLine("  Cantico del Tramonto — D20 Realms");
Console.WriteLine("  Launcher / Autopatch");
Console.WriteLine("========================================");
Console.WriteLine($"Cartella ambiente: {root}\n");

// One client is shared by every concurrent download, and the long timeout allows for large single
// files.
using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
http.DefaultRequestHeaders.Add("User-Agent", "CanticoLauncher/1.0");

// 1. manifest
Console.Write("Scarico il manifest... ");
JsonDocument man;
try
{
    var json = await http.GetStringAsync($"{PatchBase}/manifest.json");
    man = JsonDocument.Parse(json);
}
catch (Exception ex)
{
    Console.WriteLine("ERRORE: " + ex.Message);
    Console.WriteLine("Impossibile contattare il patch server. Riprova più tardi.");
    // Exit waits for Enter before returning, so a console window opened by double-click stays
    // readable.
    return Exit(1);
}
var files = man.RootElement.GetProperty("files");
int total = files.GetArrayLength();
Console.WriteLine($"{total} file.");

// 2. verify and sync
var toGet = new List<(string Path, string Local, long Size, string Sha)>();
foreach (var f in files.EnumerateArray())
{
    var p = f.GetProperty("path").GetString()!;
    var sha = f.GetProperty("sha256").GetString()!;
    var size = f.GetProperty("size").GetInt64();
    // A null result means the manifest path would resolve outside the install folder, so that
    // entry is skipped and never written.
    var local = LocalPath(root, p);
    if (local is null)
    {
        Console.WriteLine($"Percorso non valido nel manifest, ignorato: {p}");
        continue;
    }
    // The length test runs first, and && skips the costly hash whenever sizes differ.
    if (File.Exists(local) && new FileInfo(local).Length == size
        && Sha256(local).Equals(sha, StringComparison.OrdinalIgnoreCase))
        continue;
    toGet.Add((p, local, size, sha));
}
long totalBytes = 0;
foreach (var t in toGet)
    totalBytes += t.Size;
// Integer division truncates: 5,000,000 bytes shows as 4 MB.
Console.WriteLine($"Da aggiornare: {toGet.Count}/{total} file ({totalBytes / 1024 / 1024} MB).\n");

if (toGet.Count > 0)
{
    long done = 0; int idx = 0;
    // Waiting on the semaphore before Task.Run blocks the loop itself, so at most six downloads
    // are in flight. Each task frees its slot in finally, even on failure.
    using var sem = new SemaphoreSlim(6);
    var tasks = new List<Task>();
    foreach (var item in toGet)
    {
        await sem.WaitAsync();
        tasks.Add(Task.Run(async () =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Local)!);
                var bytes = await http.GetByteArrayAsync($"{PatchBase}/{item.Path}");
                // The hash is checked on the in-memory bytes, so a corrupt download throws before
                // it can overwrite the local file.
                if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(item.Sha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"SHA-256 non corrispondente per {item.Path}");
                await File.WriteAllBytesAsync(item.Local, bytes);
                // Tasks finish concurrently, so the counters use Interlocked. The printed index
                // follows completion order, not manifest order.
                long d = Interlocked.Add(ref done, item.Size);
                int n = Interlocked.Increment(ref idx);
                Console.WriteLine($"[{n}/{toGet.Count}] {item.Path}  ({d / 1024 / 1024}/{totalBytes / 1024 / 1024} MB)");
            }
            finally { sem.Release(); }
        }));
    }
    // Any failed download surfaces here as an exception, which ends the program before launch.
    await Task.WhenAll(tasks);
}
Console.WriteLine("\nAmbiente sincronizzato.\n");

// 3. trova ClassicUO per OS e avvia
var osPlat = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "win"
    : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "osx"
    : "linux";
// Any OS that is neither Windows nor macOS is treated as Linux.
var cuoPath = Path.Combine(root, "cuo", osPlat);
var clientPath = Path.Combine(root, "client");

// se ClassicUO per l'OS non è ancora nel patch, avvisa
if (!Directory.Exists(cuoPath))
{
    Console.WriteLine($"Dati client pronti in: {clientPath}");
    Console.WriteLine($"(ClassicUO per '{osPlat}' non ancora nel patch — build in arrivo.)");
    return Exit(0);
}

// Settings are rewritten on every launch, so manual edits to that file do not persist.
WriteSettings(cuoPath, clientPath);
Console.WriteLine("Avvio ClassicUO...");
Launch(cuoPath, osPlat);
return 0;

// Adding a trailing separator stops a sibling such as "/gameX" from matching root "/game". With
// root "/game/", "../x" resolves to "/x", fails the prefix test and yields null.
static string? LocalPath(string root, string rel)
{
    var baseDir = Path.GetFullPath(root);
    if (!Path.EndsInDirectorySeparator(baseDir))
        baseDir += Path.DirectorySeparatorChar;
    var full = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
    return full.StartsWith(baseDir, StringComparison.Ordinal) ? full : null;
}

static string Sha256(string path)
{
    using var fs = File.OpenRead(path);
    // The lowercase hex is compared case-insensitively, so manifest casing does not matter.
    return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
}

// Credentials are empty and autologin is off, so the client asks for login itself.
void WriteSettings(string cuoPath, string clientPath)
{
    // settings.json minimale, compatibile con ClassicUO
    var settings = new Dictionary<string, object?>
    {
        ["username"] = "",
        ["password"] = "",
        ["ip"] = "203.0.113.10",
        ["port"] = 2593,
        ["ultimaonlinedirectory"] = clientPath,
        ["clientversion"] = "7.0.116.0",
        ["plugins"] = Array.Empty<string>(),
        ["saveaccount"] = false,
        ["autologin"] = false,
        ["reconnect"] = false,
        ["shard_type"] = 0
    };
    File.WriteAllText(Path.Combine(cuoPath, "settings.json"),
        JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
}

void Launch(string cuoPath, string os)
{
    // cercare l'eseguibile ClassicUO per OS
    ProcessStartInfo psi;
    if (os == "win")
    {
        var exe = Path.Combine(cuoPath, "cuo.exe");
        psi = new ProcessStartInfo(exe) { WorkingDirectory = cuoPath, UseShellExecute = true };
    }
    else
    {
        var exe = Path.Combine(cuoPath, "cuo");
        // chmod +x
        try
        {
            // Downloaded files may lack the execute bit. Any failure to run chmod is ignored, and
            // the start attempt below still happens.
            var chmod = new ProcessStartInfo("chmod") { ArgumentList = { "+x", exe } };
            Process.Start(chmod)?.WaitForExit();
        }
        catch { }
        psi = new ProcessStartInfo(exe) { WorkingDirectory = cuoPath, UseShellExecute = false };
    }
    Process.Start(psi);
}

int Exit(int code)
{
    Console.WriteLine("\nPremi Invio per chiudere.");
    Console.ReadLine();
    return code;
}

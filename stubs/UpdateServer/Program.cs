// Stand-in para o servidor de atualizacao do launcher, nao e o servidor real.
// Ao iniciar: zipa base/ em cliente.zip e monta manifest.json com o MD5 e o tamanho de files/, extras/
// e do zip (LauncherHash = SHA-256 do Launcher.exe ao lado, se houver). Serve em /launcher/ e de novo
// no espelho /mirror/launcher/, com Range nos downloads. Iniciar com --urls http://127.0.0.1:5080
// Com maintenance.txt ao lado ao iniciar, o manifest diz Maintenance = true e MaintenanceMessage = o texto dele.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var app = WebApplication.CreateBuilder(args).Build();
string root = app.Environment.ContentRootPath;
string filesDir = Path.Combine(root, "files"), extrasDir = Path.Combine(root, "extras");
string zip = Path.Combine(root, "cliente.zip"), self = Path.Combine(root, "Launcher.exe");
string maint = Path.Combine(root, "maintenance.txt");
string? maintText = File.Exists(maint) ? File.ReadAllText(maint).Trim() : null;

string Md5(string p) { using var fs = File.OpenRead(p); return Convert.ToHexStringLower(MD5.HashData(fs)); }

File.Delete(zip);
ZipFile.CreateFromDirectory(Path.Combine(root, "base"), zip);
var files = Directory.GetFiles(filesDir).Order().Select(p => new
{
    Name = Path.GetFileName(p), Url = Uri.EscapeDataString(Path.GetFileName(p)), Hash = Md5(p), Size = new FileInfo(p).Length,
}).ToList();
var extras = Directory.GetFiles(extrasDir, "*", SearchOption.AllDirectories).Order().Select(p => new
{
    Path = Path.GetRelativePath(extrasDir, p).Replace('\\', '/'), Hash = Md5(p), Size = new FileInfo(p).Length,
}).ToList();
string zipHash = Md5(zip);
// versao muda quando muda algum arquivo servido
string all = string.Join("|", files.Select(f => f.Hash).Concat(extras.Select(e => e.Hash)).Append(zipHash));
var manifest = new
{
    Version = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(all)))[..8],
    Maintenance = maintText != null,
    MaintenanceMessage = maintText,
    LauncherHash = File.Exists(self) ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(self))) : null,
    Base = new { Url = "cliente.zip", Hash = zipHash, Size = new FileInfo(zip).Length },
    Files = files,
    Extras = extras,
};
File.WriteAllText(Path.Combine(root, "manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

foreach (var prefix in new[] { "/launcher", "/mirror/launcher" })
{
    app.MapGet(prefix + "/manifest.json", () => Results.File(Path.Combine(root, "manifest.json"), "application/json"));
    app.MapGet(prefix + "/feed.php", () => Results.File(Path.Combine(root, "feed.json"), "application/json"));
    app.MapGet(prefix + "/status.json", () => Results.Text(
        JsonSerializer.Serialize(new { Status = "online", Updated = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }), "application/json"));
    app.MapGet(prefix + "/cliente.zip", () => Results.File(zip, "application/zip", enableRangeProcessing: true));
    app.MapGet(prefix + "/Launcher.exe", () => File.Exists(self)
        ? Results.File(self, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());
    foreach (var dir in new[] { filesDir, extrasDir })
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(dir), RequestPath = prefix + "/" + Path.GetFileName(dir), ServeUnknownFileTypes = true,
        });
}

app.Run();

/*
 * Stores launcher preferences as JSON in Launcher.json beside the executable; Load returns
 * defaults when the file is missing, unreadable or null, and Save ignores any failure.
 */
using System.IO;
using System.Text.Json;

namespace BravoFen;

// Configuracoes em Launcher.json ao lado do launcher; faltando ou ilegivel = padrao
public class LauncherSettings
{
    public string? LastExe { get; set; }
    public string Lang { get; set; } = "pt";
    public bool AutoOpen { get; set; } = true;
    public int SpeedLimitMb { get; set; }
    public string? BaseChecked { get; set; }
    public string? SelfStamp { get; set; }
    public string? SelfHash { get; set; }

    static string FilePath => Path.Combine(AppContext.BaseDirectory, "Launcher.json");

    public static LauncherSettings Load()
    {
        try { return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            // Writing a .tmp file and then moving it over the target means a half-written file
            // never replaces the previous settings.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch { }
    }
}

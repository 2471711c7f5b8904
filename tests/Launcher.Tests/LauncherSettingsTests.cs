/*
 * Checks LauncherSettings against the Launcher.json file next to the test binary: a save is read
 * back by a new Load, and a deleted or broken file yields the defaults. Both tests write to that
 * same file.
 */
using BravoFen;
using Xunit;

namespace BravoFen.Tests;

public class LauncherSettingsTests
{
    static string FilePath => Path.Combine(AppContext.BaseDirectory, "Launcher.json");

    [Fact]
    public void SaveIsReadBackByANewLoad()
    {
        var cfg = LauncherSettings.Load();
        cfg.Lang = "es"; cfg.AutoOpen = false; cfg.SpeedLimitMb = 5; cfg.LastExe = "GameGM.exe";
        cfg.BaseChecked = "abc"; cfg.SelfStamp = "10|20"; cfg.SelfHash = "FF";
        cfg.Save();

        var back = LauncherSettings.Load();
        Assert.Equal(("es", false, 5, "GameGM.exe"), (back.Lang, back.AutoOpen, back.SpeedLimitMb, back.LastExe));
        Assert.Equal(("abc", "10|20", "FF"), (back.BaseChecked, back.SelfStamp, back.SelfHash));
    }

    [Fact]
    public void MissingOrCorruptFileGivesTheDefaults()
    {
        File.Delete(FilePath);
        AssertDefaults(LauncherSettings.Load());

        // This JSON is cut off mid-object, so Load must fall back to the defaults instead of
        // keeping "en".
        File.WriteAllText(FilePath, "{ \"Lang\": \"en\", ");
        AssertDefaults(LauncherSettings.Load());
    }

    /// <summary>
    /// The defaults are language "pt", auto-open on, no speed limit (0) and no last executable.
    /// </summary>
    static void AssertDefaults(LauncherSettings cfg) =>
        Assert.Equal(("pt", true, 0, null), (cfg.Lang, cfg.AutoOpen, cfg.SpeedLimitMb, cfg.LastExe));
}

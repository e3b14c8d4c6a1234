namespace ZenraNor.InstallerBuilder.Services;

using System.IO;
using System.Text.Json;

/// <summary>
/// The window's inputs at the last build start, kept per user so the next start shows them again.
/// </summary>
public sealed class BuildSettings
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenraNor", "InstallerBuilder", "settings.json");

    public string ClientRepository { get; set; } = string.Empty;
    public string ServerRepository { get; set; } = string.Empty;
    public string AndroidOutputDirectory { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public bool RequireCleanRepositories { get; set; }

    // A first start has no file yet and gets the empty defaults.
    public static BuildSettings Load() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<BuildSettings>(File.ReadAllText(FilePath)) ?? new BuildSettings()
        : new BuildSettings();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}

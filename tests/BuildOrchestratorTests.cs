// Each test sets PATH and the signing variables of the whole process, so none may run beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZenraNor.InstallerBuilder.Tests;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenraNor.InstallerBuilder.Services;

/// <summary>
/// Runs the orchestrator end to end in a fresh Workspace, where the tools found on PATH come from
/// stubs/.
/// </summary>
public sealed class BuildOrchestratorTests
{
    /// <summary>
    /// Relative paths under the workspace root that each part letter must leave, with version 1.2.3
    /// from Workspace.Request.
    /// </summary>
    private static readonly Dictionary<char, string[]> Outputs = new()
    {
        ['C'] = ["client/artifacts/installer/ZenraNor-Client-Setup-1.2.3.exe", "client/artifacts/installer/release.json"],
        ['S'] = ["server/artifacts/installer/ZenraNor-Server-Setup-1.2.3.exe"],
        ['G'] = ["apks/FirstGlimpse-1.2.3.apk"],
        ['B'] = ["apks/FireBuddy-1.2.3.apk"],
        ['M'] = ["server/artifacts/manufacturer/ZenraNor-Herstellerpaket-1.2.3.zip"]
    };

    /// <summary>
    /// Each target is paired with the part string that BuildAsync must map it to.
    /// </summary>
    [Theory]
    [InlineData(BuildTarget.Client, "C")]
    [InlineData(BuildTarget.Server, "S")]
    [InlineData(BuildTarget.BothInstallers, "CS")]
    [InlineData(BuildTarget.FirstGlimpseAndroid, "G")]
    [InlineData(BuildTarget.FireBuddyAndroid, "B")]
    [InlineData(BuildTarget.AndroidApps, "GB")]
    [InlineData(BuildTarget.Manufacturer, "CSM")]
    [InlineData(BuildTarget.Everything, "CSGBM")]
    public async Task EachTargetOnCleanRepositoriesLeavesExactlyItsFiles(BuildTarget target, string parts)
    {
        using var workspace = new Workspace();
        var statuses = new List<string>();
        // List.Add is enough here because StatusChanged is raised from the build's flow, not from
        // the output readers.
        workspace.Orchestrator.StatusChanged += statuses.Add;

        // requireClean is true, so the freshly committed sample repositories must pass the git
        // check for every target.
        await workspace.BuildAsync(workspace.Request(target, requireClean: true));

        // Keeps only the output folders, leaving out repository files and artifacts/publish, which
        // are not results.
        var files = Directory.GetFiles(workspace.Root, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(workspace.Root, file))
            .Where(file => file.StartsWith("apks/") || file.Contains("artifacts/installer/") || file.Contains("artifacts/manufacturer/"));
        // Sorting both sides makes the check independent of enumeration order, so it catches both
        // missing and extra files.
        Assert.Equal(parts.SelectMany(part => Outputs[part]).Order(), files.Order());
        // One status per part plus the final one, for example 3 + 1 = 4 for "CSM".
        Assert.Equal(parts.Length + 1, statuses.Count);
    }

    [Fact]
    public async Task ReleaseManifestHashesTheSetupAfterCodesigningAndIsSignedOnlyWithBothVariables()
    {
        // Both builds below go into the same workspace, so the second overwrites the setup and
        // manifest of the first.
        using var workspace = new Workspace();
        var request = workspace.Request(BuildTarget.Client);
        var setup = Path.Combine(workspace.Root, Outputs['C'][0]);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The key alone without a key id must leave the manifest unsigned.
        Environment.SetEnvironmentVariable("ZENRANOR_RELEASE_SIGNING_PRIVATE_KEY", key.ExportPkcs8PrivateKeyPem());

        await workspace.BuildAsync(request);
        Assert.Equal(JsonValueKind.Null, ReadManifest(workspace).GetProperty("signature").ValueKind);
        // Two notes: one for the setup left without codesigning and one for the unsigned
        // release.json.
        Assert.Equal(2, workspace.Log.Count(line => line.Contains("unsigniert")));

        Environment.SetEnvironmentVariable("ZENRANOR_RELEASE_SIGNING_KEY_ID", "release-1");
        Environment.SetEnvironmentVariable("ZENRANOR_CODESIGN_THUMBPRINT", "AB12CD");
        // Now codesigning and manifest signing are both configured.
        await workspace.BuildAsync(request);

        var manifest = ReadManifest(workspace);
        // Hashing the file as it now lies on disk proves the manifest hash was taken after
        // signtool changed the setup.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(setup)));
        Assert.Contains("certificate AB12CD", File.ReadAllText(setup));
        Assert.Equal(sha256, manifest.GetProperty("sha256").GetString());
        Assert.Equal("release-1", manifest.GetProperty("keyId").GetString());
        // Verifies against the same "\n"-joined string that the orchestrator signs.
        Assert.True(key.VerifyData(
            Encoding.UTF8.GetBytes($"1.2.3\nZenraNor-Client-Setup-1.2.3.exe\n{sha256}"),
            Convert.FromBase64String(manifest.GetProperty("signature").GetString()!),
            HashAlgorithmName.SHA256));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CancelOrTheTokenStopsTheRunningTool(bool byToken)
    {
        // Each run builds BothInstallers, so the client comes first and dotnet publish is the
        // first tool to write a line.
        using var workspace = new Workspace();
        using var cancellation = new CancellationTokenSource();
        // The first line comes from dotnet publish, which then still runs.
        workspace.Orchestrator.OutputReceived += _ =>
        {
            // The cancel comes from inside an OutputReceived handler, which is the case Cancel()
            // must handle without waiting for the build.
            if (byToken) cancellation.Cancel();
            else workspace.Orchestrator.Cancel();
        };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => workspace.Orchestrator.BuildAsync(workspace.Request(BuildTarget.BothInstallers), cancellation.Token));

        // A build stopped during publish leaves no artifacts folder in the client repository.
        Assert.False(Directory.Exists(Path.Combine(workspace.Root, "client", "artifacts")));
    }

    [Theory]
    [InlineData("Version", BuildTarget.Client)]
    [InlineData("Server-Repository", BuildTarget.Manufacturer)]
    [InlineData("Android-Ausgabeordner", BuildTarget.AndroidApps)]
    [InlineData("Server-Repository hat nicht übernommene Änderungen", BuildTarget.Everything)]
    public async Task BadInputStopsTheBuildBeforeAnyPart(string message, BuildTarget target)
    {
        using var workspace = new Workspace();
        var request = workspace.Request(target, requireClean: true);
        // Each target gets one fault that its own check catches: a blank version, a missing server
        // repository or an empty Android folder.
        request = target switch
        {
            BuildTarget.Client => request with { Version = " " },
            BuildTarget.Manufacturer => request with { ServerRepository = workspace.Root + "/missing" },
            BuildTarget.AndroidApps => request with { AndroidOutputDirectory = string.Empty },
            _ => request
        };
        // Only Everything gets as far as the clean check, and finds this change.
        File.AppendAllText(Path.Combine(workspace.Root, "server", "installer", "ZenraNor.Server.iss"), "; edited\n");

        // The throw must come before any part runs, which the check for a missing artifacts folder
        // below confirms.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.BuildAsync(request));

        // The messages are matched only by the fragment each check puts in its text.
        Assert.Contains(message, error.Message);
        Assert.False(Directory.Exists(Path.Combine(workspace.Root, "client", "artifacts")));
    }

    [Fact]
    public async Task FailingToolIsNamedWithItsExitCode()
    {
        // Runs the client target with the installer script it needs removed.
        using var workspace = new Workspace();
        // Removing the script makes iscc fail after dotnet publish has succeeded.
        File.Delete(Path.Combine(workspace.Root, "client", "installer", "ZenraNor.Client.iss"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => workspace.BuildAsync(workspace.Request(BuildTarget.Client)));

        // The message is built from the tool's file name and its exit code.
        Assert.Equal("iscc ist mit Exit-Code 2 fehlgeschlagen.", error.Message);
        // The tool's own error text still reaches the log before the exception.
        Assert.Contains(workspace.Log, line => line.Contains("script not found"));
    }

    [Fact]
    public async Task AndroidReleaseSigningNeedsAllFourVariablesAndKeepsPasswordsOutOfTheLog()
    {
        using var workspace = new Workspace();
        // Both builds below copy to the same APK path, so the second replaces the first.
        var request = workspace.Request(BuildTarget.FireBuddyAndroid);
        var apk = Path.Combine(workspace.Root, Outputs['B'][0]);
        Environment.SetEnvironmentVariable("ZENRANOR_ANDROID_KEYSTORE", "release.jks");
        Environment.SetEnvironmentVariable("ZENRANOR_ANDROID_KEY_ALIAS", "zenranor");
        // Three of the four Android variables: the key password is still missing.
        Environment.SetEnvironmentVariable("ZENRANOR_ANDROID_KEYSTORE_PASSWORD", "store-secret");

        await workspace.BuildAsync(request);
        // The APK is expected to record its version and build type, so this text shows the debug
        // build was chosen.
        Assert.Contains("versionName=1.2.3\nbuildType=debug", File.ReadAllText(apk));
        Assert.Contains(workspace.Log, line => line.Contains("Entwicklungssignatur"));

        Environment.SetEnvironmentVariable("ZENRANOR_ANDROID_KEY_PASSWORD", "key-secret");
        // With all four variables set, the same request must switch to a signed release build.
        await workspace.BuildAsync(request);

        Assert.Contains("buildType=release\nkeyAlias=zenranor", File.ReadAllText(apk));
        // Passwords travel only as Gradle arguments, and the orchestrator logs nothing but tool
        // output and its own notes.
        Assert.DoesNotContain(workspace.Log, line => line.Contains("secret"));
    }

    [Fact]
    public async Task ManufacturerPackageReplacesAnOlderOneWithThisBuildsFiles()
    {
        // Runs the manufacturer target over a package that already exists.
        using var workspace = new Workspace();
        var package = Path.Combine(workspace.Root, Outputs['M'][0]);
        Directory.CreateDirectory(Path.GetDirectoryName(package)!);
        // An empty zip already exists at the package path; without the delete, opening it in
        // Create mode would fail.
        ZipFile.Open(package, ZipArchiveMode.Create).Dispose();

        await workspace.BuildAsync(workspace.Request(BuildTarget.Manufacturer));

        using var archive = ZipFile.OpenRead(package);
        // The entries must be exactly this build's three files, in the order the orchestrator adds
        // them.
        Assert.Equal(
            ["ZenraNor-Client-Setup-1.2.3.exe", "release.json", "ZenraNor-Server-Setup-1.2.3.exe"],
            archive.Entries.Select(entry => entry.FullName));
    }

    /// <summary>
    /// Parses the client's release.json from the workspace.
    /// </summary>
    private static JsonElement ReadManifest(Workspace workspace) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(workspace.Root, Outputs['C'][1]))).RootElement;
}

public sealed class BuildSettingsTests
{
    [Fact]
    public void SavedSettingsLoadAgainAndAFirstStartGetsDefaults()
    {
        // Load and Save both read the settings path from the process environment.
        using var workspace = new Workspace();
        // ApplicationData is XDG_CONFIG_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", workspace.Root);
        // No settings file exists yet in the new folder, so Load returns the empty defaults.
        Assert.Equal(string.Empty, BuildSettings.Load().AndroidOutputDirectory);

        // Every property gets a non-default value, so a field lost on the round trip shows up.
        new BuildSettings { ClientRepository = "c", ServerRepository = "s", AndroidOutputDirectory = "a", Version = "2", RequireCleanRepositories = true }.Save();
        var loaded = BuildSettings.Load();

        Assert.Equal(
            ("c", "s", "a", "2", true),
            (loaded.ClientRepository, loaded.ServerRepository, loaded.AndroidOutputDirectory, loaded.Version, loaded.RequireCleanRepositories));
    }
}

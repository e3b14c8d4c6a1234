/*
 * Builds installers, Android apps and a manufacturer package by running external tools in a fixed
 * order. BuildAsync turns the target into a string of part letters and checks every input before
 * the first tool runs. It then hands each part to its builder. The manufacturer part zips the
 * client setup, its release.json and the server setup that earlier parts of the same run left
 * behind. Every tool goes through RunAsync, which streams its lines to OutputReceived, throws on a
 * nonzero exit code, and kills the tool when the build's CancellationTokenSource, shared with
 * Cancel(), is tripped.
 */
namespace ZenraNor.InstallerBuilder.Services;

using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Runs the command-line tools of a build target one after another. Its events are raised on the
/// thread that reads the tool's output, not on the caller's.
/// </summary>
public sealed class BuildOrchestrator
{
    // Replaced by each build and never disposed, so a late Cancel() cannot hit a disposed source.
    private CancellationTokenSource _cancellation = new();

    /// <summary>
    /// Gets every stdout and stderr line of each tool, plus notes on unsigned output; stdout and
    /// stderr lines come from separate reader callbacks, so a handler may be called from more than
    /// one thread.
    /// </summary>
    public event Action<string>? OutputReceived;
    /// <summary>
    /// Raised once before each part and once at the end, so a successful build of n parts raises it
    /// n + 1 times, for example 6 times for Everything.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Absolute, because iscc gets the path while running with the repository as its working
    /// directory; the manufacturer package reads the setups back through these same methods, so
    /// both sides agree on the paths.
    /// </summary>
    public string ClientOutputDirectory(BuildRequest request) =>
        Path.GetFullPath(Path.Combine(request.ClientRepository, "artifacts", "installer"));

    /// <summary>
    /// Lies in the server repository, as does the manufacturer folder below.
    /// </summary>
    public string ServerOutputDirectory(BuildRequest request) =>
        Path.GetFullPath(Path.Combine(request.ServerRepository, "artifacts", "installer"));

    /// <summary>
    /// The manufacturer package is written here, next to the server's installer folder.
    /// </summary>
    public string ManufacturerOutputDirectory(BuildRequest request) =>
        Path.GetFullPath(Path.Combine(request.ServerRepository, "artifacts", "manufacturer"));

    /// <summary>
    /// Kills the running tool and waits for nothing: the build thread may be blocked on the caller's
    /// thread by an event handler.
    /// </summary>
    public void Cancel() => this._cancellation.Cancel();

    /// <summary>
    /// Throws InvalidOperationException for bad input or a failing tool, and
    /// OperationCanceledException when either Cancel() or the caller's token stops it.
    /// </summary>
    public async Task BuildAsync(BuildRequest request, CancellationToken cancellationToken)
    {
        // Stored in the field so that Cancel() reaches the build that is running now.
        var cancellation = this._cancellation = new CancellationTokenSource();
        // The caller's token is forwarded into the build's own source; disposing the registration
        // at the end keeps a later cancel of that token from touching this source.
        using var link = cancellationToken.Register(cancellation.Cancel);
        var token = cancellation.Token;

        // A letter a part, in build order: client (C), server (S), FirstGlimpse (G), FireBuddy (B) and
        // the manufacturer package (M), which packs the setups built before it.
        var parts = request.Target switch
        {
            BuildTarget.Client => "C",
            BuildTarget.Server => "S",
            BuildTarget.BothInstallers => "CS",
            BuildTarget.FirstGlimpseAndroid => "G",
            BuildTarget.FireBuddyAndroid => "B",
            BuildTarget.AndroidApps => "GB",
            BuildTarget.Manufacturer => "CSM",
            BuildTarget.Everything => "CSGBM",
            _ => throw new ArgumentOutOfRangeException(nameof(request))
        };

        // Every check comes before the first part, so bad input leaves no half build behind.
        if (string.IsNullOrWhiteSpace(request.Version))
            throw new InvalidOperationException("Bitte eine Version angeben.");

        // "CGB".Contains serves as a per-letter test: C, G and B need the client repository, S and
        // M the server one, so "GB" checks only the client and "CSM" checks both.
        var repositories = new List<(string Name, string Path)>();
        if (parts.Any("CGB".Contains)) repositories.Add(("Client-Repository", request.ClientRepository));
        if (parts.Any("SM".Contains)) repositories.Add(("Server-Repository", request.ServerRepository));
        foreach (var (name, path) in repositories)
        {
            if (!Directory.Exists(path)) throw new InvalidOperationException($"{name} nicht gefunden: \"{path}\".");
        }

        // Only the Android parts G and B copy APKs, so only they need this folder.
        if (parts.Any("GB".Contains) && string.IsNullOrWhiteSpace(request.AndroidOutputDirectory))
            throw new InvalidOperationException("Bitte einen Android-Ausgabeordner angeben.");

        foreach (var (name, path) in repositories)
        {
            // git status --porcelain prints one line per changed or untracked file, so any
            // returned line means uncommitted changes; this runs last among the checks because it
            // starts processes.
            if (request.RequireCleanRepositories && (await this.RunAsync(path, "git", token, "status", "--porcelain")).Count > 0)
                throw new InvalidOperationException($"{name} hat nicht übernommene Änderungen: \"{path}\".");
        }

        foreach (var part in parts)
        {
            // Lets a cancel that came in during the previous part stop the build before the next
            // part starts.
            token.ThrowIfCancellationRequested();
            if (part is 'C' or 'S')
            {
                var name = part == 'C' ? "Client" : "Server";
                this.StatusChanged?.Invoke($"{name}-Installer wird gebaut …");
                await this.BuildInstallerAsync(request, name, token);
            }
            else if (part is 'G' or 'B')
            {
                var app = part == 'G' ? "FirstGlimpse" : "FireBuddy";
                this.StatusChanged?.Invoke($"{app} (Android) wird gebaut …");
                await this.BuildAndroidAppAsync(request, app, token);
            }
            else
            {
                this.StatusChanged?.Invoke("Herstellerpaket wird gebaut …");
                // Runs synchronously and takes no token; it needs the setups and manifest that C
                // and S built earlier in the same string, which is why M comes last in "CSM" and
                // "CSGBM".
                this.BuildManufacturerPackage(request);
            }
        }

        this.StatusChanged?.Invoke("Build abgeschlossen.");
    }

    private async Task BuildInstallerAsync(BuildRequest request, string name, CancellationToken token)
    {
        var (repository, output) = name == "Client"
            ? (request.ClientRepository, this.ClientOutputDirectory(request))
            : (request.ServerRepository, this.ServerOutputDirectory(request));
        var version = request.Version;
        // Absolute, because it is also passed to iscc as SourceDir.
        var publish = Path.GetFullPath(Path.Combine(repository, "artifacts", "publish", name));
        await this.RunAsync(repository, "dotnet", token,
            "publish", $"src/ZenraNor.{name}/ZenraNor.{name}.csproj", "-c", "Release", $"-p:Version={version}", "-o", publish);

        var file = $"ZenraNor-{name}-Setup-{version}.exe";
        // /F gets the file name without .exe, so the setup is expected at output plus file, as the
        // next step assumes.
        await this.RunAsync(repository, "iscc", token,
            $"/DAppVersion={version}", $"/DSourceDir={publish}", $"/O{output}", $"/F{Path.GetFileNameWithoutExtension(file)}", $"installer/ZenraNor.{name}.iss");

        var setup = Path.Combine(output, file);
        // Without a thumbprint the setup stays unsigned and the build goes on.
        var thumbprint = Environment.GetEnvironmentVariable("ZENRANOR_CODESIGN_THUMBPRINT");
        if (string.IsNullOrWhiteSpace(thumbprint))
            this.OutputReceived?.Invoke($"{file} bleibt unsigniert (Entwicklungsbuild).");
        else
            await this.RunAsync(repository, "signtool", token, "sign", "/sha1", thumbprint, "/fd", "SHA256", setup);

        // Only the client gets a release.json.
        if (name == "Server") return;

        // Hashed only now, so the hash is that of the codesigned setup as shipped.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(setup)));
        // The manifest is signed only when both the key and its id are set; if either is blank,
        // keyId is reset to null, so neither value lands in the manifest.
        var privateKey = Environment.GetEnvironmentVariable("ZENRANOR_RELEASE_SIGNING_PRIVATE_KEY");
        string? keyId = Environment.GetEnvironmentVariable("ZENRANOR_RELEASE_SIGNING_KEY_ID");
        string? signature = null;
        if (string.IsNullOrWhiteSpace(privateKey) || string.IsNullOrWhiteSpace(keyId))
        {
            keyId = null;
            this.OutputReceived?.Invoke("release.json bleibt unsigniert (Entwicklungsbuild).");
        }
        else
        {
            using var key = ECDsa.Create();
            // The variable holds the key as PEM text.
            key.ImportFromPem(privateKey);
            signature = Convert.ToBase64String(
                key.SignData(Encoding.UTF8.GetBytes($"{version}\n{file}\n{sha256}"), HashAlgorithmName.SHA256));
        }

        // Property names come from the anonymous type; an unsigned build writes keyId and
        // signature as null; each build overwrites the file.
        File.WriteAllText(
            Path.Combine(output, "release.json"),
            JsonSerializer.Serialize(new { version, file, sha256, keyId, signature }, new JsonSerializerOptions { WriteIndented = true }));
    }

    private async Task BuildAndroidAppAsync(BuildRequest request, string app, CancellationToken token)
    {
        // Each app is a Gradle project under android/<app> in the client repository.
        var project = Path.GetFullPath(Path.Combine(request.ClientRepository, "android", app));
        var versionName = $"-PversionName={request.Version}";
        // The order matters: the indices below read 0 as the keystore, 1 as the alias, 2 as the
        // store password and 3 as the key password.
        var signing = new[]
        {
            "ZENRANOR_ANDROID_KEYSTORE",
            "ZENRANOR_ANDROID_KEY_ALIAS",
            "ZENRANOR_ANDROID_KEYSTORE_PASSWORD",
            "ZENRANOR_ANDROID_KEY_PASSWORD"
        }.Select(Environment.GetEnvironmentVariable).ToArray();

        // The passwords go into the arguments alone, which are never logged.
        var release = signing.All(value => !string.IsNullOrWhiteSpace(value));
        // A release build needs all four values; with three of four set, it falls back to
        // assembleDebug.
        string[] arguments = release
            ? [
                "assembleRelease",
                versionName,
                $"-Pandroid.injected.signing.store.file={signing[0]}",
                $"-Pandroid.injected.signing.store.password={signing[2]}",
                $"-Pandroid.injected.signing.key.alias={signing[1]}",
                $"-Pandroid.injected.signing.key.password={signing[3]}"
            ]
            : ["assembleDebug", versionName];
        if (!release) this.OutputReceived?.Invoke($"{app} erhält die Entwicklungssignatur (Entwicklungsbuild).");
        // gradlew is started by its full path from the project folder, as the .bat file on
        // Windows.
        await this.RunAsync(project, Path.Combine(project, OperatingSystem.IsWindows() ? "gradlew.bat" : "gradlew"), token, arguments);

        // Gradle's APK lies at app/build/outputs/apk/<type>/app-<type>.apk; it is copied as
        // <app>-<version>.apk, and overwrite lets a rebuild of the same version replace it.
        var type = release ? "release" : "debug";
        Directory.CreateDirectory(request.AndroidOutputDirectory);
        File.Copy(
            Path.Combine(project, "app", "build", "outputs", "apk", type, $"app-{type}.apk"),
            Path.Combine(request.AndroidOutputDirectory, $"{app}-{request.Version}.apk"),
            overwrite: true);
    }

    private void BuildManufacturerPackage(BuildRequest request)
    {
        var directory = this.ManufacturerOutputDirectory(request);
        var package = Path.Combine(directory, $"ZenraNor-Herstellerpaket-{request.Version}.zip");
        Directory.CreateDirectory(directory);
        // Create mode cannot open an existing file, and Update mode would keep its old entries.
        File.Delete(package);

        // Entries get bare file names in the order of the array below; CreateEntryFromFile throws
        // if one of the three files is missing.
        using var archive = ZipFile.Open(package, ZipArchiveMode.Create);
        foreach (var file in new[]
        {
            Path.Combine(this.ClientOutputDirectory(request), $"ZenraNor-Client-Setup-{request.Version}.exe"),
            Path.Combine(this.ClientOutputDirectory(request), "release.json"),
            Path.Combine(this.ServerOutputDirectory(request), $"ZenraNor-Server-Setup-{request.Version}.exe")
        })
        {
            archive.CreateEntryFromFile(file, Path.GetFileName(file));
        }
    }

    /// <summary>
    /// Hands each line of the tool's output on as it comes, and returns its standard output.
    /// </summary>
    private async Task<List<string>> RunAsync(string directory, string fileName, CancellationToken token, params string[] arguments)
    {
        // Collects stdout only; stderr lines are forwarded but not returned, so callers such as
        // the git status check see only stdout.
        var output = new List<string>();
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = directory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        process.OutputDataReceived += (_, e) =>
        {
            // A null Data marks the end of the stream.
            if (e.Data is null) return;
            output.Add(e.Data);
            this.OutputReceived?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null) this.OutputReceived?.Invoke(e.Data);
        };

        // A build cancelled before this point never launches the tool.
        token.ThrowIfCancellationRequested();
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Registered after the start, so a cancel that came in between kills the tool at once.
        using (token.Register(() => Kill(process)))
        {
            // Not cancellable itself: a cancel kills the process instead, and the wait ends once
            // it exits.
            await process.WaitForExitAsync(CancellationToken.None);
        }

        // A killed tool also exits nonzero, so checking the token first reports a cancel rather
        // than a failure.
        token.ThrowIfCancellationRequested();
        // The tool is named by its file name only, so a full gradlew path shows as "gradlew" or
        // "gradlew.bat".
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{Path.GetFileName(fileName)} ist mit Exit-Code {process.ExitCode} fehlgeschlagen.");

        return output;
    }

    private static void Kill(Process process)
    {
        try
        {
            // Ends the tool together with any processes it started.
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The tool ended on its own before the kill reached it.
        }
    }
}

/*
 * Sets up a temporary workspace holding two committed git repositories for the tests. The static
 * constructor puts stubs/ in front of PATH once per process, and each constructor clears every
 * ZENRANOR_ variable, so every test starts with unsigned builds. BuildAsync and Request pass fixed
 * paths under Root and version 1.2.3 to the orchestrator, and Log collects all of its output.
 */
namespace ZenraNor.InstallerBuilder.Tests;

using System.Diagnostics;
using ZenraNor.InstallerBuilder.Services;

/// <summary>
/// The sample repositories of stubs/repos, copied to a temporary folder and committed, with stubs/
/// first on PATH and no signing variables set.
/// </summary>
public sealed class Workspace : IDisposable
{
    /// <summary>
    /// Four levels up from the test binaries leads to the folder that holds stubs.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

    static Workspace() =>
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

    public Workspace()
    {
        // Earlier tests set these variables for the whole process.
        foreach (var name in Environment.GetEnvironmentVariables().Keys.Cast<string>().Where(name => name.StartsWith("ZENRANOR_")))
            Environment.SetEnvironmentVariable(name, null);

        foreach (var repository in new[] { "client", "server" })
        {
            Run(this.Root, "cp", "-R", Path.Combine(Stubs, "repos", repository), repository);
            // Committing the copies makes git status --porcelain empty, so the clean check passes.
            Run(this.Root + "/" + repository, "sh", "-c", "git init -q && git add -A && git -c user.name=T -c user.email=t@t commit -qm Sample");
        }

        this.Orchestrator.OutputReceived += line =>
        {
            // Output lines can arrive from two reader threads at once, hence the lock.
            lock (this.Log) this.Log.Add(line);
        };
    }

    /// <summary>
    /// Property initializers run before the constructor body, so Root exists when the repositories
    /// are copied into it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("zenranor-").FullName;

    public BuildOrchestrator Orchestrator { get; } = new();

    public List<string> Log { get; } = new();

    public BuildRequest Request(BuildTarget target, bool requireClean = false) =>
        new(this.Root + "/client", this.Root + "/server", this.Root + "/apks", "1.2.3", requireClean, target);

    public Task BuildAsync(BuildRequest request) => this.Orchestrator.BuildAsync(request, CancellationToken.None);

    public void Dispose() => Directory.Delete(this.Root, recursive: true);

    private static void Run(string directory, string fileName, params string[] arguments)
    {
        // Every setup command has to succeed, or the test fails here.
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = directory })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}

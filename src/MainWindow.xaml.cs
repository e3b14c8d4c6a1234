/*
 * Provides a window that collects repository paths, an Android output folder, a version and a
 * clean-repository flag, then runs builds through one orchestrator instance. Every build button
 * goes through one shared method that packs the trimmed inputs into a request, saves them as
 * settings, clears the log and awaits the orchestrator while inputs are locked. A cancellation
 * source exists only while one build runs and is shared with the cancel handler. Orchestrator
 * events are marshalled to the UI thread before they touch controls. The last successful request
 * decides which folder the open-output button shows.
 */
namespace ZenraNor.InstallerBuilder;

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using ZenraNor.InstallerBuilder.Services;
using Microsoft.Win32;

public partial class MainWindow : Window
{
    /// <summary>
    /// One instance serves every build, so its events are subscribed once here and stay attached
    /// for the window's lifetime.
    /// </summary>
    private readonly BuildOrchestrator _orchestrator = new();
    /// <summary>
    /// Non-null only between the start of a build and its finally block, so a cancel outside a
    /// build does nothing through this field.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set only after a build succeeds; a failed or cancelled build keeps the previous value for
    /// the open-output button.
    /// </summary>
    private BuildRequest? _lastRequest;

    public MainWindow()
    {
        this.InitializeComponent();

        var settings = BuildSettings.Load();
        this.ClientRepositoryTextBox.Text = settings.ClientRepository;
        this.ServerRepositoryTextBox.Text = settings.ServerRepository;
        this.AndroidOutputTextBox.Text = settings.AndroidOutputDirectory;
        this.VersionTextBox.Text = settings.Version;
        this.RequireCleanCheckBox.IsChecked = settings.RequireCleanRepositories;

        // Dispatcher.Invoke runs the handler on the UI thread, which the log and status controls
        // require, whatever thread raises the event.
        this._orchestrator.OutputReceived += line =>
            this.Dispatcher.Invoke(() => this.AppendLog(line));
        this._orchestrator.StatusChanged += status =>
            this.Dispatcher.Invoke(() => this.StatusTextBlock.Text = status);

        this.RefreshSigningStatus();
    }

    private void SelectClientRepository_Click(object sender, RoutedEventArgs e) =>
        this.SelectFolder(this.ClientRepositoryTextBox, "Client-Repository auswählen");

    private void SelectServerRepository_Click(object sender, RoutedEventArgs e) =>
        this.SelectFolder(this.ServerRepositoryTextBox, "Server-Repository auswählen");

    private async void BuildClient_Click(object sender, RoutedEventArgs e) =>
        await this.StartBuildAsync(BuildTarget.Client);

    private async void BuildServer_Click(object sender, RoutedEventArgs e) =>
        await this.StartBuildAsync(BuildTarget.Server);


    private void SelectAndroidOutput_Click(object sender, RoutedEventArgs e) =>
        this.SelectFolder(this.AndroidOutputTextBox, "Android-Ausgabeordner auswählen");

    private async void BuildBoth_Click(object sender, RoutedEventArgs e) =>
        await this.StartBuildAsync(BuildTarget.BothInstallers);

    private async void BuildFirstGlimpse_Click(object sender, RoutedEventArgs e) =>
        await this.StartBuildAsync(BuildTarget.FirstGlimpseAndroid);

    private async void BuildFireBuddy_Click(object sender, RoutedEventArgs e) =>
        await this.StartBuildAsync(BuildTarget.FireBuddyAndroid);

    private async void BuildAndroid_Click(object sender, RoutedEventArgs e) =>
        await this.StartBuildAsync(BuildTarget.AndroidApps);

    private async void BuildManufacturer_Click(object sender, RoutedEventArgs e) =>
        await this.StartBuildAsync(BuildTarget.Manufacturer);

    private async void BuildEverything_Click(object sender, RoutedEventArgs e) =>
        await this.StartBuildAsync(BuildTarget.Everything);

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Both the token and the orchestrator are cancelled; the token makes the awaited build end
        // with an OperationCanceledException handled in the shared build method.
        this._cancellation?.Cancel();
        this._orchestrator.Cancel();
        this.AppendLog("Buildabbruch wurde angefordert.");
    }

    private void OpenOutput_Click(object sender, RoutedEventArgs e)
    {
        if (this._lastRequest is null) return;

        // Server and combined installer builds share the server output folder; the Android targets
        // and the full build fall through to the Android folder, made absolute against the current
        // working directory.
        var output = this._lastRequest.Target switch
        {
            BuildTarget.Client => this._orchestrator.ClientOutputDirectory(this._lastRequest),
            BuildTarget.Server or BuildTarget.BothInstallers => this._orchestrator.ServerOutputDirectory(this._lastRequest),
            BuildTarget.Manufacturer => this._orchestrator.ManufacturerOutputDirectory(this._lastRequest),
            _ => Path.GetFullPath(this._lastRequest.AndroidOutputDirectory)
        };

        // A missing folder is ignored silently rather than opening Explorer on a bad path.
        if (!Directory.Exists(output)) return;

        Process.Start(new ProcessStartInfo("explorer.exe", output)
        {
            UseShellExecute = true
        });
    }

    private async Task StartBuildAsync(BuildTarget target)
    {
        // An indeterminate checkbox (IsChecked null) counts as not requiring clean repositories.
        var request = new BuildRequest(
            this.ClientRepositoryTextBox.Text.Trim(),
            this.ServerRepositoryTextBox.Text.Trim(),
            this.AndroidOutputTextBox.Text.Trim(),
            this.VersionTextBox.Text.Trim(),
            this.RequireCleanCheckBox.IsChecked == true,
            target);

        var settings = new BuildSettings
        {
            ClientRepository = request.ClientRepository,
            ServerRepository = request.ServerRepository,
            AndroidOutputDirectory = request.AndroidOutputDirectory,
            Version = request.Version,
            RequireCleanRepositories = request.RequireCleanRepositories
        };
        // Settings are saved before the build starts, so the entered values persist even if the
        // build fails or is cancelled.
        settings.Save();

        this.LogTextBox.Clear();
        this.AppendLog($"ZenraNor Installer Build {request.Version}");
        this.AppendLog($"Client: {request.ClientRepository}");
        this.AppendLog($"Server: {request.ServerRepository}");
        this.AppendLog($"Android-Ausgabe: {request.AndroidOutputDirectory}");
        this.AppendLog($"Ziel: {target}");
        // A line of 72 dashes separates the request summary from build output.
        this.AppendLog(new string('-', 72));

        this.SetBusy(true);
        this._cancellation = new CancellationTokenSource();

        try
        {
            await this._orchestrator.BuildAsync(request, this._cancellation.Token);
            this._lastRequest = request;
            this.OpenOutputButton.IsEnabled = true;
            this.AppendLog("Build erfolgreich abgeschlossen.");
        }
        catch (OperationCanceledException)
        {
            this.StatusTextBlock.Text = "Build abgebrochen.";
            this.AppendLog("Build wurde abgebrochen.");
        }
        catch (Exception ex)
        {
            this.StatusTextBlock.Text = "Build fehlgeschlagen.";
            this.AppendLog($"FEHLER: {ex.Message}");
            MessageBox.Show(this, ex.Message, "ZenraNor Installer Builder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Nulling after disposal keeps the cancel handler from touching a disposed source once
            // the build has ended.
            this._cancellation.Dispose();
            this._cancellation = null;
            this.SetBusy(false);
            // Environment variables are read again because they may have changed while the build
            // ran.
            this.RefreshSigningStatus();
        }
    }

    private void SetBusy(bool busy)
    {
        this.BuildClientButton.IsEnabled = !busy;
        this.BuildServerButton.IsEnabled = !busy;
        this.BuildBothButton.IsEnabled = !busy;
        this.BuildFirstGlimpseButton.IsEnabled = !busy;
        this.BuildFireBuddyButton.IsEnabled = !busy;
        this.BuildAndroidButton.IsEnabled = !busy;
        this.BuildEverythingButton.IsEnabled = !busy;
        this.BuildManufacturerButton.IsEnabled = !busy;
        // The cancel button is the only control enabled while busy, the reverse of all the others.
        this.CancelButton.IsEnabled = busy;
        this.ClientRepositoryTextBox.IsEnabled = !busy;
        this.ServerRepositoryTextBox.IsEnabled = !busy;
        this.AndroidOutputTextBox.IsEnabled = !busy;
        this.VersionTextBox.IsEnabled = !busy;
        this.RequireCleanCheckBox.IsEnabled = !busy;
    }

    private void SelectFolder(System.Windows.Controls.TextBox target, string title)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false
        };

        // The current text seeds the dialog only when it names an existing folder; a cancelled
        // dialog leaves the text unchanged.
        if (Directory.Exists(target.Text)) dialog.InitialDirectory = target.Text;

        if (dialog.ShowDialog(this) == true)
            target.Text = dialog.FolderName;
    }

    private void AppendLog(string line)
    {
        // Entries carry local time, e.g. "[14:03:07] Build wurde abgebrochen.", and must be
        // appended on the UI thread.
        this.LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
        this.LogTextBox.ScrollToEnd();
    }

    private void RefreshSigningStatus()
    {
        // Empty or whitespace-only variables count as unset; the result only changes the status
        // line text.
        var codeSigningConfigured = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZENRANOR_CODESIGN_THUMBPRINT"));
        var releaseManifestConfigured = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZENRANOR_RELEASE_SIGNING_PRIVATE_KEY"))
            && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZENRANOR_RELEASE_SIGNING_KEY_ID"));
        // Android release signing is reported only when all four variables are set; any one
        // missing shows development signing.
        var androidRelease = new[]
        {
            "ZENRANOR_ANDROID_KEYSTORE",
            "ZENRANOR_ANDROID_KEY_ALIAS",
            "ZENRANOR_ANDROID_KEYSTORE_PASSWORD",
            "ZENRANOR_ANDROID_KEY_PASSWORD"
        }.All(name => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)));

        this.SigningStatusTextBlock.Text =
            $"Android: {(androidRelease ? "Release-Signierung konfiguriert" : "Entwicklungssignatur")} · " +
            $"Codesigning: {(codeSigningConfigured ? "konfiguriert" : "nicht konfiguriert")} · " +
            $"Client-Releasesignatur: {(releaseManifestConfigured ? "konfiguriert" : "nicht konfiguriert")} · " +
            "Fehlende Signaturen erzeugen ausschließlich Entwicklungsbuilds.";
    }
}

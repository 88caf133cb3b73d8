/*
 * A WPF launcher window that makes sure the game client matches the published release and then
 * starts it. On first render, or when the update button is pressed, VerifyAsync does the work in
 * order. It reads launcher.json and the public key, finds the client folder and checks DATA.INI.
 * It then asks PackageUpdater for the release, compares the installed package and installs a new
 * one if they differ. On success it records verifiedDirectory and verifiedRelease, which Play
 * launches from. The operation field is shared by VerifyAsync, Cancel and OnClosed: it blocks a
 * second run, cancels the current one and tells stale progress reports apart. A timer separately
 * delays, fades in or abandons the background video.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO.Compression;

namespace Legacy.Update;

public partial class App : System.Windows.Application
{
}

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Every relative path used below (config files, assets, client and wiki folders) is resolved
    /// against the executable's own folder.
    /// </summary>
    private readonly string configDirectory = AppContext.BaseDirectory;
    /// <summary>
    /// Polls the background video every 100 ms until it is shown or abandoned; AdvanceBackground
    /// stops it.
    /// </summary>
    private readonly DispatcherTimer backgroundTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Runs from the first render with a video file present and drives both the 900 ms start delay
    /// and the 8 s give-up limit.
    /// </summary>
    private readonly Stopwatch openingTime = new();
    private readonly string backgroundPath;
    private const string GameName = "Legacy.exe";
    private const string UpdateUnavailable = "As atualizações ainda não foram configuradas.";
    /// <summary>
    /// Http is static, so it is already initialised when this instance field initializer runs.
    /// </summary>
    private readonly PackageUpdater updater = new(Http);
    /// <summary>
    /// Non-null only while VerifyAsync runs; it doubles as the re-entry guard and the handle that
    /// Cancel and OnClosed signal.
    /// </summary>
    private CancellationTokenSource? operation;
    private string? verifiedDirectory;
    private Release? verifiedRelease;
    private bool backgroundPaused;
    private bool startupVerificationStarted;
    /// <summary>
    /// Redirects are not followed, so a redirect response is handed to the updater as is rather
    /// than followed to another host.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false });

    private sealed record Settings(string ManifestUrl, string ClientDirectory, string DiscordUrl, string WikiUrl);

    public MainWindow()
    {
        InitializeComponent();
        backgroundPath = System.IO.Path.Combine(configDirectory, "Assets", "background.mp4");
        backgroundTimer.Tick += AdvanceBackground;

        StatusText.Text = HasUpdateConfiguration() ? "Verificando as atualizações do jogo…" : UpdateUnavailable;
        PlayButton.IsEnabled = HasUpdateConfiguration();
    }

    private bool HasUpdateConfiguration() =>
        File.Exists(System.IO.Path.Combine(configDirectory, "launcher.json")) &&
        File.Exists(System.IO.Path.Combine(configDirectory, "manifest-public.pem"));

    private async void Update(object sender, RoutedEventArgs args) => await VerifyAsync();

    private async Task<bool> VerifyAsync()
    {
        // A run already in progress counts as failure, so Play does not launch on top of it.
        if (operation is not null) return false;
        if (!HasUpdateConfiguration())
        {
            StatusText.Text = UpdateUnavailable;
            return false;
        }

        // The finally block clears operation before this source is disposed at scope exit, so
        // Cancel never reaches a disposed source.
        using var cancellation = new CancellationTokenSource();
        operation = cancellation;
        // Cleared up front so a failed or cancelled run leaves Play needing a fresh verification.
        verifiedRelease = null;
        ToggleBusy(true);
        Progress.Value = 0;
        Progress.IsIndeterminate = true;
        try
        {
            StatusText.Text = "Verificando a versão disponível…";
            var config = JsonSerializer.Deserialize<Settings>(await File.ReadAllTextAsync(
                              System.IO.Path.Combine(configDirectory, "launcher.json"), cancellation.Token), Release.Json)
                              ?? throw new InvalidDataException("Configuração vazia.");
            var publicKey = await File.ReadAllTextAsync(System.IO.Path.Combine(configDirectory, "manifest-public.pem"), cancellation.Token);
            // A relative ClientDirectory is taken from the launcher folder, e.g. "..\Client" with
            // a base of C:\Launcher\ gives C:\Client.
            var directory = string.IsNullOrEmpty(config.ClientDirectory)
                ? FindClient()
                : System.IO.Path.GetFullPath(config.ClientDirectory, configDirectory);
            if (!File.Exists(System.IO.Path.Combine(directory, GameName)))
                throw new FileNotFoundException("Legacy.exe não foi encontrado na pasta configurada.");
            // These local checks run before any network request, so a misplaced client fails fast.
            VerifyClientConfiguration(directory);

            var release = await updater.ReadReleaseAsync(Release.Https(config.ManifestUrl), publicKey, cancellation.Token);
            StatusText.Text = "Verificando o Legacy.grf instalado…";
            var package = System.IO.Path.Combine(directory, Release.PackageName);
            Progress.IsIndeterminate = false;
            // Progress<double> posts reports to the UI thread; comparing operation with this run's
            // source drops reports that arrive after the run ended or was replaced.
            var verificationProgress = new Progress<double>(value =>
            {
                if (operation != cancellation) return;
                Progress.Value = value;
                StatusText.Text = $"Verificando o Legacy.grf instalado… {value:0}%";
            });
            // Only a mismatch triggers a download; EnsureGameClosed is handed over so the updater
            // can refuse to install while the game runs.
            if (!await updater.MatchesAsync(package, release, cancellation.Token, verificationProgress))
            {
                Progress.IsIndeterminate = false;
                var installProgress = new Progress<double>(value =>
                {
                    if (operation != cancellation) return;
                    Progress.Value = value;
                    // A report of 100 means the download finished, so the text switches to the
                    // integrity check.
                    StatusText.Text = value < 100
                        ? $"Baixando {release.Version} · {value:0}%"
                        : "Verificando integridade…";
                });
                await updater.InstallAsync(directory, release, EnsureGameClosed, installProgress, cancellation.Token);
            }
            verifiedDirectory = directory;
            verifiedRelease = release;

            Progress.Value = 100;
            StatusText.Text = "Versão " + release.Version + " verificada. O jogo está pronto.";
            return true;
        }
        catch (OperationCanceledException)
        {
            // Reached through the Cancel button or through OnClosed cancelling the token.
            StatusText.Text = "Operação interrompida. Clique em Atualizar para retomar.";
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
        finally
        {
            // Releasing the guard here lets a later Update or Play start a new run whatever the
            // outcome.
            operation = null;
            Progress.IsIndeterminate = false;
            ToggleBusy(false);
        }
        return false;
    }

    /// <summary>
    /// Tries the launcher folder, then ..\Client-2026, then ..\..\Client-2026, and takes the first
    /// holding Legacy.exe. With no match it falls back to the launcher folder, which then fails
    /// VerifyAsync's exe check with a clear message.
    /// </summary>
    private string FindClient()
    {
        return new[]
        {
            configDirectory,
            System.IO.Path.GetFullPath(System.IO.Path.Combine(configDirectory, "..", "Client-2026")),
            System.IO.Path.GetFullPath(System.IO.Path.Combine(configDirectory, "..", "..", "Client-2026"))
        }.FirstOrDefault(path => File.Exists(System.IO.Path.Combine(path, GameName))) ?? configDirectory;
    }

    private static void EnsureGameClosed()
    {
        // Only the count matters, so each Process handle is released straight away.
        var processes = Process.GetProcessesByName("Legacy");
        foreach (var process in processes)
            process.Dispose();
        if (processes.Length > 0)
            throw new IOException("Feche o Legacy para instalar a atualização. O download fica salvo.");
    }

    private static void VerifyClientConfiguration(string directory)
    {
        var dataIni = System.IO.Path.Combine(directory, "DATA.INI");
        // Needs a line whose key is an integer and whose value equals Release.PackageName in any
        // case. "2 = " followed by that name passes after trimming; Split's limit of 2 keeps any
        // further '=' inside the value, so it would not match.
        if (!File.Exists(dataIni) || !File.ReadLines(dataIni).Any(line =>
            {
                var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
                return parts.Length == 2 && int.TryParse(parts[0], out _)
                    && parts[1].Equals(Release.PackageName, StringComparison.OrdinalIgnoreCase);
            }))
        {
            throw new InvalidDataException("A migração do cliente ainda precisa configurar o Legacy.grf no DATA.INI.");
        }
    }

    private void ToggleBusy(bool busy)
    {
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Update and Repair are locked together with the busy state.
        UpdateButton.IsEnabled = RepairButton.IsEnabled = !busy;
        // Play comes back only when both config files exist, matching the constructor's rule.
        PlayButton.IsEnabled = !busy && HasUpdateConfiguration();
    }

    /// <summary>
    /// Only signals; the awaited calls in VerifyAsync observe the token and end in the
    /// OperationCanceledException branch.
    /// </summary>
    private void Cancel(object sender, RoutedEventArgs args) => operation?.Cancel();

    private async void Play(object sender, RoutedEventArgs args)
    {
        // && binds tighter than ||, so verification runs only when nothing is busy and this
        // session has no verified release yet. A failed verification stops the launch.
        if (operation is not null || verifiedRelease is null && !await VerifyAsync()) return;
        if (verifiedDirectory is null || verifiedRelease is null) return;
        try
        {
            // Throws when the game is already running, and the message is shown below.
            EnsureGameClosed();
            using var process = Process.Start(new ProcessStartInfo(System.IO.Path.Combine(verifiedDirectory, GameName))
            {
                WorkingDirectory = verifiedDirectory,
                UseShellExecute = true
            });
            // Launching is treated as done only when a process object comes back, so the launcher
            // closes only then.
            if (process is null) throw new IOException("O Windows não iniciou o Legacy.");
            Close();
        }
        catch (Win32Exception win32) when (win32.NativeErrorCode == 1223)
        {
            StatusText.Text = "A abertura do jogo foi cancelada no Windows. Clique em Jogar para tentar novamente.";
        }
        catch (Exception exception)
        {
            StatusText.Text = "Não foi possível abrir o jogo. " + exception.Message;
        }
    }

    private void MinimizeLauncher(object sender, RoutedEventArgs args)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseLauncher(object sender, RoutedEventArgs args)
    {
        Close();
    }

    private void ReplayBackground(object sender, RoutedEventArgs args)
    {
        // Rewinds to the start and respects a user pause, so ending the clip loops it only while
        // playing.
        Backdrop.Position = TimeSpan.Zero;
        if (!backgroundPaused) Backdrop.Play();
    }

    protected override async void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // The video path is checked once; without the file the timer never starts and no video is
        // attempted.
        if (!openingTime.IsRunning && File.Exists(backgroundPath))
        {
            openingTime.Start();
            backgroundTimer.Start();
        }
        // The flag keeps the startup verification to a single run for the window.
        if (!startupVerificationStarted && HasUpdateConfiguration())
        {
            startupVerificationStarted = true;
            await VerifyAsync();
        }
    }

    private void AdvanceBackground(object? sender, EventArgs e)
    {
        if (Backdrop.Source is null)
        {
            // The source is assigned only after 900 ms from first render.
            if (openingTime.Elapsed < TimeSpan.FromMilliseconds(900)) return;
            Backdrop.Source = new Uri(backgroundPath);
            Backdrop.Play();
            return;
        }
        // A position past 100 ms shows frames are actually playing, so the video fades in and its
        // controls appear.
        if (Backdrop.Position >= TimeSpan.FromMilliseconds(100))
        {
            backgroundTimer.Stop();
            Backdrop.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
            VideoButton.Visibility = MusicButton.Visibility = Visibility.Visible;
        }
        else if (openingTime.Elapsed >= TimeSpan.FromSeconds(8))
        {
            // If playback has not advanced within 8 s of first render, the video is dropped.
            RestorePoster();
        }
    }

    private void BackgroundFailed(object sender, ExceptionRoutedEventArgs args)
    {
        RestorePoster();
    }

    private void RestorePoster()
    {
        // Also reached from MediaFailed; stopping the timer keeps AdvanceBackground from reopening
        // the media.
        backgroundTimer.Stop();
        Backdrop.Visibility = Visibility.Collapsed;
        Backdrop.Close();
        VideoButton.Visibility = MusicButton.Visibility = Visibility.Collapsed;
    }

    private void ToggleBackground(object sender, RoutedEventArgs args)
    {
        backgroundPaused = !backgroundPaused;
        // Clearing the fade animation is required, otherwise its held value would override the
        // Opacity set next.
        Backdrop.BeginAnimation(UIElement.OpacityProperty, null);
        Backdrop.Opacity = backgroundPaused ? 0 : 1;
        if (backgroundPaused) Backdrop.Pause();
        else Backdrop.Play();
        VideoButton.Content = backgroundPaused ? "Retomar vídeo" : "Pausar vídeo";
    }

    private void ToggleMusic(object sender, RoutedEventArgs args)
    {
        Backdrop.IsMuted = !Backdrop.IsMuted;
        MusicLabel.Text = Backdrop.IsMuted ? "Ligar música" : "Desligar música";
    }

    private void OpenDiscord(object sender, RoutedEventArgs args)
    {
        // The invite link is used when launcher.json is missing or has no DiscordUrl.
        OpenResource(settings => Release.Https(settings?.DiscordUrl ?? "https://discord.gg/convite-exemplo").AbsoluteUri);
    }

    private void OpenWiki(object sender, RoutedEventArgs args)
    {
        OpenResource(settings =>
        {
            // A configured WikiUrl wins; otherwise the page must exist in a wiki folder beside the
            // launcher folder.
            if (!string.IsNullOrWhiteSpace(settings?.WikiUrl)) return Release.Https(settings.WikiUrl).AbsoluteUri;
            var local = System.IO.Path.GetFullPath(System.IO.Path.Combine(configDirectory, "..", "wiki", "mini-site-inicio.html"));
            if (!File.Exists(local)) throw new FileNotFoundException("Wiki local indisponível. Configure wikiUrl em launcher.json.");
            return local;
        });
    }

    private void OpenResource(Func<Settings?, string> resolve)
    {
        try
        {
            var configPath = System.IO.Path.Combine(configDirectory, "launcher.json");
            // A missing config gives null settings. Parse errors, resolver errors and launch
            // errors all end up in the message box.
            var settings = File.Exists(configPath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(configPath), Release.Json) : null;
            using var process = Process.Start(new ProcessStartInfo(resolve(settings)) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Legacy of Valhalla", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        backgroundTimer.Stop();
        // Stops any running verification so its work ends once the window closes.
        operation?.Cancel();
        Backdrop.Close();
        base.OnClosed(e);
    }
}

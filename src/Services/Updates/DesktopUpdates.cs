/*
 * Runs the desktop update cycle in the background. Start reads the feed URL from assembly metadata
 * and a base64 publisher key from an embedded resource, builds an UpdateClient that does not
 * follow redirects and caches under the user's local app data, then hands a check to
 * RunScheduleAsync. The schedule waits StartupDelay, runs the check, and repeats every
 * CheckInterval until the application's Exit event cancels it. Each check removes stale cached
 * installers, looks for a newer release, downloads it and starts OfferWhenReadyAsync, which waits
 * on the UI thread until the main window is free before asking the user to restart into the
 * installer. Failures are logged, not shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using FCModHub.ViewModels;
using FCModHub.Views;

namespace FCModHub.Services.Updates;

internal static class DesktopUpdates
{
    internal static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// async void returns to the caller at the first await; every exception is caught below, so
    /// none escapes to the caller.
    /// </summary>
    internal static async void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        using var stopping = new CancellationTokenSource();
        // Exit cancels the token, which ends the startup delay, the timer wait and any running
        // check or pending offer.
        EventHandler<ControlledApplicationLifetimeExitEventArgs> stop = (_, _) => stopping.Cancel();
        desktop.Exit += stop;

        try
        {
            var assembly = typeof(DesktopUpdates).Assembly;
            // Single throws if the attribute is absent or repeated, and a missing key resource
            // makes the reader throw; both land in the general catch and disable updates for this
            // run.
            var baseUrl = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "UpdateFeedUrl").Value!;
            using var keyReader = new StreamReader(assembly.GetManifestResourceStream("FCModHub.UpdatePublisher")!);
            var publisherKey = Convert.FromBase64String(keyReader.ReadToEnd());

            // If the running version cannot be parsed, no schedule is started at all.
            if (!UpdateRelease.TryParseVersion(AppInfo.Version, out var installed))
            {
                return;
            }

            var cache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FCModHub", "updates");
            // With redirects off, a 3xx answer reaches EnsureSuccessStatusCode in UpdateClient and
            // fails the check instead of being followed.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler);
            var client = new UpdateClient(http, new Uri(baseUrl), publisherKey, cache);
            // Captured by the check lambda, so it carries the last offer from one scheduled run to
            // the next.
            Task? pendingOffer = null;

            // The whole schedule is awaited here, so the client, handler and Exit subscription
            // stay alive until the app exits or startup fails.
            await Task.Run(() => RunScheduleAsync(async token =>
            {
                client.RemoveInstalledDownloads(installed);

                // One 15-minute limit covers both the feed request and the download; being linked,
                // it also ends when the app exits.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromMinutes(15));
                var release = await client.CheckAsync(installed, deadline.Token);
                // While an earlier offer is still waiting, no second download or prompt starts.
                // After a declined offer, the next check offers again, reusing the cached
                // installer if its hash still matches.
                if (release is null || (pendingOffer is not null && !pendingOffer.IsCompleted))
                {
                    return;
                }

                var installer = await client.DownloadAsync(release, deadline.Token);
                // The offer gets the schedule token, not the deadline, so it can keep waiting for
                // the window well past 15 minutes.
                pendingOffer = OfferWhenReadyAsync(desktop, release, installer, token);
            }, StartupDelay, CheckInterval, stopping.Token));
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Updates are non-critical: never bother the user if a check fails (offline, etc.).
            Serilog.Log.Warning(ex, "Could not initialize desktop updates");
        }
        finally
        {
            // Runs before the using disposes the token source, so a later Exit cannot cancel a
            // disposed source.
            desktop.Exit -= stop;
        }
    }

    /// <summary>
    /// Waits first, runs check once, then once per timer tick. With the defaults, checks happen
    /// about 15 seconds after start and then every 24 hours. Cancellation ends the method with
    /// OperationCanceledException from the delay or the timer wait.
    /// </summary>
    internal static async Task RunScheduleAsync(
        Func<CancellationToken, Task> check,
        TimeSpan first,
        TimeSpan interval,
        CancellationToken token)
    {
        await Task.Delay(first, token);
        using var timer = new PeriodicTimer(interval);
        do
        {
            try
            {
                await check(token);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // Keep the recurring schedule alive; the next interval may succeed after transient failure.
                Serilog.Log.Warning(ex, "Could not check for or prepare an FC Mod Hub update");
            }
        } while (await timer.WaitForNextTickAsync(token));
    }

    private static async Task OfferWhenReadyAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        UpdateRelease release,
        string installer,
        CancellationToken token)
    {
        try
        {
            // The polling runs on the UI thread because it reads window state and shows the
            // dialog.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    var owner = desktop.MainWindow;
                    // The prompt appears only when the main window exists and is active, its view
                    // model reports CanSwitchGame, and no other window is visible, so it never
                    // stacks on another dialog.
                    if (owner is not null &&
                        owner.IsActive &&
                        owner.DataContext is MainWindowViewModel { CanSwitchGame: true } &&
                        !desktop.Windows.Any(window => window != owner && window.IsVisible))
                    {
                        await OfferAsync(desktop, owner, release, installer, token);
                        return;
                    }

                    // Checks again every 5 seconds; on exit the delay throws and the catch below
                    // ends the wait quietly.
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                }
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not offer the FC Mod Hub update");
        }
    }

    private static async Task OfferAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        Avalonia.Controls.Window owner,
        UpdateRelease release,
        string installer,
        CancellationToken token)
    {
        var prompt = new ConfirmDialogView();
        prompt.DataContext = new ConfirmDialogViewModel(result => prompt.Close(result))
        {
            Title = "FC Mod Hub update",
            Message = $"FC Mod Hub {release.Version} is ready. Restart now to install the update?",
            ConfirmButtonText = "Restart and update",
            CancelButtonText = "Later"
        };

        // The dialog result comes from the Close(result) callback given to the view model.
        var accepted = await prompt.ShowDialog<bool>(owner);
        // A decline or a shutdown in progress leaves the installer cached for a later offer.
        if (!accepted || token.IsCancellationRequested)
        {
            return;
        }

        var startInfo = new ProcessStartInfo(installer) { UseShellExecute = false };
        startInfo.ArgumentList.Add("/SILENT");
        startInfo.ArgumentList.Add("/NORESTART");
        startInfo.ArgumentList.Add("/RELAUNCH=1");

        // A null process is turned into an IOException, which OfferWhenReadyAsync logs; the app is
        // shut down only after the installer has started.
        using var process = Process.Start(startInfo)
                           ?? throw new IOException("Could not launch the update installer.");
        // The installer waits for this process to release the executable and relaunch it afterwards.
        desktop.Shutdown();
    }
}

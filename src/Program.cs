/*
 * Either prints the app's release facts as JSON and exits, or configures Serilog and runs the
 * Avalonia desktop application until it closes.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.ReactiveUI;
using Serilog;
using Serilog.Events;

namespace FCModHub;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Only an argument list of exactly "--release-info" takes this path, and any other
        // arguments start the UI.
        if (args is ["--release-info"])
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                Name = AppInfo.Name,
                AppVersion = AppInfo.Version,
                Informational = AppInfo.InformationalVersion,
                Executable = typeof(Program).Assembly.GetName().Name,
                DefaultGame = GameRegistry.Default.FmmKey,
                SupportedGames = GameRegistry.Supported.Select(game => game.FmmKey),
                ReleasePolicy.ExperimentalFeaturesAvailable,
                Framework = RuntimeInformation.FrameworkDescription
            }));
            // Returning here skips logger setup, so standard output carries only the JSON line.
            return;
        }

        // Debug output receives every event from Debug up, while the console only shows
        // Information and above.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Information,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // An exception escaping the app is logged as fatal and not rethrown, so Main still
            // returns normally.
            Log.Fatal(ex, "Program.Main: Application terminated unexpectedly");
        }
        finally
        {
            // Runs after a crash too, so buffered events are written before the process exits.
            Log.CloseAndFlush();
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .UseReactiveUI();
}

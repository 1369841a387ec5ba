/*
 * Starts the Avalonia app: it applies the saved theme, sets up Serilog, and builds one
 * dependency-injection container per game, called a workspace, whose main window view model backs
 * the UI. On the desktop, a view model's GameSwitchRequested event leads to SwitchGame. SwitchGame
 * builds a new workspace and window, makes them the current ones in the static Services and the
 * lifetime's MainWindow, and only then closes and disposes the old pair. If building or showing
 * fails, it restores the old pair and reports the failure to the current view model.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using Avalonia.Markup.Xaml;
using FCModHub.Services;
using FCModHub.Services.Gameplay;
using FCModHub.Services.Online;
using FCModHub.Services.Updates;
using FCModHub.Theme;
using FCModHub.ViewModels;
using FCModHub.ViewModels.Experimental;
using FCModHub.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace FCModHub;

public class App : Application
{
    /// <summary>
    /// Every workspace from BuildWorkspace registers this same instance, so all of them share one
    /// registry across game switches.
    /// </summary>
    private readonly GameRegistry _games = new();
    /// <summary>
    /// Holds the container of the active game. It is assigned during framework initialization, so
    /// reading it earlier gives null despite the initializer. SwitchGame replaces it on success and
    /// puts the old value back on failure.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // This is set after the XAML load, so a saved preference replaces any variant the XAML
        // assigned.
        RequestedThemeVariant = AppearancePreference.Load();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var logsDirectory = Path.Combine(GameRegistry.UserDataRoot, "Logs");
        // The directory must exist before the file sink writes to it; if it already exists,
        // nothing happens.
        Directory.CreateDirectory(logsDirectory);
        // The global minimum is Debug, but sources under "Microsoft" are cut to Warning. The
        // console shows Information and above, while the file keeps Debug. The file rolls daily or
        // at 1 GiB (1024 × 1024 × 1024 bytes), and 7 files are retained.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.Console(restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                outputTemplate: "[{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(Path.Combine(logsDirectory, "FCModHub.log"),
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Debug,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss,fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true, retainedFileCountLimit: 7)
            .CreateLogger();
        var provider = BuildWorkspace(_games.ReadSelection());
        Services = provider;
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = CreateWindow(provider, desktop);
            DesktopUpdates.Start(desktop);
            // Services is read when the app exits, not captured here, so the container disposed is
            // whichever one is current after any game switches.
            desktop.Exit += (_, _) => (Services as IDisposable)?.Dispose();
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            // No GameSwitchRequested handler and no update check are attached in single-view mode.
            single.MainView = new MainWindow { DataContext = provider.GetRequiredService<MainWindowViewModel>() };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private MainWindow CreateWindow(ServiceProvider workspace, IClassicDesktopStyleApplicationLifetime desktop)
    {
        var model = workspace.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = model };
        // The handler captures this window and this model, so SwitchGame can tell whether the
        // request came from the window that is still the main one.
        model.GameSwitchRequested += game => SwitchGame(desktop, window, model, game);
        return window;
    }

    private void SwitchGame(IClassicDesktopStyleApplicationLifetime desktop, MainWindow previous,
        MainWindowViewModel current, GameDefinition game)
    {
        // The request is ignored when the model forbids switching, or when this window has already
        // been replaced as MainWindow.
        if (!current.CanSwitchGame || !ReferenceEquals(desktop.MainWindow, previous)) return;
        var oldServices = Services;
        ServiceProvider? replacement = null;
        MainWindow? replacementWindow = null;
        try
        {
            replacement = BuildWorkspace(game);
            replacementWindow = CreateWindow(replacement, desktop);
            replacementWindow.Width = previous.Width;
            replacementWindow.Height = previous.Height;
            // Manual placement is needed so the copied Position is used instead of a startup
            // placement.
            replacementWindow.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.Manual;
            replacementWindow.Position = previous.Position;
            replacementWindow.WindowState = previous.WindowState;
            // Services and MainWindow are switched before Show, so code that resolves App.Services
            // while the new window opens gets the new container.
            Services = replacement;
            desktop.MainWindow = replacementWindow;
            replacementWindow.Show();
            // The game is remembered only after the new window has shown without throwing.
            _games.Remember(game);
        }
        catch (Exception exception)
        {
            // Rollback restores the old container and window and discards whatever part of the
            // replacement was created. The previous window stays open.
            Services = oldServices;
            desktop.MainWindow = previous;
            replacementWindow?.Close();
            replacement?.Dispose();
            Log.Error(exception, "Could not open {Game}", game.FmmKey);
            current.ReportGameSwitchFailure(game);
            return;
        }

        // The old window and container are released only on success. By this point MainWindow
        // already points at the replacement.
        previous.Close();
        if (oldServices is IDisposable disposable) disposable.Dispose();
    }

    private ServiceProvider BuildWorkspace(GameDefinition game)
    {
        // Singletons live per container, so each game gets its own instances. View models are
        // transient, so each resolve creates a new one.
        var services = new ServiceCollection();
        services.AddSingleton(_games);
        services.AddSingleton(game);
        services.AddLogging(loggingBuilder =>
        {
            // Clearing the providers leaves Serilog as the only sink, so
            // Microsoft.Extensions.Logging output goes to the static logger configured at startup.
            loggingBuilder.ClearProviders();
            loggingBuilder.AddSerilog();
        });
        services.AddSingleton<IPathService, PathService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IProfileService, ProfileService>();
        services.AddSingleton<IPresetLibraryService, PresetLibraryService>();
        services.AddSingleton<IFileSystemService, FileSystemService>();
        services.AddSingleton<IGamePathDiscoveryService, GamePathDiscoveryService>();
        services.AddSingleton<ILoggingService, LoggingService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IFmmService, FmmService>();
        services.AddSingleton<IFmmModLibraryService, FmmModLibraryService>();
        services.AddSingleton<IFmmProfileDiscoveryService, FmmProfileDiscoveryService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IPresetImportExportService, PresetImportExportService>();
        services.AddSingleton<ICatalogueService, CatalogueService>();
        services.AddSingleton<ISquadFileService, SquadFileService>();
        services.AddSingleton<ISmartSearchService, SmartSearchService>();
        services.AddSingleton<ISourcePathResolutionService, SourcePathResolutionService>();
        services.AddSingleton<IModStorageService, ModStorageService>();
        services.AddSingleton<IModMaterializer, ModMaterializer>();
        services.AddSingleton<ISourceSignatureService, SourceSignatureService>();
        services.AddSingleton<IExperimentalFeatureGate, ExperimentalFeatureGate>();
        services.AddSingleton<IGameplayBuilderFeatureGate, GameplayBuilderFeatureGate>();
        // The online and gameplay services, and the view models below that use them, are
        // registered only when this flag is true.
        if (ReleasePolicy.ExperimentalFeaturesAvailable)
        {
            services.AddSingleton<IGameplayCatalogClient, GameplayCatalogClient>();
            services.AddSingleton<IGameplayReleaseCache, GameplayReleaseCache>();
            services.AddSingleton<IGameplayReleaseProvider, GameplayReleaseProvider>();
            services.AddSingleton<IGameplayRecipeResolver, GameplayRecipeResolver>();
            services.AddSingleton<IGameplayRecipeValidator, GameplayRecipeValidator>();
            services.AddSingleton<IGameplayRecipeDraftService, GameplayRecipeDraftService>();
            services.AddSingleton<IOnlineTransport, OnlineTransport>();
            services.AddSingleton<IShareDataProtector, DpapiShareDataProtector>();
            services.AddSingleton<IShareOperationStore, ProtectedShareOperationStore>();
            services.AddSingleton<IPresetShareService, PresetShareService>();
        }

        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<EditPresetViewModel>();
        services.AddTransient<MergePresetsViewModel>();
        services.AddTransient<ChangeProfileViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ApplyModsDialogViewModel>();
        if (ReleasePolicy.ExperimentalFeaturesAvailable)
        {
            services.AddTransient<SharePresetCodeViewModel>();
            services.AddTransient<ImportPresetByCodeViewModel>();
            services.AddTransient<MySharedCodesViewModel>();
            services.AddTransient<GameplayRecipeBuilderViewModel>();
        }

        var provider = services.BuildServiceProvider();
        try
        {
            // Resolving this service here forces it and its dependencies to be built now, so
            // construction errors surface inside BuildWorkspace. The provider is disposed and the
            // error rethrown, which triggers SwitchGame's rollback.
            provider.GetRequiredService<ILoggingService>();
            return provider;
        }
        catch
        {
            provider.Dispose();
            throw;
        }
    }
}

/*
 * Starts the WPF application and shuts it down. On startup it installs a default icon for every
 * window, hooks the three global exception sources to logging and an error dialog, sets up
 * Serilog, and builds and starts a generic host whose container supplies the services and windows.
 * It then forces offline mode, shows the main window, and defers the what's-new prompt and the
 * updater until that window first renders. On exit it stops the host within a time limit, flushes
 * the log and forces the process to end.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;
using TextObserver.Core;
using TextObserver.Core.Auth;
using TextObserver.R;
using TextObserver.Wpf.Updates;

namespace TextObserver.Wpf;

public partial class App : Application
{
    internal IHost? _host;

    /// <summary>
    /// The icon is loaded and frozen once, then shared by a class-wide Loaded handler on every
    /// Window. If the resource cannot be loaded, no handler is registered and windows keep their
    /// own icons.
    /// </summary>
    private static void ApplyWindowIconGlobally()
    {
        BitmapFrame icon;
        try
        {
            icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/Icons/app.ico", UriKind.Absolute));
            icon.Freeze();
        }
        catch (Exception)
        {
            return;
        }

        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // Only windows that have not set an icon themselves receive the shared one.
                if (sender is Window window && window.Icon is null)
                    window.Icon = icon;
            }));
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        ApplyWindowIconGlobally();

        WindowPlacement.Install();

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TextObserver", "logs");
        // Serilog inserts the date into the "textobserver-.log" name and starts a new file each
        // day. It keeps seven files, and a file is capped at 1024*1024*1024 bytes, which is 1 GiB.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(logDir, "textobserver-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7,
                fileSizeLimitBytes: 1024 * 1024 * 1024)
            .CreateLogger();

        _host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices((context, services) =>
            {
                var configuration = context.Configuration;
                services.Configure<BridgeOptions>(configuration.GetSection("Textan:Bridge"));
                services.Configure<AuthOptions>(configuration.GetSection(AuthOptions.SectionName));

                services.AddSingleton<IAnalysisService, RScriptAnalysisService>();
                services.AddSingleton<IConcordanceProvider, CwbConcordanceProvider>();
                // Both concordance providers stay registered. Resolving a single
                // IConcordanceProvider returns this later registration, while resolving
                // IEnumerable<IConcordanceProvider> returns both in registration order.
                services.AddSingleton<IConcordanceProvider, TextObserver.Core.RegexFallbackConcordanceProvider>();
                services.AddSingleton<IConcordanceService, TextConcordanceService>();
                services.AddSingleton<ICooccurrenceService, TextCooccurrenceService>();
                services.AddSingleton<ICorpusImportService, CorpusImportService>();
                services.AddSingleton<TextObserver.Core.TreeCloud.ITreeCloudService,
                    TextObserver.Core.TreeCloud.TreeCloudService>();

                // -------- Auth (v1.1+) --------
                services.AddSingleton<IUserStore, InMemoryUserStore>();
                services.AddSingleton<IFriendService, InMemoryFriendStore>();
                services.AddSingleton<ISyncService, InMemorySyncService>();
                services.AddSingleton<IShareService, InMemoryShareStore>();
                // Exposes the IOptions singleton value itself, so the mode changes made after
                // startup are seen by every consumer that takes AuthOptions directly.
                services.AddSingleton<AuthOptions>(sp => sp.GetRequiredService<IOptions<AuthOptions>>().Value);
                services.AddSingleton<ITokenStore, InMemoryTokenStore>();
                services.AddSingleton<IAuthService, AuthService>();
                services.AddSingleton<AuthState>();

                // Windows transient or singleton → resolve via DI
                services.AddSingleton<LoginWindow>();
                services.AddSingleton<AdminUserManagementWindow>();
                services.AddSingleton<StartupModeWindow>();
                services.AddSingleton<FriendsWindow>();
                services.AddSingleton<SessionsWindow>();
                services.AddSingleton<TextObserver.Core.GraphVizService>();
                services.AddTransient<GraphVizWindow>();

                // -------- Updates --------
                services.AddSingleton<UpdateService>();

                // -------- Main window --------
                services.AddSingleton<MainWindow>();
            })
            .Build();

        // The host must be started before services are resolved below.
        await _host.StartAsync();

        // Always start in local mode with auth disabled.
        var authOptions = _host.Services.GetRequiredService<AuthOptions>();
        // These assignments override whatever the "Auth" configuration section supplied.
        authOptions.AuthEnabled = false;
        authOptions.Mode = AppMode.Offline;

        var mainWindow = _host.Services.GetRequiredService<MainWindow>();
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        mainWindow.Show();
        base.OnStartup(e);
        mainWindow.ContentRendered += (_, _) =>
        {
            WhatsNewWindow.ShowOnceIfNeeded(mainWindow);
        };
        // Give the main window a handle on the long-lived updater service,
        // then start it once the main window has rendered.
        mainWindow.ContentRendered += (_, _) =>
        {
            try
            {
                // _host is assigned before this handler can run, so the null-forgiving operator
                // holds here.
                var updater = _host!.Services.GetRequiredService<UpdateService>();
                mainWindow.AttachUpdateService(updater);
                updater.Start();
            }
            catch (Exception ex) { Log.Warning(ex, "Update service failed to start"); }
        };
    }

    /// <summary>
    /// Marking the exception handled keeps the application running after the dialog is shown.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unhandled UI exception");
        AppLog.Exception(e.Exception, "UI.DispatcherUnhandled", "Unhandled UI exception");
        ShowErrorDialog(e.Exception);
        e.Handled = true;
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception, so ex can be null here. The dialog is then
        // shown without exception details.
        var ex = e.ExceptionObject as Exception;
        Log.Fatal(ex, "Fatal: unhandled domain exception (terminating={Terminating})", e.IsTerminating);
        if (ex is not null) AppLog.Exception(ex, "AppDomain.UnhandledException");
        ShowErrorDialog(ex, fatal: e.IsTerminating);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Warning(e.Exception, "Unobserved task exception");
        AppLog.Exception(e.Exception, "TaskScheduler.UnobservedTaskException");
        // Marking the exception observed stops the runtime from escalating it any further.
        e.SetObserved();
    }

    private static void ShowErrorDialog(Exception? ex, bool fatal = false)
    {
        // English is chosen unless the UI culture name begins with "pt". For example, "pt-BR"
        // gives the non-English dialog, while "en-US" or the invariant culture "" gives English.
        bool useEnglish = !System.Globalization.CultureInfo.CurrentUICulture.Name
                                .StartsWith("pt", StringComparison.OrdinalIgnoreCase);
        ErrorDialog.Show(ex, fatal, useEnglish);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        try
        {
            // Stopping the host blocks for at most about four seconds. Any failure while stopping
            // or disposing is swallowed so that the finally block always runs.
            _host?.StopAsync(TimeSpan.FromSeconds(4)).GetAwaiter().GetResult();
            _host?.Dispose();
        }
        catch { }
        finally
        {
            // The log is flushed before Environment.Exit, because nothing runs after that call.
            // The process then ends with the application's exit code, even if other threads are
            // still alive.
            Log.CloseAndFlush();
            // Force-exit the process so it actually terminates.
            Environment.Exit(e.ApplicationExitCode);
        }
    }
}

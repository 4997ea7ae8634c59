/*
 * Runs the desktop client's startup and shutdown. Startup registers global exception handlers,
 * takes a per-session single-instance mutex, composes AppServices, and passes a login gate. Only
 * then does it run post-authorization initialization behind a welcome window and open the main
 * window. Shutdown force-closes the monitor runtime, stops each task's stream, releases task
 * leases with a short timeout and frees the mutex. Every failure path builds a diagnostic with an
 * error ID and the last recorded startup stage. That diagnostic goes to the service logger when
 * one exists, and otherwise to a fallback file under the app's logs folder.
 */
using System.IO;
using System.Threading;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.App;

public partial class App : Application
{
    /// <summary>
    /// Serializes appends to the fallback log file, since the exception handlers can fire on
    /// different threads.
    /// </summary>
    private static readonly object StartupLogLock = new();
    /// <summary>
    /// Works as a 0/1 flag flipped with Interlocked, so at most one dispatcher-failure dialog is
    /// ever shown.
    /// </summary>
    private static int _dispatcherFailureDialogShown;
    /// <summary>
    /// Holds the most recent stage name, which is written into every diagnostic to show how far
    /// startup got.
    /// </summary>
    private static string _startupStage = "Application entry";

    /// <summary>
    /// Stays null until OnStartup composes it. The handlers, OnExit and the logging helpers reach
    /// it through null-conditional access because they can run before that.
    /// </summary>
    public static AppServices Services { get; private set; } = null!;

    /// <summary>
    /// Held from startup until OnExit releases it. It is null when this process is not the first
    /// instance.
    /// </summary>
    private Mutex? _singleInstanceMutex;

    /// <summary>
    /// The handlers are registered before anything else so that failures during service composition
    /// are recorded. Exceptions from the awaited steps land in the catch block.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        RegisterGlobalExceptionHandlers();
        base.OnStartup(e);
        // Explicit shutdown mode keeps the app alive while the login, authorization and welcome
        // windows close. It is switched to main-window-close only once the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // A second instance informs the user and exits before any services are composed.
        if (!AcquireSingleInstanceLock())
        {
            MessageBox.Show("SoTikTok 已经在运行，请不要重复打开。请先关闭已有窗口后再启动。", "SoTikTok", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        try
        {
            SetStartupStage("Compose application services");
            Services = new AppServices();

            SetStartupStage("Initialize authorization prerequisites");
            await Services.InitializeForAuthorizationAsync();

            SetStartupStage("Resolve startup account gate");
            if (!await ShowStartupAccountGateAsync())
            {
                Shutdown();
                return;
            }

            SetStartupStage("Initialize authorized application");
            await ShowWelcomeAndOpenMainWindowAsync();
            SetStartupStage("Startup completed");
        }
        catch (Exception ex)
        {
            // The same error ID goes into the log and the message box, so a user's report can be
            // matched to its log entry.
            var errorId = CreateStartupErrorId();
            var logPath = GetStartupErrorLogPath();
            WriteStartupFailure("Application startup failed. ErrorId=" + errorId, ex, errorId);
            MessageBox.Show(
                $"客户端启动失败，详细信息已记录。\n\n错误编号：{errorId}\n日志路径：{logPath}\n\n请重新打开客户端；如果仍然失败，请联系技术支持。",
                "SoTikTok",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Returns true only when the user may continue into the app. It takes either the legacy
    /// license route or the account-session route.
    /// </summary>
    private static async Task<bool> ShowStartupAccountGateAsync()
    {
        if (UseLegacyLicenseGate())
        {
            SetStartupStage("Open legacy authorization window");
            return ShowStartupAuthorizationGate();
        }

        SetStartupStage("Check client update status");
        // A forced update shows the login window carrying the update info and then returns false
        // whatever the dialog result, so startup shuts down.
        var clientUpdate = await Services.ClientUpdates.CheckAsync();
        if (clientUpdate.IsForceUpdate)
        {
            SetStartupStage("Show required client update notice");
            new LoginWindow(
                Services.AuthSession.CurrentState.Message,
                clientUpdate)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            }.ShowDialog();
            return false;
        }

        SetStartupStage("Resume Auth V2 session");
        // A resumed session skips the login window entirely.
        if (await Services.AuthSession.TryResumeAsync())
        {
            return true;
        }

        SetStartupStage("Create Auth V2 login window");
        // Optional updates are not passed to the login window. Every other update kind is passed
        // through.
        var loginWindow = new LoginWindow(
            Services.AuthSession.CurrentState.Message,
            clientUpdate.Kind == ClientUpdateKind.Optional ? null : clientUpdate);
        loginWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetStartupStage("Show Auth V2 login window");
        // Requires a true dialog result and a session that is both authenticated and authorized.
        // Closing the window or a partial login yields false.
        return loginWindow.ShowDialog() == true
            && Services.AuthSession.CurrentState.IsAuthenticated
            && Services.AuthSession.CurrentState.IsAuthorized;
    }

    private static bool ShowStartupAuthorizationGate()
    {
        var authWindow = new AuthorizationWindow
        {
            CloseOnValidLicense = true,
            VerifySavedLicenseOnLoaded = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        var result = authWindow.ShowDialog();
        // Any one of three signals lets the user in: a true dialog result, the activation flag, or
        // a license state that is already valid.
        return result == true || authWindow.ActivationSucceeded || Services.License.CurrentState.IsValid;
    }

    private static bool UseLegacyLicenseGate()
    {
        // The legacy gate is used when the settings flag is on or the environment variable is "1"
        // or "true" in any case.
        var environmentValue = Environment.GetEnvironmentVariable("TKLC_AUTH_V2_USE_LEGACY_LICENSE");
        return Services.Settings.Settings.UseLegacyLicenseGate
               || string.Equals(environmentValue, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(environmentValue, "true", StringComparison.OrdinalIgnoreCase);
    }

    private async Task ShowWelcomeAndOpenMainWindowAsync()
    {
        // The clock starts before the welcome window is shown, so its 2200 ms minimum includes the
        // initialization time.
        var loadingStartedAt = DateTimeOffset.UtcNow;
        var minimumVisibleTime = TimeSpan.FromMilliseconds(2200);
        SetStartupStage("Create welcome window");
        var loading = new WelcomeLoadingWindow();
        loading.Show();
        loading.Activate();
        // Waiting for ApplicationIdle, plus a 180 ms pause, lets the welcome window render before
        // the heavy initialization starts.
        await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ApplicationIdle);
        await Task.Delay(180);

        try
        {
            loading.SetStatus("正在加载任务和账号...");
            loading.SetDetail("授权已通过，正在恢复任务队列、账号状态和直播运行组件。");
            SetStartupStage("Load tasks and local runtime services");
            await Services.InitializeAfterAuthorizationAsync();
            loading.MarkDataReady();

            loading.SetStatus("正在打开 SoTikTok...");
            loading.SetDetail("正在进入工作台，请稍候。");
            loading.MarkConsoleReady();
            // For example, if initialization took 900 ms, the code waits about 1300 ms more. If it
            // took 3 s, there is no extra wait.
            var elapsed = DateTimeOffset.UtcNow - loadingStartedAt;
            if (elapsed < minimumVisibleTime)
            {
                await Task.Delay(minimumVisibleTime - elapsed);
            }

            loading.Close();

            SetStartupStage("Create main window");
            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            // From this point, closing the main window ends the application.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }
        finally
        {
            // If initialization throws, this closes the welcome window, and the exception still
            // propagates to OnStartup's catch.
            if (loading.IsVisible)
            {
                loading.Close();
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Services?.Logger?.Info("Application exiting.");
        try
        {
            // OnExit is synchronous, so each async shutdown step is waited on blocking. Each step
            // has its own try, so one failure does not skip the steps after it.
            Services?.MonitorRuntime.ForceCloseForShutdownAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Services?.Logger?.Error("Legacy monitor force-close on shutdown failed.", ex);
        }
        try
        {
            // Every push is stopped before the leases are released, so no ffmpeg goes on pushing
            // after the program has closed.
            foreach (var task in Services?.TaskManager.GetTasks() ?? [])
            {
                Services!.StreamEngine.StopAsync(task.Id).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            Services?.Logger?.Error("Stream engine stop on shutdown failed.", ex);
        }
        try
        {
            if (Services is not null)
            {
                // Lease release is capped at 2 s. A timeout is logged as info and exit continues.
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                Services.TaskLeases.ReleaseAllForShutdownAsync(cancellation.Token).GetAwaiter().GetResult();
            }
        }
        catch (OperationCanceledException)
        {
            Services?.Logger?.Info("Task lease release on shutdown timed out; continuing client exit.");
        }
        catch (Exception ex)
        {
            Services?.Logger?.Error("Task lease release on shutdown failed.", ex);
        }
        try
        {
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
        }
        catch
        {
            // Process exit should never be blocked by a mutex cleanup issue.
        }
        base.OnExit(e);
    }

    private bool AcquireSingleInstanceLock()
    {
        const string mutexName = "Local\\TikTokLiveControl.SingleInstance";
        // Creating the mutex as initially owned tells, through createdNew, whether another process
        // in this session already holds the name. The "Local\" prefix limits the name to the
        // current session.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, mutexName, out var createdNew);
        if (createdNew)
        {
            return true;
        }

        // The handle is dropped when another instance exists, so OnExit has nothing to release.
        _singleInstanceMutex.Dispose();
        _singleInstanceMutex = null;
        return false;
    }

    private void RegisterGlobalExceptionHandlers()
    {
        // Recoverable exceptions are logged at info level and marked handled. All others get an
        // error ID and a diagnostic, and are also marked handled so the app keeps running, with
        // the dialog shown at most once.
        DispatcherUnhandledException += (_, args) =>
        {
            if (IsKnownRecoverableRuntimeException(args.Exception))
            {
                Services?.Logger?.Info("Recoverable runtime exception suppressed: " + args.Exception.GetBaseException().Message);
                args.Handled = true;
                return;
            }

            var errorId = CreateStartupErrorId();
            WriteStartupFailure("Dispatcher unhandled exception. ErrorId=" + errorId, args.Exception, errorId);
            args.Handled = true;
            if (ShouldShowDispatcherFailureDialog(args.Exception))
            {
                MessageBox.Show(
                    $"程序遇到异常，详细信息已记录。\n\n错误编号：{errorId}\n日志路径：{GetStartupErrorLogPath()}\n\n请重新打开客户端；如果仍然失败，请联系技术支持。",
                    "SoTikTok",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        };

        // This handler only records the failure. It cannot stop the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var exception = args.ExceptionObject as Exception
                            ?? new Exception(args.ExceptionObject?.ToString() ?? "Unknown fatal error.");
            var errorId = CreateStartupErrorId();
            WriteStartupFailure("AppDomain unhandled exception. ErrorId=" + errorId, exception, errorId);
        };

        // Both branches mark the exception observed, so an unobserved task exception never
        // escalates.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            if (IsKnownRecoverableRuntimeException(args.Exception))
            {
                Services?.Logger?.Info("Recoverable unobserved task exception suppressed: " + args.Exception.GetBaseException().Message);
                args.SetObserved();
                return;
            }

            var errorId = CreateStartupErrorId();
            WriteStartupFailure("TaskScheduler unobserved task exception. ErrorId=" + errorId, args.Exception, errorId);
            args.SetObserved();
        };
    }

    /// <summary>
    /// Walks from the outer exception inward. It returns true when any link is a SocketException
    /// with that error code, or has a message matching the two rtmp sink write-failure patterns.
    /// </summary>
    private static bool IsKnownRecoverableRuntimeException(Exception exception)
    {
        foreach (var item in EnumerateExceptionChain(exception))
        {
            var message = item.Message ?? string.Empty;
            if (item is System.Net.Sockets.SocketException { ErrorCode: 995 })
            {
                return true;
            }

            if (message.Contains("gstrtmpsink.c", StringComparison.OrdinalIgnoreCase)
                && (message.Contains("Failed to write data", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("Could not write to resource", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            if (message.Contains("rtmpsink", StringComparison.OrdinalIgnoreCase)
                && message.Contains("Failed to write data", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ShouldShowDispatcherFailureDialog(Exception exception)
    {
        // Exchange returns the old value, so only the first caller sees 0 and shows the dialog.
        // Later callers see 1 and only log.
        if (Interlocked.Exchange(ref _dispatcherFailureDialogShown, 1) == 0)
        {
            return true;
        }

        var baseException = exception.GetBaseException();
        Services?.Logger?.Info(
            "Dispatcher exception dialog suppressed after first display. Type=" + baseException.GetType().Name
            + "; Message=" + baseException.Message);
        return false;
    }

    private static void SetStartupStage(string stage)
    {
        _startupStage = stage;
        Services?.Logger?.Info("Startup stage: " + stage);
    }

    private static string CreateStartupErrorId()
    {
        // In local time, the prefix, date and time take 22 characters, so trimming to 35 keeps 13
        // hex digits of the GUID, uppercased.
        return $"START-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..35].ToUpperInvariant();
    }

    private static string GetStartupErrorLogPath()
    {
        // This is the path of the fallback log file and the path shown to the user in failure
        // dialogs.
        return Path.Combine(AppContext.BaseDirectory, "logs", "error.log");
    }

    private static void WriteStartupFailure(string message, Exception ex, string errorId)
    {
        // When the logger exists, logging goes there and stops. The fallback file is written only
        // when Services or Logger is null, or when the logger call throws.
        var diagnosticMessage = BuildStartupDiagnostic(message, ex, errorId);
        try
        {
            Services?.Logger?.Error(diagnosticMessage, ex);
            if (Services?.Logger is not null)
            {
                return;
            }
        }
        catch
        {
            // Fall back to a direct startup log below.
        }

        try
        {
            var directory = Path.Combine(AppContext.BaseDirectory, "logs");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "error.log");
            // Each entry is a timestamp, the level, the diagnostic text and then the full
            // exception text.
            var builder = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [ERROR] {diagnosticMessage}{Environment.NewLine}{ex}{Environment.NewLine}";
            lock (StartupLogLock)
            {
                File.AppendAllText(path, builder);
            }
        }
        catch
        {
            // Startup diagnostics never block the user-facing failure path.
        }
    }

    private static string BuildStartupDiagnostic(string message, Exception ex, string errorId)
    {
        var baseDirectory = AppContext.BaseDirectory;
        var configPath = Path.Combine(baseDirectory, "config", "appsettings.json");
        var protectedDataAssembly = ResolveProtectedDataAssemblyLocation();
        // This reflects only whether Services has been assigned.
        var serviceState = Services is null ? "AppServices unavailable" : "AppServices composed; AuthSession and TaskLeases available";
        // Each link of the exception chain gets its index, full type name, message and stack
        // trace, or "(none)" when there is no stack trace.
        var exceptionChain = string.Join(
            Environment.NewLine,
            EnumerateExceptionChain(ex).Select((item, index) =>
                $"Exception[{index}] Type={item.GetType().FullName}; Message={item.Message}; StackTrace={item.StackTrace ?? "(none)"}"));

        return string.Join(
            Environment.NewLine,
            message,
            "StartupStage=" + _startupStage,
            "ErrorId=" + errorId,
            "BaseDirectory=" + baseDirectory,
            $"ConfigExists={File.Exists(configPath)}; ConfigPath={configPath}",
            "ProtectedDataAssembly=" + protectedDataAssembly,
            "ServiceResolution=" + serviceState,
            exceptionChain);
    }

    /// <summary>
    /// A lazy iterator from the outer exception inward. A null argument yields nothing.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Exception> EnumerateExceptionChain(Exception? exception)
    {
        var current = exception;
        while (current is not null)
        {
            yield return current;
            current = current.InnerException;
        }
    }

    private static string ResolveProtectedDataAssemblyLocation()
    {
        try
        {
            // Location access is wrapped so that building a diagnostic never throws itself. The
            // exception type name is recorded instead.
            return typeof(ProtectedData).Assembly.Location;
        }
        catch (Exception ex)
        {
            return "unavailable (" + ex.GetType().Name + ")";
        }
    }
}

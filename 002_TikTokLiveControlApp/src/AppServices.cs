/*
 * Builds the application's service graph in one constructor, then starts it in two phases. The
 * constructor creates the logger and settings first, then the repository, auth, task, monitor and
 * stream-key services, handing each its dependencies. Several services get lambdas that read
 * Settings.Settings when called, so they see the settings loaded later. It also wires events
 * between services: a terminal lease renewal failure stops the task, and task changes resync the
 * monitor event service. InitializeForAuthorizationAsync prepares folders, settings, support
 * files, repository data and persisted license state; InitializeAfterAuthorizationAsync loads
 * tasks and starts the local servers; InitializeAsync runs both in that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.Auth;
using TikTokLiveControl.Core.Services.TaskLease;
using TikTokLiveControl.Infrastructure;
using TikTokLiveControl.Infrastructure.Auth;
using TikTokLiveControl.Infrastructure.LegacyCompat;
using TikTokLiveControl.Infrastructure.TaskLeases;

namespace TikTokLiveControl.App;

/// <summary>
/// Every property is get-only and is assigned exactly once in the constructor, so the graph cannot
/// be rewired after construction.
/// </summary>
public sealed class AppServices
{
    public IAppLogger Logger { get; }
    public AppSettingsService Settings { get; }
    public AppDataRepository Repository { get; }
    public AccountService Accounts { get; }
    public AccountRepository AccountRepository { get; }
    public LegacyTaskPersistenceService TaskPersistence { get; }
    public TaskLeaseManager TaskLeases { get; }
    public LegacyTaskManagerService TaskManager { get; }
    public TaskService Tasks { get; }
    public RtmpService Rtmp { get; }
    public ProxyService Proxy { get; }
    public ShopEntryService ShopEntry { get; }
    public AiSettingsService AiSettings { get; }
    public StreamEngineService StreamEngine { get; }
    public LegacyMonitorEventService MonitorEvents { get; }
    public LegacyMonitorRequestService MonitorRequests { get; }
    public LegacySignerReauthBridge SignerReauthBridge { get; }
    public LegacyMonitorSessionManager MonitorSessionManager { get; }
    public LegacyProductSessionManager MonitorProductSessionManager { get; }
    public LegacyMonitorControlService MonitorControls { get; }
    public LegacyMonitorSessionCompatService MonitorSessions { get; }
    public LegacyMonitorSessionService MonitorRuntime { get; }
    public LegacyMonitorWebSocketServer MonitorWebSocketServer { get; }
    public LegacyMonitorHttpServer MonitorHttpServer { get; }
    public LegacyLiveEventServerCompat LiveEventServerCompat { get; }
    public TikTokLiveEventSidecarService TikTokLiveEvents { get; }
    public TikTokLiveDirectCommentSender DirectCommentSender { get; }
    public TikTokApiProxyClient TikTokApiProxy { get; }
    public StreamKeyService StreamKeys { get; }
    public LegacyDidStreamKeyProvider DidStreamKeys { get; }
    public StreamKeyNavigationService StreamKeyNavigation { get; }
    public LegacyCompatSignatureService LegacySignature { get; }
    public LegacyStreamKeyApiService LegacyStreamKeys { get; }
    public WebView2RuntimeChecker WebView2Runtime { get; }
    public DeviceFingerprintService Fingerprint { get; }
    public LicenseService License { get; }
    public HeartbeatService Heartbeat { get; }
    public DeviceIdentityProvider AuthDeviceIdentity { get; }
    public IAuthTokenStore AuthTokens { get; }
    public AuthApiClient AuthApi { get; }
    public AuthHeartbeatService AuthHeartbeat { get; }
    public AuthSessionManager AuthSession { get; }
    public IAuthLocalStateCleaner AuthLocalStateCleaner { get; }
    public ClientUpdateService ClientUpdates { get; }

    /// <summary>
    /// Construction order follows the dependencies: each service is created only after the services
    /// passed into it.
    /// </summary>
    public AppServices()
    {
        Logger = new AppLogger();
        Settings = new AppSettingsService(Logger);
        // The lambda reads Settings.Settings on each call instead of capturing it now. Settings
        // are loaded only later, in InitializeForAuthorizationAsync.
        ClientUpdates = new ClientUpdateService(() => Settings.Settings, Logger);
        Repository = new AppDataRepository(Settings, Logger);
        Accounts = new AccountService(Repository, Settings);
        AccountRepository = new AccountRepository(Repository);
        TaskPersistence = new LegacyTaskPersistenceService(Repository, Logger);
        Fingerprint = new DeviceFingerprintService();
        AuthDeviceIdentity = new DeviceIdentityProvider(Fingerprint, Logger);
        AuthTokens = new DpapiTokenStore(Logger);
        // The cleaner receives the identity provider's ClearInstallationForRebindAsync as a
        // delegate, not the provider itself.
        AuthLocalStateCleaner = new AuthLocalStateCleaner(AuthTokens, AuthDeviceIdentity.ClearInstallationForRebindAsync, Logger);
        AuthApi = new AuthApiClient(() => Settings.Settings, Logger);
        AuthHeartbeat = new AuthHeartbeatService(Logger);
        // Device identity and local identity diagnostics are passed as method delegates, so the
        // session manager fetches them when it needs them.
        AuthSession = new AuthSessionManager(() => Settings.Settings, AuthApi, AuthTokens, AuthDeviceIdentity.GetDeviceIdentity, AuthHeartbeat, Logger, AuthLocalStateCleaner, AuthDeviceIdentity.GetLocalIdentityDiagnostics);
        // The lease manager must exist before TaskManager, which takes it as a dependency. Its
        // client combines the auth API, the auth session and live settings.
        TaskLeases = new TaskLeaseManager(new TaskLeaseClient(AuthApi, AuthSession, () => Settings.Settings), Logger);
        TaskManager = new LegacyTaskManagerService(TaskPersistence, Repository, Settings, Logger, TaskLeases);
        // Subscribed only after TaskManager is assigned, because the handler calls it. The task is
        // stopped first and only then marked as Error.
        TaskLeases.TerminalRenewFailed += async (taskId, result, cancellationToken) =>
        {
            Logger.Info($"TaskLease terminal renew result. TaskId={taskId} Status={result.Status} Message={result.Message}");
            await TaskManager.StopTaskAsync(taskId, cancellationToken).ConfigureAwait(false);
            // When the renew result carries no message, a fixed default message is stored as the
            // task's status text.
            await TaskManager.SetStatusAsync(taskId, LiveTaskStatus.Error, string.IsNullOrWhiteSpace(result.Message) ? "任务授权保护已停止，请重新启动任务。" : result.Message, cancellationToken).ConfigureAwait(false);
        };
        Tasks = new TaskService(TaskManager);
        MonitorEvents = new LegacyMonitorEventService(Logger);
        License = new LicenseService(Settings, Fingerprint, Logger, Repository);
        SignerReauthBridge = new LegacySignerReauthBridge(Logger, License);
        MonitorRequests = new LegacyMonitorRequestService(Logger, SignerReauthBridge);
        MonitorSessions = new LegacyMonitorSessionCompatService(Logger, MonitorEvents, MonitorRequests);
        Rtmp = new RtmpService(Repository);
        Proxy = new ProxyService(Repository, Logger);
        ShopEntry = new ShopEntryService(Settings);
        AiSettings = new AiSettingsService(Logger);
        MonitorSessionManager = new LegacyMonitorSessionManager(MonitorEvents, MonitorRequests, MonitorSessions, Logger);
        // The factory runs on each call, so the signer credentials use the current license state.
        // Null session token or app secret become empty strings.
        DirectCommentSender = new TikTokLiveDirectCommentSender(Logger, AiSettings, Settings, () => SignerReauthBridge.CreateCredentials(
            LicenseEndpointProvider.ResolveBaseUrl(Settings.Settings.ServerBaseUrl),
            Settings.Settings.LicenseKey,
            Fingerprint.GetDeviceIdentity().DeviceId,
            License.CurrentState.SignerSessionToken ?? string.Empty,
            License.CurrentState.SignerAppSecret ?? string.Empty,
            ""));
        // The account lookup blocks synchronously on GetAllAsync and matches ids
        // case-insensitively. It returns null when no account has that id.
        MonitorSessionManager.ConfigureDirectCommentSender(
            DirectCommentSender,
            taskId => TaskManager.GetTask(taskId),
            accountId => AccountRepository.GetAllAsync().GetAwaiter().GetResult().FirstOrDefault(account => string.Equals(account.Id, accountId, StringComparison.OrdinalIgnoreCase)));
        // The monitor runtime wraps the session manager only after the manager's comment sender is
        // configured.
        MonitorRuntime = new LegacyMonitorSessionService(MonitorSessionManager, MonitorEvents, Logger);
        MonitorProductSessionManager = new LegacyProductSessionManager(MonitorEvents, MonitorSessionManager, Logger);
        // The HTTP server is created here with port 5174 but is started only in
        // InitializeAfterAuthorizationAsync.
        MonitorHttpServer = new LegacyMonitorHttpServer(Logger, 5174);
        LiveEventServerCompat = new LegacyLiveEventServerCompat(Logger);
        TikTokLiveEvents = new TikTokLiveEventSidecarService(Logger, MonitorEvents);
        MonitorControls = new LegacyMonitorControlService(MonitorEvents, MonitorSessionManager, Logger, TaskManager, AccountRepository, TikTokLiveEvents);
        // The WebSocket server is created with the control service and session manager, and is
        // also started later.
        MonitorWebSocketServer = new LegacyMonitorWebSocketServer(Logger, MonitorEvents, MonitorControls, MonitorSessionManager);
        // StreamEngine depends on Tasks, which wraps TaskManager, so TaskManager cannot take it in
        // its constructor. The two Attach calls below hand it the engine and runtime after the
        // fact.
        StreamEngine = new StreamEngineService(Settings, Repository, Tasks, Logger, MonitorEvents, MonitorSessions, MonitorRuntime);
        TaskManager.AttachStreamEngine(StreamEngine);
        TaskManager.AttachMonitorRuntime(MonitorRuntime);
        // Each TasksChanged event pushes the full task list and runtime contexts to MonitorEvents,
        // keeping it in step with TaskManager.
        TaskManager.TasksChanged += (_, _) => MonitorEvents.SyncTasks(TaskManager.GetTasks(), TaskManager.GetRuntimeContexts());
        TikTokApiProxy = new TikTokApiProxyClient(Logger);
        StreamKeys = new StreamKeyService(Repository, TikTokApiProxy, Logger);
        DidStreamKeys = new LegacyDidStreamKeyProvider(Logger);
        StreamKeyNavigation = new StreamKeyNavigationService(Logger);
        LegacySignature = new LegacyCompatSignatureService(StreamKeys, Logger);
        LegacyStreamKeys = new LegacyStreamKeyApiService(TikTokApiProxy, LegacySignature, Logger);
        WebView2Runtime = new WebView2RuntimeChecker();
        Heartbeat = new HeartbeatService(Logger);
    }

    public async Task InitializeAsync()
    {
        // Authorization preparation must finish before the post-authorization phase loads tasks
        // and starts the servers.
        await InitializeForAuthorizationAsync();
        await InitializeAfterAuthorizationAsync();
    }

    public async Task InitializeForAuthorizationAsync()
    {
        // The first pass runs before settings are loaded, using whatever settings object exists at
        // that point. The second pass after LoadAsync creates the WebView user-data folders from
        // the loaded path.
        EnsureRuntimeDirectories();
        // The installation id is ensured before settings are loaded.
        AuthDeviceIdentity.EnsureInstallationId();
        await Settings.LoadAsync();
        EnsureRuntimeDirectories();
        // Support files are written and merged before the repository and license state load.
        await EnsureSupportFilesAsync();
        await Repository.LoadAsync();
        await License.LoadPersistedStateAsync();
    }

    public async Task InitializeAfterAuthorizationAsync()
    {
        // Tasks must be loaded before the sync below; otherwise MonitorEvents would start with an
        // empty list.
        await TaskManager.LoadAsync();
        // This explicit sync runs once before either server starts listening.
        MonitorEvents.SyncTasks(TaskManager.GetTasks(), TaskManager.GetRuntimeContexts());
        MonitorWebSocketServer.Start();
        MonitorHttpServer.Start();
        // The WebView2 runtime check runs once per initialization, after the servers start.
        WebView2Runtime.CheckOnce();
        Logger.Info("SoTikTok initialized.");
    }

    private void EnsureRuntimeDirectories()
    {
        // Settings are read once; both WebViewUserDataPath entries below use this snapshot.
        var settings = Settings.Settings;
        // This config folder sits directly under AppContext.BaseDirectory. The other folders go
        // through AppPaths.Resolve.
        Directory.CreateDirectory(System.IO.Path.Combine(AppContext.BaseDirectory, "config"));
        Directory.CreateDirectory(AppPaths.Resolve("data"));
        Directory.CreateDirectory(AppPaths.Resolve(System.IO.Path.Combine("data", "auth")));
        Directory.CreateDirectory(AppPaths.Resolve(settings.WebViewUserDataPath));
        Directory.CreateDirectory(AppPaths.Resolve(System.IO.Path.Combine(settings.WebViewUserDataPath, "default")));
        Directory.CreateDirectory(AppPaths.Resolve("logs"));
        Directory.CreateDirectory(AppPaths.Resolve(System.IO.Path.Combine("logs", "tasks")));
        Directory.CreateDirectory(AppPaths.Resolve(System.IO.Path.Combine("logs", "stream-key")));
        Directory.CreateDirectory(AppPaths.Resolve(System.IO.Path.Combine("logs", "audio")));
        Directory.CreateDirectory(AppPaths.Resolve("resources"));
        Directory.CreateDirectory(AppPaths.Resolve("tools"));
        Directory.CreateDirectory(AppPaths.Resolve(System.IO.Path.Combine("data", "audio-jobs")));
        Directory.CreateDirectory(AppPaths.Resolve(System.IO.Path.Combine("data", "fixed-audio")));
        Directory.CreateDirectory(AppPaths.Resolve(System.IO.Path.Combine("data", "translated-audio")));
        Directory.CreateDirectory(AppPaths.Resolve(System.IO.Path.Combine("data", "task-presets")));
    }

    private async Task EnsureSupportFilesAsync()
    {
        // Each default file is written only when it does not exist, so an existing file is never
        // overwritten here.
        var path = AppPaths.Resolve(System.IO.Path.Combine("config", "stream-key-endpoints.json"));
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, System.Text.Json.JsonSerializer.Serialize(new StreamKeyEndpointCatalog(), JsonOptions.Default));
            Logger.Info("Created default config/stream-key-endpoints.json");
        }

        var didProviderPath = AppPaths.Resolve(System.IO.Path.Combine("config", "stream-key-did.json"));
        if (!File.Exists(didProviderPath))
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(didProviderPath)!);
            await File.WriteAllTextAsync(didProviderPath, System.Text.Json.JsonSerializer.Serialize(new StreamKeyDidProviderCatalog(), JsonOptions.Default));
            Logger.Info("Created default config/stream-key-did.json");
        }

        // The merge runs on every startup, including right after the DID file was just created
        // with an empty catalog.
        await EnsureDidProviderDefaultsMergedAsync();

        await StreamKeyNavigation.EnsureCatalogAsync();
    }

    private async Task EnsureDidProviderDefaultsMergedAsync()
    {
        // The saved catalog is loaded, defaults are merged in memory, and the file is rewritten
        // only when the merge reports a change.
        var catalog = await DidStreamKeys.LoadCatalogAsync();
        var defaults = await LoadDidProviderDefaultsAsync();
        if (!MergeDidProviderDefaults(catalog, defaults))
        {
            return;
        }

        await DidStreamKeys.SaveCatalogAsync(catalog);
        Logger.Info("Merged default DID provider catalog without overwriting saved account bindings.");
    }

    /// <summary>
    /// Returns an empty catalog when the template is missing, unreadable or invalid JSON, or when
    /// it deserializes to null. The bare catch swallows every exception.
    /// </summary>
    private static async Task<StreamKeyDidProviderCatalog> LoadDidProviderDefaultsAsync()
    {
        var defaultCatalog = new StreamKeyDidProviderCatalog();
        var templatePath = AppPaths.Resolve(System.IO.Path.Combine("config", "customer-defaults", "stream-key-did.template.json"));
        if (!File.Exists(templatePath))
        {
            return defaultCatalog;
        }

        try
        {
            await using var stream = File.OpenRead(templatePath);
            return await System.Text.Json.JsonSerializer.DeserializeAsync<StreamKeyDidProviderCatalog>(stream, JsonOptions.Default)
                ?? defaultCatalog;
        }
        catch
        {
            return defaultCatalog;
        }
    }

    /// <summary>
    /// Fills gaps in the saved catalog from defaults and never replaces a non-blank value. Accounts
    /// are only made non-null and are never merged, so saved bindings survive. Returns true only if
    /// something was added or filled.
    /// </summary>
    private static bool MergeDidProviderDefaults(StreamKeyDidProviderCatalog catalog, StreamKeyDidProviderCatalog defaults)
    {
        var changed = false;
        // Null lists become empty so the lookups and Add calls below cannot fail on null.
        catalog.Endpoints ??= [];
        catalog.Accounts ??= [];
        catalog.LegacyChannels ??= [];
        defaults.Endpoints ??= [];
        defaults.LegacyChannels ??= [];

        // Each scalar is copied, trimmed, only when blank in the catalog and non-blank in the
        // defaults.
        if (ShouldFill(catalog.DefaultRegion, defaults.DefaultRegion))
        {
            catalog.DefaultRegion = defaults.DefaultRegion.Trim();
            changed = true;
        }

        if (ShouldFill(catalog.DefaultAid, defaults.DefaultAid))
        {
            catalog.DefaultAid = defaults.DefaultAid.Trim();
            changed = true;
        }

        if (ShouldFill(catalog.LegacyTkToolsUser, defaults.LegacyTkToolsUser))
        {
            catalog.LegacyTkToolsUser = defaults.LegacyTkToolsUser.Trim();
            changed = true;
        }

        if (ShouldFill(catalog.LegacyLoginUrl, defaults.LegacyLoginUrl))
        {
            catalog.LegacyLoginUrl = defaults.LegacyLoginUrl.Trim();
            changed = true;
        }

        if (ShouldFill(catalog.LegacyLoginCaptchaUrl, defaults.LegacyLoginCaptchaUrl))
        {
            catalog.LegacyLoginCaptchaUrl = defaults.LegacyLoginCaptchaUrl.Trim();
            changed = true;
        }

        if (ShouldFill(catalog.LegacyChannelSyncUrl, defaults.LegacyChannelSyncUrl))
        {
            catalog.LegacyChannelSyncUrl = defaults.LegacyChannelSyncUrl.Trim();
            changed = true;
        }

        if (ShouldFill(catalog.Notes, defaults.Notes))
        {
            catalog.Notes = defaults.Notes.Trim();
            changed = true;
        }

        // Default endpoints with a blank Url are skipped. A saved endpoint matches when its name
        // equals the default's non-blank name, or its Url equals the default's Url, both
        // case-insensitive. For example, a default named "Main" matches a saved "main" even if the
        // URLs differ.
        foreach (var defaultEndpoint in defaults.Endpoints.Where(endpoint => !string.IsNullOrWhiteSpace(endpoint.Url)))
        {
            var existingEndpoint = catalog.Endpoints.FirstOrDefault(endpoint =>
                (!string.IsNullOrWhiteSpace(defaultEndpoint.Name) && string.Equals(endpoint.Name, defaultEndpoint.Name, StringComparison.OrdinalIgnoreCase)) ||
                string.Equals(endpoint.Url, defaultEndpoint.Url, StringComparison.OrdinalIgnoreCase));
            if (existingEndpoint == null)
            {
                // A new endpoint is built instead of reusing the default object. Its fields are
                // copied as-is, without trimming.
                catalog.Endpoints.Add(new StreamKeyDidEndpoint
                {
                    Name = defaultEndpoint.Name,
                    Url = defaultEndpoint.Url,
                    Mode = defaultEndpoint.Mode,
                    Enabled = defaultEndpoint.Enabled
                });
                changed = true;
                continue;
            }

            // For a matched endpoint, only blank Name, Url or Mode are filled. Enabled is never
            // changed once the endpoint exists.
            if (ShouldFill(existingEndpoint.Name, defaultEndpoint.Name))
            {
                existingEndpoint.Name = defaultEndpoint.Name.Trim();
                changed = true;
            }

            // This can fill a blank Url on an endpoint that was matched by Name.
            if (ShouldFill(existingEndpoint.Url, defaultEndpoint.Url))
            {
                existingEndpoint.Url = defaultEndpoint.Url.Trim();
                changed = true;
            }

            if (ShouldFill(existingEndpoint.Mode, defaultEndpoint.Mode))
            {
                existingEndpoint.Mode = defaultEndpoint.Mode.Trim();
                changed = true;
            }
        }

        // Legacy channels have no blank-Url filter; the identifier check below does that job.
        foreach (var defaultChannel in defaults.LegacyChannels)
        {
            // A channel with no name, device id or channel id cannot be identified, so it is
            // skipped.
            if (string.IsNullOrWhiteSpace(defaultChannel.ChannelName)
                && string.IsNullOrWhiteSpace(defaultChannel.ChannelDeviceId)
                && string.IsNullOrWhiteSpace(defaultChannel.ChannelId))
            {
                continue;
            }

            // A channel counts as present when ChannelId matches, or when both ChannelDeviceId and
            // TkToolsUser match, all case-insensitive. A default with only a ChannelName can match
            // through neither rule.
            var exists = catalog.LegacyChannels.Any(channel =>
                (!string.IsNullOrWhiteSpace(defaultChannel.ChannelId) && string.Equals(channel.ChannelId, defaultChannel.ChannelId, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(defaultChannel.ChannelDeviceId)
                    && !string.IsNullOrWhiteSpace(defaultChannel.TkToolsUser)
                    && string.Equals(channel.ChannelDeviceId, defaultChannel.ChannelDeviceId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(channel.TkToolsUser, defaultChannel.TkToolsUser, StringComparison.OrdinalIgnoreCase)));
            if (!exists)
            {
                // The default channel object itself is added, not a copy, and existing channels
                // are never edited.
                catalog.LegacyChannels.Add(defaultChannel);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Examples: target "" with fallback "x" gives true; target "a" with fallback "x" gives false;
    /// target null with fallback "  " gives false.
    /// </summary>
    private static bool ShouldFill(string? target, string? fallback)
    {
        return string.IsNullOrWhiteSpace(target) && !string.IsNullOrWhiteSpace(fallback);
    }
}

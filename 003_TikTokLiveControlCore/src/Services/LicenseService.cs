/*
 * Tracks this installation's license against a license server. It builds a baseline state from
 * settings and device identity, restores a saved valid state at startup, runs verify and bind
 * calls, and keeps a periodic heartbeat going while the license is valid. Server responses are
 * merged into CurrentState by ApplyResponse. Publish then swaps in a copy and raises StateChanged,
 * and PersistCurrentStateAsync writes the state into the repository store when one was supplied.
 * The heartbeat timer and token source are shared by StartHeartbeat, StopHeartbeat and the
 * background loop, and StartHeartbeat always stops any earlier loop first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.Services
{
    public sealed class LicenseService : IDisposable
    {
        private readonly IAppSettingsService _settingsService;
        private readonly DeviceFingerprintService _fingerprintService;
        private readonly IAppLogger _logger;
        private readonly IAppDataRepository? _repository;
        /// <summary>
        /// The timer and token source are created together by StartHeartbeat and cleared together
        /// by StopHeartbeat; null means no heartbeat loop was started.
        /// </summary>
        private PeriodicTimer? _heartbeatTimer;
        private CancellationTokenSource? _heartbeatCts;
        /// <summary>
        /// Counts consecutive failed heartbeats. It is reset by a good heartbeat and by
        /// StopHeartbeat, and at 3 the status turns into HeartbeatError.
        /// </summary>
        private int _heartbeatFailures;

        /// <summary>
        /// Handlers get their own copy of the state, so changing it does not touch CurrentState.
        /// </summary>
        public event Action<LicenseState>? StateChanged;

        public LicenseState CurrentState { get; private set; } = new();

        public LicenseService(IAppSettingsService settingsService, DeviceFingerprintService fingerprintService, IAppLogger logger, IAppDataRepository? repository = null)
        {
            _settingsService = settingsService;
            _fingerprintService = fingerprintService;
            _logger = logger;
            _repository = repository;
            CurrentState = CreateInitialState();
        }

        /// <summary>
        /// Builds the baseline from current settings without any network call, so IsValid is always
        /// false. IsConfigured needs both an endpoint and a non-blank key. Status reports the first
        /// missing piece: with no endpoint it is NotConfigured even if a key is set, with an
        /// endpoint but a blank key it is MissingLicenseKey, and otherwise it is Pending.
        /// </summary>
        public LicenseState CreateInitialState()
        {
            var settings = _settingsService.Settings;
            var identity = _fingerprintService.GetDeviceIdentity();
            var configured = LicenseEndpointProvider.HasEndpoint(settings.ServerBaseUrl);
            var hasLicenseKey = !string.IsNullOrWhiteSpace(settings.LicenseKey);
            return new LicenseState
            {
                IsConfigured = configured && hasLicenseKey,
                IsValid = false,
                Status = !configured ? "NotConfigured" : (!hasLicenseKey ? "MissingLicenseKey" : "Pending"),
                Message = !configured ? "未配置授权服务器" : (!hasLicenseKey ? "未填写授权码" : "等待授权验证"),
                ServerBaseUrl = LicenseEndpointProvider.GetDisplayText(settings.ServerBaseUrl),
                LicenseKeyMasked = MaskLicense(settings.LicenseKey),
                DeviceId = identity.DeviceId,
                MachineFingerprint = identity.MachineFingerprint,
                MaxStreamingTasks = settings.MaxAccounts
            };
        }

        /// <summary>
        /// Restores the last saved state only when IsPersistedStateUsable accepts it for this
        /// device and key, and otherwise falls back to the baseline; the heartbeat is started only
        /// for a restored valid state.
        /// </summary>
        public async Task<LicenseState> LoadPersistedStateAsync(CancellationToken cancellationToken = default)
        {
            var initial = CreateInitialState();
            // Without a repository or a configured key there is nothing to restore, so the
            // baseline is used as is.
            if (_repository == null || !initial.IsConfigured)
            {
                CurrentState = initial;
                return CurrentState;
            }

            try
            {
                var store = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
                var persisted = store.License;
                if (IsPersistedStateUsable(persisted, initial))
                {
                    // Identity and display fields are replaced with freshly computed values, and a
                    // missing task limit falls back to the MaxAccounts setting.
                    persisted.ServerBaseUrl = initial.ServerBaseUrl;
                    persisted.LicenseKeyMasked = initial.LicenseKeyMasked;
                    persisted.DeviceId = initial.DeviceId;
                    persisted.MachineFingerprint = initial.MachineFingerprint;
                    persisted.IsConfigured = true;
                    persisted.MaxStreamingTasks ??= _settingsService.Settings.MaxAccounts;

                    CurrentState = persisted;
                    if (CurrentState.IsValid)
                    {
                        StartHeartbeat();
                    }

                    return CurrentState;
                }
            }
            catch (Exception exception)
            {
                // Load errors are logged and swallowed, and execution falls through to the
                // baseline below.
                _logger.Error("Failed to load persisted license state.", exception);
            }

            CurrentState = initial;
            return CurrentState;
        }

        /// <summary>
        /// The key is trimmed and the URL normalized before saving. Publishing a new baseline drops
        /// earlier verification results, so IsValid stays false until VerifyAsync runs again.
        /// </summary>
        public async Task SaveSettingsAsync(string serverBaseUrl, string licenseKey, CancellationToken cancellationToken = default)
        {
            var settings = _settingsService.Settings;
            settings.ServerBaseUrl = LicenseEndpointProvider.NormalizePersistedBaseUrl(serverBaseUrl);
            settings.LicenseKey = licenseKey.Trim();
            await _settingsService.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
            Publish(CreateInitialState());
        }

        /// <summary>
        /// Calls run in a fixed order: keyset, then bootstrap, whose signer credentials are stored
        /// before verify, then verify with the same request. Exceptions from these calls are not
        /// caught here and reach the caller.
        /// </summary>
        public async Task<LicenseState> VerifyAsync(CancellationToken cancellationToken = default)
        {
            var initial = CreateInitialState();
            if (!initial.IsConfigured)
            {
                Publish(initial);
                return initial;
            }

            var api = CreateClient();
            var request = CreateRequest();
            await api.GetKeysetAsync(cancellationToken).ConfigureAwait(false);
            var bootstrap = await api.BootstrapAsync(request, cancellationToken).ConfigureAwait(false);
            ApplySignerCredentials(bootstrap);
            var response = await api.VerifyAsync(request, cancellationToken).ConfigureAwait(false);
            // ApplyResponse changes CurrentState in place; Publish then replaces it with a copy,
            // and that copy is what gets persisted.
            ApplyResponse(response, "verify");
            Publish(CurrentState);
            await PersistCurrentStateAsync(cancellationToken).ConfigureAwait(false);
            if (CurrentState.IsValid)
            {
                StartHeartbeat();
            }

            return CurrentState;
        }

        /// <summary>
        /// When binding succeeds, a full VerifyAsync follows, which publishes, persists and may
        /// start the heartbeat. When it fails, only the bind result is published and saved.
        /// </summary>
        public async Task<LicenseState> BindDeviceAsync(CancellationToken cancellationToken = default)
        {
            var initial = CreateInitialState();
            if (!initial.IsConfigured)
            {
                Publish(initial);
                return initial;
            }

            var response = await CreateClient().BindDeviceAsync(CreateRequest(), cancellationToken).ConfigureAwait(false);
            ApplyResponse(response, "bind-device");
            if (response.Success)
            {
                await VerifyAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                Publish(CurrentState);
                await PersistCurrentStateAsync(cancellationToken).ConfigureAwait(false);
            }

            return CurrentState;
        }

        public void StartHeartbeat()
        {
            StopHeartbeat();
            // The interval has a floor of 15 seconds: a setting of 10 gives 15, and 60 stays 60.
            var intervalSeconds = Math.Max(15, _settingsService.Settings.HeartbeatIntervalSeconds);
            _heartbeatCts = new CancellationTokenSource();
            _heartbeatTimer = new PeriodicTimer(TimeSpan.FromSeconds(intervalSeconds));
            // The loop runs without being awaited, and the token from the new source lets
            // StopHeartbeat end it.
            _ = RunHeartbeatAsync(_heartbeatCts.Token);
            _logger.License($"heartbeat started: interval={intervalSeconds}s");
        }

        public void StopHeartbeat()
        {
            // Cancelling before disposal lets a pending WaitForNextTickAsync finish through
            // cancellation; the failure counter also starts over for the next run.
            _heartbeatCts?.Cancel();
            _heartbeatTimer?.Dispose();
            _heartbeatCts?.Dispose();
            _heartbeatTimer = null;
            _heartbeatCts = null;
            _heartbeatFailures = 0;
            _logger.License("heartbeat stopped");
        }

        /// <summary>
        /// Reads one snapshot of CurrentState and shows only the masked key; null dates and counts
        /// appear as empty text after their labels.
        /// </summary>
        public string BuildDiagnosticText()
        {
            var state = CurrentState;
            return string.Join(Environment.NewLine, new[]
            {
                "软件版本：1.1.142",
                $"授权服务器：{state.ServerBaseUrl}",
                $"授权码：{state.LicenseKeyMasked}",
                $"授权状态：{state.Message}",
                $"设备ID：{state.DeviceId}",
                $"机器指纹：{state.MachineFingerprint}",
                $"到期时间：{state.ExpiresAt:yyyy-MM-dd HH:mm:ss}",
                $"剩余天数：{state.RemainingDays}",
                $"设备额度：{state.CurrentDevices}/{state.MaxDevices}",
                $"任务额度：{state.CurrentStreamingTasks}/{state.MaxStreamingTasks}",
                $"最后验证时间：{state.LastVerifyTime:yyyy-MM-dd HH:mm:ss}",
                $"最后心跳时间：{state.LastHeartbeatTime:yyyy-MM-dd HH:mm:ss}",
                $"最后错误：{state.LastError}"
            });
        }

        /// <summary>
        /// Each tick sends a heartbeat with a client and request built from the current settings,
        /// and a response with Success or Valid counts as good. Cancellation ends the loop quietly,
        /// and any other exception ends it too.
        /// </summary>
        private async Task RunHeartbeatAsync(CancellationToken cancellationToken)
        {
            // Returns early if StopHeartbeat cleared the timer before the loop began.
            if (_heartbeatTimer == null)
            {
                return;
            }

            try
            {
                while (await _heartbeatTimer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                {
                    var response = await CreateClient().HeartbeatAsync(CreateRequest(), cancellationToken).ConfigureAwait(false);
                    if (response.Success || response.Valid)
                    {
                        _heartbeatFailures = 0;
                        ApplyResponse(response, "heartbeat");
                        // The "valid" message always replaces whatever ResolveMessage chose for
                        // this response.
                        CurrentState.Message = "授权有效";
                        Publish(CurrentState);
                        await PersistCurrentStateAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // A failed beat skips ApplyResponse, so IsValid and the quota fields keep
                        // their last values. The first two failures record only the time and
                        // error, and the third also switches the status and message.
                        _heartbeatFailures++;
                        CurrentState.LastHeartbeatTime = DateTimeOffset.Now;
                        CurrentState.LastError = response.Message;
                        if (_heartbeatFailures >= 3)
                        {
                            CurrentState.Status = "HeartbeatError";
                            CurrentState.Message = "心跳异常，请检查网络或授权服务器";
                        }

                        Publish(CurrentState);
                        await PersistCurrentStateAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// A new client per call picks up the latest saved settings.
        /// </summary>
        private LicenseApiClient CreateClient()
        {
            return new LicenseApiClient(_settingsService.Settings, _logger);
        }

        private LicenseRequest CreateRequest()
        {
            var identity = _fingerprintService.GetDeviceIdentity();
            return new LicenseRequest(_settingsService.Settings.LicenseKey, identity.DeviceId, identity.MachineFingerprint);
        }

        /// <summary>
        /// Merges a response into CurrentState in place, and null optional fields keep their
        /// previous values. The verify time changes for every operation except heartbeat, and the
        /// heartbeat time only for heartbeat. MaxStreamingTasks falls back from the response to the
        /// existing value and then to the MaxAccounts setting.
        /// </summary>
        private void ApplyResponse(LicenseResponse response, string operation)
        {
            var state = CurrentState;
            state.LastError = response.Success ? null : response.Message;
            state.LastVerifyTime = operation == "heartbeat" ? state.LastVerifyTime : DateTimeOffset.Now;
            state.LastHeartbeatTime = operation == "heartbeat" ? DateTimeOffset.Now : state.LastHeartbeatTime;
            state.IsValid = response.Valid || response.Success;
            state.Status = response.Status;
            state.Message = ResolveMessage(response);
            state.ExpiresAt = response.ExpiresAt ?? state.ExpiresAt;
            state.RemainingDays = response.RemainingDays ?? state.RemainingDays;
            state.MaxDevices = response.MaxDevices ?? state.MaxDevices;
            state.CurrentDevices = response.CurrentDevices ?? state.CurrentDevices;
            state.MaxStreamingTasks = response.MaxStreamingTasks ?? state.MaxStreamingTasks ?? _settingsService.Settings.MaxAccounts;
            state.CurrentStreamingTasks = response.CurrentStreamingTasks ?? state.CurrentStreamingTasks;
            state.DeviceBound = response.DeviceBound ?? state.DeviceBound;
            state.LicenseType = response.LicenseType ?? state.LicenseType;
            state.Plan = response.Plan ?? state.Plan;
            ApplySignerCredentials(response);
            _logger.License($"{operation}: status={state.Status}, valid={state.IsValid}, message={state.Message}, license={state.LicenseKeyMasked}");
        }

        /// <summary>
        /// Only non-blank values replace stored credentials, so a response without them keeps the
        /// earlier ones. The session expiry is copied only together with a new token.
        /// </summary>
        private void ApplySignerCredentials(LicenseResponse response)
        {
            var state = CurrentState;
            if (!string.IsNullOrWhiteSpace(response.SignerSessionToken))
            {
                state.SignerSessionToken = response.SignerSessionToken;
                state.SignerSessionExpiresAt = response.SignerSessionExpiresAt;
                state.SignerCredentialUpdatedAt = DateTimeOffset.Now;
            }

            if (!string.IsNullOrWhiteSpace(response.SignerAppSecret))
            {
                state.SignerAppSecret = response.SignerAppSecret;
                state.SignerCredentialUpdatedAt = DateTimeOffset.Now;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: an unbound device wins over expiry, expiry wins over
        /// network, timeout or parse statuses, and then a failed response returns its own message
        /// or a generic fallback. For example, DeviceBound false with a past ExpiresAt yields the
        /// unbound message.
        /// </summary>
        private static string ResolveMessage(LicenseResponse response)
        {
            if (response.DeviceBound == false)
            {
                return "设备未绑定";
            }

            if (response.ExpiresAt != null && response.ExpiresAt < DateTimeOffset.Now)
            {
                return "授权已过期";
            }

            if (string.Equals(response.Status, "NetworkError", StringComparison.OrdinalIgnoreCase)
                || string.Equals(response.Status, "Timeout", StringComparison.OrdinalIgnoreCase)
                || string.Equals(response.Status, "JsonParseFailed", StringComparison.OrdinalIgnoreCase))
            {
                return "授权服务不可用，请联系管理员。";
            }

            if (!response.Success && !response.Valid)
            {
                return string.IsNullOrWhiteSpace(response.Message) ? "授权失败" : response.Message;
            }

            return "授权有效";
        }

        private void Publish(LicenseState state)
        {
            // Two copies are made, so the stored state and the handlers' state never share an
            // object.
            CurrentState = CloneState(state);
            StateChanged?.Invoke(CloneState(CurrentState));
        }

        /// <summary>
        /// A saved state is usable only if it was valid, its device id and fingerprint match
        /// case-insensitively, its masked key matches exactly, and it has not expired; a null
        /// expiry counts as not expired. Keys longer than 8 characters are compared by their first
        /// and last four characters only.
        /// </summary>
        private bool IsPersistedStateUsable(LicenseState persisted, LicenseState initial)
        {
            if (!persisted.IsValid || !initial.IsConfigured)
            {
                return false;
            }

            if (!string.Equals(persisted.DeviceId, initial.DeviceId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(persisted.MachineFingerprint, initial.MachineFingerprint, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(persisted.LicenseKeyMasked, initial.LicenseKeyMasked, StringComparison.Ordinal))
            {
                return false;
            }

            return persisted.ExpiresAt == null || persisted.ExpiresAt > DateTimeOffset.Now;
        }

        /// <summary>
        /// Loads the whole store, replaces only its License part and saves it back, so the other
        /// sections are kept. Errors are logged and not thrown.
        /// </summary>
        private async Task PersistCurrentStateAsync(CancellationToken cancellationToken)
        {
            if (_repository == null)
            {
                return;
            }

            try
            {
                var store = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
                store.License = CloneState(CurrentState);
                await _repository.SaveAsync(store, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.Error("Failed to persist license state.", exception);
            }
        }

        /// <summary>
        /// Copies the state field by field. A LicenseState property left out here loses its value
        /// on every Publish and save.
        /// </summary>
        private static LicenseState CloneState(LicenseState state)
        {
            return new LicenseState
            {
                IsConfigured = state.IsConfigured,
                IsValid = state.IsValid,
                Status = state.Status,
                Message = state.Message,
                ServerBaseUrl = state.ServerBaseUrl,
                LicenseKeyMasked = state.LicenseKeyMasked,
                DeviceId = state.DeviceId,
                MachineFingerprint = state.MachineFingerprint,
                ExpiresAt = state.ExpiresAt,
                RemainingDays = state.RemainingDays,
                MaxDevices = state.MaxDevices,
                CurrentDevices = state.CurrentDevices,
                MaxStreamingTasks = state.MaxStreamingTasks,
                CurrentStreamingTasks = state.CurrentStreamingTasks,
                LastVerifyTime = state.LastVerifyTime,
                LastHeartbeatTime = state.LastHeartbeatTime,
                LastError = state.LastError,
                DeviceBound = state.DeviceBound,
                LicenseType = state.LicenseType,
                Plan = state.Plan,
                SignerSessionToken = state.SignerSessionToken,
                SignerSessionExpiresAt = state.SignerSessionExpiresAt,
                SignerAppSecret = state.SignerAppSecret,
                SignerCredentialUpdatedAt = state.SignerCredentialUpdatedAt
            };
        }

        /// <summary>
        /// Keys longer than 8 characters show their first and last four characters, so
        /// "ABCD1234EFGH" becomes "ABCD****EFGH". Keys of 8 or fewer characters become "****", and
        /// a blank key becomes "(empty)".
        /// </summary>
        public static string MaskLicense(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(empty)";
            }

            if (value.Length <= 8)
            {
                return "****";
            }

            return value[..4] + "****" + value[^4..];
        }

        /// <summary>
        /// Only the heartbeat needs releasing, so disposal just stops it.
        /// </summary>
        public void Dispose()
        {
            StopHeartbeat();
        }
    }
}

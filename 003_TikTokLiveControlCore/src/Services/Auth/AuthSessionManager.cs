/*
 * Keeps the client's account session. It holds access and refresh tokens in memory, can persist
 * the refresh token, and publishes AuthState snapshots to listeners. Startup resume, password
 * login, redeeming and authorization checks all go through RefreshAccountStateAsync: it gets a
 * token via GetAccessTokenOrRefreshAsync, queries the profile, license and device, and builds a
 * fresh state. Token rotation happens only in RefreshTokensAsync, one caller at a time. Terminal
 * server codes lead to HandleTerminalAuthFailureAsync, which clears local state with a cleanup
 * kind chosen from the code and then raises AuthorizationRevoked. The heartbeat starts only while
 * the state is both authenticated and authorized.
 */
using System.Net;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.Services.Auth;

/// <summary>
/// Every state change goes through Publish, so CurrentState and StateChanged listeners each receive
/// a clone rather than the stored instance.
/// </summary>
public sealed class AuthSessionManager
{
    /// <summary>
    /// Settings are read through this accessor at each use, so MaxAccounts and
    /// HeartbeatIntervalSeconds reflect the values current at call time.
    /// </summary>
    private readonly Func<AppSettings> _settingsAccessor;
    private readonly AuthApiClient _api;
    private readonly IAuthTokenStore _tokenStore;
    private readonly IAuthLocalStateCleaner _localStateCleaner;
    private readonly Func<AuthDeviceIdentity> _deviceIdentityProvider;
    /// <summary>
    /// Optional. When it is null or throws, GetLocalIdentityDiagnosticsSafe falls back to values
    /// taken from CurrentState.
    /// </summary>
    private readonly Func<AuthLocalIdentityDiagnostics>? _localIdentityDiagnosticsProvider;
    private readonly AuthHeartbeatService _heartbeat;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Single-slot lock taken only by RefreshTokensAsync. A second caller that needs a refresh
    /// waits, then reads the refresh token the first caller already rotated.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);
    private string? _accessToken;
    private string? _refreshToken;
    /// <summary>
    /// A null expiry makes GetAccessTokenOrRefreshAsync reuse the access token for as long as it is
    /// non-blank.
    /// </summary>
    private DateTimeOffset? _accessTokenExpiresAt;
    /// <summary>
    /// Decides whether a rotated refresh token is saved to the store or the store is cleared.
    /// ApplyTokenPair sets it again on every new token pair.
    /// </summary>
    private bool _rememberRefreshToken;

    public event Action<AuthState>? StateChanged;
    /// <summary>
    /// Raised only from HandleTerminalAuthFailureAsync, and only after the local session has been
    /// cleared.
    /// </summary>
    public event Action<AuthState>? AuthorizationRevoked;
    public AuthState CurrentState { get; private set; } = AuthState.LoggedOut();

    public AuthSessionManager(
        Func<AppSettings> settingsAccessor,
        AuthApiClient api,
        IAuthTokenStore tokenStore,
        Func<AuthDeviceIdentity> deviceIdentityProvider,
        AuthHeartbeatService heartbeat,
        IAppLogger logger,
        IAuthLocalStateCleaner? localStateCleaner = null,
        Func<AuthLocalIdentityDiagnostics>? localIdentityDiagnosticsProvider = null)
    {
        _settingsAccessor = settingsAccessor;
        _api = api;
        _tokenStore = tokenStore;
        // When no cleaner is injected, a default one is built over the same token store.
        _localStateCleaner = localStateCleaner ?? new AuthLocalStateCleaner(tokenStore, logger: logger);
        _deviceIdentityProvider = deviceIdentityProvider;
        _localIdentityDiagnosticsProvider = localIdentityDiagnosticsProvider;
        _heartbeat = heartbeat;
        _logger = logger;
        // The returned task is discarded and runs with no cancellation. The default authStage
        // "Heartbeat" labels the diagnostic line it writes.
        _heartbeat.TerminalRejected += result => _ = HandleTerminalAuthFailureAsync(result.Code, result.Message, result.RequestId, CancellationToken.None);
    }

    public LicenseState CreateLicenseStateSnapshot()
    {
        // The account limit comes from settings, not from the server state.
        return CurrentState.ToLicenseState(_settingsAccessor().MaxAccounts);
    }

    /// <summary>
    /// Returns true only when the refresh and the account-state fetch both succeed and the account
    /// is authorized. A non-terminal API error keeps the stored token for a later retry. A terminal
    /// error clears local state. Any other exception publishes a generic logged-out message and
    /// clears nothing.
    /// </summary>
    public async Task<bool> TryResumeAsync(CancellationToken cancellationToken = default)
    {
        var refreshToken = await _tokenStore.LoadRefreshTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            Publish(AuthState.LoggedOut());
            return false;
        }

        // The token came from the store, so remember is set true and the rotated token is written
        // back.
        _rememberRefreshToken = true;
        _refreshToken = refreshToken;
        try
        {
            await LogAuthDiagnosticAsync("StartupRestore", cancellationToken: cancellationToken).ConfigureAwait(false);
            // The refresh always runs here, passing true so the rotated token is persisted.
            await RefreshTokensAsync(true, cancellationToken).ConfigureAwait(false);
            await RefreshAccountStateAsync("StartupRestore", cancellationToken).ConfigureAwait(false);
            // An authenticated but unauthorized account returns false. The state
            // RefreshAccountStateAsync published stays in place, and no heartbeat starts.
            if (CurrentState.IsAuthenticated && CurrentState.IsAuthorized)
            {
                StartHeartbeat();
                return true;
            }
        }
        catch (AuthApiException ex)
        {
            _logger.License($"auto login failed: code={ex.Code}, request_id={ex.RequestId}");
            await LogAuthDiagnosticAsync("StartupRestore", ex.Code, ex.RequestId, cancellationToken: cancellationToken).ConfigureAwait(false);
            // Non-terminal failure: the tokens in memory and in the store are left untouched, and
            // the message says the login state was kept.
            if (!ex.IsTerminal)
            {
                Publish(AuthState.LoggedOut($"{AuthApiClient.ToChineseError(ex.Code, ex.Message)} 已保留登录状态，请检查网络后重试。"));
            }
            else
            {
                // ClearLocalSessionAsync publishes a plain logged-out state. The clone below adds
                // the error code and request id, and a second publish sends them to listeners.
                await ClearLocalSessionAsync(GetLoggedOutMessage(ex.Code, ex.Message), GetCleanupKind(ex.Code), ex.Code, ex.RequestId, cancellationToken).ConfigureAwait(false);
                var loggedOut = CurrentState.Clone();
                loggedOut.ErrorCode = ex.Code;
                loggedOut.RequestId = ex.RequestId;
                loggedOut.Message = GetLoggedOutMessage(ex.Code, ex.Message);
                Publish(loggedOut);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("auto login failed.", ex);
            Publish(AuthState.LoggedOut("自动登录暂时失败，已保留登录状态，请稍后重试。"));
        }

        return false;
    }

    /// <summary>
    /// Uses the last published error code. DEVICE_DISABLED gets only the refresh-token cleanup, and
    /// every other code, including null, gets the full rebind cleanup. A null code is logged with
    /// the reason CUSTOMER_CLEAR_LOCAL_AUTH_STATE.
    /// </summary>
    public async Task ClearLocalAuthStateForCustomerAsync(CancellationToken cancellationToken = default)
    {
        var code = CurrentState.ErrorCode;
        var requestId = CurrentState.RequestId;
        var cleanupKind = string.Equals(code, "DEVICE_DISABLED", StringComparison.OrdinalIgnoreCase)
            ? AuthLocalCleanupKind.RefreshTokenOnly
            : AuthLocalCleanupKind.AllForRebind;
        await ClearLocalSessionAsync("已清除本机登录状态，请重新登录。", cleanupKind, code ?? "CUSTOMER_CLEAR_LOCAL_AUTH_STATE", requestId, cancellationToken).ConfigureAwait(false);
        // The regenerated flag in the log is true exactly when the rebind cleanup ran.
        await LogAuthDiagnosticAsync("CustomerClearLocalAuthState", code, requestId, cleanupKind == AuthLocalCleanupKind.AllForRebind, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the heartbeat and drops every in-memory token before a fresh password login. The stale
    /// error code decides how much local state is wiped. Diagnostics are captured before and after
    /// the wipe so the log can show whether the installation id changed.
    /// </summary>
    private async Task<PasswordLoginPreparation> PreparePasswordLoginAsync(string? staleCode, string? staleRequestId, CancellationToken cancellationToken)
    {
        var before = GetLocalIdentityDiagnosticsSafe();
        _heartbeat.Stop();
        _accessToken = null;
        _refreshToken = null;
        _accessTokenExpiresAt = null;
        _rememberRefreshToken = false;

        // Rebind codes wipe all local auth state before the device identity is read again. In this
        // branch regenerated is reported true regardless of the suffixes.
        if (IsDeviceRebindRequired(staleCode))
        {
            await _localStateCleaner.ClearAllLocalAuthStateAsync(staleCode ?? "PASSWORD_LOGIN_REBIND", staleRequestId, cancellationToken).ConfigureAwait(false);
            Publish(AuthState.LoggedOut("正在准备重新登录..."));
            var identity = _deviceIdentityProvider();
            var after = GetLocalIdentityDiagnosticsSafe();
            return new PasswordLoginPreparation(
                identity,
                true,
                before.InstallationIdSuffix,
                after.InstallationIdSuffix);
        }

        // Other codes clear only the refresh token, with the reason PASSWORD_LOGIN, so the
        // installation identity is expected to persist.
        await _localStateCleaner.ClearRefreshTokenAsync("PASSWORD_LOGIN", staleRequestId, cancellationToken).ConfigureAwait(false);
        Publish(AuthState.LoggedOut("正在准备登录..."));
        var stableIdentity = _deviceIdentityProvider();
        var stableAfter = GetLocalIdentityDiagnosticsSafe();
        // True only if both snapshots report an installation and their suffixes differ. For
        // example, "abc123" before and "def456" after gives true, while a missing installation
        // before gives false.
        var regenerated = before.InstallationExists
            && stableAfter.InstallationExists
            && !string.Equals(before.InstallationIdSuffix, stableAfter.InstallationIdSuffix, StringComparison.Ordinal);

        return new PasswordLoginPreparation(
            stableIdentity,
            regenerated,
            before.InstallationIdSuffix,
            stableAfter.InstallationIdSuffix);
    }

    private async Task CleanupAfterPasswordLoginFailureAsync(AuthApiException ex, CancellationToken cancellationToken)
    {
        // A device-limit refusal clears only the refresh token. Every other code uses the same
        // mapping as the terminal-failure path.
        var cleanupKind = IsDeviceLimitError(ex.Code)
            ? AuthLocalCleanupKind.RefreshTokenOnly
            : GetCleanupKind(ex.Code);
        await ClearLocalSessionAsync(GetLoggedOutMessage(ex.Code, ex.Message), cleanupKind, ex.Code, ex.RequestId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Signs in with email and password. True only when the server reports the account both
    /// authenticated and authorized. An API error clears the local session and is rethrown, so the
    /// caller sees its code (for example EMAIL_NOT_VERIFIED).
    /// </summary>
    public async Task<bool> LoginAsync(string email, string password, bool rememberLogin, CancellationToken cancellationToken = default)
    {
        // The last published error code, for example a device rebind code, picks the preparation
        // path.
        var preparation = await PreparePasswordLoginAsync(CurrentState.ErrorCode, CurrentState.RequestId, cancellationToken).ConfigureAwait(false);
        try
        {
            // The email is trimmed, but the password is sent exactly as typed.
            var response = await _api.LoginAsync(email.Trim(), password, preparation.Identity, cancellationToken).ConfigureAwait(false);
            // With rememberLogin false the store is cleared, so an earlier saved token cannot
            // resume the session at the next start.
            ApplyTokenPair(response, rememberLogin);
            if (rememberLogin)
            {
                await _tokenStore.SaveRefreshTokenAsync(response.RefreshToken, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _tokenStore.ClearAsync(cancellationToken).ConfigureAwait(false);
            }

            await LogAuthDiagnosticAsync("PasswordLogin", installationRegenerated: preparation.InstallationRegenerated, requestIdentity: preparation.Identity, installationBeforeSuffix: preparation.InstallationBeforeSuffix, installationAfterSuffix: preparation.InstallationAfterSuffix, cancellationToken: cancellationToken).ConfigureAwait(false);
            await RefreshAccountStateAsync("PasswordLogin", cancellationToken).ConfigureAwait(false);
            // Called unconditionally, because StartHeartbeat itself returns early when the account
            // is not both authenticated and authorized.
            StartHeartbeat();
            // An unauthorized account returns false here without throwing. Only API errors run the
            // cleanup below.
            return CurrentState.IsAuthenticated && CurrentState.IsAuthorized;
        }
        catch (AuthApiException ex)
        {
            _logger.License($"password login failed: code={ex.Code}, request_id={ex.RequestId}");
            await CleanupAfterPasswordLoginFailureAsync(ex, cancellationToken).ConfigureAwait(false);
            // Non-AuthApiException failures skip this cleanup and propagate, leaving the
            // logged-out state published during preparation.
            throw;
        }
    }

    /// <summary>
    /// This method and the four after it are plain pass-throughs that trim their text inputs (never
    /// the password) and do not touch session state.
    /// </summary>
    public Task<AuthMessageResponse> RegisterAsync(string email, string password, bool acceptTerms, CancellationToken cancellationToken = default)
    {
        return _api.RegisterAsync(email.Trim(), password, acceptTerms, cancellationToken: cancellationToken);
    }

    public Task<AuthMessageResponse> VerifyEmailAsync(string email, string code, CancellationToken cancellationToken = default)
    {
        return _api.VerifyEmailAsync(email.Trim(), code.Trim(), cancellationToken);
    }

    public Task<AuthMessageResponse> ResendVerificationAsync(string email, CancellationToken cancellationToken = default)
    {
        return _api.ResendVerificationAsync(email.Trim(), cancellationToken);
    }

    public Task<AuthMessageResponse> ForgotPasswordAsync(string email, CancellationToken cancellationToken = default)
    {
        return _api.ForgotPasswordAsync(email.Trim(), cancellationToken);
    }

    public Task<AuthMessageResponse> ResetPasswordAsync(string email, string token, string newPassword, CancellationToken cancellationToken = default)
    {
        return _api.ResetPasswordAsync(email.Trim(), token.Trim(), newPassword, cancellationToken);
    }

    /// <summary>
    /// Needs a valid access token. After a successful redeem the account state is fetched again so
    /// a newly activated subscription shows at once. Errors from that fetch propagate to the
    /// caller.
    /// </summary>
    public async Task<AuthMessageResponse> RedeemAsync(string code, CancellationToken cancellationToken = default)
    {
        var accessToken = await GetAccessTokenOrRefreshAsync(cancellationToken).ConfigureAwait(false);
        var response = await _api.RedeemAsync(accessToken, code.Trim(), cancellationToken).ConfigureAwait(false);
        await RefreshAccountStateAsync("AccountCenterRefresh", cancellationToken).ConfigureAwait(false);
        return response;
    }

    public async Task<bool> EnsureAuthorizedAsync(CancellationToken cancellationToken = default)
    {
        return await EnsureAuthorizedAsync("AuthStatus", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The catch clauses are tried in order, so an error that both asks for a refresh and is
    /// terminal takes the refresh path. A non-terminal error thrown by the refresh inside that
    /// handler is not caught by the sibling clauses and reaches the caller.
    /// </summary>
    public async Task<bool> EnsureAuthorizedAsync(string authStage, CancellationToken cancellationToken = default)
    {
        try
        {
            await RefreshAccountStateAsync(authStage, cancellationToken).ConfigureAwait(false);
            return CurrentState.IsAuthenticated && CurrentState.IsAuthorized;
        }
        catch (AuthApiException ex) when (ex.ShouldRefresh)
        {
            // The current remember flag is passed through, so a refresh keeps the session's
            // original persistence choice. A terminal refusal of the refresh ends the session.
            try
            {
                await RefreshTokensAsync(_rememberRefreshToken, cancellationToken).ConfigureAwait(false);
                await RefreshAccountStateAsync(authStage, cancellationToken).ConfigureAwait(false);
                return CurrentState.IsAuthenticated && CurrentState.IsAuthorized;
            }
            catch (AuthApiException refreshEx) when (refreshEx.IsTerminal)
            {
                await HandleTerminalAuthFailureAsync(refreshEx.Code, refreshEx.Message, refreshEx.RequestId, cancellationToken, authStage).ConfigureAwait(false);
                return false;
            }
        }
        catch (AuthApiException ex) when (ex.IsTerminal)
        {
            await HandleTerminalAuthFailureAsync(ex.Code, ex.Message, ex.RequestId, cancellationToken, authStage).ConfigureAwait(false);
            return false;
        }
        catch (AuthApiException ex)
        {
            // A transient API error keeps the current authorization flags and only marks a grace
            // period with the error details.
            var state = CurrentState.Clone();
            state.IsInGracePeriod = true;
            state.Message = AuthApiClient.ToChineseError(ex.Code, ex.Message);
            state.ErrorCode = ex.Code;
            state.RequestId = ex.RequestId;
            Publish(state);
            return false;
        }
    }

    /// <summary>
    /// Gives other services a token, refreshing it first when it is missing or close to expiry.
    /// </summary>
    public Task<string> GetAccessTokenForProtectedApiAsync(CancellationToken cancellationToken = default)
    {
        return GetAccessTokenOrRefreshAsync(cancellationToken);
    }

    /// <summary>
    /// Codes in the session-ending list take the terminal path with the stage AuthStatus. Any other
    /// rejection keeps the session and tokens, marks the account unauthorized with a restricted
    /// status, and leaves the heartbeat running.
    /// </summary>
    public async Task HandleProtectedApiRejectedAsync(string? code, string? message, string? requestId = null, CancellationToken cancellationToken = default)
    {
        if (ShouldClearLocalSessionForProtectedApi(code))
        {
            await HandleTerminalAuthFailureAsync(code, message, requestId, cancellationToken, "AuthStatus").ConfigureAwait(false);
            return;
        }

        var state = CurrentState.Clone();
        state.IsAuthorized = false;
        state.SessionStatus = "受限";
        state.ErrorCode = code;
        state.RequestId = requestId;
        state.Message = AuthApiClient.ToChineseError(code, message);
        state.IsInGracePeriod = false;
        Publish(state);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Prefers the in-memory token and falls back to the stored one, so a session that was
        // resumed but never refreshed can still be revoked on the server.
        var refreshToken = _refreshToken;
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            refreshToken = await _tokenStore.LoadRefreshTokenAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(refreshToken))
        {
            try
            {
                await _api.LogoutAsync(refreshToken, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed server logout is only logged. The local cleanup below runs either way.
                _logger.Error("logout request failed, local token will still be cleared.", ex);
            }
        }

        // Logout removes only the refresh token, with the reason code LOGOUT.
        await ClearLocalSessionAsync("已退出登录", AuthLocalCleanupKind.RefreshTokenOnly, "LOGOUT", null, cancellationToken).ConfigureAwait(false);
    }

    public void StartHeartbeat()
    {
        if (!CurrentState.IsAuthenticated || !CurrentState.IsAuthorized)
        {
            return;
        }

        // The interval is read from settings each time the heartbeat starts. SendHeartbeatAsync is
        // the per-beat callback.
        _heartbeat.Start(_settingsAccessor().HeartbeatIntervalSeconds, SendHeartbeatAsync);
    }

    public void StopHeartbeat()
    {
        _heartbeat.Stop();
    }

    /// <summary>
    /// Produces one beat's result for the heartbeat service. Success resets the failure count and
    /// grace period. A transient error increments the count and enters a grace period. A terminal
    /// error returns Terminal without changing state here, because cleanup runs through
    /// HandleTerminalAuthFailureAsync, which the constructor subscribes to TerminalRejected.
    /// </summary>
    private async Task<AuthHeartbeatResult> SendHeartbeatAsync(CancellationToken cancellationToken)
    {
        try
        {
            var accessToken = await GetAccessTokenOrRefreshAsync(cancellationToken).ConfigureAwait(false);
            // The device identity is read fresh for each beat.
            await _api.HeartbeatAsync(accessToken, _deviceIdentityProvider(), cancellationToken).ConfigureAwait(false);
            var state = CurrentState.Clone();
            state.LastHeartbeatAt = DateTimeOffset.Now;
            state.ConsecutiveHeartbeatFailures = 0;
            state.IsInGracePeriod = false;
            state.SessionStatus = "在线";
            // An unauthorized state keeps its existing explanation instead of the success text.
            state.Message = state.IsAuthorized ? "授权有效" : state.Message;
            Publish(state);
            return new AuthHeartbeatResult { Success = true, Message = "授权有效" };
        }
        catch (AuthApiException ex) when (ex.ShouldRefresh)
        {
            await LogAuthDiagnosticAsync("Heartbeat", ex.Code, ex.RequestId, cancellationToken: cancellationToken).ConfigureAwait(false);
            // After a token refresh this beat still reports failure. The next beat uses the new
            // token. A refused refresh is reported as this beat's result, terminal when its code is.
            try
            {
                await RefreshTokensAsync(_rememberRefreshToken, cancellationToken).ConfigureAwait(false);
            }
            catch (AuthApiException refreshEx)
            {
                return new AuthHeartbeatResult { Success = false, Terminal = refreshEx.IsTerminal, Code = refreshEx.Code, Message = AuthApiClient.ToChineseError(refreshEx.Code, refreshEx.Message), RequestId = refreshEx.RequestId };
            }

            // This branch returns the raw server message, while the other branches translate it.
            return new AuthHeartbeatResult { Success = false, Code = ex.Code, Message = ex.Message, RequestId = ex.RequestId };
        }
        catch (AuthApiException ex) when (ex.IsTerminal)
        {
            await LogAuthDiagnosticAsync("Heartbeat", ex.Code, ex.RequestId, cancellationToken: cancellationToken).ConfigureAwait(false);
            return new AuthHeartbeatResult
            {
                Success = false,
                Terminal = true,
                Code = ex.Code,
                Message = AuthApiClient.ToChineseError(ex.Code, ex.Message),
                RequestId = ex.RequestId
            };
        }
        catch (AuthApiException ex)
        {
            await LogAuthDiagnosticAsync("Heartbeat", ex.Code, ex.RequestId, cancellationToken: cancellationToken).ConfigureAwait(false);
            var state = CurrentState.Clone();
            state.LastHeartbeatAt = DateTimeOffset.Now;
            // Consecutive transient failures count up, 1, 2, 3. A successful beat or a rebuilt
            // state resets the count to 0.
            state.ConsecutiveHeartbeatFailures++;
            state.IsInGracePeriod = true;
            state.SessionStatus = "网络波动";
            state.Message = $"心跳暂时失败：{AuthApiClient.ToChineseError(ex.Code, ex.Message)}";
            state.ErrorCode = ex.Code;
            state.RequestId = ex.RequestId;
            Publish(state);
            return new AuthHeartbeatResult { Success = false, Code = ex.Code, Message = state.Message, RequestId = ex.RequestId };
        }
    }

    /// <summary>
    /// Fetches the profile, then the license status, then the device summary, all with one access
    /// token, and publishes a rebuilt state. Inactive or expired license codes become a no-access
    /// status instead of an error. A missing device record is tolerated. Any other API error is
    /// logged under authStage and rethrown.
    /// </summary>
    private async Task RefreshAccountStateAsync(string authStage, CancellationToken cancellationToken)
    {
        // Declared outside the try so the failure log can include the device when it was already
        // fetched.
        AuthDeviceSummary? device = null;
        try
        {
            var accessToken = await GetAccessTokenOrRefreshAsync(cancellationToken).ConfigureAwait(false);
            var user = await _api.GetMeAsync(accessToken, cancellationToken).ConfigureAwait(false);
            AuthSubscriptionStatus status;
            try
            {
                status = await _api.GetLicenseStatusAsync(accessToken, cancellationToken).ConfigureAwait(false);
            }
            catch (AuthApiException ex) when (IsSubscriptionInactiveError(ex.Code))
            {
                _logger.License($"auth status reported inactive subscription: code={ex.Code}, request_id={ex.RequestId}");
                // Prefers the subscription embedded in the profile, otherwise builds one. Either
                // way access is forced off and a missing reason or status is filled in. For
                // example, SUBSCRIPTION_EXPIRED with no embedded subscription gives the status
                // "expired" with the reason set to the error message.
                status = user.Subscription ?? new AuthSubscriptionStatus
                {
                    SubscriptionStatus = string.Equals(ex.Code, "SUBSCRIPTION_INACTIVE", StringComparison.OrdinalIgnoreCase) ? "inactive" : "expired",
                    HasSoftwareAccess = false,
                    Reason = ex.Message
                };
                status.HasSoftwareAccess = false;
                status.Reason ??= ex.Message;
                if (string.IsNullOrWhiteSpace(status.SubscriptionStatus))
                {
                    status.SubscriptionStatus = string.Equals(ex.Code, "SUBSCRIPTION_INACTIVE", StringComparison.OrdinalIgnoreCase) ? "inactive" : "expired";
                }
            }

            try
            {
                device = await _api.GetDeviceAsync(accessToken, cancellationToken).ConfigureAwait(false);
            }
            catch (AuthApiException ex) when (string.Equals(ex.Code, "NOT_FOUND", StringComparison.OrdinalIgnoreCase))
            {
                _logger.License($"auth device summary unavailable: code={ex.Code}, request_id={ex.RequestId}");
            }

            await LogAuthDiagnosticAsync(authStage, serverDevice: device, cancellationToken: cancellationToken).ConfigureAwait(false);
            Publish(BuildState(user, status, device, status.HasSoftwareAccess ? "授权有效" : "订阅未激活"));
        }
        catch (AuthApiException ex)
        {
            await LogAuthDiagnosticAsync(authStage, ex.Code, ex.RequestId, serverDevice: device, cancellationToken: cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    private async Task<string> GetAccessTokenOrRefreshAsync(CancellationToken cancellationToken)
    {
        // A token is reused while it expires more than 30 seconds from now. For example, one
        // expiring in 20 seconds triggers a refresh. A null expiry never does.
        if (!string.IsNullOrWhiteSpace(_accessToken) && (_accessTokenExpiresAt == null || _accessTokenExpiresAt.Value > DateTimeOffset.UtcNow.AddSeconds(30)))
        {
            return _accessToken;
        }

        await RefreshTokensAsync(_rememberRefreshToken, cancellationToken).ConfigureAwait(false);
        // Raised when no access token is available even after the refresh. The HTTP status is the
        // enum default.
        return _accessToken ?? throw new AuthApiException("AUTH_REQUIRED", "请先登录账号。", null, default(HttpStatusCode));
    }

    /// <summary>
    /// Swaps the refresh token for a new pair while holding the lock. It does not check whether
    /// another caller refreshed while this one waited, so each waiting caller refreshes again with
    /// the rotated token. Throws AUTH_REQUIRED when neither memory nor the store holds a refresh
    /// token.
    /// </summary>
    private async Task RefreshTokensAsync(bool saveRotatedRefreshToken, CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var refreshToken = _refreshToken;
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                refreshToken = await _tokenStore.LoadRefreshTokenAsync(cancellationToken).ConfigureAwait(false);
            }

            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                throw new AuthApiException("AUTH_REQUIRED", "请先登录账号。", null, default(HttpStatusCode));
            }

            AuthTokenPair pair;
            try
            {
                pair = await _api.RefreshAsync(refreshToken, cancellationToken).ConfigureAwait(false);
                // Success is logged before the pair is applied. A failure is logged with its code
                // and rethrown unchanged.
                await LogAuthDiagnosticAsync("Refresh", cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (AuthApiException ex)
            {
                await LogAuthDiagnosticAsync("Refresh", ex.Code, ex.RequestId, cancellationToken: cancellationToken).ConfigureAwait(false);
                throw;
            }

            // The flag becomes the new remember setting, and it decides whether the rotated token
            // is saved or the store is cleared.
            ApplyTokenPair(pair, saveRotatedRefreshToken);
            if (saveRotatedRefreshToken)
            {
                await _tokenStore.SaveRefreshTokenAsync(pair.RefreshToken, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _tokenStore.ClearAsync(cancellationToken).ConfigureAwait(false);
            }

            // Only the refresh time and session status change. Authorization flags are untouched.
            var state = CurrentState.Clone();
            state.LastRefreshAt = DateTimeOffset.Now;
            state.SessionStatus = "已刷新";
            Publish(state);
        }
        finally
        {
            // Released in finally so a failed refresh does not leave later callers blocked.
            _sync.Release();
        }
    }

    private void ApplyTokenPair(AuthTokenPair pair, bool rememberRefreshToken)
    {
        _accessToken = pair.AccessToken;
        _refreshToken = pair.RefreshToken;
        _accessTokenExpiresAt = pair.ExpiresAt;
        // Overwrites all four session fields together so they always describe the same pair.
        _rememberRefreshToken = rememberRefreshToken;
    }

    /// <summary>
    /// Authorization equals the subscription's HasSoftwareAccess. Each device field prefers the
    /// server summary and falls back to the local identity. Grace period and failure count are
    /// reset, while the last refresh and heartbeat times carry over from the current state.
    /// </summary>
    private AuthState BuildState(AuthUserProfile user, AuthSubscriptionStatus subscription, AuthDeviceSummary? device, string message, AuthDeviceIdentity? localIdentity = null)
    {
        // The local identity provider is called even when the server device is present.
        var identity = localIdentity ?? _deviceIdentityProvider();
        return new AuthState
        {
            IsAuthenticated = true,
            IsAuthorized = subscription.HasSoftwareAccess,
            Email = user.Email,
            Username = user.Username ?? string.Empty,
            AccountStatus = FormatAccountStatus(user.Status),
            SubscriptionStatus = subscription.SubscriptionStatus,
            PlanName = string.IsNullOrWhiteSpace(subscription.PlanName) ? "-" : subscription.PlanName,
            ExpiresAt = subscription.ExpiresAt,
            MaxDevices = subscription.MaxDevices,
            MaxStreamingTasks = subscription.MaxStreamingTasks,
            HasSoftwareAccess = subscription.HasSoftwareAccess,
            Reason = subscription.Reason,
            SessionStatus = "在线",
            DeviceId = device?.DeviceId ?? identity.DeviceId,
            InstallationId = device?.InstallationId ?? identity.InstallationId,
            DeviceName = device?.DeviceName ?? identity.DeviceName,
            DeviceStatus = string.IsNullOrWhiteSpace(device?.Status) ? "active" : device.Status,
            ClientVersion = device?.ClientVersion ?? identity.ClientVersion,
            LastStatusRefreshAt = DateTimeOffset.Now,
            LastRefreshAt = CurrentState.LastRefreshAt,
            LastHeartbeatAt = CurrentState.LastHeartbeatAt,
            Message = subscription.HasSoftwareAccess
                ? message
                : GetSubscriptionInactiveMessage(subscription),
            ErrorCode = subscription.HasSoftwareAccess
                ? null
                : GetSubscriptionInactiveCode(subscription),
            IsInGracePeriod = false,
            ConsecutiveHeartbeatFailures = 0
        };
    }

    private static string GetSubscriptionInactiveCode(AuthSubscriptionStatus subscription)
    {
        // Only "inactive" in any case maps to SUBSCRIPTION_INACTIVE. Everything else, null
        // included, maps to SUBSCRIPTION_EXPIRED.
        return string.Equals(subscription.SubscriptionStatus, "inactive", StringComparison.OrdinalIgnoreCase)
            ? "SUBSCRIPTION_INACTIVE"
            : "SUBSCRIPTION_EXPIRED";
    }

    private static string GetSubscriptionInactiveMessage(AuthSubscriptionStatus subscription)
    {
        // A blank reason gets a fixed prompt to redeem a code. Otherwise the reason is translated
        // under the derived inactive code.
        return string.IsNullOrWhiteSpace(subscription.Reason)
            ? "账号未充值，请输入充值码 / CDK 兑换激活后继续使用。"
            : AuthApiClient.ToChineseError(GetSubscriptionInactiveCode(subscription), subscription.Reason);
    }

    /// <summary>
    /// The first state built here only derives the message passed to the cleanup. After cleanup a
    /// fresh clone of the logged-out state gets the code and request id, is published, and is then
    /// sent to AuthorizationRevoked as a separate clone.
    /// </summary>
    private async Task HandleTerminalAuthFailureAsync(string? code, string? message, string? requestId = null, CancellationToken cancellationToken = default, string authStage = "Heartbeat")
    {
        await LogAuthDiagnosticAsync(authStage, code, requestId, cancellationToken: cancellationToken).ConfigureAwait(false);
        var state = CurrentState.Clone();
        state.IsAuthorized = false;
        state.SessionStatus = "已下线";
        state.ErrorCode = code;
        state.RequestId = requestId;
        state.Message = GetLoggedOutMessage(code, message);

        await ClearLocalSessionAsync(state.Message, GetCleanupKind(code), code, requestId, cancellationToken).ConfigureAwait(false);
        state = CurrentState.Clone();
        state.ErrorCode = code;
        state.RequestId = requestId;
        state.Message = GetLoggedOutMessage(code, message);
        Publish(state);
        AuthorizationRevoked?.Invoke(state.Clone());
    }

    private async Task ClearLocalSessionAsync(string message, AuthLocalCleanupKind cleanupKind, string? reasonCode, string? requestId, CancellationToken cancellationToken)
    {
        // The heartbeat stops and memory is cleared before the store is touched. If the cleaner
        // throws, the tokens are already gone but no logged-out state is published.
        _heartbeat.Stop();
        _accessToken = null;
        _refreshToken = null;
        _accessTokenExpiresAt = null;
        _rememberRefreshToken = false;
        // Each kind maps to one cleaner call. A null reason code falls back to a per-kind default.
        switch (cleanupKind)
        {
            case AuthLocalCleanupKind.SessionOnly:
                await _localStateCleaner.ClearSessionOnlyAsync(reasonCode ?? "SESSION_CLEAR", requestId, cancellationToken).ConfigureAwait(false);
                break;
            case AuthLocalCleanupKind.AllForRebind:
                await _localStateCleaner.ClearAllLocalAuthStateAsync(reasonCode ?? "AUTH_REBIND", requestId, cancellationToken).ConfigureAwait(false);
                break;
            default:
                await _localStateCleaner.ClearRefreshTokenAsync(reasonCode ?? "AUTH_CLEAR", requestId, cancellationToken).ConfigureAwait(false);
                break;
        }

        Publish(AuthState.LoggedOut(message));
    }

    /// <summary>
    /// Writes one key=value line for the license log. Ids appear only as their last six characters.
    /// The installation suffix comes from, in order, the after-login suffix, the request identity,
    /// then local diagnostics. server_device_changed is true only when both device suffixes are
    /// known and differ, for example "a1b2c3" against "d4e5f6".
    /// </summary>
    private async Task LogAuthDiagnosticAsync(
        string authStage,
        string? errorCode = null,
        string? requestId = null,
        bool? installationRegenerated = null,
        AuthDeviceIdentity? requestIdentity = null,
        AuthDeviceSummary? serverDevice = null,
        string? installationBeforeSuffix = null,
        string? installationAfterSuffix = null,
        CancellationToken cancellationToken = default)
    {
        var local = GetLocalIdentityDiagnosticsSafe();
        // May read the token store when memory holds no refresh token.
        var refreshTokenPresent = await HasRefreshTokenAsync(cancellationToken).ConfigureAwait(false);
        var requestDeviceSuffix = MaskSuffix(requestIdentity?.DeviceId);
        var requestInstallationSuffix = MaskSuffix(requestIdentity?.InstallationId);
        var serverDeviceSuffix = MaskSuffix(serverDevice?.DeviceId);
        var serverInstallationSuffix = MaskSuffix(serverDevice?.InstallationId);
        var installationSuffix = FirstNonEmpty(installationAfterSuffix, requestInstallationSuffix, local.InstallationIdSuffix);
        var deviceSuffix = FirstNonEmpty(requestDeviceSuffix, local.DeviceIdSuffix);
        var serverDeviceChanged = !string.IsNullOrWhiteSpace(deviceSuffix)
            && !string.IsNullOrWhiteSpace(serverDeviceSuffix)
            && !string.Equals(deviceSuffix, serverDeviceSuffix, StringComparison.Ordinal);

        _logger.License(
            "auth_flow " +
            $"auth_stage={NormalizeLogValue(authStage)} " +
            $"error_code={NormalizeLogValue(errorCode)} " +
            $"request_id={NormalizeLogValue(requestId)} " +
            $"refresh_token_present={FormatBool(refreshTokenPresent)} " +
            $"installation_present={FormatBool(local.InstallationExists || !string.IsNullOrWhiteSpace(requestInstallationSuffix))} " +
            $"installation_suffix={NormalizeLogValue(installationSuffix)} " +
            $"installation_before_suffix={NormalizeLogValue(installationBeforeSuffix)} " +
            $"installation_after_suffix={NormalizeLogValue(installationAfterSuffix)} " +
            $"installation_regenerated={FormatBool(installationRegenerated)} " +
            $"device_id_suffix={NormalizeLogValue(deviceSuffix)} " +
            $"server_device_id_suffix={NormalizeLogValue(serverDeviceSuffix)} " +
            $"server_installation_suffix={NormalizeLogValue(serverInstallationSuffix)} " +
            $"server_device_changed={FormatBool(serverDeviceChanged)}");
    }

    /// <summary>
    /// Store failures are logged and reported as no token, so diagnostics never throw on this path.
    /// </summary>
    private async Task<bool> HasRefreshTokenAsync(CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(_refreshToken))
        {
            return true;
        }

        try
        {
            return !string.IsNullOrWhiteSpace(await _tokenStore.LoadRefreshTokenAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            _logger.Error($"Refresh token diagnostics failed. ExceptionType={ex.GetType().Name}", ex);
            return false;
        }
    }

    /// <summary>
    /// Provider failures are logged and fall back to the installation and device ids in
    /// CurrentState.
    /// </summary>
    private AuthLocalIdentityDiagnostics GetLocalIdentityDiagnosticsSafe()
    {
        if (_localIdentityDiagnosticsProvider is not null)
        {
            try
            {
                return _localIdentityDiagnosticsProvider();
            }
            catch (Exception ex)
            {
                _logger.Error($"Local auth identity diagnostics failed. ExceptionType={ex.GetType().Name}", ex);
            }
        }

        return new AuthLocalIdentityDiagnostics(
            !string.IsNullOrWhiteSpace(CurrentState.InstallationId),
            MaskSuffix(CurrentState.InstallationId),
            MaskSuffix(CurrentState.DeviceId));
    }

    /// <summary>
    /// Returns the first non-blank value, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value!;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Keeps the last six characters, so "1234567890" becomes "567890". Values of six characters or
    /// fewer are returned whole, and blank values become empty.
    /// </summary>
    private static string MaskSuffix(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value!.Length <= 6 ? value : value[^6..];
    }

    /// <summary>
    /// Null means the caller did not supply the value and is logged as "unknown".
    /// </summary>
    private static string FormatBool(bool? value)
    {
        if (value is null)
        {
            return "unknown";
        }

        return value.Value ? "true" : "false";
    }

    private static string NormalizeLogValue(string? value)
    {
        // Blank values are logged as "(none)" so every key always has a value.
        return string.IsNullOrWhiteSpace(value) ? "(none)" : value.Trim();
    }

    /// <summary>
    /// The stored state and the state given to listeners are separate clones of the argument, so
    /// the caller's instance is never kept.
    /// </summary>
    private void Publish(AuthState state)
    {
        CurrentState = state.Clone();
        StateChanged?.Invoke(CurrentState.Clone());
    }

    private static string FormatAccountStatus(string? status)
    {
        // Matching is case-sensitive. An unrecognized non-blank status is shown as is.
        return status switch
        {
            "active" => "正常",
            "disabled" => "已禁用",
            "frozen" => "已冻结",
            _ => string.IsNullOrWhiteSpace(status) ? "未知" : status!
        };
    }

    /// <summary>
    /// Codes that end the session when a protected API rejects a call. The match is case-sensitive,
    /// unlike IsDeviceDisabled.
    /// </summary>
    private static bool ShouldClearLocalSessionForProtectedApi(string? code)
    {
        return code is "AUTH_REQUIRED"
            or "TOKEN_INVALID"
            or "TOKEN_EXPIRED"
            or "SESSION_REVOKED"
            or "SESSION_EXPIRED"
            or "DEVICE_REPLACED"
            or "DEVICE_DISABLED"
            or "DEVICE_MISMATCH"
            or "INVALID_REFRESH_TOKEN"
            or "REFRESH_TOKEN_REVOKED"
            or "REFRESH_TOKEN_EXPIRED"
            or "DEVICE_NOT_BOUND"
            or "ACCOUNT_DISABLED"
            or "DEVICE_REVOKED"
            or "ACCOUNT_FROZEN"
            or "DEVICE_NOT_MATCHED";
    }

    /// <summary>
    /// How much local auth state ClearLocalSessionAsync asks the cleaner to remove.
    /// </summary>
    private enum AuthLocalCleanupKind
    {
        SessionOnly,
        RefreshTokenOnly,
        AllForRebind
    }

    /// <summary>
    /// DEVICE_DISABLED is checked first and keeps the installation. Rebind codes wipe everything.
    /// All other codes, null included, clear only the refresh token.
    /// </summary>
    private static AuthLocalCleanupKind GetCleanupKind(string? code)
    {
        if (IsDeviceDisabled(code))
        {
            return AuthLocalCleanupKind.RefreshTokenOnly;
        }

        if (IsDeviceRebindRequired(code))
        {
            return AuthLocalCleanupKind.AllForRebind;
        }

        return AuthLocalCleanupKind.RefreshTokenOnly;
    }

    /// <summary>
    /// Uses the same order as GetCleanupKind: a fixed text for a disabled device, a fixed text for
    /// a lost binding, otherwise the translated server message.
    /// </summary>
    private static string GetLoggedOutMessage(string? code, string? fallback)
    {
        if (IsDeviceDisabled(code))
        {
            return "当前设备已被管理员禁用，请联系管理员处理。";
        }

        if (IsDeviceRebindRequired(code))
        {
            return "本机绑定已失效，请重新登录。";
        }

        return AuthApiClient.ToChineseError(code, fallback);
    }

    private static bool IsDeviceDisabled(string? code)
    {
        return string.Equals(code, "DEVICE_DISABLED", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDeviceLimitError(string? code)
    {
        return string.Equals(code, "DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSubscriptionInactiveError(string? code)
    {
        // Case-sensitive match, used to turn license errors into a no-access status.
        return code is "SUBSCRIPTION_INACTIVE" or "SUBSCRIPTION_EXPIRED";
    }

    private static bool IsDeviceRebindRequired(string? code)
    {
        // Codes meaning the local binding no longer matches the server, so a full wipe and a new
        // identity are needed before login.
        return code is "DEVICE_NOT_BOUND"
            or "DEVICE_REVOKED"
            or "DEVICE_REPLACED"
            or "DEVICE_MISMATCH"
            or "DEVICE_NOT_MATCHED";
    }

    /// <summary>
    /// Carries the identity used for the login request, plus the installation suffixes from before
    /// and after preparation, for the PasswordLogin diagnostic line.
    /// </summary>
    private sealed record PasswordLoginPreparation(
        AuthDeviceIdentity Identity,
        bool InstallationRegenerated,
        string InstallationBeforeSuffix,
        string InstallationAfterSuffix);
}

using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services.Auth;

namespace TikTokLiveControl.Tests.Core;

public class AuthSessionTests
{
    /// <summary>
    /// The refresh token is "r2" and the access token "a1"; expires_at is null.
    /// </summary>
    private const string Tokens = """{"access_token":"a1","refresh_token":"r2","expires_at":null,"user":{"email":"u@example.test"}}""";
    private const string Me = """{"email":"u@example.test","username":"u","status":"active"}""";
    private const string NoAccess = """{"status":"inactive","has_software_access":false}""";
    private const string Access = """{"status":"active","has_software_access":true,"plan_name":"Pro","max_streaming_tasks":3}""";
    private const string NoDevice = """{"code":"NOT_FOUND","message":"no device"}""";

    private static readonly AuthDeviceIdentity Device = new("dev-1", "inst-1", "fp", "pc", "os", "1.1.142");

    /// <summary>
    /// The 60 s default keeps heartbeats out of short tests. The revocation test passes 1 s.
    /// </summary>
    private static (AuthSessionManager Session, InMemoryAuthTokenStore Store) CreateSession(TestHttpServer server, int heartbeatSeconds = 60)
    {
        var settings = new AppSettings { ServerBaseUrl = server.BaseUrl, HeartbeatIntervalSeconds = heartbeatSeconds };
        var logger = new TestLogger();
        var store = new InMemoryAuthTokenStore();
        var session = new AuthSessionManager(() => settings, new AuthApiClient(() => settings, logger), store, () => Device, new AuthHeartbeatService(logger), logger);
        return (session, store);
    }

    [Fact]
    public async Task Login_accepted_without_software_access_is_authenticated_but_not_authorized()
    {
        // Every other path, /api/v2/device included, answers 404 NOT_FOUND, and login still goes
        // through.
        using var server = new TestHttpServer(request => request.Path switch
        {
            "/api/v2/auth/login" => (200, Tokens),
            "/api/v2/me" => (200, Me),
            "/api/v2/license/status" => (200, NoAccess),
            _ => (404, NoDevice)
        });
        var (session, store) = CreateSession(server);

        // The padded email is sent trimmed, as checked below.
        var authorized = await session.LoginAsync(" u@example.test ", "pw", rememberLogin: true);

        // LoginAsync returns authorization, not authentication. An accepted account with an
        // inactive subscription gives false with SUBSCRIPTION_INACTIVE.
        Assert.False(authorized);
        Assert.True(session.CurrentState.IsAuthenticated);
        Assert.False(session.CurrentState.IsAuthorized);
        Assert.Equal("SUBSCRIPTION_INACTIVE", session.CurrentState.ErrorCode);
        Assert.False(session.CreateLicenseStateSnapshot().IsValid);
        // With rememberLogin the refresh token from the login response is stored.
        Assert.Equal("r2", await store.LoadRefreshTokenAsync());
        Assert.Contains("\"email\":\"u@example.test\"", server.Requests.First().Body);
    }

    [Theory]
    [InlineData("INVALID_CREDENTIALS", "邮箱或密码错误。")]
    [InlineData("EMAIL_NOT_VERIFIED", "邮箱尚未验证，请先完成邮箱验证。")]
    public async Task Rejected_login_reaches_the_caller_with_its_code_and_text(string code, string text)
    {
        // Every request gets 401. The code and request_id must reach the AuthApiException.
        using var server = new TestHttpServer(_ => (401, $$"""{"code":"{{code}}","message":"rejected","request_id":"req-9"}"""));
        var (session, _) = CreateSession(server);

        var ex = await Assert.ThrowsAsync<AuthApiException>(() => session.LoginAsync("u@example.test", "bad", false));

        Assert.Equal(code, ex.Code);
        Assert.Equal("req-9", ex.RequestId);
        Assert.Equal(text, AuthApiClient.ToChineseError(ex.Code, ex.Message));
        Assert.False(session.CurrentState.IsAuthenticated);
    }

    [Theory]
    [InlineData(false, "SESSION_REVOKED")]
    [InlineData(true, "REFRESH_TOKEN_REVOKED")]
    public async Task Saved_session_resumes_and_heartbeat_revocation_logs_out(bool revokedAtRefresh, string code)
    {
        // Flipping revoked changes the server's answers mid-test; until then heartbeats succeed.
        var revoked = false;
        using var server = new TestHttpServer(request => request.Path switch
        {
            "/api/v2/auth/refresh" when revoked => (401, """{"code":"REFRESH_TOKEN_REVOKED","message":"revoked"}"""),
            "/api/v2/auth/refresh" => (200, Tokens),
            "/api/v2/me" => (200, Me),
            "/api/v2/license/status" => (200, Access),
            "/api/v2/auth/heartbeat" when revoked && revokedAtRefresh => (401, """{"code":"TOKEN_EXPIRED","message":"expired"}"""),
            "/api/v2/auth/heartbeat" when revoked => (401, """{"code":"SESSION_REVOKED","message":"revoked"}"""),
            "/api/v2/auth/heartbeat" => (200, "{}"),
            _ => (404, NoDevice)
        });
        var (session, store) = CreateSession(server, heartbeatSeconds: 1);
        // Resuming must send "r1" and store the rotated "r2".
        await store.SaveRefreshTokenAsync("r1");
        var revocation = new TaskCompletionSource<AuthState>();
        // TrySetResult, because the event may fire more than once.
        session.AuthorizationRevoked += state => revocation.TrySetResult(state);

        Assert.True(await session.TryResumeAsync());
        Assert.True(session.CurrentState.IsAuthorized);
        Assert.Equal(3, session.CreateLicenseStateSnapshot().MaxStreamingTasks);
        Assert.Equal("r2", await store.LoadRefreshTokenAsync());
        Assert.Contains(server.Requests, r => r.Path == "/api/v2/auth/refresh" && r.Body.Contains("\"refresh_token\":\"r1\""));

        revoked = true;
        var state = await revocation.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(code, state.ErrorCode);
        Assert.False(session.CurrentState.IsAuthorized);
        Assert.Null(await store.LoadRefreshTokenAsync());
        // Heartbeats carry the access token from the refresh response.
        Assert.Contains(server.Requests, r => r.Path == "/api/v2/auth/heartbeat" && r.Authorization == "Bearer a1");
    }

    [Fact]
    public async Task Status_check_whose_token_refresh_is_revoked_logs_out_instead_of_throwing()
    {
        var expired = false;
        using var server = new TestHttpServer(request => request.Path switch
        {
            "/api/v2/auth/login" => (200, Tokens),
            "/api/v2/auth/refresh" => (401, """{"code":"REFRESH_TOKEN_REVOKED","message":"revoked"}"""),
            "/api/v2/me" when expired => (401, """{"code":"TOKEN_EXPIRED","message":"expired"}"""),
            "/api/v2/me" => (200, Me),
            "/api/v2/license/status" => (200, Access),
            _ => (404, NoDevice)
        });
        var (session, store) = CreateSession(server);
        Assert.True(await session.LoginAsync("u@example.test", "pw", rememberLogin: true));

        expired = true;

        // /me now reports TOKEN_EXPIRED and every refresh is revoked. The check must end logged
        // out with the stored token cleared, rather than throw.
        Assert.False(await session.EnsureAuthorizedAsync());
        Assert.False(session.CurrentState.IsAuthenticated);
        Assert.Equal("REFRESH_TOKEN_REVOKED", session.CurrentState.ErrorCode);
        Assert.Null(await store.LoadRefreshTokenAsync());
    }

    [Fact]
    public async Task Resume_without_a_stored_token_stays_logged_out_and_network_failure_keeps_the_token()
    {
        using var server = new TestHttpServer(_ => (200, "{}"));
        var (session, store) = CreateSession(server);
        Assert.False(await session.TryResumeAsync());
        // With no stored token, resuming sends no request at all.
        Assert.Empty(server.Requests);

        // FreePort gives a port with nothing listening, so the connection fails. This network
        // failure must keep the stored token.
        var closed = new AppSettings { ServerBaseUrl = $"http://127.0.0.1:{TestHttpServer.FreePort()}" };
        var logger = new TestLogger();
        var offline = new AuthSessionManager(() => closed, new AuthApiClient(() => closed, logger), store, () => Device, new AuthHeartbeatService(logger), logger);
        await store.SaveRefreshTokenAsync("keep");

        Assert.False(await offline.TryResumeAsync());
        Assert.Equal("keep", await store.LoadRefreshTokenAsync());
        Assert.Contains("已保留登录状态", offline.CurrentState.Message);
    }

    [Fact]
    public async Task Account_requests_reach_the_server_and_return_its_message_or_error()
    {
        using var server = new TestHttpServer(request => request.Path switch
        {
            "/api/v2/auth/register" when request.Body.Contains("taken@") => (409, """{"code":"CONFLICT","message":"exists"}"""),
            "/api/v2/auth/login" => (200, Tokens),
            "/api/v2/me" => (200, Me),
            "/api/v2/license/status" => (200, NoAccess),
            "/api/v2/device" => (404, NoDevice),
            _ => (200, $$"""{"message":"ok {{request.Path}}"}""")
        });
        var (session, _) = CreateSession(server);

        Assert.Equal("ok /api/v2/auth/register", (await session.RegisterAsync("new@example.test", "pw", true)).Message);
        // The padded code is sent trimmed as "123456".
        Assert.Equal("ok /api/v2/auth/verify-email", (await session.VerifyEmailAsync("new@example.test", " 123456 ")).Message);
        Assert.Equal("ok /api/v2/auth/resend-verification", (await session.ResendVerificationAsync("new@example.test")).Message);
        Assert.Equal("ok /api/v2/auth/forgot-password", (await session.ForgotPasswordAsync("new@example.test")).Message);
        Assert.Equal("ok /api/v2/auth/reset-password", (await session.ResetPasswordAsync("new@example.test", "tok", "pw2")).Message);
        var conflict = await Assert.ThrowsAsync<AuthApiException>(() => session.RegisterAsync("taken@example.test", "pw", true));
        Assert.Equal("该邮箱已注册。", AuthApiClient.ToChineseError(conflict.Code, conflict.Message));
        Assert.Contains(server.Requests, r => r.Path == "/api/v2/auth/verify-email" && r.Body.Contains("\"code\":\"123456\""));

        // Redeem needs the bearer token "a1" from this login. The padded code is sent trimmed.
        await session.LoginAsync("u@example.test", "pw", false);
        Assert.Equal("ok /api/v2/redeem", (await session.RedeemAsync(" CDK-1 ")).Message);
        Assert.Contains(server.Requests, r => r.Path == "/api/v2/redeem" && r.Authorization == "Bearer a1" && r.Body.Contains("\"code\":\"CDK-1\""));
    }
}

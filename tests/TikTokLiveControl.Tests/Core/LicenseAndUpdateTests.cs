using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Infrastructure;

namespace TikTokLiveControl.Tests.Core;

/// <summary>
/// The AppFiles collection keeps these tests from running in parallel with others in it.
/// </summary>
[Collection("AppFiles")]
public class LicenseAndUpdateTests : AppFilesTest
{
    /// <summary>
    /// Set by CreateLicense, so a test can read back what VerifyAsync persisted.
    /// </summary>
    private AppDataRepository? _repository;

    private LicenseService CreateLicense(string serverBaseUrl)
    {
        var logger = new TestLogger();
        var settings = new AppSettingsService(logger);
        settings.Settings.ServerBaseUrl = serverBaseUrl;
        settings.Settings.LicenseKey = "ABCD-1234-EFGH-5678";
        _repository = new AppDataRepository(settings, logger);
        return new LicenseService(settings, new DeviceFingerprintService(), logger, _repository);
    }

    [Fact]
    public async Task Refusing_licence_server_leaves_the_licence_invalid()
    {
        // The keyset request gets an empty object and every other request gets the 403 refusal.
        using var server = new TestHttpServer(request => request.Path == "/api/license/keyset"
            ? (200, "{}")
            : (403, """{"success":false,"valid":false,"status":"LicenseInvalid","message":"授权码无效"}"""));
        // Even with a trailing slash on the base URL, the request must reach exactly
        // /api/license/verify.
        var license = CreateLicense(server.BaseUrl + "/");

        var state = await license.VerifyAsync();

        Assert.False(state.IsValid);
        Assert.Equal("LicenseInvalid", state.Status);
        Assert.Equal("授权码无效", state.Message);
        var verify = server.Requests.Single(r => r.Path == "/api/license/verify");
        Assert.Contains("\"license_key\":\"ABCD-1234-EFGH-5678\"", verify.Body);
        // A fresh DeviceFingerprintService must give the same device_id that was sent.
        Assert.Contains("\"device_id\":\"" + new DeviceFingerprintService().GetDeviceIdentity().DeviceId + "\"", verify.Body);
        var saved = (await _repository!.LoadAsync()).License;
        Assert.False(saved.IsValid);
        Assert.Equal("LicenseInvalid", saved.Status);
        Assert.False((await license.LoadPersistedStateAsync()).IsValid);
    }

    [Fact]
    public async Task Unreachable_licence_server_reports_network_error_without_throwing()
    {
        var license = CreateLicense($"http://127.0.0.1:{TestHttpServer.FreePort()}");

        var state = await license.VerifyAsync();

        Assert.False(state.IsValid);
        Assert.Equal("NetworkError", state.Status);
        Assert.Equal("授权服务不可用，请联系管理员。", state.Message);
    }

    [Fact]
    public async Task Licence_without_server_or_key_is_not_configured()
    {
        // A base URL that is not a URL gives NotConfigured, not a network error, even though a key
        // is set.
        var state = await CreateLicense("not a url").VerifyAsync();

        Assert.False(state.IsConfigured);
        Assert.Equal("NotConfigured", state.Status);
    }

    /// <summary>
    /// A minimum above this build forces the update, and a newer latest only offers it. The third
    /// case expects None for latest 1.1.142, so this build is not older than that.
    /// </summary>
    [Theory]
    [InlineData("""{"latest_version":"1.3.0","minimum_version":"1.2.0","download_url":"https://example.test/d"}""", ClientUpdateKind.Required, false)]
    [InlineData("""{"latest_version":"1.3.0","minimum_version":"1.0.0"}""", ClientUpdateKind.Optional, true)]
    [InlineData("""{"latest_version":"1.1.142"}""", ClientUpdateKind.None, true)]
    public async Task Update_check_compares_the_manifest_with_this_build(string manifest, ClientUpdateKind kind, bool canContinue)
    {
        using var server = new TestHttpServer(_ => (200, manifest));
        var settings = new AppSettings { VersionCheckUrl = server.BaseUrl + "/version.json" };

        var result = await new ClientUpdateService(() => settings, new TestLogger()).CheckAsync();

        Assert.Equal(kind, result.Kind);
        Assert.Equal(!canContinue, result.IsForceUpdate);
        Assert.Equal(canContinue, result.CanContinue);
    }

    [Fact]
    public async Task Unreachable_update_server_lets_the_user_continue()
    {
        var settings = new AppSettings { VersionCheckUrl = $"http://127.0.0.1:{TestHttpServer.FreePort()}/version.json" };

        var result = await new ClientUpdateService(() => settings, new TestLogger()).CheckAsync();

        Assert.Equal(ClientUpdateKind.Unavailable, result.Kind);
        Assert.True(result.CanContinue);
        // A plain http download URL is refused.
        Assert.False(ClientUpdateService.IsSafeBrowserUrl("http://example.test/download"));
    }
}

using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure;
using TikTokLiveControl.Infrastructure.LegacyCompat;

namespace TikTokLiveControl.Tests.Infrastructure;

[Collection("AppFiles")]
public class StreamKeyTests : AppFilesTest
{
    private readonly TestLogger _logger = new();

    /// <summary>
    /// Rejected inputs are the reserved "login" path, an all-digit value, the placeholder used
    /// below as the account username, and a single character.
    /// </summary>
    [Theory]
    [InlineData("https://www.tiktok.com/@host.live_01/live?lang=en", "host.live_01")]
    [InlineData("@streamer", "streamer")]
    [InlineData("https://www.tiktok.com/@login", "")]
    [InlineData("12345678901", "")]
    [InlineData("未登录", "")]
    [InlineData("a", "")]
    public void Usernames_are_extracted_by_the_page_script_rules(string value, string expected)
    {
        var resolver = new TikTokLiveUrlResolver();

        Assert.Equal(expected, resolver.ExtractUsername(value));
        Assert.Equal(expected.Length > 0, resolver.IsUsableUsername(value));
        // A usable value wins. Otherwise the third argument is used with its "@" removed, and the
        // account's placeholder username is never chosen.
        Assert.Equal(expected.Length > 0 ? expected : "fallback", resolver.ResolveUsername(new AccountModel { Username = "未登录" }, value, "@fallback"));
    }

    [Fact]
    public async Task Navigation_plan_targets_the_account_live_page_and_needs_a_username()
    {
        var navigation = new StreamKeyNavigationService(_logger);
        var catalog = await navigation.LoadCatalogAsync();
        // Loading the catalog the first time writes the default file.
        Assert.True(File.Exists(Path.Combine(Root, "config", "stream-key-navigation.json")));

        var plan = navigation.BuildPlan(new AccountModel { Username = "@host" }, "https://www.tiktok.com/foryou", catalog.Candidates);
        var missing = navigation.BuildPlan(new AccountModel(), "https://www.tiktok.com/foryou", catalog.Candidates);
        // The page is already the account's live page, and its query string is ignored for this
        // check.
        var already = navigation.BuildPlan(new AccountModel { Username = "host" }, "https://www.tiktok.com/@host/live?x=1", catalog.Candidates);

        Assert.Equal("https://www.tiktok.com/@host/live", plan.TargetUrl);
        Assert.True(plan.NavigationRequired);
        // Without a username there is no target URL and the plan names the missing detail.
        Assert.Equal("MissingUsername", missing.MissingLegacyDetail);
        Assert.Equal(string.Empty, missing.TargetUrl);
        Assert.False(already.NavigationRequired);
        // The login page counts as an intermediate stop and is blocked.
        Assert.True(navigation.IsBlockedIntermediateUrl("https://www.tiktok.com/login?redirect=live"));
        Assert.False(navigation.IsBlockedIntermediateUrl(plan.TargetUrl));
    }

    [Fact]
    public async Task Did_refresh_fetches_the_push_url_and_the_key_is_saved_on_the_account()
    {
        // The fake provider answers only for the bound DID and returns 404 with a message
        // otherwise.
        using var provider = new TestHttpServer(request => request.Body.Contains("\"did\":\"123456789012345\"")
            ? (200, """{"push_url":"rtmp://push.example.test/live/stream-abc?sign=1","room_id":"7300000000001"}""")
            : (404, """{"message":"unknown did"}"""));
        using var app = await TaskTestApp.StartAsync();
        var account = await app.Accounts.AddAsync("主号");
        var did = new LegacyDidStreamKeyProvider(_logger);
        // Before any binding exists, the refresh fails at once.
        Assert.Contains("no configured DID", (await did.TryRefreshAsync(account, null)).Message);
        var binding = await did.LoadEditableAccountBindingAsync(account);
        binding.DeviceId = "123456789012345";
        await did.SaveAccountBindingAsync(binding);
        var catalog = await did.LoadCatalogAsync();
        catalog.Endpoints.Add(new StreamKeyDidEndpoint { Name = "local", Url = provider.BaseUrl + "/did" });
        await did.SaveCatalogAsync(catalog);

        var result = await did.TryRefreshAsync(account, new WebViewSessionInfo { CookieHeader = "sessionid=s1" });
        await app.Manager.UpdateAccountStreamInfoAsync(account.Id, new LegacyStreamInfo { RtmpUrl = result.Info.RtmpUrl, StreamKey = result.Info.StreamKey, RoomId = result.Info.RoomId });

        Assert.True(result.Success, result.Message);
        Assert.True(result.Info.CanStartStreaming);
        Assert.Equal("rtmp://push.example.test/live", result.Info.RtmpUrl);
        Assert.Equal("stream-abc?sign=1", result.Info.StreamKey);
        Assert.Equal("DidProvider", result.Info.SourceMethod);
        // The WebView cookie header is forwarded in the request body.
        Assert.Contains("\"cookie\":\"sessionid=s1\"", provider.Requests.Single().Body);
        var saved = (await app.Repository.LoadAsync()).Accounts.Single().RtmpInfo;
        Assert.Equal("stream-abc?sign=1", saved.StreamKey);
        Assert.Equal("7300000000001", saved.RoomId);
        Assert.True(await did.HasEnabledAccountBindingAsync(account));
        Assert.Contains("已启用", await did.DescribeAccountBindingAsync(account));
    }

    [Fact]
    public async Task Did_refresh_reports_a_disabled_binding_and_the_provider_error()
    {
        using var provider = new TestHttpServer(_ => (404, """{"message":"unknown did"}"""));
        var account = new AccountModel { Id = "acc-1" };
        var did = new LegacyDidStreamKeyProvider(_logger);
        // A disabled binding makes the refresh fail without any HTTP request.
        await did.SaveAccountBindingAsync(new StreamKeyDidAccount { AccountId = "acc-1", DeviceId = "999999999999999", Enabled = false });
        var catalog = await did.LoadCatalogAsync();
        catalog.Endpoints.Add(new StreamKeyDidEndpoint { Name = "local", Url = provider.BaseUrl + "/did" });
        await did.SaveCatalogAsync(catalog);

        var disabled = await did.TryRefreshAsync(account, null);
        Assert.Empty(provider.Requests);
        // Saving again without Enabled = false lets the call reach the provider.
        await did.SaveAccountBindingAsync(new StreamKeyDidAccount { AccountId = "acc-1", DeviceId = "999999999999999" });
        var refused = await did.TryRefreshAsync(account, null);

        Assert.False(disabled.Success);
        Assert.Contains("disabled", disabled.Message);
        Assert.False(refused.Success);
        // The provider's "message" field is appended to the failure text.
        Assert.Contains("DID provider local returned no valid push_url: unknown did", refused.Message);
    }

    [Fact]
    public async Task Page_snapshot_with_a_pull_url_first_saves_the_push_url_as_the_account_stream_key()
    {
        using var app = await TaskTestApp.StartAsync();
        var account = await app.Accounts.AddAsync("主号");
        // The snapshot carries a pull URL before the push URL, and only the push URL may become
        // the stream key. The state JSON is escaped twice because it sits inside a string.
        var snapshot = """{"href":"https://www.tiktok.com/@host/live","script":"var n = /\\d+/;","globals":{"SIGI_STATE":"{\"LiveRoom\":{\"room_id\":\"7311111111111\",\"rtmp_pull_url\":\"rtmp:\\/\\/pull.example.test\\/stage\\/pull-1\",\"push_url\":\"rtmp:\\/\\/push.example.test\\/stage\\/key-123?t=9\"}}"}}""";
        var service = new StreamKeyService(app.Repository, new TikTokApiProxyClient(_logger), _logger);

        var result = await service.RefreshByWebViewAsync(account, null, snapshot, "https://www.tiktok.com/@host/live");
        // Page text without any stream data gives a failure rather than an empty key.
        var nothing = await service.RefreshByWebViewAsync(account, null, """{"bodyText":"Go LIVE"}""", "https://www.tiktok.com/@host/live");

        Assert.True(result.Success, result.Message);
        var saved = (await app.Repository.LoadAsync()).Accounts.Single();
        Assert.Equal("rtmp://push.example.test/stage", saved.RtmpInfo.RtmpUrl);
        Assert.Equal("key-123?t=9", saved.RtmpInfo.StreamKey);
        Assert.Equal("7311111111111", saved.RtmpInfo.RoomId);
        Assert.Equal("推流码已获取", saved.StreamStatus);
        Assert.False(nothing.Success);
    }
}

using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure;
using TikTokLiveControl.Infrastructure.Auth;

namespace TikTokLiveControl.Tests.Infrastructure;

[Collection("AppFiles")]
public class StorageTests : AppFilesTest
{
    private readonly TestLogger _logger = new();

    [Fact]
    public async Task Settings_start_from_defaults_and_survive_save_and_reload()
    {
        var settings = new AppSettingsService(_logger);

        var loaded = await settings.LoadAsync();

        // The first load writes the default settings file.
        Assert.Equal(60, loaded.HeartbeatIntervalSeconds);
        Assert.True(File.Exists(Path.Combine(Root, "config", "appsettings.json")));

        loaded.ServerBaseUrl = "http://127.0.0.1:5050";
        loaded.MaxAccounts = 4;
        await settings.SaveAsync(loaded);
        var reloaded = await new AppSettingsService(_logger).LoadAsync();

        Assert.Equal("http://127.0.0.1:5050", reloaded.ServerBaseUrl);
        Assert.Equal(4, reloaded.MaxAccounts);
    }

    [Fact]
    public async Task Corrupt_settings_file_gives_defaults_and_is_left_for_the_user()
    {
        var path = Path.Combine(Root, "config", "appsettings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Truncated JSON gives the defaults, such as MaxAccounts 10. The file is left unchanged
        // and an error is logged.
        File.WriteAllText(path, "{ \"MaxAccounts\": ");

        var loaded = await new AppSettingsService(_logger).LoadAsync();

        Assert.Equal(10, loaded.MaxAccounts);
        Assert.Equal("{ \"MaxAccounts\": ", File.ReadAllText(path));
        Assert.Contains(_logger.Lines, line => line.StartsWith("ERROR Settings file is unreadable"));
    }

    [Fact]
    public async Task Data_store_is_saved_and_loaded_as_a_new_object_each_time()
    {
        var settings = new AppSettingsService(_logger);
        // A relative DatabasePath resolves under the application root.
        settings.Settings.DatabasePath = "data/store.json";
        var repository = new AppDataRepository(settings, _logger);
        // With no data file the store starts empty.
        Assert.Empty((await repository.LoadAsync()).Accounts);

        var store = await repository.LoadAsync();
        store.Accounts.Add(new AccountModel { Id = "a1", Username = "host" });
        store.License.Status = "LicenseInvalid";
        await repository.SaveAsync(store);

        var first = await repository.LoadAsync();
        var second = await repository.LoadAsync();
        Assert.Equal("host", Assert.Single(first.Accounts).Username);
        Assert.Equal("LicenseInvalid", first.License.Status);
        // Each load returns a new object, so callers cannot share or mutate a cached store.
        Assert.NotSame(first, second);
        Assert.True(File.Exists(Path.Combine(Root, "data", "store.json")));
    }

    [Fact]
    public async Task Concurrent_account_and_proxy_saves_keep_every_change()
    {
        var settings = new AppSettingsService(_logger);
        var repository = new AppDataRepository(settings, _logger);
        var accounts = new AccountService(repository, settings);
        var proxies = new ProxyService(repository, _logger);
        var first = await accounts.AddAsync("主号");

        // This runs 10 account adds and 10 proxy saves at once. Each is a load, modify and save on
        // the same store, so unless they are serialized an update is lost; 1 + 10 = 11 accounts
        // are expected.
        await Task.WhenAll(Enumerable.Range(0, 10).SelectMany(i => new Task[]
        {
            Task.Run(() => accounts.AddAsync("账号" + i)),
            Task.Run(() => proxies.SaveAsync(new ProxyProfileModel { AccountId = first.Id, Host = "127.0.0.1", Port = 1080 }))
        }));

        var store = await repository.LoadAsync();
        Assert.Equal(11, store.Accounts.Count);
        Assert.Equal(1080, store.Accounts.Single(account => account.Id == first.Id).ProxyProfile.Port);
    }

    [Fact]
    public async Task Broken_data_file_is_copied_aside_before_an_empty_store_is_used()
    {
        var settings = new AppSettingsService(_logger);
        var path = Path.Combine(Root, "data", "app-data.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // With no DatabasePath set the data file is data/app-data.json. A broken file must be
        // copied to exactly one app-data.json.broken-* before an empty store is used.
        File.WriteAllText(path, "[not json");

        var store = await new AppDataRepository(settings, _logger).LoadAsync();

        Assert.Empty(store.Accounts);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "app-data.json.broken-*"));
    }

    [Fact]
    public async Task Token_store_returns_null_for_a_missing_or_unreadable_file()
    {
        var store = new DpapiTokenStore(_logger);
        Assert.Null(await store.LoadRefreshTokenAsync());

        var path = Path.Combine(Root, "data", "auth", "refresh-token.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Three raw bytes cannot be unprotected, so the load returns null instead of throwing.
        File.WriteAllBytes(path, [1, 2, 3]);

        Assert.Null(await store.LoadRefreshTokenAsync());
        await store.ClearAsync();
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task Installation_id_is_kept_until_a_rebind_clears_it()
    {
        var identity = new DeviceIdentityProvider(new TikTokLiveControl.Core.Services.DeviceFingerprintService(), _logger);
        identity.EnsureInstallationId();
        var first = identity.GetDeviceIdentity();
        Assert.Equal(first.InstallationId, identity.GetDeviceIdentity().InstallationId);
        Assert.True(identity.GetLocalIdentityDiagnostics().InstallationExists);

        // A rebind removes only the installation id, and the next read creates a new one. DeviceId
        // stays the same.
        await identity.ClearInstallationForRebindAsync();

        Assert.False(identity.GetLocalIdentityDiagnostics().InstallationExists);
        Assert.NotEqual(first.InstallationId, identity.GetDeviceIdentity().InstallationId);
        Assert.Equal(first.DeviceId, identity.GetDeviceIdentity().DeviceId);
    }

    [Fact]
    public void Logger_writes_each_level_to_its_file()
    {
        var logger = new AppLogger();
        logger.Info("started");
        logger.Error("failed", new InvalidOperationException("boom"));
        logger.License("verify");

        Assert.Contains("[INFO] started", File.ReadAllText(Path.Combine(Root, "logs", "app.log")));
        var error = File.ReadAllText(Path.Combine(Root, "logs", "error.log"));
        // Error lines start with the local time to milliseconds, then the UTC offset and then the
        // level.
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} [+-]\d{2}:\d{2} \[ERROR\] failed", error);
        Assert.Contains("boom", error);
        Assert.Contains("[LICENSE] verify", File.ReadAllText(Path.Combine(Root, "logs", "license.log")));
    }
}

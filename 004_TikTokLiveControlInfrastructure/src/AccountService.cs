using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Adds, edits and removes the TikTok accounts kept in the data store.
/// </summary>
public sealed class AccountService
{
    private readonly IAppDataRepository _repository;
    private readonly IAppSettingsService _settings;

    public AccountService(IAppDataRepository repository, IAppSettingsService settings)
    {
        _repository = repository;
        _settings = settings;
    }

    public async Task<AccountModel> AddAsync(string remark)
    {
        var account = new AccountModel { Remark = remark?.Trim() ?? string.Empty, DisplayName = string.IsNullOrWhiteSpace(remark) ? "账号" : remark.Trim() };
        account.EnsureDefaults(_settings.Settings.WebViewUserDataPath, _settings.Settings.ShopEntryUrl);
        await _repository.UpdateAsync(store => store.Accounts.Add(account)).ConfigureAwait(false);
        return account;
    }

    /// <summary>
    /// Removes the account with its saved stream and proxy profiles; its id is remembered as
    /// deleted. The caller deletes the account's tasks first.
    /// </summary>
    public Task DeleteAsync(string accountId) => _repository.UpdateAsync(store =>
    {
        store.Accounts.RemoveAll(account => SameId(account.Id, accountId));
        store.RtmpProfiles.RemoveAll(profile => SameId(profile.AccountId, accountId));
        store.ProxyProfiles.RemoveAll(profile => SameId(profile.AccountId, accountId));
        if (!store.DeletedAccountIds.Any(id => SameId(id, accountId)))
        {
            store.DeletedAccountIds.Add(accountId);
        }
    });

    public Task MarkOpenedAsync(string accountId) => UpdateAsync(accountId, account =>
    {
        account.Status = "已打开";
        account.LastOpenedAt = DateTimeOffset.Now;
    });

    /// <summary>
    /// A blank remark falls back to the account's normalized display name, as the caller mirrors.
    /// </summary>
    public Task UpdateRemarkAsync(string accountId, string remark) => UpdateAsync(accountId, account =>
    {
        account.Remark = AccountModel.NormalizeRemark(remark, account.Username);
        account.DisplayName = string.IsNullOrWhiteSpace(account.Remark)
            ? AccountModel.NormalizeDisplayName(account.DisplayName, account.Username)
            : account.Remark;
    });

    /// <summary>
    /// Stores what the browser found of the account's TikTok login and returns the resulting
    /// status. Blank session values leave the stored ones in place.
    /// </summary>
    public async Task<AccountLoginStateSnapshot> UpdateLoginStateAsync(
        string accountId,
        bool isBrowserOpened,
        bool hasCookies,
        bool hasSession,
        bool isVerifiedLoggedIn,
        string username,
        string? tikTokSessionId,
        string? tikTokTargetIdc,
        string? tikTokCookies,
        string? csrfToken,
        string? userAgent)
    {
        var snapshot = new AccountLoginStateSnapshot
        {
            HasCookies = hasCookies,
            HasSession = hasSession,
            BrowserOpened = isBrowserOpened,
            LooksLikeAccountPage = isVerifiedLoggedIn,
            HasTikTokCookieHeader = !string.IsNullOrWhiteSpace(tikTokCookies),
            HasTikTokCsrfToken = !string.IsNullOrWhiteSpace(csrfToken),
            HasTikTokUserAgent = !string.IsNullOrWhiteSpace(userAgent)
        };
        await UpdateAsync(accountId, account =>
        {
            var now = DateTimeOffset.Now;
            if (!string.IsNullOrWhiteSpace(username))
            {
                account.Username = AccountModel.NormalizeUsername(username);
            }

            if (!string.IsNullOrWhiteSpace(tikTokSessionId))
            {
                account.TikTokSessionId = tikTokSessionId;
                account.TikTokTargetIdc = tikTokTargetIdc ?? account.TikTokTargetIdc;
                account.TikTokSessionSyncedAt = now;
            }

            if (!string.IsNullOrWhiteSpace(tikTokCookies))
            {
                account.TikTokCookieHeader = tikTokCookies;
                account.TikTokCookieSyncedAt = now;
            }

            account.TikTokCsrfToken = string.IsNullOrWhiteSpace(csrfToken) ? account.TikTokCsrfToken : csrfToken;
            account.TikTokUserAgent = string.IsNullOrWhiteSpace(userAgent) ? account.TikTokUserAgent : userAgent;
            var loggedIn = hasSession && (hasCookies || isVerifiedLoggedIn);
            account.Status = loggedIn ? "已检测到登录态" : isBrowserOpened ? "已打开账号页" : "未登录";
            account.LastLoginTime = loggedIn ? now : account.LastLoginTime;
            account.DisplayName = AccountModel.NormalizeDisplayName(account.DisplayName, account.Username);
            account.Remark = AccountModel.NormalizeRemark(account.Remark, account.Username);
            snapshot.StatusText = account.Status;
            snapshot.Username = account.Username;
            snapshot.DisplayName = account.DisplayName;
            snapshot.Remark = account.Remark;
            snapshot.LastLoginTime = account.LastLoginTime;
        }).ConfigureAwait(false);
        return snapshot;
    }

    private Task UpdateAsync(string accountId, Action<AccountModel> update) => _repository.UpdateAsync(store =>
        update(store.Accounts.FirstOrDefault(item => SameId(item.Id, accountId))
            ?? throw new InvalidOperationException($"账号不存在：{accountId}")));

    internal static bool SameId(string? left, string? right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}

public sealed class AccountRepository
{
    private readonly IAppDataRepository _repository;

    public AccountRepository(IAppDataRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<AccountModel>> GetAllAsync()
    {
        return (await _repository.LoadAsync().ConfigureAwait(false)).Accounts;
    }
}

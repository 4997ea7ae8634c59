using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Each account's proxy profile.
/// </summary>
public sealed class ProxyService
{
    private readonly IAppDataRepository _repository;
    private readonly IAppLogger _logger;

    public ProxyService(IAppDataRepository repository, IAppLogger logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public async Task<ProxyProfileModel> LoadForAccountAsync(string accountId)
    {
        var store = await _repository.LoadAsync().ConfigureAwait(false);
        // Returns a new empty profile for the id, never null, when the account is unknown or has
        // no profile. Nothing is saved here.
        return store.Accounts.FirstOrDefault(account => AccountService.SameId(account.Id, accountId))?.ProxyProfile
            ?? new ProxyProfileModel { AccountId = accountId };
    }

    public async Task SaveAsync(ProxyProfileModel profile)
    {
        await _repository.UpdateAsync(store =>
        {
            // Removing and then adding keeps one profile per id, matched by SameId. The profile is
            // stored even when no account matches.
            store.ProxyProfiles.RemoveAll(item => AccountService.SameId(item.AccountId, profile.AccountId));
            store.ProxyProfiles.Add(profile);
            var account = store.Accounts.FirstOrDefault(item => AccountService.SameId(item.Id, profile.AccountId));
            if (account is not null)
            {
                account.ProxyProfile = profile;
                account.ProxyName = profile.DisplayStatus;
            }
        }).ConfigureAwait(false);
        _logger.Info($"Proxy profile saved. AccountId={profile.AccountId} Status={profile.DisplayStatus}");
    }
}

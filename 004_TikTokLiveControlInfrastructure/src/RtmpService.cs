using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Each account's RTMP push URL and key, and the global one used without an account.
/// </summary>
public sealed class RtmpService
{
    private readonly IAppDataRepository _repository;

    public RtmpService(IAppDataRepository repository)
    {
        _repository = repository;
    }

    public async Task<RtmpInfoModel> LoadAsync()
    {
        return (await _repository.LoadAsync().ConfigureAwait(false)).RtmpInfo;
    }

    public async Task<RtmpInfoModel> LoadForAccountAsync(string accountId)
    {
        var store = await _repository.LoadAsync().ConfigureAwait(false);
        return store.Accounts.FirstOrDefault(account => AccountService.SameId(account.Id, accountId))?.RtmpInfo
            ?? store.RtmpProfiles.FirstOrDefault(profile => AccountService.SameId(profile.AccountId, accountId))
            ?? new RtmpInfoModel { AccountId = accountId };
    }

    /// <summary>
    /// Info without an account id is the global one; otherwise it becomes the account's.
    /// </summary>
    public Task SaveAsync(RtmpInfoModel info) => _repository.UpdateAsync(store =>
    {
        info.UpdatedAt = DateTimeOffset.Now;
        if (string.IsNullOrWhiteSpace(info.AccountId))
        {
            store.RtmpInfo = info;
        }
        else
        {
            ApplyToAccount(store, info);
        }
    });

    /// <summary>
    /// Sets the account's info and stream status and keeps its saved profile in step.
    /// </summary>
    internal static AccountModel? ApplyToAccount(AppDataStore store, RtmpInfoModel info)
    {
        info.EnsureDefaults(info.AccountId);
        store.RtmpProfiles.RemoveAll(profile => AccountService.SameId(profile.AccountId, info.AccountId));
        store.RtmpProfiles.Add(info);
        var account = store.Accounts.FirstOrDefault(item => AccountService.SameId(item.Id, info.AccountId));
        if (account is not null)
        {
            account.RtmpInfo = info;
            account.StreamStatus = info.IsComplete ? "推流码已获取" : info.IsFilled ? "推流码不完整" : "未填写推流码";
        }

        return account;
    }
}

/*
 * Root object of persisted application data: accounts, ids of deleted accounts, tasks, stream and
 * proxy profiles, AI settings, license state and a settings snapshot, each starting empty or with
 * its defaults.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class AppDataStore
{
    public List<AccountModel> Accounts { get; set; } = [];

    public List<string> DeletedAccountIds { get; set; } = [];

    public List<LiveTaskModel> Tasks { get; set; } = [];

    public RtmpInfoModel RtmpInfo { get; set; } = new();

    public List<RtmpInfoModel> RtmpProfiles { get; set; } = [];

    public List<ProxyProfileModel> ProxyProfiles { get; set; } = [];

    public AiGlobalSettingsModel AiGlobalSettings { get; set; } = new();

    public LicenseState License { get; set; } = new();

    public AppSettings AppSettingsSnapshot { get; set; } = new();
}

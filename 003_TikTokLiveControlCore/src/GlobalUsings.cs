// The older runtime shapes use these names for the same models the rest of Core keeps.
global using Account = TikTokLiveControl.Core.Models.AccountModel;
global using StreamInfo = TikTokLiveControl.Core.LegacyModels.LegacyStreamInfo;

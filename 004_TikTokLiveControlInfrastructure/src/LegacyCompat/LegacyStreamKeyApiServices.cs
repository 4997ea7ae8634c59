using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure.LegacyCompat;

/// <summary>
/// Composed at start-up and not called: no request of the program is signed through it.
/// </summary>
public sealed class LegacyCompatSignatureService
{
    public LegacyCompatSignatureService(StreamKeyService streamKeys, IAppLogger logger)
    {
    }
}

/// <summary>
/// Composed at start-up and not called.
/// </summary>
public sealed class LegacyStreamKeyApiService
{
    public LegacyStreamKeyApiService(TikTokApiProxyClient apiProxy, LegacyCompatSignatureService signature, IAppLogger logger)
    {
    }
}

using TikTokLiveControl.App.Services;

using Microsoft.Web.WebView2.Core;

namespace TikTokLiveControl.App;

public sealed class WebView2RuntimeChecker
{
    /// <summary>
    /// Null means not yet checked. Once set, the result and details are kept for the life of this
    /// instance.
    /// </summary>
    private bool? _isAvailable;
    private string _details = string.Empty;

    public bool IsAvailable => _isAvailable ?? false;

    public string Details => _details;

    public bool CheckOnce()
    {
        // Later calls return the cached result without probing or logging again.
        if (_isAvailable.HasValue)
        {
            return _isAvailable.Value;
        }

        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            _isAvailable = !string.IsNullOrWhiteSpace(version);
            _details = _isAvailable.Value
                ? $"WebView2 Runtime detected: {version}"
                : "WebView2 Runtime not detected.";
        }
        catch (Exception ex)
        {
            _isAvailable = false;
            _details = $"WebView2 Runtime check failed: {ex.GetType().Name}: {ex.Message}";
        }

        Logger.Info(_details);
        return _isAvailable.Value;
    }
}

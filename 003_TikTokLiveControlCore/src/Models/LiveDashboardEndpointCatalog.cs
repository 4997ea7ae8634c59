/*
 * Describes the endpoint behind each of five dashboard actions: whether it is enabled, its URL and
 * HTTP method, and a reason text for when it is unavailable. The catalog also carries a version
 * number.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class LiveDashboardEndpointCatalog
{
    public int Version { get; set; } = 1;

    public LiveDashboardEndpointDefinition CommentSend { get; set; } = new();

    public LiveDashboardEndpointDefinition CommentReply { get; set; } = new();

    public LiveDashboardEndpointDefinition CommentPin { get; set; } = new();

    public LiveDashboardEndpointDefinition ShopProductPin { get; set; } = new();

    public LiveDashboardEndpointDefinition ShopProductPinVerify { get; set; } = new();
}

public sealed class LiveDashboardEndpointDefinition
{
    public bool Enabled { get; set; }

    public string Endpoint { get; set; } = string.Empty;

    public string Method { get; set; } = "POST";

    public string UnavailableReason { get; set; } = string.Empty;

    public bool IsConfigured =>
        Enabled &&
        Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
}

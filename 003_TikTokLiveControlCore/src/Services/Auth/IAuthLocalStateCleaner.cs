/*
 * Contract for clearing locally held auth state at four scopes. Every call takes a reason code, an
 * optional request id and a cancellation token, and returns a Task with no result.
 */
using System.Net.Http.Headers;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.Services.Auth;

public interface IAuthLocalStateCleaner
{
    Task ClearSessionOnlyAsync(string reasonCode, string? requestId = null, CancellationToken cancellationToken = default);
    Task ClearRefreshTokenAsync(string reasonCode, string? requestId = null, CancellationToken cancellationToken = default);
    Task ClearInstallationForRebindAsync(string reasonCode, string? requestId = null, CancellationToken cancellationToken = default);
    Task ClearAllLocalAuthStateAsync(string reasonCode, string? requestId = null, CancellationToken cancellationToken = default);
}

/*
 * ForceUpdate is another name for Required, value 2.
 */
namespace TikTokLiveControl.Core.Services;

public enum ClientUpdateKind
{
    None = 0,
    Optional = 1,
    Required = 2,
    ForceUpdate = Required,
    Unavailable = 3
}

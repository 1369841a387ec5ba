/*
 * Sends one online request and returns the typed response or error wrapped in an OnlineResult.
 */
namespace FCModHub.Services.Online;

public interface IOnlineTransport
{
    Task<OnlineResult<T>> SendAsync<T>(
        OnlineRequest request,
        CancellationToken cancellationToken = default);
}

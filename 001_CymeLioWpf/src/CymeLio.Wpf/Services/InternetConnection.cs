/*
 * Reports connectivity from NetworkInterface.GetIsNetworkAvailable, which checks local network
 * interfaces only and does not test that any remote host answers.
 */
using System.Net.NetworkInformation;
using CymeLio.Application;

namespace CymeLio.Wpf.Services;

public sealed class InternetConnection : IInternetConnection, IDisposable
{
    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(NetworkInterface.GetIsNetworkAvailable());

    public void Dispose() { }
}

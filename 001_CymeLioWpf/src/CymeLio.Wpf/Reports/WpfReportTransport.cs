using System.Threading;
using System.Threading.Tasks;
using CymeLio.Infrastructure.Transport;
using CymeLio.Presentation;
using CymeLio.Wpf;

namespace CymeLio.Wpf.Reports;

/// <summary>
/// Performs one typed report request through the WPF-only report route.
/// </summary>
public sealed class WpfReportTransport : IWpfReportTransport
{
    private readonly RemoteAppStore store;

    /// <summary>
    /// Stores the authenticated authority transport owned by the WPF shell.
    /// </summary>
    public WpfReportTransport(RemoteAppStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// Sends one report request through the WPF-only authority client surface.
    /// </summary>
    public Task<T> SendAsync<T>(string route, object? body, CancellationToken cancellationToken) =>
        store.SendWpfReportAsync<T>(route, body, cancellationToken);
}

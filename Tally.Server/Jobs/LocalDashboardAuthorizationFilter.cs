using System.Net;
using Hangfire.Dashboard;
using Microsoft.AspNetCore.Http;

namespace Tally.Server.Jobs;

/// <summary>
/// Allows the Hangfire dashboard only to clients reaching this host over loopback.
/// The dashboard itself performs mutations (queueing jobs) via POSTs that carry a
/// CSRF token scoped to its own session, which the SPA never obtains, so a request
/// gate here is sufficient; remote access, once authentication lands, should replace
/// this with an authorized operator policy.
/// </summary>
/// <remarks>
/// Shared hosting exposes the app through Cloudflare, so every request has a remote loopback
/// address. Cloudflare always adds these headers, and the service still listens locally on VPS:
/// the two conditions separate real local visits from proxied public ones.
/// </remarks>
public sealed class LocalDashboardAuthorizationFilter: IDashboardAuthorizationFilter {
    /// <summary>
    /// The connection's local address stands in as the host, so a client connecting from the same
    /// address it connected to counts as local.
    /// </summary>
    public bool Authorize(DashboardContext context) {
        var httpContext = context.GetHttpContext();
        var connection = httpContext.Connection;
        return IsLocal(connection.RemoteIpAddress?.ToString(), connection.LocalIpAddress?.ToString() ?? "")
            && !httpContext.Request.Headers.ContainsKey("CF-Connecting-IP");
    }

    public static bool IsLocal(string? remoteIpAddress, string requestHost) {
        // A missing or unparsable remote address is denied.
        if (remoteIpAddress is null || !IPAddress.TryParse(remoteIpAddress, out IPAddress? remote)) {
            return false;
        }
        if (IPAddress.IsLoopback(remote)) {
            return true;
        }
        // Otherwise access is granted only when the remote address equals the given host address
        // exactly; an empty host never parses and so denies.
        return IPAddress.TryParse(requestHost ?? "", out IPAddress? host)
               && host.Equals(remote);
    }
}

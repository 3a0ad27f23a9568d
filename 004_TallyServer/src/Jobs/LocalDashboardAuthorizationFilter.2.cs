using Hangfire.Dashboard;

namespace Tally.Server.Jobs;

/// <summary>
/// Shared hosting exposes the app through Cloudflare, so every request has a remote loopback
/// address. Cloudflare always adds these headers, and the service still listens locally on VPS:
/// the two conditions separate real local visits from proxied public ones.
/// </summary>
public class LocalDashboardAuthorizationFilter : IDashboardAuthorizationFilter
{
    public bool Authorize(DashboardContext context)
    {
        var httpContext = context.GetHttpContext();
        var remoteIp = httpContext.Connection.RemoteIpAddress;

        return remoteIp != null
            && System.Net.IPAddress.IsLoopback(remoteIp)
            && !httpContext.Request.Headers.ContainsKey("CF-Connecting-IP");
    }
}

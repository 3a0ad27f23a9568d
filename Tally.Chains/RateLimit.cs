using System.Net;
using System.Net.Http.Headers;

namespace Tally.Chains;

public static class RateLimit
{
    public const int Retries = 4;
    static readonly TimeSpan _maxWait = TimeSpan.FromSeconds(60);

    public static bool IsRetryable(HttpStatusCode status)
        => status is HttpStatusCode.TooManyRequests or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    public static TimeSpan Delay(int attempt, RetryConditionHeaderValue? retryAfter = null)
    {
        // Prefer the server's own hint; cap it so a bogus value cannot stall a scan.
        var hinted = retryAfter?.Delta ?? (retryAfter?.Date is { } at ? at - DateTimeOffset.UtcNow : null);
        // A Retry-After date already past gives a zero or negative wait, which falls through to
        // back-off.
        if (hinted is { } wait && wait > TimeSpan.Zero)
            return wait < _maxWait ? wait : _maxWait;
        // Back-off is not capped by _maxWait; attempt 0 waits 2s, attempt 3 waits 16s.
        return TimeSpan.FromSeconds(Math.Pow(2, attempt + 1)); // 2s, 4s, 8s, 16s
    }
}

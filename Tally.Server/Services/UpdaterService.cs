/*
 * Runs the inherited update loop as a hosted background task, started with the host and cancelled
 * when the host stops. The constructor passes the manifest URI and current version from
 * configuration, a local updates folder, and the directory two levels above the application base.
 */
using Cloud.Dralenex.Shared.Web.Services;

namespace Tally.Server.Services;

internal class UpdaterService : SelfHostedUpdaterServiceBase, IHostedService
{
    private CancellationTokenSource _stoppingCts;
    private Task _executingTask;

    /// <summary>
    /// decimal.Parse throws when the Version key is missing or not a decimal, so the service cannot
    /// be constructed without it.
    /// </summary>
    public UpdaterService(IConfiguration configuration) : base(
        configuration["UpdaterManifestUri"],
        decimal.Parse(configuration["Version"]),
        "./Updates",
        Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..")),
        "Tally.Server")
    {
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Linked so that either the host's token or StopAsync cancels the loop.
        _stoppingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // Not awaited: StartAsync returns at once so host startup is not held up by the loop.
        _executingTask = ExecuteAsync(_stoppingCts.Token);

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Null when StartAsync never ran, so there is nothing to cancel.
        if (_executingTask == null)
        {
            return;
        }

        try
        {
            _stoppingCts.Cancel();
        }
        finally
        {
            // Waits for the loop to end or for the host's stop token to fire, whichever comes
            // first; the infinite delay only ends through cancellation.
            await Task.WhenAny(_executingTask, Task.Delay(Timeout.Infinite,
                                                          cancellationToken));
        }
    }

    protected override Task ReconfigureAndRestartAsync(string unzipPath,
                                                       string version,
                                                       CancellationToken cancellationToken)
    {
        // The update's server subfolder is passed on as the unpacked path.
        return base.ReconfigureAndRestartAsync(Path.Combine(unzipPath,
                                                            "server"),
                                               version,
                                               cancellationToken);
    }
}

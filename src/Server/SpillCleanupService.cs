/*
 * Runs a supplied spill-file cleanup at start and then on each timer tick (every five minutes
 * unless given another interval) until the host stops, reporting counts only when files were
 * deleted or failed.
 */
using RvtMcp.Plugin;

namespace RvtMcp.Server;

internal sealed class SpillCleanupService : Microsoft.Extensions.Hosting.BackgroundService
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    private readonly Func<SpillCleanupResult> _cleanup;
    private readonly TimeSpan _interval;
    private readonly Action<string> _report;

    internal SpillCleanupService(Func<SpillCleanupResult> cleanup, TimeSpan? interval = null, Action<string>? report = null)
    {
        _cleanup = cleanup;
        _interval = interval ?? Interval;
        _report = report ?? (message => DiagnosticLog.Write("spill_cleanup", message));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields so host start-up is not held up while the first cleanup runs.
        await Task.Yield();
        using var timer = new PeriodicTimer(_interval);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // If the cleanup throws, only the exception type is reported and the loop
                    // continues.
                    SpillCleanupResult result = _cleanup();
                    if (result.DeletedCount != 0 || result.FailedCount != 0)
                        _report($"deleted={result.DeletedCount}; remaining={result.RemainingCount}; failed={result.FailedCount}");
                }
                catch (Exception ex) { _report("failed=1; reason=" + ex.GetType().Name); }
                // A cancelled wait throws, and the outer filter swallows it; a false return also
                // ends the loop.
                if (!await timer.WaitForNextTickAsync(stoppingToken)) break;
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}

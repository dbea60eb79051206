/*
 * Tests of the response spill cleanup as the start runs it: through SpillCleanupService at start,
 * over a folder holding spill files of different ages.
 */
using RvtMcp.Plugin;
using RvtMcp.Server;
using Xunit;

namespace RvtMcp.Tests;

public class SpillCleanupTests
{
    [Fact]
    public async Task StartDeletesSpillsOlderThan36HoursAndKeepsNewerOnes()
    {
        // The finally block deletes Path.GetDirectoryName(folder), the level above the spill
        // folder, so the fresh GUID-named temp root and everything under it are removed even when
        // an assertion fails.
        var folder = ResponseSpillCleanup.Folder(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(folder);
        try
        {
            var old = Path.Combine(folder, "old.ndjson");
            var recent = Path.Combine(folder, "recent.json");
            File.WriteAllText(old, "{}");
            File.WriteAllText(recent, "{}");
            // The ages of 40 hours and 1 hour fall on either side of the 36-hour cutoff, and the
            // two extensions (.ndjson and .json) both count, as the expected deleted=1 and
            // remaining=1 show.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-40));
            File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddHours(-1));
            // TrySetResult keeps the first report and ignores later ones, so a repeated report
            // cannot throw inside the service.
            var reported = new TaskCompletionSource<string>();
            var service = new SpillCleanupService(() => ResponseSpillCleanup.Run(folder, DateTime.UtcNow),
                report: message => reported.TrySetResult(message));

            await service.StartAsync(CancellationToken.None);
            // WaitAsync turns a missing report into a TimeoutException after 10 seconds, so the
            // test fails rather than hanging.
            var message = await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await service.StopAsync(CancellationToken.None);

            Assert.Equal("deleted=1; remaining=1; failed=0", message);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
        finally { Directory.Delete(Path.GetDirectoryName(folder)!, true); }
    }
}

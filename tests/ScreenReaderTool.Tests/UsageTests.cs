using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class UsageTests : IDisposable
{
    private readonly FakeBackend _backend = new();
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norriria-tests", Guid.NewGuid().ToString());
    private readonly string _installId = Guid.NewGuid().ToString();
    private string Outbox => Path.Combine(_folder, "usage-outbox.sqlite3");

    /// <summary>
    /// With no worker, only explicit FlushAsync calls send, so Received counts are exact.
    /// </summary>
    private UsageReporter Reporter() => new(new NorriRiaApiClient("http://localhost:5080/", _backend), Outbox, startWorker: false);

    private void Read(UsageReporter reporter, int characters)
    {
        var ledger = reporter.BeginReading(Guid.NewGuid().ToString(), null!, _installId);
        ledger.BeforeTtsSend(characters);
        ledger.Complete();
    }

    [Fact]
    public async Task InvalidUsageBlocksThatBatchAndIsNotSentAgain()
    {
        // A 422 USAGE_INVALID blocks the batch: even a forced flush does not resend it, and the
        // row stays pending but not ready.
        _backend.Answer = (_, _, _) => FakeBackend.Json(422, new { error = new { code = "USAGE_INVALID" } });
        using var reporter = Reporter();
        Read(reporter, 5);
        await reporter.FlushAsync(default);
        await reporter.FlushAsync(default, force: true);
        Assert.Single(_backend.Received);
        Assert.Equal(("USAGE_INVALID", "USAGE_INVALID", 1, 0), (reporter.LastFailureCode, reporter.Store.BlockedFailureCode, reporter.Store.PendingCount, reporter.Store.ReadyCount));
    }

    [Fact]
    public async Task RowsSurviveReopeningTheOutbox()
    {
        // Disposing before Complete must still leave the counted characters in the outbox.
        using (var reporter = Reporter())
        {
            var ledger = reporter.BeginReading(Guid.NewGuid().ToString(), null!, _installId);
            ledger.BeforeTtsSend(7); // The read is interrupted before it completes.
        }
        _backend.Answer = (_, _, body) => FakeBackend.RecordUsage(body);
        using var reopened = Reporter();
        Assert.Equal(1, reopened.Store.ReadyCount);
        await reopened.FlushAsync(default);
        // The report carries exactly the 7 characters counted before the interruption.
        Assert.Equal(7, (int)_backend.Received.Single().Body!["reports"]![0]!["tts_characters"]!);
        Assert.Equal(0, reopened.Store.PendingCount);
    }

    /// <summary>
    /// Removes the outbox folder so each test starts empty.
    /// </summary>
    public void Dispose() { if (Directory.Exists(_folder)) Directory.Delete(_folder, true); }
}

/*
 * Keeps usage records in a durable outbox and sends them to the backend in batches from a
 * background worker. Ledgers hold one open record per reading or scribe session and rewrite its
 * running totals in the store until Complete closes it. Each change to a ledger wakes the worker
 * through Notify. The worker flushes when enough rows are ready or a periodic deadline passes.
 * Failures either block a batch for good or set a shared backoff time that delays later flushes.
 */
namespace ScreenReaderTool;

internal sealed class ScribeUsageLedger(UsageReporter reporter, string clientRef)
{
    private readonly object _sync = new();
    private readonly UsageReporter _reporter = reporter;
    public string ClientRef { get; } = clientRef;
    private long _bytes;
    private bool _completed;

    /// <summary>
    /// Stores the running byte total rather than the increment, so each call replaces the record's
    /// value. A call after Complete throws OperationCanceledException, and overflow of the total
    /// throws OverflowException.
    /// </summary>
    public void AudioSent(int bytes)
    {
        lock (_sync)
        {
            if (_completed) throw new OperationCanceledException();
            _bytes = checked(_bytes + bytes);
            _reporter.Store.RecordScribe(ClientRef, _bytes);
        }
    }
    /// <summary>
    /// Repeat calls do nothing. The record is closed in the store before _completed is set, so if
    /// the store throws, the ledger stays open and Complete can run again.
    /// </summary>
    public void Complete()
    {
        lock (_sync)
        {
            if (_completed) return;
            _reporter.Store.Complete(ClientRef);
            _completed = true;
            _reporter.Notify();
        }
    }
}
internal sealed class ReadUsageLedger(UsageReporter reporter, string clientRef, string session, string credential, string install, string bucket)
{
    private readonly object _sync = new();
    private readonly UsageReporter _reporter = reporter;
    public string ClientRef { get; } = clientRef;
    private readonly string _session = session, _credential = credential, _install = install, _bucket = bucket;
    private long _tokens, _characters;
    private bool _completed, _openaiIncomplete;
    /// <summary>
    /// Adds to the character total before text goes to speech, so the characters are charged even
    /// if sending then fails.
    /// </summary>
    public void BeforeTtsSend(int characters)
    {
        lock (_sync)
        {
            if (_completed) throw new OperationCanceledException();
            _characters = checked(_characters + characters);
            Save();
        }
    }
    /// <summary>
    /// The token count is a total that replaces the stored one, not an increment. After Complete,
    /// only growth is billed, as a separate completed record for the difference: a ledger closed at
    /// 100 tokens that then receives 130 writes a new record of 30 tokens and 0 characters, and a
    /// value of 100 or less is ignored.
    /// </summary>
    public void OpenAiUsage(long tokens)
    {
        if (tokens < 0) throw new ArgumentOutOfRangeException(nameof(tokens));
        lock (_sync)
        {
            if (_completed)
            {
                if (tokens <= _tokens) return;
                string delta = _reporter.Store.Begin(_session, _credential, _install, null, false, _bucket, false);
                _reporter.Store.Record(delta, tokens - _tokens, 0, false);
                _reporter.Store.Complete(delta);
                _tokens = tokens;
                _reporter.Notify();
                return;
            }
            _tokens = tokens;
            _openaiIncomplete = false;
            Save();
        }
    }
    /// <summary>
    /// Flags that a token report is pending. The next OpenAiUsage call before Complete clears the
    /// flag.
    /// </summary>
    public void BeginOpenAiUsage()
    {
        lock (_sync)
        {
            if (_completed) throw new OperationCanceledException();
            _openaiIncomplete = true;
            Save();
        }
    }
    private void Save() => _reporter.Store.Record(ClientRef, _tokens, _characters, _openaiIncomplete);
    public void Complete()
    {
        lock (_sync)
        {
            if (_completed) return;
            _reporter.Store.Complete(ClientRef);
            _completed = true;
            _reporter.Notify();
        }
    }
}
internal sealed class UsageReporter : IDisposable
{
    private readonly INorriRiaApiClient _api;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _flush = new(1, 1), _wake = new(0, 1);
    private readonly Task _worker;
    private readonly object _sync = new();
    private UsageReportingConfig _policy = new();
    private DateTimeOffset _retryAfter = DateTimeOffset.MinValue, _nextPeriodic;
    private int _failures;
    public UsageOutbox Store { get; }
    public string? LastFailureCode { get; private set; }
    public event Action<string>? Failed;
    public event Action<string, NorriRiaApiException>? AccessRejected;
    public UsageReporter(INorriRiaApiClient api, string? path = null, bool startWorker = true, string? legacyInstallId = null)
    {
        _api = api;
        try { Store = new UsageOutbox(path ?? Path.Combine(AppPaths.DataDirectory, "usage-outbox.sqlite3"), legacyInstallId); }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException) { throw new NorriRiaApiException("USAGE_STORAGE_UNAVAILABLE"); }
        // Rows left over from an earlier run make the first flush due at once; otherwise it waits
        // one full interval.
        LastFailureCode = Store.BlockedFailureCode; _nextPeriodic = Store.ReadyCount > 0 ? DateTimeOffset.UtcNow : DateTimeOffset.UtcNow.AddSeconds(_policy.RecommendedIntervalSeconds);
        _worker = startWorker ? Task.Run(Work) : Task.CompletedTask;
    }
    /// <summary>
    /// Moves the pending deadline by the change in interval rather than restarting it: going from
    /// 60 to 30 seconds brings it 30 seconds closer.
    /// </summary>
    public void Configure(UsageReportingConfig policy)
    { policy.Validate(); lock (_sync) { var old = _policy.RecommendedIntervalSeconds; _policy = policy; _nextPeriodic = _nextPeriodic.AddSeconds(policy.RecommendedIntervalSeconds - old); } Notify(); }
    public ReadUsageLedger BeginReading(string sessionId, string credential, string installId, UsageReportingConfig? policy = null) =>
        new(this, Store.Begin(sessionId, credential, installId, null, false, policy?.AggregationBucketId, true), sessionId, credential, installId, policy?.AggregationBucketId);
    public ScribeUsageLedger BeginScribe(string sessionId, string credential, string installId, UsageReportingConfig? policy = null) =>
        new(this, Store.Begin(sessionId, credential, installId, null, true, policy?.AggregationBucketId, true));
    /// <summary>
    /// _wake holds at most one count, so many notifications before the worker runs merge into a
    /// single wake-up, and the extra releases are ignored.
    /// </summary>
    public void Notify()
    { try { _wake.Release(); } catch (SemaphoreFullException) { } }
    private async Task Work()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                UsageReportingConfig policy; DateTimeOffset periodic, retry;
                // The periodic deadline is never earlier than the backoff time.
                lock (_sync) { policy = _policy; retry = _retryAfter; periodic = _nextPeriodic > retry ? _nextPeriodic : retry; }
                // A flush runs only when rows are ready and no backoff is active. It also needs
                // either a full batch, at most 500 reports, or a passed periodic deadline.
                if (Store.ReadyCount > 0 && DateTimeOffset.UtcNow >= retry &&
                    (Store.ReadyReportCount >= Math.Min(500, policy.MaxBatchSize) || DateTimeOffset.UtcNow >= periodic))
                    await FlushAsync(_stop.Token);
                // Returns after at most one second even without Notify, so the deadlines are
                // checked again.
                await _wake.WaitAsync(TimeSpan.FromSeconds(1), _stop.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch { LastFailureCode = "USAGE_STORAGE_UNAVAILABLE"; Failed?.Invoke(LastFailureCode); }
    }
    /// <summary>
    /// _flush lets only one pass run at a time. force skips the backoff check but still waits for a
    /// running pass.
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellation, bool force = false)
    {
        await _flush.WaitAsync(cancellation);
        var retryFailed = false; string? retryCode = null;
        var failedOwners = new HashSet<string>();
        try
        {
            lock (_sync)
                if (!force && DateTimeOffset.UtcNow < _retryAfter) return;
            // The pass is limited to the rows ready when it starts, so rows added meanwhile cannot
            // keep it looping. Each failed batch subtracts at least 1, so the loop always ends.
            int remainingAtStart = Store.ReadyCount;
            while (remainingAtStart > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                UsageReportingConfig policy;
                lock (_sync) policy = _policy;
                // Owners in failedOwners are left out of later batches in this pass.
                var batch = Store.NextBatch(Math.Min(500, policy.MaxBatchSize), failedOwners);
                if (batch is null) break;
                try
                {
                    var response = await _api.ReportUsageBatchAsync(new UsageBatchRequest { Reports = batch.Reports, InstallId = batch.InstallId }, batch.Credential, cancellation);
                    // A count outside 0 to the batch size counts as a retryable failure. Batches
                    // with bucketed rows must be recorded in full.
                    if (response?.Status != "recorded" || response.Recorded < 0 || response.Recorded > batch.Reports.Length)
                        throw new NorriRiaApiException("PROVIDER_UNAVAILABLE", null, true);
                    if (batch.Reports.Any(row => row.UsageBucketId is not null) && response.Recorded != batch.Reports.Length)
                        throw new NorriRiaApiException("PROVIDER_UNAVAILABLE", null, true);
                    Store.Acknowledge(batch);
                    remainingAtStart -= batch.StoredRowCount;
                    // A success after a retryable failure in the same pass does not clear the
                    // backoff.
                    if (!retryFailed) { _failures = 0; lock (_sync) _retryAfter = DateTimeOffset.MinValue; }
                    LastFailureCode = retryCode ?? Store.BlockedFailureCode;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    var normalized = (ex as NorriRiaApiException)?.Code ?? "PROVIDER_UNAVAILABLE";
                    LastFailureCode = normalized;
                    // These codes block the batch in the store instead of scheduling a retry.
                    if (normalized is "USAGE_INVALID" or "USAGE_FORBIDDEN" or "USAGE_CONFLICT")
                    {
                        Store.Block(batch, LastFailureCode); Failed?.Invoke(LastFailureCode); failedOwners.Add(batch.Owner); remainingAtStart -= Math.Max(1, batch.StoredRowCount); continue;
                    }
                    if (ex is NorriRiaApiException api && NorriRiaIdentity.IsRejectedDevice(api))
                        AccessRejected?.Invoke(batch.Credential, api);
                    // Uses the server's RetryAfterSeconds when given. Otherwise the wait is 2
                    // raised to the failure count, with the exponent capped at 8: the third
                    // failure in a row waits 8 seconds. _failures resets only on a later success.
                    double delay = (ex as NorriRiaApiException)?.RetryAfterSeconds ?? Math.Min(300.0, Math.Pow(2.0, Math.Min(++_failures, 8)));
                    retryFailed = true; retryCode = LastFailureCode;
                    lock (_sync) _retryAfter = DateTimeOffset.UtcNow.AddSeconds(delay);
                    Failed?.Invoke(LastFailureCode); failedOwners.Add(batch.Owner); remainingAtStart -= Math.Max(1, batch.StoredRowCount);
                }
            }
            // After a retryable failure the next periodic flush waits for the backoff time;
            // otherwise it is due one interval from now.
            lock (_sync) _nextPeriodic = retryFailed ? _retryAfter : DateTimeOffset.UtcNow.AddSeconds(_policy.RecommendedIntervalSeconds);
        }
        finally { _flush.Release(); }
    }
    /// <summary>
    /// Only scribe reports can be queued directly. The report object goes to Store.Begin, while
    /// read usage must go through a ledger.
    /// </summary>
    public void Enqueue(UsageReport report, string credential)
    {
        if (report.Type != "scribe") throw new InvalidOperationException("Read usage requires a durable ledger.");
        Store.Begin(report.SessionId, credential, "scribe", report, false, null, false); Notify();
    }
    /// <summary>
    /// Waits for the worker with the caller's token, which limits how long shutdown can take.
    /// </summary>
    public async Task StopWorkerAsync(CancellationToken token)
    { _stop.Cancel(); Notify(); await _worker.WaitAsync(token); }
    /// <summary>
    /// Does not wait for the worker before disposing the store.
    /// </summary>
    public void Dispose() { _stop.Cancel(); Notify(); Store.Dispose(); }
}

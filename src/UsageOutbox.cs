/*
 * Keeps usage counts in a local SQLite outbox so they survive crashes and can be sent later in
 * batches. A caller opens a row with Begin, overwrites its counts with Record or RecordScribe, and
 * makes it ready with Complete. Dispose, or recovery on the next launch, makes ready any rows
 * whose writer has stopped. NextBatch takes the oldest owner's ready rows, merges or splits them
 * into sealed report rows in one transaction, and returns them with that owner's decrypted
 * credential. The caller then calls Acknowledge to delete those rows or Block to park them with a
 * failure code.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ScreenReaderTool;

internal sealed class UsageOutbox : IDisposable
{
    private readonly string _connectionString;
    /// <summary>
    /// Random id for this instance; Record, RecordScribe, Complete and Dispose only touch rows that
    /// carry this writer value.
    /// </summary>
    private readonly string _writer = Guid.NewGuid().ToString();
    private readonly int _pid = Environment.ProcessId;
    /// <summary>
    /// Together with _pid, this lets a later RecoverInterrupted tell a live writer from a reused
    /// process id, because the start time must match to the tick.
    /// </summary>
    private readonly long _processStart = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
    /// <summary>
    /// Serializes database work within this instance only; every member after construction locks it
    /// and opens its own connection.
    /// </summary>
    private readonly object _sync = new();

    public UsageOutbox(string path, string? legacyInstallId = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Pooling is off, so each Open makes a new physical connection that the caller's using
        // block closes; DefaultTimeout is in seconds.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 10 }.ToString();
        using var db = Open();
        // WAL is stored in the database file, so setting it once here covers later connections;
        // synchronous is set per connection and is repeated in Open.
        Execute(db, "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;");
        Execute(db, """
CREATE TABLE IF NOT EXISTS usage_owners(owner TEXT PRIMARY KEY, credential BLOB);
CREATE TABLE IF NOT EXISTS usage_outbox(
  client_ref TEXT PRIMARY KEY, read_session_id TEXT NOT NULL, owner TEXT NOT NULL,
  openai_tokens INTEGER NOT NULL, tts_characters INTEGER NOT NULL, openai_usage_incomplete INTEGER NOT NULL DEFAULT 0,
  ready INTEGER NOT NULL, writer TEXT NOT NULL, pid INTEGER NOT NULL, process_start INTEGER NOT NULL,
  created_ms INTEGER NOT NULL, scribe_metadata TEXT);
CREATE INDEX IF NOT EXISTS usage_ready ON usage_outbox(ready,created_ms);
""");
        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so missing columns are
        // found through table_info and added one by one.
        var columns = new List<string>();
        using (var command = db.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(usage_outbox)";
            using var reader = command.ExecuteReader();
            while (reader.Read()) columns.Add(reader.GetString(1));
        }
        if (!columns.Contains("openai_usage_incomplete")) Execute(db, "ALTER TABLE usage_outbox ADD COLUMN openai_usage_incomplete INTEGER NOT NULL DEFAULT 0");
        if (!columns.Contains("scribe_seconds")) Execute(db, "ALTER TABLE usage_outbox ADD COLUMN scribe_seconds INTEGER");
        // Rows that exist when sealed is added get 1, so NextBatch sends them unchanged instead of
        // merging them; Begin inserts new rows with 0.
        if (!columns.Contains("sealed")) Execute(db, "ALTER TABLE usage_outbox ADD COLUMN sealed INTEGER NOT NULL DEFAULT 1");
        if (!columns.Contains("usage_bucket_id")) Execute(db, "ALTER TABLE usage_outbox ADD COLUMN usage_bucket_id TEXT");
        if (!columns.Contains("blocked_code")) Execute(db, "ALTER TABLE usage_outbox ADD COLUMN blocked_code TEXT");
        // A cost_dkk column is dropped if present; nothing in this class reads or writes it.
        if (columns.Contains("cost_dkk")) Execute(db, "ALTER TABLE usage_outbox DROP COLUMN cost_dkk");
        var ownerColumns = new List<string>();
        using (var command = db.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(usage_owners)";
            using var reader = command.ExecuteReader();
            while (reader.Read()) ownerColumns.Add(reader.GetString(1));
        }
        if (!ownerColumns.Contains("install_id")) Execute(db, "ALTER TABLE usage_owners ADD COLUMN install_id TEXT");
        // Gives the demo owner for legacyInstallId its install id, but only when that row has no
        // credential and no install id yet; the owner key is hashed the same way Begin hashes demo
        // owners.
        if (!string.IsNullOrWhiteSpace(legacyInstallId))
            Execute(db, "UPDATE usage_owners SET install_id=$id WHERE owner=$owner AND credential IS NULL AND install_id IS NULL",
                ("$id", legacyInstallId),
                ("$owner", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("demo:" + legacyInstallId)))));
        // Runs last, so rows left unready by a process that is gone become sendable.
        RecoverInterrupted(db);
    }

    /// <summary>
    /// Callers dispose the returned connection; busy_timeout makes a statement wait up to 10,000 ms
    /// for another connection's lock before it fails.
    /// </summary>
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(_connectionString);
        db.Open();
        Execute(db, "PRAGMA synchronous=FULL; PRAGMA busy_timeout=10000;");
        return db;
    }

    /// <summary>
    /// Binds each named argument, mapping null to DBNull so SQLite stores NULL, and returns the
    /// affected-row count that Record and RecordScribe check.
    /// </summary>
    private static int Execute(SqliteConnection db, string sql, params (string Name, object? Value)[] args)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var argument in args) command.Parameters.AddWithValue(argument.Name, argument.Value ?? DBNull.Value);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks as ready the unready rows whose writer process is gone. A pid counts as alive only if
    /// it is running and started at the stored tick. No such pid, or an exited process, counts as
    /// dead; a Win32Exception counts as alive, so those rows stay unready.
    /// </summary>
    private static void RecoverInterrupted(SqliteConnection db)
    {
        var writers = new List<string>();
        using (var command = db.CreateCommand())
        {
            command.CommandText = "SELECT DISTINCT writer,pid,process_start FROM usage_outbox WHERE ready=0";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var alive = false;
                try
                {
                    using var process = Process.GetProcessById(reader.GetInt32(1));
                    alive = !process.HasExited && process.StartTime.ToUniversalTime().Ticks == reader.GetInt64(2);
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { alive = true; }
                if (!alive) writers.Add(reader.GetString(0));
            }
        }
        // The updates run only after the reader is closed; all rows of one dead writer become
        // ready in a single statement.
        foreach (var writer in writers)
            Execute(db, "UPDATE usage_outbox SET ready=1 WHERE writer=$writer", ("$writer", writer));
    }

    /// <summary>
    /// Opens an outbox row and returns its random client_ref, which Record, RecordScribe and
    /// Complete need later. Without a deviceToken, the owner is a demo owner keyed by installId. A
    /// non-null scribe report makes the row ready at once, and scribeStreaming starts
    /// scribe_seconds at 0 so RecordScribe can fill it.
    /// </summary>
    public string Begin(string readSessionId, string? deviceToken, string installId, UsageReport? scribe = null, bool scribeStreaming = false, string? usageBucketId = null, bool refreshBucketCredential = false)
    {
        if (!Guid.TryParse(readSessionId, out _)) throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
        if (usageBucketId is not null)
        {
            if (!Guid.TryParse(usageBucketId, out var bucketId)) throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
            // Rewrites the id in Guid's lowercase hyphenated form, so one bucket written in
            // different ways still groups together in NextBatch.
            usageBucketId = bucketId.ToString();
        }
        // The owner key is the uppercase hex SHA-256 of the token, or of "demo:" plus installId,
        // so the token itself never becomes a key.
        var owner = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceToken is null ? "demo:" + installId : deviceToken)));
        byte[]? secret = null;
        if (deviceToken is not null)
        {
            var utf8 = Encoding.UTF8.GetBytes(deviceToken);
            // The token is stored only as DPAPI ciphertext for the current user, and the plain
            // byte copy is zeroed even if Protect throws.
            try { secret = ProtectedData.Protect(utf8, null, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(utf8); }
        }
        var clientRef = Guid.NewGuid().ToString();
        // The lock's body is the whole try/catch, so a storage failure becomes
        // USAGE_STORAGE_UNAVAILABLE while the lock is still held, and the uncommitted transaction
        // rolls back when disposed.
        lock (_sync) try
        {
            using var db = Open();
            using var transaction = db.BeginTransaction();
            // The match goes through install_id, so an owner whose install_id is NULL keeps its
            // credential.
            if (refreshBucketCredential && usageBucketId is not null && secret is not null)
            {
                // Same provider bucket: the newest domain-bound credential replaces an older one. Legacy ownerless and demo buckets stay frozen.
                Execute(db, """
UPDATE usage_owners SET credential=$credential WHERE install_id=$id AND owner IN
(SELECT owner FROM usage_outbox WHERE usage_bucket_id=$bucket)
""",
                    ("$credential", secret), ("$id", installId), ("$bucket", usageBucketId));
            }
            // INSERT OR IGNORE leaves an existing owner row as it is, credential included; only
            // the refresh above can replace a credential.
            Execute(db, "INSERT OR IGNORE INTO usage_owners(owner,credential,install_id) VALUES($owner,$credential,$id)",
                ("$owner", owner), ("$credential", secret), ("$id", installId));
            // New rows start with zero counts and sealed=0, which lets NextBatch merge them;
            // scribe_metadata holds only what SafeScribe keeps.
            Execute(db, """
INSERT INTO usage_outbox(client_ref,read_session_id,owner,openai_tokens,tts_characters,openai_usage_incomplete,ready,writer,pid,process_start,created_ms,scribe_metadata,scribe_seconds,sealed,usage_bucket_id)
VALUES($ref,$session,$owner,0,0,0,$ready,$writer,$pid,$start,$created,$scribe,$seconds,0,$bucket)
""",
                ("$ref", clientRef), ("$session", readSessionId), ("$owner", owner),
                ("$writer", _writer), ("$pid", _pid), ("$start", _processStart),
                ("$created", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                ("$ready", scribe is null ? 0 : 1),
                ("$scribe", scribe is null ? null : JsonSerializer.Serialize(SafeScribe(scribe), ContractJson.Options)),
                ("$seconds", scribeStreaming ? 0 : null),
                ("$bucket", usageBucketId));
            transaction.Commit();
        }
        catch (SqliteException) { throw new NorriRiaApiException("USAGE_STORAGE_UNAVAILABLE"); }
        return clientRef;
    }

    /// <summary>
    /// Replaces, rather than adds to, the totals of this writer's unready row. Exactly one row must
    /// match, so a call after Complete, Dispose or recovery has made the row ready throws
    /// USAGE_STORAGE_UNAVAILABLE.
    /// </summary>
    public void Record(string clientRef, long openaiTokens, long ttsCharacters, bool openaiUsageIncomplete = false)
    {
        if (openaiTokens < 0 || ttsCharacters < 0) throw new ArgumentOutOfRangeException();
        lock (_sync) try
        {
            using var db = Open();
            if (Execute(db, "UPDATE usage_outbox SET openai_tokens=$tokens,tts_characters=$chars,openai_usage_incomplete=$incomplete WHERE client_ref=$ref AND ready=0 AND writer=$writer",
                ("$tokens", openaiTokens), ("$chars", ttsCharacters), ("$incomplete", openaiUsageIncomplete ? 1 : 0), ("$ref", clientRef), ("$writer", _writer)) != 1)
                throw new NorriRiaApiException("USAGE_STORAGE_UNAVAILABLE");
        }
        catch (SqliteException) { throw new NorriRiaApiException("USAGE_STORAGE_UNAVAILABLE"); }
    }
    /// <summary>
    /// Makes the row ready for NextBatch. The affected-row count is not checked, so an unknown or
    /// already ready client_ref changes nothing.
    /// </summary>
    public void Complete(string clientRef)
    {
        lock (_sync) try
        {
            using var db = Open();
            Execute(db, "UPDATE usage_outbox SET ready=1 WHERE client_ref=$ref AND writer=$writer", ("$ref", clientRef), ("$writer", _writer));
        }
        catch (SqliteException) { throw new NorriRiaApiException("USAGE_STORAGE_UNAVAILABLE"); }
    }

    public void RecordScribe(string clientRef, long streamedBytes)
    {
        if (streamedBytes < 0) throw new ArgumentOutOfRangeException(nameof(streamedBytes));
        // Rounds up to whole seconds: 48,000 bytes gives 1 + 1 = 2 seconds, 64,000 gives exactly
        // 2, and 0 gives 0.
        var seconds = streamedBytes / 32_000 + (streamedBytes % 32_000 == 0 ? 0 : 1); // PCM 16k 16-bit mono uploads 32,000 bytes/second.
        lock (_sync) try
        {
            using var db = Open();
            // Only rows begun with scribeStreaming have a non-null scribe_seconds, so only they
            // match; the new value replaces the old one.
            if (Execute(db, "UPDATE usage_outbox SET scribe_seconds=$seconds WHERE client_ref=$ref AND ready=0 AND writer=$writer AND scribe_seconds IS NOT NULL",
                ("$seconds", seconds), ("$ref", clientRef), ("$writer", _writer)) != 1)
                throw new NorriRiaApiException("USAGE_STORAGE_UNAVAILABLE");
        }
        catch (SqliteException) { throw new NorriRiaApiException("USAGE_STORAGE_UNAVAILABLE"); }
    }

    /// <summary>
    /// Counts the rows NextBatch could pick: ready ones with no blocked code.
    /// </summary>
    private static int CountReady(SqliteConnection db)
    {
        using var count = db.CreateCommand();
        count.CommandText = "SELECT count(*) FROM usage_outbox WHERE ready=1 AND blocked_code IS NULL";
        return Convert.ToInt32(count.ExecuteScalar());
    }
    public int ReadyCount { get { lock (_sync) { using var db = Open(); return CountReady(db); } } }
    /// <summary>
    /// Counts every row, including unready and blocked ones.
    /// </summary>
    public int PendingCount { get { lock (_sync) { using var db = Open(); using var command = db.CreateCommand(); command.CommandText = "SELECT count(*) FROM usage_outbox"; return Convert.ToInt32(command.ExecuteScalar()); } } }
    /// <summary>
    /// Returns one blocked code if any row is blocked; when several are, which one comes back is
    /// not defined.
    /// </summary>
    public string? BlockedFailureCode { get { lock (_sync) { using var db = Open(); using var command = db.CreateCommand(); command.CommandText = "SELECT blocked_code FROM usage_outbox WHERE blocked_code IS NOT NULL LIMIT 1"; return command.ExecuteScalar() as string; } } }
    /// <summary>
    /// Estimates across all owners how many reports NextBatch would build, using the same key as
    /// its grouping. Unsealed rows with complete OpenAI usage collapse per owner, per bucket or
    /// else session, and per scribe presence; every other row counts alone. A bucket group counts
    /// once, even though SplitBucket may turn it into several chunks.
    /// </summary>
    public int ReadyReportCount
    {
        get
        {
            lock (_sync)
            {
                using var db = Open();
                using var command = db.CreateCommand();
                command.CommandText = """
SELECT count(*) FROM (SELECT CASE
WHEN sealed=0 AND openai_usage_incomplete=0
THEN owner || ':' || ifnull('bucket:' || usage_bucket_id, 'session:' || read_session_id) || ':' || (scribe_seconds IS NOT NULL OR scribe_metadata IS NOT NULL)
ELSE client_ref END AS report_key
FROM usage_outbox WHERE ready=1 AND blocked_code IS NULL GROUP BY report_key)
""";
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }

    /// <summary>
    /// Builds the next batch for one owner: the one with the oldest ready, unblocked row that is
    /// not in excludedOwners. Returns null if there is none. Merging, splitting and sealing are
    /// committed before the method returns, so a batch resent after a failed upload reuses the same
    /// client_ref values.
    /// </summary>
    public PendingUsageBatch? NextBatch(int limit, ISet<string>? excludedOwners = null)
    {
        // limit caps the groups taken and, again, the reports returned.
        if (limit is < 1 or > 500) throw new ArgumentOutOfRangeException(nameof(limit));
        lock (_sync) using (var db = Open()) using (var transaction = db.BeginTransaction())
        {
            // The ready count before any merge or split, needed at the end to work out
            // StoredRowCount.
            var initial = CountReady(db);
            string? owner;
            using (var find = db.CreateCommand())
            {
                find.CommandText = "SELECT owner FROM usage_outbox WHERE ready=1 AND blocked_code IS NULL ORDER BY created_ms,client_ref LIMIT 1";
                if (excludedOwners is { Count: > 0 })
                {
                    // Each excluded owner is bound as its own $skipN parameter, so owner keys
                    // never enter the SQL text.
                    var names = excludedOwners.Select((ownerKey, index) =>
                    {
                        var name = "$skip" + index.ToString(CultureInfo.InvariantCulture);
                        find.Parameters.AddWithValue(name, ownerKey);
                        return name;
                    }).ToArray();
                    find.CommandText = "SELECT owner FROM usage_outbox WHERE ready=1 AND blocked_code IS NULL AND owner NOT IN (" + string.Join(",", names) + ") ORDER BY created_ms,client_ref LIMIT 1";
                }
                owner = find.ExecuteScalar() as string;
            }
            // Returning here disposes the transaction without a commit; nothing was written.
            if (owner is null) return null;
            string? deviceToken = null, installId = null;
            using (var credentialCommand = db.CreateCommand())
            {
                credentialCommand.CommandText = "SELECT credential,install_id FROM usage_owners WHERE owner=$owner";
                credentialCommand.Parameters.AddWithValue("$owner", owner);
                using var reader = credentialCommand.ExecuteReader();
                if (reader.Read())
                {
                    installId = reader.IsDBNull(1) ? null : reader.GetString(1);
                    // CurrentUser-scoped DPAPI decrypts only as the user that protected the token;
                    // demo owners hold NULL and give a null Credential.
                    if (!reader.IsDBNull(0))
                    {
                        var protectedCredential = (byte[])reader.GetValue(0);
                        var utf8 = ProtectedData.Unprotect(protectedCredential, null, DataProtectionScope.CurrentUser);
                        try { deviceToken = Encoding.UTF8.GetString(utf8); }
                        finally { Array.Clear(utf8); }
                    }
                }
            }
            // IsScribe holds the sealed column. Session and Created keep the stored session id and
            // creation time for rows that get split.
            var rows = new List<(UsageBatchReport Report, bool IsScribe, string Session, long Created)>();
            using (var select = db.CreateCommand())
            {
                select.CommandText = """
SELECT read_session_id,openai_tokens,tts_characters,openai_usage_incomplete,client_ref,
scribe_metadata,scribe_seconds,sealed,usage_bucket_id,created_ms FROM usage_outbox
WHERE ready=1 AND blocked_code IS NULL AND owner=$owner ORDER BY created_ms,client_ref
""";
                select.Parameters.AddWithValue("$owner", owner);
                using var reader = select.ExecuteReader();
                while (reader.Read())
                {
                    long? audio = reader.IsDBNull(6) ? null : reader.GetInt64(6);
                    if (!reader.IsDBNull(5))
                    {
                        using var document = JsonDocument.Parse(reader.GetString(5));
                        // Scribe metadata overrides the scribe_seconds column. For example,
                        // duration_ms 2,500 gives 2.5, which rounds up to 3, unless an ElevenLabs
                        // audio_duration_seconds value replaces it.
                        var durationSeconds = document.RootElement.GetProperty("duration_ms").GetDouble() / 1000;
                        if (document.RootElement.TryGetProperty("provider_usage", out var usage) && usage.TryGetProperty("elevenlabs", out var eleven) &&
                            eleven.TryGetProperty("audio_duration_seconds", out var provider) && provider.TryGetDouble(out var seconds))
                            durationSeconds = seconds; // Exact provider media length; the separate round-up remains the transport fallback.
                        // A negative duration is clamped to 0 before rounding up.
                        audio = (long)Math.Ceiling(Math.Max(0, durationSeconds));
                    }
                    var openaiUsageIncomplete = reader.GetInt32(3) != 0;
                    // Incomplete OpenAI usage drops the bucket, so the row is reported by session
                    // id; a report carries either a bucket id or a session id, never both.
                    var bucket = reader.IsDBNull(8) || openaiUsageIncomplete ? null : reader.GetString(8);
                    rows.Add((new UsageBatchReport
                    {
                        ReadSessionId = bucket is null ? reader.GetString(0) : null,
                        UsageBucketId = bucket,
                        OpenaiTokens = reader.GetInt64(1),
                        TtsCharacters = reader.GetInt64(2),
                        OpenaiUsageIncomplete = openaiUsageIncomplete,
                        ClientRef = reader.GetString(4),
                        ScribeSeconds = audio,
                    }, reader.GetInt32(7) != 0, reader.GetString(0), reader.GetInt64(9)));
                }
            }
            var reports = new List<UsageBatchReport>();
            // Grouping is by bucket, by session, by whether scribe seconds exist, and by a per-row
            // ref for sealed rows, which keeps each of those alone. Groups follow first-row order,
            // so Take keeps the oldest.
            foreach (var group in rows.GroupBy(row => (row.Report.UsageBucketId, row.Report.ReadSessionId, row.Report.ScribeSeconds is not null,
                // Incomplete OpenAI usage has no stable canonical group; never persist a count summed across rows.
                ungroupedRef: row.IsScribe || row.Report.OpenaiUsageIncomplete ? row.Report.ClientRef : null)).Take(limit))
            {
                var first = group.First().Report;
                // A sealed row was already merged or split by an earlier call and is resent
                // unchanged.
                if (group.First().IsScribe) { reports.Add(first); continue; }
                if (first.UsageBucketId is not null)
                {
                    long tokens = 0, chars = 0, total = 0;
                    // checked makes an overflowing sum throw; leaving the using block then rolls
                    // the transaction back.
                    foreach (var row in group) { tokens = checked(tokens + row.Report.OpenaiTokens); chars = checked(chars + row.Report.TtsCharacters); total = checked(total + (row.Report.ScribeSeconds ?? 0)); }
                    // Seconds are passed only when the group has scribe seconds, so non-scribe
                    // buckets keep a null ScribeSeconds.
                    var chunks = SplitBucket(first.UsageBucketId, tokens, chars, group.Key.Item3 ? total : null);
                    // Each chunk becomes a new sealed, ready row with the first row's creation
                    // time, so it keeps the group's place in created_ms order.
                    foreach (var chunk in chunks)
                        Execute(db, """
INSERT INTO usage_outbox(client_ref,read_session_id,owner,openai_tokens,tts_characters,
openai_usage_incomplete,ready,writer,pid,process_start,created_ms,scribe_seconds,sealed,usage_bucket_id)
VALUES($ref,$session,$owner,$tokens,$chars,0,1,$writer,$pid,$start,$created,$seconds,1,$bucket)
""",
                            ("$ref", chunk.ClientRef), ("$session", group.First().Session), ("$owner", owner), ("$tokens", chunk.OpenaiTokens),
                            ("$chars", chunk.TtsCharacters), ("$seconds", chunk.ScribeSeconds), ("$writer", _writer),
                            ("$pid", _pid), ("$start", _processStart), ("$created", group.First().Created),
                            ("$bucket", chunk.UsageBucketId));
                    // The unsealed source rows are deleted only after their chunk rows exist,
                    // inside the same transaction.
                    foreach (var row in group)
                        Execute(db, "DELETE FROM usage_outbox WHERE client_ref=$ref AND owner=$owner AND sealed=0",
                            ("$ref", row.Report.ClientRef), ("$owner", owner));
                    reports.AddRange(chunks);
                    continue;
                }
                // Session rows fold into the first row, which keeps its client_ref, and the rest
                // are deleted. Clearing scribe_metadata stops a later call from replacing the
                // summed scribe_seconds with the first row's metadata.
                if (group.Count() > 1)
                {
                    first.OpenaiTokens = group.Sum(row => row.Report.OpenaiTokens);
                    first.TtsCharacters = group.Sum(row => row.Report.TtsCharacters);
                    first.ScribeSeconds = group.Key.Item3 ? group.Sum(row => row.Report.ScribeSeconds!.Value) : null;
                    Execute(db, "UPDATE usage_outbox SET openai_tokens=$tokens,tts_characters=$chars,scribe_seconds=$seconds,scribe_metadata=NULL WHERE client_ref=$ref AND owner=$owner AND ready=1 AND sealed=0",
                        ("$tokens", first.OpenaiTokens), ("$chars", first.TtsCharacters), ("$seconds", first.ScribeSeconds),
                        ("$ref", first.ClientRef), ("$owner", owner));
                    foreach (var row in group.Skip(1))
                        Execute(db, "DELETE FROM usage_outbox WHERE client_ref=$ref AND owner=$owner AND sealed=0", ("$ref", row.Report.ClientRef), ("$owner", owner));
                }
                // Sealing makes later calls resend this row as it is; the bucket id is cleared so
                // the stored row matches the session-keyed report.
                Execute(db, "UPDATE usage_outbox SET sealed=1,usage_bucket_id=NULL WHERE client_ref=$ref AND owner=$owner", ("$ref", first.ClientRef), ("$owner", owner));
                reports.Add(first);
            }
            // Split chunks can push reports past limit; chunks beyond it stay as sealed, ready
            // rows for a later batch. Example: with 5 ready rows, three bucket rows become one
            // chunk, 3 rows stay ready, and the one report gives StoredRowCount 5 - 3 + 1 = 3.
            var batchReports = reports.Take(limit).ToArray();
            // Split rows replace one stored row with one or more bounded rows; count that difference exactly for local continuation.
            var storedCount = initial - CountReady(db) + batchReports.Length;
            transaction.Commit();
            return new PendingUsageBatch { Owner = owner, Credential = deviceToken, InstallId = installId, Reports = batchReports, StoredRowCount = storedCount };
        }
    }

    /// <summary>
    /// Splits bucket totals into chunks of at most int.MaxValue per count, each with a new
    /// client_ref, and always emits at least one chunk, even for all-zero totals. Example:
    /// 5,000,000,000 tokens and 10 characters give chunks of 2,147,483,647 and 10, then
    /// 2,147,483,647 and 0, then 705,032,706 and 0.
    /// </summary>
    private static List<UsageBatchReport> SplitBucket(string bucket, long tokens, long characters, long? seconds)
    {
        var units = Math.Max(tokens, Math.Max(characters, seconds ?? 0));
        // The largest count divided by int.MaxValue may not exceed 10,000, which allows at most
        // 10,001 chunks.
        if (units < 0 || units / int.MaxValue > 10_000) throw new NorriRiaApiException("USAGE_STORAGE_UNAVAILABLE");
        var output = new List<UsageBatchReport>();
        while (true)
        {
            var chunk = new UsageBatchReport { UsageBucketId = bucket, ClientRef = Guid.NewGuid().ToString(),
                OpenaiTokens = Math.Min(tokens, int.MaxValue), TtsCharacters = Math.Min(characters, int.MaxValue), ScribeSeconds = seconds is null ? null : Math.Min(seconds.Value, int.MaxValue) };
            output.Add(chunk);
            tokens -= chunk.OpenaiTokens;
            characters -= chunk.TtsCharacters;
            if (seconds is not null) seconds = seconds - chunk.ScribeSeconds;
            // The loop stops once every remaining count has been used up.
            if (tokens <= 0 && characters <= 0 && (seconds ?? 0) <= 0) break;
        }
        return output;
    }

    /// <summary>
    /// Parks a rejected batch: its rows keep their data but drop out of the ready counts and out of
    /// NextBatch. Only the three listed codes are accepted, and the sealed=1 filter limits the
    /// update to rows NextBatch has already sealed.
    /// </summary>
    public void Block(PendingUsageBatch batch, string code)
    {
        if (code is not ("USAGE_INVALID" or "USAGE_FORBIDDEN" or "USAGE_CONFLICT")) throw new ArgumentException(nameof(code));
        lock (_sync) using (var db = Open()) using (var transaction = db.BeginTransaction())
        {
            foreach (var report in batch.Reports)
                Execute(db, "UPDATE usage_outbox SET blocked_code=$code WHERE client_ref=$ref AND owner=$owner AND sealed=1", ("$code", code), ("$ref", report.ClientRef), ("$owner", batch.Owner));
            transaction.Commit();
        }
    }
    /// <summary>
    /// Deletes the sent rows, scoped by owner, then removes every owner row that has no outbox rows
    /// left, and its stored credential with it.
    /// </summary>
    public void Acknowledge(PendingUsageBatch batch)
    {
        lock (_sync) using (var db = Open()) using (var transaction = db.BeginTransaction())
        {
            foreach (var report in batch.Reports)
                Execute(db, "DELETE FROM usage_outbox WHERE client_ref=$ref AND owner=$owner AND ready=1", ("$ref", report.ClientRef), ("$owner", batch.Owner));
            Execute(db, "DELETE FROM usage_owners WHERE NOT EXISTS(SELECT 1 FROM usage_outbox WHERE usage_outbox.owner=usage_owners.owner)");
            transaction.Commit();
        }
    }

    /// <summary>
    /// Only this writer's unready rows change; other writers' rows and the database file are left
    /// as they are.
    /// </summary>
    public void Dispose()
    {
        lock (_sync) using (var db = Open())
            // Publish pending rows for a later launch.
            Execute(db, "UPDATE usage_outbox SET ready=1 WHERE writer=$writer AND ready=0", ("$writer", _writer));
    }

    /// <summary>
    /// Rebuilds a scribe report with only the fields to keep, and rejects other types or statuses.
    /// Provider usage is cut down to a finite, non-negative ElevenLabs audio_duration_seconds, the
    /// value NextBatch later prefers over duration_ms.
    /// </summary>
    private static UsageReport SafeScribe(UsageReport report)
    {
        if (report.Type != "scribe" || report.Status is not ("completed" or "cancelled" or "failed")) throw new ArgumentException();
        // ErrorCode is passed through NorriRiaApiException, and that exception's Code is stored
        // instead of the raw input.
        var safe = new UsageReport
        {
            SessionId = report.SessionId,
            Type = "scribe",
            Status = report.Status,
            DurationMs = Math.Max(0, report.DurationMs),
            FirstTextMs = report.FirstTextMs,
            ErrorCode = report.ErrorCode is null ? null : new NorriRiaApiException(report.ErrorCode).Code,
        };
        if (report.ProviderUsage.TryGetValue("elevenlabs", out var raw) && raw is Dictionary<string, object?> eleven &&
            eleven.TryGetValue("audio_duration_seconds", out var seconds) && seconds is double audio && double.IsFinite(audio) && audio >= 0)
            safe.ProviderUsage["elevenlabs"] = new Dictionary<string, object?> { ["audio_duration_seconds"] = audio };
        return safe;
    }
}

/// <summary>
/// NextBatch returns this, and the caller passes it back unchanged to Block or Acknowledge, which
/// scope their changes by Owner and by each report's ClientRef.
/// </summary>
internal sealed class PendingUsageBatch
{
    public string Owner { get; set; }
    public string? Credential { get; set; }
    public string? InstallId { get; set; }
    public UsageBatchReport[] Reports { get; set; }
    /// <summary>
    /// The number of stored rows the batch stands for; after merging or splitting it can differ
    /// from Reports.Length.
    /// </summary>
    public int StoredRowCount { get; set; }
}

/*
 * Runs one user read at a time. It gets a read session from the API and caches it, connects the
 * text and speech streaming clients, and pipes text into speech synthesis and playback. The text
 * comes from an image recognition stream, a plain string or a caller-supplied direct stream, and
 * passes through a bounded channel. A semaphore serializes reads, fixes, initialization and
 * quiescing. A generation counter under a lock lets Stop supersede a running read, so its late
 * audio or result is dropped. Each read or fix opens a usage ledger that is completed in its
 * finally block.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;

namespace ScreenReaderTool;

internal sealed class ReadSessionManager(
	INorriRiaApiClient api,
	IOpenAiTextStreamingClient openai,
	IElevenLabsStreamingClient eleven,
	Func<IStreamingPlayback> playback,
	UsageReporter usage) : IDisposable
{
	/// <summary>
	/// Guards _current, _generation and _lastSpokenText. Stop takes only this lock, not the
	/// semaphore, so it can cancel a read that is holding the semaphore.
	/// </summary>
	private readonly object _sync = new();
	/// <summary>
	/// Held for a whole read, fix, initialize or quiesce. ReadAsync and FixAsync call Stop before
	/// waiting, so a running operation is cancelled rather than waited out.
	/// </summary>
	private readonly SemaphoreSlim _exclusive = new(1, 1);
	/// <summary>
	/// Linked token source of the operation in progress. Finally blocks clear it only if it is
	/// still their own source, so a newer operation's source is never dropped.
	/// </summary>
	private CancellationTokenSource? _current;
	/// <summary>
	/// Bumped by Stop and by each new read or fix. Operations capture the value and compare it
	/// later; a mismatch means they were superseded and must end with OperationCanceledException.
	/// </summary>
	private int _generation;
	/// <summary>
	/// Cached session plus the owner, voice and pace it was built for; Session reuses it only when
	/// all three match.
	/// </summary>
	private ReadSessionResponse? _session;
	private string? _owner;
	private string? _voice;
	private string? _pace;
	/// <summary>
	/// Last denial (owner and code); Session rethrows it for that owner without calling the API
	/// until ResetAccess clears it.
	/// </summary>
	private string? _deniedOwner;
	private string? _deniedCode;
	private bool _disposed;
	/// <summary>
	/// Set only after playback drained and the generation still matched, so a stopped read never
	/// replaces it.
	/// </summary>
	private string _lastSpokenText = "";
	public string LastSpokenText
	{
		get
		{
			lock (_sync) return _lastSpokenText;
		}
	}
	public bool HasOpenSession => _session is not null && openai.IsOpen && eleven.IsOpen;

	public string? SessionVoiceId => _session?.Elevenlabs.VoiceId;
	public string? SessionVoiceName => _session?.Elevenlabs.VoiceName;
	/// <summary>Aborts the current read and its speech output immediately.</summary>
	public void Stop()
	{
		lock (_sync)
		{
			// Incremented even when nothing runs, so a read that has not yet registered its source
			// is still superseded once it checks.
			_generation++;
			if (_current is not null)
			{
				_current.Cancel();
				// Aborting the connections makes an in-flight stream return promptly; dropping the
				// session forces the next read to reconnect.
				Invalidate();
			}
		}
	}

	/// <summary>Aborts the provider connections and forgets the cached read session.</summary>
	private void Invalidate()
	{
		openai.Abort();
		eleven.Abort();
		_session = null;
	}

	public void ResetAccess()
	{
		lock (_sync)
		{
			// Clearing the denial lets the next Session call ask the server again for the same
			// owner.
			_deniedCode = _deniedOwner = null;
			Invalidate();
		}
	}

	public async Task InitializeAsync(string installId, string? credential,
		BootstrapResponse? bootstrap, string? voice, string pace, CancellationToken token)
	{
		// Lets a session be connected ahead of the first read, under the same semaphore as reads.
		await _exclusive.WaitAsync(token);
		try { await Session(installId, credential, bootstrap, voice, pace, token); }
		finally { _exclusive.Release(); }
	}

	/// <summary>Reuses the read session while its connections stay open and owner, voice and pace are unchanged.</summary>
	private async Task<ReadSessionResponse> Session(string installId, string? credential,
		BootstrapResponse? bootstrap, string? voice, string pace, CancellationToken token)
	{
		if (_disposed) throw new OperationCanceledException();
		// The cache and denial key: the credential, or "demo:" plus the install id when none is
		// given, e.g. install "abc" gives "demo:abc".
		string owner = credential ?? "demo:" + installId;
		if (_deniedOwner == owner) throw new NorriRiaApiException(_deniedCode!);
		if (bootstrap == null) throw new NorriRiaApiException("AUTH_FAILED");
		// Without a voice list only the default voice may be requested.
		if (bootstrap.Voices == null || bootstrap.Voices.Length == 0) voice = "";
		if (_session is { } cached && _owner == owner && _voice == voice && _pace == pace
			&& eleven.IsOpen && openai.IsOpen)
			return cached;
		// Modes: "claim_required" becomes DEMO_EXHAUSTED; "demo" proceeds; "active" proceeds only
		// with a credential; anything else is AUTH_FAILED.
		if (bootstrap.Mode == "claim_required") throw new NorriRiaApiException("DEMO_EXHAUSTED");
		if (bootstrap.Mode != "demo" && (bootstrap.Mode != "active" || credential == null))
			throw new NorriRiaApiException("AUTH_FAILED");
		Invalidate();
		// Attempt 0 may fail once with SESSION_EXPIRED or AUTH_FAILED and loop; the same error on
		// attempt 1 reaches the general catch and is rethrown.
		for (int attempt = 0; ; attempt++)
			{
				ReadSessionResponse? session = null;
				try
				{
					session = await api.ReadSessionAsync(new() { InstallId = installId, InputKind = "image",
						VoiceId = voice, Pace = pace }, credential, Guid.NewGuid(), token);
					// Either id field is accepted, but the value must parse as a GUID.
					session.SessionId ??= session.ReadSessionId;
					if (!Guid.TryParse(session.SessionId, out _) || session.Openai == null
						|| session.Elevenlabs == null || session.UsageReporting == null)
						throw new NorriRiaApiException("CLIENT_UPDATE_REQUIRED");
					session.Streaming ??= new();
					session.Openai.NormalizePublicResponse();
					session.Elevenlabs.NormalizePublicResponse();
					session.UsageReporting.Validate();
					// A fixed voice is a server-provider contract. If the response
					// does not name the requested voice, do not speak with fallback defaults.
					if (bootstrap.Voices is { Length: > 0 })
					{
						if (Array.Find(bootstrap.Voices, v => v.Id == voice) == null)
							throw new NorriRiaApiException("VOICE_NOT_ALLOWED");
						if (session.Elevenlabs.VoiceId != voice)
							throw new NorriRiaApiException("VOICE_NOT_ALLOWED");
					}
					// Pace maps to speed: slow 0.8, fast 1.2, anything else 1.0. A pacing tag is
					// prefixed only for the text_to_dialogue protocol.
					session.Elevenlabs.Speed = pace == "slow" ? 0.8 : pace == "fast" ? 1.2 : 1.0;
					session.Elevenlabs.PacingTag = session.Elevenlabs.Protocol == "text_to_dialogue"
						? pace == "slow" ? "[slowly] " : pace == "fast" ? "[rushed] " : ""
						: "";
					// The tag length is passed because each chunk sent to speech carries the tag,
					// which reduces the room left for text.
					session.Streaming.Validate(session.Elevenlabs.PacingTag.Length);
					session.Openai.Validate(); session.Elevenlabs.Validate();
					await openai.ConnectAsync(session.Openai, session.Streaming.ProviderTimeoutMs, token);
					await eleven.ConnectAsync(session.Elevenlabs, token);
					usage.Configure(session.UsageReporting);
					// The cache key is stored only after both connections and usage reporting
					// succeed, so a failed connect never leaves a reusable session.
					_owner = owner; _voice = voice; _pace = pace; _session = session;
					return session;
				}
				catch (NorriRiaApiException exception) when (
					exception.Code is "NO_CREDIT" or "DEMO_EXHAUSTED")
				{
					// Credit denials are remembered per owner, so later calls fail fast without
					// contacting the API.
					_deniedOwner = owner; _deniedCode = exception.Code; Invalidate(); throw;
				}
				catch (NorriRiaApiException exception) when (
					exception.Code is "SESSION_EXPIRED" or "AUTH_FAILED" && attempt == 0)
				{
					Invalidate();
				}
				catch { Invalidate(); throw; }
				finally
				{
					// Provider secrets are scrubbed on every path.
					if (session?.Openai != null) session.Openai.ClientSecret = null;
					if (session?.Elevenlabs != null) session.Elevenlabs.Token = null;
				}
		}
	}

	/// <summary>Serializes one user read so stop/new read cannot speak concurrently.</summary>
	public async Task<string> ReadAsync(
		string installId, string? deviceToken, BootstrapResponse? bootstrap,
		string? voiceId, string pace, byte[]? image, string? text,
		CancellationToken cancellation, Stopwatch? clock = null,
		Func<int, int, CancellationToken,
			IAsyncEnumerable<BufferedText>>? directText = null)
	{
		Stop();
		await _exclusive.WaitAsync(cancellation);
		// Supplied clocks let the caller time from its own start; the buffer and playback both
		// read this clock.
		clock ??= Stopwatch.StartNew();
		CancellationTokenSource active;
		int generation;
		lock (_sync)
		{
			active = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
			_current = active;
			generation = ++_generation;
			_lastSpokenText = "";
		}
		CancellationToken token = active.Token;
		var spoken = new StringBuilder();
		IStreamingPlayback? player = null;
		ReadUsageLedger? ledger = null;
		ReadSessionResponse? session = null;
		bool audioReceived = false;
		try
		{
			session = await Session(installId, deviceToken, bootstrap, voiceId, pace, token);
			ledger = usage.BeginReading(session.SessionId!, deviceToken, installId,
				session.UsageReporting!);
			// Usage counters are reset before recognition so the total later read belongs to this
			// read only.
			if (image != null)
			{
				session.Openai!.ReceivedUsage.Clear(); ledger.BeginOpenAiUsage();
			}
			player = playback();
			player.ConfigureBuffer(session.Streaming!.MaxAudioAheadMs);
			// Capacity in chunks: MaxBufferedChars / MaxChunkChars, at least 1. For example 2000 /
			// 250 allows 8 queued items before the producer waits.
			var queue = Channel.CreateBounded<BufferedText>(new BoundedChannelOptions(
				Math.Max(1, session.Streaming.MaxBufferedChars / session.Streaming.MaxChunkChars))
			{ SingleReader = true, SingleWriter = true });

			async Task ProduceAsync()
			{
				try
				{
					if (directText != null)
					{
						// Chunk limit is MaxChunkChars minus the pacing tag length; every item is
						// checked again below and any violation ends the read as INVALID_REQUEST.
						await foreach (BufferedText item in directText(
							session!.Streaming!.MaxChunkChars - session.Elevenlabs!.PacingTag.Length,
							session.Streaming.MaxSpokenChars, token).WithCancellation(token))
						{
							if (string.IsNullOrWhiteSpace(item.Text)
								|| item.Text.Length + session.Elevenlabs.PacingTag.Length > session.Streaming.MaxChunkChars
								|| spoken.Length + item.Text.Length > session.Streaming.MaxSpokenChars)
								throw new NorriRiaApiException("INVALID_REQUEST");
							spoken.Append(item.Text);
							Action? marker = item.BeforeAudio;
							await queue.Writer.WriteAsync(new BufferedText
							{
								Text = item.Text,
								CompleteSentence = item.CompleteSentence,
								FlushBoundary = item.FlushBoundary,
								BeforeAudio = marker == null ? null : () => player!.MarkNextAudio(marker)
							}, token);
						}
						queue.Writer.TryComplete();
						return;
					}
					var buffer = new TextPreBuffer(session!.Streaming!, session.Elevenlabs!.PacingTag.Length);
					IAsyncEnumerable<string> source = image != null
						? openai.ReadImageAsync(image, session.Openai!, session.Streaming!.ProviderTimeoutMs, token)
						: OneText(text, token);
					await using IAsyncEnumerator<string> reader = source.GetAsyncEnumerator(token);
					// One pending MoveNextAsync task is kept across loop turns, so a 50 ms timeout
					// never starts a second concurrent MoveNext.
					Task<bool> move = reader.MoveNextAsync().AsTask();
					while (true)
					{
						Task finished = await Task.WhenAny(move, Task.Delay(50, token));
						token.ThrowIfCancellationRequested();
						IReadOnlyList<BufferedText> ready;
						if (finished == move)
						{
							if (!await move)
							{
								foreach (BufferedText item in buffer.Complete(clock.ElapsedMilliseconds))
									await queue.Writer.WriteAsync(item, token);
								break;
							}
							string fragment = reader.Current;
							if (fragment == null || fragment.Length > session.Streaming!.MaxBufferedChars
								|| spoken.Length + fragment.Length > session.Streaming.MaxSpokenChars)
								throw new NorriRiaApiException("INVALID_REQUEST");
							spoken.Append(fragment);
							ready = buffer.Append(fragment, clock.ElapsedMilliseconds);
							move = reader.MoveNextAsync().AsTask();
						}
						else
						{
							// Timeouts give the buffer a chance to release held text on elapsed
							// time even when no fragment arrives.
							ready = buffer.Tick(clock.ElapsedMilliseconds);
						}
						foreach (BufferedText item in ready)
							await queue.Writer.WriteAsync(item, token);
					}
					if (image != null && session.Openai!.ReceivedUsage.TryGetValue("total_tokens", out long used))
						ledger!.OpenAiUsage(used);
					queue.Writer.TryComplete();
				}
				catch (Exception exception)
				{
					if (directText != null && exception is InvalidOperationException)
					{
						var failure = new DirectTextReadException(exception.Message, exception);
						// Completing the channel with the error makes the speech consumer see it;
						// cancelling stops the stream. Only InvalidOperationException from direct
						// text is wrapped as DirectTextReadException.
						queue.Writer.TryComplete(failure);
						active.Cancel();
						throw failure;
					}
					queue.Writer.TryComplete(exception);
					active.Cancel();
					throw;
				}
			}

			async Task AppendAudioAsync(byte[] bytes, CancellationToken ct)
			{
				token.ThrowIfCancellationRequested();
				ct.ThrowIfCancellationRequested();
				// Audio from a superseded read is rejected before it reaches the player.
				lock (_sync)
					if (generation != _generation)
						throw new OperationCanceledException();

				audioReceived = bytes.Length > 0 || audioReceived;
				// 24 kHz 16-bit mono is 48 bytes per millisecond, so 500 ms ahead gives 24000-byte
				// slices.
				int size = session!.Streaming!.MaxAudioAheadMs * 48; // 24 kHz, 16-bit.
				for (int offset = 0; offset < bytes.Length; offset += size)
				{
					byte[] part = new byte[Math.Min(size, bytes.Length - offset)];
					Array.Copy(bytes, offset, part, 0, part.Length);
					try { await player!.AddAsync(part, clock, token); }
					finally { Array.Clear(part); }
				}
			}

			Task produce = ProduceAsync();
			try
			{
				await eleven.StreamAsync(session.Elevenlabs!, session.Streaming,
					PrepareSpeech(queue.Reader.ReadAllAsync(token), session.Streaming.MaxChunkChars
						- session.Elevenlabs!.PacingTag.Length, token), AppendAudioAsync,
					ledger.BeforeTtsSend, token);
				await produce;
			}
			catch
			{
				active.Cancel();
				// The producer's own DirectTextReadException is surfaced only if the caller did
				// not cancel and no newer read started; otherwise the consumer's exception is
				// rethrown.
				try { await produce; }
				catch (DirectTextReadException) when (!cancellation.IsCancellationRequested
					&& generation == _generation) { throw; }
				catch { }
				throw;
			}
			// A read that produced no text or no audio bytes is reported as PROVIDER_UNAVAILABLE.
			if (!audioReceived || spoken.Length == 0) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
			await player.DrainAsync(token);
			token.ThrowIfCancellationRequested();
			lock (_sync)
			{
				if (generation != _generation) throw new OperationCanceledException();
				_lastSpokenText = spoken.ToString();
			}
			return spoken.ToString();
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested
			|| generation != _generation) { Invalidate(); throw; }
		catch (DirectTextReadException) { Invalidate(); throw; }
		catch (NorriRiaApiException) { Invalidate(); throw; }
		catch
		{
			Invalidate();
			throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
		}
		finally
		{
			try
			{
				if (image != null && session?.Openai?.ReceivedUsage.TryGetValue(
					"total_tokens", out long tokens) == true) ledger?.OpenAiUsage(tokens);
				// The ledger is completed on every outcome; disposal and semaphore release sit in
				// an inner finally so a ledger failure cannot keep the semaphore held.
				ledger?.Complete();
			}
			finally
			{
				player?.Dispose();
				lock (_sync)
				{
					if (ReferenceEquals(_current, active)) _current = null;
				}
				active.Dispose(); spoken.Clear(); _exclusive.Release();
			}
		}
	}

	/// <summary>One finished corrected text, produced without speaking.</summary>
	public async Task<string> FixAsync(string installId, string? credential,
		BootstrapResponse? bootstrap, string voice, string pace, string text,
		CancellationToken cancellation)
	{
		Stop(); await _exclusive.WaitAsync(cancellation);
		CancellationTokenSource active;
		int generation;
		lock (_sync)
		{
			active = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
			_current = active;
			generation = ++_generation;
		}
		ReadUsageLedger? ledger = null;
		ReadSessionResponse? session = null;
		try
		{
			session = await Session(installId, credential, bootstrap,
				voice, pace, active.Token);
			ledger = usage.BeginReading(session.SessionId!, credential, installId,
				session.UsageReporting!);
			session.Openai!.ReceivedUsage.Clear(); ledger.BeginOpenAiUsage();
			var result = new StringBuilder();
			await foreach (string fragment in openai.FixTextAsync(text,
				session.Openai, session.Streaming!.ProviderTimeoutMs, active.Token))
			{
				result.Append(fragment);
				// Corrected text is capped at 12,000 characters as it streams; exceeding the cap
				// ends the fix as INVALID_REQUEST.
				if (result.Length > 12_000) throw new NorriRiaApiException("INVALID_REQUEST");
			}
			active.Token.ThrowIfCancellationRequested();
			if (string.IsNullOrWhiteSpace(result.ToString())) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE");
			// A fix superseded by a later read or Stop returns nothing.
			lock (_sync) if (generation != _generation) throw new OperationCanceledException();
			return result.ToString();
		}
		catch { Invalidate(); throw; }
		finally
		{
			try
			{
				if (session?.Openai?.ReceivedUsage.TryGetValue("total_tokens", out long tokens) == true)
					ledger?.OpenAiUsage(tokens);
				ledger?.Complete();
			}
			finally
			{
				lock (_sync) if (ReferenceEquals(_current, active)) _current = null;
				active.Dispose(); _exclusive.Release();
			}
		}
	}

	/// <summary>
	/// Holds back a trailing run of token characters in a fragment that is neither a sentence end
	/// nor a flush point, so an identifier split across fragments is prepared whole. E.g. "see H2"
	/// then "O now" yields "see " and holds "H2", then prepares "H2O now".
	/// </summary>
	private static async IAsyncEnumerable<BufferedText> PrepareSpeech(
		IAsyncEnumerable<BufferedText> source, int limit,
		[EnumeratorCancellation] CancellationToken token)
	{
		string pending = "";
		Action? marker = null;
		bool inLongToken = false;
		await foreach (BufferedText item in source.WithCancellation(token))
		{
			// A new marker flushes the held-back text with its own marker first.
			if (pending.Length > 0 && item.BeforeAudio != null)
			{
				// The held text keeps its older marker, so each marker fires before the audio it
				// was attached to.
				foreach (BufferedText part in SplitSpeech(ChemicalFormulaReader.Prepare(pending),
					limit, marker, false, false))
					yield return part;
				pending = "";
				marker = null;
				inLongToken = false;
			}

			string spoken = pending + item.Text;
			Action? next = marker ?? item.BeforeAudio;
			pending = "";
			marker = null;
			int readable = 0;
			if (inLongToken)
			{
				// After a long run was released, its remaining leading token characters pass
				// through unprepared; the run ends at the first non-token character or at a
				// sentence or flush boundary.
				while (readable < spoken.Length && IsTokenCharacter(spoken[readable]))
					readable++;
				inLongToken = readable == spoken.Length;
			}
			int split = spoken.Length;
			if (!item.CompleteSentence && !item.FlushBoundary && !inLongToken)
			{
				while (split > readable && IsTokenCharacter(spoken[split - 1])) split--;
				// A long unspaced tail is not held back any longer.
				if (spoken.Length - split > 64) { inLongToken = true; split = spoken.Length; }
				else if (split < spoken.Length)
				{
					pending = spoken[split..];
					spoken = spoken[..split];
				}
			}
			// If everything was held back, the marker carries over to the next emitted text.
			if (spoken.Length == 0) { marker = next; continue; }
			string prepared = inLongToken && readable == 0 ? spoken
				: readable > 0 ? spoken[..readable] + ChemicalFormulaReader.Prepare(spoken[readable..])
				: ChemicalFormulaReader.Prepare(spoken);
			foreach (BufferedText part in SplitSpeech(prepared, limit,
				next, item.CompleteSentence && pending.Length == 0,
				item.FlushBoundary && pending.Length == 0))
				yield return part;
			if (item.CompleteSentence || item.FlushBoundary) inLongToken = false;
		}

		if (pending.Length > 0)
		{
			foreach (BufferedText part in SplitSpeech(ChemicalFormulaReader.Prepare(pending),
				limit, marker, false, false))
				yield return part;
		}
	}

	private static bool IsTokenCharacter(char c) => char.IsLetter(c)
		|| char.IsNumber(c) || c is '-' or '/' or '@' or '_';

	private static IEnumerable<BufferedText> SplitSpeech(string text, int limit,
		Action? marker, bool complete, bool flush)
	{
		int offset = 0;
		bool first = true;
		while (offset < text.Length)
		{
			// Chunks of at most limit characters, broken after the last space in the window if
			// there is one. With limit 10, "hello big world" gives "hello big " then "world".
			int count = Math.Min(limit, text.Length - offset);
			if (offset + count < text.Length)
			{
				// Try not to split an identifier/error, but never block playback.
				int space = text.LastIndexOf(' ', offset + count - 1, count);
				if (space >= offset) count = space - offset + 1;
				// A surrogate pair is never split between chunks.
				if (char.IsHighSurrogate(text[offset + count - 1])
					&& char.IsLowSurrogate(text[offset + count])) count--;
			}
			bool last = offset + count == text.Length;
			yield return new BufferedText
			{
				Text = text[offset..(offset + count)],
				BeforeAudio = first ? marker : null,
				CompleteSentence = last && complete,
				FlushBoundary = last && flush
			};
			first = false;
			offset += count;
		}
	}

	/// <summary>
	/// Plain text is fed in 1000-character slices with a yield between them, so it follows the same
	/// buffered path as streamed recognition; null text yields nothing.
	/// </summary>
	private static async IAsyncEnumerable<string> OneText(string? text,
		[EnumeratorCancellation] CancellationToken token)
	{
		for (int offset = 0; offset < (text?.Length ?? 0); offset += 1000)
		{
			token.ThrowIfCancellationRequested();
			yield return text!.Substring(offset, Math.Min(1000, text.Length - offset));
			await Task.Yield();
		}
	}

	/// <summary>
	/// Waits for the running operation to finish after stopping it, then drops the connections.
	/// </summary>
	public async Task QuiesceAsync(CancellationToken token)
	{
		Stop();
		await _exclusive.WaitAsync(token);
		try { Invalidate(); }
		finally { _exclusive.Release(); }
	}

	public async Task ShutdownAsync(CancellationToken token)
	{
		// Once set, Session throws OperationCanceledException, so no new session is opened.
		_disposed = true;
		await QuiesceAsync(token);
	}

	/// <summary>
	/// Unlike ShutdownAsync, this does not wait for the semaphore; it stops, aborts and clears the
	/// last spoken text immediately.
	/// </summary>
	public void Dispose()
	{
		_disposed = true;
		Stop();
		Invalidate();
		lock (_sync) _lastSpokenText = "";
	}
}

using System.Collections.Concurrent;
using System.IO.Hashing;
using ZALNEVIK.Core.Data;
using ZALNEVIK.Core.Kfn;
using ZALNEVIK.Core.Lyrics;
using ZALNEVIK.Core.Midi;
using ZALNEVIK.Core.Mkf;

namespace ZALNEVIK.Core.Library;

/// <summary>
/// Walks a music folder, classifies every file into a song (an audio file optionally paired with a
/// .cdg graphics file and/or a .lrc lyric file), reads embedded lyrics from MP3s, and keeps the
/// SongRepository in step with disk - adding new files and marking vanished ones missing.
/// </summary>
public sealed class LibraryScanner
{
	public static readonly string[] AudioExtensions = [".mp3", ".wav", ".m4a", ".aac", ".wma", ".flac"];

	private readonly SongRepository _songs;

	public LibraryScanner(SongRepository songs) => _songs = songs;

	/// <summary>
	/// Scans <paramref name="root"/> and registers what it finds. Runs the scan on the thread pool.
	/// Cancellation leaves the repository valid but incomplete (partial batches are committed as
	/// they go).
	/// </summary>
	public Task<ScanResult> ScanAsync(string root, IProgress<ScanProgress>? progress = null,
		CancellationToken ct = default, bool recursive = true, ScanPriority? priority = null) =>
		Task.Run(() => Scan(root, progress, ct, recursive, priority), ct);

	/// <summary>
	/// Scans a subtree - a whole root, or just the folder that changed under the watcher. Only that
	/// subtree's rows are considered missing or vanished; the rest of the base is another folder's.
	/// </summary>
	public ScanResult Scan(string root, IProgress<ScanProgress>? progress,
		CancellationToken ct, bool recursive = true, ScanPriority? priority = null)
	{
		var started = DateTime.UtcNow;
		root = LibraryPaths.Normalize(root);
		if (!Directory.Exists(root))
			return Vanished(root, recursive, started);

		var candidates = Enumerate(root, recursive, progress, ct);

		// Everything already known under the root, so unchanged files are skipped and files that
		// have gone away get marked. Path comparison is on the normalized form.
		var index = _songs.GetIndexUnder(root, recursive);
		int processed = 0, added = 0, updated = 0, unchanged = 0, errors = 0;

		// Case-insensitive, to match the SamePath comparison.
		var seen = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
		var pending = new ConcurrentQueue<SongRecord>();
		var flushLock = new object();

		void FlushPending(bool force)
		{
			// The count is read outside the lock, so a racing thread may already have drained the
			// queue. Items enqueued during a drain join the same batch, which can exceed
			// BatchSize.
			if (!force && pending.Count < BatchSize) return;
			lock (flushLock)
			{
				var batch = new List<SongRecord>(BatchSize);
				while (pending.TryDequeue(out var r)) batch.Add(r);
				_songs.UpsertBatch(batch);
			}
		}

		// Hashing a 32 KB head, two Mp3Info reads and the SongRecord build are all BCL native work with
		// no per-call scratch, so several threads raise throughput on a cold cache.
		Parallel.ForEach(Partitioner.Create(InWorkOrder(candidates, root, priority),
			EnumerablePartitionerOptions.NoBuffering),
			new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
			cand =>
			{
				var audio = cand.AudioPath;
				// Recorded before the file is read, so a file that fails below is never counted as
				// vanished and keeps its row.
				seen.TryAdd(audio, 0);
				bool wasUnchanged = false, wasAdded = false, wasUpdated = false;
				try
				{
					var fi = new FileInfo(audio);
					long mtime = fi.LastWriteTimeUtc.Ticks;
					long size = fi.Length;

					// A song is unchanged only if size, mtime and both companion paths match.
					// Adding or removing a .cdg or .lrc beside an untouched audio file re-analyzes
					// it.
					if (index.TryGetValue(audio, out var known)
						&& known.Size == size && known.Mtime == mtime
						&& SamePath(known.CdgPath, cand.CdgPath) && SamePath(known.LrcPath, cand.LrcPath))
					{
						wasUnchanged = true;
					}
					else
					{
						pending.Enqueue(Analyze(cand, size, mtime));
						if (known is null) wasAdded = true; else wasUpdated = true;
					}
				}
				catch (OperationCanceledException) { throw; }
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidDataException)
				{
					// One unreadable file must not abort the scan - everything re-checks on disk at play time.
					Interlocked.Increment(ref errors);
					ErrorLog.Log("scan skipped " + audio, ex);
				}
				// Set only after the try, so each file bumps at most one counter, and an errored
				// file bumps none.
				if (wasUnchanged) Interlocked.Increment(ref unchanged);
				if (wasAdded) Interlocked.Increment(ref added);
				if (wasUpdated) Interlocked.Increment(ref updated);

				FlushPending(false);
				int done = Interlocked.Increment(ref processed);
				// Throttled - reporting every file showed up as CPU for no gain.
				if (progress is not null && (done % 50 == 0 || done == candidates.Count))
					progress.Report(new ScanProgress(ScanPhase.Analyzing, done, candidates.Count, audio));
			});
		// Writes the remainder, fewer than BatchSize, left after the loop.
		FlushPending(true);

		// Rows already flagged missing are left out, so the count holds only files gone since the
		// last scan.
		var vanished = index.Values
			.Where(r => !r.Missing && !seen.ContainsKey(r.Path))
			.Select(r => r.Id)
			.ToList();
		_songs.SetMissing(vanished, missing: true);
		_songs.PurgeMissing();
		_songs.ResolveFileNames();

		return new ScanResult(candidates.Count, added, updated, unchanged, vanished.Count, errors, DateTime.UtcNow - started);
	}

	private ScanResult Vanished(string root, bool recursive, DateTime started)
	{
		// A change under a folder that was renamed or deleted. The folder's parent - reachable if it
		// still exists - decides whether the subtree's rows are marked.
		var parent = Path.GetDirectoryName(root);
		// If the parent is gone too, nothing is marked, and rows under a root that is unreachable
		// as a whole are kept.
		if (parent is null || !Directory.Exists(parent))
			return new ScanResult(0, 0, 0, 0, 0, 0, DateTime.UtcNow - started);

		var vanished = _songs.GetIndexUnder(root, recursive).Values
			.Where(r => !r.Missing).Select(r => r.Id).ToList();
		_songs.SetMissing(vanished, missing: true);
		_songs.PurgeMissing();
		return new ScanResult(0, 0, 0, 0, vanished.Count, 0, DateTime.UtcNow - started);
	}

	/// <summary>
	/// Returns a song row for a single file that may be outside any known library - used when the
	/// user opens a file directly. Registers it (without a folder root) and returns the row.
	/// </summary>
	public static SongListItem GetOrAdd(SongRepository songs, string path)
	{
		path = Path.GetFullPath(path);
		var existing = songs.GetByPath(path);
		// A row marked missing is re-analyzed and upserted rather than returned.
		if (existing is not null && !existing.Missing)
			return existing;

		var cand = Candidate.ForFile(path);
		var fi = new FileInfo(path);
		songs.UpsertBatch([Analyze(cand, fi.Length, fi.LastWriteTimeUtc.Ticks)]);
		return songs.GetByPath(path)!;
	}

	public static SongRecord Analyze(Candidate cand, long size, long mtime)
	{
		var rec = AnalyzeTags(cand, size, mtime);
		// a missing tag title falls back to the cleaned-up file name, flagged as file-derived
		return rec with
		{
			Title = rec.Title.Length > 0 ? rec.Title : FilenameMetadata.CleanName(rec.Path),
			ArtistFromFile = rec.Artist is null,
			TitleFromFile = rec.Title.Length == 0,
		};
	}

	private static SongRecord AnalyzeTags(Candidate cand, long size, long mtime)
	{
		if (MidiFile.IsMidiPath(cand.AudioPath)) return AnalyzeMidi(cand, size, mtime);
		if (KfnFile.IsKfnPath(cand.AudioPath)) return AnalyzeKfn(cand, size, mtime);
		if (MkfFile.IsMkfPath(cand.AudioPath)) return AnalyzeMkf(cand, size, mtime);
		if (VideoFile.IsVideoPath(cand.AudioPath)) return AnalyzeVideo(cand, size, mtime);
		var (head, tail) = Id3LyricsParser.ReadHeadAndTail(cand.AudioPath);
		bool isMp3 = cand.AudioPath.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);
		// For non-MP3s the default info has IsMp3 false, so ContentKey takes the size-plus-head
		// branch and the duration is 0.
		var mp3 = isMp3 ? Mp3Info.Analyze(head, tail, size) : default;

		// only MP3s are probed for ID3 tags and embedded lyrics, over a three-minute timeline
		var probe = isMp3
			? Id3LyricsParser.ProbeBuffers(head, tail, 180000)
			: new ParsedLyricsResult(null, null, null, LyricsSource.None, null);
		var kind = ChooseKind(cand, probe.Source);

		return new SongRecord(
			cand.AudioPath, cand.CdgPath, cand.LrcPath, kind,
			// a blank artist tag counts as none
			string.IsNullOrWhiteSpace(probe.Artist) ? null : probe.Artist.Trim(),
			probe.Title?.Trim() ?? "", mp3.DurationMs, size, mtime,
			ContentKey(head, mp3, size));
	}

	private static SongRecord AnalyzeMidi(Candidate cand, long size, long mtime)
	{
		var data = File.ReadAllBytes(cand.AudioPath);
		var midi = MidiFile.Parse(data);
		var lyrics = MidiLyrics.Extract(midi);
		return new SongRecord(
			cand.AudioPath, null, null,
			lyrics.Items.Count > 0 ? SongKind.Kar : SongKind.None,
			lyrics.Artist, lyrics.Title ?? "",
			midi.DurationMs + MidiSequencer.TailMs,
			size, mtime, ContentKey(data, default, size));
	}

	private static SongRecord AnalyzeKfn(Candidate cand, long size, long mtime)
	{
		var k = KfnFile.Open(cand.AudioPath);
		var ini = k.ReadSongIni();
		int lyricCount = ini?.Lyrics(null).Count ?? 0;
		var (title, artist) = k.TitleAndArtist(ini);

		byte[] head = [];
		var mp3 = default(Mp3AudioInfo);
		long hashLength = size;
		var audioEntry = k.MusicEntry(ini);
		// With no music entry, head stays empty, so the key depends on the file size alone.
		if (audioEntry is not null)
		{
			using var s = k.OpenEntry(audioEntry);
			var (h, t) = Id3LyricsParser.ReadHeadAndTail(s);
			head = h;
			hashLength = audioEntry.Length;
			if (audioEntry.Extension == ".mp3") mp3 = Mp3Info.Analyze(h, t, hashLength);
		}
		return new SongRecord(
			cand.AudioPath, null, null,
			lyricCount > 0 ? SongKind.Kfn : SongKind.None,
			artist, title ?? "",
			mp3.DurationMs, size, mtime, ContentKey(head, mp3, hashLength));
	}

	private static SongRecord AnalyzeMkf(Candidate cand, long size, long mtime)
	{
		var k = MkfFile.Open(cand.AudioPath);
		int lyricCount = k.Lyrics(null).Count;
		byte[] head, tail;
		using (var s = k.OpenAudio())
			(head, tail) = Id3LyricsParser.ReadHeadAndTail(s);
		var mp3 = Mp3Info.Analyze(head, tail, k.AudioLength);
		return new SongRecord(
			cand.AudioPath, null, null,
			lyricCount > 0 ? SongKind.Mkf : SongKind.None,
			null, "",
			mp3.DurationMs, size, mtime, ContentKey(head, mp3, k.AudioLength));
	}

	private static SongRecord AnalyzeVideo(Candidate cand, long size, long mtime)
	{
		var (head, _) = Id3LyricsParser.ReadHeadAndTail(cand.AudioPath);
		// Duration is unknown without an MP4 parser; the player reports it once the file opens.
		return new SongRecord(
			cand.AudioPath, null, null, SongKind.Video,
			null, "", 0, size, mtime, ContentKey(head, default, size));
	}

	public static SongKind ChooseKind(Candidate cand, LyricsSource embedded)
	{
		// Precedence: CDG graphics, then SYLT synced lyrics, then a sibling .lrc, then the other
		// embedded forms. A .cdg always wins over any lyrics.
		if (cand.CdgPath is not null) return SongKind.Cdg;
		if (embedded == LyricsSource.Sylt) return SongKind.Sylt;
		if (cand.LrcPath is not null) return SongKind.LrcFile;
		return embedded switch
		{
			LyricsSource.UsltLrc => SongKind.UsltLrc,
			LyricsSource.Lyrics3 => SongKind.Lyrics3,
			LyricsSource.UsltPlain => SongKind.UsltPlain,
			_ => SongKind.None,
		};
	}

	/// <summary>
	/// A cheap identity for a song. For MP3s: audio length plus a hash of up to 32 KB of audio after
	/// the tag, so retagging doesn't change it. Otherwise: size plus a hash of up to 64 KB of the head.
	/// </summary>
	public static string ContentKey(byte[] head, Mp3AudioInfo mp3, long size)
	{
		// A tag longer than the head buffer leaves no audio bytes to hash, so the key falls back
		// to the file form. The "a" and "f" prefixes keep the two forms from colliding.
		if (mp3.IsMp3 && mp3.AudioStart < head.Length)
		{
			int len = Math.Min(32768, head.Length - mp3.AudioStart);
			var hash = XxHash64.HashToUInt64(head.AsSpan(mp3.AudioStart, len));
			return $"a{mp3.AudioLength:x}-{hash:x16}";
		}
		var keyHash = XxHash64.HashToUInt64(head.AsSpan(0, Math.Min(Id3LyricsParser.HeadAudioBytes, head.Length)));
		// Example: a 5,000,000-byte file with no MP3 audio info gives "f4c4b40-" followed by 16
		// hex digits.
		return $"f{size:x}-{keyHash:x16}";
	}

	public static bool IsLibraryFile(string path)
	{
		var ext = Path.GetExtension(path);
		return ext.Equals(".cdg", StringComparison.OrdinalIgnoreCase)
			|| ext.Equals(".lrc", StringComparison.OrdinalIgnoreCase)
			|| AudioExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)
			|| IsStandalone(path);
	}

	/// <summary>The song a given file belongs to: its audio sibling if it is a CDG/LRC.</summary>
	public static string? SongFile(string path)
	{
		var ext = Path.GetExtension(path);
		if (!ext.Equals(".cdg", StringComparison.OrdinalIgnoreCase)
			&& !ext.Equals(".lrc", StringComparison.OrdinalIgnoreCase))
			return path;
		// Tries AudioExtensions in order, so an .mp3 sibling wins. Returns null when no audio
		// sibling exists, and standalone formats are never returned.
		return AudioExtensions.Select(a => Path.ChangeExtension(path, a)).FirstOrDefault(File.Exists);
	}

	private static bool IsStandalone(string path) =>
		MidiFile.IsMidiPath(path) || KfnFile.IsKfnPath(path) || MkfFile.IsMkfPath(path) || VideoFile.IsVideoPath(path);

	private const int BatchSize = 200;

	private const int EnumerateReportEvery = 500;

	/// <summary>
	/// Pairs each audio file with the .cdg/.lrc that shares its stem. When both an .mp3 and, say, a
	/// .wav share a stem, the .mp3 wins because it's the only format that can carry embedded lyrics.
	/// </summary>
	internal static List<Candidate> Enumerate(string root, bool recursive, IProgress<ScanProgress>? progress, CancellationToken ct)
	{
		var dirOpts = new EnumerationOptions
		{
			RecurseSubdirectories = recursive,
			IgnoreInaccessible = true,
			AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
		};

		var audio = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var cdg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var lrc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var standalone = new List<string>();

		progress?.Report(new ScanProgress(ScanPhase.Enumerating, 0, 0, null));
		foreach (var file in Directory.EnumerateFiles(root, "*", dirOpts))
		{
			ct.ThrowIfCancellationRequested();
			var ext = Path.GetExtension(file);
			// The stem is the full path without its extension, so pairing works only within one
			// folder. A file with no extension keeps its whole path as the stem.
			var stem = file[..^ext.Length];

			// Standalone formats are checked first and never receive .cdg or .lrc companions.
			if (IsStandalone(file))
			{
				standalone.Add(file);
			}
			else if (ext.Equals(".cdg", StringComparison.OrdinalIgnoreCase))
			{
				cdg[stem] = file;
			}
			else if (ext.Equals(".lrc", StringComparison.OrdinalIgnoreCase))
			{
				lrc[stem] = file;
			}
			else if (AudioExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
			{
				// The first audio file of a stem counts; an .mp3 replaces whatever came before it.
				// Progress is reported only when a new stem is added.
				bool first = !audio.TryGetValue(stem, out _);
				// Between two non-MP3 formats, whichever the file system lists first stays.
				if (first || ext.Equals(".mp3", StringComparison.OrdinalIgnoreCase))
					audio[stem] = file;
				if (first && progress is not null && audio.Count % EnumerateReportEvery == 0)
					progress.Report(new ScanProgress(ScanPhase.Enumerating, audio.Count, 0, file));
			}
		}

		// Sorting by folder, then name, gives the folder-grouped batch order that InWorkOrder
		// falls back to.
		return audio.Values
			.Concat(standalone)
			.OrderBy(Path.GetDirectoryName, StringComparer.OrdinalIgnoreCase)
			.ThenBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
			.Select(file => IsStandalone(file)
				? new Candidate(file, null, null)
				: new Candidate(file,
					cdg.GetValueOrDefault(file[..^Path.GetExtension(file).Length]),
					lrc.GetValueOrDefault(file[..^Path.GetExtension(file).Length])))
			.ToList();
	}

	/// <summary>
	/// Candidate order with priority folders first - the most recently raised folder drains first,
	/// and new ones are picked up between items - then the rest in <paramref name="candidates"/>'
	/// own order. Only priority folders under <paramref name="root"/> count. Every candidate appears
	/// exactly once whatever the priorities hold.
	/// </summary>
	internal static IEnumerable<Candidate> InWorkOrder(List<Candidate> candidates, string root, ScanPriority? priority)
	{
		// no priority queue - the batch's own (folder-grouped) order, e.g. a watcher rescan
		if (priority is null)
		{
			foreach (var c in candidates)
				yield return c;
			yield break;
		}

		// The flags keep every candidate to exactly one yield, even when a nested folder is raised
		// after its parent and their index lists overlap.
		var taken = new bool[candidates.Count];
		var active = new List<(int[] Files, int Next)>();
		int seen = 0, next = 0;

		while (true)
		{
			// Polled before every item. With the NoBuffering partitioner, a folder raised mid-scan
			// reorders the very next file a worker pulls.
			foreach (var folder in priority.Since(ref seen))
			{
				if (!LibraryPaths.IsUnder(folder, root))
					continue;

				var indexes = candidates
					.Select((c, index) => (c, index))
					.Where(x => !taken[x.index]
						&& LibraryPaths.IsSameOrUnder(LibraryPaths.FolderOf(x.c.AudioPath), folder))
					.Select(x => x.index)
					.ToArray();

				if (indexes.Length > 0)
					active.Add((indexes, 0));
			}

			// drain the most recently raised subtree; its exhausted branches drop off the stack
			int pick = -1;
			while (pick < 0 && active.Count > 0)
			{
				// The top of the stack is the latest raised folder. Entries already taken through
				// another folder are skipped, and an exhausted list is popped so the one below
				// resumes.
				var (indexes, at) = active[^1];
				while (at < indexes.Length && taken[indexes[at]])
					at++;

				if (at < indexes.Length)
				{
					pick = indexes[at];
					active[^1] = (indexes, at + 1);
				}
				else
				{
					active.RemoveAt(active.Count - 1);
				}
			}

			// nothing in a priority folder is left; fall back to the batch order
			if (pick < 0)
			{
				// This cursor only moves forward, past items a priority folder already took.
				// Reaching the end means every candidate has been yielded.
				while (next < candidates.Count && taken[next])
					next++;
				if (next == candidates.Count)
					yield break;
				pick = next++;
			}

			taken[pick] = true;
			yield return candidates[pick];
		}
	}

	private static bool SamePath(string? a, string? b) =>
		string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	public sealed record Candidate(string AudioPath, string? CdgPath, string? LrcPath)
	{
		public static Candidate ForFile(string audioPath)
		{
			if (IsStandalone(audioPath))
				return new Candidate(audioPath, null, null);
			// Companions are probed on disk directly, since no enumeration has collected them.
			var stem = Path.Combine(Path.GetDirectoryName(audioPath) ?? "", Path.GetFileNameWithoutExtension(audioPath));
			var cdg = File.Exists(stem + ".cdg") ? stem + ".cdg" : null;
			var lrc = File.Exists(stem + ".lrc") ? stem + ".lrc" : null;
			return new Candidate(audioPath, cdg, lrc);
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZALNEVIK.Core.Library;

/// <summary>
/// Filesystem watcher with coalescing: raw events arrive in bursts, such as a copy onto the
/// drive or a large rename, so they accumulate and a quiet period turns them into one callback
/// carrying the folders that actually changed. Only the folders those files sit in change, not
/// the library.
/// </summary>
public sealed class LibraryWatcher : IDisposable
{
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly Lock _lock = new();
    private readonly List<FolderChange> _pending = [];
    private readonly Timer _timer;
    private bool _fullScan, _disposed;

    public event Action<WatcherBatch>? Changed;

    public TimeSpan Quiet { get; }
    public int WatchedCount => _watchers.Count;

    /// <summary>
    /// A root that cannot be watched (missing, unreachable, no permission) is skipped, so that
    /// attaching does not fail because one of several drives is away.
    /// </summary>
    public LibraryWatcher(IEnumerable<string> roots, TimeSpan? quiet = null)
    {
        Quiet = quiet ?? TimeSpan.FromSeconds(2);
        _timer = new Timer(_ => Flush()); // one-shot: (re)armed by Add, fires once the burst has been quiet for Quiet

        foreach (string root in roots)
        {
            try
            {
                var w = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    InternalBufferSize = 64 * 1024, // bursty copies overflow the 8 KB default
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                 | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                w.Created += (_, e) => OnAppeared(e.FullPath);
                w.Changed += (_, e) => OnChanged(e.FullPath);
                // A removed audio file changes its folder; a removed folder is an unknown
                // number of audio files deeper, so that one has to rescan wholesale.
                w.Deleted += (_, e) => OnGone(e.FullPath);
                // A rename is treated as a removal at the old path plus an arrival at the new one,
                // so both folders are re-indexed.
                w.Renamed += (_, e) => { OnGone(e.OldFullPath); OnAppeared(e.FullPath); };
                w.Error += (_, _) => Add(null); // overflow: per-event info is lost, the whole tree is suspect
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException
                                          or PlatformNotSupportedException) { }
        }
    }

    private void OnAppeared(string path)
    {
        // A new folder may already hold files moved in with it, so it is scanned recursively.
        if (LibraryScanner.IsLibraryFile(path)) Add(new FolderChange(LibraryPaths.FolderOf(path), false));
        else if (Directory.Exists(path)) Add(new FolderChange(path, true));
    }

    private void OnChanged(string path)
    {
        if (LibraryScanner.IsLibraryFile(path)) Add(new FolderChange(LibraryPaths.FolderOf(path), false));
    }

    private void OnGone(string path)
    {
        if (LibraryScanner.IsLibraryFile(path)) Add(new FolderChange(LibraryPaths.FolderOf(path), false));
        else Add(new FolderChange(path, true)); // unknown depth of audio below it: whole subtree
    }

    private void Add(FolderChange? change)
    {
        lock (_lock)
        {
            if (_disposed) return;
            // A null change means the tree is suspect: any pending folder list is discarded at
            // flush in favour of a full scan.
            if (change is { } c) _pending.Add(c);
            else _fullScan = true;
            // Every event pushes the deadline out again, so a steady stream of events delays the
            // callback until the stream pauses for Quiet.
            _timer.Change(Quiet, Timeout.InfiniteTimeSpan); // restart the quiet clock
        }
    }

    private void Flush()
    {
        WatcherBatch batch;
        lock (_lock)
        {
            // The timer can fire after Dispose or after a batch was already taken; both produce no
            // callback.
            if (_disposed || (_pending.Count == 0 && !_fullScan)) return;
            // A full scan carries no folder list, since every folder is rescanned anyway.
            batch = new WatcherBatch(_fullScan ? [] : Merge(_pending), _fullScan);
            _pending.Clear();
            _fullScan = false;
        }
        // Raised outside the lock so a slow handler does not block incoming events; events
        // arriving meanwhile start the next batch.
        Changed?.Invoke(batch);
    }

    /// <summary>
    /// Drops redundant entries: the same folder listed more than once collapses to one entry
    /// (recursive if any of them was), and an entry inside a recursive one is dropped, since the
    /// recursive scan covers it. Case-insensitive.
    /// </summary>
    public static List<FolderChange> Merge(IEnumerable<FolderChange> changes)
    {
        var byFolder = new Dictionary<string, FolderChange>(StringComparer.OrdinalIgnoreCase);
        foreach (var change in changes)
        {
            // Trimming the trailing separator makes "a\b\" and "a\b" the same key.
            string folder = Path.TrimEndingDirectorySeparator(change.Folder);
            // Recursive wins over non-recursive for the same folder, whatever the order of the
            // entries.
            byFolder[folder] = new FolderChange(folder, change.Recursive
                                                        || (byFolder.TryGetValue(folder, out var prev) && prev.Recursive));
        }
        var recursiveFolders = byFolder.Values.Where(c => c.Recursive).Select(c => c.Folder).ToList();
        // Sorted by path, so the result does not depend on input order
        return byFolder.Values
            .Where(c => !recursiveFolders.Any(r => LibraryPaths.IsUnder(c.Folder, r)))
            .OrderBy(c => c.Folder, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
        }
        // Only the flag needs the lock; watchers and timer are released outside it.
        foreach (var watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
        _timer.Dispose();
    }
}

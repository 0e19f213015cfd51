/*
 * Keeps a capped in-memory list of SessionEvent records and persists it as one JSON array in
 * session_events.json. The constructor loads any existing file once. Log, Clear and MarkSynced
 * change the list under _lock, then queue SaveToDisk on the thread pool without awaiting it, so
 * callers return before the file is written. Readers get new lists built under the same lock, and
 * the SyncedToServer flag set after an upload is persisted on the next save.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using RemoteDesk.Client.Models;

namespace RemoteDesk.Client.Services;

/// <summary>
/// Process-wide singleton that keeps up to MaxEvents events in memory and mirrors them to a JSON
/// file in the data folder the address book uses. Every change rewrites the whole file.
/// </summary>
public sealed class EventLogService
{
    public static EventLogService Instance => _instance.Value;
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs the factory once, on the first read of Instance, so
    /// the file is loaded only then.
    /// </summary>
    private static readonly System.Lazy<EventLogService> _instance = new(() => new EventLogService(AddressBook.FolderPath));

    private readonly string _path;
    private readonly object _lock = new();
    /// <summary>
    /// _saveLock orders whole saves while _lock guards only the list, so logging and reads wait
    /// just for the snapshot copy and not for the disk write.
    /// </summary>
    private readonly object _saveLock = new();
    private readonly List<SessionEvent> _events = new();
    private const int MaxEvents = 5000;

    internal EventLogService(string dir)
    {
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "session_events.json");
        LoadFromDisk();
    }

    public void Log(SessionEvent ev)
    {
        try
        {
            lock (_lock)
            {
                _events.Add(ev);
                // The oldest entries are dropped from the front: with 5000 held, one more makes
                // 5001 and RemoveRange removes 1 at index 0.
                if (_events.Count > MaxEvents)
                    _events.RemoveRange(0, _events.Count - MaxEvents);
            }
            // The save is queued after the list lock is released and its task is discarded, so Log
            // never waits on disk I/O.
            _ = System.Threading.Tasks.Task.Run(SaveToDisk);
        }
        catch { }
    }

    public void LogSimple(
        string eventType,
        string peerId = "",
        string peerName = "",
        string direction = "Local",
        string sessionId = "",
        Dictionary<string, string>? details = null)
    {
        Log(new SessionEvent
        {
            EventType = eventType,
            PeerId = peerId,
            PeerName = peerName,
            Direction = direction,
            SessionId = sessionId,
            Details = details ?? new Dictionary<string, string>()
        });
    }

    public List<SessionEvent> GetAll()
    {
        lock (_lock) return new List<SessionEvent>(_events);
    }

    public List<SessionEvent> GetBySession(string sessionId)
    {
        lock (_lock) return _events.Where(e => e.SessionId == sessionId).ToList();
    }

    public List<SessionEvent> GetByDateRange(System.DateTime from, System.DateTime to)
    {
        lock (_lock) return _events.Where(e => e.Timestamp >= from && e.Timestamp <= to).ToList();
    }

    public void Clear()
    {
        lock (_lock) _events.Clear();
        _ = System.Threading.Tasks.Task.Run(SaveToDisk);
    }

    public List<SessionEvent> GetUnsyncedEvents()
    {
        lock (_lock)
            return _events.Where(e => !e.SyncedToServer).ToList();
    }

    public void MarkSynced(IEnumerable<string> ids)
    {
        var set = new HashSet<string>(ids);
        lock (_lock)
        {
            // Ids that match no event are ignored, and duplicate ids collapse in the HashSet.
            foreach (var ev in _events.Where(x => set.Contains(x.Id)))
                ev.SyncedToServer = true;
        }
        _ = System.Threading.Tasks.Task.Run(SaveToDisk);
    }

    private void LoadFromDisk()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var json = File.ReadAllText(_path);
            // A file that is missing, unreadable or not valid JSON leaves the list empty because
            // the catch discards the error, and a JSON null leaves it unchanged.
            var list = JsonSerializer.Deserialize<List<SessionEvent>>(json);
            if (list != null)
            {
                lock (_lock)
                {
                    _events.Clear();
                    _events.AddRange(list);
                }
            }
        }
        catch { }
    }

    private void SaveToDisk()
    {
        try
        {
            // Saves run one at a time and each takes its snapshot inside, so the last one to
            // write holds the newest state and no older snapshot can overwrite it.
            lock (_saveLock)
            {
                List<SessionEvent> snapshot;
                lock (_lock) snapshot = new List<SessionEvent>(_events);
                var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = false });
                File.WriteAllText(_path, json);
            }
        }
        catch { }
    }
}

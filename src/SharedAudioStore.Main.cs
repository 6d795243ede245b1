using System.IO;
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>
/// The shared audio store: songs received from other members, each kept encrypted
/// (<c>&lt;audioId&gt;.ssa</c>: <see cref="SharedAudioHeader"/> then AES-CTR with a song key derived
/// from the device key in <c>key.dat</c>) beside its record (<c>&lt;audioId&gt;.json</c>,
/// <see cref="SharedAudioSidecar"/>). Session songs belong to the room they came in and go
/// <see cref="SharedAudioStoreOptions.LeaveGrace"/> after leaving it; kept songs stay.
/// </summary>
internal sealed partial class SharedAudioStore
{
    public const string DataExtension = ".ssa";
    public const string SidecarExtension = ".json";

    private readonly SharedAudioStoreOptions options;
    private readonly object gate = new();
    private readonly Dictionary<string, SharedAudioSidecar> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids with an open part writer. Sweeps, evictions and discards skip them until EndWriting
    /// removes them.
    /// </summary>
    private readonly HashSet<string> writing = new(StringComparer.Ordinal);
    private byte[]? deviceKey;
    /// <summary>
    /// Null means not in a room. Session songs are only admitted and usable while this is set.
    /// </summary>
    private string? roomKey;

    public SharedAudioStore(SharedAudioStoreOptions options)
    {
        this.options = options;
    }

    public bool IsOpen { get { lock (gate) return deviceKey != null; } }
    public bool Open => IsOpen;
    public SharedAudioKeyState KeyState { get; private set; }
    public string? CurrentRoomKey { get { lock (gate) return roomKey; } }
    public long SessionBytes { get { lock (gate) return Bytes(SharedAudioRetention.Session); } }
    public long KeepBytes { get { lock (gate) return Bytes(SharedAudioRetention.Keep); } }
    public int PendingDeletes
    {
        get { lock (gate) return entries.Values.Count(e => e.RetentionKind == SharedAudioRetention.Session && e.LeftRoomAt != null); }
    }

    private string DataPath(string id) => Path.Combine(options.Directory, id + DataExtension);
    private string SidecarPath(string id) => Path.Combine(options.Directory, id + SidecarExtension);
    private DateTime Now => options.Time.GetUtcNow().UtcDateTime;

    /// <summary>Opens the store: the folder, the device key and the song records.</summary>
    public void Initialize()
    {
        lock (gate)
        {
            // While the key is held this does nothing. After Shutdown wipes the key, calling it
            // again reopens the store and rereads the records.
            if (deviceKey != null) return;
            Directory.CreateDirectory(options.Directory);
            deviceKey = SharedAudioKeyFile.LoadOrCreate(Path.Combine(options.Directory, SharedAudioKeyFile.FileName),
                options.KeyProtector, out var state, out var detail);
            KeyState = state;
            if (detail != null) AppLog.Warn("SharedAudio", detail);
            entries.Clear();
            foreach (var path in Directory.EnumerateFiles(options.Directory, "*" + SidecarExtension))
            {
                string id = Path.GetFileNameWithoutExtension(path);
                // Songs written under a key that was lost cannot be read with the new one: drop them.
                if (state == SharedAudioKeyState.Recreated) { File.Delete(DataPath(id)); File.Delete(path); continue; }
                var s = SharedAudioSidecar.TryRead(path, id, options.SongLimitBytes, out _);
                // Records that do not read, or whose data file is missing, are left out of the
                // store but not deleted.
                if (s != null && File.Exists(DataPath(id))) entries[id] = s;
            }
        }
    }

    public void EnterRoom(string key)
    {
        lock (gate)
        {
            // Coming back to a room cancels the pending deletion of that room's session songs.
            // Songs of other rooms keep their leave time.
            roomKey = key;
            foreach (var (id, e) in entries)
                if (e.RetentionKind == SharedAudioRetention.Session && e.RoomKey == key && e.LeftRoomAt != null)
                {
                    e.LeftRoomAt = null;
                    SaveSidecar(id, e);
                }
        }
    }

    public void LeaveRoom()
    {
        lock (gate)
        {
            var now = Now;
            // Every session song not yet stamped is stamped, whatever its room. An existing stamp
            // is kept, so the grace counts from the first leave.
            foreach (var (id, e) in entries)
                if (e.RetentionKind == SharedAudioRetention.Session && e.LeftRoomAt == null)
                {
                    e.LeftRoomAt = now;
                    SaveSidecar(id, e);
                }
            roomKey = null;
        }
    }

    /// <summary>Deletes the session songs whose grace after leaving has run out; returns how many.</summary>
    public int Sweep()
    {
        lock (gate)
        {
            var now = Now;
            // Songs still being written are skipped even after their grace has passed, and a later
            // sweep takes them.
            var gone = entries.Where(kv => kv.Value.RetentionKind == SharedAudioRetention.Session
                    && kv.Value.LeftRoomAt is { } left && now - left >= options.LeaveGrace && !writing.Contains(kv.Key))
                .Select(kv => kv.Key).ToList();
            foreach (var id in gone) DeleteUnlocked(id);
            return gone.Count;
        }
    }

    public void Shutdown()
    {
        // The sweep runs while the key is still open. The key bytes are then wiped in place rather
        // than only dropped.
        Sweep();
        lock (gate)
        {
            if (deviceKey != null) CryptographicOperations.ZeroMemory(deviceKey);
            deviceKey = null;
        }
    }

    /// <summary>Whether a song of this size may come in now (room, size limits and free space).</summary>
    public SharedAudioAdmit CheckCanReceive(long byteSize, SharedAudioRetention retention, string audioIdHex, Func<string, bool>? keep)
    {
        lock (gate) return AdmitUnlocked(byteSize, retention, audioIdHex, keep);
    }

    private SharedAudioAdmit AdmitUnlocked(long byteSize, SharedAudioRetention retention, string audioIdHex, Func<string, bool>? keep)
    {
        // The checks run in a fixed order: closed, not in a room, size, session total, then disk
        // space.
        if (deviceKey == null) return SharedAudioAdmit.Closed;
        if (retention == SharedAudioRetention.Session && roomKey == null) return SharedAudioAdmit.NotInRoom;
        if (byteSize <= 0 || byteSize > options.SongLimitBytes) return SharedAudioAdmit.TooLarge;
        if (retention == SharedAudioRetention.Session)
        {
            // Session songs the caller no longer needs (keep says no) make room for the new one.
            long held = 0;
            // The incoming id itself is left out, so a song being received again is not counted
            // twice.
            foreach (var (id, e) in entries)
                if (id != audioIdHex && e.RetentionKind == SharedAudioRetention.Session)
                    held += e.ByteSize;
            if (held + byteSize > options.SessionTotalLimitBytes)
            {
                // Nothing is evicted without a keep callback. Least recently used songs go first.
                var evictable = entries.Where(kv => kv.Key != audioIdHex && kv.Value.RetentionKind == SharedAudioRetention.Session
                        && !writing.Contains(kv.Key) && keep != null && !keep(kv.Key))
                    .OrderBy(kv => kv.Value.LastUsedAt).ToList();
                foreach (var (id, e) in evictable)
                {
                    // With a limit of 100 MB, 90 held and 20 coming in, songs are deleted until at
                    // most 80 remain. Songs deleted before a StoreFull answer stay deleted.
                    if (held + byteSize <= options.SessionTotalLimitBytes) break;
                    held -= e.ByteSize;
                    DeleteUnlocked(id);
                }
                if (held + byteSize > options.SessionTotalLimitBytes) return SharedAudioAdmit.StoreFull;
            }
        }
        long free = FreeSpace();
        // -1 means the free space is unknown, and then the disk check is skipped. The reserve must
        // still be free after the song is written.
        if (free >= 0 && free - byteSize < options.FreeSpaceReserveBytes) return SharedAudioAdmit.DiskFull;
        return SharedAudioAdmit.Ok;
    }

    private long FreeSpace()
    {
        try
        {
            // A configured FreeSpaceProbe replaces the drive query.
            return options.FreeSpaceProbe?.Invoke(options.Directory)
                ?? new DriveInfo(Path.GetPathRoot(Path.GetFullPath(options.Directory))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return -1;
        }
    }

    /// <summary>Starts (or resumes) receiving a song into the store.</summary>
    public SharedAudioBeginResult BeginPart(string audioIdHex, string soundIdHex, string ext, long byteSize, long soundBytes,
        SharedAudioRetention retention, SharedAudioOrigin origin, string? setId, string? entryId, Func<string, bool>? keep)
    {
        // These arguments are checked before taking the lock. The sound part may not be larger
        // than the whole song.
        if (!SharedAudioIds.IsHex(audioIdHex) || !SharedAudioIds.IsHex(soundIdHex) || !SharedAudioDecoding.IsSupportedExtension(ext)
            || byteSize <= 0 || soundBytes <= 0 || soundBytes > byteSize)
            return new(SharedAudioBeginStatus.Invalid, null, SharedAudioAdmit.Ok, "形が違う");
        lock (gate)
        {
            if (writing.Contains(audioIdHex)) return new(SharedAudioBeginStatus.Busy, null, SharedAudioAdmit.Ok, "受信中");
            var now = Now;
            if (entries.TryGetValue(audioIdHex, out var old))
            {
                // The same song has the same SoundId, Ext and ByteSize. A complete one is only
                // refreshed, and its retention can be raised to Keep but never lowered.
                bool same = old.SoundId == soundIdHex && old.Ext == ext && old.ByteSize == byteSize;
                if (same && old.StateKind == SharedAudioState.Complete)
                {
                    if (retention == SharedAudioRetention.Keep) old.Retention = SharedAudioSidecar.RetentionKeep;
                    old.LastUsedAt = now;
                    SaveSidecar(audioIdHex, old);
                    return new(SharedAudioBeginStatus.AlreadyComplete, null, SharedAudioAdmit.Ok, "揃っている");
                }
                // Resuming needs the full-size file and a header made with this key. Otherwise the
                // old record and file are deleted and receiving starts fresh.
                if (same && TryOpenWriter(audioIdHex, byteSize, resume: true, out var resumed))
                    return new(SharedAudioBeginStatus.Resumed, resumed, SharedAudioAdmit.Ok, "続きから");
                DeleteUnlocked(audioIdHex);
            }
            // Admission comes after the old copy is gone, so its bytes are not counted.
            var admit = AdmitUnlocked(byteSize, retention, audioIdHex, keep);
            if (admit != SharedAudioAdmit.Ok) return new(SharedAudioBeginStatus.Rejected, null, admit, admit.ToString());
            var sidecar = new SharedAudioSidecar
            {
                AudioId = audioIdHex, SoundId = soundIdHex, Ext = ext, ByteSize = byteSize, SoundBytes = soundBytes,
                Retention = SharedAudioSidecar.RetentionName(retention), Origin = SharedAudioSidecar.OriginName(origin),
                SetId = setId, EntryId = entryId, State = SharedAudioSidecar.StatePart, RoomKey = roomKey,
                ReceivedAt = now, LastUsedAt = now,
            };
            try
            {
                if (!TryOpenWriter(audioIdHex, byteSize, resume: false, out var writer))
                    return new(SharedAudioBeginStatus.IoError, null, SharedAudioAdmit.Ok, "書けない");
                // The record is stored only once the writer is open. It carries the current room,
                // which is null when outside a room.
                entries[audioIdHex] = sidecar;
                SaveSidecar(audioIdHex, sidecar);
                return new(SharedAudioBeginStatus.Started, writer, SharedAudioAdmit.Ok, "");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new(SharedAudioBeginStatus.IoError, null, SharedAudioAdmit.Ok, e.GetType().Name);
            }
        }
    }

    /// <summary>Opens the song's file for writing: a new file gets a fresh salt and header; a
    /// resumed one must carry a header made with this device key.</summary>
    private bool TryOpenWriter(string id, long byteSize, bool resume, out SharedAudioPartWriter? writer)
    {
        writer = null;
        if (deviceKey == null) return false;
        string path = DataPath(id);
        Span<byte> salt = stackalloc byte[SharedAudioHeader.SaltBytes];
        Span<byte> check = stackalloc byte[SharedAudioHeader.CheckBytes];
        Span<byte> head = stackalloc byte[SharedAudioHeader.Size];
        if (resume)
        {
            // A new file is sized to header plus song up front, so any other length means the file
            // is not this part.
            if (!File.Exists(path) || new FileInfo(path).Length != SharedAudioHeader.Size + byteSize) return false;
            var h = File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            Span<byte> expect = stackalloc byte[SharedAudioHeader.CheckBytes];
            if (RandomAccess.Read(h, head, 0) != head.Length
                || SharedAudioHeader.TryRead(head, salt, check) != SharedAudioOpenError.None)
            {
                h.Dispose();
                return false;
            }
            // The check value comes from the device key and the salt. A mismatch means the file
            // was written under another key.
            SharedAudioKeys.DeriveCheck(deviceKey, salt, expect);
            if (!expect.SequenceEqual(check)) { h.Dispose(); return false; }
            writer = new SharedAudioPartWriter(this, id, h, SharedAudioCtr.Create(deviceKey, salt), byteSize, resumed: true);
        }
        else
        {
            // Each file gets a fresh random salt, so no two songs share a key stream.
            RandomNumberGenerator.Fill(salt);
            SharedAudioKeys.DeriveCheck(deviceKey, salt, check);
            SharedAudioHeader.Write(head, salt, check);
            var h = File.OpenHandle(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, FileOptions.None, SharedAudioHeader.Size + byteSize);
            RandomAccess.Write(h, head, 0);
            // The full length is set now so that a resume can test the file size.
            RandomAccess.SetLength(h, SharedAudioHeader.Size + byteSize);
            writer = new SharedAudioPartWriter(this, id, h, SharedAudioCtr.Create(deviceKey, salt), byteSize, resumed: false);
        }
        // Callers hold the lock, so the busy mark and the open writer appear together.
        writing.Add(id);
        return true;
    }

    internal void EndWriting(string id)
    {
        lock (gate) writing.Remove(id);
    }

    public bool CanResume(string audioIdHex, string soundIdHex, string ext, long byteSize, SharedAudioRetention retention)
    {
        // These are the same match rules as a resume in BeginPart, but without opening the file to
        // check its header.
        lock (gate)
            return deviceKey != null && !writing.Contains(audioIdHex) && entries.TryGetValue(audioIdHex, out var e)
                && e.StateKind == SharedAudioState.Part && e.SoundId == soundIdHex && e.Ext == ext && e.ByteSize == byteSize
                && File.Exists(DataPath(audioIdHex));
    }

    public void Discard(string audioIdHex)
    {
        lock (gate)
            if (!writing.Contains(audioIdHex)) DeleteUnlocked(audioIdHex);
    }

    /// <summary>
    /// Closes the part and checks it: the decrypted bytes must give the song's AudioId and SoundId and
    /// start like its format. A good song becomes complete; a bad one is deleted.
    /// </summary>
    public SharedAudioVerifyResult FinishPart(SharedAudioPartWriter writer, CancellationToken ct)
    {
        string id = writer.AudioIdHex;
        // The part is closed before it is read back for checking.
        writer.Flush();
        writer.Dispose();
        SharedAudioSidecar? e;
        lock (gate) entries.TryGetValue(id, out e);
        // The record was deleted while the part was open.
        if (e is null) return SharedAudioVerifyResult.Incomplete;
        SharedAudioVerifyResult result;
        // The check reads the whole song outside the lock, so the store stays usable meanwhile.
        using (var plain = OpenPlain(id))
        {
            if (!SharedAudioFormatSniff.Matches(e.Ext, plain)) result = SharedAudioVerifyResult.FormatMismatch;
            else
            {
                var r = SongIdentity.Compute(plain, e.Ext, ct);
                result = r.Status switch
                {
                    SongIdentityStatus.Cancelled => SharedAudioVerifyResult.Cancelled,
                    not SongIdentityStatus.Ok => SharedAudioVerifyResult.Unreadable,
                    _ when SongIdentity.ToHex(r.AudioId) != id => SharedAudioVerifyResult.AudioIdMismatch,
                    _ when SongIdentity.ToHex(r.SoundId) != e.SoundId => SharedAudioVerifyResult.SoundIdMismatch,
                    _ => SharedAudioVerifyResult.Ok,
                };
            }
        }
        lock (gate)
        {
            if (result == SharedAudioVerifyResult.Ok)
            {
                e.State = SharedAudioSidecar.StateComplete;
                e.ReceivedAt = e.LastUsedAt = Now;
                SaveSidecar(id, e);
            }
            else if (result != SharedAudioVerifyResult.Cancelled) DeleteUnlocked(id);
        }
        return result;
    }

    /// <summary>A complete song that may be used here (kept, or of the current room).</summary>
    public bool IsUsable(string audioIdHex)
    {
        lock (gate) return entries.TryGetValue(audioIdHex, out var e) && UsableUnlocked(e);
    }

    public bool TryFindUsable(string soundIdHex, out SongSourceRef? found)
    {
        lock (gate)
        {
            foreach (var (id, e) in entries)
                if (e.SoundId == soundIdHex && UsableUnlocked(e))
                {
                    found = SongSourceRef.FromStore(id, SharedAudioIds.Short(id) + e.Ext);
                    return true;
                }
        }
        found = null;
        return false;
    }

    /// <summary>
    /// Outside a room only kept songs are usable, because the roomKey null test stops session songs
    /// matching a null room.
    /// </summary>
    private bool UsableUnlocked(SharedAudioSidecar e) =>
        deviceKey != null && e.StateKind == SharedAudioState.Complete
        && (e.RetentionKind == SharedAudioRetention.Keep || e.RoomKey == roomKey && roomKey != null);

    /// <summary>The song's plain bytes, decrypted as they are read.</summary>
    internal Stream OpenPlain(string audioIdHex)
    {
        byte[] key;
        lock (gate) key = deviceKey ?? throw new SharedAudioException(SharedAudioOpenError.NoKey, "置き場を開いていない");
        string path = DataPath(audioIdHex);
        if (!File.Exists(path)) throw new SharedAudioException(SharedAudioOpenError.NotFound, "置き場に無い");
        // ReadWrite sharing lets a song be read while its part file is still open for writing.
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            Span<byte> head = stackalloc byte[SharedAudioHeader.Size];
            Span<byte> salt = stackalloc byte[SharedAudioHeader.SaltBytes];
            Span<byte> check = stackalloc byte[SharedAudioHeader.CheckBytes];
            Span<byte> expect = stackalloc byte[SharedAudioHeader.CheckBytes];
            // A file shorter than the header is reported as truncated rather than throwing.
            var err = fs.ReadAtLeast(head, head.Length, false) < head.Length
                ? SharedAudioOpenError.Truncated : SharedAudioHeader.TryRead(head, salt, check);
            if (err != SharedAudioOpenError.None) throw new SharedAudioException(err, "置き場のファイルの頭が読めない");
            SharedAudioKeys.DeriveCheck(key, salt, expect);
            if (!expect.SequenceEqual(check)) throw new SharedAudioException(SharedAudioOpenError.KeyMismatch, "鍵が合わない");
            return new SharedAudioPlainStream(fs, SharedAudioCtr.Create(key, salt));
        }
        catch
        {
            // On success the returned stream owns the file. On any failure it is closed here.
            fs.Dispose();
            throw;
        }
    }

    /// <summary>Opens a stored song for playing, as float samples.</summary>
    public SharedAudioReader OpenDecoder(SongSourceRef source)
    {
        string id = source.AudioIdHex ?? throw new SharedAudioException(SharedAudioOpenError.NotFound, "置き場の曲でない");
        SharedAudioSidecar? e;
        lock (gate)
        {
            if (!entries.TryGetValue(id, out e) || !UsableUnlocked(e))
                throw new SharedAudioException(SharedAudioOpenError.NotUsable, "使えない曲");
            // The new use time is held only in memory until the next save of this record, yet
            // eviction order uses it at once.
            e.LastUsedAt = Now;
        }
        return SharedAudioDecoding.Open(OpenPlain(id), e.Ext, SharedAudioDecoding.MethodFor(e.Ext),
            Path.Combine(options.Directory, "tmp"));
    }

    private long Bytes(SharedAudioRetention retention) =>
        entries.Values.Where(e => e.RetentionKind == retention).Sum(e => e.ByteSize);

    private void SaveSidecar(string id, SharedAudioSidecar s)
    {
        // A failed save is only logged. The in-memory record stays as it is.
        try { AtomicFile.WriteAllBytes(SidecarPath(id), s.ToUtf8(), false); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("SharedAudio", "記録を書けない", e);
        }
    }

    private void DeleteUnlocked(string id)
    {
        // The record goes first, so the song is gone from the store even if a file cannot be
        // deleted.
        entries.Remove(id);
        foreach (var p in new[] { DataPath(id), SidecarPath(id) })
        {
            try { File.Delete(p); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("SharedAudio", "消せない (次の掃除で消す)", e);
            }
        }
    }
}

/*
 * Turns Song Transfer part requests into SharedAudioStore calls. Ids become hex strings, and
 * retention and slot become store enums. The store's results are then mapped back to Song Transfer
 * statuses. BeginPart wraps any writer the store hands back in a Part, and the caller writes
 * through it and ends it with FinishAndVerify or Dispose.
 */
using System;
using System.IO;
using System.Threading;

namespace PribeZa {
  // Song Transfer の受信断片を SharedAudioStore へ書き込むための橋渡し。
  internal sealed class SongTransferStoreAdapter : ISongTransferPartStore {
    private readonly SharedAudioStore store;
    /// <summary>
    /// Accessed through Volatile so that a replacement set on one thread is seen by a BeginPart
    /// running on another. A null delegate is passed through unchanged.
    /// </summary>
    private Func<string, bool> keep;

    public SongTransferStoreAdapter(SharedAudioStore store, Func<string, bool> keep = null) {
      this.store = store ?? throw new ArgumentNullException(nameof(store));
      this.keep = keep;
    }

    public Func<string, bool> Keep {
      get => Volatile.Read(ref keep);
      set => Volatile.Write(ref keep, value);
    }

    public SongTransferBeginStatus BeginPart(in SongTransferPartInfo info,
        out ISongTransferPart part, out string detail) {
      part = null;
      // A Retention of 1 means keep and any other value means session. Any slot other than
      // Playlist is recorded as a follow offer.
      SharedAudioBeginResult begun = store.BeginPart(
        Hex(in info.AudioId),
        Hex(in info.SoundId),
        info.Ext,
        info.ByteSize,
        info.SoundBytes,
        info.Retention == 1 ? SharedAudioRetention.Keep : SharedAudioRetention.Session,
        info.Slot == SongTransferSlot.Playlist
          ? SharedAudioOrigin.SharedPlaylist : SharedAudioOrigin.FollowOffer,
        null,
        null,
        Keep);
      // For Rejected, detail holds the short id from AdmitName instead of the store's own detail
      // text.
      detail = begun.Status == SharedAudioBeginStatus.Rejected
        ? AdmitName(begun.Admit) : begun.Detail;
      // Whether part is set depends only on whether a writer came back, not on the status. Status
      // values not listed below become IoError.
      if (begun.Writer != null) part = new Part(store, begun.Writer);
      switch (begun.Status) {
        case SharedAudioBeginStatus.Started: return SongTransferBeginStatus.Started;
        case SharedAudioBeginStatus.Resumed: return SongTransferBeginStatus.Resumed;
        case SharedAudioBeginStatus.AlreadyComplete: return SongTransferBeginStatus.AlreadyComplete;
        case SharedAudioBeginStatus.Busy: return SongTransferBeginStatus.Busy;
        case SharedAudioBeginStatus.Rejected: return SongTransferBeginStatus.Rejected;
        case SharedAudioBeginStatus.Invalid: return SongTransferBeginStatus.Invalid;
        default: return SongTransferBeginStatus.IoError;
      }
    }

    public bool CanResume(in SongTransferPartInfo info) {
      // Answers false without calling the store when the extension is missing or SoundId reports
      // IsZero.
      if (string.IsNullOrEmpty(info.Ext) || info.SoundId.IsZero) return false;
      return store.CanResume(Hex(in info.AudioId), Hex(in info.SoundId), info.Ext,
        info.ByteSize,
        info.Retention == 1 ? SharedAudioRetention.Keep : SharedAudioRetention.Session);
    }

    public void Discard(in SongId256 audioId) {
      store.Discard(Hex(in audioId));
    }

    /// <summary>
    /// Writes the 32-byte id into a stack buffer, so no array is allocated, then hex-encodes it.
    /// </summary>
    private static string Hex(in SongId256 id) {
      Span<byte> buf = stackalloc byte[32];
      id.Write(buf);
      return SharedAudioIds.ToHex(buf);
    }

    /// <summary>
    /// StoreFull and DiskFull both map to "disk-full", so the detail string cannot tell them apart.
    /// </summary>
    private static string AdmitName(SharedAudioAdmit admit) {
      switch (admit) {
        case SharedAudioAdmit.TooLarge: return "too-large";
        case SharedAudioAdmit.DiskFull: return "disk-full";
        case SharedAudioAdmit.StoreFull: return "disk-full";
        case SharedAudioAdmit.NotInRoom: return "not-in-room";
        case SharedAudioAdmit.Closed: return "store-closed";
        default: return "store-rejected";
      }
    }

    private sealed class Part : ISongTransferPart, IDisposable {
      private readonly SharedAudioStore store;
      private readonly SharedAudioPartWriter writer;

      public Part(SharedAudioStore store, SharedAudioPartWriter writer) {
        this.store = store;
        this.writer = writer;
      }

      public bool Resumed => writer.Resumed;

      /// <summary>
      /// I/O, permission, disposed-writer and out-of-range errors become false. Any other exception
      /// still propagates.
      /// </summary>
      public bool TryWrite(long plainOffset, Span<byte> data) {
        try {
          writer.WriteInPlace(plainOffset, data);
          return true;
        } catch (Exception ex) when (ex is IOException
            || ex is UnauthorizedAccessException
            || ex is ObjectDisposedException
            || ex is ArgumentOutOfRangeException) {
          return false;
        }
      }

      public SongTransferVerifyResult FinishAndVerify(CancellationToken ct) {
        SharedAudioVerifyResult result;
        try {
          // If FinishPart throws one of the listed errors, the writer is disposed here and IoError
          // is returned. This method does not dispose the writer after a normal return.
          result = store.FinishPart(writer, ct);
        } catch (Exception ex) when (ex is IOException
            || ex is UnauthorizedAccessException
            || ex is InvalidOperationException) {
          writer.Dispose();
          return SongTransferVerifyResult.IoError;
        }
        switch (result) {
          case SharedAudioVerifyResult.Ok: return SongTransferVerifyResult.Ok;
          case SharedAudioVerifyResult.AudioIdMismatch: return SongTransferVerifyResult.AudioIdMismatch;
          case SharedAudioVerifyResult.SoundIdMismatch: return SongTransferVerifyResult.SoundIdMismatch;
          case SharedAudioVerifyResult.FormatMismatch: return SongTransferVerifyResult.FormatMismatch;
          case SharedAudioVerifyResult.Incomplete: return SongTransferVerifyResult.Incomplete;
          case SharedAudioVerifyResult.Unreadable: return SongTransferVerifyResult.Unreadable;
          case SharedAudioVerifyResult.Cancelled: return SongTransferVerifyResult.Cancelled;
          // Unrecognised verify results fall back to IoError, the same way BeginPart handles
          // unknown statuses.
          default: return SongTransferVerifyResult.IoError;
        }
      }

      public void Dispose() {
        writer.Dispose();
      }
    }
  }
}

/*
 * Turns the final state of one send or one receive into a telemetry row. The row holds short
 * string ids and rounded numbers, with NaN wherever a value is unknown or does not apply to that
 * role. FromSend and FromReceive return false for transfers that have not ended, so only finished
 * transfers produce rows. Both share the name, rounding and rate helpers below.
 */
using System;

namespace PribeZa {
  // 送信出力の Song Transfer 統計行 1 個分の値。
  // send 行には送信側の失敗理由を、recv 行には受信側の失敗理由を載せる。
  internal readonly struct SongTransferTelemetryRow {
    public readonly string Role;     // "send" | "recv"
    public readonly string Outcome;  // done | cancelled | failed | expired | other
    public readonly string Reason;   // 失敗理由の id (無いとき null)
    public readonly string Ext;      // wav | mp3 | flac | m4a | wma | other
    public readonly string Slot;     // current | next | playlist
    public readonly double Kb;       // サイズ (kB)、不明なら NaN
    public readonly double Sec;      // 転送時間 (秒)、不明なら NaN
    public readonly double Kbps;     // 実ビット/秒 kbit/s、不明なら NaN
    public readonly double QdP95Us;  // 送信行の queuing-delay p95 (µs)
    public readonly double RetransPm; // 送信行の再送件数 / 送出断片 × 1000
    public readonly double Guards;    // 送信行の guard 数
    public readonly double GuardTx;   // 送信行の Tx guard 数
    public readonly double Pauses;    // 送信行の TX stop 数
    public readonly double LossCuts;  // 送信行の loss による rate-cut 数
    public readonly double AudioSkipDelta; // 受信行の転送中 counter 差分、未採取なら NaN
    public readonly double Concurrent;// 送信行の開始時並行送信数 (1 が単独)

    public SongTransferTelemetryRow(string role, string outcome, string reason,
        string ext, string slot, double kb, double sec, double kbps,
        double qdP95Us, double retransPm, double guards, double guardTx,
        double pauses, double lossCuts, double audioSkipDelta,
        double concurrent) {
      Role = role; Outcome = outcome; Reason = reason; Ext = ext; Slot = slot;
      Kb = kb; Sec = sec; Kbps = kbps; QdP95Us = qdP95Us; RetransPm = retransPm;
      Guards = guards; GuardTx = guardTx; Pauses = pauses; LossCuts = lossCuts;
      AudioSkipDelta = audioSkipDelta; Concurrent = concurrent;
    }
  }

  internal static class SongTransferTelemetry {
    // Closed になった送信状態から 1 行分を組む。未終端なら false (行なし)。
    public static bool FromSend(in SongTransferSendStatus s,
        out SongTransferTelemetryRow row) {
      row = default;
      // Any state other than Closed leaves row at its default and produces no row.
      if (s.State != SongTransferSendState.Closed) return false;
      double sec = Seconds(s.StartUs, s.EndUs);
      // acked×1100 が実バイト数を超えうるのを実サイズで cap する。
      long deliv = Math.Min(s.ByteSize, s.AckedThrough * 1100L);
      // The queuing-delay p95 is used only when the summary is known, has samples and is
      // non-negative. Guard, pause and loss counts become NaN whenever the summary is not known.
      SongTransferRateSummary r = s.Rate;
      // Retransmits per thousand pieces: 3 retransmits over 2000 sent pieces gives round(1.5) = 2.
      // AudioSkipDelta is always NaN on send rows.
      row = new SongTransferTelemetryRow(
        "send",
        OutcomeName(s.Outcome),
        s.Reason == SongTransferReason.None
          ? null
          : SongTransferReceiver.ReasonName(s.Reason),
        ExtName(s.Ext),
        SlotName(s.Slot),
        Kilobytes(s.ByteSize),
        sec,
        Kbps(deliv, sec),
        r.Known && r.QdSamples > 0 && r.QdP95Us >= 0
          ? r.QdP95Us : double.NaN,
        s.PiecesSent > 0
          ? Math.Round(s.Retransmits * 1000.0 / s.PiecesSent) : double.NaN,
        r.Known ? r.Guards : double.NaN,
        r.Known ? r.TxGuards : double.NaN,
        r.Known ? r.Pauses : double.NaN,
        r.Known ? r.LossCuts : double.NaN,
        double.NaN,
        s.Concurrent);
      return true;
    }

    // terminal な受信状態から 1 行分を組む。Idle/Receiving は行なし。
    public static bool FromReceive(in SongTransferReceiveStatus s,
        out SongTransferTelemetryRow row) {
      row = default;
      string outcome;
      // Completed, Failed and Cancelled map to outcome ids. Idle, Receiving and any other state
      // return false.
      switch (s.State) {
        case SongTransferReceiveState.Completed: outcome = "done"; break;
        case SongTransferReceiveState.Failed: outcome = "failed"; break;
        case SongTransferReceiveState.Cancelled: outcome = "cancelled"; break;
        default: return false;
      }
      double sec = Seconds(s.StartUs, s.EndUs);
      // Delivered bytes are estimated at 1100 per received piece, capped at the real size.
      // Example: 900 pieces of a 500000-byte song give min(500000, 990000) = 500000.
      long deliv = Math.Min(s.ByteSize, s.PiecesReceived * 1100L);
      // All send-only columns and AudioSkipDelta are NaN here. Reason is null when Error is null;
      // otherwise Error is normalised by ReasonId.
      row = new SongTransferTelemetryRow(
        "recv",
        outcome,
        s.Error != null ? ReasonId(s.Error) : null,
        ExtName(s.Ext),
        SlotName(s.Slot),
        Kilobytes(s.ByteSize),
        sec,
        Kbps(deliv, sec),
        double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
        double.NaN, double.NaN, double.NaN);
      return true;
    }

    public static string OutcomeName(SongTransferOutcome o) {
      switch (o) {
        case SongTransferOutcome.Done: return "done";
        case SongTransferOutcome.Cancelled: return "cancelled";
        case SongTransferOutcome.Failed: return "failed";
        case SongTransferOutcome.Expired: return "expired";
        default: return "other";
      }
    }

    public static string SlotName(SongTransferSlot s) {
      switch (s) {
        case SongTransferSlot.Current: return "current";
        case SongTransferSlot.Next: return "next";
        // Any slot other than Current and Next, including undefined enum values, is reported as
        // playlist.
        default: return "playlist";
      }
    }

    public static string ExtName(string ext) {
      // Matching is case-sensitive and needs the leading dot, so ".WAV" or "wav" become "other".
      switch (ext) {
        case ".wav": return "wav";
        case ".mp3": return "mp3";
        case ".flac": return "flac";
        case ".m4a": return "m4a";
        case ".wma": return "wma";
        default: return "other";
      }
    }

    // 失敗 reason を stats 用 id に正規化する。空なら "unknown"、それ以外は
    // 48 文字までに切り、半角英数と - . : _ 以外を _ に置き換える。
    public static string ReasonId(string raw) {
      // A short string made only of allowed characters is returned as is, without allocating.
      // Example: "disk full!" becomes "disk_full_", and a 60-character clean string is cut to its
      // first 48 characters.
      if (string.IsNullOrEmpty(raw)) return "unknown";
      int n = Math.Min(raw.Length, 48);
      bool clean = raw.Length <= 48;
      for (int i = 0; clean && i < n; i++) clean = IsIdChar(raw[i]);
      if (clean) return raw;
      var arr = new char[n];
      for (int i = 0; i < n; i++) arr[i] = IsIdChar(raw[i]) ? raw[i] : '_';
      return new string(arr);
    }

    static bool IsIdChar(char c) =>
      (c < 128 && char.IsAsciiLetterOrDigit(c))
      || c == '-' || c == '.' || c == ':' || c == '_';

    // 秒は 0.1 秒まで。
    static double Seconds(long startUs, long endUs) {
      // A non-positive start, or an end not after the start, means the timing is unknown. Example:
      // 1000000 to 3340000 µs is 2.34 s, which rounds to 2.3.
      if (startUs <= 0 || endUs <= startUs) return double.NaN;
      return Math.Round((endUs - startUs) / 1e6, 1);
    }

    /// <summary>
    /// Decimal kilobytes: 1499 bytes rounds to 1, and zero or negative sizes give NaN.
    /// </summary>
    static double Kilobytes(long bytes) =>
      bytes > 0 ? Math.Round(bytes / 1000.0) : double.NaN;

    /// <summary>
    /// Works from the already-rounded seconds: 500000 bytes over 2.0 s gives 2000 kbit/s. NaN or
    /// zero seconds, or negative bytes, give NaN.
    /// </summary>
    static double Kbps(long bytes, double sec) =>
      !double.IsNaN(sec) && sec > 0 && bytes >= 0
        ? Math.Round(bytes * 8.0 / sec / 1000.0) : double.NaN;
  }
}

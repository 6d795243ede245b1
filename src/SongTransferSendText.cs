/*
 * Builds the status text shown while a song is handed to peers, and a numeric key the caller
 * compares to decide whether to rebuild it. Key and Format both take MB and ETA from RemainingMb
 * and EtaSeconds, so any change in the shown figures also changes the key.
 */
using System;

namespace PribeZa {
  // 曲を渡している間の表示文言と、表示を作り直すかどうかを決める比較キー。
  internal static class SongTransferSendText {
    public const string WavNote = "WAV は大きいので、受け取りに時間がかかります。";
    public const long MaxEtaSeconds = 3600L;

    // 表示内容 (人数・送信中か・残り MB・残り秒・WAV か) を 1 つの long に詰める。
    public static long Key(int peers, bool sending, long remainingBytes,
        double bytesPerSec, bool wav) {
      long mb = Math.Min(RemainingMb(remainingBytes), 99999L);
      // Adding 1 turns the "no estimate" value -1 into 0. Capping MB and ETA at 99999 keeps each
      // inside its 100000-wide slot. Example: 3 peers, sending, 5 MB, 121 s, WAV packs to
      // ((7*100000+5)*100000+122)*2+1.
      long eta = Math.Min(EtaSeconds(remainingBytes, bytesPerSec, sending) + 1L, 99999L);
      long p = Math.Min(Math.Max(peers, 0), 9999);
      return (((p * 2L + (sending ? 1 : 0)) * 100000L + mb) * 100000L + eta) * 2L
        + (wav ? 1 : 0);
    }

    public static string Format(int peers, bool sending, long remainingBytes,
        double bytesPerSec, bool wav) {
      long mb = RemainingMb(remainingBytes);
      long eta = EtaSeconds(remainingBytes, bytesPerSec, sending);
      string head = sending ? "曲を渡しています" : "曲を渡す順番を待っています";
      string size = eta >= 0 ? $"{mb}MB、あと {FormatEta(eta)}" : $"{mb}MB";
      string text = $"{head}: {peers} 人 ({size})";
      if (!wav) return text;
      return text + "\n" + WavNote;
    }

    // 残りを MB 単位で切り上げる。残りがあれば最低 1。
    public static long RemainingMb(long remainingBytes) =>
      remainingBytes > 0 ? Math.Max(1L, (remainingBytes + 999999L) / 1000000L) : 0L;

    // 残り秒。送信中でない・速度が 1000 B/s 未満・1 時間超なら -1。
    public static long EtaSeconds(long remainingBytes, double bytesPerSec, bool sending) {
      // The rate test is negated, so a NaN rate also gives -1.
      if (!sending || remainingBytes <= 0 || !(bytesPerSec >= 1000.0)) return -1L;
      double sec = Math.Ceiling(remainingBytes / bytesPerSec);
      return sec > MaxEtaSeconds ? -1L : (long)sec;
    }

    /// <summary>
    /// Minutes round up: 61 s shows as 2 分, while 59 s stays 59 秒.
    /// </summary>
    static string FormatEta(long sec) =>
      sec >= 60 ? $"{(sec + 59) / 60} 分" : $"{sec} 秒";
  }
}

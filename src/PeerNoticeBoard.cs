using System;
using System.Collections.Generic;

namespace PribeZa
{
 // Other peers' comings and goings, turned into a notice for the room。
 //
 // Only what concerns the other side is told here; when this machine's own link is the
 // problem, no peer notice is shown at all.
 public readonly record struct PeerNoticeState(PeerNoticeKind Kind, string Title, string Message, PeerNoticeTone Tone, string Key)
 {
 public static readonly PeerNoticeState None = new(PeerNoticeKind.None, "", "", PeerNoticeTone.Informational, "");

 public PeerNoticeKind Kind { get; init; } = Kind;
 public string Title { get; init; } = Title;
 public string Message { get; init; } = Message;
 public PeerNoticeTone Tone { get; init; } = Tone;

 // Identifies one notice, so that a dismissed notice stays dismissed
 public string Key { get; init; } = Key;
 }

 public sealed class PeerNoticeBoard
 {
 // A peer whose sound has not arrived for this long is shown as cut off
 public const int OutageShowAfterMs = 3000;

 // How long do I say "we heard you again"?
 public const int RecoveredShowMs = 10_000;

 // Silence before leaving that counts as "left while silent"
 public const int LeftSilentMs = 10_000;

 // A peer that stayed a shorter time gets no notice when leaving
 public const int MinStayMs = 20_000;

 // How long a plain departure stays on screen
 public const int LeftShowMs = 60_000;

 // How long a departure after silence stays on screen
public const int LeftAfterSilenceShowMs = 180_000;

 // A join within this time after a departure counts as coming back
public const int ReturnWindowMs = 600_000;

 // How long "came back" stays on screen
 public const int ReturnedShowMs = 8000;

 // Only after this long is the peer asked to check their line
 public const int OutageLongMs = 30_000;

 readonly Dictionary<string, Departure> departures = new(StringComparer.Ordinal);
 readonly Dictionary<string, long> joinedAt = new(StringComparer.Ordinal);
 readonly Dictionary<string, bool> outageSong = new(StringComparer.Ordinal);
 Arrival? lastArrival;
 readonly HashSet<string> dismissed = new(StringComparer.Ordinal);
 long serial;

 /// <summary>
 /// serial is not reset, so notice keys made after a Reset never repeat earlier ones.
 /// </summary>
 public void Reset()
 {
 departures.Clear();
 joinedAt.Clear();
 lastArrival = null;
 outageSong.Clear();
 dismissed.Clear();
}

 /// <summary>
 /// A rejoin is announced only if the earlier departure would itself have been announced.
 /// </summary>
 public void NoteJoined(string name, long now)
 {
 joinedAt[name] = now;
 if (!departures.Remove(name, out var d)) return;
 if (!d.Notify) return; // stayed less than MinStayMs before leaving
 // For example, leaving at 100000 and rejoining at 700001 is 600001 ms away, which is past
 // ReturnWindowMs, so no notice is given.
 if (now - d.At > ReturnWindowMs) return;
 lastArrival = new Arrival(name, now, now - d.At, ++serial);
}

 // lastRecvTick: when data from this peer last arrived, 0 if never
 public void NoteLeft(string name, long now, long lastRecvTick)
 {
 // A notice is given only if the join was seen and the stay was at least MinStayMs. For example,
 // joining at 5000 and leaving at 30000 gives 25000, so a notice is given.
 bool notify = joinedAt.Remove(name, out long at) && now - at >= MinStayMs;
 // 0 means nothing was ever received, and that never counts as silence. A receive tick later than
 // now is clamped to 0.
 long silent = lastRecvTick == 0 ? 0 : Math.Max(0, now - lastRecvTick);
 departures[name] = new Departure(name, now, silent, notify, ++serial);
 // A "came back" notice for someone who has left again is no longer true
 if (lastArrival is { Name: var n } && n == name) lastArrival = null;
 }

 public void Dismiss(string key)
 {
 // An empty key is ignored, so the key of PeerNoticeState.None is never recorded as dismissed.
 if (key.Length > 0) dismissed.Add(key);
 }

 // No more than one notice at a time, in this order:
 //   the longest current outage of another peer, then the newest departure or return,
 //   whichever happened last.
 public PeerNoticeState Describe(LinkOutageSnapshot snap, long now, Func<string, bool> isPlayingPeerSong = null)
 {
 // When this machine's own link is down, every peer would look cut off, so no peer notice is shown
 // at all.
 if (snap.SelfActive) return PeerNoticeState.None;

 // ── Outage ──
 LinkPeerOutageView? longest = null;
 foreach (var p in snap.Peers)
 {
 if (p.PartOfSelf) continue;
 if (now - p.SinceTick < OutageShowAfterMs) continue;
 // Keeps the outage with the earliest SinceTick, which is the one that has lasted longest; on a
 // tie the peer met first is kept.
 if (longest is { } l && p.SinceTick >= l.SinceTick) continue;
 longest = p;
}

 if (longest is { } o)
 {
 // Whether the peer's song is involved is asked once per outage
 string songKey = o.Name + "\n" + o.SinceTick;
 if (!outageSong.TryGetValue(songKey, out bool song))
 {
 song = isPlayingPeerSong?.Invoke(o.Name) ?? false;
 // The cache is emptied all at once when it grows past 64 entries, so an outage still going on may
 // be asked again.
 if (outageSong.Count > 64) outageSong.Clear();
 outageSong[songKey] = song;
}
 var n = DescribeOutage(o, now, song);
 // A dismissed outage does not hide the notices below it; they are still tried.
 if (!dismissed.Contains(n.Key)) return n;
 }

 // ―― 退室 ――
 Departure? newest = null;
 foreach (var d in departures.Values)
 {
 if (!d.Notify) continue;
 // A departure after at least LeftSilentMs of silence stays for 180 s; any other departure stays
 // for 60 s.
 int window = d.SilentMs >= LeftSilentMs
 ? LeftAfterSilenceShowMs
 : LeftShowMs;
 if (now - d.At > window) continue;
 if (newest is { } n2 && d.At <= n2.At) continue;
 newest = d;
 }

 // ―― 戻り ――
 PeerNoticeState? arrive = null;
 long arriveAt = 0;
 if (lastArrival is { } a && now - a.At <= ReturnedShowMs)
 {
 arrive = new PeerNoticeState(PeerNoticeKind.Returned,
 a.Name + " さんが戻ってきました",
 "約 " + LinkOutagePolicy.Seconds(a.AwayMs) + " 秒いませんでした。",
 PeerNoticeTone.Success,
 "j:" + a.Serial);
 arriveAt = a.At;
}

 foreach (var e in snap.Episodes)
 {
 if (e.IsSelf) continue;
 if (e.DurationMs < OutageShowAfterMs) continue;
 if (now - e.EndTick > RecoveredShowMs) continue;
 // A sound recovery that ended before the latest rejoin is older news and is skipped. A later
 // recovery replaces the rejoin notice.
 if (e.EndTick < arriveAt) continue;
 string hint = e.Verdict == LinkOutageVerdict.PeerUnknown
 ? "その後も、もう一方の音が入っているかを見ていきます。"
 : LinkOutageText.DescribePeerTip(e.Peer, e.Verdict, e.LostWitnesses, true) + "。";
 arrive = new PeerNoticeState(PeerNoticeKind.Recovered,
 e.Peer + " さんの音が戻りました",
 "約 " + LinkOutagePolicy.Seconds(e.DurationMs) + " 秒届いていませんでした。" + hint,
 PeerNoticeTone.Success,
 "r:" + e.Serial);
 arriveAt = e.EndTick;
 }

 // A departure newer than the rejoin or recovery wins. If it was dismissed, the rejoin or recovery
 // is tried next.
 if (newest is { } dep && (arrive is null || dep.At > arriveAt)) // the latest change first
 {
 var ds = DescribeLeft(dep);
 if (!dismissed.Contains(ds.Key)) return ds;
 }
 if (arrive is { } ar)
 {
 if (!dismissed.Contains(ar.Key)) return ar;
 }
 // Reached when the rejoin or recovery was newer but dismissed, or was absent. The older departure
 // is then shown instead.
 if (newest is { } dep2)
 {
 var ds = DescribeLeft(dep2);
 if (!dismissed.Contains(ds.Key)) return ds;
 }
 return PeerNoticeState.None;
 }

 static PeerNoticeState DescribeOutage(in LinkPeerOutageView o, long now, bool song)
 {
 int sec = LinkOutagePolicy.ElapsedSeconds(now - o.SinceTick);
 string what = song ? "声と曲" : "音";
 string detail = o.Verdict == LinkOutageVerdict.PeerUnknown
 ? "どちらの側で止まっているか調べています。"
 : LinkOutageText.DescribePeerTip(o.Name, o.Verdict, o.LostWitnesses, false) + "。";
 // For PeerPath, the promise that sound will come back by itself is left out.
 if (o.Verdict != LinkOutageVerdict.PeerPath)
 detail += "戻れば自動で聞こえるようになります。";
 if (song)
 detail += o.Name + " さんの曲も、届くまで止めています (届けば合わせ直します)。";
 // Asking the peer to check their line is added only after OutageLongMs, and only for the PeerLine
 // or PeerSide verdicts.
 bool oldenough = now - o.SinceTick >= OutageLongMs
 && o.Verdict is LinkOutageVerdict.PeerLine or LinkOutageVerdict.PeerSide;
 if (oldenough)
 detail += "長く続くときは、" + o.Name + " さんに回線 (LAN ケーブル・ルーター) を確かめてもらってください。";
 return new PeerNoticeState(PeerNoticeKind.Outage,
 o.Name + " さんの" + what + "が届いていません (" + sec + " 秒)",
 detail,
 PeerNoticeTone.Warning,
 "o:" + o.Name + ":" + o.SinceTick);
}

 static PeerNoticeState DescribeLeft(in Departure d)
 {
 // A peer that went silent before leaving is told apart from one that simply closed the app
 if (d.SilentMs >= LeftSilentMs)
 {
 return new PeerNoticeState(
 PeerNoticeKind.LeftAfterSilence,
 d.Name + " さんが部屋から外れました",
 LinkOutagePolicy.Seconds(d.SilentMs) + " 秒届かないまま、"
 + "部屋から外れました。" + d.Name + " さんの回線か PC で止まっていたようです。"
 + "戻ってくれば、また自動で聞こえます。",
 PeerNoticeTone.Warning,
 "l:" + d.Serial);
}
return new PeerNoticeState(
 PeerNoticeKind.Left,
 d.Name + " さんが部屋から抜けました",
 "アプリを閉じたか、退室したようです。戻ってくれば、また自動で聞こえます。",
 PeerNoticeTone.Informational,
 "l:" + d.Serial);
}

 readonly record struct Departure(string Name, long At, long SilentMs, bool Notify, long Serial)
 {
 public string Name { get; init; } = Name;
 public long At { get; init; } = At;
 public long SilentMs { get; init; } = SilentMs;
 public bool Notify { get; init; } = Notify;
public long Serial { get; init; } = Serial;
}

 readonly record struct Arrival(string Name, long At, long AwayMs, long Serial)
 {
 public string Name { get; init; } = Name;
 public long At { get; init; } = At;
 public long AwayMs { get; init; } = AwayMs;
 public long Serial { get; init; } = Serial;
 }
}
}

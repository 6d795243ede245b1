/*
 * Turns an outage snapshot into display text: per-peer card states for each name, and one alert
 * banner about the user's own line. DescribeCard checks in order an active outage for that peer, a
 * recently ended episode, and then instability over the window; a peer with none of these gets a
 * plain Normal card. DescribeBanner checks in order an active self outage, then instability, then
 * a recent recovery, and returns default when none applies. Both take their thresholds and their
 * time-to-seconds conversions from LinkOutagePolicy and their counts from snapshot Summarize.
 */
using System.IO.Compression;

namespace PribeZa
{
    /// <summary>
    /// 情報カードの状態。
    /// 1 行のテキストと、強さ (配色) と、常時の手引き (ツールチップ) からなる。
    /// </summary>
    public readonly record struct LinkCardState(string Text, LinkTone Tone, string? ToolTip);

    /// <summary>
    /// 回線アラート バナー。問題がないときは既定値 (表示なし) になる。
    /// </summary>
    public readonly record struct LinkBannerState(
        LinkBannerKind Kind, string Title, string Message, long Serial);

    public static class LinkOutageText
    {
        /// <summary>手引きを強くする秒数。</summary>
        public const int SelfLongOutageSec = 60;

        /// <summary>接続種別の値の読み。</summary>
        public static LinkLineKind LineKindOf(int networkKind) => networkKind switch
        {
            0 => LinkLineKind.Unknown,
            1 => LinkLineKind.Wired,
            2 => LinkLineKind.Wifi,
            _ => LinkLineKind.Other,
        };

        public static LinkCardState DescribeCard(string name, LinkOutageSnapshot snap, long now)
        {
            string? tip;
            // An ongoing outage for this peer wins over any past history; if the user's own line
            // is down, or the peer's outage is part of that, the tip blames the user's line
            // instead of giving the peer-specific wording.
            if (snap.TryGetPeer(name, out LinkPeerOutageView peer))
            {
                string text = $"途切れ中 {LinkOutagePolicy.ElapsedSeconds(now - peer.SinceTick)} 秒";
                tip = snap.SelfActive || peer.PartOfSelf
                    ? "あなたの回線が途切れています (全員から届いていません)"
                    : DescribePeerTip(name, peer.Verdict, peer.LostWitnesses);
                return new LinkCardState(text, LinkTone.Danger, tip);
            }

            LinkOutageSummary summary = snap.Summarize(name, now);
            // An ended episode is reported only while now minus its EndTick is within
            // RecentShowMs, and it is reported as a Warning rather than Danger.
            if (summary.Last is { } last && now - last.EndTick <= LinkOutagePolicy.RecentShowMs)
            {
                string tail = DescribePeerTip(name, last.Verdict, last.LostWitnesses, true);
                // A single episode needs no window summary, so the count and longest duration are
                // appended only from the second episode onward.
                if (summary.CountInWindow >= 2)
                {
                    tail += $"\nこの 15 分で {summary.CountInWindow} 回、最長 {LinkOutagePolicy.Seconds(summary.LongestMsInWindow)} 秒";
                }
                return new LinkCardState(
                    $"{LinkOutagePolicy.Seconds(last.DurationMs)} 秒途切れました", LinkTone.Warning, tail);
            }
            // Reached only when no episode is recent enough to show, so an unstable peer keeps a
            // Warning card after the last episode has aged out.
            if (summary.Unstable)
            {
                // The lead and the suffix both switch on whether any episode in the window was
                // judged to be on the peer's line.
                string lead = summary.AnyPeerLineInWindow ? "回線が不安定" : "通信が不安定";
                string tail = $"この 15 分で {summary.CountInWindow} 回、最長 {LinkOutagePolicy.Seconds(summary.LongestMsInWindow)} 秒途切れました"
                              + (summary.AnyPeerLineInWindow ? $" ({name} さんの側で止まっていたようです)" : "");
                return new LinkCardState(lead, LinkTone.Warning, tail);
            }
            return new LinkCardState(null, LinkTone.Normal, null);
        }

        /// <summary>
        /// The verdict picks the wording and past switches it to past tense; lost appears only in
        /// the PeerLine text, and any other verdict falls to the wording that says the side is
        /// still being worked out.
        /// </summary>
        public static string DescribePeerTip(string name, LinkOutageVerdict verdict, int lost, bool past = false)
        {
            string line = verdict switch
            {
                LinkOutageVerdict.PeerLine =>
                    past ? $"{name} さんの回線か PC で止まっていたようです (ほかの {lost} 人にも届いていませんでした)"
                         : $"{name} さんの回線か PC で止まっているようです (ほかの {lost} 人にも届いていません)",
                LinkOutageVerdict.PeerPath =>
                    past ? name + " さんとの間の経路で止まっていました (ほかの人には届いていました)" : name + " さんとの間の経路で止まっています (ほかの人には届いています)。アプリが別の経路を試しています",
                LinkOutageVerdict.PeerSide =>
                    past ? name + " さんの側 (回線・PC) で止まっていたようです。あなたの回線は動いていました" : "あなたの回線は動いています (サーバーとは通信できています)。" + name + " さんの側 (回線・PC) で止まっている可能性が高いです",
                _ =>
                    past ? name + " さんから届いていませんでした" : name + " さんから届いていません (どちらの側で止まっているか調べています)",
            };
            return line;
        }

        /// <summary>
        /// 自分の回線についてのアラート バナー。途切れ中、不安定、直近の途切れの順に判定する。
        /// </summary>
        public static LinkBannerState DescribeBanner(LinkOutageSnapshot snap, long now, LinkLineKind line = LinkLineKind.Unknown)
        {
            // A self outage overrides everything else; for example, 75 elapsed seconds is at least
            // SelfLongOutageSec, so a check hint is added, with the Wi-Fi text only when the line
            // is Wifi and the LAN text for every other kind.
            if (snap.SelfActive)
            {
                int elapsedSec = LinkOutagePolicy.ElapsedSeconds(now - snap.SelfSinceTick);
                string message = snap.SelfNetworkChange
                    ? $"全員から {elapsedSec} 秒届いていません。この PC のネットワーク (LAN・Wi-Fi) の接続が一度切れて、つながり直しているところです。"
                    : $"全員から {elapsedSec} 秒届いていません。あなたの回線 (PC・ルーター・回線) で止まっているようです。";
                message += "アプリは閉じずにお待ちください。戻れば自動で再開します。";
                if (elapsedSec >= SelfLongOutageSec)
                {
                    message += line == LinkLineKind.Wifi
                        ? " 1 分以上戻らないときは、Wi-Fi のつながりとルーターを確かめてください。"
                        : " 1 分以上戻らないときは、LAN ケーブルとルーターを確かめてください。";
                }
                // The active banner carries Serial 0, while the later banners take the Serial of
                // the last episode.
                return new LinkBannerState(LinkBannerKind.Active, "回線が途切れています", message, 0);
            }

            LinkOutageSummary summary = snap.Summarize(null, now);
            // With no episode at all there is nothing to report, so no banner is shown.
            if (summary.Last is not { } last)
            {
                return default;
            }

            if (summary.Unstable)
            {
                bool selfNetworkChanged = false;
                // Looks for any self episode with a network change that ended within the unstable
                // window; this only changes the Wired advice.
                foreach (LinkOutageEpisode episode in snap.Episodes)
                {
                    if (episode.IsSelf && now - episode.EndTick <= LinkOutagePolicy.UnstableWindowMs && episode.NetworkChange)
                    {
                        selfNetworkChanged = true;
                    }
                }
                string lead = $"この 15 分で {summary.CountInWindow} 回、全員と通信できなくなりました (最長 {LinkOutagePolicy.Seconds(summary.LongestMsInWindow)} 秒)。";
                string advice = line switch
                {
                    LinkLineKind.Wired =>
                        (selfNetworkChanged ? "この PC の LAN の接続そのものが切れては戻っています。" : "")
                        + "LAN ケーブル・ハブの差し込み口を替える、LAN アダプターの省電力を切る (デバイス マネージャーの「電源の管理」)、ルーターを再起動する、を試してください。",
                    LinkLineKind.Wifi =>
                        "Wi-Fi は途切れやすいので、できれば有線 LAN にしてください。難しければルーターの近くへ寄る、同じ回線の大きな通信 (動画・ダウンロード) を止める、を試してください。",
                    _ => "有線 LAN にする、ルーターを再起動する、同じ回線の大きな通信を止める、を試してください。",
                };
                return new LinkBannerState(LinkBannerKind.Unstable, "回線が不安定です", lead + advice, last.Serial);
            }

            // Checked after instability, so an unstable line shows the Unstable banner even when
            // its last episode also counts as recent.
            if (now - last.EndTick <= LinkOutagePolicy.RecentShowMs)
            {
                return new LinkBannerState(LinkBannerKind.Recovered, "回線が一時途切れました",
                    $"約 {LinkOutagePolicy.Seconds(last.DurationMs)} 秒、全員と通信できませんでした。いまは戻っています。", last.Serial);
            }
            return default;
        }
    }
}

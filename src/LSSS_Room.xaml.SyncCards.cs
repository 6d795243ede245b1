/*
 * Maps the two session flags to a three-state SyncFeatureMode and back, then saves, logs and
 * refreshes the member card UI and the delays. It also exposes a snapshot of each card's SYNC
 * state and a test entry that follows the same click rule as the card button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;

namespace PribeZa;

public sealed partial class LSSS_Room : Page
{
    internal SyncFeatureMode CurrentSyncFeatureMode
    {
        get
        {
            AppSetting.SessionSetting s = appSetting.sessionSetting;
            // Off wins over the auto flag: a stored auto flag is ignored while the feature is
            // disabled.
            if (!s.syncFeatureEnabled) return SyncFeatureMode.Off;
            return s.syncAutoBgmReference ? SyncFeatureMode.AutoBgm : SyncFeatureMode.Manual;
        }
    }

    internal void SetSyncFeatureMode(SyncFeatureMode mode)
    {
        AppSetting.SessionSetting s = appSetting.sessionSetting;
        bool enabled = mode != SyncFeatureMode.Off;
        bool autoReference = mode == SyncFeatureMode.AutoBgm;
        // Auto mode with both lanes off would apply nothing, so this case is never skipped and
        // turns the broadcast lane on.
        bool noLaneEnabled = autoReference && !s.asioSyncDelay && !s.wasapiSyncDelay;

        if (s.syncFeatureEnabled == enabled
            && s.syncAutoBgmReference == autoReference
            && !noLaneEnabled)
        {
            return;
        }

        s.syncFeatureEnabled = enabled;
        s.syncAutoBgmReference = autoReference;
        if (noLaneEnabled) s.wasapiSyncDelay = true;
        // The latch is reset on every real change. autoReference is passed as the argument, so its
        // effect depends on the target mode.
        autoSyncLatch.Reset(autoReference);
        try { appSetting.Save(); } catch { /* 保存失敗はベストエフォート */ }
        PribeZa.Mcp.LogRingBuffer.Instance.Append(
            $"[AutoSync] SYNC 機能: {mode}" + (noLaneEnabled ? " (適用先が無かったので配信を ON)" : ""));

        RefreshSyncFeatureUi();
        RefreshSyncDelayNow();
    }

    internal void RefreshSyncFeatureUi()
    {
        // Cards are notified first, then corrections are recomputed, then column widths are fitted
        // to the new correction text.
        foreach (RoomMemberViewModel member in Members) member.NotifySyncFeatureChanged();
        UpdateMemberSyncCorrections(appSetting.sessionSetting);
        RefreshMemberItemWidth(); // 補正表示の列幅を合わせ直す
    }

    /// <summary>各メンバーカードの SYNC 表示の状態を取り出す。</summary>
    internal object[] CaptureSyncCardsUi()
    {
        // One anonymous snapshot per member, in Members order. IsBlinking compares by reference
        // with the current blink target.
        var snap = new object[Members.Count];
        for (int i = 0; i < Members.Count; i++)
        {
            var m = Members[i];
            snap[i] = new
            {
                m.Name,
                m.IsSelf,
                m.IsSynced,
                IsBlinking = ReferenceEquals(m, syncBlinkTarget),
                m.SyncButtonOpacity,
                m.SyncButtonToolTip,
                m.SyncCorrectionText,
                SyncCorrectionToolTip = m.CurrentSyncCorrectionToolTip()
            };
        }
        return snap;
    }

    /// <summary>
    /// カード SYNC ボタンの押下と同じ入口（テスト用）。
    /// </summary>
    internal (bool Found, bool ShowsMenu) PressMemberSyncButtonForTest(string userName, SyncSelfChoice? selfChoice)
    {
        // Only the first member with an exactly matching name is pressed.
        foreach (var m in Members)
        {
            if (!string.Equals(m.Name, userName, StringComparison.Ordinal)) continue;
            // 押下規則は UI の Click ハンドラと同じ判断関数から取る
            if (SyncCardClickPolicy.Decide(m.IsSynced, m.IsSelf) == SyncCardClickAction.ShowSelfMenu)
            {
                // The self menu path applies a choice only when one is given, and otherwise only
                // reports that the menu would show.
                if (selfChoice is { } choice) ApplySyncSelfChoice(choice, "カードの SYNC (テスト)");
                return (true, true);
            }
            m.OnSyncClick(this, new RoutedEventArgs());
            return (true, false);
        }
        return (false, false);
    }
}

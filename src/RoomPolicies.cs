namespace PribeZa;

// Small rules and texts of the room page.

/// <summary>What a click on a member card's SYNC button does, and how the buttons light.</summary>
internal static class SyncCardClickPolicy
{
    /// <summary>The self card always offers the self choices; a lit peer card turns sync off; an unlit one selects that peer.</summary>
    public static SyncCardClickAction Decide(bool isSynced, bool isSelf) =>
        isSelf ? SyncCardClickAction.ShowSelfMenu
        : isSynced ? SyncCardClickAction.TurnOffAll
        : SyncCardClickAction.SelectPeer;

    /// <summary>The self choice the settings hold, or null when sync is off or a peer is the reference.</summary>
    public static SyncSelfChoice? CurrentSelfChoice(bool featureEnabled, bool autoBgmReference, string? referenceMode)
    {
        if (!featureEnabled) return null;
        if (autoBgmReference) return SyncSelfChoice.AutoBgm;
        return referenceMode switch
        {
            "SelfMic" => SyncSelfChoice.SelfMic,
            "SelfBgm" => SyncSelfChoice.SelfBgm,
            _ => null,
        };
    }

    /// <summary>A card lights when it is the reference and the delay is applied to broadcast and recording.</summary>
    public static bool IsLit(bool effectEnabled, bool autoMode, bool matchesReference) => effectEnabled && matchesReference;

    /// <summary>In auto mode the chosen reference blinks while the delay is not applied yet.</summary>
    public static bool Blinks(bool effectEnabled, bool autoMode, bool matchesReference) => autoMode && matchesReference && !effectEnabled;

    /// <summary>Unlit buttons rest dimmed in auto mode (the choice is automatic), full otherwise.</summary>
    public static double RestingOpacity(bool isSynced, bool autoMode) =>
        !isSynced && autoMode ? RoomMemberViewModel.SyncButtonDimOpacity : 1.0;
}

/// <summary>Texts of the SYNC menus and the card tooltips.</summary>
internal static class SyncMenuText
{
    public static string SelfChoice(SyncSelfChoice choice) => choice switch
    {
        SyncSelfChoice.SelfMic => "自分のマイク音声を基準",
        SyncSelfChoice.SelfBgm => "自分のBGMを基準",
        _ => "BGMを再生している人を自動で選ぶ",
    };

    public static string SelfChoiceHint(SyncSelfChoice choice) => choice switch
    {
        SyncSelfChoice.SelfMic => "自分の声に、ほかのメンバーの音を合わせます。",
        SyncSelfChoice.SelfBgm => "自分が流すBGMに、ほかのメンバーの音を合わせます。",
        _ => "BGMを再生している人を自動で基準にします。",
    };

    /// <summary>The self BGM entry, with the mic offset that is added to it when there is one.</summary>
    public static string SelfBgmWithMicNote(int micOffsetMs) =>
        micOffsetMs > 0 ? $"自分のBGMを基準（マイクのずれ {micOffsetMs}ms を含む）" : "自分のBGMを基準";

    public static string Peer(string peerName) => $"{peerName} さんを基準";

    /// <summary>The tooltip of a lit SYNC button, naming the reference and the candidate that blinks, if any.</summary>
    public static string LitCardToolTip(bool isSelf, bool auto, bool selfMic, bool isCurrent, string? currentName, bool currentIsSelf)
    {
        string text = isSelf
            ? (selfMic ? "自分のマイク音声に合わせています" : "自分のBGMに合わせています")
            : "この人の音に合わせています";
        if (auto) text = "自動: " + text;
        if (!isCurrent && (currentIsSelf || !string.IsNullOrEmpty(currentName)))
            text += "\n基準の候補: " + (currentIsSelf ? "自分" : currentName + " さん");
        return text + "\nクリックで解除します。";
    }
}

/// <summary>Texts and the block rule of the sync purpose guide.</summary>
internal static class SyncPurposeGuide
{
    /// <summary>Why the chosen reference cannot be applied now, or null when it can.</summary>
    public static string? BlockReason(bool recording, bool selfBgm, string? peer, bool peerPresent)
    {
        if (recording) return "録音中は基準を変えられません。録音を止めてから選んでください。";
        if (!selfBgm && (string.IsNullOrEmpty(peer) || !peerPresent)) return "基準にするメンバーを選んでください。";
        return null;
    }

    public static string Status(bool featureEnabled, bool hasReference, bool broadcastRunning)
    {
        if (!featureEnabled) return "SYNC は使っていません。";
        if (!hasReference) return "基準がまだ決まっていません。";
        return broadcastRunning ? "基準に合わせて配信しています。" : "基準は決まっています（配信は止まっています）。";
    }

    public static string Preview(bool myself, string? peer, bool monitor)
    {
        string reference = myself ? "自分のBGM" : (string.IsNullOrEmpty(peer) ? "（メンバー未選択）" : peer + " さん");
        return $"{reference}を基準に、配信・録音の音をそろえます。" + (monitor ? "自分のモニターにも適用します。" : "");
    }
}

internal static class SyncReferencePolicy
{
    /// <summary>
    /// A correction change or a chosen reference change steps the delay at once; an automatic
    /// reference switch steps only while the output is quiet, and otherwise is followed smoothly.
    /// </summary>
    public static bool ShouldStepOnCorrectionChange(bool correctionChanged, bool referenceChanged, bool autoSwitch, bool quietAutoSwitch)
    {
        if (correctionChanged) return true;
        if (!referenceChanged) return false;
        return !autoSwitch || quietAutoSwitch;
    }
}

internal static class MemberAudioModePolicy
{
    /// <summary>Turning the per-member effects off drops the effects they had.</summary>
    public static bool ShouldResetIndividualEffects(bool enabled) => !enabled;

    /// <summary>When monitor and broadcast volumes become separate, broadcast starts where the monitor volume is.</summary>
    public static double ResolveBroadcastVolumeAfterModeChange(double monitorVolume) => Math.Max(0, monitorVolume);
}

internal static class DiagnosisNoticePolicy
{
    /// <summary>Codes ending in "-notice" are notices (worth knowing, nothing to repair).</summary>
    public static bool IsNotice(string? code) => code != null && code.EndsWith("-notice", StringComparison.Ordinal);

    public static bool IsProblem(string? severity, string? code) => severity is "error" or "warning" && !IsNotice(code);

    public static bool CountsForWarningBadge(string? severity, string? code) => IsProblem(severity, code);
}

internal static class AppUpdateOutcome
{
    /// <summary>A stable build can be reinstalled when the service names it and an installer plan can be made.</summary>
    public static bool CanRevertTo(string? stable) =>
        !string.IsNullOrEmpty(stable) && AppUpdateNotice.ServiceInfo is { } info && AppUpdater.TryPlan(info, out _, out _);
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa;

/// <summary>
/// App audio and the AppAudioSettingsWindow decisions with no UI and no WASAPI. The window
/// owns COM and touches peers; every rule it applies lives here.
/// </summary>
internal static class AppAudioSettingsPolicy
{
    /// <summary>
    /// This cap applies in both NormalizeApps and CanAdd, so lists loaded from the config and lists
    /// built in the picker stop at the same count.
    /// </summary>
    public const int MaxApps = 4;
    public const string ModeApps = "apps";
    public const string ModeAllExceptSelf = "allExceptSelf";
    public const float MaxVolume = 4.0f;
    /// <summary>
    /// ClampVolume returns this for NaN or infinity, not zero, so a corrupt value still plays at a
    /// usable level.
    /// </summary>
    public const float DefaultVolume = 0.7f;
    internal const string DefaultPlayLinkKey = "Space";
    internal const string PlayLinkAutoLabel = "おまかせ (いちばん手前の窓)";

    /// <summary>The playback commands 連動操作 can send.</summary>
    internal enum PlayLinkCommand
    {
        Play,
        Pause,
        Stop,
        Previous,
        Next
    }

    /// <summary>
    /// A key 連動操作 can send. Vk is the virtual-key code the keyboard slot is built with, 0 for
    /// the media row; Media marks the row that sends media commands instead of a key.
    /// </summary>
    internal sealed record PlayLinkKey(string Id, string Label, ushort Vk, bool Extended, bool Media = false);

    /// <summary>Whether a recorded click point lies inside the window, as 0..1 fractions of it.</summary>
    internal static bool HasClickPoint(double x, double y) =>
        x >= 0 && x <= 1 && y >= 0 && y <= 1;

    /// <summary>
    /// A screen coordinate's position inside a window, as a 0..1 fraction of it. Null when the
    /// point is not inside the window, so a click that matches no controllable window is dropped
    /// by the same rule the window match uses rather than landing somewhere made up.
    /// </summary>
    internal static (double X, double Y)? ClickFraction(int px, int py, int left, int top, int width, int height)
    {
        // A zero or negative size would divide by zero below; such a window holds no point.
        if (width <= 0 || height <= 0)
            return null;
        // Right and bottom edges are exclusive, so left + width is already outside.
        if (px < left || py < top || px >= left + width || py >= top + height)
            return null;
        // The half-pixel offset takes each pixel's centre. For example, left 100 and width 200
        // give 0.0025 for px 100 and 0.9975 for px 299. The result is therefore always strictly
        // inside 0..1, and ClickScreenPoint maps it back to the same pixel (0.9975 * 200 = 199.5,
        // floored to 199).
        return ((px - left + 0.5) / width, (py - top + 0.5) / height);
    }

    /// <summary>
    /// The screen coordinate to synthesise a click at so it lands at the fraction it was recorded
    /// at inside the window as it is now. Floored and clamped to the edge pixel: rounding could
    /// push a fraction just under 1 out of the window, and a click outside it does nothing.
    /// </summary>
    internal static (int X, int Y) ClickScreenPoint(double fx, double fy, int left, int top, int width, int height)
    {
        int x = left + (int)Math.Floor(Math.Clamp(fx, 0.0, 1.0) * width);
        int y = top + (int)Math.Floor(Math.Clamp(fy, 0.0, 1.0) * height);
        // Math.Max keeps the upper bound from dropping below left on a zero-width window. A
        // fraction of exactly 1 gives left + width, and this pulls it back to the last pixel.
        return (Math.Clamp(x, left, left + Math.Max(0, width - 1)),
            Math.Clamp(y, top, top + Math.Max(0, height - 1)));
    }

    internal static string ClickPointText(double x, double y)
    {
        if (!HasClickPoint(x, y))
            return "クリックする場所をまだ記録していません";
        return $"記録した場所: 窓の左から {x * 100:0}%・上から {y * 100:0}%";
    }

    /// <summary>
    /// Whether the command is sent: a shortcut key only carries play and pause, the media key
    /// carries every command.
    /// </summary>
    internal static bool PlayLinkSends(PlayLinkKey key, PlayLinkCommand command) =>
        command is PlayLinkCommand.Play or PlayLinkCommand.Pause || key.Media;

    internal static string PlayLinkCommandLabel(PlayLinkCommand command) => command switch
    {
        PlayLinkCommand.Play => "再生",
        PlayLinkCommand.Pause => "一時停止",
        PlayLinkCommand.Stop => "停止",
        PlayLinkCommand.Previous => "前の曲",
        PlayLinkCommand.Next => "次の曲",
        _ => command.ToString()
    };

    internal static string PlayLinkComboLabel(PlayLinkKey key) =>
        key.Media ? key.Label : "ショートカットキー: " + key.Label;

    /// <summary>The status line that states what will happen with the chosen key.</summary>
    internal static string PlayLinkMethodText(PlayLinkKey key) => key.Media
        ? "メディアキー: Windows のメディア操作で「再生」「一時停止」「停止」「前の曲」「次の曲」を直接伝えます (窓は前に出しません)"
        : "ショートカットキー: 「" + key.Label + "」を送ります (送る窓を前に出してキーを押し、すぐ戻します)";

    internal static string PlayLinkAppsText(bool captureEnabled, string mode, IReadOnlyList<string> apps)
    {
        var reason = PlayLinkInactiveReason(captureEnabled, mode, apps.Count);
        // The trailing full stop is dropped so the reason reads as a parenthetical. When there is
        // no reason, the app names are listed in their stored order.
        return reason.Length > 0 ? "なし (" + reason.TrimEnd('。') + ")" : string.Join("、", apps);
    }

    /// <summary>
    /// The audio session that belongs to a picked window. Session identifiers range from package
    /// entries ("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic") to full executable
    /// paths. The window's own AppUserModelID is tried first, then its package family, then the
    /// executable name, and only then a looser letters-and-digits match.
    /// </summary>
    internal static int MatchMediaSession(IReadOnlyList<string> sessionAppIds, IReadOnlyList<string> apps,
        IReadOnlyList<string>? appUserModelIds = null)
    {
        // The definitive result: the session whose source is exactly this window's own
        // AppUserModelID.
        foreach (var w in appUserModelIds ?? Array.Empty<string>())
        {
            // Blank identifiers are skipped; otherwise an empty session id would match them
            // exactly.
            if (string.IsNullOrWhiteSpace(w))
                continue;
            for (int i = 0; i < sessionAppIds.Count; i++)
                if (string.Equals(sessionAppIds[i], w, StringComparison.OrdinalIgnoreCase))
                    return i;
            // Package-family fallback when the exact identifier is absent.
            var winFamily = Family(w);
            // The order is per identifier. The first identifier's family match beats an exact
            // match on a later identifier.
            if (winFamily.Length > 0)
                for (int i = 0; i < sessionAppIds.Count; i++)
                    if (string.Equals(Family(sessionAppIds[i] ?? ""), winFamily, StringComparison.OrdinalIgnoreCase))
                        return i;
        }
        // ".exe" is stripped from both sides, so "foo.exe" in the list and "foo" in a session
        // compare equal.
        var wanted = apps.Select(a => (a ?? "").Trim()).Where(a => a.Length > 0)
            .Select(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? a[..^4] : a)
            .ToList();
        for (int i = 0; i < sessionAppIds.Count; i++)
        {
            var id = (sessionAppIds[i] ?? "").Trim();
            // A full path's last item is its executable, so the session that is that exact
            // executable also matches, and an unrelated one whose path merely contains the name
            // does not.
            var last = id.Contains('\\') ? id[(id.LastIndexOf('\\') + 1)..] : id;
            if (last.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                last = last[..^4];
            if (wanted.Any(n => string.Equals(n, last, StringComparison.OrdinalIgnoreCase)))
                return i;
        }
        // Last resort on letters and digits only: "ZuneMusic" is found inside
        // "Microsoft.ZuneMusic_8wekyb3d8bbwe"; names shorter than three characters are skipped.
        for (int i = 0; i < sessionAppIds.Count; i++)
        {
            var id = Alnum(sessionAppIds[i] ?? "");
            // The three-character minimum stops very short names from matching inside unrelated
            // ids by chance.
            if (wanted.Select(Alnum).Any(n => n.Length >= 3
                                              && id.Contains(n, StringComparison.OrdinalIgnoreCase)))
                return i;
        }
        // -1 means no session matched, which is also the result for empty lists.
        return -1;

        // Only an id with '!' after its first character has a family. Anything else gives "",
        // which skips the family pass.
        static string Family(string p) { int c = p.IndexOf('!'); return c > 0 ? p[..c] : ""; }
        static string Alnum(string s) => new(s.Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Keep Space at index 0, because ResolvePlayLinkKey falls back to PlayLinkKeys[0] and
    /// DefaultPlayLinkKey names it.
    /// </summary>
    internal static readonly IReadOnlyList<PlayLinkKey> PlayLinkKeys = new[]
    {
        new PlayLinkKey("Space", "SPACE", 32, false),
        new PlayLinkKey("Enter", "ENTER", 13, false),
        new PlayLinkKey("Escape", "ESC", 27, false),
        new PlayLinkKey("Up", "↑", 38, true),
        new PlayLinkKey("Down", "↓", 40, true),
        new PlayLinkKey("Left", "←", 37, true),
        new PlayLinkKey("Right", "→", 39, true),
        // The media row sends media commands instead of a key, so it has no virtual-key code.
        new PlayLinkKey("Media", "メディアキー (再生/一時停止)", 0, false, Media: true),
    };

    /// <summary>
    /// The id in the config resolved to its key, falling back to Space. Ordinal ignore-case so an
    /// id written by another build of the same era still matches. Unknown ids fall back here so an
    /// old or hand-edited file can never leave 連動操作 without a key to send.
    /// </summary>
    internal static PlayLinkKey ResolvePlayLinkKey(string? id) =>
        PlayLinkKeys.FirstOrDefault(k => string.Equals(k.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? PlayLinkKeys[0];

    /// <summary>
    /// The appended part of the tray item, between the command name and the key. Carries the
    /// 【有効】 marker so the item reads the same whether or not it is checkable at that moment.
    /// </summary>
    internal static string PlayLinkMenuText(bool enabled) =>
        "音声取り込み中のアプリを連動操作" + (enabled ? "【有効】" : "");

    /// <summary>
    /// Whether the command is sent: the setting is on, the feature is on, the mode is one where
    /// the target app is unambiguous, and at least one app is named.
    /// </summary>
    internal static bool SendsPlayLink(bool linkEnabled, bool captureEnabled, string mode, int appCount) =>
        linkEnabled && captureEnabled && NormalizeMode(mode) == ModeApps && appCount > 0;

    /// <summary>
    /// Which of the app's windows the command is delivered to, and what the target reads as in
    /// the chooser. The title is the tiebreak for a window absent between picking and playing:
    /// the same handle is normally still alive and wins first.
    /// </summary>
    internal static (long Handle, PlayLinkPick Pick) ChoosePlayLinkWindow(
        IReadOnlyList<PlayLinkWindow> frontToBack, long chosenHandle, string? chosenTitle)
    {
        if (frontToBack.Count == 0)
            return (0, PlayLinkPick.None);
        // With neither a handle nor a title stored, nothing was chosen, so the frontmost window is
        // used.
        if (chosenHandle == 0 && string.IsNullOrEmpty(chosenTitle))
            return (frontToBack[0].Handle, PlayLinkPick.Auto);
        // A live handle wins before any title is compared, so two windows with the same title
        // cannot swap.
        foreach (var w in frontToBack)
            if (chosenHandle != 0 && w.Handle == chosenHandle)
                return (w.Handle, PlayLinkPick.Chosen);
        // Titles compare ordinally and case-sensitively; the first window front to back with that
        // exact title wins.
        if (!string.IsNullOrEmpty(chosenTitle))
            foreach (var w in frontToBack)
                if (string.Equals(w.Title, chosenTitle, StringComparison.Ordinal))
                    return (w.Handle, PlayLinkPick.ChosenByTitle);
        // The chosen window is gone, so the frontmost stands in. ChosenMissing lets the chooser
        // say so instead of claiming the pick still holds.
        return (frontToBack[0].Handle, PlayLinkPick.ChosenMissing);
    }

    internal enum PlayLinkPick { None, Auto, Chosen, ChosenByTitle, ChosenMissing }

    internal readonly record struct PlayLinkWindow(long Handle, string Title);

    /// <summary>The title as it is shown, cut at a max so a long document name does not blow the menu up.</summary>
    internal static string PlayLinkWindowLabel(string? title, int max = 60)
    {
        var t = (title ?? "").Trim();
        if (t.Length == 0)
            return "(題名なし)";
        // Cuts to max - 1 characters plus the ellipsis, so the label is exactly max long. max must
        // be at least 1, or the range throws.
        return t.Length > max ? t[..(max - 1)] + "…" : t;
    }

    /// <summary>
    /// The reason the command is not sent, for one status line that covers every way it is off at
    /// once. Empty when it should be sent.
    /// </summary>
    internal static string PlayLinkInactiveReason(bool captureEnabled, string mode, int appCount)
    {
        if (!captureEnabled)
            return "いまは「アプリの音」が OFF なので、キーは送りません。";
        // NormalizeMode treats an unknown mode as ModeApps, matching how the config is loaded.
        if (NormalizeMode(mode) != ModeApps)
            return "「SyncueSong 以外の全部」を取り込んでいるときは送り先のアプリが決まらないので、キーは送りません。";
        // Checks run in the same order as SendsPlayLink, so the first failing condition is the one
        // reported.
        if (appCount <= 0)
            return "取り込むアプリを選んでいないので、キーは送りません。";
        return "";
    }

    /// <summary>Mode strings exactly as the config stores them; anything else becomes ModeApps at load.</summary>
    internal static string NormalizeMode(string? mode) =>
        string.Equals(mode, ModeAllExceptSelf, StringComparison.Ordinal) ? ModeAllExceptSelf : ModeApps;

    /// <summary>A volume within 0..MaxVolume; a value that is not finite becomes the default.</summary>
    internal static float ClampVolume(float v) =>
        float.IsFinite(v) ? Math.Clamp(v, 0f, MaxVolume) : DefaultVolume;

    /// <summary>
    /// Trim, drop empties, drop case-insensitive duplicates keeping the first, cap at four. The
    /// order the list is in is what the capture slots and peer messages get, so it survives
    /// untouched.
    /// </summary>
    internal static List<string> NormalizeApps(IEnumerable<string>? apps) => (apps ?? Enumerable.Empty<string>())
        .Where(a => !string.IsNullOrWhiteSpace(a))
        .Select(a => a.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Take(MaxApps)
        .ToList();

    /// <summary>
    /// Whether the picker may add an app: only with a real name, never twice, and never the
    /// fifth.
    /// </summary>
    internal static bool CanAdd(IReadOnlyCollection<string> apps, string? exeName) =>
        !string.IsNullOrWhiteSpace(exeName)
        && !apps.Any(a => string.Equals(a, exeName.Trim(), StringComparison.OrdinalIgnoreCase))
        && apps.Count < MaxApps;

    /// <summary>
    /// Whether this peer's sound goes out over the LAN. While "everything except SyncueSong" is
    /// selected the peers must be confirmed first, and nothing goes out while the loop is stopped
    /// or echo is being handled or measured.
    /// </summary>
    internal static bool SendsToPeers(bool enabled, bool toPeers, string mode,
        bool allModePeersConfirmed, bool loopStopped, bool echoOrMeasuring) =>
        enabled && toPeers
        && (mode != ModeAllExceptSelf || allModePeersConfirmed)
        && !loopStopped && !echoOrMeasuring;

    /// <summary>
    /// Why the picker refuses, in the window's own wording. Empty when it attached.
    /// </summary>
    internal static string UnavailableReason(bool attached, bool entryMissing, bool audioRunning, bool compatPath)
    {
        // Attached wins over every other flag, so a stale entryMissing never shows once capture
        // works.
        if (attached)
            return "";
        if (entryMissing)
            return "音声の部品が古いため使えません。アプリを入れ直してください";
        // The compatibility path cannot isolate another app's output, so when it is what is
        // running 選ばれたアプリの音 is genuinely impossible. In every other case there is no
        // refusal.
        if (audioRunning && compatPath)
            return "音声が互換経路 (C#) で動いているため、他のアプリの音は取り込めません";
        // Not attached but with no known cause, so the picker shows no refusal text.
        return "";
    }
}

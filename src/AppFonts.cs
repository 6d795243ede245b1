/*
 * Resolves which font family each on-screen text role uses, and turns that choice into a XAML
 * FontFamily or a Win2D family string. FamilyOf reads the role's stored name and falls back to the
 * role default when the name is blank or IsAvailable rejects it. The XAML and Win2D builders then
 * map the name to the bundled font file, a listed system family or a FontLibrary face, and use the
 * bundled font otherwise (or a system family if the bundled file fails validation). Set and
 * SetSize store settings and raise Changed, with size saves debounced on the dispatcher.
 * ApplyAtStartup rewrites the shared application text resources once from the two UI roles.
 */
using System.IO;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace PribeZa;

/// <summary>
/// 画面の文字の役割と、役割ごとのフォント設定 + 既定のフォント読み込みを一箇所で行う。
///
/// <para><b>役割 (FontRole)</b> ＝「この文字は何か」。UIの見出し / 曲名 / 歌詞 / メンバー名 / 時計体 /
/// World 上の文字 / 等幅 — を列挙する。各画面・各レンダラはここから現在のフォントを引くので、
/// <b>レイアウト側にフォント名を決め打ちしない</b>。</para>
///
/// <para><b>設定 + 既定</b> — <c>AppSetting.uiSetting.fonts</c> に役割→フォント名。
/// 未設定 (既定) なら役割ごとの既定フォント (等幅は Consolas、それ以外は LINE Seed JP) を使う。
/// 設定UIはこの <c>Set</c> を叩くだけでよい。</para>
///
/// <para><b>切替</b> — <c>XamlFontFamily(role)</c> は FontFamily を返し、各所がそれを置く
/// (auto-bind せず)。フォントを変えた通知 <c>Changed</c> と利用可否 <c>IsAvailable</c> を持つ。</para>
/// </summary>
internal static class AppFonts
{
    /// <summary>
    /// Raised after Set or SetSize changes a setting; RaiseChanged calls each handler separately,
    /// so one throwing handler does not stop the rest.
    /// </summary>
    public static event System.Action? Changed;

    /// アプリ同梱の LINE Seed JP (静的 ttf)。
    public const string BundledFamily = "LINE Seed JP";
    /// <summary>
    /// XAML font URI form: an app-relative file path, then '#', then the family name inside that
    /// file; used only when the file passes validation.
    /// </summary>
    private const string BundledRegular = "/Resource/Fonts/LINESeedJP-Regular.ttf#" + BundledFamily;
    private const string BundledBold = "/Resource/Fonts/LINESeedJP-Bold.ttf#" + BundledFamily;

    /// Windows 既定で入っていてよく使う代表 (同梱しない)。
    public static readonly string[] WindowsFamilies = ["Yu Gothic UI", "Meiryo", "Segoe UI", "Arial", "Consolas"];

    /// <summary>
    /// Per-role metadata for the settings UI; any field not set in Roles keeps these defaults, so
    /// DefaultFamily is the bundled family and NeedsRestart is true unless an entry overrides them.
    /// </summary>
    internal sealed class RoleInfo
    {
        public FontRole Role;
        public string Title = "";      // 設定UIに出す名前
        public string Description = ""; // 設定UIの補足説明
        public string DefaultFamily = BundledFamily;
        /// <summary>フォント名ピッカーの候補プレビュー文に使う代表文言。</summary>
        public string Preview = "";
        /// <summary>catalog.json の tags と部分一致で、役割ごとの推奨度を出す。</summary>
        public string[] RecommendTags = System.Array.Empty<string>();
        /// <summary>再起動しないと反映されない役割なら true (起動時に適用する UI 見出し・テキスト・等幅)。
        /// 曲名・歌詞・メンバー名・時計・World の文字は false。</summary>
        public bool NeedsRestart = true;
    }

    /// <summary>
    /// One entry per role, and Monospace is the only entry that overrides DefaultFamily. Info looks
    /// entries up with First, so a role missing here makes Info throw.
    /// </summary>
    public static readonly IReadOnlyList<RoleInfo> Roles =
    [
        new() { Role = FontRole.UiHeading, Title = "UI 見出し", Description = "設定やルーム画面の見出し・強調文字",
            Preview = "モニター音声", RecommendTags = ["ui", "heading"] },
        new() { Role = FontRole.UiText, Title = "UI テキスト", Description = "ボタン・説明文・一覧など画面全体の文字",
            Preview = "自分だけの部屋がすぐにできます", RecommendTags = ["ui", "body"] },
        new() { Role = FontRole.SongTitle, Title = "曲名", Description = "プレーヤー・ルーム・World の曲名表示",
            Preview = "夜明けのハーモニー", RecommendTags = ["telop", "heading"], NeedsRestart = false },
        new() { Role = FontRole.Lyrics, Title = "歌詞", Description = "歌詞ウィンドウと歌詞の同期表示",
            Preview = "歌えば世界は少し変わる", RecommendTags = ["lyrics", "body"], NeedsRestart = false },
        new() { Role = FontRole.MemberName, Title = "メンバー名", Description = "メンバー一覧と World のアバターの名前",
            Preview = "ドコカノうさぎ", RecommendTags = ["ui", "body"], NeedsRestart = false },
        new() { Role = FontRole.Clock, Title = "時計・タイマー", Description = "World の時計・カウントダウン・カレンダーの数字",
            Preview = "12:34:56", RecommendTags = ["clock", "timer"], NeedsRestart = false },
        new() { Role = FontRole.WorldText, Title = "World のテキスト", Description = "World に置いた文字アイテムとプレイリスト表示",
            Preview = "次の曲: 星めぐりの歌", RecommendTags = ["telop", "heading"], NeedsRestart = false },
        new() { Role = FontRole.Monospace, Title = "ログ・診断 (等幅)", Description = "デバッグ画面や診断ログの等幅表示",
            DefaultFamily = "Consolas", Preview = "rtt=12.3ms  jitter=0.8", RecommendTags = ["mono", "clock"] },
    ];

    /// <summary>フォント変更のたび +1。各 Win2DCanvasControl はここを見て再描画する。</summary>
    public static int Generation => Volatile.Read(ref generation);
    /// <summary>
    /// Read through Volatile and incremented through Interlocked so other threads see the latest
    /// value; Win2DFamilyOf compares it with the generation its cache was filled under.
    /// </summary>
    private static int generation;
    /// <summary>
    /// Each call makes the next Win2DFamilyOf call drop every cached Win2D family string.
    /// </summary>
    public static void BumpGeneration() => Interlocked.Increment(ref generation);

    /// <summary>
    /// Linear search over Roles; throws InvalidOperationException if the role has no entry.
    /// </summary>
    public static RoleInfo Info(FontRole role) => Roles.First(r => r.Role == role);

    // ── いま使う family (設定が無ければ既定。未導入で見えない時は役割既定へ) ──
    public static string FamilyOf(FontRole role)
    {
        // Null, empty or whitespace when no font was chosen for this role.
        var setting = AppSetting.Instance.uiSetting.fonts.Get(role);
        if (string.IsNullOrWhiteSpace(setting)) return Info(role).DefaultFamily;

        // A saved family that fails IsAvailable, such as a removed font, is replaced by the role
        // default rather than passed on.
        return IsAvailable(setting) ? setting : Info(role).DefaultFamily;
    }

    // ── 利用可否: 同梱固定 / Windows代表は存在チェック / それ以外は発見済みマニフェストに family があるか ──

    /// <summary>family 名に OS フォント解決を変える特殊記号が無いか検査する。指定値は必ず
    /// <see cref="FontFamily"/> に渡す前に通す。</summary>
    public static bool IsSafeFamilyName(string family)
    {
        // Null, blank, or longer than 128 characters is rejected; the length is measured before
        // any trimming.
        if (string.IsNullOrWhiteSpace(family) || family.Length > 128) return false;
        foreach (var c in family)
        {
            // '#' is the separator between file path and family in the strings this class builds,
            // and '/', '\\' and ':' are path characters, so refusing them keeps a family name from
            // being read as a file reference; '*', '?' and control characters are refused as well.
            if (char.IsControl(c) || c is '#' or '*' or '/' or ':' or '?' or '\\') return false;
        }
        return true;
    }

    public static bool IsAvailable(string family)
    {
        if (!IsSafeFamilyName(family)) return false;
        // Trimming happens after the safety check. The bundled family counts as available only
        // while its regular file validates; if it does not, FamilyOf still returns the default,
        // and the builders fall back to a system family.
        family = family.Trim();
        // 同梱の LINE Seed JP は実ファイル健全性が証明できた時だけ採用する。
        if (string.Equals(family, BundledFamily, StringComparison.OrdinalIgnoreCase))
            return OpenTypeFontValidator.IsValid(BundledPath(400));
        // Names in the fixed system list are accepted without probing the system.
        if (WindowsFamilies.Contains(family, StringComparer.OrdinalIgnoreCase)) return true;
        // Any other name must be a family the FontLibrary knows and can use at weight 400.
        return FontLibrary.IsFamilyUsable(family, 400);
    }

    // ── XAML FontFamily ──

    /// <summary>役割の XAML FontFamily。</summary>
    public static FontFamily XamlFontFamily(FontRole role, bool bold = false) => XamlFontFamilyOf(FamilyOf(role), bold);

    /// <summary>指定 family の XAML FontFamily (未導入なら同梱フォールバック)。</summary>
    public static FontFamily XamlFontFamilyOf(string family, bool bold = false)
    {
        // Computed first, including file validation, because every rejection path below returns
        // it.
        var bundled = BundledXamlSource(bold);
        // Unsafe names never reach FontFamily.
        if (!IsSafeFamilyName(family)) return new FontFamily(bundled);
        family = family.Trim();
        if (string.Equals(family, BundledFamily, StringComparison.OrdinalIgnoreCase)) return new FontFamily(bundled);

        // A library-discovered family is used before the system list. Bold asks for weight 700,
        // otherwise 400, and an empty source falls back to the bundled one.
        var inst = FontLibrary.GetByFamily(family);
        if (inst is not null)
        {
            var src = FontLibrary.XamlSource(inst, bold ? 700 : 400);
            return new FontFamily(src.Length > 0 ? src : bundled);
        }
        // A listed system family is passed by name for the OS to resolve, e.g. "Meiryo" gives
        // FontFamily("Meiryo"); any other unknown name gets the bundled source.
        return new FontFamily(WindowsFamilies.Contains(family, StringComparer.OrdinalIgnoreCase) ? family : bundled);
    }

    /// <summary>Win2D CanvasTextFormat.FontFamily 用 (ファイルパス#ファミリ or システム名)。</summary>
    public static string Win2DFamily(FontRole role, int weight = 400) => Win2DFamilyOf(FamilyOf(role), weight);

    /// <summary>Win2D CanvasTextFormat.FontFamily 用 (ファイルパス#ファミリ or システム名)。
    /// <para>結果はフォント family と weight で固定なので、設定を変えた時だけ作り直し、他は結果を
    /// キャッシュする (描画ループで毎フレーム呼ばれても文字列生成をしない)。見えなくなった family も
    /// 結果 (フォールバック名) はそのまま有効な値なのでキャッシュして構わない。</para></summary>
    public static string Win2DFamilyOf(string family, int weight = 400)
    {
        // The lock makes the generation check, the lookup and the insert one step when calls come
        // from more than one thread.
        lock (win2DFamilyCache)
        {
            var gen = Generation;
            // When Generation has moved since the last fill, every cached spec is dropped; the
            // starting value of -1 makes the first call record the current generation.
            if (win2DFamilyCacheGeneration != gen) { win2DFamilyCacheGeneration = gen; win2DFamilyCache.Clear(); }
            // Null is keyed as "", so it shares the entry for the empty string; both resolve to
            // the fallback.
            if (win2DFamilyCache.TryGetValue((family ?? "", weight), out var hit)) return hit;
            var spec = Win2DFamilyOfCore(family ?? "", weight);
            win2DFamilyCache[(family ?? "", weight)] = spec;
            return spec;
        }
    }

    /// <summary>
    /// Keyed by the untrimmed family, so "Meiryo" and " Meiryo " are separate entries with the same
    /// value.
    /// </summary>
    private static readonly Dictionary<(string family, int weight), string> win2DFamilyCache = new();
    private static int win2DFamilyCacheGeneration = -1;

    private static string Win2DFamilyOfCore(string family, int weight)
    {
        var fallback = BundledWin2DSpec(weight);
        if (!IsSafeFamilyName(family)) return fallback;
        family = family.Trim();
        if (string.Equals(family, BundledFamily, StringComparison.OrdinalIgnoreCase)) return fallback;
        // Unlike the XAML path, the system list is checked before FontLibrary, so a listed name
        // always resolves here by its system name.
        if (WindowsFamilies.Contains(family, StringComparer.OrdinalIgnoreCase)) return family; // システム名はそのまま
        var inst = FontLibrary.GetByFamily(family);
        if (inst is null) return fallback;
        // Null when the library has no face for this weight, which gives the fallback. Otherwise
        // the result is "path#Family", using the library's spelling of the family.
        var path = FontLibrary.FacePath(inst, weight);
        return path is not null ? $"{path}#{inst.Family}" : fallback;
    }

    // ── 同梱フォントの絶対パス (AppContext.BaseDirectory 基準) ──
    private static string BundledPath(int weight) => Path.Combine(
        AppContext.BaseDirectory, "Resource", "Fonts",
        weight >= 600 ? "LINESeedJP-Bold.ttf" : "LINESeedJP-Regular.ttf");
    /// <summary>
    /// Weight 600 and above selects the bold file, e.g. 700 gives Bold and 400 gives Regular; a
    /// file that fails validation yields a system family name.
    /// </summary>
    private static string BundledWin2DSpec(int weight)
        => OpenTypeFontValidator.IsValid(BundledPath(weight)) ? $"{BundledPath(weight)}#LINE Seed JP" : "Segoe UI";
    private static string BundledXamlSource(bool bold)
    {
        // Bold maps to 700 so the validated file matches the URI chosen below.
        var path = BundledPath(bold ? 700 : 400);
        return OpenTypeFontValidator.IsValid(path) ? (bold ? BundledBold : BundledRegular) : "Segoe UI";
    }

    // ── 設定 ──
    public static void Set(FontRole role, string family)
    {
        // Null is stored as empty, which FamilyOf treats as "use the role default", so passing
        // null or "" resets the role.
        AppSetting.Instance.uiSetting.fonts.Set(role, family ?? "");
        // Saved at once, unlike font sizes.
        AppSetting.Instance.Save();
        RaiseChanged();
    }

    /// <summary>役割ごとのフォントサイズ (px)。既定は <see cref="FontSizePolicy.Default"/>。未対応の役割は 0。</summary>
    public static int SizeOf(FontRole role) => FontSizePolicy.Resolve(role, AppSetting.Instance.uiSetting.fontSizes.Get(role));

    /// <summary>役割のフォントサイズを設定する。対象範囲外は適用せず無視。連続変更では保存を1回に集約。</summary>
    public static void SetSize(FontRole role, int px)
    {
        // Roles without a size range are ignored: nothing is stored, saved or raised.
        if (FontSizePolicy.RangeOf(role) is null) return;
        var stored = FontSizePolicy.ToStored(role, px);
        var sizes = AppSetting.Instance.uiSetting.fontSizes;
        // Compared in stored form, so a drag step that leaves the stored value unchanged causes no
        // save or event.
        if (sizes.Get(role) == stored) return;
        sizes.Set(role, stored);
        SaveSoon();
        RaiseChanged();
    }

    // フォントサイズは band を drag で連続変更するため、都度 Save しない (ディスク I/O と
    // 無効化の連鎖を抑える)。デバウンス後に 1 回だけ保存する。
    private static readonly TimeSpan SizeSaveDelay = TimeSpan.FromMilliseconds(600);
    /// <summary>
    /// Created on the first SaveSoon that finds a dispatcher, then reused.
    /// </summary>
    private static DispatcherQueueTimer? sizeSaveTimer;

    private static void SaveSoon()
    {
        // With no dispatcher on the calling thread, the save runs synchronously right away.
        var dq = DispatcherQueue.GetForCurrentThread();
        if (dq is null)
        {
            AppSetting.Instance.Save();
            return;
        }
        if (sizeSaveTimer is null)
        {
            sizeSaveTimer = dq.CreateTimer();
            sizeSaveTimer.IsRepeating = false;
            sizeSaveTimer.Interval = SizeSaveDelay;
            sizeSaveTimer.Tick += (_, _) =>
            {
                // A failed save is swallowed; the change stays unsaved until a later save.
                try { AppSetting.Instance.Save(); } catch (Exception) { }
            };
        }
        // Stop then Start restarts the 600 ms wait, so changes arriving every 100 ms during a drag
        // save once, 600 ms after the last one.
        sizeSaveTimer.Stop();
        sizeSaveTimer.Start();
    }

    /// <summary>未保存のサイズ変更があれば直ちに保存する。アプリ終了時に呼ぶ。</summary>
    public static void FlushPendingSizeSave()
    {
        // Saves only while a save is still pending; a null timer gives null, which is not true, so
        // the method returns.
        if (sizeSaveTimer?.IsRunning != true) return;
        sizeSaveTimer.Stop();
        try { AppSetting.Instance.Save(); } catch (Exception) { }
    }

    private static void RaiseChanged()
    {
        // 購読者の一人が例外を投げても他の購読者を止めない (Invoke はそこで連鎖が切れる)。
        var handlers = Changed;
        // No subscribers means nothing to do.
        if (handlers is null) return;
        // Iterates the snapshot taken into handlers, so subscriptions changed during the loop do
        // not affect this raise.
        foreach (var handler in handlers.GetInvocationList())
        {
            try { ((System.Action)handler).Invoke(); }
            catch (Exception) { }
        }
    }

    /// <summary>起動時に一度だけ: 全 XAML 共通の既定フォント + スタイルを、設定値で解決し直す。</summary>
    public static void ApplyAtStartup()
    {
        // Any exception stops the remaining assignments and is swallowed; resources already
        // replaced stay replaced.
        try
        {
            var app = Microsoft.UI.Xaml.Application.Current;
            // Without an application or its resources, nothing is changed.
            if (app?.Resources is null) return;
            var uiHeading = FamilyOf(FontRole.UiHeading);
            var uiText = FamilyOf(FontRole.UiText);
            // 解決結果が同梱だけなら、リソースを触らない (App.xaml の記述がそのまま効いている)。
            if (uiHeading == BundledFamily && uiText == BundledFamily) return;

            // The heading role supplies both a bold and a regular source; the regular one backs
            // the Light-weight header styles below.
            var heading = XamlFontFamilyOf(uiHeading, bold: true);
            var semibold = XamlFontFamilyOf(uiHeading, bold: false);
            var uiNormal = XamlFontFamilyOf(uiText, bold: false);
            var uiBold = XamlFontFamilyOf(uiText, bold: true);

            app.Resources["AppFontFamily"] = uiNormal;
            app.Resources["AppFontFamilyBold"] = uiBold;
            app.Resources["ContentControlThemeFontFamily"] = uiNormal;
            // Type-keyed implicit styles apply the UI text family to TextBlock and RichTextBlock
            // elements that do not use another style.
            app.Resources[typeof(TextBlock)] = TextBlockStyle(uiNormal);
            app.Resources[typeof(RichTextBlock)] = RichTextBlockStyle(uiNormal); // 展開明細の RichTextBlock

            // WinUI の組み込み TextBlock スタイルも置き換え、見出し・本文の名残りをまとめて解決する。
            app.Resources["BaseTextBlockStyle"] = NamedStyle(heading, 14, FontWeights.SemiBold);
            // Body and caption use the UI text family; the remaining styles use the heading
            // family.
            app.Resources["BodyTextBlockStyle"] = NamedStyle(uiNormal, 14, FontWeights.Normal);
            app.Resources["CaptionTextBlockStyle"] = NamedStyle(uiNormal, 12, FontWeights.Normal);
            app.Resources["BodyStrongTextBlockStyle"] = NamedStyle(heading, 14, FontWeights.SemiBold);
            app.Resources["SubtitleTextBlockStyle"] = NamedStyle(heading, 20, FontWeights.SemiBold);
            app.Resources["TitleTextBlockStyle"] = NamedStyle(heading, 28, FontWeights.SemiBold);
            app.Resources["TitleLargeTextBlockStyle"] = NamedStyle(heading, 40, FontWeights.SemiBold);
            app.Resources["DisplayTextBlockStyle"] = NamedStyle(heading, 68, FontWeights.SemiBold);
            // Subheader and header use the heading family's regular source at Light weight.
            app.Resources["SubheaderTextBlockStyle"] = NamedStyle(semibold, 34, FontWeights.Light);
            app.Resources["HeaderTextBlockStyle"] = NamedStyle(semibold, 46, FontWeights.Light);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Implicit style that sets only the font family.
    /// </summary>
    private static Style TextBlockStyle(FontFamily family)
    {
        var s = new Style(typeof(TextBlock));
        s.Setters.Add(new Setter(TextBlock.FontFamilyProperty, family));
        return s;
    }

    private static Style RichTextBlockStyle(FontFamily family)
    {
        var s = new Style(typeof(RichTextBlock));
        s.Setters.Add(new Setter(RichTextBlock.FontFamilyProperty, family));
        return s;
    }

    /// <summary>
    /// Builds a complete replacement for a named style: family, size and weight, plus ellipsis
    /// trimming, wrapping and MaxHeight line stacking. Setters not listed here are absent from the
    /// new style.
    /// </summary>
    private static Style NamedStyle(FontFamily family, double size, FontWeight weight)
    {
        var s = new Style(typeof(TextBlock));
        s.Setters.Add(new Setter(TextBlock.FontFamilyProperty, family));
        s.Setters.Add(new Setter(TextBlock.FontSizeProperty, size));
        s.Setters.Add(new Setter(TextBlock.FontWeightProperty, weight));
        s.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        s.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        s.Setters.Add(new Setter(TextBlock.LineStackingStrategyProperty, LineStackingStrategy.MaxHeight));
        return s;
    }
}

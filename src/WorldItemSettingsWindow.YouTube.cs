/*
 * Builds the per-item settings controls for YouTube-linked world items (chat name style, count
 * readouts, comment rain, commenter lists and single comments) and adds the window's close,
 * rebuild and runtime-edit handlers. Each builder takes the item's state object and gives every
 * control a callback that writes the new value back into that same object. Shared sections
 * returned by helpers such as AddYouTubeNameStyle are reused by callers to append type-specific
 * controls. Timer and counter values are changed through EditRuntime rather than through the item
 * passed to the builders.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

// ワールドを作っている人 (オーナー) がアイテムを選んでいるときに開く、アイテムごとの
// 設定画面。入れた値がすぐに全員の世界へ届く。
// ここには YouTube アイテムの設定 (チャット表示・登録者数・コメント・コメントの雨) と、
// その共通の土台 (並べ方・名前・アイコン) がある。
internal sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin
{
    private StackPanel AddYouTubeNameStyle(IYouTubeNameStyle style)
    {
        // The section is returned so that the rain and single-comment builders can append their
        // own wrap and size controls under the same heading.
        var look = AddSection("並べ方・名前・アイコン");
        // The label order must follow the numeric order of YouTubeChatLayout, because the selected
        // value and the stored layout are converted through byte in both directions.
        AddChoice(
            "並べ方",
            ["名前と本文を 1 行に", "名前を本文の上に小さく"],
            (byte)style.Layout,
            value => style.Layout = (YouTubeChatLayout)(byte)value,
            look);
        AddToggle("アイコンを出す", style.ShowIcons, value => style.ShowIcons = value, look);
        AddToggle("名前を出す", style.ShowNames, value => style.ShowNames = value, look);
        // The callback rounds the double to an int, and Math.Round rounds halves to even by
        // default, so 72.5 is stored as 72 and 73.5 as 74.
        AddNumber("名前の大きさ (本文に対する %)", style.NameScale, 40, 150,
            value => style.NameScale = (int)Math.Round(value), look, 5);
        AddColor("名前の色", style.NameColor, value => style.NameColor = value, true, look);
        return look;
    }

    private void AddYouTubeCountSettings(WorldYouTubeCountItemState count)
    {
        // The nested conditional chooses the help text by the item's runtime type: likes, then
        // viewers, and every other count type falls through to the subscriber explanation.
        AddYouTubeSource(
            count.Source,
            value => count.Source = value,
            count is WorldYouTubeLikesItemState ? "高評価は配信 (動画) の数です。チャンネルを入れたときは今の配信の数を出します。" +
                "読むのは確定役の PC で、1 分おきに全員へ配ります" :
            count is WorldYouTubeViewersItemState ? "視聴者数はライブ配信をいま見ている人の数です (YouTube の「○人が視聴中」)。配信していないときは出しません。" +
                "読むのは確定役の PC で、1 分おきに全員へ配ります" :
            "登録者数は YouTube が公開している数で、上 3 桁に丸めてあります。1 の位まで出すには、ワールド設定の「YouTube」で「オーナーの PC で YouTube にログインして読む」をオンにし、" +
                "チャンネルを持つアカウントでログインして、数の書き方を「全部の桁」にします (YouTube Studio と同じ数を読みます)。" +
                "読むのは確定役の PC で、1 分おきに全員へ配ります");
        var look = AddSection("表示");
        var label = new TextBox { Header = "見出し (空なら数だけ)", Text = count.Label, MaxLength = 30 };
        // Each keystroke stores the trimmed text and applies the draft. "  Subs " is stored as
        // "Subs", but the box itself keeps the spaces, and an empty label is allowed.
        label.TextChanged += (_, _) =>
        {
            count.Label = label.Text.Trim();
            ApplyDraftImmediately();
        };
        look.Children.Add(label);
        AddChoice("数の書き方", ["全部の桁 (1,690,000)", "省略 (169万)"],
            count.NumberFormat, value => count.NumberFormat = value, look);
        AddTextAppearance(count);
        AddLayoutTextSettings(count);
    }

    private void AddYouTubeRainSettings(WorldYouTubeCommentRainItemState rain)
    {
        // Only this source setter also calls Touch on the shared Options object after changing the
        // source.
        AddYouTubeSource(
            rain.Options.Source,
            value => { rain.Options.Source = value; rain.Options.Touch(); },
            "コメントを読んで降らせるのはワールドのオーナーの PC です (オーナーがいないあいだは降りません)。ワールド設定で「ログインして読む」をオンにすると、メンバー限定の配信のコメントも" +
                "降らせます (降ったコメントは全員に見えます)。降っている途中のコメントをつかむと、その場に残ってふつうのアイテムと同じに動かせます");
        AddYouTubeChatOptions(rain.Options);
        // The rain item is passed as the name style, and the returned section also receives the
        // wrap toggle and the wrap width.
        var look = AddYouTubeNameStyle(rain);
        AddToggle("長いコメントを折り返して複数行にする", rain.Wrap, value => rain.Wrap = value, look);
        AddNumber("折り返す幅 (px)", rain.WrapWidth, 200, 1800,
            value => rain.WrapWidth = (int)Math.Round(value), look, 50);

        var drop = AddSection("降らせ方");
        AddNumber("同時に降るコメントの数の上限", rain.MaxFalling, 1, 40,
            value => rain.MaxFalling = (int)Math.Round(value), drop, 1);
        AddNumber("上から下まで降りる秒", rain.FallSeconds, 3, 30, value => rain.FallSeconds = value, drop, 0.5);
        AddNumber("コメントの文字の大きさ", rain.CommentFontSize, 14, 120,
            value => rain.CommentFontSize = (float)value, drop, 1);
        AddToggle("降らせるのを止める (全員の画面で)", rain.Paused, value => rain.Paused = value, drop);

        // この札自身の地と縁ではなく、降ってくるコメント 1 つ 1 つへかかる地と縁。
        var commentLook = AddSection("降らせるコメントの地と枠線");
        AddColor("コメントの地の色・透明度 (透明なら地なし)", rain.CommentBackground,
            value => rain.CommentBackground = value, true, commentLook);
        // The border colour and thickness sit in their own panel so that one Visibility switch
        // shows or hides both together.
        var borderProperties = new StackPanel { Spacing = 12 };
        AddToggle("コメントに枠線を付ける", rain.CommentBorderEnabled, value =>
        {
            rain.CommentBorderEnabled = value;
            borderProperties.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }, commentLook);
        AddColor("枠線の色・透明度", rain.CommentBorderColor, value => rain.CommentBorderColor = value,
            true, borderProperties);
        AddNumber("枠線の太さ", rain.CommentBorderThickness, 0.5, 32, value => rain.CommentBorderThickness = (float)value,
            borderProperties, 1);
        // This sets the starting visibility from the stored flag. After that, the toggle callback
        // keeps it in step.
        borderProperties.Visibility = rain.CommentBorderEnabled ? Visibility.Visible : Visibility.Collapsed;
        // The panel is added only after the toggle, so it appears beneath the switch that controls
        // it.
        commentLook.Children.Add(borderProperties);
        var note = UiStyles.Text(
            "もう降っているコメントは変わりません。つかんで残したコメントは、そのコメントの設定で地と枠線を変えられます",
            TextRole.Caption);
        note.TextWrapping = TextWrapping.Wrap;
        commentLook.Children.Add(note);
        var appearanceNote = UiStyles.Text(
            "下の書体・文字の色・縁取りは、降ってくるコメントに使います (背景色・枠線はこの札のものです)", TextRole.Caption);
        appearanceNote.TextWrapping = TextWrapping.Wrap;
        drop.Children.Add(appearanceNote);
        // The note above is placed in the falling section because these appearance controls apply
        // to the falling comments, not to the board itself.
        AddTextAppearance(rain);
    }

    private void AddYouTubeCommentersSettings(WorldYouTubeCommentersItemState item)
    {
        // ID は使わない: このアイテムは配信 (すべてのチャット) から名前だけを読む。
        AddYouTubeSource("", _ => { }, "名前は、それぞれの PC が読んだこの配信のチャット (すべてのチャット) から集めます。読み始めた時点にあったコメントの人も入ります。" +
            "配信が替わると空から集め直します。ワールドのオーナーの PC は、ワールド設定で「ログインして読む」をオンにしているとログインして読みます");

        var look = AddSection("出し方");
        // These controls are declared as null first because applyMode is referenced by the mode
        // choice's callback before they exist, and its null checks skip any control not yet
        // created.
        NumberBox? size = null, speed = null, line = null;
        ToggleSwitch? autoStart = null, twinkle = null;
        void applyMode()
        {
            // Fit mode disables the list and credits controls (size, speed, spacing, auto start)
            // and enables only twinkle. Every other mode does the reverse.
            var packed = item.Mode == YouTubeCommentersMode.Fit;
            if (size is not null) size.IsEnabled = !packed;
            if (speed is not null) speed.IsEnabled = !packed;
            if (line is not null) line.IsEnabled = !packed;
            if (autoStart is not null) autoStart.IsEnabled = !packed;
            if (twinkle is not null) twinkle.IsEnabled = packed;
        }
        AddChoice("出し方", ["一覧 (入りきらない分はホイールで送る)", "エンドロール風に流す", "枠いっぱいに詰める (ところどころ明るく明滅)"],
            (byte)item.Mode, value =>
            {
                // The mode is stored before applyMode runs, because applyMode reads item.Mode
                // rather than the callback's value.
                item.Mode = (YouTubeCommentersMode)(byte)value;
                applyMode();
            }, look);
        size = AddNumber("文字の大きさ (一覧・エンドロール)", item.FontSize, 10, 96, value => item.FontSize = (float)value, look, 1);
        speed = AddNumber("エンドロールの速さ (px / 秒)", item.CreditsSpeed, 5, 400, value => item.CreditsSpeed = (int)value, look, 5);
        line = AddNumber("エンドロールの行の間隔 (文字の大きさに対する %)", item.LineSpacing, 100, 500, value => item.LineSpacing = (int)Math.Round(value), look, 10);
        autoStart = AddToggle("表示されたらすぐスタート (エンドロール)", item.AutoStart, value => item.AutoStart = value, look);
        var autoStartNote = UiStyles.Text(
            "右クリックの「エンドロールスタート」で最初から流し、「エンドロールリセット」で最初に戻して止めます (全員の画面で)。" +
            "「表示されたらすぐスタート」がオンなら、アイテムを表示したとき (隠していたのを出した・ワールドを開いた) にも最初から流します", TextRole.Caption);
        autoStartNote.TextWrapping = TextWrapping.Wrap;
        look.Children.Add(autoStartNote);
        twinkle = AddToggle("ところどころの名前を明るく明滅させる (枠に詰めるとき)", item.Twinkle, value => item.Twinkle = value, look);
        AddColor("明るくなったときの色", item.HighlightColor, value => item.HighlightColor = value, true, look);
        // This runs once after every control has been assigned, so the enabled states match the
        // stored mode when the form first opens.
        applyMode();
        AddYouTubeHeader(look, item.ShowHeader, value => item.ShowHeader = value,
            item.HeaderText, value => item.HeaderText = value, "コメントしてくれた人", "人数を添える", item.HeaderCount,
            value => item.HeaderCount = value);
        AddTextAppearance(item);
    }

    private void AddYouTubeCommentSettings(WorldYouTubeCommentItemState comment)
    {
        AddText("本文", comment.Content, 2000, value => comment.Content = value);
        // The author name is trimmed and applied on each change, like the count label, and this
        // box goes straight into the form rather than into a section.
        var name = new TextBox { Header = "名前", Text = comment.Author, MaxLength = 60 };
        name.TextChanged += (_, _) =>
        {
            comment.Author = name.Text.Trim();
            ApplyDraftImmediately();
        };
        form.Children.Add(name);
        var look = AddYouTubeNameStyle(comment);
        AddToggle("枠の幅で折り返す (OFF なら 1 行で、入らなければ縮める)", comment.Wrap,
            value => comment.Wrap = value, look);
        AddNumber("文字の大きさ", comment.FontSize, 8, 512, value => comment.FontSize = (float)value, look, 1);
        AddTextAppearance(comment);
    }

    // 見た目の効果の重ね方の選択肢。
    private static readonly (WorldEffectBlend Blend, string Label)[] EffectBlendChoices =
   [
        (WorldEffectBlend.Normal, "通常（色がそのまま残る）"),
        (WorldEffectBlend.Additive, "加算（暗い背景でよく光る。明るい背景では白く飛ぶ）"),
    ];

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        TryClose();
    }

    // 子の選択窓は親と一緒に閉じる。
    private void OnClosedCloseSelectionWindows(object sender, WindowEventArgs e)
    {
        CloseMvSelectionWindows();
    }

    private void OnRebuildRequested(object sender, RoutedEventArgs e)
    {
        RebuildForm();
    }

    // 間に合わなかった保存だけは閉まる前に反映する。
    private void OnClosedFlushPendingApply(object sender, WindowEventArgs e)
    {
        FlushPendingApply();
    }

    /// <summary>
    /// ストップウォッチ・カウントアップの時間を秒で指定して置く (置いた時刻から数え直す)。
    /// </summary>
    private void SetTimerElapsedSeconds(long value)
    {
        EditRuntime(item =>
        {
            if (item is WorldTimerItemState timer)
            {
                // Seconds are turned into milliseconds and paired with the current Unix time in
                // milliseconds, so 90 becomes 90000 counted from now.
                timer.SetElapsed(value * 1000, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
        });
    }

    private void SetCounterValue(double value)
    {
        EditRuntime(item =>
        {
            if (item is WorldCounterItemState counter)
            {
                // The cast truncates toward zero, so 3.9 sets 3 and -2.7 sets -2.
                counter.SetCount((int)value);
            }
        });
    }

    // 選ばれている見出しを太く・濃くし、そうでないものを控えめな色にする。見た目だけ。
    internal static void ApplySelectedLabelStyle(TextBlock label, bool selected)
    {
        // Only weight and brush change, so the label's size and layout stay the same whether or
        // not it is selected.
        label.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        label.Foreground = selected
            ? ThemeBrushes.Follow("TextFillColorPrimaryBrush")
            : ThemeBrushes.TextSecondary;
    }

    internal static double NumberBoxValueOrZero(NumberBox box)
    {
        // A null box, or NaN (which a NumberBox holds when it is empty), both read as 0, so
        // callers can use the result without checking.
        return box == null || double.IsNaN(box.Value) ? 0 : box.Value;
    }

    /// <summary>
    /// An immutable record holding a column count and a flag for the last cell, compared by value.
    /// </summary>
    private sealed record ResponsiveColumns(int Columns, bool LastSpans);
}

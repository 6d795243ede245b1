/*
 * Builds the settings form for one world item. It adds the item's title and description, then
 * switches on the runtime type of the draft item state and adds the controls for that kind. Each
 * control starts from a value read from the draft, or for timers, counters and the topic, from the
 * live item when readLive yields one. It also gets a callback that writes the edited value back.
 * Choices that change which fields apply either call RefreshForm to rebuild the whole form or
 * toggle panels built in advance, as the shape case does. An optional host argument puts a control
 * into a sub-panel, which is then added to the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Windows.Graphics.Effects;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin
{
    /// <summary>
    /// Appends controls to form in the order they appear on screen, so the order of the Add calls
    /// below is the visible order. Most callbacks write straight into draft.
    /// SetTimerElapsedSeconds, SetCounterValue and SetCurrentTopic handle the runtime values.
    /// Callbacks that change the set of relevant fields call RefreshForm, which runs this method
    /// again.
    /// </summary>
    private void BuildForm()
    {
        // The title and description come from WorldItemCatalog by the draft's Kind, so every kind
        // gets them, including a kind that matches no case below.
        form.Children.Add(UiStyles.Text(WorldItemCatalog.DisplayName(draft.Kind), TextRole.PageTitle));
        form.Children.Add(new TextBlock { Text = WorldItemCatalog.Description(draft.Kind), TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.TextSecondary });
        // Cases are tested from top to bottom against the runtime type of draft, and the first
        // match wins. A case for a derived state type must stay above any case for a type it
        // derives from. A draft that matches no case gets only the title and description.
        switch (draft)
        {
            case WorldClockItemState clock:
                // Index 1 is analog. Switching modes calls RefreshForm so the form is rebuilt for
                // the new mode. The 24-hour and seconds toggles below write their flags without a
                // rebuild.
                AddChoice("表示形式", ["デジタル", "アナログ"], clock.IsAnalog ? 1 : 0, value => { clock.IsAnalog = value == 1; RefreshForm(); });
                AddToggle("24時間制（OFFで12時間制）", clock.Is24Hour, value => clock.Is24Hour = value);
                AddToggle("秒を表示", clock.ShowSeconds, value => clock.ShowSeconds = value);
                AddFontAppearance(clock);
                // Thickness is limited to 1–20 and stored as float. The range holds even while the
                // digital mode is selected.
                AddNumber("アナログ針の太さ", clock.HandThickness, 1, 20, value => clock.HandThickness = (float)value);
                AddColor("針の色", clock.HandColor, value => clock.HandColor = value);
                // Passing allowTransparent lets the face be fully see-through. The hand colour
                // above is opaque-only through AddColor's default.
                AddColor("背景色", clock.FaceColor, value => clock.FaceColor = value, allowTransparent: true);
                AddBorderAppearance(clock);
                break;
            case WorldCalendarItemState calendarState:
                AddFontAppearance(calendarState);
                // Index 0 is the Sunday start. SundayStart maps to 0, and a choice maps back
                // through value == 0, so 1 stores false (Monday start).
                AddChoice("週の開始", ["日曜始まり", "月曜始まり"], calendarState.SundayStart ? 0 : 1, value => calendarState.SundayStart = value == 0);
                AddColor("背景色", calendarState.BackgroundColor, value => calendarState.BackgroundColor = value, allowTransparent: true);
                AddBorderAppearance(calendarState);
                break;
            case WorldCountdownItemState countdownState:
                {
                    // 「現在の値」と「目標となる時刻」は同じ数字の欄を取り合うように出し入れする
                    var startFields = new StackPanel { Spacing = 8 };
                    // This is a local function so it can capture countdownState and the
                    // startFields panel. It is called once below, after the panel is in the form.
                    // A format change refills the fields through the RefreshForm rebuild, not
                    // through this function.
                    void RefreshStartFields()
                    {
                        // The start value is edited as hours, minutes and seconds (FillDurationFields); the item keeps seconds.
                        FillDurationFields(startFields, "現在の値", countdownState.StartSeconds, countdownState.Format, 1, MaxTimerSeconds, value => countdownState.StartSeconds = (int)value);
                    }
                    // The index is the numeric value of WorldTimerFormat, so the three labels must
                    // follow the enum order. A change stores the format and rebuilds the form,
                    // which refills the duration fields for the new format.
                    AddChoice("表示形式", ["MM:SS", "HH:MM:SS", "S（秒）"], (int)countdownState.Format, value => { countdownState.Format = (WorldTimerFormat)value; RefreshForm(); });
                    // The panel is added before it is filled, so it sits between the format choice
                    // and the completion choices.
                    form.Children.Add(startFields);
                    RefreshStartFields();
                    // The completion sound is stored as an element of Sounds, and the choice index
                    // is its position in that array. Labels come from SoundLabel for each element.
                    var completionSounds = WorldCountdownCompletionEffects.Sounds;
                    // The list starts with 'none' and the bomb so these two lead the menu. The
                    // loop then appends the remaining emotes with their storage ids.
                    var completionEmotes = new List<(string Id, string Label)> { ("none", "なし"), ("bomb", "爆弾") };
                    foreach (var emote in Enum.GetValues<EmoteKind>())
                    {
                        var id = EmoteCatalog.StorageId(emote);
                        // The bomb is already second in the list, so skipping it here keeps it
                        // from appearing twice.
                        if (id == "bomb") continue;
                        completionEmotes.Add((id, EmoteCatalog.Label(emote)));
                    }
                    // FindIndex gives -1 when the stored emote id is not in the list. Math.Max
                    // below shows that as the first entry (なし), and the stored value stays
                    // unchanged until a choice is made.
                    var currentEmote = completionEmotes.FindIndex(choice => choice.Id == countdownState.CompletionEmote);
                    // This uses the same fallback as the emote: Array.IndexOf returns -1 for an
                    // unknown sound, shown as the first entry. The callback maps the chosen index
                    // back to Sounds by position.
                    AddChoice("0になったときの効果音", completionSounds.Select(WorldCountdownCompletionEffects.SoundLabel).ToArray(), Math.Max(0, Array.IndexOf(completionSounds, countdownState.CompletionSound)), value => countdownState.CompletionSound = completionSounds[value]);
                    // The chosen index picks the entry from completionEmotes, and only its Id is
                    // stored, never the label.
                    AddChoice("0になったときに弾け飛ばすエモート", completionEmotes.Select(choice => choice.Label).ToArray(), Math.Max(0, currentEmote), value => countdownState.CompletionEmote = completionEmotes[value].Id);
                    AddTextAppearance(countdownState);
                }
                break;
            case WorldCountupItemState countupState:
                {
                    var currentFields = new StackPanel { Spacing = 8 };
                    // This reads the live item when readLive yields a count-up state, so the
                    // fields show the time elapsed right now. Otherwise it falls back to the
                    // draft. ElapsedMs gets the current Unix time in milliseconds and the result
                    // is turned into seconds, e.g. 90000 ms gives 90.
                    void RefreshCurrentFields()
                    {
                        // The running item's elapsed time is shown; a change restarts the count from it (SetTimerElapsedSeconds).
                        var running = readLive?.Invoke() as WorldCountupItemState ?? countupState;
                        // The minimum is 0 here, while the countdown start value is at least 1.
                        // The format comes from the draft, not from the live item, so it matches
                        // the format choice.
                        FillDurationFields(currentFields, "現在の値", running.ElapsedMs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000, countupState.Format, 0, MaxTimerSeconds, SetTimerElapsedSeconds);
                    }
                    // Only two formats are offered. Any stored format other than HourMinuteSecond,
                    // including the seconds-only one, shows as MM:SS (index 0). A change stores
                    // the format and rebuilds the form.
                    AddChoice("表示形式", ["MM:SS", "HH:MM:SS"], countupState.Format == WorldTimerFormat.HourMinuteSecond ? 1 : 0, value => { countupState.Format = value == 1 ? WorldTimerFormat.HourMinuteSecond : WorldTimerFormat.MinuteSecond; RefreshForm(); });
                    form.Children.Add(currentFields);
                    RefreshCurrentFields();
                    AddTextAppearance(countupState);
                }
                break;
            case WorldLyricsItemState lyricsState:
                // Lyrics items get the shared text appearance controls plus a toggle for showing
                // the next line with its countdown.
                AddTextAppearance(lyricsState);
                AddToggle("次に歌う歌詞とカウントダウンを表示", lyricsState.ShowNextLyrics, value => lyricsState.ShowNextLyrics = value);
                break;
            case WorldMvLyricsItemState mvState:
                AddMvLyricsSettings(mvState);
                break;
            case WorldMovingLightItemState lightState:
                // The label order must match the numeric values of WorldMovingLightMount, because
                // the current Mount is cast to an index and the chosen index is cast back to the
                // enum.
                AddChoice("照らす向き", new[]
                {
                    WorldMovingLightItemState.MountDisplayName(WorldMovingLightMount.Top),
                    WorldMovingLightItemState.MountDisplayName(WorldMovingLightMount.Bottom),
                    WorldMovingLightItemState.MountDisplayName(WorldMovingLightMount.Both),
                    WorldMovingLightItemState.MountDisplayName(WorldMovingLightMount.Front),
                }, (int)lightState.Mount, value => lightState.Mount = (WorldMovingLightMount)value);
                const string swingRateLabel = "拍に対する振り回数";
                // SwingRates supplies both the labels and the stored values, so a label and its
                // rate share an index.
                var swingTexts = Array.ConvertAll(WorldMovingLightItemState.SwingRates, WorldMovingLightItemState.SwingRateText);
                var swingIndex = Array.IndexOf(WorldMovingLightItemState.SwingRates, lightState.SwingRate);
                // When the current rate is not in SwingRates, the third entry (index 2) is
                // preselected. The stored rate stays as it is until a choice is made.
                AddChoice(swingRateLabel, swingTexts, swingIndex >= 0 ? swingIndex : 2, value => lightState.SwingRate = WorldMovingLightItemState.SwingRates[value]);
                // The range 1–8 fits in a byte, so the cast keeps the value. For top-and-bottom
                // mounting the count applies to each side.
                AddNumber("ライトの数（上下から照らす場合は片側の数）", lightState.LightCount, 1, 8, value => lightState.LightCount = (byte)value);
                AddNumber("振り幅（片側の角度。正面では円の大小の振れ幅）", lightState.SwingAngle, 5, 80, value => lightState.SwingAngle = (float)value);
                AddNumber("ビームの広がり（角度）", lightState.BeamAngle, 2, 30, value => lightState.BeamAngle = (float)value);
                AddToggle("隣どうしを逆向きに振る（中央で交差）", lightState.Mirror, value => lightState.Mirror = value);
                // Brightness is stored as a fraction and edited as a percentage: 0.75 shows as 75,
                // and entering 40 stores 0.4. The minimum of 10 keeps it at 0.1 or more.
                AddNumber("明るさ（%）", lightState.Brightness * 100f, 10, 100, value => lightState.Brightness = (float)value / 100f);
                AddColor("ライトの色", lightState.LightColor, value => lightState.LightColor = value, allowTransparent: true);
                AddToggle("ライトごとに色相をずらす", lightState.VaryHue, value => lightState.VaryHue = value);
                AddToggle("曲の調子に合わせて色を変える（固定色より優先）", lightState.MoodColor, value => lightState.MoodColor = value);
                AddToggle("音量に合わせて明滅させる", lightState.VolumeReact, value => lightState.VolumeReact = value);
                // As with the mount, the band labels must follow the numeric order of
                // WorldMovingLightBand, since ReactBand is cast to and from the index.
                AddChoice("明滅で見る帯域", new[]
                {
                    WorldMovingLightItemState.BandDisplayName(WorldMovingLightBand.Low),
                    WorldMovingLightItemState.BandDisplayName(WorldMovingLightBand.MidLow),
                    WorldMovingLightItemState.BandDisplayName(WorldMovingLightBand.MidHigh),
                    WorldMovingLightItemState.BandDisplayName(WorldMovingLightBand.High),
                    WorldMovingLightItemState.BandDisplayName(WorldMovingLightBand.Full),
                }, (int)lightState.ReactBand, value => lightState.ReactBand = (WorldMovingLightBand)value);
                // Depth uses the same percent-to-fraction mapping as brightness, but it may reach
                // 0: entering 0 stores 0, and 100 stores 1.
                AddNumber("明滅の深さ（%）", lightState.ReactDepth * 100f, 0, 100, value => lightState.ReactDepth = (float)value / 100f);
                AddToggle("拍の頭でストロボを焚く", lightState.BeatStrobe, value => lightState.BeatStrobe = value);
                AddToggle("ビームの先に光だまりを描く", lightState.ShowPool, value => lightState.ShowPool = value);
                AddMovingLightLiveInfo();
                break;
            case WorldEffectItemState effectState:
                AddEffectSettings(effectState);
                break;
            case WorldYouTubeChatItemState youTubeChatState:
                AddYouTubeChatSettings(youTubeChatState);
                break;
            case WorldYouTubeCountItemState youTubeCountState:
                AddYouTubeCountSettings(youTubeCountState);
                break;
            case WorldYouTubeCommentRainItemState youTubeRainState:
                AddYouTubeRainSettings(youTubeRainState);
                break;
            case WorldYouTubeCommentItemState youTubeCommentState:
                AddYouTubeCommentSettings(youTubeCommentState);
                break;
            case WorldYouTubeCommentersItemState youTubeCommentersState:
                AddYouTubeCommentersSettings(youTubeCommentersState);
                break;
            case WorldCustomTextItemState customState:
                // The typed text is written straight into Content. The layout settings below are
                // shared with the topic and layout text kinds.
                AddText("表示する文字", customState.Content, 2000, value => customState.Content = value);
                AddTextAppearance(customState);
                AddLayoutTextSettings(customState);
                break;
            case WorldCurrentTopicItemState topicState:
                // The clipboard toggle only stores a flag on the draft. The info bar below
                // explains the chapter format the topic is read from.
                AddToggle("クリップボード監視を有効にする", topicState.ClipboardMonitoringEnabled, value => topicState.ClipboardMonitoringEnabled = value);
                form.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Title = "SukoStampのチャプター連携",
                    Message = "Chrome拡張「SukoStamp」で作成したチャプターを「クリップボードにコピー」すると、最後の行の話題を表示します。認識させるには、1行目を「0:00 配信開始」のようにし、最初の話題を必ず「配信開始」にしてください。",
                    ActionButton = new HyperlinkButton { Content = "SukoStampを開く", NavigateUri = new Uri("https://chromewebstore.google.com/detail/sukostamp/bioancpdekiljihjfibhpadakcnceoeg") },
                });
                AddToggle("話題が切り替わったときに音を鳴らす", topicState.TopicChangeSoundEnabled, value => topicState.TopicChangeSoundEnabled = value);
                {
                    // This shows the topic from the live item when readLive gives one, so text
                    // taken from the clipboard is what appears. Edits go through SetCurrentTopic
                    // on the draft, not through a property setter.
                    var liveTopic = readLive?.Invoke() as WorldCurrentTopicItemState;
                    var topicText = (liveTopic ?? topicState).CurrentTopic;
                    AddRuntimeText("表示する文字（手動）", topicText, 64, value => topicState.SetCurrentTopic(value));
                }
                AddTextAppearance(topicState);
                AddLayoutTextSettings(topicState);
                break;
            case WorldLayoutTextItemState testTextState:
                AddTextAppearance(testTextState);
                AddLayoutTextSettings(testTextState);
                break;
            case WorldShapeItemState shapeState:
            {
                // The order of shapeKinds matches the labels of the 形状 choice below. The index
                // maps a kind to its label and a chosen label back to its kind.
                var shapeKinds = new[]
                {
                    WorldShapeKind.Rectangle,
                    WorldShapeKind.RoundedRectangle,
                    WorldShapeKind.Ellipse,
                    WorldShapeKind.Trapezoid,
                    WorldShapeKind.Parallelogram,
                    WorldShapeKind.Triangle,
                    WorldShapeKind.Line,
                };
                // Each panel groups the controls for one shape or fill mode. Controls are put into
                // them through the host argument, and RefreshShapeVisibility collapses the ones
                // that do not apply, so a shape change needs no form rebuild.
                var roundedProperties = new StackPanel { Spacing = 12 };
                var trapezoidProperties = new StackPanel { Spacing = 12 };
                var parallelogramProperties = new StackPanel { Spacing = 12 };
                var horizontalSlantProperties = new StackPanel { Spacing = 12, };
                var verticalSlantProperties = new StackPanel { Spacing = 12, };
                var triangleProperties = new StackPanel { Spacing = 12 };
                var lineProperties = new StackPanel { Spacing = 12 };
                var fillProperties = new StackPanel { Spacing = 12 };
                var gradientColorProperties = new StackPanel { Spacing = 12 };
                var gradientAngleProperties = new StackPanel { Spacing = 12 };
                ComboBox? horizontalSlant = null;
                ComboBox? verticalSlant = null;
                // This derives every panel's Visibility from shapeState alone, so calling it again
                // after any change gives the same result as a fresh build.
                void RefreshShapeVisibility()
                {
                    roundedProperties.Visibility = shapeState.Shape == WorldShapeKind.RoundedRectangle
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    trapezoidProperties.Visibility = shapeState.Shape == WorldShapeKind.Trapezoid
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    parallelogramProperties.Visibility = shapeState.Shape == WorldShapeKind.Parallelogram
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    // LeftRight parallel edges make a trapezoid or parallelogram lean vertically,
                    // and then the vertical slant panel replaces the horizontal one. The two slant
                    // panels are never visible at the same time.
                    var verticalParallelEdges = shapeState.ParallelogramParallelEdges == WorldShapeParallelEdges.LeftRight;
                    var verticalTrapezoid = shapeState.Shape == WorldShapeKind.Trapezoid && verticalParallelEdges;
                    var verticalParallelogram = shapeState.Shape == WorldShapeKind.Parallelogram && verticalParallelEdges;
                    horizontalSlantProperties.Visibility = verticalTrapezoid || verticalParallelogram
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                    verticalSlantProperties.Visibility = verticalTrapezoid || verticalParallelogram
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    triangleProperties.Visibility = shapeState.Shape == WorldShapeKind.Triangle
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    lineProperties.Visibility = shapeState.Shape == WorldShapeKind.Line
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    // The end-colour panel is hidden only when there is no gradient. The angle
                    // panel below is also hidden for Radial.
                    gradientColorProperties.Visibility = shapeState.Gradient == WorldShapeGradientKind.None
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                    gradientAngleProperties.Visibility = shapeState.Gradient switch
                    {
                        WorldShapeGradientKind.None or WorldShapeGradientKind.Radial => Visibility.Collapsed,
                        _ => Visibility.Visible,
                    };
                }
                // Both slant choices write the same ParallelogramSlantDirection value, so index 0
                // means a rightward lean in one choice and a downward lean in the other.
                void SetSlantDirection(int value) => shapeState.ParallelogramSlantDirection = (WorldShapeSlantDirection)value;
                // A stored shape missing from shapeKinds preselects 四角 (index 0) through Math.Max.
                AddChoice(
                    "形状",
                    ["四角", "角丸", "丸", "台形", "平行四辺形", "三角", "直線"],
                    Math.Max(0, Array.IndexOf(shapeKinds, shapeState.Shape)),
                    value =>
                    {
                        // The shape is stored before RefreshShapeVisibility runs, because that
                        // method reads shapeState.Shape.
                        shapeState.Shape = shapeKinds[value];
                        RefreshShapeVisibility();
                    });
                // The radius is limited to 0–540 and shown with a px suffix. It lives in
                // roundedProperties, so it is visible only for the rounded rectangle.
                AddSlider(
                    "角丸の半径",
                    shapeState.CornerRadius,
                    0,
                    540,
                    value => shapeState.CornerRadius = (float)value,
                    roundedProperties,
                    " px");
                // Edge ratios are stored as fractions and edited as percentages: 0.5 shows as 50,
                // and 75 stores 0.75. The minimum of 1 keeps an edge from collapsing to zero
                // length.
                AddSlider(
                    "上の辺の長さ（全体に対する比率）",
                    shapeState.TrapezoidTopRatio * 100,
                    1,
                    100,
                    value => shapeState.TrapezoidTopRatio = (float)value / 100,
                    trapezoidProperties,
                    "%");
                AddSlider(
                    "下の辺の長さ（全体に対する比率）",
                    shapeState.TrapezoidBottomRatio * 100,
                    1,
                    100,
                    value => shapeState.TrapezoidBottomRatio = (float)value / 100,
                    trapezoidProperties,
                    "%");
                AddSlider(
                    "平行な辺の長さ（全体に対する比率）",
                    shapeState.ParallelogramEdgeRatio * 100,
                    1,
                    100,
                    value => shapeState.ParallelogramEdgeRatio = (float)value / 100,
                    parallelogramProperties,
                    "%");
                // Changing which pair of edges is shortened refreshes visibility, because it
                // decides which slant panel is shown.
                AddChoice(
                    "短くする平行辺",
                    ["上辺・下辺", "左辺・右辺"],
                    (int)shapeState.ParallelogramParallelEdges,
                    value =>
                    {
                        shapeState.ParallelogramParallelEdges = (WorldShapeParallelEdges)value;
                        RefreshShapeVisibility();
                    },
                    parallelogramProperties);
                horizontalSlant = AddChoice("傾く側", ["右側へ傾く", "左側へ傾く"], (int)shapeState.ParallelogramSlantDirection, SetSlantDirection, horizontalSlantProperties);
                verticalSlant = AddChoice("傾く側", ["下側へ傾く", "上側へ傾く"], (int)shapeState.ParallelogramSlantDirection, SetSlantDirection, verticalSlantProperties);
                // Unlike the edge ratios, the apex position may be 0%, which puts the apex at the
                // start of its edge.
                AddSlider(
                    "頂点の位置（辺に沿った比率）",
                    shapeState.TriangleApexRatio * 100,
                    0,
                    100,
                    value => shapeState.TriangleApexRatio = (float)value / 100,
                    triangleProperties,
                    "%");
                // The four directions are indexed by the numeric value of
                // WorldShapeTriangleDirection.
                AddChoice("頂点の向き", ["上", "下", "左", "右"], (int)shapeState.TriangleDirection, value => shapeState.TriangleDirection = (WorldShapeTriangleDirection)value, triangleProperties);
                // The line thickness is limited to 1–64 and lives in lineProperties, so it is
                // shown only for the line shape.
                AddNumber("直線の太さ", shapeState.LineThickness, 1, 64, value => shapeState.LineThickness = (float)value, lineProperties);
                // The six labels must follow the numeric order of WorldShapeLinePattern, since the
                // value is cast to and from the index.
                AddChoice(
                    "直線を引く位置",
                    ["上の辺", "下の辺", "右の辺", "左の辺", "左上から右下", "左下から右上"],
                    (int)shapeState.LinePattern,
                    value => shapeState.LinePattern = (WorldShapeLinePattern)value,
                    lineProperties);
                // The panels are added after being filled, in this order, so their controls appear
                // below the shape choice in a fixed sequence whichever ones are visible.
                form.Children.Add(roundedProperties);
                form.Children.Add(trapezoidProperties);
                form.Children.Add(parallelogramProperties);
                form.Children.Add(horizontalSlantProperties);
                form.Children.Add(verticalSlantProperties);
                form.Children.Add(triangleProperties);
                form.Children.Add(lineProperties);
                AddToggle("塗りを表示", shapeState.FillEnabled, value => shapeState.FillEnabled = value);
                // The fill colour sits in its own panel nested first inside fillProperties, ahead
                // of the gradient controls.
                var fillStyleProperties = new StackPanel { Spacing = 12 };
                AddColor("色・透明度", shapeState.FillColor, value => shapeState.FillColor = value, allowTransparent: true, host: fillStyleProperties);
                fillProperties.Children.Add(fillStyleProperties);
                // The gradient kind is indexed by its enum value. A change refreshes visibility so
                // the end colour and angle panels follow it.
                AddChoice(
                    "グラデーション",
                    ["なし（単色）", "線形", "放射状"],
                    (int)shapeState.Gradient,
                    value => { shapeState.Gradient = (WorldShapeGradientKind)value; RefreshShapeVisibility(); },
                    fillProperties);
                AddColor("グラデーションの終端色・透明度", shapeState.GradientColor, value => shapeState.GradientColor = value, allowTransparent: true, host: gradientColorProperties);
                AddNumber(
                    "グラデーションの角度（度）",
                    shapeState.GradientAngle,
                    0,
                    359,
                    value => shapeState.GradientAngle = (float)value,
                    gradientAngleProperties);
                // The colour and angle panels are placed after the gradient choice inside
                // fillProperties, and that whole group goes into the form before the border
                // settings.
                fillProperties.Children.Add(gradientColorProperties);
                fillProperties.Children.Add(gradientAngleProperties);
                form.Children.Add(fillProperties);
                AddBorderAppearance(shapeState);
                // Panels start out visible, so this first call is needed to hide the ones that do
                // not apply to the loaded state before any change is made.
                RefreshShapeVisibility();
                break;
            }
            case WorldPictureItemState pictureState:
                // The frame labels follow the numeric order of WorldPictureShape. Choosing any
                // shape other than Arch first calls DeselectPictureWindow on the draft, and every
                // change rebuilds the form.
                AddChoice("枠の形", ["四角", "丸", "ダイヤ", "ハート", "窓（上がかまぼこ）"], (int)pictureState.Shape, value => { pictureState.Shape = (WorldPictureShape)value;
                        if (pictureState.Shape != WorldPictureShape.Arch)
                        {
                            pictureState.DeselectPictureWindow();
                        }
                        RefreshForm();
                    });
                AddChoice("フィット方法", ["内側にフィット（余白ができる）", "外側にフィット（はみ出しを切る）"], (int)pictureState.Fit, value => pictureState.Fit = (WorldPictureFit)value);
                AddToggle("縦横比を維持", pictureState.KeepAspect, value => pictureState.KeepAspect = value);
                AddColor("余白の色", pictureState.PadColor, value => pictureState.PadColor = value, allowTransparent: true);
                AddBorderAppearance(pictureState);
                AddToggle("スクラッチ（削って見せる）", pictureState.ScratchEnabled, value => pictureState.ScratchEnabled = value);
                // The scratch cover colour allows transparency, like the padding colour above.
                AddColor("スクラッチで覆う色", pictureState.ScratchColor, value => pictureState.ScratchColor = value, allowTransparent: true);
                AddToggle("スライドショー", pictureState.Slideshow, value => pictureState.Slideshow = value);
                // The slide interval is limited to 1–600 seconds and stored as a whole number.
                AddNumber(
                    "切り替え間隔（秒）",
                    pictureState.SlideSeconds,
                    1,
                    600,
                    value => pictureState.SlideSeconds = (int)value);
                {
                    // This builds the labels from WorldVisualTransitions.All and records the
                    // position of the current transition. When none matches, index 0 stays
                    // selected.
                    var choices = new string[WorldVisualTransitions.All.Count];
                    var currentChoiceIndex = 0;
                    for (var index = 0; index < WorldVisualTransitions.All.Count; index++)
                    {
                        var choice = WorldVisualTransitions.All[index];
                        choices[index] = choice.DisplayName;
                        if (choice.Value == pictureState.Transition)
                        {
                            currentChoiceIndex = index;
                        }
                    }
                    // The label counts the entries in Concrete, while the choices come from All.
                    // The chosen index maps back to All[value].Value.
                    AddChoice($"トランジション（全{WorldVisualTransitions.Concrete.Count}種類＋ランダム）", choices, currentChoiceIndex, value => pictureState.Transition = WorldVisualTransitions.All[value].Value);
                }
                // The duration is stored in milliseconds and edited in seconds: 1500 shows as 1.5,
                // and 0.25 is stored as Math.Round(250) = 250. The range is 0.1 to 5 seconds.
                AddNumber(
                    "トランジション時間（秒）",
                    pictureState.TransitionMilliseconds / 1000d,
                    0.1,
                    5,
                    value => pictureState.TransitionMilliseconds = (int)Math.Round(value * 1000),
                    null,
                    0.1);
                // The preview and picture list controls come after the transition settings, and
                // the usage note follows them.
                AddPreviewPictureTransition();
                AddOpenPictureList();
                {
                    form.Children.Add(new InfoBar
                    {
                        IsOpen = true,
                        IsClosable = false,
                        Severity = InfoBarSeverity.Informational,
                        Message = "枠へ画像をドロップするか、額を選んだ状態で貼り付けると入ります。ダブルクリックで次の画像、ホイールで拡大、中ボタンのドラッグで移動します。",
                    });
                }
                break;
            case WorldBpmItemState bpmState:
                // The BPM label toggle comes before the text appearance, while the flash settings
                // follow it.
                AddToggle("「BPM」の文字を表示", bpmState.ShowLabel, value => bpmState.ShowLabel = value);
                AddTextAppearance(bpmState);
                AddToggle("拍ごとに文字を光らせる", bpmState.BeatFlash, value => bpmState.BeatFlash = value);
                // Both flash colours allow transparency, so a flash can be made invisible without
                // turning its toggle off.
                AddColor("文字が光る色", bpmState.FlashColor, value => bpmState.FlashColor = value, allowTransparent: true);
                AddToggle("拍ごとに背景を光らせる", bpmState.BackgroundFlash, value => bpmState.BackgroundFlash = value);
                AddColor("背景が光る色", bpmState.BackgroundFlashColor, value => bpmState.BackgroundFlashColor = value, allowTransparent: true);
                form.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Message = "BGM を再生するとテンポを表示します。テンポが取れない曲では「--」のままになります。",
                });
                break;
            case WorldCounterItemState counterState:
                AddToggle("カウントアップ時に効果音を鳴らす", counterState.SoundEnabled, value => counterState.SoundEnabled = value);
                {
                    // This shows the count from the live item when readLive gives one, falling
                    // back to the draft. Edits go through SetCounterValue, and int.MaxValue as the
                    // upper bound lets any non-negative count be entered.
                    var liveCounter = readLive?.Invoke() as WorldCounterItemState;
                    AddNumber("現在のカウント", (liveCounter ?? counterState).Count, 0, int.MaxValue, SetCounterValue);
                }
                AddTextAppearance(counterState);
                form.Children.Add(new InfoBar {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Message = "クリックするたびにカウントアップします。右クリックからリセットできます。",
                });
                break;
            case WorldVoiceGraphItemState graphState:
                // The recording length is limited to 5–30 seconds and stored as a whole number.
                AddNumber("録音の長さ（秒）", graphState.RecordSeconds, 5, 30, value => graphState.RecordSeconds = (int)value);
                // 曲の BPM を追う（オート）か、自分で拍の長さを決める（マニュアル）か
                AddChoice("小節線に使う BPM", ["曲に合わせる（オート）", "自分で決める（マニュアル）"], graphState.BpmAuto ? 0 : 1, value => graphState.BpmAuto = value == 0);
                // The manual BPM is limited to 30–300. It is editable even while automatic BPM is
                // selected.
                AddNumber("マニュアルの BPM", graphState.ManualBpm, 30, 300, value => graphState.ManualBpm = (float)value);
                AddNumber("1 小節の拍数", graphState.BeatsPerBar, 2, 12, value => graphState.BeatsPerBar = (int)value);
                AddToggle("声を検出してから録音を始める", graphState.StartOnSound, value => graphState.StartOnSound = value);
                AddToggle("録音中にメトロノームを鳴らす", graphState.Metronome, value => graphState.Metronome = value);
                // 五線の高さを決める音の高さの範囲。「自動」は録った声に合わせて取り直す
                AddChoice("表示する音域", ["自動（録音に合わせる）", "低め (C2〜C4)", "中くらい (G2〜G4)", "高め (C3〜C5)", "広め (C2〜C6)"], (int)graphState.Range, value => graphState.Range = (WorldVoiceGraphRange)value);
                AddToggle("五線譜を表示", graphState.ShowStaff, value => graphState.ShowStaff = value);
                AddToggle("小節・拍の線を表示", graphState.ShowGrid, value => graphState.ShowGrid = value);
                AddToggle("拾った音の名前を表示", graphState.ShowNoteNames, value => graphState.ShowNoteNames = value);
                AddToggle("音量の波形を表示", graphState.ShowLevel, value => graphState.ShowLevel = value);
                // The font picker is given form directly as its host, placing it between the
                // display toggles and the colours.
                AddFontFamilyPicker(form, graphState.FontFamily, value => graphState.FontFamily = value);
                AddColor("音程の線の色", graphState.PitchColor, value => graphState.PitchColor = value, allowTransparent: true);
                AddColor("認識した音程（ガイド）の色", graphState.GuideColor, value => graphState.GuideColor = value, allowTransparent: true);
                AddColor("波形の色", graphState.LevelColor, value => graphState.LevelColor = value, allowTransparent: true);
                AddColor("背景色", graphState.BackgroundColor, value => graphState.BackgroundColor = value, allowTransparent: true);
                AddBorderAppearance(graphState);
                form.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Message =
                        "ダブルクリックで自分のマイクの録音を始め、もう一度ダブルクリックするか録音の長さに達すると止まります。録れたグラフは参加メンバーへ配られます。録音は右クリックメニューから消せます。",
                });
                AddLivePanel();
                break;
            case WorldSetlistItemState setlistItemState:
                AddSetlistSettings(setlistItemState);
                break;
            case WorldSpoutInputItemState spoutInputItemState:
                AddSpoutInputSettings(spoutInputItemState);
                break;
            case WorldBrowserItemState browserState:
                AddBrowserSettings(browserState);
                break;
            case WorldRouletteItemState rouletteState:
                AddRouletteSettings(rouletteState);
                break;
            case WorldTextItemState textState:
                AddTextAppearance(textState);
                break;
            case WorldDiceItemState diceState:
                // Labels come from SidesChoices: 2 shows as a coin, and any other value n, e.g. 6,
                // shows as an n-sided die. The current Sides is found by its position in
                // SidesChoices, and the chosen index maps back the same way.
                AddChoice(
                    "種類",
                    WorldDiceItemState.SidesChoices.Select(sides => sides == 2 ? "コイン" : $"{sides} 面ダイス").ToArray(),
                    Array.IndexOf(WorldDiceItemState.SidesChoices, diceState.Sides),
                    value => diceState.Sides = WorldDiceItemState.SidesChoices[value]);
                // 100面だけの選択肢。常に表示して選ばせずに済むよう、100 以外は畳んでおく
                diceShapePanel = new StackPanel { Spacing = 4, Visibility = diceState.Sides == 100 ? Visibility.Visible : Visibility.Collapsed };
                form.Children.Add(diceShapePanel);
                // Index 1 is the sphere-like 100-sided die, so Sphere100 maps to 1 and a choice
                // maps back through value == 1.
                AddChoice(
                    "100 面の形",
                    ["10 面ダイス 2 個（十の位＋一の位）", "球に近い 100 面体"],
                    diceState.Sphere100 ? 1 : 0,
                    value => diceState.Sphere100 = value == 1,
                    diceShapePanel);
                // This branch is chosen once from Sides at build time. The Sides callback above
                // does not rebuild the form.
                if (diceState.IsCoin)
                {
                    var coinNote = UiStyles.Text("コインは色によらず、傷と汚れのある金色で描きます", TextRole.Caption);
                    coinNote.TextWrapping = TextWrapping.Wrap;
                    form.Children.Add(coinNote);
                }
                else
                {
                    AddDiceColors(diceState);
                }
                // The roll-together toggle is followed by a caption explaining that it groups dice
                // of any kind, coins included.
                AddToggle("同時に振る", diceState.RollTogether, value => diceState.RollTogether = value);
                var rollingNote = UiStyles.Text("ON のサイコロを振ると、種類によらず (コインも)「同時に振る」が ON のサイコロもまとめて振ります", TextRole.Caption);
                rollingNote.TextWrapping = TextWrapping.Wrap;
                form.Children.Add(rollingNote);
                form.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Message =
                        "サイコロはダブルクリックで振ります。動きと結果は参加メンバーへ同期されます。",
                });
                break;
            case WorldBreakoutItemState breakoutItemState:
                form.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Message =
                        "画面上の「ゲームを開始」ボタンで開始します。点滅する特殊ブロックを壊すとボールが増えます。リセットは右クリックメニューから行います。",
                });
                break;
            case WorldTicTacToeItemState ticTacToeItemState:
                {
                    // This is declared before the grid-size box so that box's callback can change
                    // the win-length maximum. The null check covers a callback made before the
                    // assignment below.
                    NumberBox? ticTacToeWinLength = null;
                    AddNumber(
                        "縦横のマス数",
                        ticTacToeItemState.GridSize,
                        3,
                        10,
                        value =>
                        {
                            ticTacToeItemState.GridSize = (int)value; // a new geometry empties the board where it is applied
                            if (ticTacToeWinLength is not null)
                            {
                                // This keeps the win length from being set above the board size;
                                // e.g. a 4×4 grid limits the win length to 4.
                                ticTacToeWinLength.Maximum = value;
                            }
                        });
                    // The maximum starts at the current GridSize and is updated by the grid-size
                    // callback above.
                    ticTacToeWinLength = AddNumber(
                        "クリアに必要なコマのつながり（縦・横・斜め）",
                        ticTacToeItemState.WinLength,
                        3,
                        ticTacToeItemState.GridSize,
                        value => ticTacToeItemState.WinLength = (int)value);
                }
                // The fixed-players flag is passed as a value with a setter callback; tic-tac-toe
                // and othello use the same pattern.
                AddFixPlayers(ticTacToeItemState.FixPlayers, value => ticTacToeItemState.FixPlayers = value);
                form.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Message =
                        "画面上の「ゲームを開始」ボタンで開始し、クリックで●と×を交互に置きます。マス数や並べる数を変えると盤面は空になります。盤面のリセットは右クリックメニューから行います。",
                });
                break;
            case WorldOthelloItemState othelloItemState:
                AddFixPlayers(othelloItemState.FixPlayers, value => othelloItemState.FixPlayers = value);
                form.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Message =
                        "画面上の「ゲームを開始」ボタンで開始し、クリックで石を置きます。右クリックメニューから一手戻すか、盤面をリセットできます。",
                });
                break;
            case WorldPongItemState pongItemState:
                // The win count is limited to 1–15 and stored as a whole number.
                AddNumber("勝利に必要な勝数", pongItemState.WinsToFinish, 1, 15, value => pongItemState.WinsToFinish = (int)value);
                // Ball speed and paddle size are fractional settings limited to 0.25–1.4 and
                // 0.1–0.5, and stored as float.
                AddNumber("ボールスピード", pongItemState.BallSpeed, 0.25, 1.4, value => pongItemState.BallSpeed = (float)value);
                AddNumber("パドルサイズ", pongItemState.PaddleSize, 0.1, 0.5, value => pongItemState.PaddleSize = (float)value);
                form.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Message =
                        "画面上の「ゲームを開始」ボタンで開始します。左右4分の1の領域へカーソルを入れるとパドルが出ます。リセットは右クリックメニューから行います。",
                });
                break;
            // Cheers and jukebox items have no editable settings here, only a usage note under the
            // title.
            case WorldCheersItemState:
                form.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Message =
                        "カーソルを入れるとジョッキが現れます。クリックで乾杯、ダブルクリックで飲みます。",
                });
                break;
            case WorldJukeboxItemState:
                form.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Severity = InfoBarSeverity.Informational,
                    Message =
                        "BGM再生中に曲名、音符、スピーカーエフェクトを表示します。",
                });
                break;
        }
    }
}

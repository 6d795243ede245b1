#nullable enable
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace PribeZa;

// What the XAML compiler would generate for the lyrics window. The window has no .xaml, so
// InitializeComponent builds the view in code, in its plainest form: the
// named elements the code looks up, the rows of its lists, and the event hook-ups.
partial class LSSS_Lyrics
{
    internal Grid LyricsRoot = null!;
    internal TextBlock SongNameText = null!;
    internal TextBlock StatusText = null!;
    internal ToggleButton StagingToggleButton = null!;
    internal Button EditButton = null!;
    internal Button SaveButton = null!;
    internal Button CancelButton = null!;
    internal Button TimingRibbonToggleButton = null!;
    internal Button SyncButton = null!;
    internal Button LinkMenuButton = null!;

    internal StackPanel LinkInfoPanel = null!;
    internal StackPanel LinkHeaderPanel = null!;
    internal TextBlock LinkHeaderText = null!;
    internal Button OffsetToggleButton = null!;
    internal Button UnlinkButton = null!;
    internal StackPanel OffsetPanel = null!;
    internal TextBlock OffsetValueText = null!;
    internal Button OffsetPreviewButton = null!;
    internal StackPanel LinksProblemPanel = null!;
    internal TextBlock LinksProblemText = null!;
    internal StackPanel ProposalPanel = null!;
    internal TextBlock ProposalText = null!;
    internal Button ProposalAcceptButton = null!;
    internal StackPanel SharedEditNotice = null!;
    internal TextBlock SharedEditNoticeText = null!;
    internal StackPanel KaraokeInfoPanel = null!;
    internal TextBlock KaraokeInfoText = null!;
    internal StackPanel KaraokeWarningPanel = null!;
    internal TextBlock KaraokeWarningText = null!;

    internal StackPanel DisplayDelayBanner = null!;
    internal TextBlock DisplayDelayBannerText = null!;
    internal StackPanel DisplayDelayPanel = null!;
    internal TextBlock DisplayDelayValueText = null!;

    internal StackPanel TimingRibbon = null!;
    internal StackPanel TimingShiftPanel = null!;
    internal TextBlock TimingShiftTargetText = null!;
    internal TextBox TimingShiftSecondsBox = null!;
    internal TextBlock TimingShiftStatusText = null!;
    internal StackPanel KaraokeRibbonRow = null!;
    internal ToggleButton KaraokeSuggestToggle = null!;
    internal StackPanel KaraokeSuggestPanel = null!;
    internal ListView KaraokeSuggestList = null!;
    internal TextBlock KaraokeSuggestStatus = null!;
    internal Button KaraokeApplyButton = null!;

    internal ListView LyricsView = null!;
    internal TextBox LyricsEditor = null!;
    internal StackPanel NoLyricsPanel = null!;
    internal TextBlock NoLyricsTitle = null!;
    internal Button WriteLyricsButton = null!;
    internal Button UseOtherLyricsButton = null!;
    internal Button UnlinkMissingButton = null!;
    internal Grid StagingPanel = null!;
    internal ListView StagingList = null!;
    internal Border FontSizeHint = null!;
    internal TextBlock FontSizeHintText = null!;
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;

        // Header: the song, then the buttons.
        SongNameText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        StagingToggleButton = new ToggleButton { Content = "演出", Visibility = Visibility.Collapsed };
        StagingToggleButton.Click += StagingToggleButton_Click;
        EditButton = Btn("編集", EditButton_Click);
        SaveButton = Btn("保存", SaveButton_Click, Visibility.Collapsed);
        CancelButton = Btn("キャンセル", CancelButton_Click, Visibility.Collapsed);
        TimingRibbonToggleButton = Btn("タイミング挿入▼", TimingRibbonToggleButton_Click, Visibility.Collapsed);
        SyncButton = Btn("同期", SyncButton_Click);
        LinkMenuButton = Btn("…", LinkMenuButton_Click);
        var buttons = Row(StagingToggleButton, EditButton, SaveButton, CancelButton, TimingRibbonToggleButton, SyncButton, LinkMenuButton);
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(SongNameText);
        Grid.SetColumn(buttons, 1);
        header.Children.Add(buttons);
        StatusText = new TextBlock { Opacity = 0.8 };

        // Link, offset, proposal, notice and karaoke information.
        LinkHeaderText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        OffsetToggleButton = Btn("補正秒", OffsetToggleButton_Click, Visibility.Collapsed);
        UnlinkButton = Btn("リンクを外す", UnlinkButton_Click, Visibility.Collapsed);
        LinkHeaderPanel = Row(LinkHeaderText, OffsetToggleButton, UnlinkButton);
        OffsetValueText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 64 };
        OffsetPreviewButton = Btn("試聴", OffsetPreviewButton_Click);
        OffsetPanel = Row(Tagged("-1", "-1", OffsetStepButton_Click), Tagged("-0.1", "-0.1", OffsetStepButton_Click), OffsetValueText,
            Tagged("+0.1", "0.1", OffsetStepButton_Click), Tagged("+1", "1", OffsetStepButton_Click), Tagged("0 に戻す", "reset", OffsetStepButton_Click), OffsetPreviewButton);
        LinksProblemText = Wrapped();
        LinksProblemPanel = Stack(LinksProblemText);
        ProposalText = Wrapped();
        ProposalAcceptButton = Btn("受け入れる", ProposalAcceptButton_Click);
        ProposalPanel = Stack(ProposalText, Row(ProposalAcceptButton, Btn("あとで", ProposalLaterButton_Click), Btn("この人は別の歌", ProposalIgnoreButton_Click)));
        SharedEditNoticeText = Wrapped();
        SharedEditNotice = Row(SharedEditNoticeText, Btn("×", SharedEditNoticeClose_Click));
        KaraokeInfoText = Wrapped();
        KaraokeWarningText = Wrapped();
        KaraokeWarningPanel = Stack(KaraokeWarningText);
        KaraokeInfoPanel = Stack(KaraokeInfoText, KaraokeWarningPanel);
        LinkInfoPanel = Stack(LinkHeaderPanel, OffsetPanel, LinksProblemPanel, ProposalPanel, SharedEditNotice, KaraokeInfoPanel);
        foreach (var panel in new UIElement[] { LinkInfoPanel, LinkHeaderPanel, OffsetPanel, LinksProblemPanel, ProposalPanel, SharedEditNotice, KaraokeInfoPanel, KaraokeWarningPanel })
            panel.Visibility = Visibility.Collapsed;

        // Display delay: the small banner and the panel.
        DisplayDelayBannerText = Wrapped();
        DisplayDelayBanner = Row(DisplayDelayBannerText, Btn("変更", DisplayDelayChangeButton_Click));
        DisplayDelayValueText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 64 };
        DisplayDelayPanel = Row(new TextBlock { Text = "表示の遅れ補正", VerticalAlignment = VerticalAlignment.Center },
            Tagged("-0.5", "-0.5", DisplayDelayStepButton_Click), Tagged("-0.1", "-0.1", DisplayDelayStepButton_Click), DisplayDelayValueText,
            Tagged("+0.1", "0.1", DisplayDelayStepButton_Click), Tagged("+0.5", "0.5", DisplayDelayStepButton_Click),
            Btn("0 に戻す", DisplayDelayResetButton_Click), Btn("閉じる", DisplayDelayCloseButton_Click));
        DisplayDelayBanner.Visibility = Visibility.Collapsed;
        DisplayDelayPanel.Visibility = Visibility.Collapsed;

        // Editing ribbons: timing, timing shift, karaoke suggestions.
        TimingRibbon = Row(Btn("タイミング挿入", InsertTimingButton_Click), Btn("-5s", SeekBackButton_Click), Btn("+5s", SeekForwardButton_Click),
            Btn("カーソル行へ", SeekToCursorButton_Click), Btn("↑", MoveCursorUpButton_Click), Btn("↓", MoveCursorDownButton_Click));
        TimingRibbon.Visibility = Visibility.Collapsed;
        TimingShiftTargetText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        TimingShiftSecondsBox = new TextBox { Width = 96, PlaceholderText = "秒" };
        TimingShiftSecondsBox.PreviewKeyDown += TimingShiftSecondsBox_PreviewKeyDown;
        TimingShiftStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        TimingShiftPanel = Stack(Row(TimingShiftTargetText, Tagged("-1", "-1", TimingShiftStepButton_Click), Tagged("-0.1", "-0.1", TimingShiftStepButton_Click),
                Tagged("+0.1", "0.1", TimingShiftStepButton_Click), Tagged("+1", "1", TimingShiftStepButton_Click), TimingShiftSecondsBox,
                Btn("適用", TimingShiftApplyButton_Click), Btn("閉じる", TimingShiftCloseButton_Click)),
            TimingShiftStatusText);
        TimingShiftPanel.Visibility = Visibility.Collapsed;
        KaraokeSuggestToggle = new ToggleButton { Content = "推定タイミング" };
        KaraokeSuggestToggle.Click += KaraokeSuggestToggle_Click;
        KaraokeRibbonRow = Row(KaraokeSuggestToggle);
        KaraokeRibbonRow.Visibility = Visibility.Collapsed;
        KaraokeSuggestList = new ListView { SelectionMode = ListViewSelectionMode.None, MaxHeight = 240 };
        KaraokeSuggestList.ContainerContentChanging += KaraokeSuggestList_ContainerContentChanging;
        KaraokeSuggestStatus = Wrapped();
        KaraokeApplyButton = Btn("選んだ行に適用", KaraokeApplyButton_Click);
        KaraokeSuggestPanel = Stack(Row(Btn("すべて選ぶ", KaraokeSelectAllButton_Click), Btn("選ばない", KaraokeSelectNoneButton_Click),
                KaraokeApplyButton, Btn("閉じる", KaraokeSuggestCloseButton_Click)),
            KaraokeSuggestList, KaraokeSuggestStatus);
        KaraokeSuggestPanel.Visibility = Visibility.Collapsed;

        // The body: the list, the editor, the no-lyrics panel, the staging panel and the size hint.
        LyricsView = new ListView { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.Single };
        LyricsView.ItemClick += LyricsView_ItemClick;
        LyricsView.SelectionChanged += LyricsView_SelectionChanged;
        LyricsView.DoubleTapped += LyricsView_DoubleTapped;
        LyricsView.ContainerContentChanging += LyricsView_ContainerContentChanging;
        LyricsEditor = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        ScrollViewer.SetVerticalScrollBarVisibility(LyricsEditor, ScrollBarVisibility.Auto);
        LyricsEditor.SelectionChanged += LyricsEditor_SelectionChanged;
        Accel(LyricsEditor, VirtualKey.Enter, VirtualKeyModifiers.Control, InsertTimingAccelerator_Invoked);
        Accel(LyricsEditor, VirtualKey.Left, VirtualKeyModifiers.Control, SeekBackAccelerator_Invoked);
        Accel(LyricsEditor, VirtualKey.Right, VirtualKeyModifiers.Control, SeekForwardAccelerator_Invoked);
        Accel(LyricsEditor, VirtualKey.G, VirtualKeyModifiers.Control, SeekToCursorAccelerator_Invoked);
        Accel(LyricsEditor, VirtualKey.Up, VirtualKeyModifiers.Control, MoveCursorUpAccelerator_Invoked);
        Accel(LyricsEditor, VirtualKey.Down, VirtualKeyModifiers.Control, MoveCursorDownAccelerator_Invoked);
        NoLyricsTitle = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        WriteLyricsButton = Btn("歌詞を書く", EditButton_Click);
        UseOtherLyricsButton = Btn("ほかの曲の歌詞を使う…", UseOtherLyricsButton_Click);
        UnlinkMissingButton = Btn("リンクを外す", UnlinkMissingButton_Click, Visibility.Collapsed);
        NoLyricsPanel = Stack(NoLyricsTitle, Row(WriteLyricsButton, UseOtherLyricsButton, UnlinkMissingButton));
        NoLyricsPanel.VerticalAlignment = VerticalAlignment.Center;
        NoLyricsPanel.HorizontalAlignment = HorizontalAlignment.Center;
        NoLyricsPanel.Visibility = Visibility.Collapsed;
        StagingList = new ListView { SelectionMode = ListViewSelectionMode.Extended };
        StagingList.ContainerContentChanging += StagingList_ContainerContentChanging;
        StagingPanel = new Grid { Visibility = Visibility.Collapsed };
        StagingPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StagingPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(StagingList, 1);
        StagingPanel.Children.Add(StagingList);
        FontSizeHintText = new TextBlock { FontSize = 16 };
        FontSizeHint = new Border
        {
            Child = FontSizeHintText, Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Background = ThemeBrushes.Follow("InfoPanelBorderBrush"), Visibility = Visibility.Collapsed, IsHitTestVisible = false,
        };
        var body = new Grid();
        foreach (var element in new UIElement[] { LyricsView, LyricsEditor, NoLyricsPanel, StagingPanel, FontSizeHint })
            body.Children.Add(element);

        LyricsRoot = new Grid { Padding = new Thickness(8), RowSpacing = 4 };
        var rows = new UIElement[] { header, StatusText, LinkInfoPanel, DisplayDelayBanner, DisplayDelayPanel, TimingRibbon, TimingShiftPanel, KaraokeRibbonRow, KaraokeSuggestPanel, body };
        for (int i = 0; i < rows.Length; i++)
        {
            LyricsRoot.RowDefinitions.Add(new RowDefinition { Height = i == rows.Length - 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow((FrameworkElement)rows[i], i);
            LyricsRoot.Children.Add(rows[i]);
        }
        Content = LyricsRoot;
    }

    public void Connect(int connectionId, object target) { }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null!;

    private static Button Btn(string text, RoutedEventHandler click, Visibility visibility = Visibility.Visible)
    {
        var button = new Button { Content = text, Visibility = visibility };
        button.Click += click;
        return button;
    }

    private static Button Tagged(string text, string tag, RoutedEventHandler click)
    {
        var button = Btn(text, click);
        button.Tag = tag;
        return button;
    }

    private static TextBlock Wrapped() => new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    private static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 4 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static void Accel(UIElement element, VirtualKey key, VirtualKeyModifiers modifiers,
        Windows.Foundation.TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> invoked)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += invoked;
        element.KeyboardAccelerators.Add(accelerator);
    }

    // The rows of the lists, in place of their item templates.
    private void LyricsView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        var row = args.ItemContainer.Tag as LineItemRow;
        if (args.InRecycleQueue) { row?.Release(); return; }
        row ??= new LineItemRow();
        args.ItemContainer.Tag = row;
        args.ItemContainer.Content = row.Root;
        row.SetItem(args.Item as LineItem);
        args.Handled = true;
    }

    private void KaraokeSuggestList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        var row = args.ItemContainer.Tag as KaraokeSuggestionRow;
        if (args.InRecycleQueue) { row?.Release(); return; }
        if (row == null)
        {
            row = new KaraokeSuggestionRow();
            row.TagButton.Content = "行タグへ";
            row.ItemButton.Content = "推定へ";
            row.TagButton.Click += KaraokeSeekTagButton_Click;
            row.ItemButton.Click += KaraokeSeekEstimateButton_Click;
            args.ItemContainer.Tag = row;
        }
        args.ItemContainer.Content = row.Root;
        row.SetItem(args.Item as KaraokeSuggestionItem);
        args.Handled = true;
    }

    private void StagingList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        var row = args.ItemContainer.Tag as StagingLineRow;
        if (args.InRecycleQueue) { row?.SetItem(null); return; }
        if (row == null)
        {
            row = new StagingLineRow(this);
            args.ItemContainer.Tag = row;
        }
        args.ItemContainer.Content = row.Root;
        row.SetItem(args.Item as StagingLineItem);
        args.Handled = true;
    }

    /// <summary>One row of the staging list: time (seek), effect thumbnail, text, effect, font, warning.</summary>
    private sealed class StagingLineRow
    {
        private readonly Button seek = new() { MinWidth = 88 };
        private readonly Border thumbSlot = new() { Width = 64, Height = 36 };
        private readonly global::Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl thumb = new() { Width = 64, Height = 36 };
        private readonly TextBlock text = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        private readonly Button effect = new() { MinWidth = 120 };
        private readonly Button font = new() { MinWidth = 120 };
        private readonly TextBlock warning = new() { VerticalAlignment = VerticalAlignment.Center };
        private StagingLineItem? item;

        public StagingLineRow(LSSS_Lyrics owner)
        {
            seek.Click += owner.StagingSeekButton_Click;
            effect.Click += owner.StagingEffectButton_Click;
            font.Click += owner.StagingFontButton_Click;
            thumb.Loaded += owner.StagingThumb_Loaded;
            thumb.Unloaded += owner.StagingThumb_Unloaded;
            thumb.DataContextChanged += owner.StagingThumb_DataContextChanged;
            thumb.CreateResources += owner.StagingThumb_CreateResources;
            thumb.Draw += owner.StagingThumb_Draw;
            thumb.PointerEntered += owner.StagingThumb_PointerEntered;
            thumb.PointerExited += owner.StagingThumb_PointerExited;
            thumbSlot.Child = thumb;
            Root = new Grid { ColumnSpacing = 6 };
            var cells = new FrameworkElement[] { seek, thumbSlot, text, effect, font, warning };
            for (int i = 0; i < cells.Length; i++)
            {
                Root.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
                Grid.SetColumn(cells[i], i);
                Root.Children.Add(cells[i]);
            }
        }

        public Grid Root { get; }

        public void SetItem(StagingLineItem? next)
        {
            if (item != null) ((INotifyPropertyChanged)item).PropertyChanged -= OnChanged;
            item = next;
            seek.Tag = effect.Tag = font.Tag = next;
            thumb.DataContext = next;
            if (next == null) return;
            ((INotifyPropertyChanged)next).PropertyChanged += OnChanged;
            seek.Content = next.TimeText;
            text.Text = next.Text;
            Apply();
        }

        private void OnChanged(object? sender, PropertyChangedEventArgs e) => Apply();

        private void Apply()
        {
            if (item == null) return;
            effect.Content = item.EffectText;
            effect.Opacity = item.EffectOpacity;
            ToolTipService.SetToolTip(effect, item.EffectTip);
            font.Content = item.FontText;
            font.Opacity = item.FontOpacity;
            ToolTipService.SetToolTip(font, item.FontTip);
            if (item.LineFontFamily != null) text.FontFamily = item.LineFontFamily;
            warning.Text = item.WarningMark;
            ToolTipService.SetToolTip(warning, item.WarningText);
            thumbSlot.Visibility = item.ThumbSlotVisibility;
            thumb.Visibility = item.ThumbVisibility;
            thumb.Opacity = item.ThumbOpacity;
            ToolTipService.SetToolTip(thumb, item.ThumbTip);
            thumb.Invalidate();
        }
    }
}

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa
{
    // What the XAML compiler would generate from LSSS_AsioIntervalWindow.xaml:
    // the named elements built in code, in the .xaml's layout, and the event hook-ups.
    public sealed partial class LSSS_AsioIntervalWindow
    {
        private TextBlock DeviceText = null!, DeviceDetailText = null!;
        private Border BurstBadgeBorder = null!;
        private TextBlock BurstBadgeText = null!, BurstSummaryText = null!, BurstText = null!;
        private Button MeasureButton = null!, CopyButton = null!;
        private ComboBox DurationCombo = null!;
        private ProgressBar MeasureProgress = null!, StabilityBar = null!;
        private TextBlock ProgressText = null!;
        private Canvas HistCanvas = null!;
        private TextBlock AxisLeftText = null!, AxisRightText = null!, AxisLegendText = null!;
        private TextBlock MinText = null!, MaxText = null!, AvgText = null!, ModeText = null!;
        private TextBlock MedianText = null!, ServicePeriodText = null!, JitterText = null!, BlocksText = null!;
        private TextBlock StabilityScoreText = null!, DiagnosisText = null!;

        private static TextBlock Wrapped(double opacity = 1.0) => new() { TextWrapping = TextWrapping.Wrap, Opacity = opacity };

        private void InitializeComponent()
        {
            Title = "ASIO通信間隔計測";

            DeviceText = Wrapped();
            if (Application.Current?.Resources.TryGetValue("SubtitleTextBlockStyle", out var subtitle) == true)
                DeviceText.Style = subtitle as Style;
            DeviceDetailText = Wrapped(0.8);

            BurstBadgeText = new TextBlock { FontWeight = FontWeights.SemiBold };
            BurstBadgeBorder = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 4, 10, 4), Child = BurstBadgeText };
            BurstSummaryText = Wrapped();
            BurstSummaryText.VerticalAlignment = VerticalAlignment.Center;
            BurstText = Wrapped();
            BurstText.Visibility = Visibility.Collapsed;

            MeasureButton = new Button { Content = "計測開始" };
            MeasureButton.Click += OnMeasureClick;
            DurationCombo = new ComboBox { MinWidth = 110 };
            foreach (var sec in new[] { 5, 10, 30, 60 })
                DurationCombo.Items.Add(new ComboBoxItem { Content = $"{sec} 秒", Tag = sec.ToString() });
            DurationCombo.SelectedIndex = 1;
            MeasureProgress = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0 };
            ProgressText = Wrapped();

            HistCanvas = new Canvas { Height = 180 };
            HistCanvas.SizeChanged += HistCanvas_SizeChanged;
            AxisLeftText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Left, Opacity = 0.7 };
            AxisRightText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, Opacity = 0.7 };
            AxisLegendText = Wrapped(0.7);

            var stats = new Grid { ColumnSpacing = 16, RowSpacing = 4 };
            foreach (var star in new[] { false, true, false, true })
                stats.ColumnDefinitions.Add(new ColumnDefinition { Width = star ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            for (int r = 0; r < 4; r++)
                stats.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            void Stat(int row, int col, string caption, TextBlock value)
            {
                var label = new TextBlock { Text = caption, Opacity = 0.8 };
                value.Text = "—";
                Grid.SetRow(label, row); Grid.SetColumn(label, col);
                Grid.SetRow(value, row); Grid.SetColumn(value, col + 1);
                stats.Children.Add(label);
                stats.Children.Add(value);
            }
            Stat(0, 0, "最小", MinText = new TextBlock());
            Stat(0, 2, "最大", MaxText = new TextBlock());
            Stat(1, 0, "平均", AvgText = new TextBlock());
            Stat(1, 2, "最頻値", ModeText = new TextBlock());
            Stat(2, 0, "中央値", MedianText = new TextBlock());
            Stat(2, 2, "実効周期", ServicePeriodText = new TextBlock());
            Stat(3, 0, "ゆらぎ", JitterText = new TextBlock());
            Stat(3, 2, "ブロック/回", BlocksText = new TextBlock());

            StabilityScoreText = new TextBlock { Text = "—" };
            StabilityBar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0 };
            DiagnosisText = Wrapped();

            var body = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new StackPanel { Spacing = 2, Children = { DeviceText, DeviceDetailText } },
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { BurstBadgeBorder, BurstSummaryText } },
                            BurstText,
                        },
                    },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { MeasureButton, DurationCombo } },
                    MeasureProgress,
                    ProgressText,
                    new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock { Text = "間隔の分布", FontWeight = FontWeights.SemiBold },
                            HistCanvas,
                            new Grid { Children = { AxisLeftText, AxisRightText } },
                            AxisLegendText,
                        },
                    },
                    stats,
                    new StackPanel
                    {
                        Spacing = 4,
                        Children =
                        {
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children = { new TextBlock { Text = "安定度", FontWeight = FontWeights.SemiBold }, StabilityScoreText },
                            },
                            StabilityBar,
                        },
                    },
                    DiagnosisText,
                },
            };

            CopyButton = new Button { Content = "結果をコピー", IsEnabled = false };
            CopyButton.Click += OnCopyClick;
            var close = new Button { Content = "閉じる" };
            close.Click += OnCloseClick;
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Children = { CopyButton, close },
            };

            var root = new Grid { Padding = new Thickness(20), RowSpacing = 12 };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var scroll = new ScrollViewer { Content = body };
            Grid.SetRow(buttons, 1);
            root.Children.Add(scroll);
            root.Children.Add(buttons);
            Content = root;
        }
    }
}

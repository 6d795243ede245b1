using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace PribeZa
{
    // What the XAML compiler would generate from LSSS_MicLatencyDialog.xaml:
    // the dialog's texts and buttons, the named elements built in code, and the event hook-ups.
    public sealed partial class LSSS_MicLatencyDialog
    {
        private Button MeasureButton = null!;
        private TextBlock ResultText = null!, StatusText = null!, DetailText = null!;
        private Canvas ScopeCanvas = null!;
        private Line ScopeMidLine = null!, PulseMarker = null!, DetectMarker = null!;
        private Polygon ScopePolygon = null!;

        private static Line MarkerLine(Windows.UI.Color color, bool visible) => new()
        {
            Stroke = new SolidColorBrush(color),
            StrokeThickness = 1,
            Visibility = visible ? Visibility.Visible : Visibility.Collapsed,
        };

        private void InitializeComponent()
        {
            Title = "マイク遅延の計測";
            PrimaryButtonText = "採用";
            SecondaryButtonText = "再計測";
            CloseButtonText = "キャンセル";
            IsPrimaryButtonEnabled = false;
            PrimaryButtonClick += OnOkClick;
            SecondaryButtonClick += OnRetryClick;
            CloseButtonClick += OnCancelClick;
            Opened += OnOpened;

            MeasureButton = new Button { Content = "計測開始" };
            MeasureButton.Click += OnMeasureClick;
            ResultText = new TextBlock { FontSize = 20 };
            StatusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            DetailText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            ScopeMidLine = MarkerLine(Colors.Gray, true);
            ScopePolygon = new Polygon { Fill = new SolidColorBrush(Colors.SteelBlue) };
            PulseMarker = MarkerLine(Colors.Orange, false);
            DetectMarker = MarkerLine(Colors.LimeGreen, false);
            ScopeCanvas = new Canvas { Height = 120 };
            ScopeCanvas.SizeChanged += ScopeCanvas_SizeChanged;
            foreach (var child in new UIElement[] { ScopeMidLine, ScopePolygon, PulseMarker, DetectMarker })
                ScopeCanvas.Children.Add(child);
            Content = new StackPanel
            {
                Spacing = 8,
                Children = { MeasureButton, ResultText, StatusText, DetailText, ScopeCanvas },
            };
        }
    }
}

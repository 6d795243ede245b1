/*
 * Opens a separate window where an item's position, size, rotation and flips can be typed in. The
 * constructor fills the number boxes from the current rect and rotation, with position ranges
 * taken from the placement area. While the aspect lock is checked, it keeps width and height in
 * proportion. Apply validates the input through WorldLayoutRules and WorldObjectTransform, builds
 * a WorldTransformInput and awaits the caller's apply delegate. It closes on success; on failure
 * it shows the error and re-enables the inputs.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// World アイテムの位置・サイズ・回転・反転を直接入力する独立窓。
/// 座標はワールド左上を原点に右と下へ伸びるキャンバス基準で、負の値も入力できる。
/// 入力の適用は呼び出し側から渡された処理に委ねる。
/// </summary>
internal sealed class WorldTransformWindow : Window
{
    private readonly NumberBox xBox;
    private readonly NumberBox yBox;
    private readonly NumberBox widthBox;
    private readonly NumberBox heightBox;
    private readonly NumberBox rotationBox;
    private readonly CheckBox lockAspect;
    private readonly CheckBox flipHorizontal;
    private readonly CheckBox flipVertical;
    private readonly TextBlock status;
    private readonly Button applyButton;
    private readonly Func<WorldTransformInput, Task> apply;
    /// <summary>
    /// Width/height ratio at open time, or 1 when either side is not positive; both ValueChanged
    /// handlers use it.
    /// </summary>
    private readonly double aspect;
    private readonly bool canRotate;
    private readonly bool canFlip;
    private readonly WorldPlacementArea area;
    private readonly double currentRotation;
    /// <summary>
    /// The rounded value put in the rotation box; ApplyAsync compares against it to tell whether
    /// the user changed the rotation.
    /// </summary>
    private readonly double shownRotation;
    /// <summary>
    /// Setting one size box raises the other box's ValueChanged. This flag stops that handler from
    /// writing back into the box that started the change.
    /// </summary>
    private bool updatingAspect;
    /// <summary>
    /// True while apply is awaited, so a second Apply click is ignored.
    /// </summary>
    private bool busy;

    public WorldTransformWindow(
        string objectName,
        WorldRect current,
        bool lockAspectByDefault,
        double rotation,
        WorldFlip flip,
        bool canRotate,
        bool canFlip,
        Func<WorldTransformInput, Task> apply,
        WorldPlacementArea area = default)
    {
        this.canRotate = canRotate;
        this.area = area;
        this.canFlip = canFlip;
        currentRotation = WorldObjectTransform.Normalize(rotation);
        this.apply = apply;
        aspect = (current.Width > 0 && current.Height > 0) ? current.Width / current.Height : 1;
        Title = "位置とサイズ - " + objectName;
        // The X range depends on the area. For example, Left 0 and Right 1920 allow -3808 to 1888;
        // Y works the same way with 2160.
        xBox = CreateNumberBox(current.X, area.Left + 32 - 3840, area.Right - 32);
        yBox = CreateNumberBox(current.Y, area.Top + 32 - 2160, area.Bottom - 32);
        widthBox = CreateNumberBox(current.Width, 16, 3840);
        heightBox = CreateNumberBox(current.Height, 16, 2160);
        lockAspect = new CheckBox { Content = "縦横比を固定", IsChecked = lockAspectByDefault, Margin = new Thickness(0, 4, 0, 0) };
        widthBox.ValueChanged += WidthBox_ValueChanged;
        heightBox.ValueChanged += HeightBox_ValueChanged;
        // 180° を超える角度は -180〜180 の等価な値で表示する。
        double displayed = currentRotation > 180 ? currentRotation - 360 : currentRotation;
        shownRotation = Math.Round(displayed, 2);
        rotationBox = CreateNumberBox(shownRotation, -360, 360);
        rotationBox.SmallChange = 15;
        // When rotation is not allowed, the box stays visible but disabled.
        rotationBox.IsEnabled = canRotate;
        flipHorizontal = new CheckBox { Content = "左右反転", IsChecked = (flip & WorldFlip.Horizontal) != 0, IsEnabled = canFlip };
        flipVertical = new CheckBox { Content = "上下反転", IsChecked = (flip & WorldFlip.Vertical) != 0, IsEnabled = canFlip };
        status = UiStyles.WithRole(new TextBlock {
            Text = canRotate
                ? $"座標はワールド左上を (0, 0) とする {area.Canvas.SceneWidth:0} × {area.Canvas.SceneHeight:0} 基準です。位置とサイズは回す前の枠で、回転は枠の中心まわり (時計回りが +) です。"
                : $"座標はワールド左上を (0, 0) とする {area.Canvas.SceneWidth:0} × {area.Canvas.SceneHeight:0} 基準です。このアイテムは回転できません。"
        }, TextRole.Caption);
        applyButton = new Button { Content = "適用", Padding = new Thickness(24, 8, 24, 8) };
        Button cancelButton = new() { Content = "キャンセル" };
        applyButton.Click += async (_, _) => await ApplyAsync();
        cancelButton.Click += (_, _) => Close();
        Grid grid = new() { RowSpacing = 8, ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddField(grid, 0, "X（左）", xBox);
        AddField(grid, 1, "Y（上）", yBox);
        AddField(grid, 2, "幅", widthBox);
        AddField(grid, 3, "高さ", heightBox);
        AddField(grid, 4, "回転", rotationBox, " (°)");
        StackPanel flips = new() { Orientation = Orientation.Horizontal, Spacing = 16, Children = { flipHorizontal, flipVertical } };
        if (!canFlip) { flips.Visibility = Visibility.Collapsed; }
        Content = new StackPanel
        {
            Padding = UiStyles.WindowPadding,
            Spacing = 12,
            Children =
            {
                UiStyles.Text(objectName, TextRole.PageTitle),
                grid,
                lockAspect,
                flips,
                status,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { applyButton, cancelButton } },
            },
        };
        AppWindow appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
        // Sizes are in DIPs, 40 taller when the flip row is shown; the window is kept out of task
        // switchers.
        WindowDpi.ResizeDips(appWindow, 460, canFlip ? 540 : 500);
        appWindow.IsShownInSwitchers = false;
        WindowGroup.Register(this);
    }

    private static NumberBox CreateNumberBox(double value, double minimum, double maximum)
    {
        return new NumberBox
        {
            Value = value,
            Minimum = minimum,
            Maximum = maximum,
            SmallChange = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    private static void AddField(Grid grid, int row, string label, NumberBox input, string unit = " (px)")
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TextBlock name = new() { Text = label + unit, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(name, row);
        Grid.SetColumn(name, 0);
        Grid.SetRow(input, row);
        Grid.SetColumn(input, 1);
        grid.Children.Add(name);
        grid.Children.Add(input);
    }

    private void WidthBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (updatingAspect || lockAspect.IsChecked != true || !double.IsFinite(sender.Value)) { return; }
        updatingAspect = true;
        // Example: with an aspect of 2, a width of 300 sets the height to 150, clamped to the
        // height box's 16 to 2160 range.
        heightBox.Value = Math.Clamp(sender.Value / aspect, heightBox.Minimum, heightBox.Maximum);
        updatingAspect = false;
    }

    private void HeightBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (updatingAspect || lockAspect.IsChecked != true || !double.IsFinite(sender.Value)) { return; }
        updatingAspect = true;
        widthBox.Value = Math.Clamp(sender.Value * aspect, widthBox.Minimum, widthBox.Maximum);
        updatingAspect = false;
    }

    private async Task ApplyAsync()
    {
        if (busy) { return; }
        // All four values are checked together against the placement area; any failure shows one
        // shared message and nothing is applied.
        if (!WorldLayoutRules.TryCreateNumericRect(
            xBox.Value,
            yBox.Value,
            widthBox.Value,
            heightBox.Value,
            out WorldRect rect,
            area))
        {
            status.Text = "X、Y、幅、高さに有効な数値を入力してください。幅と高さは 16 px 以上です。";
            return;
        }
        double newRotation = currentRotation;
        if (canRotate)
        {
            if (!WorldObjectTransform.IsValidRotation(rotationBox.Value))
            {
                status.Text = "回転は -360〜360 の数値で入力してください。";
                return;
            }
            // 表示した値から変えていなければ、既存の値（表示の丸め誤差を含まない）をそのまま維持する。
            if (rotationBox.Value != shownRotation) { newRotation = rotationBox.Value; }
        }
        // Flags come from the checkboxes even when flipping is not allowed; the disabled boxes
        // then still carry the original flags.
        WorldFlip newFlip = WorldFlip.None;
        if (flipHorizontal.IsChecked == true) { newFlip |= WorldFlip.Horizontal; }
        if (flipVertical.IsChecked == true) { newFlip |= WorldFlip.Vertical; }
        // Inputs are disabled before the await so the values cannot change while apply runs.
        busy = true;
        SetInputsEnabled(false);
        try
        {
            await apply(new WorldTransformInput(rect, newRotation, newFlip));
            Close();
        }
        catch (Exception exception)
        {
            status.Text = "適用できませんでした: " + exception.Message;
            // Only the failure path clears busy; on success the window closes while still marked
            // busy.
            busy = false;
            SetInputsEnabled(true);
        }
    }

    private void SetInputsEnabled(bool enabled)
    {
        xBox.IsEnabled = enabled;
        yBox.IsEnabled = enabled;
        widthBox.IsEnabled = enabled;
        heightBox.IsEnabled = enabled;
        // Rotation and the flips are re-enabled only when the item allows them, matching their
        // state at construction.
        rotationBox.IsEnabled = enabled && canRotate;
        flipHorizontal.IsEnabled = enabled && canFlip;
        flipVertical.IsEnabled = enabled && canFlip;
        lockAspect.IsEnabled = enabled;
        applyButton.IsEnabled = enabled;
    }
}

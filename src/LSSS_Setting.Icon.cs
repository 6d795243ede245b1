/*
 * Manages the signed-in user's own icon in the settings window. RefreshIconUi works out the button
 * states, the guest hint and the shown picture from the session's auth store. The reset handler
 * asks for confirmation, then deletes the uploaded avatar through the cloud API, using SetIconBusy
 * before and after the call. SetIconBusy re-runs RefreshIconUi, so the buttons follow the iconBusy
 * flag. ShowIconCropDialogAsync builds a circular crop preview in which dragging, the slider and
 * the mouse wheel all change one UserIconCropState, and each change re-places the preview image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class LSSS_Setting
{
    /// <summary>
    /// Can be called after any session or busy change. The picture is rebuilt only when the
    /// computed URL differs from shownIconUrl.
    /// </summary>
    private void RefreshIconUi()
    {
        var session = SessionManager.Instance;
        var auth = session.AuthStore;
        var hasUser = !string.IsNullOrEmpty(auth.UserId);
        // Guest accounts are detected by comparing AuthType with the literal "guest". Both buttons
        // stay disabled for them and the guest hint is shown instead.
        var channelGuest = auth.AuthType == "guest";

        AccountIconPickButton.IsEnabled = hasUser && !channelGuest && !iconBusy;
        // Reset also needs CloudAvatar.IsUploaded to accept the current avatar URL, so it stays
        // disabled when there is no uploaded image to remove.
        AccountIconResetButton.IsEnabled = hasUser && !channelGuest && !iconBusy && CloudAvatar.IsUploaded(auth.AvatarUrl);

        if (hasUser && channelGuest)
        {
            AccountIconStatusText.Text = IconGuestHint;
        }
        else if (AccountIconStatusText.Text == IconGuestHint)
        {
            // The status is cleared only while it still shows the guest hint, so a message left by
            // an upload or a reset survives a refresh.
            AccountIconStatusText.Text = "";
        }

        // With no user, the picture and shownIconUrl are left as they are.
        if (!hasUser) return;
        var url = CloudAvatar.SelfIconUrl(appSetting.cloudSetting.apiBaseUrl, auth.UserId!, auth.AvatarUrl);
        // shownIconUrl is set before the image loads. A failed load is therefore not retried until
        // the computed URL changes.
        if (url == shownIconUrl) return;
        shownIconUrl = url;

        // Clears any preset background left from an earlier failed load so it doesn't show behind
        // the new picture.
        AccountIconBackground.Fill = null;
        // The id is copied into a local so the fallback uses the id from build time, not whatever
        // auth.UserId holds when the load fails.
        var userId = auth.UserId!;
        AccountIconPicture.ProfilePicture = CloudAvatar.Build(url, userId, () =>
        {
            // 画像を読めなかった場合はプリセットの絵へ落とす
            AccountIconBackground.Fill = CloudAvatar.PresetBackground(userId);
            AccountIconPicture.ProfilePicture = CloudAvatar.Preset(userId);
        });
    }

    // ---- 自分のアイコン追加・削除 ----

    // AccountIconPickButton_Click stands in LSSS_Setting.ImageUpload.cs (the one that fits UserIconEncoder).

    private async void AccountIconResetButton_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks while another icon operation is still running.
        if (iconBusy) return;
        var dialog = new ContentDialog
        {
            Title = "アイコンを元に戻しますか？",
            Content = "選んだ画像を削除して、Google アカウントの画像 (無ければプリセットの絵) に戻します。",
            PrimaryButtonText = "元に戻す",
            CloseButtonText = "キャンセル",
            XamlRoot = Content.XamlRoot
        };
        // Any result other than the primary button cancels without changing state.
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) return;

        // Busy is set before the first await, so both buttons are already disabled during the
        // delete.
        SetIconBusy(true, "元に戻しています...");
        var status = "";
        try
        {
            await SessionManager.Instance.CloudApi.DeleteAvatarAsync(CancellationToken.None);
            status = "アイコンを元に戻しました。ほかの人には次の入室から表示されます。";
        }
        catch (CloudApiException ex)
        {
            // API errors become user-facing text. Any other exception is logged and replaced by a
            // generic message.
            status = CloudAccountUi.DescribeApiError(ex);
        }
        catch (Exception ex)
        {
            AppLog.Error("Icon", "reset icon failed", ex);
            status = "アイコンを元に戻せませんでした。";
        }
        finally
        {
            // Always clears the busy state with whatever status was set, which also rebuilds the
            // UI from the current session.
            SetIconBusy(false, status);
        }
    }

    private void SetIconBusy(bool busy, string status)
    {
        iconBusy = busy;
        AccountIconStatusText.Text = status;
        // 完了時はフラグが外れた後で、最新のセッションから UI を引き直す
        RefreshIconUi();
    }

    /// <summary>切り抜きダイアログ (拡大スライダー + ドラッグ)。
    /// 押さず閉じたら null。決定したら切り抜きの状態を返す。</summary>
    private async Task<UserIconCropState?> ShowIconCropDialogAsync(UserIconSource source)
    {
        // The crop starts from the full source size, and its zoom of 1 matches the slider's
        // starting Value.
        var crop = new UserIconCropState(source.Width, source.Height);

        // Scales the preview so its short side is at most IconCropPreviewShortSide and never
        // enlarges it. For example, a 4000x3000 source with a constant of 600 gives a scale of 0.2
        // and an 800x600 preview.
        var previewScale = Math.Min(1.0, (double)IconCropPreviewShortSide / Math.Min(source.Width, source.Height));
        // Math.Max keeps each side at least 1 pixel for very thin images.
        var previewW = Math.Max(1, (int)Math.Round(source.Width * previewScale));
        var previewH = Math.Max(1, (int)Math.Round(source.Height * previewScale));

        // The pixel conversion runs off the UI thread. The WriteableBitmap is created and filled
        // after the await.
        var buffer = await Task.Run(() => source.ToBgraBytes(previewW, previewH));
        var bitmap = new WriteableBitmap(previewW, previewH);
        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            await stream.WriteAsync(buffer);
        }
        // Without Invalidate the bitmap would not show the pixels just written.
        bitmap.Invalidate();

        // Stretch.Fill makes the image fill whatever Width and Height PositionCropImage gives it.
        var image = new Image
        {
            Source = bitmap,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill
        };

        // The clip stops the zoomed or panned image from drawing outside the square viewport. The
        // transparent background lets the whole canvas receive pointer events, even where the
        // image does not cover it.
        var canvas = new Canvas
        {
            Width = IconCropViewport,
            Height = IconCropViewport,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Clip = new RectangleGeometry { Rect = new Rect(0, 0, IconCropViewport, IconCropViewport) }
        };
        canvas.Children.Add(image);
        // Local functions can be called before their declaration. This call sizes the image for
        // the starting zoom.
        PositionCropImage();

        // EvenOdd with a square and a circle darkens only the area outside the circle. The overlay
        // ignores hit tests so drags reach the canvas below it.
        var hatch = new Microsoft.UI.Xaml.Shapes.Path
        {
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 0, 0, 0)),
            IsHitTestVisible = false,
            Data = new GeometryGroup
            {
                FillRule = FillRule.EvenOdd,
                Children =
                [
                    new RectangleGeometry { Rect = new Rect(0, 0, IconCropViewport, IconCropViewport) },
                    new EllipseGeometry
                    {
                        Center = new Point(140, 140),
                        RadiusX = 140,
                        RadiusY = 140
                    }
                ]
            }
        };

        // Both children share one cell, and the overlay draws on top because it is added second.
        var frame = new Grid
        {
            Width = IconCropViewport,
            Height = IconCropViewport,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        frame.Children.Add(canvas);
        frame.Children.Add(hatch);

        // Holds the previous pointer position during a drag. Null means no drag is in progress.
        Point? last = null;
        canvas.PointerPressed += (_, ev) =>
        {
            // Pointer capture keeps move events coming while the pointer is outside the canvas.
            canvas.CapturePointer(ev.Pointer);
            last = ev.GetCurrentPoint(canvas).Position;
        };
        canvas.PointerMoved += (_, ev) =>
        {
            if (last is not { } prev) return;
            var now = ev.GetCurrentPoint(canvas).Position;
            // Pans by the movement since the last event. For example, moving from (100,100) to
            // (105,98) pans by (5,-2).
            crop.PanBy(now.X - prev.X, now.Y - prev.Y);
            last = now;
            PositionCropImage();
        };
        void Release(object sender, PointerRoutedEventArgs ev)
        {
            last = null;
            // Releasing can throw when capture is already gone, so that exception is swallowed.
            try { ((Canvas)sender).ReleasePointerCapture(ev.Pointer); } catch { /* 既に外れている */ }
        }
        canvas.PointerReleased += Release;
        // Losing capture ends the drag the same way a release does.
        canvas.PointerCaptureLost += (_, ev) => Release(canvas, ev);

        // The slider runs from 1 to crop.MaxZoom and is disabled when MaxZoom is not above 1.
        var slider = new Slider
        {
            Header = "拡大",
            Minimum = 1,
            Maximum = crop.MaxZoom,
            StepFrequency = 0.01,
            Value = 1,
            IsEnabled = crop.MaxZoom > 1
        };
        slider.ValueChanged += (_, _) =>
        {
            crop.SetZoom(slider.Value);
            PositionCropImage();
            // Updates the accessible name with the current zoom to one decimal place.
            AutomationProperties.SetName(slider, $"拡大、{crop.Zoom:F1} 倍");
        };

        canvas.PointerWheelChanged += (_, ev) =>
        {
            var delta = ev.GetCurrentPoint(canvas).Properties.MouseWheelDelta;
            // Only the sign of the wheel delta is used, so each event steps the zoom by 0.25.
            crop.SetZoom(crop.Zoom + (delta > 0 ? 0.25 : -0.25));
            PositionCropImage();
        };

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(frame);
        panel.Children.Add(slider);
        panel.Children.Add(UiStyles.Apply(new TextBlock
        {
            Text = "ドラッグで位置を決めます。丸の内側がアイコンになります。",
            TextWrapping = TextWrapping.Wrap
        }, TextRole.Caption));

        // Applies the size and offset that crop.Placement computes for the viewport.
        void PositionCropImage()
        {
            var p = crop.Placement(IconCropViewport);
            image.Width = p.ImageWidth;
            image.Height = p.ImageHeight;
            Canvas.SetLeft(image, p.Left);
            Canvas.SetTop(image, p.Top);
        }

        var dialog = new ContentDialog
        {
            Title = "アイコンの切り抜き",
            Content = panel,
            PrimaryButtonText = "この範囲で決定",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // Returns the same crop object the handlers changed, or null when the dialog is cancelled
        // or closed.
        return await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary ? crop : null;
    }
}

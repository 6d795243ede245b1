/*
 * Handles drops onto the world scene canvas and turns pasted or rendered item images into PNG
 * files and stream references. A drop first passes the editing-mode check, then parsable catalog
 * text adds a world item at the drop point, and otherwise any storage items go to
 * AddStorageItemsAsync. ReloadAssetsAsync reloads asset keys one at a time under the window's
 * lifetime token and then redraws the canvas. Item images are rendered into an in-memory PNG
 * stream, while pasted images are decoded, re-encoded as PNG and saved as new files under the
 * cloud asset root.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System.Numerics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Point = Windows.Foundation.Point;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace PribeZa {
public sealed partial class LSSS_World : Window {
    private async void SceneCanvas_Drop(object sender, DragEventArgs e)
    {
        // The handler awaits before returning, so the deferral keeps the drop open until the work
        // finishes; finally completes it on every path, including the early returns.
        var deferral = e.GetDeferral();
        var data = e.DataView;
        var point = e.GetPosition(SceneCanvas);
        var formats = string.Join(",", data.AvailableFormats);
        DragDropDiagnostics.Record($"drop-begin area=world formats=[{formats}] " +
            $"broadcastMode={isBroadcastMode}");
        try {
            // A refused drop is still marked handled so it is not treated as unprocessed.
            if (!RequireEditingMode("アイテムや画像の配置")) {
                DragDropDiagnostics.Record("drop-rejected area=world reason=editing-mode");
                e.Handled = true;
                return;
            }
            // Text is tried before storage items; text that does not parse to an item kind falls
            // through to the file check.
            if (data.Contains(StandardDataFormats.Text)
                && WorldItemCatalog.TryParseDragText(await data.GetTextAsync(), out var kind)) {
                AddWorldItem(kind, point);
                DragDropDiagnostics.Record(
                    $"drop-text area=world accepted=True kind={kind}");
                e.Handled = true;
                return;
            }
            if (data.Contains(StandardDataFormats.StorageItems)) {
                var items = await data.GetStorageItemsAsync();
                var files = items.Count(item => item is Windows.Storage.StorageFile);
                DragDropDiagnostics.Record(
                    $"drop-items area=world items={items.Count} files={files}");
                await AddStorageItemsAsync(items, point);
                e.Handled = true;
                return;
            }
            // Unsupported formats leave e.Handled false.
            DragDropDiagnostics.Record(
                $"drop-rejected area=world reason=no-supported-format formats=[{formats}]");
        } catch (Exception exception) {
            // Failures are logged with type, HRESULT and message, then swallowed, and the drop is
            // not marked handled.
            DragDropDiagnostics.Record(
                $"drop-failed area=world type={exception.GetType().FullName} " +
                $"hresult=0x{exception.HResult:X8} message={exception.Message}");
        } finally {
            deferral.Complete();
        }
    }

    private async Task ReloadAssetsAsync(string[] keys) {
        try {
            foreach (var key in keys) {
                // Checked before each key, so closing the window stops the loop and skips the
                // redraw.
                if (closed) return;
                await assets.LoadAsync(key, lifetime.Token);
            }
            SceneCanvas?.Invalidate();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) {
            // Post-increment means only the failure that finds the counter at zero is recorded;
            // later failures just raise the count.
            if (reportedReloadFailures++ == 0)
                RecordWorldException("落ちた素材の読み直し", exception);
        }
    }

    private async Task<RandomAccessStreamReference?> RenderItemImageReferenceAsync(
        WorldItemState item) {
        var device = canvasDevice;
        if (device is null) return null;
        var renderStarted = Environment.TickCount64;
        // Clamped to at least 1 so a zero-sized item cannot divide by zero.
        var maximumSide = Math.Max(1d, Math.Max(item.Width, item.Height));
        var fittedScale =
            (float)(256d / 2d / maximumSide);
        // This first render, at a scale capped at 2, only checks for visible pixels; a blank or
        // failed render returns null before anything is exported.
        using (var image = renderer.RenderItemImage(
            device, item, scene, assets, Math.Min(
                fittedScale, 2f),
            renderStarted)) {
            if (image is null || !HasVisiblePixels(image)) return null;
        }

        // The exported image is drawn at the fitted scale computed above.
        using var image256x256 = renderer.RenderItemImage(
            device, item, scene, assets, fittedScale,
            renderStarted);
        if (image256x256 is null) return null;
        var stream = new InMemoryRandomAccessStream();
        await image256x256.SaveAsync(stream, CanvasBitmapFileFormat.Png);
        // Rewinds the stream so readers of the reference start at the PNG header.
        stream.Seek(0);
        return RandomAccessStreamReference.CreateFromStream(stream);
    }

    private static async Task<Windows.Storage.StorageFile?> SavePastedImageAsync(
        RandomAccessStreamReference reference) {
        var directory = Path.Combine(WorldCloudAssetStore.RootDirectory, "Pasted");
        Directory.CreateDirectory(directory);
        // Pruning runs before the new file is written, so that pass cannot include the file being
        // saved.
        PrunePastedImages(directory);
        // The "N" format gives 32 hex digits without hyphens, so each paste gets a distinct name.
        var path = Path.Combine(directory, $"world-paste-{Guid.NewGuid():N}.png");
        using (var source = await reference.OpenReadAsync()) {
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(source);
            // Decoding to straight-alpha BGRA8 with EXIF orientation applied, then re-encoding,
            // stores every paste as a correctly oriented PNG whatever its source format.
            var pixel = await decoder.GetPixelDataAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
                new Windows.Graphics.Imaging.BitmapTransform(),
                Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
            using var output = new InMemoryRandomAccessStream();
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, output);
            encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
                decoder.PixelWidth, decoder.PixelHeight, 96, 96,
                pixel.DetachPixelData());
            await encoder.FlushAsync();
            // The whole encoded output is copied out in one read and written to disk before the
            // file is reopened as a StorageFile.
            var bytes = new byte[output.Size];
            using (var reader = output.GetInputStreamAt(0))
                bytes = (await reader.ReadAsync(bytes.AsBuffer(),
                    (uint)bytes.Length, Windows.Storage.Streams.InputStreamOptions.None))
                    .ToArray();
            await File.WriteAllBytesAsync(path, bytes);
        }
        return await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
    }
}
}

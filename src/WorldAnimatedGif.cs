/*
 * Decodes a multi-frame GIF into fully composed frames on a Win2D device and returns them as an
 * animated cached image with cumulative frame end times. TryLoadAsync checks the file header,
 * opens a GIF decoder and rejects files with too few or too many frames or too large a decoded
 * size. It then draws each frame onto a canvas the size of the GIF's logical screen and stores a
 * copy of the canvas, possibly scaled, after each draw. The disposal method of each drawn frame is
 * applied before the next frame is drawn. WorldAnimatedImageTiming turns GIF delays into
 * milliseconds and picks the frame to show for a given clock time.
 */
namespace PribeZa;

using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

internal static class WorldAnimatedGif {
   internal const int MaxFrames = 300;
   internal const long MaxDecodedBytes = 128L * 1024L * 1024L;
   /// <summary>
   /// All six entries are fetched in one metadata query per frame, and each is read through
   /// MetadataUInt with a fallback.
   /// </summary>
   private static readonly string[] FrameMetadataNames = {
      "/grctlext/Delay",
      "/grctlext/Disposal",
      "/imgdesc/Left",
      "/imgdesc/Top",
      "/imgdesc/Width",
      "/imgdesc/Height"
   };

   /// <summary>
   /// Returns null for non-GIF, single-frame, oversized or undrawable input. Exceptions, including
   /// cancellation, propagate after any frames already built are disposed. targetLongSide receives
   /// the logical width and height; when it is null the frames keep full size.
   /// </summary>
   public static async Task<WorldCachedImage> TryLoadAsync(
      CanvasDevice device,
      string path,
      CancellationToken cancellationToken,
      Func<uint, uint, uint> targetLongSide = null) {
      if (!await HasGifSignatureAsync(path, cancellationToken).ConfigureAwait(false))
         return null;
      StorageFile file = await StorageFile.GetFileFromPathAsync(path);
      using IRandomAccessStream input = await file.OpenAsync(FileAccessMode.Read);
      BitmapDecoder decoder = await BitmapDecoder.CreateAsync(BitmapDecoder.GifDecoderId, input);
      if (decoder.FrameCount <= 1 || decoder.FrameCount > MaxFrames)
         return null;
      (uint logicalWidth, uint logicalHeight) = await LogicalSizeAsync(decoder);
      // The estimate assumes four bytes per pixel for each frame. For example, 500x400 with 100
      // frames gives 80,000,000 bytes, which is under the 134,217,728 limit.
      long estimatedBytes = (long)logicalWidth * logicalHeight * 4L * decoder.FrameCount;
      if (logicalWidth == 0 || logicalHeight == 0 || estimatedBytes > MaxDecodedBytes)
         return null;
      (uint outputWidth, uint outputHeight) = ScaledSize(
         logicalWidth,
         logicalHeight,
         targetLongSide?.Invoke(logicalWidth, logicalHeight) ?? Math.Max(logicalWidth, logicalHeight));
      // frames and endMilliseconds stay parallel: entry i is a canvas snapshot and the time at
      // which it stops showing.
      List<CanvasBitmap> frames = new((int)decoder.FrameCount);
      List<int> endMilliseconds = new((int)decoder.FrameCount);
      // The next four variables carry the last drawn frame's restore snapshot, disposal code and
      // rectangle into the following iteration.
      CanvasRenderTarget composed = null;
      CanvasRenderTarget restorePrevious = null;
      byte disposal = 0;
      Rect previousRect = Rect.Empty;
      int elapsed = 0;
      try {
         composed = NewTarget(device, logicalWidth, logicalHeight);
         for (uint i = 0; i < decoder.FrameCount; i++) {
            cancellationToken.ThrowIfCancellationRequested();
            // The pending disposal is applied before the new frame is drawn. The restore snapshot
            // is disposed right after because it only serves this one step.
            ApplyPreviousDisposal(composed, restorePrevious, disposal, previousRect);
            restorePrevious?.Dispose();
            restorePrevious = null;
            BitmapFrame frame = await decoder.GetFrameAsync(i);
            BitmapPropertySet properties = await frame.BitmapProperties.GetPropertiesAsync(FrameMetadataNames);
            uint left = MetadataUInt(properties, "/imgdesc/Left", 0);
            uint top = MetadataUInt(properties, "/imgdesc/Top", 0);
            uint width = MetadataUInt(properties, "/imgdesc/Width", frame.PixelWidth);
            uint height = MetadataUInt(properties, "/imgdesc/Height", frame.PixelHeight);
            byte frameDisposal = (byte)MetadataUInt(properties, "/grctlext/Disposal", 0);
            int delayMilliseconds = WorldAnimatedImageTiming.FrameDelayMilliseconds(
               MetadataUInt(properties, "/grctlext/Delay", 0));
            // The region is clipped to the decoded pixels and then to the logical screen. A frame
            // that is empty or starts off-screen is skipped and changes neither the timing nor the
            // disposal state.
            width = Math.Min(width, frame.PixelWidth);
            height = Math.Min(height, frame.PixelHeight);
            if (width > 0 && height > 0 && left < logicalWidth && top < logicalHeight) {
               width = Math.Min(width, logicalWidth - left);
               height = Math.Min(height, logicalHeight - top);
               // For disposal 3 the canvas is snapshotted before drawing, so the next iteration
               // can put back exactly what was under this frame.
               if (frameDisposal == 3)
                  restorePrevious = Clone(device, composed);
               // Bounds crops the decoded pixels from their own origin to the clipped width and
               // height. The screen offset is applied later, when the bitmap is drawn.
               BitmapTransform transform = new() {
                  Bounds = new BitmapBounds {
                     X = 0,
                     Y = 0,
                     Width = width,
                     Height = height
                  }
               };
               using SoftwareBitmap software = await frame.GetSoftwareBitmapAsync(
                  BitmapPixelFormat.Bgra8,
                  BitmapAlphaMode.Premultiplied,
                  transform,
                  ExifOrientationMode.IgnoreExifOrientation,
                  ColorManagementMode.DoNotColorManage);
               using CanvasBitmap bitmap = CanvasBitmap.CreateFromSoftwareBitmap(device, software);
               // The default blend draws the new pixels over the existing ones, so transparent
               // areas of the frame keep the content already on the canvas.
               using (CanvasDrawingSession session = composed.CreateDrawingSession())
                  session.DrawImage(bitmap, left, top);

               // Each frame is stored as a copy of the whole composed canvas, so playback never
               // needs to redo the composition.
               frames.Add(Clone(device, composed, outputWidth, outputHeight));
               // End times are cumulative, so delays of 100, 100 and 50 give 100, 200 and 250. The
               // checked block throws on overflow instead of letting the value wrap.
               checked { elapsed += delayMilliseconds; }
               endMilliseconds.Add(elapsed);
               disposal = frameDisposal;
               previousRect = new Rect(left, top, width, height);
            }
         }
         // Skipped frames can leave one or none, which is not an animation. The snapshots are
         // released and null is returned.
         if (frames.Count <= 1) {
            foreach (CanvasBitmap frame in frames)
               frame.Dispose();
            frames.Clear();
            return null;
         }
         return WorldCachedImage.Animated(
            frames.ToArray(),
            endMilliseconds.ToArray(),
            logicalWidth,
            logicalHeight);
      } catch {
         // Only the collected snapshots are disposed here. The working targets are released in
         // finally on every path.
         foreach (CanvasBitmap frame in frames)
            frame.Dispose();
         throw;
      } finally {
         restorePrevious?.Dispose();
         composed?.Dispose();
      }
   }

   /// <summary>
   /// Accepts only headers that read GIF87a or GIF89a. A read returning fewer than six bytes yields
   /// false.
   /// </summary>
   private static async Task<bool> HasGifSignatureAsync(string path, CancellationToken cancellationToken) {
      byte[] header = new byte[6];
      using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 6, useAsync: true);
      return await input.ReadAsync(header, cancellationToken).ConfigureAwait(false) == 6
         && header[0] == 0x47 // G
         && header[1] == 0x49 // I
         && header[2] == 0x46 // F
         && header[3] == 0x38 // 8
         && (header[4] == 0x37 || header[4] == 0x39) // 7 or 9
         && header[5] == 0x61; // a
   }

   /// <summary>
   /// Uses the logical screen size from container metadata. A missing entry falls back to the
   /// decoder's pixel size for that side, and any exception falls back to both.
   /// </summary>
   private static async Task<(uint, uint)> LogicalSizeAsync(BitmapDecoder decoder) {
      try {
         string[] names = { "/logscrdesc/Width", "/logscrdesc/Height" };
         BitmapPropertySet properties = await decoder.BitmapContainerProperties.GetPropertiesAsync(names);
         uint width = MetadataUInt(properties, names[0], decoder.PixelWidth);
         uint height = MetadataUInt(properties, names[1], decoder.PixelHeight);
         return (width, height);
      } catch {
         return (decoder.PixelWidth, decoder.PixelHeight);
      }
   }

   /// <summary>
   /// A missing or null entry gives the fallback. So does a value Convert.ToUInt32 rejects, such as
   /// a negative number or one out of range.
   /// </summary>
   private static uint MetadataUInt(BitmapPropertySet metadata, string name, uint fallback) {
      if (!metadata.TryGetValue(name, out BitmapTypedValue value) || value.Value == null)
         return fallback;
      try { return Convert.ToUInt32(value.Value); } catch { return fallback; }
   }

   private static CanvasRenderTarget NewTarget(CanvasDevice device, uint width, uint height) {
      // The DPI of 96 makes Win2D's device-independent units equal to pixels, so offsets and sizes
      // can be passed through directly. The target starts fully transparent.
      CanvasRenderTarget target = new(device, width, height, 96, DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
      try {
         using (CanvasDrawingSession session = target.CreateDrawingSession())
            session.Clear(Color.FromArgb(0, 0, 0, 0));
      } catch {
         target.Dispose();
         throw;
      }
      return target;
   }

   private static CanvasRenderTarget Clone(CanvasDevice device, CanvasRenderTarget source) {
      return Clone(device, source, source.SizeInPixels.Width, source.SizeInPixels.Height);
   }

   /// <summary>
   /// When the sizes match, the source is copied 1:1. Otherwise it is stretched into the new size
   /// with cubic interpolation.
   /// </summary>
   private static CanvasRenderTarget Clone(
      CanvasDevice device,
      CanvasRenderTarget source,
      uint width,
      uint height) {
      CanvasRenderTarget clone = NewTarget(device, width, height);
      try {
         using (CanvasDrawingSession session = clone.CreateDrawingSession())
            if (width == source.SizeInPixels.Width && height == source.SizeInPixels.Height)
               session.DrawImage(source);
            else
               session.DrawImage(
                  source,
                  new Rect(0, 0, width, height),
                  source.Bounds,
                  1.0f,
                  CanvasImageInterpolation.HighQualityCubic);
      } catch {
         clone.Dispose();
         throw;
      }
      return clone;
   }

   /// <summary>
   /// Only downscales; a longSide of 0 or one at least the current long side returns the input
   /// unchanged. For example, 400x200 with longSide 100 gives a scale of 0.25 and a result of
   /// 100x50. Each side is at least 1.
   /// </summary>
   internal static (uint Width, uint Height) ScaledSize(uint width, uint height, uint longSide) {
      uint sourceLongSide = Math.Max(width, height);
      if (longSide == 0 || longSide >= sourceLongSide) return (width, height);
      double scale = (double)longSide / sourceLongSide;
      return (
         Math.Max(1, (uint)Math.Round(width * scale)),
         Math.Max(1, (uint)Math.Round(height * scale)));
   }

   /// <summary>
   /// Disposal 2 clears the last frame's rectangle to transparent, and disposal 3 redraws the saved
   /// snapshot. The Copy blend replaces pixels instead of blending over them. Any other code leaves
   /// the canvas as it is.
   /// </summary>
   private static void ApplyPreviousDisposal(
      CanvasRenderTarget composed,
      CanvasRenderTarget restorePrevious,
      byte disposal,
      Rect previousRect) {
      if (disposal == 2 && !previousRect.IsEmpty) {
         using CanvasDrawingSession session = composed.CreateDrawingSession();
         session.Blend = CanvasBlend.Copy;
         session.FillRectangle(previousRect, Color.FromArgb(0, 0, 0, 0));
      } else if (disposal == 3 && restorePrevious != null) {
         using CanvasDrawingSession session = composed.CreateDrawingSession();
         session.Blend = CanvasBlend.Copy;
         session.DrawImage(restorePrevious);
      }
   }
}

internal static class WorldAnimatedImageTiming {
   /// <summary>
   /// GIF delays are in centiseconds. Zero becomes 100 ms; other values are multiplied by ten and
   /// clamped, so 1 gives 20 ms and 5 gives 50 ms. The checked cast throws for values that do not
   /// fit in an int.
   /// </summary>
   public static int FrameDelayMilliseconds(uint delayCentiseconds) {
      return delayCentiseconds == 0
         ? 100
         : Math.Clamp(checked((int)delayCentiseconds * 10), 20, 10_000);
   }

   /// <summary>
   /// Wraps the clock time into the loop length and binary-searches for the first end time greater
   /// than that phase. For example, with end times 100, 200 and 250 at time 1220, the phase is 220
   /// and the result is frame 2.
   /// </summary>
   public static int FrameIndex(IReadOnlyList<int> frameEndMilliseconds, long unixNowMs) {
      if (frameEndMilliseconds.Count <= 1) return 0;
      int total = frameEndMilliseconds[^1];
      if (total <= 0) return 0;
      // The second modulo makes negative times positive. For example, -30 becomes 220 for a total
      // of 250.
      int phase = (int)(((unixNowMs % total) + total) % total);
      int low = 0;
      int high = frameEndMilliseconds.Count;
      while (low < high) {
         int middle = low + (high - low) / 2;
         if (frameEndMilliseconds[middle] <= phase)
            low = middle + 1;
         else
            high = middle;
      }
      // The clamp keeps the result a valid index into the list.
      return Math.Clamp(low, 0, frameEndMilliseconds.Count - 1);
   }
}

/*
 * Keeps decoded images on a Win2D CanvasDevice, keyed case-insensitively by path, within a
 * decoded-byte budget that is enforced by least-recently-used eviction. Pinned keys and the key
 * just loaded are never evicted. LoadAsync shares one pending task per path, and LoadCoreAsync
 * tries an animated decode before falling back to a static decode scaled to a target long side
 * derived from recorded display demand. PlanDisplaySizeReloads compares the sizes collected by
 * NoteDisplaySize against each held image to pick keys for ReloadAtDisplaySizeAsync, and evicted
 * keys wait in a dropped set until TakeReloadableDroppedKeys finds room for them. A device
 * generation counter, bumped on device change and on Dispose, makes loads started earlier discard
 * their result.
 */
using System.Collections.Concurrent;
using Microsoft.Graphics.Canvas;
using Windows.Graphics.Imaging;
using WinRT;

namespace PribeZa;

internal sealed class WorldAssetCache : IDisposable
{
	/// <summary>
	/// Budget checked by TrimToBudget; the total can stay above it when every remaining entry is
	/// pinned or protected.
	/// </summary>
	private const long MaxDecodedBytes = 512L * 1024 * 1024;
	private const uint MaxResidentSide = 2048;
	/// <summary>
	/// Display demand is multiplied by this before rounding, so a slightly larger draw does not
	/// immediately force a reload.
	/// </summary>
	private const double DemandHeadroom = 1.15;
	/// <summary>
	/// Target long sides are rounded up to a multiple of this many pixels.
	/// </summary>
	private const uint ResidentSideStep = 64;
	private readonly Dictionary<string, CacheEntry> images = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> pinned = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Evicted keys with their original size and frame count, kept so a reload's byte cost can be
	/// estimated without decoding.
	/// </summary>
	private readonly Dictionary<string, DroppedInfo> droppedKeys = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Largest display size per key seen since the last PlanDisplaySizeReloads; lastDemand holds
	/// older sizes and is the fallback.
	/// </summary>
	private readonly Dictionary<string, (double Width, double Height)> windowDemand = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, (double Width, double Height)> lastDemand = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// The only collection guarded by a lock; other state is touched without locking.
	/// </summary>
	private readonly Dictionary<string, Task<CanvasBitmap?>> inflightLoads = new(StringComparer.OrdinalIgnoreCase);
	private CanvasDevice? device;
	/// <summary>
	/// Captured at load start and compared after each await, so results decoded for a replaced
	/// device are dropped.
	/// </summary>
	private long deviceGeneration;
	private long totalDecodedBytes;
	/// <summary>
	/// Monotonic counter behind CacheEntry.LastAccess; smaller values mean less recently used.
	/// </summary>
	private long accessSerial;
	private long hitCount;
	private long missCount;
	private long loadCount;
	private long duplicateLoadCount;
	private long evictionCount;
	private long disposedEntryCount;
	private long disposedDecodedBytes;
	private long resizeCount;
	private long sharedLoadCount;
	private const int MaxRememberedFailures = 64;
	private readonly Dictionary<string, string> loadFailures = new(StringComparer.OrdinalIgnoreCase);

	public void SetDevice(CanvasDevice? current)
	{
		if (ReferenceEquals(device, current))
		{
			return;
		}

		// Bumped before Clear so that loads still awaiting on the old device see a mismatch and do
		// not insert into the emptied cache.
		deviceGeneration++;
		Clear();
		device = current;
	}

	public bool TryGet(string key, out CanvasBitmap? bitmap)
	{
		// Picks the animation frame for the current wall-clock time.
		return TryGetFrame(key, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out bitmap);
	}

	public bool TryGetFirst(string key, out CanvasBitmap? bitmap)
	{
		if (TryGetEntry(key, out var entry))
		{
			bitmap = entry.Image.FirstFrame;
			return true;
		}

		bitmap = null;
		return false;
	}

	public bool TryGetFrame(string key, long unixNowMs, out CanvasBitmap? bitmap)
	{
		if (TryGetEntry(key, out var entry))
		{
			bitmap = entry.Image.FrameAt(unixNowMs);
			return true;
		}

		bitmap = null;
		return false;
	}

	public bool TryGetHeadTop(string key, out float fraction)
	{
		// The default 0.18 is returned on a miss as well as when the estimate cannot be computed.
		fraction = 0.18f;
		if (!TryGetEntry(key, out var entry))
		{
			return false;
		}

		// Computed lazily, once per cache entry, from the first frame's pixels.
		if (float.IsNaN(entry.HeadTop))
		{
			var first = entry.Image.FirstFrame;
			// Set before trying, so an unsupported format or a failed read is not retried on every
			// call.
			entry.HeadTop = 0.18f;
			if (first.Format is Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized
				or Windows.Graphics.DirectX.DirectXPixelFormat.R8G8B8A8UIntNormalized)
			{
				try
				{
					entry.HeadTop = WorldAvatarHeadTop.FromBgra(first.GetPixelBytes(),
						(int)first.SizeInPixels.Width, (int)first.SizeInPixels.Height);
				}
				catch (Exception exception) when (device is null || !device.IsDeviceLost(exception.HResult))
				{
					RenderDiagnostics.Record("avatar-head-top", exception.Message);
				}
			}
		}

		fraction = entry.HeadTop;
		return true;
	}

	public Task<CanvasBitmap?> LoadAsync(string path, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(path) || device is null)
		{
			return Task.FromResult<CanvasBitmap?>(null);
		}
		// Only the in-flight map is read under the lock; the load itself starts outside it.
		lock (inflightLoads)
		{
			// 同じ鍵の読み込みが進行中なら、その完了を共有してデコードを並列に走らせない。
			if (inflightLoads.TryGetValue(path, out var inflight) && !inflight.IsCompleted)
			{
				sharedLoadCount++;
				return inflight;
			}
		}
		var load = LoadCoreAsync(path, false, cancellationToken);
		// A load that finished synchronously has already run its finally block, so only pending
		// tasks are registered; the finally in LoadCoreAsync removes them again.
		if (!load.IsCompleted)
		{
			lock (inflightLoads)
			{
				inflightLoads[path] = load;
			}
		}
		return load;
	}

	// 直近のデコード失敗を、特性一覧に一行で出すため記憶する。
	public string? LastLoadFailure(string? path)
	{
		return !string.IsNullOrEmpty(path) && loadFailures.TryGetValue(path, out var reason) ? reason : null;
	}

	private void RememberLoadFailure(string path, Exception exception)
	{
		// 保持数の上限を超えたら古い記憶を捨てる。特性一覧は現在のキーだけを引くので足りる。
		var reason = DescribeLoadFailure(exception);
		// At 64 distinct paths the whole map is cleared; replacing the reason for a path already
		// present never clears.
		if (loadFailures.Count >= MaxRememberedFailures && !loadFailures.ContainsKey(path))
		{
			loadFailures.Clear();
		}
		loadFailures[path] = reason;
		RenderDiagnostics.Record("image-load-failed", $"{Path.GetFileName(path)}: {exception.GetType().Name} hr=0x{exception.HResult:X8} {exception.Message}");
	}

	// 画像の読み込み失敗を、技術用語の原因（たとえば HRESULT 0x88982F50）ではなく、
	// ワールド作成者が自分で直せる一文に言い換える。
	internal static string DescribeLoadFailure(Exception exception)
	{
		// Known imaging HRESULTs map to the corrupt-or-unreadable message; any other exception
		// falls through to its own message.
		return exception switch
		{
			FileNotFoundException or DirectoryNotFoundException => "ファイルが見つかりません",
			UnauthorizedAccessException => "ファイルを開く権限がありません",
			OutOfMemoryException => "画像が大きすぎてメモリに載りません",
			_ when exception.HResult is unchecked((int)0x88982F07) or unchecked((int)0x88982F50)
				or unchecked((int)0x88982F60) or unchecked((int)0x88982F61)
				=> "画像の形式が読めないか、ファイルが壊れています",
			_ => exception.Message,
		};
	}

	public Task<CanvasBitmap?> ReloadAtDisplaySizeAsync(string path, CancellationToken cancellationToken)
	{
		// Bypasses both in-flight sharing and the cache check, so it always decodes again and
		// swaps the result in.
		return LoadCoreAsync(path, true, cancellationToken);
	}

	private async Task<CanvasBitmap?> LoadCoreAsync(string path, bool replaceExisting, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(path) || device is null)
		{
			return null;
		}
		WorldCloudAssetStore.PinForOpenWorld(path);

		if (!replaceExisting && TryGetEntry(path, out var existing))
		{
			return existing.Image.FirstFrame;
		}
		// Device and generation are captured before any await, because SetDevice or Dispose can
		// change both while decoding.
		var loadDevice = device;
		var loadGeneration = deviceGeneration;
		WorldCachedImage? loaded = null;
		try
		{
			// アニメーション画像として読めなければ、静止画として目標長辺まで縮小して読み込む。
			loaded = await WorldAnimatedGif.TryLoadAsync(loadDevice, path, cancellationToken,
				(width, height) => TargetLongSide(path, width, height));
			loaded ??= await LoadStaticAsync(loadDevice, path, (width, height) => TargetLongSide(path, width, height));
			// Cancellation is honoured after decoding; the OperationCanceledException handler
			// returns null and finally disposes the unused image.
			cancellationToken.ThrowIfCancellationRequested();
			// Stale generation: loaded is still set, so finally disposes it.
			if (loadGeneration != deviceGeneration)
			{
				return null;
			}
			// Another load for the same path may have inserted its own entry while this one was
			// awaiting.
			if (images.TryGetValue(path, out existing))
			{
				if (!replaceExisting)
				{
					duplicateLoadCount++;
					Touch(existing);
					return existing.Image.FirstFrame;
				}
				// Keeps the old LastAccess, so a resize does not change the eviction order.
				images[path] = new CacheEntry { Image = loaded, LastAccess = existing.LastAccess };
				// Adjusts the total by the size difference; the new image can be smaller or larger
				// than the old one.
				totalDecodedBytes += loaded.DecodedBytes - existing.Image.DecodedBytes;
				DisposeImage(existing.Image);
				resizeCount++;
			}
			else
			{
				images[path] = new CacheEntry { Image = loaded, LastAccess = NextAccess() };
				totalDecodedBytes += loaded.DecodedBytes;
				loadCount++;
			}
			droppedKeys.Remove(path);
			loadFailures.Remove(path);
			var result = loaded.FirstFrame;
			// Ownership passes to the cache here; clearing loaded stops finally from disposing it.
			loaded = null;
			// The path just inserted is protected, so trimming cannot evict the image being
			// returned.
			TrimToBudget(path);
			return result;
		}
		catch (OperationCanceledException)
		{
			return null;
		}
		catch (Exception exception)
			when (loadGeneration == deviceGeneration
				&& loadDevice.IsDeviceLost(exception.HResult))
		{
			RenderDiagnostics.Record("image-device-lost", $"hr=0x{exception.HResult:X8}");
			loadDevice.RaiseDeviceLost();
			throw;
		}
		catch (Exception exception)
			when (loadGeneration != deviceGeneration
				|| !loadDevice.IsDeviceLost(exception.HResult))
		{
			RememberLoadFailure(path, exception);
			return null;
		}
		finally
		{
			if (loaded != null)
			{
				DisposeImage(loaded);
			}
			// Only non-replacing loads are ever registered in inflightLoads.
			if (!replaceExisting)
			{
				lock (inflightLoads)
				{
					inflightLoads.Remove(path);
				}
			}
		}
	}

	private static async Task<WorldCachedImage> LoadStaticAsync(
		CanvasDevice device, string path, Func<uint, uint, uint> targetLongSide)
	{
		var source = await CanvasBitmap.LoadAsync(device, path);
		var width = source.SizeInPixels.Width;
		var height = source.SizeInPixels.Height;
		var (scaledWidth, scaledHeight) = WorldAnimatedGif.ScaledSize(width, height,
			targetLongSide(width, height));
		// No scaling needed: the source itself is cached, and the early return happens before the
		// try block, so it is not disposed.
		if (scaledWidth == width && scaledHeight == height)
		{
			return WorldCachedImage.Static(source, width, height);
		}
		try
		{
			// Draws into a premultiplied BGRA target at 96 DPI with high-quality cubic filtering.
			var target = new CanvasRenderTarget(device, scaledWidth, scaledHeight, 96,
				Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
				CanvasAlphaMode.Premultiplied);
			try
			{
				using (var session = target.CreateDrawingSession())
				{
					session.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
					session.DrawImage(source, new Windows.Foundation.Rect(0, 0, scaledWidth, scaledHeight),
						source.Bounds, 1.0f, CanvasImageInterpolation.HighQualityCubic);
				}
			}
			catch
			{
				target.Dispose();
				throw;
			}
			// Original dimensions are recorded alongside the scaled bitmap so later targets are
			// still computed against the full image.
			return WorldCachedImage.Static(target, width, height);
		}
		finally
		{
			// The full-size source is always released once a scaled copy is attempted, whether or
			// not scaling succeeds.
			source.Dispose();
		}
	}

	private uint TargetLongSide(string key, uint originalWidth, uint originalHeight)
	{
		var originalLong = Math.Max(originalWidth, originalHeight);
		// With no recorded demand, the target is the original long side capped at MaxResidentSide.
		var cap = Math.Min(MaxResidentSide, originalLong);
		if (!TryGetDemand(key, out var demand))
		{
			return cap;
		}
		// 要求サイズを原寸比でピクセルへ直し、余裕を掛けてから段へ丸める。
		var requiredPixels = Math.Max(demand.Width / Math.Max(1u, originalWidth),
			demand.Height / Math.Max(1u, originalHeight)) * originalLong * DemandHeadroom;
		var steps = Math.Ceiling(requiredPixels / ResidentSideStep) * ResidentSideStep;
		// The lower bound is min(64, cap), so an image smaller than one step is never asked for
		// above its own size.
		return (uint)Math.Clamp(Math.Min(uint.MaxValue, steps), Math.Min(ResidentSideStep, cap), cap);
	}

	private bool TryGetDemand(string key, out (double Width, double Height) demand)
	{
		return windowDemand.TryGetValue(key, out demand) || lastDemand.TryGetValue(key, out demand);
	}

	public void NoteDisplaySize(string key, double widthPixels, double heightPixels)
	{
		if (string.IsNullOrEmpty(key) || double.IsNaN(widthPixels) || double.IsNaN(heightPixels)
			|| double.IsInfinity(widthPixels) || double.IsInfinity(heightPixels))
		{
			return;
		}
		// Sizes are floored at one pixel; NaN and infinite values were rejected above.
		widthPixels = Math.Max(1, widthPixels);
		heightPixels = Math.Max(1, heightPixels);
		if (windowDemand.TryGetValue(key, out var seen))
		{
			// Within one window each axis keeps its own maximum.
			windowDemand[key] = (Math.Max(seen.Width, widthPixels), Math.Max(seen.Height, heightPixels));
			return;
		}
		windowDemand[key] = (widthPixels, heightPixels);
	}

	public string[] PlanDisplaySizeReloads()
	{
		List<string>? reloads = null;
		foreach (var demand in windowDemand)
		{
			if (!images.TryGetValue(demand.Key, out var entry))
			{
				continue;
			}
			var image = entry.Image;
			var held = image.HeldLongSide;
			var wanted = TargetLongSide(demand.Key, image.OriginalWidth, image.OriginalHeight);
			// 不足時は再読み込みする。余剰判定は2倍以上の離れを要求して、段の境目のふらつきで
			// 往復しない。
			if (wanted > held || wanted * 2ul <= held)
			{
				(reloads ??= []).Add(demand.Key);
			}
		}
		// 今回の窓の要求を最後に見えたサイズとして残し、次の窓のために空にする。
		foreach (var demand in windowDemand)
		{
			// Keys in lastDemand persist across windows and are cleared only by Remove.
			lastDemand[demand.Key] = demand.Value;
		}
		windowDemand.Clear();
		return reloads?.ToArray() ?? [];
	}

	public bool TryGetOriginalSize(string key, out uint width, out uint height)
	{
		// Unlike TryGetEntry, this lookup counts no hit and does not refresh the key's access
		// order.
		if (images.TryGetValue(key, out var entry))
		{
			width = entry.Image.OriginalWidth;
			height = entry.Image.OriginalHeight;
			return true;
		}
		width = height = 0;
		return false;
	}

	private bool TryGetEntry(string key, out CacheEntry entry)
	{
		if (images.TryGetValue(key, out entry!))
		{
			hitCount++;
			Touch(entry);
			return true;
		}
		missCount++;
		return false;
	}

	private void Touch(CacheEntry entry)
	{
		entry.LastAccess = NextAccess();
	}

	// 最終利用順を64bit整数で数え、上限に達したら現在の順序のまま振り直す。
	private long NextAccess()
	{
		if (accessSerial == long.MaxValue)
		{
			long order = 0;
			// Renumbering from 1 in LastAccess order keeps the relative order the eviction loop
			// depends on.
			foreach (var item in images.Values.OrderBy(static x => x.LastAccess))
			{
				item.LastAccess = ++order;
			}
			accessSerial = order;
		}

		return ++accessSerial;
	}

	public void Pin(string key)
	{
		if (!string.IsNullOrWhiteSpace(key))
		{
			// Pinning works even when the key is not loaded; it only shields the key from
			// TrimToBudget and Remove.
			pinned.Add(key);
		}
	}

	public void Unpin(string key)
	{
		if (!string.IsNullOrWhiteSpace(key))
		{
			pinned.Remove(key);
		}
	}

	// 退避された鍵のうち、予算に入る分だけを再読み込み用に渡す。残りは次の機会まで残す。
	public string[] TakeReloadableDroppedKeys()
	{
		if (droppedKeys.Count == 0)
		{
			return [];
		}
		var available = MaxDecodedBytes - totalDecodedBytes;
		List<string>? reloadable = null;
		foreach (var pair in droppedKeys)
		{
			// Greedy in dictionary order, so a costly key can be skipped while cheaper keys after
			// it still fit.
			var cost = EstimateReloadBytes(pair.Key, pair.Value);
			if (cost <= available)
			{
				available -= cost;
				(reloadable ??= []).Add(pair.Key);
			}
		}
		if (reloadable == null)
		{
			return [];
		}
		// Only keys handed out leave the dropped set; the rest wait for a later call.
		foreach (var key in reloadable)
		{
			droppedKeys.Remove(key);
		}
		return [.. reloadable];
	}

	private long EstimateReloadBytes(string key, DroppedInfo info)
	{
		// 読み込みと同じ目標長辺（要求サイズに従う）で見積もる。
		var (width, height) = WorldAnimatedGif.ScaledSize(info.OriginalWidth, info.OriginalHeight,
			TargetLongSide(key, info.OriginalWidth, info.OriginalHeight));
		// Four bytes per pixel per frame; for example, a 1000x500 scaled size with 3 frames costs
		// 6,000,000 bytes.
		return (long)width * height * 4 * Math.Max(1, info.FrameCount);
	}

	public int WaitingDroppedCount => droppedKeys.Count;

	// 鍵を索引と要求から外し、読み込み済みなら破棄する。固定された鍵は消さない。
	public void Remove(string key)
	{
		if (string.IsNullOrWhiteSpace(key) || pinned.Contains(key))
		{
			return;
		}
		// Demand and the dropped record are removed even when no image is loaded for the key.
		droppedKeys.Remove(key);
		windowDemand.Remove(key);
		lastDemand.Remove(key);
		if (!images.Remove(key, out var entry))
		{
			return;
		}
		totalDecodedBytes -= entry.Image.DecodedBytes;
		DisposeImage(entry.Image);
	}

	private void TrimToBudget(string protectedKey)
	{
		while (totalDecodedBytes > MaxDecodedBytes)
		{
			string? oldestKey = null;
			CacheEntry? oldest = null;
			// Each pass scans every entry for the smallest LastAccess, evicting one entry per loop
			// iteration.
			foreach (var pair in images)
			{
				if (string.Equals(pair.Key, protectedKey, StringComparison.OrdinalIgnoreCase) || pinned.Contains(pair.Key))
				{
					continue;
				}
				if (oldest == null || pair.Value.LastAccess < oldest.LastAccess)
				{
					oldestKey = pair.Key;
					oldest = pair.Value;
				}
			}
			if (oldestKey == null || oldest == null)
			{
				// 破棄できるものが残っていなければ、超過したまま抜ける。
				break;
			}
			images.Remove(oldestKey);
			// The evicted key is recorded so TakeReloadableDroppedKeys can bring it back once
			// there is room.
			droppedKeys[oldestKey] = new DroppedInfo(
				oldest.Image.OriginalWidth,
				oldest.Image.OriginalHeight,
				oldest.Image.FrameCount);
			totalDecodedBytes -= oldest.Image.DecodedBytes;
			evictionCount++;
			DisposeImage(oldest.Image);
		}
	}

	/// <summary>
	/// Pins, demand and remembered failures survive a clear; only images and dropped keys are
	/// reset.
	/// </summary>
	private void Clear()
	{
		foreach (var entry in images.Values)
		{
			DisposeImage(entry.Image);
		}
		images.Clear();
		droppedKeys.Clear();
		totalDecodedBytes = 0;
		accessSerial = 0;
	}

	private void DisposeImage(WorldCachedImage image)
	{
		disposedEntryCount++;
		disposedDecodedBytes += image.DecodedBytes;
		image.Dispose();
	}

	internal string DiagnosticSummary()
	{
		var frames = 0;
		foreach (var entry in images.Values)
		{
			frames += entry.Image.FrameCount;
		}
		return $"assets entries={images.Count} frames={frames} " +
			$"decodedMiB={totalDecodedBytes / 1024.0 / 1024.0:F1}/{MaxDecodedBytes / 1048576L} " +
			$"overBudgetMiB={Math.Max(0, totalDecodedBytes - MaxDecodedBytes) / 1024.0 / 1024.0:F1} " +
			$"hit={hitCount} miss={missCount} load={loadCount} duplicate={duplicateLoadCount} shared={sharedLoadCount} " +
			$"failed={loadFailures.Count} " +
			$"evict={evictionCount} resize={resizeCount} waitingReload={droppedKeys.Count} disposed={disposedEntryCount} " +
			$"disposedMiB={disposedDecodedBytes / 1024.0 / 1024.0:F1}";
	}

	public void Dispose()
	{
		// Bumping the generation makes any load still awaiting discard its result instead of
		// inserting after disposal.
		deviceGeneration++;
		Clear();
		device = null;
	}

	private readonly record struct DroppedInfo(uint OriginalWidth, uint OriginalHeight, int FrameCount);

	private sealed class CacheEntry
	{
		public required WorldCachedImage Image { get; init; }
		/// <summary>
		/// Mutable so that hits and duplicate loads can refresh the entry in place.
		/// </summary>
		public required long LastAccess { get; set; }
		// 最初のフレームのアルファ分布から求めた頭上端。NaN は未計算。
		public float HeadTop = float.NaN;
	}
}

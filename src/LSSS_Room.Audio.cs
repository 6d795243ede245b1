/*
 * Draws emote animations and pinned emote icons on an overlay canvas above member avatars.
 * PresentEmote always notifies the world controller, then lets the avatar overlay handle the
 * emote, and falls back to this canvas only when the overlay declines. ShowRoomEmote queues one
 * visual per repeat in roomEmotes with staggered start times and starts a shared 33 ms timer. Each
 * TickRoomEmotes call re-reads avatar anchors, applies EmoteMotion samples and drops finished
 * items. The timer stops once roomEmotes and pinnedEmotes are both empty. StopEmotes tears all of
 * this down, and ResumeEmotes clears the stopped flag and starts asset loading.
 */
using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NAudio.CoreAudioApi;
using NAudio.Dsp;
using static PribeZa.AsioManager;
using PribeZa.VstBridge;

namespace PribeZa;

public sealed partial class LSSS_Room : Page
{

    // 特殊エモート演出（室内共通）
    private void ShowRoomPinnedEmote(string targetKey, EmoteKind kind)
    {
        // The visual is built once per key; later calls only swap the image when the kind changes,
        // then reposition it.
        if (!roomPinnedEmotes.TryGetValue(targetKey, out var pinned))
        {
            var image = new Microsoft.UI.Xaml.Controls.Image
            {
                Source = EmoteAssetStore.GetWinUiImage(kind),
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
            };
            var border = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 68.0,
                Height = 68.0,
                IsHitTestVisible = false,
                Child = image
            };
            // Z-index 2200 keeps pinned icons above flying emotes, which use 1000 plus the list
            // count.
            Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(border, 2200);
            EmoteOverlayCanvas.Children.Add(border);
            roomPinnedEmotes[targetKey] = pinned = new RoomPinnedEmoteVisual
            {
                Element = border,
                Image = image,
                Kind = kind
            };
        }
        else if (pinned.Kind != kind)
        {
            pinned.Kind = kind;
            pinned.Image.Source = EmoteAssetStore.GetWinUiImage(kind);
        }

        if (TryGetRoomEmoteAnchor(targetKey, out var point, out _))
        {
            // The box is 68 wide, so X − 34 centres it; its top at Y − 78 puts its bottom edge 10
            // px above the anchor.
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(pinned.Element, point.X - 34f);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(pinned.Element, point.Y - 78f);
            // When no anchor is found the icon is only made invisible, so its entry stays in
            // roomPinnedEmotes and reappears on a later call.
            pinned.Element.Opacity = 1;
        }
        else pinned.Element.Opacity = 0;
    }

    private void RemoveRoomPinnedEmote(string targetKey)
    {
        // An unknown key is a no-op.
        if (!roomPinnedEmotes.Remove(targetKey, out var pinned)) return;
        EmoteOverlayCanvas?.Children.Remove(pinned.Element);
    }

    private void PresentEmote(string sourceKey, string targetKey, EmoteKind kind, int count, uint seed)
    {
        // The world controller's result is ignored; only the avatar overlay's result decides
        // whether the canvas fallback runs.
        WorldController.Instance.TryShowEmote(sourceKey, targetKey, kind, count, seed);
        if (AvatarOverlayController.Instance.TryShowEmote(sourceKey, targetKey, kind, count, seed)) return;
        ShowRoomEmote(sourceKey, targetKey, kind, count, seed);
    }

    private void ShowRoomEmote(string sourceKey, string targetKey, EmoteKind kind, int count, uint seed)
    {
        // Nothing is shown without a canvas or a source anchor; an unresolvable target reuses the
        // source position, while Self still depends only on key equality.
        if (EmoteOverlayCanvas == null ||
            !TryGetRoomEmoteAnchor(sourceKey, out var source, out var sourceSize)) return;
        if (!TryGetRoomEmoteAnchor(targetKey, out var target, out var targetSize)) (target, targetSize) = (source, sourceSize);
        bool self = string.Equals(sourceKey, targetKey, StringComparison.Ordinal);
        long now = Environment.TickCount64;
        // For example, 0 or −3 becomes 1 and 40 becomes 16.
        count = Math.Clamp(count, 1, 16);
        for (int i = 0; i < count; i++)
        {
            // 数は連打処理済み。描画数は容量制限して滑らかさを守る。
            while (roomEmotes.Count >= MaxRoomEmotes) RemoveRoomEmoteAt(0);
            bool cyalume = EmoteCatalog.IsCyalume(kind);
            // A cyalume pivots at (38, 76), the bottom centre of the 76 px box, so it swings from
            // its base; other kinds rotate and scale about the centre.
            var transform = new Microsoft.UI.Xaml.Media.CompositeTransform { CenterX = 38, CenterY = cyalume ? 76 : 38 };
            var image = new Microsoft.UI.Xaml.Controls.Image
            {
                Source = EmoteAssetStore.GetWinUiImage(kind),
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
            };
            var border = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 76,
                Height = 76,
                IsHitTestVisible = false,
                RenderTransform = transform,
                Child = image
            };
            // Later copies get higher Z-indexes and draw over earlier ones.
            Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(border, 1000 + roomEmotes.Count);
            EmoteOverlayCanvas.Children.Add(border);
            // Copies start 55 ms apart, so count 3 starts at now, now+55 and now+110. The Last*
            // fields seed the positions that are kept when an anchor is later lost.
            roomEmotes.Add(new RoomEmoteVisual
            {
                Element = border, Transform = transform, SourceKey = sourceKey, TargetKey = targetKey,
                LastSource = source,
                LastTarget = target,
                LastSourceSize = sourceSize,
                LastTargetSize = targetSize,
                StartMs = now + i * 55, DurationMs = self ? 1250 : 1050,
                Variation = EmoteMotion.Variation(seed, i), Self = self, Rotates = cyalume
            });
        }
        EnsureRoomEmoteTimer();
    }

    /// <summary>
    /// The anchor is the point halfway across and 20% down the avatar element, mapped into canvas
    /// coordinates, and size is the element width. On any failure it returns false with a default
    /// point and size 96.
    /// </summary>
    private bool TryGetRoomEmoteAnchor(string key, out EmotePoint point, out float size)
    {
        point = default;
        size = 96;
        var member = FindEmoteMember(key);
        if (member == null ||
            !emoteAvatarVisuals.TryGetValue(member, out var weak) ||
            !weak.TryGetTarget(out var element) ||
            element.ActualWidth <= 0 || element.ActualHeight <= 0) return false;
        try
        {
            var p = element
                .TransformToVisual(EmoteOverlayCanvas)
                .TransformPoint(new Windows.Foundation.Point(element.ActualWidth * .5, element.ActualHeight * .2));
            point = new EmotePoint((float)p.X, (float)p.Y);
            size = (float)element.ActualWidth;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void EnsureRoomEmoteTimer()
    {
        // The timer is created lazily once and reused; 33 ms gives about 30 frames per second.
        if (roomEmoteTimer == null)
        {
            roomEmoteTimer = DispatcherQueue.CreateTimer();
            roomEmoteTimer.Interval = TimeSpan.FromMilliseconds(33);
            roomEmoteTimer.IsRepeating = true;
            roomEmoteTimer.Tick += (_, _) => TickRoomEmotes();
        }
        if (!roomEmoteTimer.IsRunning) roomEmoteTimer.Start();
    }

    private void TickRoomEmotes()
    {
        long now = Environment.TickCount64;
        // Walking backwards keeps RemoveRoomEmoteAt from shifting entries not yet visited.
        for (int index = roomEmotes.Count - 1; index >= 0; index--)
        {
            var pair = roomEmotes[index];
            // Staggered copies that have not started are held invisible.
            if (now < pair.StartMs)
            {
                pair.Element.Opacity = 0;
                continue;
            }
            // For example, 525 ms into a 1050 ms emote gives progress 0.5.
            float progress = (now - pair.StartMs) / (float)pair.DurationMs;
            if (progress >= 1)
            {
                RemoveRoomEmoteAt(index);
                continue;
            }
            // Anchors are refreshed every frame so emotes follow moving avatars; when a lookup
            // fails the last known position is kept.
            if (TryGetRoomEmoteAnchor(pair.SourceKey, out var source, out var sourceSize))
            {
                pair.LastSource = source;
                pair.LastSourceSize = sourceSize;
            }
            if (TryGetRoomEmoteAnchor(pair.TargetKey, out var target, out var targetSize))
            {
                pair.LastTarget = target;
                pair.LastTargetSize = targetSize;
            }
            var sample = EmoteMotion.Sample(
                pair.LastSource, pair.LastTarget, progress, pair.Self, pair.Variation, pair.Rotates,
                pair.LastSourceSize, pair.LastTargetSize);
            // Subtracting 38 centres the 76 px box on the sampled point.
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(pair.Element, sample.X - 38f);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(pair.Element, sample.Y - 38f);
            pair.Element.Opacity = sample.Opacity;
            pair.Transform.ScaleX = sample.Scale;
            pair.Transform.ScaleY = sample.Scale;
            pair.Transform.Rotation = sample.RotationDegrees;
        }
        // Pinned emotes are refreshed every frame, so the timer keeps running while any exists.
        foreach (var pinned in pinnedEmotes) RefreshPinnedEmote(pinned.Key, pinned.Value);
        // EnsureRoomEmoteTimer restarts the stopped timer on the next emote.
        if (roomEmotes.Count == 0 && pinnedEmotes.Count == 0) roomEmoteTimer?.Stop();
    }

    private void RemoveRoomEmoteAt(int index)
    {
        // The unsigned cast rejects negative and too-large indexes in one compare.
        if ((uint)index >= (uint)roomEmotes.Count) return;
        var element = roomEmotes[index].Element;
        EmoteOverlayCanvas?.Children.Remove(element);
        roomEmotes.RemoveAt(index);
    }

    private void StopEmotes()
    {
        // Both timers are discarded, not just stopped, so the next EnsureRoomEmoteTimer call
        // builds a fresh one.
        emotesStopped = true;
        avatarEmotePickerWindow?.ClosePicker();
        avatarEmotePickerWindow = null;
        roomEmoteTimer?.Stop();
        roomEmoteTimer = null;
        emoteBatchTimer?.Stop();
        emoteBatchTimer = null;
        pendingEmotes.Clear();
        recentEmoteEvents.Clear();
        // The overlay is cleared key by key before pinnedEmotes is emptied, since the loop
        // enumerates its keys.
        foreach (string pinned in pinnedEmotes.Keys) AvatarOverlayController.Instance.ClearPinnedEmote(pinned);
        pinnedEmotes.Clear();
        roomPinnedEmotes.Clear();
        roomEmotes.Clear();
        emoteAvatarVisuals.Clear();
        // Clearing all canvas children removes every flying and pinned visual at once.
        EmoteOverlayCanvas?.Children.Clear();
    }

    private void ResumeEmotes()
    {
        emotesStopped = false;
        // Asset loading is started here without being awaited; the string labels that background
        // operation.
        EmoteAssetStore.EnsureLoadedAsync().Forget("LSSS_Room.EmoteAssetStore.EnsureLoaded");
    }

}

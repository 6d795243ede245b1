/*
 * Draws the animated world items: a cheers table with tilting mugs and a burst graphic, a jukebox
 * with a scrolling title, pulsing speaker rings and floating notes, and framed pictures with many
 * transition effects and a scratch-off cover. Each Draw method builds its geometry from the item's
 * normalized state and the current Unix time in milliseconds, so the same inputs always yield the
 * same frame. Bitmaps come from the asset cache, and a placeholder is drawn when one is not loaded
 * yet. Methods that change the session transform or open a layer restore or dispose it before
 * returning, so items drawn afterwards are not affected.
 */
using System;
using System.Numerics;
using Windows.Foundation;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.UI;
using Windows.UI.Text;

namespace PribeZa;

internal sealed partial class WorldSceneRenderer : IDisposable
{
    private void DrawCheers(
        CanvasDrawingSession drawing,
        WorldCheersItemState cheers,
        WorldAssetCache assets,
        long unixNowMs)
    {
        // Participant positions and the last cheers point are stored as 0..1 fractions of this
        // rectangle, and every screen point below is derived from it.
        var body = new Rect(cheers.X, cheers.Y, cheers.Width, cheers.Height);
        drawing.FillRoundedRectangle(body, 20f, 20f, Color.FromArgb(144, 42, 22, 10));
        drawing.DrawRoundedRectangle(body, 20f, 20f, Color.FromArgb(200, 255, 192, 85), 3f);
        if (!assets.TryGet(CheersAssetPath, out var bitmap))
        {
            DrawAssetPlaceholder(drawing, body, WorldItemAssets.StateForImages(WorldItemKind.Cheers));
            return;
        }

        // The mug bitmap is a horizontal strip of four equal frames, one per drink level.
        const int drinkLevelCount = 4;
        double frameWidth = bitmap.Size.Width / drinkLevelCount;
        // cheersActive is a reused list field. Clearing it first keeps participants from an
        // earlier frame or another cheers item out of this pass.
        cheersActive.Clear();
        foreach (var participant in cheers.Participants.Values)
        {
            if (!participant.IsActive) continue;
            // A participant that is not pinned and has not been updated for more than 1600 ms is
            // treated as gone and is not drawn.
            if (!participant.IsPinned && unixNowMs - participant.UpdatedAtUnixMs > 1600L) continue;
            cheersActive.Add(participant);
        }
        foreach (var participant in cheersActive)
        {
            // These defaults apply when no other active participant exists: the distance stays at
            // MaxValue, so the tilt below is 0.
            double partnerX = 0;
            double partnerDistance = double.MaxValue;
            double partnerSize = 1.0;
            // Finds the nearest other participant, measured in the item's normalized coordinates.
            // Its horizontal offset sets the tilt direction, and its size feeds the touch reach.
            foreach (var partner in cheersActive)
            {
                if (partner.UserId == participant.UserId) continue;
                double dx = partner.X - participant.X;
                double dy = partner.Y - participant.Y;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance >= partnerDistance) continue;
                partnerDistance = distance;
                partnerX = dx;
                partnerSize = partner.SizeScale;
            }
            double touchReach = cheers.TouchReach(participant.SizeScale, partnerSize);
            // The tilt starts inside 30% of the touch reach and reaches a full 15 degrees at 12%.
            // With reach 1 and distance 0.21, (0.30 - 0.21) / 0.18 = 0.5 gives 7.5 degrees, signed
            // toward the partner's side.
            double angle = partnerDistance < 0.30 * touchReach
                ? Math.Sign(partnerX) * Math.Clamp((0.30 * touchReach - partnerDistance) / (0.18 * touchReach), 0, 1) * 15
                : 0;

            float imageHeight = (float)cheers.MugHeight(participant.SizeScale);
            float imageWidth = imageHeight * 0.75f;
            float centerX = (float)(body.X + body.Width * participant.X);
            float centerY = (float)(body.Y + body.Height * participant.Y);
            // Mugs on the left half are mirrored so they face the centre of the table.
            bool mirror = participant.X < 0.5;
            var previous = drawing.Transform;
            // Order matters: mirror and tilt about the mug's own centre, then move it to its
            // place, then apply the caller's transform.
            drawing.Transform =
                Matrix3x2.CreateScale(mirror ? -1 : 1, 1) *
                Matrix3x2.CreateRotation((float)(angle * Math.PI / 180)) *
                Matrix3x2.CreateTranslation(centerX, centerY) * previous;
            // Higher drink levels pick earlier frames: level 3 gives frame 0, level 0 gives frame
            // 3. Out-of-range levels are clamped first, so 7 also gives frame 0.
            int frameIndex = drinkLevelCount - 1 - Math.Clamp(participant.DrinkLevel, 0, drinkLevelCount - 1);
            drawing.DrawImage(bitmap, new Rect(-imageWidth / 2, -imageHeight / 2, imageWidth, imageHeight), new Rect(frameWidth * frameIndex, 0, frameWidth, bitmap.Size.Height));
            drawing.Transform = previous;
        }

        const long cheersGraphicDurationMs = 850L;
        long elapsed = unixNowMs - cheers.LastCheersAtUnixMs;
        // The burst only shows for 850 ms after the last cheers. A negative elapsed time, from a
        // timestamp ahead of the local clock, shows nothing.
        if (elapsed < 0 || elapsed >= cheersGraphicDurationMs) return;
        float progress = elapsed / (float)cheersGraphicDurationMs;
        float graphicX = (float)(body.X + body.Width * cheers.LastCheersX);
        float graphicY = (float)(body.Y + body.Height * cheers.LastCheersY);
        const int burstShapes = 10;
        const float burstRadius = 22f;
        const float burstSpread = 70f;
        // The ring grows and fades over the burst. At elapsed 425 ms, progress 0.5 gives an outer
        // radius of 22 + 35 = 57 and alpha 127.
        float ringMajor = burstRadius + progress * burstSpread;
        byte alpha = (byte)(255f * (1f - progress));
        for (int i = 0; i < burstShapes; i++)
        {
            float baseAngle = i / (float)burstShapes * MathF.Tau;
            // Each of the ten spokes runs from 45% of the current radius to its full length, so
            // the burst reads as rays rather than filled wedges.
            drawing.DrawLine(
                graphicX + MathF.Cos(baseAngle) * ringMajor * 0.45f,
                graphicY + MathF.Sin(baseAngle) * ringMajor * 0.45f,
                graphicX + MathF.Cos(baseAngle) * ringMajor,
                graphicY + MathF.Sin(baseAngle) * ringMajor,
                Color.FromArgb(alpha, 255, 229, 112),
                5);
        }
    }

    private void DrawJukebox(
        CanvasDrawingSession drawing,
        WorldJukeboxItemState jukebox,
        WorldAssetCache assets,
        long unixNowMs)
    {
        var body = new Rect(jukebox.X, jukebox.Y, jukebox.Width, jukebox.Height);
        if (!assets.TryGet(JukeboxAssetPath, out var bitmap))
        {
            DrawAssetPlaceholder(drawing, body, WorldItemAssets.StateForImages(WorldItemKind.Jukebox));
            return;
        }

        // A uniform fit keeps the bitmap's aspect ratio. A 600x600 image in a 300x400 body scales
        // by 0.5 to 300x300 and is centred with 50 px above and below.
        double scale = Math.Min(body.Width / bitmap.Size.Width, body.Height / bitmap.Size.Height);
        double imageWidth = bitmap.Size.Width * scale;
        double imageHeight = bitmap.Size.Height * scale;
        var image = new Rect(body.X + (body.Width - imageWidth) / 2, body.Y + (body.Height - imageHeight) / 2, imageWidth, imageHeight);
        drawing.DrawImage(bitmap, image);

        // The title plate sits at fixed fractions of the drawn image, so it follows the artwork
        // whatever the body size.
        var plate = new Rect(image.X + image.Width * 0.27, image.Y + image.Height * 0.28, image.Width * 0.46, image.Height * 0.07);
        drawing.FillRoundedRectangle(plate, 7f, 7f, Color.FromArgb(232, 2, 10, 22));
        string title = jukebox.SynchronizedTitle;
        if (!string.IsNullOrWhiteSpace(title))
        {
            // For a 300x300 image the plate is 138x21, so the font is 12.6. That leaves 133.59
            // usable pixels, about 10.6 em, which is the width budget passed to the marquee text.
            float fontSize = (float)Math.Clamp(plate.Height * 0.6, 11, 28);
            var format = SharedItemTextFormat("Segoe UI", fontSize, WorldItemFontWeight.Bold, WorldItemFontStyle.Normal);
            format.WordWrapping = CanvasWordWrapping.NoWrap;
            double usableWidth = plate.Width - fontSize * 0.35;
            double emLimit = usableWidth / Math.Max(1f, fontSize);
            string marqueeText = WorldJukeboxItemState.MarqueeText(title, unixNowMs, emLimit);
            // The layer clips to the plate so the scrolling text never spills past it.
            using var titleLayer = drawing.CreateLayer(1, plate);
            drawing.DrawText(marqueeText, plate, Color.FromArgb(255, 115, 227, 255), format);
        }
        if (!jukebox.PlaybackActive) return;
        // Ring motion follows the shared beat clock when it has a phase. Otherwise it loops on a
        // fixed 2.8 s cycle.
        float phase = WorldBeatClock.TryCyclePhase(unixNowMs, 2.0f, out float beatPhase) ? beatPhase : (unixNowMs % 2800L) / 2800f;
        foreach (var xRatio in JukeboxSpeakerX)
        {
            float centerX = (float)(image.X + image.Width * xRatio);
            float centerY = (float)(image.Y + image.Height * JukeboxSpeakerY);
            // Three rings per speaker are offset by a third of a cycle, so one is always
            // expanding. Each grows from 10.5% to 28.5% of the image width while its alpha falls
            // from 190 to 0.
            for (int ring = 0; ring < 3; ring++)
            {
                float ringPhase = (phase + ring / 3f) % 1;
                float diameter = (float)(image.Width * (0.105 + ringPhase * 0.18));
                byte alpha = (byte)(190 * (1 - ringPhase));
                // Speakers on the left half of the image get the cyan colour and the rest get the
                // pink one.
                var isCyan = xRatio < 0.5;
                drawing.DrawEllipse(centerX, centerY, diameter, diameter, Color.FromArgb(alpha, isCyan ? (byte)72 : (byte)255, isCyan ? (byte)215 : (byte)105, 255), 4.5f);
            }
        }

        DrawJukeboxNotes(drawing, image, assets, unixNowMs);
    }

    private void DrawJukeboxNotes(
        CanvasDrawingSession drawing,
        Rect imageRect,
        WorldAssetCache assets,
        long unixNowMs)
    {
        if (!assets.TryGet(VoiceEffectPath(WorldVoiceEffectKind.Note), out var bitmap)) return;
        const double lifetimeSeconds = 2.0;
        const int maxConcurrentNotes = 16;
        const double lifetimeBeats = 2.0;
        double interval;
        double cursor;
        // With a usable beat clock at 60 BPM or more, two notes spawn per beat. At 120 BPM the
        // interval is 0.25 s and the cursor advances two units per beat.
        if (WorldBeatClock.TryBeatPosition(unixNowMs, out double beatPosition) && WorldBeatClock.Bpm >= 60f)
        {
            interval = 60.0 / WorldBeatClock.Bpm / 2.0;
            cursor = beatPosition * 2.0;
        }
        else
        {
            interval = 0.5;
            cursor = (unixNowMs / 1000.0) * JukeboxNotesPerSecondFallback;
        }
        // A non-finite cursor or non-positive interval draws no notes, rather than looping over
        // nonsense indices.
        if (!double.IsFinite(cursor) || interval <= 0) return;
        // Each note is identified by the whole number of cursor units since time zero, so a note
        // keeps its index, and its random lane and spin, from frame to frame.
        long newestIndex = (long)Math.Floor(cursor);
        // This many recent indices can still be alive. At 120 BPM, ceil(2 / 0.25) + 1 = 9. At 300
        // BPM the value 21 is capped at 16.
        long activeCount = (long)Math.Clamp(
            Math.Ceiling(lifetimeBeats / interval) + 1.0,
            1,
            maxConcurrentNotes);
        // Oldest first, so newer notes are drawn on top.
        for (long offset = activeCount - 1; offset >= 0; offset--)
        {
            long index = newestIndex - offset;
            if (index < 0) continue;
            // Age is the distance of the cursor past the note's index, times the interval. Notes
            // at 2.0 or older are no longer drawn.
            double age = (cursor - index) * interval;
            if (age < 0 || age >= lifetimeBeats) continue;
            DrawJukeboxNote(drawing, bitmap, imageRect, index, (float)age);
        }
    }

    private void DrawJukeboxNote(
        CanvasDrawingSession drawing,
        CanvasBitmap bitmap,
        Rect imageRect,
        long index,
        float age)
    {
        const float lifetime = 2f;
        const float buoyancy = 0.55f;
        const float fallCurvature = 0.375f;
        const float fadeInFraction = 0.12f;
        const float fadeOutFraction = 0.3f;
        const float minimumScale = 0.85f;
        const float scaleIn = 0.18f;
        const float maximumSpin = 1.4f;
        const float horizontalMargin = 0.25f;
        const float horizontalSpanRatio = 0.5f;
        const float baseDrift = 0.24f;
        const float drift = 0.2f;
        const float baseWidthRatio = 0.15f;
        const float originYRatio = 0.03f;
        const uint laneSeed = 1u;

        // Two independent values per index: one picks the lane, the other drives both the drift
        // speed and the spin.
        float laneRandom = JukeboxNoteRandom(index, (int)laneSeed);
        float spinRandom = JukeboxNoteRandom(index, 2);
        // Alternating by index parity sends consecutive notes to opposite sides.
        float direction = (index & 1L) == 0 ? 1 : -1;
        float imageWidth = (float)imageRect.Width;
        float imageHeight = (float)imageRect.Height;
        // The start point lies between 25% and 75% of the image width, just below the image top.
        float startX = (float)(imageRect.X + imageRect.Width * (horizontalMargin + laneRandom * horizontalSpanRatio));
        float startY = (float)(imageRect.Y + imageRect.Height * originYRatio);
        float x = startX + direction * imageWidth * (baseDrift + spinRandom * drift) * age;
        // The note rises, then falls back under the quadratic term. The peak comes at age 0.55 /
        // 0.75, about 0.73, roughly 0.2 image heights up. At age 2 it is 0.4 image heights below
        // its start.
        float y = startY
            - imageHeight * (buoyancy * age - fallCurvature * age * age);

        float fadeIn = age / lifetime;
        // The note fades in over the first 0.12 of age and is fully opaque until age 1.4. It then
        // fades linearly to 0 at age 2, so both branches give 1 at age 1.4.
        float opacity = fadeIn < 0.7f
            ? Math.Min(1f, age / fadeInFraction)
            : (1f - fadeIn) / fadeOutFraction;
        float baseSize = imageWidth * baseWidthRatio;
        float birth = Math.Min(1f, age / scaleIn);
        // The size grows from 85% to 100% of 15% of the image width during the first 0.18 of age.
        float size = baseSize * (minimumScale + birth * (1f - minimumScale));
        // Spin is in radians and grows with age. A spin value of 0 or 1 gives ±0.7 rad per unit of
        // age.
        float angle = (spinRandom - 0.5f) * maximumSpin * age;

        var previous = drawing.Transform;
        drawing.Transform = Matrix3x2.CreateRotation(angle)
            * Matrix3x2.CreateTranslation(x, y) * previous;
        drawing.DrawImage(
            bitmap,
            new Rect(-size / 2, -size / 2, size, size),
            bitmap.Bounds,
            Math.Clamp(opacity, 0f, 1f));
        drawing.Transform = previous;
    }

    private static float JukeboxNoteRandom(long index, int salt)
    {
        // Multiply, xor-shift and multiply again to spread nearby indices and salts into unrelated
        // bit patterns. Overflow is intended, hence unchecked.
        ulong value = unchecked((ulong)index * 6364136223846793005UL
            + (ulong)salt * 1442695040888963407UL);
        value = (value ^ (value >> 33)) * 0xff51afd7ed558ccdUL;
        value ^= value >> 29;
        // The top 24 bits divided by 2^24 give a float in [0, 1) with no rounding up to 1.
        return (float)(value >> 40) / 0x1000000u;
    }

    private void DrawPicture(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        WorldSceneModel model,
        WorldAssetCache assets,
        long unixNowMs)
    {
        // The size is floored at 1 so later divisions and the shape geometry never get a zero or
        // negative extent.
        var rect = new Rect(item.X, item.Y, Math.Max(1d, item.Width), Math.Max(1d, item.Height));
        var clip = PictureGeometry(
            drawing,
            item.ItemId,
            item.Shape,
            rect);
        // The pad, image and scratch cover all draw inside the item's shape.
        using (drawing.CreateLayer(1, clip))
        {
            drawing.FillGeometry(clip, ToColor(item.PadColor));

            var current = model.FindPictureImage(item);
            // The previous image is found by both owner item and object id, so an id from another
            // picture never matches.
            var previous = string.IsNullOrEmpty(item.PreviousImageId)
                ? null
                : model.Images.Find(image => image.OwnerItemId == item.ItemId && image.ObjectId == item.PreviousImageId);
            CanvasBitmap? currentBitmap = null;
            CanvasBitmap? previousBitmap = null;
            double progress = item.TransitionProgress(unixNowMs);
            // The size at which each image will appear, zoom included, is passed on before frames
            // are fetched. The previous image is only reported while a transition is still
            // running.
            if (current != null) NoteDisplaySize(assets, current.AssetKey, rect.Width * item.Zoom, rect.Height * item.Zoom);
            if (previous != null && progress < 1) NoteDisplaySize(assets, previous.AssetKey, rect.Width * item.PreviousZoom, rect.Height * item.PreviousZoom);
            bool hasCurrent = current != null && assets.TryGetFrame(current.AssetKey, unixNowMs, out currentBitmap);
            // The previous frame is also used when the current one is missing, so a picture whose
            // new image is still loading keeps showing the old one instead of a placeholder.
            bool hasPrevious = (progress < 1 || !hasCurrent) && previous != null && assets.TryGetFrame(previous.AssetKey, unixNowMs, out previousBitmap);
            if (hasCurrent && hasPrevious && progress < 1)
                DrawPictureTransition(drawing, item, rect, previousBitmap!, currentBitmap!, (float)WorldVisualTransitions.Ease(progress));
            else if (hasCurrent)
                DrawPictureContent(drawing, item, rect, currentBitmap!);
            else if (hasPrevious)
                DrawPictureContent(drawing, item, rect, previousBitmap!, item.PreviousZoom, item.PreviousPanX, item.PreviousPanY);
            else
                DrawPicturePlaceholder(drawing, rect, current);

            // The scratch cover goes on top of whatever content was chosen and stays inside the
            // shape.
            if (item.ScratchEnabled)
                DrawScratchCover(drawing, item, rect);
        }

        // The border is stroked after the clipping layer closes, so the outer half of the stroke
        // is not cut off by the shape. A fully transparent or zero-width border is skipped.
        if (item.BorderEnabled && item.BorderThickness > 0f && item.BorderColor.A != 0)
            drawing.DrawGeometry(clip, ToColor(item.BorderColor), item.BorderThickness);
    }

    private void DrawPictureContent(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap bitmap)
    {
        DrawPictureContent(drawing, item, rect, bitmap, item.Zoom, item.PanX, item.PanY);
    }

    private void DrawPictureContent(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap bitmap,
        double zoom,
        double panX,
        double panY)
    {
        // Sizes are floored at 1 to avoid dividing by zero for an empty bitmap.
        double bitmapWidth = Math.Max(1d, bitmap.Size.Width);
        double bitmapHeight = Math.Max(1d, bitmap.Size.Height);
        double width;
        double height;
        if (!item.KeepAspect)
        {
            width = rect.Width;
            height = rect.Height;
        }
        else
        {
            // Outside covers the frame and may crop; the other fits inside. For a 200x100 frame
            // and a 400x400 bitmap, Outside gives 200x200 and the other fit gives 100x100.
            double scale = item.Fit == WorldPictureFit.Outside
                ? Math.Max(rect.Width / bitmapWidth, rect.Height / bitmapHeight)
                : Math.Min(rect.Width / bitmapWidth, rect.Height / bitmapHeight);
            width = bitmapWidth * scale;
            height = bitmapHeight * scale;
        }
        width *= zoom;
        height *= zoom;
        // Panning only moves the image within its overflow, half the excess on each side. An image
        // smaller than the frame ignores pan and stays centred.
        double overflowX = Math.Max(0, width - rect.Width) / 2;
        double overflowY = Math.Max(0, height - rect.Height) / 2;
        // A pan of 1 moves an edge flush with the frame. A 200x200 image in a 0..100 high frame
        // with panY 1 has its centre at 0, spans -100..100, and shows its bottom edge.
        double x = rect.X + rect.Width / 2 - panX * overflowX;
        double y = rect.Y + rect.Height / 2 - panY * overflowY;
        drawing.DrawImage(bitmap, new Rect(x - width / 2, y - height / 2, width, height));
    }

    private void DrawPictureTransition(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap previous,
        CanvasBitmap current,
        float progress)
    {
        progress = Math.Clamp(progress, 0f, 1f);
        // The previous bitmap keeps its own zoom and pan while the current one uses the item's
        // present values, so the old view does not jump during the transition.
        WorldTransitionCompositor.Draw(drawing, item.ActiveTransition, rect, progress,
            d => DrawPictureContent(d, item, rect, previous, item.PreviousZoom, item.PreviousPanX, item.PreviousPanY),
            d => DrawPictureContent(d, item, rect, current));
    }

    private void DrawPictureOpacity(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap bitmap,
        float opacity,
        bool previousView)
    {
        // Nothing is drawn at zero opacity, which saves creating a layer.
        if (opacity <= 0f) return;
        using var layer = drawing.CreateLayer(Math.Clamp(opacity, 0f, 1f));
        if (previousView) DrawPictureContent(drawing, item, rect, bitmap, item.PreviousZoom, item.PreviousPanX, item.PreviousPanY);
        else DrawPictureContent(drawing, item, rect, bitmap);
    }

    private void DrawPictureWipe(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap current,
        float progress)
    {
        if (progress <= 0f) return;
        // Progress is the revealed fraction from the named edge, and any other value reveals from
        // the bottom. WipeFromRight at 0.25 shows the rightmost quarter.
        var clip = item.ActiveTransition switch
        {
            WorldVisualTransition.WipeFromLeft => new Rect(rect.X, rect.Y, rect.Width * progress, rect.Height),
            WorldVisualTransition.WipeFromRight => new Rect(rect.Right - rect.Width * progress, rect.Y, rect.Width * progress, rect.Height),
            WorldVisualTransition.WipeFromTop => new Rect(rect.X, rect.Y, rect.Width, rect.Height * progress),
            _ => new Rect(rect.X, rect.Bottom - rect.Height * progress, rect.Width, rect.Height * progress)
        };
        using var layer = drawing.CreateLayer(1, clip);
        DrawPictureContent(drawing, item, rect, current);
    }

    private void DrawPicturePush(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap previous,
        CanvasBitmap current,
        float progress)
    {
        float previousDx = 0;
        float previousDy = 0;
        float currentDx = 0;
        float currentDy = 0;
        // Both images move together by one frame extent: the previous one leaves while the current
        // one enters from the opposite side. PushLeft at progress 0 starts the current one a full
        // width to the right. Any other value pushes downward.
        switch (item.ActiveTransition)
        {
            case WorldVisualTransition.PushLeft:
                previousDx = (float)(-rect.Width * progress);
                currentDx = (float)(rect.Width * (1 - progress));
                break;
            case WorldVisualTransition.PushRight:
                previousDx = (float)(rect.Width * progress);
                currentDx = (float)(-rect.Width * (1 - progress));
                break;
            case WorldVisualTransition.PushUp:
                previousDy = (float)(-rect.Height * progress);
                currentDy = (float)(rect.Height * (1 - progress));
                break;
            default:
                previousDy = (float)(rect.Height * progress);
                currentDy = (float)(-rect.Height * (1 - progress));
                break;
        }
        DrawPictureTransformed(drawing, item, rect, previous, previousDx, previousDy, 1, 0, 1, true);
        DrawPictureTransformed(drawing, item, rect, current, currentDx, currentDy, 1, 0, 1, false);
    }

    private void DrawPictureTransformed(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap bitmap,
        float dx,
        float dy,
        float scale,
        float rotation,
        float opacity,
        bool previousView)
    {
        var previous = drawing.Transform;
        var anchor = new Vector2((float)(rect.X + rect.Width / 2), (float)(rect.Y + rect.Height / 2));
        // Scale and rotation are applied about the frame centre, then the image is offset by dx,
        // dy on top of the caller's transform.
        drawing.Transform =
            Matrix3x2.CreateTranslation(-anchor) *
            Matrix3x2.CreateScale(scale) *
            Matrix3x2.CreateRotation(rotation) *
            Matrix3x2.CreateTranslation(anchor + new Vector2(dx, dy)) * previous;
        // finally puts the transform back even if drawing throws, so later items are not left
        // shifted.
        try { DrawPictureOpacity(drawing, item, rect, bitmap, opacity, previousView); }
        finally { drawing.Transform = previous; }
    }

    private void DrawPictureIris(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap current,
        float progress)
    {
        if (progress <= 0f) return;
        // The radius reaches half the diagonal at full progress, so the circle then covers the
        // corners. A 300x400 frame ends at radius 250.
        float radius = (float)(Math.Sqrt(rect.Width * rect.Width + rect.Height * rect.Height) / 2 * progress);
        using var clip = CanvasGeometry.CreateEllipse(drawing,
            (float)(rect.X + rect.Width / 2),
            (float)(rect.Y + rect.Height / 2),
            radius,
            radius);
        using var layer = drawing.CreateLayer(1, clip);
        DrawPictureContent(drawing, item, rect, current);
    }

    private void DrawPictureDissolve(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap current,
        float progress)
    {
        const int columns = 8;
        const int rows = 6;
        const int cells = columns * rows;
        const int candidate = 11;
        const int multiplier = 17;
        const int modulo = cells;
        // Ceil reveals the first cell as soon as progress is above 0.
        int shown = Math.Clamp((int)Math.Ceiling(progress * cells), 0, cells);
        if (shown == 0) return;
        double cellWidth = rect.Width / columns;
        double cellHeight = rect.Height / rows;
        for (int index = 0; index < cells; index++)
        {
            // Because 17 and 48 share no factor, index * 17 + 11 mod 48 gives every cell a
            // distinct rank 0..47. Exactly `shown` cells are visible, in a scattered order: cell 0
            // has rank 11, cell 1 rank 28, cell 3 rank 14.
            bool visible = (index * multiplier + candidate) % modulo < shown;
            if (!visible) continue;
            int column = index % columns;
            int row = index / columns;
            // Cells are widened by half a pixel so neighbouring clips overlap and leave no seams.
            var cell = new Rect(
                rect.X + column * cellWidth,
                rect.Y + row * cellHeight,
                cellWidth + 0.5,
                cellHeight + 0.5);
            using var layer = drawing.CreateLayer(1, cell);
            DrawPictureContent(drawing, item, rect, current);
        }
    }

    private void DrawPictureFadeThroughColor(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap previous,
        CanvasBitmap current,
        float progress,
        Color color)
    {
        // The colour fills the frame first. The previous image fades out over the first half and
        // the current one fades in over the second, so at 0.5 only the colour shows. At 0.25 the
        // previous image has opacity 0.5.
        drawing.FillRectangle(rect, color);
        if (progress < 0.5f)
            DrawPictureOpacity(drawing, item, rect, previous, 1 - progress * 2, true);
        else
            DrawPictureOpacity(drawing, item, rect, current, (progress - 0.5f) * 2, false);
    }

    private void DrawPictureDiagonalWipe(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap current,
        float progress)
    {
        if (progress <= 0f) return;
        // At full progress the whole image is drawn without building a clip path.
        if (progress >= 1f)
        {
            DrawPictureContent(drawing, item, rect, current);
            return;
        }
        // In 0..1 frame coordinates the wipe front is the line u + v = diagonal, or (1 - u) + v
        // for the top-right start. Up to 1 the revealed area is a triangle at the corner; beyond 1
        // it is a pentagon whose front moves toward the opposite corner.
        float diagonal = progress * 2;
        float left = (float)rect.X;
        float top = (float)rect.Y;
        float width = (float)rect.Width;
        float height = (float)rect.Height;
        Vector2 Point(float u, float v) => new(left + u * width, top + v * height);
        using var path = new CanvasPathBuilder(drawing);
        // Any transition other than the top-left one uses the top-right branches.
        bool fromTopLeft = item.ActiveTransition == WorldVisualTransition.DiagonalWipeFromTopLeft;
        if (fromTopLeft && diagonal <= 1f)
        {
            path.BeginFigure(Point(0, 0));
            path.AddLine(Point(diagonal, 0));
            path.AddLine(Point(0, diagonal));
        }
        else if (fromTopLeft)
        {
            path.BeginFigure(Point(0, 0));
            path.AddLine(Point(1, 0));
            path.AddLine(Point(1, diagonal - 1));
            path.AddLine(Point(diagonal - 1, 1));
            path.AddLine(Point(0, 1));
        }
        else if (diagonal <= 1f)
        {
            path.BeginFigure(Point(1, 0));
            path.AddLine(Point(1, diagonal));
            path.AddLine(Point(1 - diagonal, 0));
        }
        else
        {
            path.BeginFigure(Point(0, 0));
            path.AddLine(Point(1, 0));
            path.AddLine(Point(1, 1));
            path.AddLine(Point(2 - diagonal, 1));
            path.AddLine(Point(0, diagonal - 1));
        }
        path.EndFigure(CanvasFigureLoop.Closed);
        using var clip = CanvasGeometry.CreatePath(path);
        using var layer = drawing.CreateLayer(1, clip);
        DrawPictureContent(drawing, item, rect, current);
    }

    private void DrawPictureSplit(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap current,
        float progress)
    {
        if (progress <= 0f) return;
        // The revealed band opens from the centre. SplitHorizontal on a 200-wide frame at 0.5
        // shows a 100-wide band starting 50 in; the other case opens a horizontal band vertically.
        var clip = item.ActiveTransition == WorldVisualTransition.SplitHorizontal
            ? (
                width: rect.Width * progress,
                height: rect.Height,
                x: rect.X + (rect.Width - rect.Width * progress) / 2,
                y: rect.Y)
            : (width: rect.Width, height: rect.Height * progress,
               x: rect.X, y: rect.Y + (rect.Height - rect.Height * progress) / 2);
        using var layer = drawing.CreateLayer(1, new Rect(clip.x, clip.y, clip.width, clip.height));
        DrawPictureContent(drawing, item, rect, current);
    }

    private void DrawPictureBlinds(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap current,
        float progress)
    {
        if (progress <= 0f) return;
        bool horizontal = item.ActiveTransition == WorldVisualTransition.BlindsHorizontal;
        // Horizontal blinds use 8 strips and vertical ones use 10. Each strip opens from its own
        // centre line and gets half a pixel of overlap against seams.
        int count = horizontal ? 8 : 10;
        for (int index = 0; index < count; index++)
        {
            Rect clip;
            if (horizontal)
            {
                double strip = rect.Height / count;
                double height = strip * progress;
                clip = new Rect(rect.X, rect.Y + index * strip + (strip - height) / 2, rect.Width, height + 0.5);
            }
            else
            {
                double strip = rect.Width / count;
                double width = strip * progress;
                clip = new Rect(rect.X + index * strip + (strip - width) / 2, rect.Y, width + 0.5, rect.Height);
            }
            using var layer = drawing.CreateLayer(1, clip);
            DrawPictureContent(drawing, item, rect, current);
        }
    }

    private void DrawPictureCheckerboard(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap current,
        float progress)
    {
        const int columns = 8;
        const int rows = 6;
        const float grow = 0.5f;
        double cellWidth = rect.Width / columns;
        double cellHeight = rect.Height / rows;
        for (int row = 0; row < rows; row++)
        for (int column = 0; column < columns; column++)
        {
            // Cells where row + column is even open during the first half and the others during
            // the second. At 0.25 even cells are half size and odd ones hidden; at 0.75 even cells
            // are full and odd ones half size.
            float delay = ((row + column) & 1) == 0 ? 0 : grow;
            float cell = Math.Clamp((progress - delay) * 2, 0, 1);
            if (cell <= 0f) continue;
            double width = cellWidth * cell;
            double height = cellHeight * cell;
            var clip = new Rect(
                rect.X + column * cellWidth + (cellWidth - width) / 2,
                rect.Y + row * cellHeight + (cellHeight - height) / 2,
                width + 0.5,
                height + 0.5);
            using var layer = drawing.CreateLayer(1, clip);
            DrawPictureContent(drawing, item, rect, current);
        }
    }
    private void DrawPictureFlipHorizontal(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect,
        CanvasBitmap previous,
        CanvasBitmap current,
        float progress)
    {
        // The horizontal squeeze follows |cos(progress * pi)|. It narrows to nothing at 0.5, where
        // the image switches from previous to current, and widens again. At 0.25 the scale is
        // about 0.71.
        float cosine = MathF.Cos(progress * MathF.PI);
        float scale = MathF.Abs(cosine);
        // Near the midpoint the image would be a sliver, so nothing is drawn.
        if (scale < 0.01f) return;
        bool showPrevious = progress < 0.5f;
        var bitmap = showPrevious ? previous : current;
        var matrix = drawing.Transform;
        var anchor = new Vector2((float)(rect.X + rect.Width / 2), (float)(rect.Y + rect.Height / 2));
        drawing.Transform =
            Matrix3x2.CreateTranslation(-anchor) *
            Matrix3x2.CreateScale(scale, 1) *
            Matrix3x2.CreateTranslation(anchor) * matrix;
        try
        {
            if (showPrevious)
                DrawPictureContent(drawing, item, rect, bitmap, item.PreviousZoom, item.PreviousPanX, item.PreviousPanY);
            else
                DrawPictureContent(drawing, item, rect, bitmap);
        }
        finally
        {
            drawing.Transform = matrix;
        }
    }

    private void DrawPicturePlaceholder(
        CanvasDrawingSession drawing,
        Rect rect,
        WorldImageState? pending)
    {
        // Three messages: none assigned, load failed, still loading.
        string text = pending == null ? "画像をドロップすると入ります"
            : pending.LoadFailed ? "画像を取得できません" : "画像を取得中";
        // The font is 9% of the frame height, kept between 12 and 28, and then fitted to a single
        // line inside the frame.
        float preferredSize = (float)Math.Clamp(rect.Height * 0.09, 12, 28);
        var layout = GetFittedSingleLineTextLayout(drawing, new TextLayoutKey("picture-placeholder", text, 0), text, rect, AppFonts.FamilyOf(FontRole.WorldText), preferredSize, WorldItemFontWeight.Regular, WorldItemFontStyle.Normal);
        drawing.DrawTextLayout(layout, (float)rect.X, (float)rect.Y, Color.FromArgb(176, 232, 236, 244));
    }

    private void DrawScratchCover(
        CanvasDrawingSession drawing,
        WorldPictureItemState item,
        Rect rect)
    {
        const int scratchDetail = 44;
        Color cover = ToColor(item.ScratchColor);
        // Scratched is a 44x44 row-major grid where true means that cell has been scratched away.
        // With no grid, the whole frame is covered.
        var scratched = item.Scratched;
        if (scratched == null)
        {
            drawing.FillRectangle(rect, cover);
            return;
        }
        float cellWidth = (float)(rect.Width / scratchDetail);
        float cellHeight = (float)(rect.Height / scratchDetail);
        for (int y = 0; y < scratchDetail; y++)
        {
            int run = -1;
            // The extra pass at x == 44 counts as uncovered, so a run touching the right edge is
            // still drawn. Covered cells in a row merge into one rectangle: cells 3..7 covered
            // with cell 8 scratched give one rectangle five cells wide starting at cell 3.
            for (int x = 0; x <= scratchDetail; x++)
            {
                bool covered = x < scratchDetail
                    && !scratched[y * scratchDetail + x];
                if (covered)
                {
                    run = run < 0 ? x : run;
                    continue;
                }
                if (run >= 0)
                {
                    // The half-pixel overlap hides seams between adjacent rows and runs.
                    drawing.FillRectangle(new Rect(rect.X + run * cellWidth, rect.Y + y * cellHeight,
                        (x - run) * cellWidth + 0.5, cellHeight + 0.5), cover);
                    run = -1;
                }
            }
        }
    }
}

/*
 * Draws individual world items onto a Win2D drawing session: outlined text, counters, item
 * borders, a block-breaking game board, dice and coins, and avatars with name labels. Time comes
 * in as a unix-millisecond value, so animations are pure functions of state plus that instant.
 * Text is sized by binary search over font sizes, measured on wide, unwrapped layouts. Cached
 * layouts are fetched by a TextLayoutKey built from a role string and the item or user id. Dice
 * and avatars replace the session transform for motion or deformation and restore the previous
 * transform before returning or before the nameplate is drawn.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Composition;
using System.Numerics;
using Windows.Graphics.DirectX;
using Windows.UI.Composition;
using Windows.UI;
namespace PribeZa;

internal sealed partial class WorldSceneRenderer : IDisposable {
    /// <summary>
    /// Strokes the layout's glyph geometry in the item's outline colour first, then fills the text
    /// on top, so the fill covers the inner half of the stroke. The outline is drawn only when it
    /// is enabled, has positive thickness and has a non-zero alpha. A non-null outlineThickness
    /// overrides the item's thickness.
    /// </summary>
    private void DrawFontTextLayout(
        CanvasDrawingSession drawing,
        CanvasTextLayout layout,
        float x,
        float y,
        Windows.UI.Color color,
        WorldFontItemState item,
        float? outlineThickness = null) {
        if (item.OutlineEnabled && item.OutlineThickness > 0f) {
            Windows.UI.Color outline = ToColor(item.OutlineColor);
            if (outline.A > 0) {
                byte alpha = outline.A;
                // Fades the outline along with the text when the passed colour is more transparent
                // than the item's own text colour. For example, outline alpha 200, item alpha 255
                // and passed alpha 128 give 200*128/255 ≈ 100. An item alpha of 0 skips the
                // scaling, which avoids a division by zero.
                if (item.TextColor.A > 0 && color.A < item.TextColor.A) {
                    alpha = (byte)Math.Clamp(
                        (int)Math.Round(alpha * color.A / (double)item.TextColor.A),
                        0,
                        255);
                }
                outline = Windows.UI.Color.FromArgb(
                    alpha,
                    outline.R,
                    outline.G,
                    outline.B);
                drawing.DrawGeometry(
                    GetTextGeometry(layout),
                    x,
                    y,
                    outline,
                    outlineThickness ?? item.OutlineThickness);
            }
        }
        drawing.DrawTextLayout(
            layout,
            x,
            y,
            color);
    }
    /// <summary>
    /// Returns the layout y that puts the drawn ink at the top, bottom or middle of bounds.
    /// Subtracting drawn.Y cancels the ink's offset from the layout origin. Any alignment other
    /// than Top or Bottom centres. Example: bounds top 100 and height 50, ink height 20 at Y 5,
    /// centred gives 100+15−5 = 110.
    /// </summary>
    private static double VerticalTextOrigin(Windows.Foundation.Rect bounds, Windows.Foundation.Rect drawn, WorldItemTextVerticalAlignment alignment) => (alignment switch {
        WorldItemTextVerticalAlignment.Top => bounds.Top,
        WorldItemTextVerticalAlignment.Bottom => bounds.Bottom - drawn.Height,
        _ => bounds.Top + (bounds.Height - drawn.Height) / 2
    }) - drawn.Y;
    /// <summary>
    /// Fills a rounded background, then fits the count, formatted in the current culture, onto one
    /// line. The text box is inset 14 px horizontally and 8 px vertically, with each side at least
    /// 1. The starting font size is 54% of the outer height, clamped to 24–150, so a height of 100
    /// starts at 54.
    /// </summary>
    private void DrawCounter(CanvasDrawingSession drawing, WorldCounterItemState counter) {
        var outer = new Windows.Foundation.Rect(counter.X, counter.Y, counter.Width, counter.Height);
        drawing.FillRoundedRectangle(outer, 18, 18, ToColor(counter.BackgroundColor));
        var inner = new Windows.Foundation.Rect(outer.X + 14, outer.Y + 8, Math.Max(1, outer.Width - 28), Math.Max(1, outer.Height - 16));
        var layout = GetFittedSingleLineTextLayout(drawing, new TextLayoutKey("counter", counter.ItemId, 0), counter.Count.ToString(System.Globalization.CultureInfo.CurrentCulture), inner, counter.FontFamily, (float)Math.Clamp(outer.Height * 0.54, 24.0, 150.0), counter.FontWeight, counter.FontStyle);
        DrawFontTextLayout(drawing, layout, (float)inner.X, (float)inner.Y, ToColor(counter.TextColor), counter);
    }
    /// <summary>
    /// Draws nothing unless the border is enabled, has positive thickness and has a visible colour.
    /// The corner radius is 8% of the shorter side, clamped to 4–20, so a 120×80 item gets 6.4.
    /// </summary>
    private static void DrawItemBorder(CanvasDrawingSession drawing, WorldItemState item) {
        if (!item.BorderEnabled || item.BorderThickness <= 0 || item.BorderColor.A == 0) return;
        var bounds = new Windows.Foundation.Rect(item.X, item.Y, Math.Max(1, item.Width), Math.Max(1, item.Height));
        float radius = (float)Math.Clamp(Math.Min(bounds.Width, bounds.Height) * 0.08, 4, 20);
        drawing.DrawRoundedRectangle(bounds, radius, radius, ToColor(item.BorderColor), item.BorderThickness);
    }
    /// <summary>
    /// Draws the board frame, the score line, the unbroken blocks and the recently updated paddles,
    /// then either the balls (while running) or a status panel. Paddle and ball coordinates are
    /// fractions of the board size, scaled here into pixels.
    /// </summary>
    private void DrawBreakout(CanvasDrawingSession drawing, WorldBreakoutItemState game, long unixNowMs) {
        var bounds = new Windows.Foundation.Rect(game.X, game.Y, game.Width, game.Height);
        float radius = (float)Math.Clamp(Math.Min(bounds.Width, bounds.Height) * 0.025, 8, 24);
        drawing.FillRoundedRectangle(bounds, radius, radius, Windows.UI.Color.FromArgb(236, 9, 18, 37));
        drawing.DrawRoundedRectangle(bounds, radius, radius, Windows.UI.Color.FromArgb(255, 72, 215, 255), 3);
        var scoreBounds = new Windows.Foundation.Rect(bounds.X + bounds.Width * 0.035, bounds.Y + bounds.Height * 0.012, bounds.Width * 0.45, bounds.Height * 0.09);
        // The ball figure shown is the number of balls currently in play. The layout is keyed per
        // item, so each board reuses its own cached score layout.
        var scoreLayout = GetWrappedTextLayout(drawing, new TextLayoutKey("breakout-score", game.ItemId, 0), string.Format(System.Globalization.CultureInfo.CurrentCulture, "SCORE  {0:N0}    BALL  {1:N0}", game.Score, game.Balls.Count), scoreBounds, "Segoe UI", (float)Math.Clamp(bounds.Height * 0.055, 16, 42), WorldItemFontWeight.Bold, WorldItemFontStyle.Normal, CanvasWordWrapping.NoWrap, CanvasHorizontalAlignment.Left, CanvasVerticalAlignment.Bottom);
        drawing.DrawTextLayout(scoreLayout, (float)scoreBounds.X, (float)scoreBounds.Y, Windows.UI.Color.FromArgb(255, 245, 251, 255));
        double gap = Math.Clamp(bounds.Width * 0.0035, 2, 6);
        double gridWidth = bounds.Width;
        // The grid spans the full width, and the block band covers 15%–50% of the height, split
        // evenly among rows. Example: an 800×600 board with 10 columns and 5 rows gives 80×42
        // cells and a gap of clamp(2.8, 2, 6) = 2.8.
        double cellWidth = gridWidth / game.Columns;
        double blockTop = bounds.Height * 0.15;
        double cellHeight = bounds.Height * 0.35 / game.Rows;
        for (int row = 0; row < game.Rows; row++)
            for (int column = 0; column < game.Columns; column++) {
                // Row-major index, used consistently for the broken-state check, the colour and
                // the special-block flag.
                int index = row * game.Columns + column;
                if (game.IsBlockBroken(index)) continue;
                var color = BreakoutBlockColor(game.Seed, index);
                bool special = game.IsSpecialBlock(index);
                if (special) {
                    // Special blocks pulse toward white on a 3-second cycle, with phase =
                    // (1−cos)/2. At 0 ms the phase is 0, at 750 ms it is 0.5, at 1500 ms it is
                    // fully white, and it returns to 0 at 3000 ms.
                    double hue = unixNowMs % 3000 / 3000.0;
                    float phase = (float)((1 - Math.Cos(hue * Math.PI * 2)) * 0.5);
                    color = BlendColor(color, Windows.UI.Color.FromArgb(255, 255, 255, 255), phase);
                }
                // Half the gap is taken from each side of a cell, and each block keeps at least a
                // 2 px width and height.
                var block = new Windows.Foundation.Rect(bounds.X + column * cellWidth + gap / 2, bounds.Y + blockTop + row * cellHeight + gap / 2, Math.Max(2, cellWidth - gap), Math.Max(2, cellHeight - gap));
                drawing.FillRoundedRectangle(block, 4, 4, color);
                drawing.DrawRoundedRectangle(block, 4, 4, Windows.UI.Color.FromArgb(154, 255, 255, 255), 1.5f);
                if (special) {
                    // The inner ring that marks a special block is inset by 18% of the block's
                    // shorter side, clamped to 2–8 px.
                    double inset = Math.Clamp(Math.Min(block.Width, block.Height) * 0.18, 2, 8);
                    var innerRing = new Windows.Foundation.Rect(block.X + inset, block.Y + inset, Math.Max(1, block.Width - inset * 2), Math.Max(1, block.Height - inset * 2));
                    drawing.DrawRoundedRectangle(innerRing, 3, 3, Windows.UI.Color.FromArgb(216, 255, 255, 255), 1.5f);
                }
            }
        foreach (var pair in game.Paddles) {
            var paddle = pair.Value;
            // A paddle is skipped if it is inactive or has had no update within 1200 ms of the
            // draw time, so paddles of players who stopped sending updates disappear.
            if (!paddle.IsActive || unixNowMs - paddle.UpdatedAtUnixMs > 1200) continue;
            double width = bounds.Width * 0.17;
            double height = Math.Clamp(bounds.Height * 0.028, 8, 24);
            // The paddle's X and Y give its centre; its width is 17% of the board width and its
            // height is clamped to 8–24 px.
            var block = new Windows.Foundation.Rect(bounds.X + bounds.Width * paddle.X - width / 2, bounds.Y + bounds.Height * paddle.Y - height / 2, width, height);
            // The colour is derived from the dictionary key, so a given key keeps the same paddle
            // colour across frames.
            var color = BreakoutPaddleColor(pair.Key);
            drawing.FillRoundedRectangle(block, (float)(height / 2), (float)(height / 2), color);
            drawing.DrawRoundedRectangle(block, (float)(height / 2), (float)(height / 2), Windows.UI.Color.FromArgb(216, 255, 255, 255), 2);
        }
        if (game.IsRunning) {
            float ballRadius = (float)Math.Clamp(Math.Min(bounds.Width, bounds.Height) * 0.014, 7, 18);
            foreach (var ball in game.Balls) {
                float x = (float)(bounds.X + bounds.Width * ball.X);
                float y = (float)(bounds.Y + bounds.Height * ball.Y);
                // A translucent dark copy offset by (3, 5) is drawn first as the ball's shadow.
                drawing.FillEllipse(x + 3, y + 5, ballRadius, ballRadius, Windows.UI.Color.FromArgb(112, 0, 0, 0));
                drawing.FillEllipse(x, y, ballRadius, ballRadius, Windows.UI.Color.FromArgb(255, 255, 244, 147));
                drawing.DrawEllipse(x, y, ballRadius, ballRadius, Windows.UI.Color.FromArgb(255, 255, 255, 255), 2);
            }
        } else {
            // Completion takes priority over game over, and any other stopped state shows the
            // waiting title. Completed games report CompletionTimeMs, while game over reports the
            // span between the start and end timestamps.
            string title, subtitle;
            if (game.IsCompleted) {
                title = "CLEAR!";
                subtitle = string.Format(System.Globalization.CultureInfo.CurrentCulture, "破壊ブロック数  {0:N0}    完了時間  {1}", game.Score, FormatBreakoutTime(game.CompletionTimeMs));
            } else if (game.IsGameOver) {
                title = "GAME OVER";
                subtitle = string.Format(System.Globalization.CultureInfo.CurrentCulture, "破壊ブロック数  {0:N0}    プレイ時間  {1}", game.Score, FormatBreakoutTime(game.CompletedAtUnixMs - game.StartedAtUnixMs));
            } else {
                title = "協力型ブロック崩し";
                subtitle = "開始待ち";
            }
            // The message panel is horizontally centred (14% margins) and covers 57%–82% of the
            // board height.
            var message = new Windows.Foundation.Rect(bounds.X + bounds.Width * 0.14, bounds.Y + bounds.Height * 0.57, bounds.Width * 0.72, bounds.Height * 0.25);
            drawing.FillRoundedRectangle(message, 18, 18, Windows.UI.Color.FromArgb(216, 2, 7, 18));
            var titleBounds = new Windows.Foundation.Rect(message.X, message.Y + message.Height * 0.05, message.Width, message.Height * 0.55);
            var titleLayout = GetFittedSingleLineTextLayout(drawing, new TextLayoutKey("breakout-title", game.ItemId, 0), title, titleBounds, "Segoe UI", (float)Math.Clamp(bounds.Height * 0.075, 20, 58), WorldItemFontWeight.Bold, WorldItemFontStyle.Normal);
            drawing.DrawTextLayout(titleLayout, (float)titleBounds.X, (float)titleBounds.Y, Windows.UI.Color.FromArgb(255, 115, 227, 255));
            var subtitleBounds = new Windows.Foundation.Rect(message.X + 8, message.Y + message.Height * 0.58, message.Width - 16, message.Height * 0.30);
            var subtitleLayout = GetFittedSingleLineTextLayout(drawing, new TextLayoutKey("breakout-subtitle", game.ItemId, 0), subtitle, subtitleBounds, "Segoe UI", (float)Math.Clamp(bounds.Height * 0.035, 13, 28), WorldItemFontWeight.Regular, WorldItemFontStyle.Normal);
            drawing.DrawTextLayout(subtitleLayout, (float)subtitleBounds.X, (float)subtitleBounds.Y, Windows.UI.Color.FromArgb(255, 255, 255, 255));
        }
    }
    /// <summary>
    /// Picks one of seven palette colours by hashing the seed with the index. PositiveHash is
    /// non-negative, so the modulo always gives a valid palette index, and the same seed and index
    /// always give the same colour.
    /// </summary>
    private static Windows.UI.Color BreakoutBlockColor(int seed, int index) {
        Windows.UI.Color[] palette = [Windows.UI.Color.FromArgb(255, 255, 90, 122), Windows.UI.Color.FromArgb(255, 255, 169, 61), Windows.UI.Color.FromArgb(255, 255, 226, 86), Windows.UI.Color.FromArgb(255, 85, 218, 140), Windows.UI.Color.FromArgb(255, 70, 199, 255), Windows.UI.Color.FromArgb(255, 145, 120, 255), Windows.UI.Color.FromArgb(255, 228, 108, 255)];
        return palette[PositiveHash(seed, index) % palette.Length];
    }
    private static Windows.UI.Color BreakoutPaddleColor(string userId) {
        // Ordinal string hash codes are randomised per process in .NET, so a user's paddle colour
        // is stable within a run but may differ between runs. Masking with 0x7FFF gives an index
        // in the range 0–32767.
        int hash = StringComparer.Ordinal.GetHashCode(userId);
        return BreakoutBlockColor(hash, hash & 0x7FFF);
    }
    /// <summary>
    /// Truncates to whole seconds, clamps negative values to 0 and formats as mm:ss without
    /// wrapping the minutes. For example, 3,725,400 ms becomes 3725 s, shown as "62:05".
    /// </summary>
    private static string FormatBreakoutTime(long milliseconds) {
        long total = Math.Max(0, milliseconds / 1000);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:00}:{1:00}", total / 60, total % 60);
    }
    /// <summary>
    /// Parameters for the one-second roll animation: the number of face changes, the number of
    /// bounce humps, the hump height as a fraction of the die height, the wobble amplitude and
    /// cycles, and the number of full spins.
    /// </summary>
    private readonly record struct DiceMotion(int FaceFrames, int Bounces, float BounceHeight, float WobbleDegrees, int WobbleCycles, int SpinTurns);
    /// <summary>
    /// Any side count not listed, including 6 and coins, takes the default entry. The 10-, 12- and
    /// 20-sided shapes spin instead of wobbling.
    /// </summary>
    private static DiceMotion DiceMotionOf(int sides) => sides switch {
        4 => new DiceMotion(FaceFrames: 12, Bounces: 3, BounceHeight: 0.7f, WobbleDegrees: 20, WobbleCycles: 4, SpinTurns: 0),
        8 => new DiceMotion(FaceFrames: 20, Bounces: 5, BounceHeight: 0.6f, WobbleDegrees: 30, WobbleCycles: 7, SpinTurns: 0),
        10 or 12 => new DiceMotion(FaceFrames: 24, Bounces: 6, BounceHeight: 0.48f, WobbleDegrees: 0, WobbleCycles: 0, SpinTurns: 1),
        20 => new DiceMotion(FaceFrames: 28, Bounces: 6, BounceHeight: 0.4f, WobbleDegrees: 0, WobbleCycles: 0, SpinTurns: 2),
        _ => new DiceMotion(FaceFrames: 22, Bounces: 5, BounceHeight: 0.6f, WobbleDegrees: 28, WobbleCycles: 7, SpinTurns: 0),
    };
    private readonly record struct DiceFaceLayout(float CenterX, float CenterY, float FontSize);
    /// <summary>
    /// Gives where the number sits on a die body image, as a fraction of the die rectangle, and the
    /// font size as a fraction of its shorter side. The default entry covers 20 sides and any other
    /// count.
    /// </summary>
    private static DiceFaceLayout DiceFaceLayoutOf(int sides) => sides switch {
        4 => new DiceFaceLayout(CenterX: 0.5F, CenterY: 0.62F, FontSize: 0.22F),
        8 => new DiceFaceLayout(CenterX: 0.5F, CenterY: 0.42F, FontSize: 0.17F),
        10 => new DiceFaceLayout(CenterX: 0.5F, CenterY: 0.47F, FontSize: 0.17F),
        12 => new DiceFaceLayout(CenterX: 0.5F, CenterY: 0.49F, FontSize: 0.18F),
        _ => new DiceFaceLayout(CenterX: 0.5F, CenterY: 0.565F, FontSize: 0.15F),
    };
    /// <summary>
    /// A prepared dice surface, when available, is drawn as-is. Otherwise progress runs from 0 to 1
    /// over the first second after RollStartedUnixMs, and IsRolling decides whether the animated
    /// path is used at all.
    /// </summary>
    private void DrawDice(CanvasDrawingSession drawing, WorldDiceItemState dice, WorldAssetCache assets, long unixNowMs) {
        if (TryGetDiceSurface(dice, out var surface, out var diceDestination)) {
            drawing.DrawImage(surface, diceDestination);
            return;
        }
        int sides = dice.Sides;
        var motion = DiceMotionOf(sides);
        float progress = Math.Clamp((unixNowMs - dice.RollStartedUnixMs) / 1000f, 0, 1);
        bool animatingNow = dice.IsRolling(unixNowMs);
        // While rolling, the face changes FaceFrames times per second. For example, the default 22
        // frames at progress 0.5 gives frame 11, and the face is then 1 + hash % sides, always in
        // 1..sides. When not rolling, the face is DisplayFace and frame is unused.
        int frame = animatingNow ? Math.Max(0, (int)(progress * motion.FaceFrames)) : 99;
        int face = animatingNow ? 1 + PositiveHash(dice.RollSeed, frame) % sides : dice.DisplayFace;
        // The bounce is |sin| with Bounces humps, decaying linearly to 0. Example: height 100,
        // BounceHeight 0.6, progress 0.1 with 5 bounces gives sin(π/2)·0.9·100·0.6 = 54 px upward.
        float bounce = animatingNow ? MathF.Abs(MathF.Sin(progress * MathF.PI * motion.Bounces)) * (1 - progress) * (float)dice.Height * motion.BounceHeight : 0;
        float rotation = 0;
        if (animatingNow) {
            // The wobble decays to zero by the end. The spin uses a cubic ease-out reaching
            // 360·SpinTurns at progress 1, a whole number of turns, so the die finishes upright.
            rotation = MathF.Sin(progress * MathF.PI * motion.WobbleCycles) * (1 - progress) * motion.WobbleDegrees;
            float easeOut = 1 - MathF.Pow(1 - progress, 3);
            rotation += 360f * motion.SpinTurns * easeOut;
        }
        // The scale pulses between 0.92 and 1.02 in step with the bounce humps.
        float scale = animatingNow ? 0.92f + MathF.Abs(MathF.Sin(progress * MathF.PI * motion.Bounces)) * 0.1f : 1;
        float centerX = (float)(dice.X + dice.Width / 2);
        float centerY = (float)(dice.Y + dice.Height / 2 - bounce);
        var previous = drawing.Transform;
        // Scales and rotates about the origin, then moves the origin to the die centre, then
        // applies the existing transform. This is why the local rectangle below is centred on (0,
        // 0). The previous transform is restored at the end of the method.
        drawing.Transform = Matrix3x2.CreateScale(scale) * Matrix3x2.CreateRotation(rotation * MathF.PI / 180) * Matrix3x2.CreateTranslation(centerX, centerY) * previous;
        var local = new Windows.Foundation.Rect(-dice.Width / 2, -dice.Height / 2, dice.Width, dice.Height);
        // Coins are always drawn as shapes; six-sided dice use a per-face image; other dice draw a
        // body image with the number overlaid.
        if (dice.IsCoin) {
            DrawCoinFallback(drawing, local, face);
        } else if (sides == 6) {
            // If a face image is missing, the fallback is drawn without a number, showing only the
            // asset placeholder.
            if (assets.TryGet(DiceAssetPath(face), out var image))
                drawing.DrawImage(image, local);
            else
                DrawDiceFallback(drawing, local, WorldItemAssets.StateForImages(WorldItemKind.Dice), null);
        } else {
            if (assets.TryGet(DiceBodyAssetPath(sides), out var body)) {
                drawing.DrawImage(body, local);
                DrawDiceNumber(drawing, local, DiceFaceLayoutOf(sides), face);
            } else {
                DrawDiceFallback(drawing, local, WorldItemAssets.StateForImages(WorldAssetIds.DiceImages(sides)), face);
            }
        }
        drawing.Transform = previous;
    }
    /// <summary>
    /// Centres a box three font sizes wide and two tall on the layout point and draws the face
    /// number in it. The face is clamped into the DiceNumberTexts range, and nothing is drawn below
    /// a 1 px font.
    /// </summary>
    private void DrawDiceNumber(CanvasDrawingSession drawing, Windows.Foundation.Rect local, DiceFaceLayout layout, int face) {
        float fontSize = (float)Math.Min(local.Width, local.Height) * layout.FontSize;
        if (fontSize < 1f) return;
        var format = SharedItemTextFormat("Segoe UI", fontSize, WorldItemFontWeight.Bold);
        format.WordWrapping = CanvasWordWrapping.NoWrap;
        double centerX = local.X + local.Width * layout.CenterX;
        double centerY = local.Y + local.Height * layout.CenterY;
        var destination = new Windows.Foundation.Rect(centerX - fontSize * 1.5, centerY - fontSize, fontSize * 3f, fontSize * 2f);
        drawing.DrawText(DiceNumberTexts[Math.Clamp(face, 0, DiceNumberTexts.Length - 1)], destination, DiceNumberColor, format);
    }
    /// <summary>
    /// Draws a disc at 92% of the half shorter side, a ring at 86% of that radius with a stroke of
    /// at least 1 px, and the coin face name at 90% of the radius.
    /// </summary>
    private void DrawCoinFallback(CanvasDrawingSession drawing, Windows.Foundation.Rect local, int face) {
        float radius = (float)Math.Min(local.Width, local.Height) / 2f * 0.92f;
        var center = new Vector2((float)(local.X + local.Width / 2), (float)(local.Y + local.Height / 2));
        drawing.FillCircle(center, radius, CoinFaceColor);
        drawing.DrawCircle(center, radius * 0.86f, DiceNumberColor, Math.Max(1f, radius * 0.04f));
        float fontSize = radius * 0.9f;
        if (fontSize < 1f) return;
        var format = SharedItemTextFormat("Segoe UI", fontSize, WorldItemFontWeight.Bold);
        format.WordWrapping = CanvasWordWrapping.NoWrap;
        var destination = new Windows.Foundation.Rect(center.X - fontSize * 1.5, center.Y - fontSize, fontSize * 3f, fontSize * 2f);
        drawing.DrawText(WorldDiceItemState.CoinFaceName(face), destination, DiceNumberColor, format);
    }
    /// <summary>
    /// Draws a rounded card whose corner radius is 15% of the width, capped at 42. With no face,
    /// the asset placeholder fills the card. With a face, a large number goes in the upper area and
    /// a placeholder strip sits near the bottom: 84% wide, 28% tall and 5% above the bottom edge.
    /// </summary>
    private void DrawDiceFallback(CanvasDrawingSession drawing, Windows.Foundation.Rect local, WorldAssetState state, int? face) {
        float radius = (float)Math.Min(42, local.Width * 0.15);
        drawing.FillRoundedRectangle(local, radius, radius, Windows.UI.Color.FromArgb(255, 247, 248, 251));
        drawing.DrawRoundedRectangle(local, radius, radius, Windows.UI.Color.FromArgb(255, 168, 173, 184), 3);
        int? pip = face;
        if (pip is not int value) {
            DrawAssetPlaceholder(drawing, local, state);
            return;
        }
        DrawDiceNumber(drawing, local, new DiceFaceLayout(0.5F, 0.42F, 0.36F), value);
        double iconSize = local.Height * 0.28;
        DrawAssetPlaceholder(drawing, new Windows.Foundation.Rect(local.X + local.Width * 0.08, local.Bottom - iconSize - local.Height * 0.05, local.Width * 0.84, iconSize), state);
    }
    /// <summary>
    /// Mixes the seed and frame with repeated xor-shift and multiply steps on a uint, then clears
    /// the sign bit. The result is in 0..int.MaxValue, ready for modulo, and the same inputs always
    /// give the same value.
    /// </summary>
    private static int PositiveHash(int seed, int frame) {
        uint value = (uint)(seed + frame * 73244475);
        value = ((value >> 16) ^ value) * 73244475;
        value = ((value >> 16) ^ value) * 73244475;
        return (int)((value >> 16) ^ value) & int.MaxValue;
    }
    /// <summary>
    /// Binary-searches eight steps between min(2, desired) and desired for the largest size whose
    /// drawn ink fits within bounds less 2 px in each dimension. The measuring layout box is very
    /// large, so nothing is clipped. fitted reports whether any tried size fit, and the result is
    /// never below 2. The search approaches but never tests desiredSize itself.
    /// </summary>
    private float FitSingleLineFontSize(CanvasDrawingSession drawing, string value, Windows.Foundation.Rect bounds, string resolvedFontSpec, float desiredSize, WorldItemFontWeight weight, WorldItemFontStyle style, out bool fitted) {
        float low = Math.Min(2, desiredSize), high = desiredSize;
        fitted = false;
        for (int i = 0; i < 8; i++) {
            float size = (low + high) / 2;
            var format = SharedTextFormat(resolvedFontSpec, size, weight, style);
            format.WordWrapping = CanvasWordWrapping.NoWrap;
            var drawn = Retire(new CanvasTextLayout(drawing, value, format, 100000, 10000)).DrawBounds;
            if (drawn.Width <= bounds.Width - 2 && drawn.Height <= bounds.Height - 2) { low = size; fitted = true; }
            else high = size;
        }
        return Math.Max(2, low);
    }
    // 1行テキストの「高さ」だけで合わせる。
    private float FitSingleLineHeightOnly(CanvasDrawingSession drawing, string value, Windows.Foundation.Rect bounds, string resolvedFontSpec, float desiredSize, WorldItemFontWeight weight, WorldItemFontStyle style) {
        // Uses the same eight-step search but compares only the ink height, so the width may
        // overflow bounds. It does not report whether any size fitted.
        float low = Math.Min(2, desiredSize), high = desiredSize;
        for (int i = 0; i < 8; i++) {
            float size = (low + high) / 2;
            var format = SharedTextFormat(resolvedFontSpec, size, weight, style);
            format.WordWrapping = CanvasWordWrapping.NoWrap;
            var measured = Retire(new CanvasTextLayout(drawing, value, format, 100000, 10000));
            if (measured.DrawBounds.Height <= bounds.Height - 2) low = size; else high = size;
        }
        return Math.Max(2, low);
    }
    /// <summary>
    /// Resolves the item font and weight to a Win2D family name before fetching the text format.
    /// </summary>
    private CanvasTextFormat SharedItemTextFormat(string font, float size, WorldItemFontWeight weight = WorldItemFontWeight.Regular, WorldItemFontStyle style = WorldItemFontStyle.Normal) => SharedTextFormat(ResolveItemFontFamily(font, weight), size, weight, style);
    private static string ResolveItemFontFamily(string font, WorldItemFontWeight weight) {
        // SemiBold maps to 600 and Bold to 700; every other weight falls back to 400.
        int windowsWeight = weight switch {
            WorldItemFontWeight.SemiBold => 600,
            WorldItemFontWeight.Bold => 700,
            _ => 400
        };
        return AppFonts.Win2DFamilyOf(font, windowsWeight);
    }
    internal static string DiceAssetPath(int face) => WorldItemAssets.PathOf(WorldAssetIds.Dice(face));
    internal static string DiceBodyAssetPath(int sides) => WorldItemAssets.PathOf(WorldAssetIds.DiceBody(sides));
    /// <summary>
    /// Maps every dice image id to its path and drops empty paths.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<string> DiceAssetPaths => WorldAssetIds.AllDiceImages.Select(WorldItemAssets.PathOf).Where(path => path.Length > 0);
    internal static string CheersAssetPath => WorldItemAssets.PathOf("item.cheers.mugs");
    internal static string JukeboxAssetPath => WorldItemAssets.PathOf("item.jukebox.body");
    internal static string BuzzerAssetPath(bool pressed) => WorldItemAssets.PathOf(pressed ? "item.buzzer.down" : "item.buzzer.up");
    /// <summary>
    /// Collects the four fixed extra-game asset paths, both buzzer states included, dropping empty
    /// ones.
    /// </summary>
    internal static IEnumerable<string> ExtraGameAssetPaths => new[] { CheersAssetPath, JukeboxAssetPath, BuzzerAssetPath(false), BuzzerAssetPath(true) }.Where(path => path.Length > 0);
    /// <summary>
    /// Uses a 3D surface when available; otherwise it records the display size and fetches the
    /// animation frame for the current time, drawing nothing if there is none. The display rules
    /// supply the position and any deformation transform. The finally block restores the previous
    /// transform even on an exception, so the nameplate is drawn undeformed.
    /// </summary>
    private void DrawAvatar(CanvasDrawingSession drawing, CanvasDevice device, WorldAvatarState avatar, WorldAssetCache assets, long unixNowMs, WorldNameplateMode nameplate, WorldNameplateAnchor anchor, bool meterAboveHead) {
        if (!avatar.IsVisible) return;
        bool avatar3d = TryGetVrmSurface(avatar, out var surface, out var left, out var top, out var right, out var bottom);
        if (!avatar3d) {
            NoteDisplaySize(assets, avatar.AssetKey, avatar.Width, avatar.Height);
            if (!assets.TryGetFrame(avatar.AssetKey, unixNowMs, out surface)) return;
        }
        var display = WorldAvatarDisplayRules.Resolve(avatar, unixNowMs, dynamicItemContext.PlaybackActive);
        double x = display.X;
        double y = display.Y;
        var destination = new Windows.Foundation.Rect(x, y, avatar.Width, avatar.Height);
        var previousTransform = drawing.Transform;
        bool deformed = display.Deforms;
        if (deformed) drawing.Transform = display.Transform * previousTransform;
        try {
            // The 3D surface has margins given as fractions of the avatar size, and the
            // destination grows by them. For example, width 100 with left 0.2 and right 0.3 gives
            // x−20 and a width of 150.
            if (avatar3d)
                DrawImageWithOpacity(drawing, surface!, new Windows.Foundation.Rect(x - left * avatar.Width, y - top * avatar.Height, avatar.Width * (1 + left + right), avatar.Height * (1 + top + bottom)), avatar.Opacity);
            else
                DrawAvatarFigure(drawing, device, avatar, surface!, destination, x, y);
        }
        finally {
            if (deformed) drawing.Transform = previousTransform;
        }
        DrawAvatarNameplate(drawing, avatar, nameplate, anchor, meterAboveHead);
    }
    /// <summary>Username, centred on the avatar, placed either under the feet
    /// or above the head.</summary>
    private void DrawAvatarNameplate(CanvasDrawingSession drawing, WorldAvatarState avatar, WorldNameplateMode mode, WorldNameplateAnchor anchor, bool meterAboveHead) {
        if (mode == WorldNameplateMode.None) return;
        // Above the head, the label rises with the motion offset and leaves a 32 px gap when a
        // meter is shown above the head, or 6 px otherwise. Below, it starts 6 px above the bottom
        // edge. The plate extends 20 px beyond the avatar on each side.
        double labelY = anchor == WorldNameplateAnchor.AboveHead
            ? avatar.Y - avatar.MotionOffsetFraction * avatar.Height - (meterAboveHead ? 32 : 6) - NameplateHeight
            : avatar.Y + avatar.Height - 6;
        var destination = new Windows.Foundation.Rect(avatar.X - 20, labelY, avatar.Width + 40, NameplateHeight);
        // Plate mode gives the name its background with the plate, so the plate only exists
        // there; Plain mode gets the halo below instead.
        if (mode == WorldNameplateMode.Plate) {
            drawing.FillRoundedRectangle(destination, 12, 12, Windows.UI.Color.FromArgb(184, 0, 0, 0));
        }
        // The name is fitted into the plate rectangle from a desired size of 24, with the layout
        // cached per user id.
        var layout = GetFittedSingleLineTextLayout(drawing, new TextLayoutKey("avatar-name", avatar.UserId, 0), avatar.Name, destination, AppFonts.FamilyOf(FontRole.MemberName), 24, WorldItemFontWeight.Regular, WorldItemFontStyle.Normal);
        if (mode == WorldNameplateMode.Plain) {
            var halo = Windows.UI.Color.FromArgb(208, 0, 0, 0);
            // Draws eight dark copies at ±2 px offsets (every combination except the centre)
            // before the white text, giving a halo without a plate.
            for (int dx = -2; dx <= 2; dx += 2)
                for (int dy = -2; dy <= 2; dy += 2) {
                    if (dx == 0 && dy == 0) continue;
                    drawing.DrawTextLayout(layout, (float)destination.X + dx, (float)destination.Y + dy, halo);
                }
        }
        drawing.DrawTextLayout(layout, (float)destination.X, (float)destination.Y, Windows.UI.Color.FromArgb(255, 255, 255, 255));
    }
    /// <summary>
    /// Preset figures get a per-user coloured ellipse behind the image, Icon figures are clipped to
    /// an ellipse, and any other kind draws the image as-is.
    /// </summary>
    private void DrawAvatarFigure(CanvasDrawingSession drawing, CanvasDevice device, WorldAvatarState avatar, CanvasBitmap bitmap, Windows.Foundation.Rect destination, double x, double y) {
        if (avatar.FigureKind == FigureKind.Preset) {
            uint backgroundRgb = CloudAvatar.PresetBackgroundRgb(avatar.UserId);
            // Unpacks a 0xRRGGBB value into its red, green and blue bytes, with full opacity.
            drawing.FillEllipse((float)(x + avatar.Width / 2), (float)(y + avatar.Height / 2), (float)(avatar.Width / 2), (float)(avatar.Height / 2), Windows.UI.Color.FromArgb(255, (byte)(backgroundRgb >> 16), (byte)(backgroundRgb >> 8), (byte)backgroundRgb));
            DrawImageWithOpacity(drawing, bitmap, destination, avatar.Opacity);
        }
        else if (avatar.FigureKind == FigureKind.Icon) {
            FillImageEllipse(drawing, device, bitmap, destination, (float)(x + avatar.Width / 2), (float)(y + avatar.Height / 2), (float)(avatar.Width / 2), (float)(avatar.Height / 2), avatar.Opacity);
        }
        else {
            DrawImageWithOpacity(drawing, bitmap, destination, avatar.Opacity);
        }
    }
}

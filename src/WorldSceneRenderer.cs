/*
 * Draws the tic-tac-toe/gomoku, Othello and Pong items of the room world onto a Win2D drawing
 * session. Each Draw method turns the item's X, Y, Width and Height into a board rectangle and
 * paints in layers: background, grid or court, pieces, then a turn or status label and a result
 * plate. The shared helpers supply text formats, label fading and paddle colours. Pong is animated
 * from unixNowMs alone: the fire trail and hit sparks are recomputed every frame from time and
 * seeded random values, and FoldInto reflects their points back inside the court.
 */
using System;
using Windows.UI;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;

namespace PribeZa;

/// <summary>
/// ルームワールドをクライアント側で直接CanvasBitmapへ描画する。
/// </summary>
internal sealed partial class WorldSceneRenderer : IDisposable
{
    /// <summary>
    /// Number of circles in the Pong fire trail; the loop in DrawPongFlame steps t from 1 down to 0
    /// in steps of 1/11.
    /// </summary>
    private const int PongFlameSegments = 12;
    private const float JukeboxRingBeats = 2f;
    private const double JukeboxSpeakerY = 0.697;
    private const double JukeboxNoteLifeSeconds = 2.0;
    private const double JukeboxNotesPerBeat = 2.0;
    private const double JukeboxNotesPerSecondFallback = 2.0;
    private const int JukeboxMaxNotes = 16;
    private const float BuzzerLockedOpacity = 0.7f;
    private long calendarSurfaceCreateCount;
    private long calendarSurfaceDisposeCount;
    private long calendarSurfaceRedrawCount;
    private const long CalendarResizeSettleMs = 180;
    private const long CalendarSurfaceRetentionFrames = 900;
    private const int MaxCalendarSurfaceExtent = 4096;

    private CanvasRenderTarget? target;
    private long targetCreateCount;
    private long targetDisposeCount;
    private WorldDynamicItemContext dynamicItemContext;
    private long dynamicItemContextAtMs;
    private int reportedDrawSessionFailures;

    private CanvasRenderTarget? foregroundTarget;
    private long foregroundUsedAtMs;
    private const long ForegroundRetentionMs = 5000;
    private CanvasRenderTarget? windowViewTarget;
    private long windowViewUsedAtMs;
    private const double MaxSceneCoordinate = 100000.0;
    private const string ClockGlyphChars = "0123456789: AMPamp午前後?";
    private const float MaxNaturalTextHeight = 8192f;
    private const long LayoutTextSettleMs = 125;
    private const double LayoutTextMaxStretch = 1.45;
    private const double MeterTopOffset = 24.0;
    private const double NameplateHeight = 34.0;
    private bool hasLocalPointer;
    private WorldPoint localPointer = new WorldPoint(X: 0.5, Y: 0.5);

    private WorldDiceGpu? diceGpu;
    private CanvasDevice? diceGpuFailedDevice;
    private const long DiceRetentionMs = 5000;
    private const int MaxDiceSurfaceSide = 1024;

    public const int MaxItemImageExtent = 4096;
    private bool renderingItemImage;
    private CanvasImageBrush? iconBrush;
    private bool iconBrushHoldsImage;
    private CanvasGeometry? cursorArrowRight;
    private CanvasGeometry? cursorArrowLeft;
    private long rouletteGeometryCreateCount;
    private const int RouletteTangentialMaxCells = 16;
    private const double RouletteRadiusRatio = 0.86;
    private long shapeHitCount;
    private long shapeMissCount;
    private long shapeCreateCount;
    private long shapeRetireCount;
    private const long ShapeRetentionFrames = 900;
    private long shapeItemGeometryCreateCount;
    private long shapeItemBrushCreateCount;
    private Microsoft.Graphics.Canvas.Effects.PremultiplyEffect? spoutPremultiply;
    private Microsoft.Graphics.Canvas.Effects.ColorMatrixEffect? spoutOpaque;
    private Microsoft.Graphics.Canvas.CanvasBitmap? spoutPremultiplySource;
    private Microsoft.Graphics.Canvas.CanvasBitmap? spoutOpaqueSource;
    private long textLayoutHitCount;
    private long textLayoutMissCount;
    private long textLayoutRetireCount;

    private Win2DTextFormatPool textFormats;
    private long textFormatRetireCount;

    private CanvasDevice? textLayoutDevice;
    private long textLayoutFrame;
    private int textFontDegradeLevel;
    private const float MaxTextLayoutExtent = 65536f;
    private const int MaxTextLayoutVariantsPerKey = 16;
    private const long TextLayoutRetentionFrames = 900;
    private const float TextFormatSizeStep = 0.25f;
    private const double TurnLabelFadeMs = 150.0;
    private const long TurnLabelPruneMs = 5000;
    private double turnLabelEnterMargin;
    private double turnLabelExitMargin;
    private long turnLabelPrunedMs;

    private long voiceGraphSurfaceCreateCount;
    private long voiceGraphSurfaceDisposeCount;
    private long voiceGraphSurfaceRedrawCount;
    private const long VoiceGraphResizeSettleMs = 180;
    private const long VoiceGraphSurfaceRetentionFrames = 900;
    private const int MaxVoiceGraphSurfaceExtent = 4096;

    private WorldVrmGpu? vrmGpu;
    private CanvasDevice? vrmGpuFailedDevice;
    private const long VrmRetentionMs = 5000;
    private const int MaxVrmSurfaceSide = 1536;

    internal const int YouTubeMaxNewLayoutsPerFrame = 2;
    private int youTubeLayoutsThisFrame;
    private CanvasDevice? youTubeIconDevice;
    private const int MaxYouTubeIcons = 300;
    /// <summary>
    /// Static and volatile, so a write made on one thread is visible to reads on other threads
    /// without a lock.
    /// </summary>
    internal static volatile bool YouTubeCommentersSignedIn;
    internal const int YouTubeMaxNewNameLayoutsPerFrame = 12;
    internal const long YouTubeCreditsShownGapMs = 1500;
    private int youTubeNameLayoutsThisFrame;

    internal const double YouTubeCommentersRowFactor = 1.4;

    /// <summary>
    /// Board is read row-major with GridSize columns: '0' is empty, '1' is black, and any other
    /// character is drawn white. For example, on a 3×3 board 300 wide, cellWidth is 100, and cell 5
    /// maps to row 1, column 2, with its centre at X+250.
    /// </summary>
    private void DrawTicTacToe(CanvasDrawingSession drawing, WorldTicTacToeItemState game)
    {
        var rect = new Rect(game.X, game.Y, game.Width, game.Height);
        drawing.FillRoundedRectangle(rect, 18f, 18f, Windows.UI.Color.FromArgb(240, 20, 27, 43));
        var cellWidth = rect.Width / game.GridSize;
        var cellHeight = rect.Height / game.GridSize;
        // Grid lines are 0.9% of the shorter side, kept between 2 and 8 px; a 600-px board gives
        // 5.4 px. Only the inner GridSize−1 lines in each direction are drawn.
        var lineThickness = (float)System.Math.Clamp(System.Math.Min(rect.Width, rect.Height) * 0.009, 2.0, 8.0);
        for (var index = 1; index < game.GridSize; index++)
        {
            drawing.DrawLine((float)(rect.X + index * cellWidth), (float)rect.Y,
                (float)(rect.X + index * cellWidth), (float)rect.Bottom,
                Windows.UI.Color.FromArgb(168, 143, 201, 255), lineThickness);
            drawing.DrawLine((float)rect.X, (float)(rect.Y + index * cellHeight),
                (float)rect.Right, (float)(rect.Y + index * cellHeight),
                Windows.UI.Color.FromArgb(168, 143, 201, 255), lineThickness);
        }

        for (var cell = 0; cell < game.Board.Length; cell++)
        {
            if (game.Board[cell] == '0')
                continue;
            var row = cell / game.GridSize;
            var column = cell % game.GridSize;
            var x = (float)(rect.X + (column + 0.5) * cellWidth);
            var y = (float)(rect.Y + (row + 0.5) * cellHeight);
            // Radius is 31% of the smaller cell side, so a stone spans 62% of its cell.
            var stoneRadius = (float)System.Math.Min(cellWidth, cellHeight) * 0.31f;
            if (game.Board[cell] == '1')
            {
                // The shadow is offset by (2, 3) and painted first, so the stone drawn next covers
                // all of it except that offset edge.
                drawing.FillEllipse(x + 2f, y + 3f, stoneRadius, stoneRadius, Windows.UI.Color.FromArgb(96, 0, 0, 0));
                drawing.FillEllipse(x, y, stoneRadius, stoneRadius, Windows.UI.Color.FromArgb(255, 16, 18, 24));
                drawing.DrawEllipse(x, y, stoneRadius, stoneRadius,
                    Windows.UI.Color.FromArgb(176, 160, 176, 192), lineThickness * 0.45f);
            }
            else
            {
                drawing.FillEllipse(x + 2f, y + 3f, stoneRadius, stoneRadius, Windows.UI.Color.FromArgb(96, 0, 0, 0));
                drawing.FillEllipse(x, y, stoneRadius, stoneRadius, Windows.UI.Color.FromArgb(255, 244, 246, 250));
                drawing.DrawEllipse(x, y, stoneRadius, stoneRadius,
                    Windows.UI.Color.FromArgb(208, 144, 152, 168), lineThickness * 0.45f);
            }
        }

        // TryGetWinningLine runs only for grids larger than 3, because the && short-circuits. A
        // 3×3 board never gets a winning stroke. The line is drawn twice: a dark stroke 4 px
        // wider, then the gold stroke on top.
        if (game.GridSize > 3
            && game.TryGetWinningLine(out var startRow, out var startColumn, out var endRow, out var endColumn))
        {
            var startX = (float)(rect.X + (startColumn + 0.5) * cellWidth);
            var startY = (float)(rect.Y + (startRow + 0.5) * cellHeight);
            var endX = (float)(rect.X + (endColumn + 0.5) * cellWidth);
            var endY = (float)(rect.Y + (endRow + 0.5) * cellHeight);
            // Stroke is 16% of the smaller cell side, clamped to 3–18 px.
            var lineWidth = (float)System.Math.Clamp(System.Math.Min(cellWidth, cellHeight) * 0.16, 3.0, 18.0);
            drawing.DrawLine(startX, startY, endX, endY, Windows.UI.Color.FromArgb(112, 0, 0, 0), lineWidth + 4f);
            drawing.DrawLine(startX, startY, endX, endY, Windows.UI.Color.FromArgb(230, 255, 200, 60), lineWidth);
        }

        // The turn label appears only once play has started and no winner is set. After that, the
        // result plate below takes over.
        if (game.IsStarted && game.Winner == 0)
        {
            var stoneName = game.Turn == 1 ? "黒" : "白";
            var currentPlayerName = game.CurrentPlayerName;
            var winLength = game.WinLength;
            // The tag appears only when the win length is shorter than the grid. For example, 5 on
            // a 15×15 board shows a tag, while 3 on a 3×3 board shows none, and the free-turn text
            // is then given 0.
            var ruleTag = winLength < game.GridSize ? TicTacToeRuleText(winLength) : "";
            // Three cases: open play (FixPlayers false) uses the free-turn text. A seated current
            // player gets "<name>'s turn". Otherwise, the text invites a player for the colour
            // whose turn it is.
            var text = !game.FixPlayers
                ? TicTacToeFreeTurnText(game.Turn, winLength < game.GridSize ? winLength : 0)
                : currentPlayerName.Length > 0 ? $"{currentPlayerName}のターン{ruleTag}" : $"{stoneName}プレイヤー募集中{ruleTag}";
            // Label height is 9.5% of the board, clamped between NameplateHeight (34) and 62. For
            // example, a 500-px board gives 47.5. The label is 64% wide with an 18% margin each
            // side, and it sits above the bottom edge by 1.8% of the height, clamped to 5–14 px.
            var labelHeight = System.Math.Clamp(rect.Height * 0.095, NameplateHeight, 62.0);
            var labelRect = new Rect(rect.X + rect.Width * 0.18, rect.Bottom - labelHeight - System.Math.Clamp(rect.Height * 0.018, 5.0, 14.0), rect.Width * 0.64, labelHeight);
            var labelOpacity = TurnLabelOpacity(game, labelRect);
            // An opacity of zero skips both the plate and the text, so nothing is drawn for a
            // hidden label.
            if (labelOpacity > 0f)
            {
                drawing.FillRoundedRectangle(labelRect, 13f, 13f, TurnLabelColor(Windows.UI.Color.FromArgb(220, 5, 8, 16), labelOpacity));
                var format = SharedItemTextFormat("Segoe UI", (float)System.Math.Clamp(rect.Height * 0.045, 15.0, 30.0), WorldItemFontWeight.Bold, WorldItemFontStyle.Normal);
                drawing.DrawText(text, labelRect, TurnLabelColor(Windows.UI.Color.FromArgb(255, 255, 255, 255), labelOpacity), format);
            }
        }

        if (game.Winner != 0)
        {
            // Winner 1 is black and 2 is white; any other non-zero value is shown as DRAW. An
            // empty player name falls back to the colour word.
            DrawBoardResult(drawing, rect, game.Winner switch { 1 => game.BlackPlayerName.Length > 0 ? $"{game.BlackPlayerName} WIN!" : "BLACK WIN!", 2 => game.WhitePlayerName.Length > 0 ? $"{game.WhitePlayerName} WIN!" : "WHITE WIN!", _ => "DRAW" });
        }
    }

    /// <summary>
    /// Builds 11 rule tags, where each index is the win length written into the tag.
    /// </summary>
    private static string[] BuildTicTacToeRuleTexts()
    {
        var texts = new string[11];
        for (var index = 0; index < texts.Length; index++)
        {
            texts[index] = $"（{index}目並べ）";
        }
        return texts;
    }

    private static string TicTacToeRuleText(int winLength)
        => TicTacToeRuleTexts[System.Math.Clamp(winLength, 0, TicTacToeRuleTexts.Length - 1)];

    /// <summary>
    /// Builds a jagged table indexed [stone][winLength]: row 0 is black and row 1 is white. Index 0
    /// of each row omits the win length, and indexes 1–10 include it.
    /// </summary>
    private static string[][] BuildTicTacToeFreeTurnTexts()
    {
        var texts = new string[2][];
        for (var index = 0; index < 2; index++)
        {
            var stone = index == 0 ? "黒" : "白";
            texts[index] = new string[11];
            texts[index][0] = $"{stone}の番（誰でも置けます）";
            for (var winLength = 1; winLength < texts[index].Length; winLength++)
            {
                texts[index][winLength] = $"{stone}の番（誰でも・{winLength}目並べ）";
            }
        }
        return texts;
    }

    /// <summary>
    /// The board is fixed at 8×8 and read row-major from Board: '0' is empty, '1' is black, and
    /// anything else is white. Score, turn label and result plate follow the same layout as
    /// DrawTicTacToe.
    /// </summary>
    private void DrawOthello(CanvasDrawingSession drawing, WorldOthelloItemState game)
    {
        var rect = new Rect(game.X, game.Y, game.Width, game.Height);
        drawing.FillRoundedRectangle(rect, 16f, 16f, Windows.UI.Color.FromArgb(255, 8, 115, 74));
        var cellWidth = rect.Width / 8.0;
        var cellHeight = rect.Height / 8.0;
        for (var index = 1; index < 8; index++)
        {
            drawing.DrawLine((float)(rect.X + index * cellWidth), (float)rect.Y, (float)(rect.X + index * cellWidth), (float)rect.Bottom, Windows.UI.Color.FromArgb(160, 2, 38, 25), 2f);
            drawing.DrawLine((float)rect.X, (float)(rect.Y + index * cellHeight), (float)rect.Right, (float)(rect.Y + index * cellHeight), Windows.UI.Color.FromArgb(160, 2, 38, 25), 2f);
        }

        for (var cell = 0; cell < game.Board.Length; cell++)
        {
            if (game.Board[cell] == '0')
                continue;
            var row = cell / 8;
            var column = cell % 8;
            var x = (float)(rect.X + (column + 0.5) * cellWidth);
            var y = (float)(rect.Y + (row + 0.5) * cellHeight);
            // Discs use 38% of the smaller cell side as their radius, which is larger than the 31%
            // used for tic-tac-toe stones.
            var radius = (float)System.Math.Min(cellWidth, cellHeight) * 0.38f;
            var fill = game.Board[cell] == '1'
                ? Windows.UI.Color.FromArgb(255, 18, 20, 24)
                : Windows.UI.Color.FromArgb(255, 245, 247, 250);
            drawing.FillEllipse(x + 2f, y + 3f, radius, radius, Windows.UI.Color.FromArgb(85, 0, 0, 0));
            drawing.FillEllipse(x, y, radius, radius, fill);
            drawing.DrawEllipse(x, y, radius, radius, Windows.UI.Color.FromArgb(128, 255, 255, 255), 1.5f);
        }

        // The score uses its own format request and is set to left alignment. It is drawn in a
        // 34-px strip inset 10 px from each side and 5 px from the top.
        var score = SharedItemTextFormat("Segoe UI", (float)System.Math.Clamp(rect.Height * 0.035, 14.0, 28.0), WorldItemFontWeight.Bold, WorldItemFontStyle.Normal);
        score.HorizontalAlignment = CanvasHorizontalAlignment.Left;
        drawing.DrawText($"● {game.BlackCount}   ○ {game.WhiteCount}", new Rect(rect.X + 10.0, rect.Y + 5.0, rect.Width - 20.0, 34.0), Windows.UI.Color.FromArgb(232, 255, 255, 255), score);

        // The turn label requests a format with the same arguments and then sets right alignment
        // before it is used.
        var format = SharedItemTextFormat("Segoe UI", (float)System.Math.Clamp(rect.Height * 0.035, 14.0, 28.0), WorldItemFontWeight.Bold, WorldItemFontStyle.Normal);
        format.HorizontalAlignment = CanvasHorizontalAlignment.Right;
        // Priority order: a finished game, then open play, then a seated player's name, then an
        // invitation for the colour to move.
        var text = game.Winner != 0 ? "対局終了"
            : !game.FixPlayers ? (game.Turn == 1 ? "黒の番（誰でも置けます）" : "白の番（誰でも置けます）")
            : game.CurrentPlayerName.Length > 0 ? $"{game.CurrentPlayerName}のターン"
            : (game.Turn == 1 ? "黒プレイヤー募集中" : "白プレイヤー募集中");
        // Label height is 8.5% of the board, clamped to 32–54 px. It uses the same horizontal
        // margins and bottom gap as the tic-tac-toe label.
        var labelHeight = System.Math.Clamp(rect.Height * 0.085, 32.0, 54.0);
        var labelRect = new Rect(rect.X + rect.Width * 0.18, rect.Bottom - labelHeight - System.Math.Clamp(rect.Height * 0.018, 5.0, 14.0), rect.Width * 0.64, labelHeight);
        var labelOpacity = TurnLabelOpacity(game, labelRect);
        if (labelOpacity > 0f)
        {
            drawing.FillRoundedRectangle(labelRect, 12f, 12f, TurnLabelColor(Windows.UI.Color.FromArgb(220, 4, 32, 21), labelOpacity));
            drawing.DrawText(text, labelRect, TurnLabelColor(Windows.UI.Color.FromArgb(255, 255, 255, 255), labelOpacity), format);
        }

        if (game.Winner != 0)
        {
            DrawBoardResult(drawing, rect, game.Winner switch { 1 => "BLACK WIN!", 2 => "WHITE WIN!", _ => "DRAW" });
        }
    }

    private void DrawBoardResult(CanvasDrawingSession drawing, Rect rect, string value)
    {
        // The plate is 68% wide and 22% tall, with its top at 39%, so it is centred on the board
        // (0.39 + 0.11 = 0.5).
        var resultRect = new Rect(rect.X + rect.Width * 0.16, rect.Y + rect.Height * 0.39,
            rect.Width * 0.68, rect.Height * 0.22);
        drawing.FillRoundedRectangle(resultRect, 16f, 16f, Windows.UI.Color.FromArgb(232, 5, 8, 16));
        // Font size follows the board height at 8.5%, clamped to 22–58.
        var format = SharedItemTextFormat("Segoe UI", (float)System.Math.Clamp(rect.Height * 0.085, 22.0, 58.0), WorldItemFontWeight.Bold, WorldItemFontStyle.Normal);
        drawing.DrawText(value, resultRect, Windows.UI.Color.FromArgb(255, 115, 227, 255), format);
    }

    private void DrawPong(CanvasDrawingSession drawing, WorldPongItemState game, long unixNowMs)
    {
        var rect = new Rect(game.X, game.Y, game.Width, game.Height);
        drawing.FillRoundedRectangle(rect, 14f, 14f, Windows.UI.Color.FromArgb(245, 5, 10, 19));
        drawing.DrawRoundedRectangle(rect, 14f, 14f, Windows.UI.Color.FromArgb(255, 72, 215, 255), 3f);
        // dash takes the values 0.08, 0.17, …, 0.89 (the next, 0.98, fails the test), giving 10
        // dashes. Each is 4 px wide and 4.5% of the height tall, down the centre line.
        for (var dash = 0.08; dash < 0.96; dash += 0.09)
        {
            drawing.FillRectangle(new Rect(rect.X + rect.Width / 2.0 - 2.0, rect.Y + rect.Height * dash, 4.0, rect.Height * 0.045), Windows.UI.Color.FromArgb(128, 255, 255, 255));
        }

        var scoreFormat = SharedItemTextFormat("Segoe UI", (float)System.Math.Clamp(rect.Height * 0.12, 26.0, 72.0), WorldItemFontWeight.Bold, WorldItemFontStyle.Normal);
        // Two ideographic spaces (U+3000) separate the left and right scores in one centred
        // string.
        drawing.DrawText($"{game.LeftScore}\u3000\u3000{game.RightScore}", new Rect(rect.X, rect.Y + 6.0, rect.Width, rect.Height * 0.18), Windows.UI.Color.FromArgb(255, 255, 255, 255), scoreFormat);

        foreach (var entry in game.Paddles)
        {
            var paddle = entry.Value;
            // A paddle is hidden when it is inactive or has not been updated for more than 1200 ms
            // before unixNowMs.
            if (!paddle.IsActive || unixNowMs - paddle.UpdatedAtUnixMs > 1200)
                continue;
            // A negative Side puts the paddle at 6.5% of the width; zero or positive puts it at
            // 93.5%. PaddleSize and paddle.Y are fractions of the height, with Y at the paddle's
            // centre. For example, height 400, size 0.2 and Y 0.5 give an 80-px paddle whose top
            // is 160 px below the court top.
            var x = rect.X + rect.Width * (paddle.Side < 0 ? 0.065 : 0.935);
            var paddleHeight = rect.Height * game.PaddleSize;
            // The left offset (1.2%, clamped 6–14) is exactly half the width (2.4%, clamped 12–28)
            // in every clamp range, so the paddle stays centred on x.
            var paddleRect = new Rect(x - System.Math.Clamp(rect.Width * 0.012, 6.0, 14.0), rect.Y + rect.Height * paddle.Y - paddleHeight / 2.0, System.Math.Clamp(rect.Width * 0.024, 12.0, 28.0), paddleHeight);
            // Colour is chosen from the paddle's dictionary key, not from its side.
            var color = BreakoutPaddleColor(entry.Key);
            drawing.FillRoundedRectangle(paddleRect, 8f, 8f, color);
            drawing.DrawRoundedRectangle(paddleRect, 8f, 8f, Windows.UI.Color.FromArgb(216, 255, 255, 255), 2f);
        }

        // Draw order matters: sparks first, then the flame trail, then the ball, so the ball
        // always paints over its effects.
        if (game.IsRunning)
        {
            // Ball radius is 1.8% of the shorter side, clamped to 7–18 px. BallX and BallY are
            // fractions of the court.
            var ballRadius = (float)System.Math.Clamp(System.Math.Min(rect.Width, rect.Height) * 0.018, 7.0, 18.0);
            var ballX = (float)(rect.X + rect.Width * game.BallX);
            var ballY = (float)(rect.Y + rect.Height * game.BallY);
            DrawPongSparks(drawing, game, rect, unixNowMs);
            if (game.IsOnFire)
            {
                DrawPongFlame(drawing, game, rect, ballX, ballY, ballRadius, unixNowMs);
                drawing.FillEllipse(ballX, ballY, ballRadius, ballRadius, Windows.UI.Color.FromArgb(255, 255, 246, 200));
                drawing.DrawEllipse(ballX, ballY, ballRadius, ballRadius, Windows.UI.Color.FromArgb(255, 255, 154, 46), 2f);
            }
            else
            {
                drawing.FillEllipse(ballX, ballY, ballRadius, ballRadius, Windows.UI.Color.FromArgb(255, 255, 242, 114));
                drawing.DrawEllipse(ballX, ballY, ballRadius, ballRadius, Windows.UI.Color.FromArgb(255, 255, 255, 255), 2f);
            }
        }
        else
        {
            // WinnerSide below zero means the left team won; zero or above is reported as the
            // right team.
            var headline = game.IsGameOver ? (game.WinnerSide < 0 ? "LEFT TEAM WIN!" : "RIGHT TEAM WIN!") : "MULTIPLAYER PONG";
            var status = game.IsGameOver ? $"FINAL SCORE  {game.LeftScore} - {game.RightScore}" : "開始待ち";
            var plateRect = new Rect(rect.X + rect.Width * 0.17, rect.Y + rect.Height * 0.37, rect.Width * 0.66, rect.Height * 0.25);
            drawing.FillRoundedRectangle(plateRect, 16f, 16f, Windows.UI.Color.FromArgb(232, 2, 6, 14));
            var headlineFormat = SharedItemTextFormat("Segoe UI", (float)System.Math.Clamp(rect.Height * 0.065, 20.0, 46.0), WorldItemFontWeight.Bold, WorldItemFontStyle.Normal);
            var statusFormat = SharedItemTextFormat("Segoe UI", (float)System.Math.Clamp(rect.Height * 0.034, 14.0, 26.0), WorldItemFontWeight.Regular, WorldItemFontStyle.Normal);
            drawing.DrawText(headline, new Rect(plateRect.X, plateRect.Y, plateRect.Width, plateRect.Height * 0.62), Windows.UI.Color.FromArgb(255, 115, 227, 255), headlineFormat);
            drawing.DrawText(status, new Rect(plateRect.X, plateRect.Y + plateRect.Height * 0.57, plateRect.Width, plateRect.Height * 0.35), Windows.UI.Color.FromArgb(255, 255, 255, 255), statusFormat);
        }
    }

    /// <summary>
    /// Draws a fading chain of circles behind the ball, opposite to its motion, plus a glow under
    /// the ball. Every value is recomputed from the game state and the clock, so the method keeps
    /// no state between frames.
    /// </summary>
    private static void DrawPongFlame(CanvasDrawingSession drawing, WorldPongItemState game, Rect rect, float x, float y, float radius, long unixNowMs)
    {
        var strength = WorldPongEffects.FireStrength(game.SpeedScale);
        // Velocity is scaled from court fractions to pixels, so the trail direction matches the
        // court's drawn aspect ratio.
        var velocityX = (float)(game.VelocityX * rect.Width);
        var velocityY = (float)(game.VelocityY * rect.Height);
        var speed = System.MathF.Sqrt(velocityX * velocityX + velocityY * velocityY);
        // Returns when there is no fire strength or the ball is nearly still; the stillness check
        // also guards the division by speed below.
        if (strength <= 0f || speed < 0.001f)
            return;

        // Unit vector pointing backward along the motion, so the tail trails the ball.
        var tailX = -velocityX / speed;
        var tailY = -velocityY / speed;
        // Tail length is 4.5 radii plus 7.5 per unit of strength; strength 0.5 gives 8.25 radii.
        var tailLength = radius * (4.5f + 7.5f * strength);
        var top = (float)(rect.Y + rect.Height * 0.016);
        var bottom = (float)(rect.Y + rect.Height * 0.984);
        // The horizontal fold bounds (8.1% and 91.9%) lie inside the paddle lanes at 6.5% and
        // 93.5%.
        var left = (float)(rect.X + rect.Width * 0.081);
        var right = (float)(rect.X + rect.Width * 0.919);
        // When the ball is inside those bounds, the tail is folded horizontally. When the ball is
        // inside a paddle lane, flameX is only clamped to the court later.
        var foldHorizontally = x >= left && x <= right;
        // A per-item value is multiplied by 2π to become an angle offset, so separate Pong items
        // flicker out of step.
        var phase = WorldPongEffects.Random01(WorldPongEffects.Seed(game.ItemId, 0), 0, 1) * 6.2831855f;
        // Time is taken modulo one hour, so seconds stays below 3600 and float sine arguments keep
        // their precision.
        var seconds = (float)(unixNowMs % 3600000 / 1000.0);
        // Base alpha runs from 150 at strength 0 to 240 at strength 1.
        var baseAlpha = (byte)(150f + 90f * strength);
        // Circles are drawn from the tail tip (t = 1) toward the ball (t = 0), so the larger,
        // brighter circles near the ball paint on top.
        for (var segment = PongFlameSegments - 1; segment >= 0; segment--)
        {
            var t = segment / (float)(PongFlameSegments - 1);
            // The sideways wobble grows with t: it is zero at the ball and reaches half a radius
            // at the tip. The offset in the next lines is applied along the perpendicular (−tailY,
            // tailX).
            var wobble = System.MathF.Sin(seconds * 17f + t * 7.5f + phase) * radius * 0.5f * t;
            var flameX = x + tailX * tailLength * t - tailY * wobble;
            var flameY = y + tailY * tailLength * t + tailX * wobble;
            // Points past the top or bottom wall are reflected back inside, so the trail appears
            // to bounce off the wall instead of leaving the court.
            flameY = FoldInto(flameY, top, bottom);
            if (foldHorizontally)
                flameX = FoldInto(flameX, left, right);
            // Circle radius shrinks from 1.4r at the ball to 0.4r at the tip, then flickers by
            // ±8%.
            var flameRadius = radius * (1.4f - 1f * t) * (0.92f + 0.08f * System.MathF.Sin(seconds * 23f + segment * 1.7f + phase));
            // The Max keeps the clamp's upper bound at or above the lower bound when a circle is
            // wider than the court, because Math.Clamp throws when min exceeds max.
            flameX = System.Math.Clamp(flameX, (float)rect.X + flameRadius, System.Math.Max((float)rect.X + flameRadius, (float)rect.Right - flameRadius));
            flameY = System.Math.Clamp(flameY, (float)rect.Y + flameRadius, System.Math.Max((float)rect.Y + flameRadius, (float)rect.Bottom - flameRadius));
            // Alpha fades to 20% of the base at the tip.
            drawing.FillEllipse(flameX, flameY, flameRadius, flameRadius, PongFlameColor(t, (byte)(baseAlpha * (1f - t * 0.8f))));
        }

        // The glow radius is the ball's distance to the nearest court edge, clamped between r and
        // 1.9r.
        var glowRadius = System.Math.Clamp((float)System.Math.Min(System.Math.Min(x - rect.X, rect.Right - x), System.Math.Min(y - rect.Y, rect.Bottom - y)), radius, radius * 1.9f);
        drawing.FillEllipse(x, y, glowRadius, glowRadius, Windows.UI.Color.FromArgb((byte)(60f + 60f * strength), 255, 122, 30));
    }

    /// <summary>
    /// Colour runs through three bands by t: pale yellow to orange below 0.35, orange to red below
    /// 0.7, and red to dark red after that. For example, t = 0.5 is 43% into the middle band and
    /// gives about RGB (244, 127, 31).
    /// </summary>
    private static Windows.UI.Color PongFlameColor(float t, byte alpha)
    {
        if (t < 0.35f)
            return LerpColor(255, 244, 180, 255, 170, 40, t / 0.35f, alpha);
        if (t < 0.7f)
            return LerpColor(255, 170, 40, 230, 70, 20, (t - 0.35f) / 0.35f, alpha);
        return LerpColor(230, 70, 20, 150, 30, 20, (t - 0.7f) / 0.3f, alpha);
    }

    private static Windows.UI.Color LerpColor(byte r0, byte g0, byte b0, byte r1, byte g1, byte b1, float t, byte alpha)
        => Windows.UI.Color.FromArgb(alpha, (byte)(r0 + (r1 - r0) * t), (byte)(g0 + (g1 - g0) * t), (byte)(b0 + (b1 - b0) * t));

    /// <summary>
    /// Reflects a value once across whichever bound it passed, then clamps it in case the
    /// reflection overshoots the opposite side. With min 0 and max 10: 12 becomes 8, −3 becomes 3,
    /// and 25 reflects to −5 and is clamped to 0. An empty or inverted range returns min.
    /// </summary>
    private static float FoldInto(float value, float min, float max)
    {
        if (max <= min)
            return min;
        if (value < min)
            value = 2f * min - value;
        else if (value > max)
            value = 2f * max - value;
        return System.Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Sparks and an impact ring are shown for 650 ms after the last paddle hit. Each spark's path
    /// is computed in closed form from its age, so no per-spark state is kept.
    /// </summary>
    private static void DrawPongSparks(CanvasDrawingSession drawing, WorldPongItemState game, Rect rect, long unixNowMs)
    {
        var ageMs = unixNowMs - game.LastHitLocalUnixMs;
        // A non-positive hit time means there has been no hit yet. A negative age, where the hit
        // time is ahead of unixNowMs, is skipped rather than drawn backward.
        if (game.LastHitLocalUnixMs <= 0 || ageMs < 0 || ageMs >= 650)
            return;

        var speedScale = game.SpeedScale;
        var sparkCount = WorldPongEffects.SparkCount(speedScale);
        // Each spark draws its random values from this seed by spark index and channel (1 for
        // angle, 2 for speed, 3 for lifetime). The seed includes PaddleHitSequence, so a new hit
        // starts a new pattern.
        var seed = WorldPongEffects.Seed(game.ItemId, game.PaddleHitSequence);
        var hitX = (float)(rect.X + rect.Width * game.LastHitX);
        var hitY = (float)(rect.Y + rect.Height * game.LastHitY);
        // Sparks fly away from the wall that was hit: a hit on the left half sends them toward +x.
        var direction = game.LastHitX < 0.5 ? 1f : -1f;
        var extent = (float)System.Math.Min(rect.Width, rect.Height);
        // Spark speed is boosted by up to 1.85× as SpeedScale rises to 4; higher scales add
        // nothing more.
        var speedBoost = 0.85f + 0.25f * (float)System.Math.Min(speedScale, 4.0);
        var age = ageMs / 1000f;
        var gravity = extent * 0.9f;
        var lineWidth = System.Math.Max(1.5f, extent * 0.006f);
        var top = (float)rect.Y + lineWidth + 1f;
        var bottom = (float)rect.Bottom - lineWidth - 1f;
        var left = (float)rect.X + lineWidth + 1f;
        var right = (float)rect.Right - lineWidth - 1f;
        for (var spark = 0; spark < sparkCount; spark++)
        {
            // Each spark lives for 45–100% of 650 ms, converted to seconds.
            var life = (0.45f + 0.55f * WorldPongEffects.Random01(seed, spark, 3)) * 650f / 1000f;
            if (age >= life)
                continue;
            // Launch angle is within ±1.2 rad of horizontal.
            var angle = (WorldPongEffects.Random01(seed, spark, 1) - 0.5f) * 2.4f;
            var speed = extent * (0.6f + 1.4f * WorldPongEffects.Random01(seed, spark, 2)) * speedBoost;
            var directionX = direction * System.MathF.Cos(angle);
            var directionY = System.MathF.Sin(angle);
            // Exponential drag with rate 5.5: distance is the integral of speed·e^(−5.5t), and
            // gravity adds ½·g·t². For example, at t = 0.1 s, decay ≈ 0.577, so the spark has
            // travelled about 0.077·speed.
            var decay = System.MathF.Exp(-5.5f * age);
            var distance = speed / 5.5f * (1f - decay);
            var headX = hitX + directionX * distance;
            var headY = hitY + directionY * distance + 0.5f * gravity * age * age;
            // This velocity is the time derivative of the position above, and it sets the
            // direction of the streak.
            var velocityX = directionX * speed * decay;
            var velocityY = directionY * speed * decay + gravity * age;
            var velocity = System.MathF.Sqrt(velocityX * velocityX + velocityY * velocityY);
            // Streak length is 3% of the current speed, clamped between 1.5 px and 7% of the court
            // extent.
            var trail = System.Math.Clamp(velocity * 0.03f, 1.5f, extent * 0.07f);
            var tailX = velocity > 0.001f ? headX - velocityX / velocity * trail : headX;
            var tailY = velocity > 0.001f ? headY - velocityY / velocity * trail : headY;
            // Head and tail are folded separately into the court, inset by the line width plus 1
            // px, so a streak that hits a wall bends back instead of crossing it.
            headX = FoldInto(headX, left, right);
            tailX = FoldInto(tailX, left, right);
            headY = FoldInto(headY, top, bottom);
            tailY = FoldInto(tailY, top, bottom);
            var progress = age / life;
            // Opacity falls as (1 − progress)^1.3. Colour reaches orange at 62.5% of the spark's
            // life, and the line thins to half width by the end.
            var alpha = (byte)(255f * System.MathF.Pow(1f - progress, 1.3f));
            var color = LerpColor(255, 250, 210, 255, 140, 30, System.Math.Min(1f, progress * 1.6f), alpha);
            drawing.DrawLine(tailX, tailY, headX, headY, color, lineWidth * (1f - 0.5f * progress));
        }

        // For the first 160 ms, a ring expands from 2% to 7% of the extent. It is capped at the
        // hit point's distance to the nearest edge minus 2.5 px, so it stays inside the court, and
        // it is skipped once that cap leaves 1 px or less.
        if (ageMs < 160)
        {
            var ringProgress = ageMs / 160f;
            var maxRadius = System.Math.Min(System.Math.Min(hitX - (float)rect.X, (float)rect.Right - hitX), System.Math.Min(hitY - (float)rect.Y, (float)rect.Bottom - hitY)) - 2.5f;
            var ringRadius = System.Math.Min(extent * (0.02f + 0.05f * ringProgress), maxRadius);
            if (ringRadius > 1f)
                drawing.DrawEllipse(hitX, hitY, ringRadius, ringRadius, Windows.UI.Color.FromArgb((byte)(200f * (1f - ringProgress)), 255, 230, 140), 2.5f);
        }
    }
}

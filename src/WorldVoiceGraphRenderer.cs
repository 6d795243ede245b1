/*
 * Draws a voice pitch graph card onto a Win2D drawing session: rounded background, beat grid,
 * staff lines with note labels, held-note guide bars, the pitch trace, a level strip, a recording
 * playhead, header text and a centered hint. TryLayout turns the item state and target rectangle
 * into one VoiceGraphLayout, with plot bounds, scale and a TimeAxis that maps seconds to x. Draw
 * and TryPlaybackMarker both use it, so an external marker lines up with what was drawn. Draw
 * chooses the live take while recording and the stored take otherwise, works out the vertical
 * pitch range once, and hands it to each helper, which maps pitch to y through MapY. Plot content
 * is drawn inside a clipping layer; the header and center message are drawn after it, outside the
 * clip.
 */
using System.Globalization;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Text;

namespace PribeZa;

internal static class WorldVoiceGraphRenderer {
    /// <summary>
    /// Held-note runs need at least MinLabelMs for a name label but only MinGuideMs for a guide
    /// bar, so a run of 100 to 149 ms gets a bar without a label.
    /// </summary>
    private const int MinLabelMs = 150;
    private const int MinGuideMs = 100;
    /// <summary>
    /// Minimum gap between successive note labels, in pixels before multiplying by the layout
    /// scale.
    /// </summary>
    private const float MinLabelSpacing = 38;
    /// <summary>
    /// Caps how many beat lines one DrawGrid call draws, however small the beat is relative to the
    /// window.
    /// </summary>
    private const int MaxGridLines = 512;
    private const string StartHint = "ダブルクリックでスタート／ストップ";
    /// <summary>
    /// Maps the visible time window [Start, Start + Visible] linearly onto [Left, Left + Width].
    /// Example: Left 100, Width 800, Start 2, Visible 4 gives X(3) = 100 + 1/4 * 800 = 300, and
    /// SecondsAtX(300) = 3. X is not clamped, so times outside the window give x outside the plot.
    /// </summary>
    private readonly record struct TimeAxis(
        double Left,
        double Width,
        double Start,
        double Visible) : IEquatable<TimeAxis> {
        public double Left { get; init; } = Left;
        public double Width { get; init; } = Width;
        public double Start { get; init; } = Start;
        public double Visible { get; init; } = Visible;
        public double Right => Left + Width;
        public double X(double seconds)
            => Left + (seconds - Start) / Visible * Width;
        public double SecondsAtX(double x)
            => Start + (x - Left) / Width * Visible;
        public double End => Start + Visible;
    }

    /// <summary>
    /// StaffBottom splits the plot: the pitch area runs from PlotTop to StaffBottom and the level
    /// strip from StaffBottom to PlotBottom. It equals PlotBottom when there is no strip.
    /// </summary>
    private readonly record struct VoiceGraphLayout(
        double PlotLeft,
        double PlotRight,
        double PlotTop,
        double PlotBottom,
        double StaffBottom,
        TimeAxis Axis,
        float Scale,
        bool Compact,
        float Padding,
        float HeaderHeight,
        float LabelGutter) : IEquatable<VoiceGraphLayout> {
        public double PlotLeft { get; init; } = PlotLeft;
        public double PlotRight { get; init; } = PlotRight;
        public double PlotTop { get; init; } = PlotTop;
        public double PlotBottom { get; init; } = PlotBottom;
        public double StaffBottom { get; init; } = StaffBottom;
        public TimeAxis Axis { get; init; } = Axis;
        public float Scale { get; init; } = Scale;
        public bool Compact { get; init; } = Compact;
        public float Padding { get; init; } = Padding;
        public float HeaderHeight { get; init; } = HeaderHeight;
        public float LabelGutter { get; init; } = LabelGutter;
    }

    /// <summary>
    /// Returns false when the rectangle is under 8 px on a side or the plot is under 24 px; callers
    /// then draw nothing and report no marker.
    /// </summary>
    static bool TryLayout(
        WorldVoiceGraphItemState item,
        Windows.Foundation.Rect rect,
        out VoiceGraphLayout layout) {
        layout = default;
        if (rect.Width < 8 || rect.Height < 8) return false;
        // Scale is measured against a 1280 by 420 reference and then clamped. Example: 640 by 420
        // gives min(0.5, 1.0) = 0.5, which is raised to 0.55.
        float scale = Math.Clamp((float)Math.Min(rect.Width / 1280.0, rect.Height / 420.0), 0.55f, 2.2f);
        // Compact mode sets the header height and label gutter to zero; Draw also skips the center
        // message in this mode.
        bool compact = rect.Width < 320 || rect.Height < 160;
        float padding = 10 * scale;
        float headerHeight = compact ? 0 : 24 * scale;
        // The note-name gutter is reserved left of the plot only when the staff is shown and the
        // card is not compact.
        float labelGutter = item.ShowStaff && !compact ? 30 * scale : 0;
        double plotLeft = rect.X + padding + labelGutter;
        double plotRight = rect.Right - padding;
        double plotTop = rect.Y + padding + headerHeight;
        double plotBottom = rect.Bottom - padding;
        if (plotRight - plotLeft < 24 || plotBottom - plotTop < 24) return false;
        // The level strip takes 28% of the plot height, with a minimum of 20 px.
        double levelHeight = item.ShowLevel
            ? Math.Max(20, (plotBottom - plotTop) * 0.28) : 0;
        double staffBottom = plotBottom - levelHeight;
        // When the strip would leave under 20 px for pitch, it is dropped. StaffBottom then equals
        // PlotBottom, Draw's levelHeight is 0 and DrawLevel is skipped.
        if (staffBottom - plotTop < 20) staffBottom = plotBottom;
        // Example: RecordSeconds 10 and zoom 4 give 2.5 visible seconds, and the scroll is clamped
        // to 0 to 7.5. A record length below 1 counts as 1, zoom is held to 1 to 8, and at least
        // 0.5 s is always visible.
        double recordSeconds = Math.Max(1, item.RecordSeconds);
        double zoom = Math.Clamp(item.TimeZoom, 1.0, 8.0);
        double visibleSeconds = Math.Max(0.5, recordSeconds / zoom);
        double start = Math.Clamp(
            item.TimeScrollSeconds, 0, Math.Max(0, recordSeconds - visibleSeconds));
        layout = new(
            plotLeft,
            plotRight,
            plotTop,
            plotBottom,
            staffBottom,
            new(plotLeft, plotRight - plotLeft, start, visibleSeconds),
            scale,
            compact,
            padding,
            headerHeight,
            labelGutter);
        return true;
    }

    /// <summary>
    /// Gives the vertical line for a playback position using the same layout as Draw. Returns false
    /// for a non-finite time, a failed layout, or a time outside the visible window.
    /// </summary>
    public static bool TryPlaybackMarker(
        WorldVoiceGraphItemState item,
        Windows.Foundation.Rect rect,
        double seconds,
        out float x,
        out float top,
        out float bottom) {
        x = top = bottom = 0;
        if (!double.IsFinite(seconds)
            || !TryLayout(item, rect, out var layout)) return false;
        TimeAxis axis = layout.Axis;
        if (seconds < axis.Start || seconds > axis.End) return false;
        x = (float)axis.X(seconds);
        top = (float)layout.PlotTop;
        bottom = (float)layout.PlotBottom;
        return true;
    }

    /// <summary>
    /// Passes through the shared text format pool's OffThreadCount.
    /// </summary>
    internal static long TextFormatOffThreadCount => textFormats.OffThreadCount;
    /// <summary>
    /// One pool serves all drawing calls; its constructor gets a callback that does nothing.
    /// </summary>
    static readonly Win2DTextFormatPool textFormats = new(_ => { });

    public static void Draw(
        CanvasDrawingSession drawing,
        WorldVoiceGraphItemState item,
        Windows.Foundation.Rect rect,
        float sharedBpm,
        bool hasTempo,
        long unixNowMs) {
        if (!TryLayout(item, rect, out var layout)) return;
        // Waiting is possible only while recording; the live take is shown while recording, even
        // while waiting for sound.
        bool recording = item.IsRecording(unixNowMs);
        bool waiting = recording && item.IsWaitingForSound;
        WorldVoiceTake take = recording ? item.LiveTake : item.Take;
        float scale = layout.Scale;
        bool compact = layout.Compact;
        float padding = layout.Padding;
        float headerHeight = layout.HeaderHeight;
        float labelGutter = layout.LabelGutter;
        double plotLeft = layout.PlotLeft;
        double plotRight = layout.PlotRight;
        double plotTop = layout.PlotTop;
        double plotBottom = layout.PlotBottom;
        double staffBottom = layout.StaffBottom;
        double levelHeight = plotBottom - staffBottom;
        // Corner radius is 8% of the shorter side, capped at 16.
        float radius = (float)Math.Min(16, Math.Min(rect.Width, rect.Height) * 0.08);
        drawing.FillRoundedRectangle(rect, radius, radius, ToColor(item.BackgroundColor));
        float bpm = item.GridBpm(sharedBpm, hasTempo);
        // Grid beats are offset by the stored take's start beat so bar lines match that take;
        // while recording or with no take the offset is 0.
        float startBeat = !recording && !item.Take.IsEmpty ? item.TakeStartBeat : 0;
        var axis = layout.Axis;
        (int lower, int upper) = item.Range != WorldVoiceGraphRange.Auto
            ? WorldVoiceGraphScale.Bounds(item.Range)
            : WorldVoiceGraphScale.AutoBounds(take);
        // A fixed Range uses its own bounds, while Auto derives them from the take; both are
        // converted to staff positions.
        float low = WorldVoiceGraphScale.StaffPosition(lower);
        float high = WorldVoiceGraphScale.StaffPosition(upper);
        // Keeps the span at least half a staff position so MapY never divides by zero or a
        // near-zero span.
        if (high - low < 0.5f) high = low + 0.5f;
        // The clip starts at rect.X + padding, so it includes the label gutter and staff labels
        // drawn there stay visible. It excludes the header, and both sizes are kept at least 1.
        var clip = new Windows.Foundation.Rect(
            rect.X + padding,
            plotTop,
            Math.Max(1, plotRight - rect.X - padding),
            Math.Max(1, plotBottom - plotTop));
        // Drawing order sets layering: grid, staff, guide bars, pitch trace, level strip, then
        // playhead on top.
        using (drawing.CreateLayer(1f, clip)) {
            if (item.ShowGrid)
                DrawGrid(
                    drawing,
                    axis,
                    plotTop,
                    plotBottom,
                    bpm,
                    startBeat,
                    item,
                    scale,
                    compact);
            if (item.ShowStaff)
                DrawStaff(
                    drawing,
                    item,
                    axis,
                    plotTop,
                    staffBottom,
                    low,
                    high,
                    scale,
                    compact,
                    labelGutter);
            DrawNoteSegments(
                drawing,
                item,
                take,
                axis,
                plotTop,
                staffBottom,
                low,
                high,
                scale,
                compact);
            DrawPitch(
                drawing,
                item,
                take,
                axis,
                plotTop,
                staffBottom,
                low,
                high,
                scale);
            if (levelHeight > 0) DrawLevel(drawing, item, take, axis, staffBottom, plotBottom);
            // The playhead marks the end of the live take and appears only once sound has started
            // the recording.
            if (recording && !waiting)
                DrawPlayhead(drawing, take, axis, plotTop, plotBottom);
        }
        // HeaderHeight is 0 in compact mode, so the header appears only on full-size cards. The
        // last argument shows the start hint when a stored take is present.
        if (headerHeight > 0)
            DrawHeader(
                drawing,
                item,
                take,
                rect,
                padding,
                headerHeight,
                bpm,
                recording,
                waiting,
                unixNowMs,
                scale,
                !recording && !take.IsEmpty);
        // Compact cards end here without a center message.
        if (compact) return;
        if (waiting) {
            DrawCenterMessage(
                drawing,
                item,
                plotLeft,
                plotRight,
                plotTop,
                staffBottom,
                scale,
                "声を出すと録音がはじまります",
                Windows.UI.Color.FromArgb(208, 255, 216, 160));
        } else if (!recording && take.IsEmpty) {
            DrawCenterMessage(
                drawing,
                item,
                plotLeft,
                plotRight,
                plotTop,
                staffBottom,
                scale,
                StartHint,
                Windows.UI.Color.FromArgb(152, 224, 236, 255));
        }
    }

    /// <summary>
    /// Draws a line on every beat, stronger at bar starts, with 1-based measure numbers when bars
    /// are wide enough.
    /// </summary>
    static void DrawGrid(
        CanvasDrawingSession drawing,
        TimeAxis axis,
        double top,
        double bottom,
        float bpm,
        float startBeat,
        WorldVoiceGraphItemState item,
        float scale,
        bool compact) {
        // BPM is floored at 1 so the division is always defined; 120 BPM gives 0.5 s per beat.
        double beatSeconds = 60 / Math.Max(1f, bpm);
        int beats = Math.Clamp(item.BeatsPerBar, 2, 12);
        Windows.UI.Color lineColor = Windows.UI.Color.FromArgb(128, 200, 216, 240);
        Windows.UI.Color secondaryColor = Windows.UI.Color.FromArgb(48, 176, 192, 216);
        // This is the pixel width of a whole bar, not a beat; measure numbers need at least 34 px.
        double beatWidth = axis.Width * (beats * beatSeconds / axis.Visible);
        // Beat i sits at (i - startBeat) * beatSeconds, so indices count from the take's start
        // beat. The epsilon keeps lines that fall exactly on the window edges. Example: startBeat
        // 2, window 0 to 4 s, 0.5 s beats gives beats 2 through 10.
        int firstBeat = (int)Math.Ceiling(startBeat + axis.Start / beatSeconds - 1e-6);
        int lastBeat = (int)Math.Floor(startBeat + axis.End / beatSeconds + 1e-6);
        // Limits the loop to MaxGridLines + 1 lines.
        if (lastBeat - firstBeat > MaxGridLines) lastBeat = firstBeat + MaxGridLines;
        for (int beatIndex = firstBeat; beatIndex <= lastBeat; beatIndex++) {
            double seconds = (beatIndex - startBeat) * beatSeconds;
            double x = axis.X(seconds);
            // Lines more than half a pixel outside the plot are skipped.
            if (x < axis.Left - 0.5 || x > axis.Right + 0.5) continue;
            // Modulo keeps beats before the take start, which have negative indices, on the
            // correct bar boundaries.
            bool primary = Modulo(beatIndex, beats) == 0;
            drawing.DrawLine(
                (float)x,
                (float)top,
                (float)x,
                (float)bottom,
                primary ? lineColor : secondaryColor,
                primary ? 1.6f * scale : 1f);
            // A label also needs 26 * scale of room before the plot's right edge.
            if (primary && !compact && beatWidth >= 34
                && x + 26 * scale <= axis.Right) {
                // Floor division: beatIndex 8 with 4 beats per bar gives measure 3, and beat -4
                // gives measure 0.
                int measure = (int)Math.Floor(beatIndex / (double)beats) + 1;
                drawing.DrawText(
                    measure.ToString(CultureInfo.InvariantCulture),
                    new Vector2((float)(x + 3), (float)top),
                    Windows.UI.Color.FromArgb(168, 200, 216, 240),
                    Format(
                        drawing,
                        item,
                        11 * scale,
                        CanvasHorizontalAlignment.Left));
            }
        }
    }

    /// <summary>
    /// Draws horizontal lines on every second whole staff position, keeping the same parity as
    /// c4Position. Positions from c4Position to a5Position get the stronger staff line and the rest
    /// get faint ledger-style lines.
    /// </summary>
    static void DrawStaff(
        CanvasDrawingSession drawing,
        WorldVoiceGraphItemState item,
        TimeAxis axis,
        double top,
        double bottom,
        float lowPosition,
        float highPosition,
        float scale,
        bool compact,
        float labelGutter) {
        Windows.UI.Color line = Windows.UI.Color.FromArgb(112, 216, 228, 244);
        Windows.UI.Color halfLine = Windows.UI.Color.FromArgb(40, 216, 228, 244);
        // Only whole positions inside the visible pitch range are drawn.
        int firstPosition = (int)Math.Ceiling(lowPosition);
        int lastPosition = (int)Math.Floor(highPosition);
        int c4Position = (int)WorldVoiceGraphScale.StaffPosition(
            WorldVoiceGraphScale.StaffLineMidi[0]);
        int[] staffLines = WorldVoiceGraphScale.StaffLineMidi;
        int a5Position = (int)WorldVoiceGraphScale.StaffPosition(
            staffLines[^1]);
        for (int position = firstPosition; position <= lastPosition; position++) {
            // Modulo handles positions below c4Position, where the difference is negative.
            if (Modulo(position - c4Position, 2) != 0) continue;
            bool staffLine = position >= c4Position && position <= a5Position;
            double y = MapY(
                position,
                lowPosition,
                highPosition,
                top,
                bottom);
            drawing.DrawLine(
                (float)axis.Left,
                (float)y,
                (float)axis.Right,
                (float)y,
                staffLine ? line : halfLine,
                staffLine ? 1.2f : 1f);
            // Labels are right-aligned in the gutter and end 4 * scale before the plot's left
            // edge.
            if (!compact && labelGutter > 0) {
                int midi = WorldVoiceGraphScale.MidiForStaffPosition(position);
                drawing.DrawText(
                    WorldVoiceGraphScale.NoteName(midi),
                    new Windows.Foundation.Rect(
                        axis.Left - labelGutter,
                        y - 8 * scale,
                        labelGutter - 4 * scale,
                        20 * scale),
                    staffLine
                        ? Windows.UI.Color.FromArgb(160, 216, 228, 244)
                        : Windows.UI.Color.FromArgb(96, 216, 228, 244),
                    Format(
                        drawing,
                        item,
                        11 * scale,
                        CanvasHorizontalAlignment.Right));
            }
        }
    }

    /// <summary>
    /// Joins successive valid pitch samples with line segments. A non-finite sample or one outside
    /// the padded window clears drawing2Lines, so the next valid sample starts a new piece with a
    /// dot instead of a line across the gap.
    /// </summary>
    static void DrawPitch(
        CanvasDrawingSession drawing,
        WorldVoiceGraphItemState item,
        WorldVoiceTake take,
        TimeAxis axis,
        double top,
        double bottom,
        float lowPosition,
        float highPosition,
        float scale) {
        if (take.IsEmpty) return;
        Windows.UI.Color color = ToColor(item.PitchColor);
        float lineWidth = Math.Max(2, 3 * scale);
        bool drawing2Lines = false;
        double previousX = 0, previousY = 0;
        for (int index = 0; index < take.Count; index++) {
            float midi = take.MidiAt(index);
            if (!float.IsFinite(midi)) {
                drawing2Lines = false;
                continue;
            }
            double seconds = take.SecondsAt(index);
            // The window is widened by one sample interval so segments crossing an edge are still
            // drawn; the clip layer trims them.
            if (seconds < axis.Start - take.IntervalMs / 1000.0
                || seconds > axis.End + take.IntervalMs / 1000.0) {
                drawing2Lines = false;
                continue;
            }
            double x = axis.X(seconds);
            // Pitches outside the range are clamped, so they ride along the top or bottom edge
            // instead of leaving the plot.
            double y = MapY(
                Math.Clamp(
                    WorldVoiceGraphScale.StaffPosition(midi),
                    lowPosition,
                    highPosition),
                lowPosition,
                highPosition,
                top,
                bottom);
            if (drawing2Lines)
                drawing.DrawLine(
                    (float)previousX,
                    (float)previousY,
                    (float)x,
                    (float)y,
                    color,
                    lineWidth);
            else
                drawing.FillCircle(
                    new Vector2((float)x, (float)y),
                    lineWidth * 0.5f,
                    color);
            previousX = x;
            previousY = y;
            drawing2Lines = true;
        }
    }

    /// <summary>
    /// Groups consecutive samples that round to the same NearestNote into runs; a negative note
    /// means no note and is skipped. Example: 10 ms interval and a 12-sample run give 120 ms, which
    /// draws a guide bar but no label.
    /// </summary>
    static void DrawNoteSegments(
        CanvasDrawingSession drawing,
        WorldVoiceGraphItemState item,
        WorldVoiceTake take,
        TimeAxis axis,
        double top,
        double bottom,
        float lowPosition,
        float highPosition,
        float scale,
        bool compact) {
        if (take.IsEmpty) return;
        Windows.UI.Color labelColor = Windows.UI.Color.FromArgb(224, 255, 255, 255);
        CanvasTextFormat format = Format(
            drawing,
            item,
            18 * scale,
            CanvasHorizontalAlignment.Left);
        float guideWidth = Math.Max(7, 11 * scale);
        double previousLabelX = double.NegativeInfinity;
        bool labels = item.ShowNoteNames && !compact;
        int index = 0;
        while (index < take.Count) {
            int note = WorldVoiceGraphScale.NearestNote(take.MidiAt(index));
            if (note < 0) {
                index++;
                continue;
            }
            int next = index + 1;
            while (next < take.Count
                && WorldVoiceGraphScale.NearestNote(take.MidiAt(next))
                    == note) next++;
            int durationMs = (next - index) * take.IntervalMs;
            double start = take.SecondsAt(index);
            // The end of the run includes the last sample's own interval.
            double end = take.SecondsAt(next - 1) + take.IntervalMs / 1000.0;
            float position = WorldVoiceGraphScale.StaffPosition(note);
            bool visible = position >= lowPosition && position <= highPosition;
            if (durationMs >= MinGuideMs && visible && end > axis.Start && start < axis.End) {
                double y = MapY(
                    position,
                    lowPosition,
                    highPosition,
                    top,
                    bottom);
                // The guide bar is cut to the visible window and drawn only if at least 1 px
                // remains.
                double left = axis.X(Math.Max(start, axis.Start));
                double right = axis.X(Math.Min(end, axis.End));
                if (right - left >= 1)
                    drawing.DrawLine(
                        (float)left,
                        (float)y,
                        (float)right,
                        (float)y,
                        ToColor(item.GuideColor),
                        guideWidth);
            }
            // A label is drawn only when the run starts inside the window, so a run scrolled in
            // from the left gets a bar but no name.
            if (labels && durationMs >= MinLabelMs && visible
                && start >= axis.Start && start <= axis.End) {
                double left = axis.X(start);
                // previousLabelX begins at negative infinity, so the first eligible label always
                // draws; later ones need MinLabelSpacing * scale of distance, measured from label
                // starts.
                if (left - previousLabelX >= MinLabelSpacing * scale) {
                    double y = MapY(
                        position,
                        lowPosition,
                        highPosition,
                        top,
                        bottom);
                    drawing.DrawText(
                        WorldVoiceGraphScale.NoteName(note),
                        new Vector2((float)left, (float)(y - 26 * scale)),
                        labelColor,
                        format);
                    previousLabelX = left;
                }
            }
            index = next;
        }
    }

    /// <summary>
    /// Draws a center baseline, even for an empty take, then one bar per sample with positive
    /// level, symmetric about that line.
    /// </summary>
    static void DrawLevel(
        CanvasDrawingSession drawing,
        WorldVoiceGraphItemState item,
        WorldVoiceTake take,
        TimeAxis axis,
        double top,
        double bottom) {
        double y = (top + bottom) / 2;
        // Half the strip height minus 1 px. A strip 2 px tall or less gives half <= 0 and only the
        // baseline is drawn.
        double half = (bottom - top) / 2 - 1;
        drawing.DrawLine(
            (float)axis.Left,
            (float)y,
            (float)axis.Right,
            (float)y,
            Windows.UI.Color.FromArgb(64, 200, 216, 240),
            1);
        if (take.IsEmpty || half <= 0) return;
        Windows.UI.Color color = ToColor(item.LevelColor);
        // Each bar spans one sample interval in pixels, at least 1 px.
        double barWidth = Math.Max(
            1,
            axis.Width * (take.IntervalMs / 1000.0 / axis.Visible));
        for (int index = 0; index < take.Count; index++) {
            float level = take.LevelAt(index);
            if (level <= 0) continue;
            double seconds = take.SecondsAt(index);
            // A one-interval margin on the left keeps a bar that starts just before the window; on
            // the right, width is trimmed to the plot edge.
            if (seconds < axis.Start - take.IntervalMs / 1000.0
                || seconds > axis.End) continue;
            double x = axis.X(seconds);
            // Height is at least 1 px; level 0.5 with half 20 gives a bar 20 px tall, centered on
            // y.
            double height = Math.Max(1, half * level);
            double width = Math.Min(barWidth, axis.Right - x);
            if (width <= 0) continue;
            drawing.FillRectangle(
                new Windows.Foundation.Rect(
                    x,
                    y - height,
                    width,
                    height * 2),
                color);
        }
    }

    static void DrawPlayhead(
        CanvasDrawingSession drawing,
        WorldVoiceTake take,
        TimeAxis axis,
        double top,
        double bottom) {
        // The playhead sits at the take's current duration, which is where recording has reached,
        // and is hidden outside the window.
        double seconds = take.DurationSeconds;
        if (seconds < axis.Start || seconds > axis.End) return;
        double x = axis.X(seconds);
        drawing.DrawLine(
            (float)x,
            (float)top,
            (float)x,
            (float)bottom,
            Windows.UI.Color.FromArgb(224, 255, 106, 106),
            2);
    }

    static void DrawHeader(
        CanvasDrawingSession drawing,
        WorldVoiceGraphItemState item,
        WorldVoiceTake take,
        Windows.Foundation.Rect rect,
        float padding,
        float headerHeight,
        float bpm,
        bool recording,
        bool waiting,
        long unixNowMs,
        float scale,
        bool showHint) {
        // Title size is 14 * scale but never under 11.
        float titleSize = Math.Max(11, 14 * scale);
        Windows.UI.Color titleColor = Windows.UI.Color.FromArgb(232, 255, 255, 255);
        double textTop = rect.Y + padding * 0.5;
        string owner = recording
            ? item.RecordingUserName.Length > 0 ? item.RecordingUserName : "録音中"
            : item.TakeUserName;
        if (recording) {
            // Toggles every 500 ms: 1250 ms gives 2 (even, full color) and 1600 ms gives 3 (dimmed
            // to alpha 96).
            bool blink = unixNowMs / 500 % 2 == 0;
            Windows.UI.Color dot = waiting
                ? Windows.UI.Color.FromArgb(255, 255, 200, 74)
                : Windows.UI.Color.FromArgb(255, 255, 74, 74);
            drawing.FillCircle(
                new Vector2(
                    (float)(rect.X + padding + 5 * scale),
                    (float)(textTop + headerHeight / 2f)),
                5 * scale,
                blink
                    ? dot
                    : Windows.UI.Color.FromArgb(96, dot.R, dot.G, dot.B));
            owner = owner.Length > 0
                ? owner + " が" + (waiting ? "待機中" : "録音中")
                : waiting ? "待機中" : "録音中";
        }
        if (owner.Length > 0)
            drawing.DrawText(
                owner,
                new Vector2(
                    (float)(rect.X + padding + (recording ? 16 * scale : 0)),
                    (float)textTop),
                titleColor,
                Format(
                    drawing,
                    item,
                    titleSize,
                    CanvasHorizontalAlignment.Left));
        if (showHint)
            drawing.DrawText(
                StartHint,
                new Windows.Foundation.Rect(
                    rect.X + padding,
                    textTop,
                    Math.Max(1, rect.Width - padding * 2),
                    headerHeight),
                Windows.UI.Color.FromArgb(128, 224, 236, 255),
                Format(
                    drawing,
                    item,
                    titleSize * 0.86f,
                    CanvasHorizontalAlignment.Center));
        // BPM is rounded to a whole number. The time shows the take duration to one decimal over
        // the record length, and the zoom suffix appears only above 1.001.
        string bpmText = $"BPM {Math.Round((double)bpm):0}";
        double duration = take.DurationSeconds;
        string timeText = recording || !take.IsEmpty
            ? $"{duration:0.0} / {item.RecordSeconds}.0 秒"
            : $"{item.RecordSeconds} 秒";
        string zoomText = item.TimeZoom > 1.001
            ? $"   ×{item.TimeZoom:0.#}" : "";
        drawing.DrawText(
            $"{bpmText}   {timeText}{zoomText}",
            new Windows.Foundation.Rect(
                rect.X + padding,
                textTop,
                Math.Max(1, rect.Width - padding * 2),
                headerHeight),
            Windows.UI.Color.FromArgb(176, 232, 240, 255),
            Format(drawing, item, titleSize, CanvasHorizontalAlignment.Right));
    }

    static void DrawCenterMessage(
        CanvasDrawingSession drawing,
        WorldVoiceGraphItemState item,
        double left,
        double right,
        double top,
        double bottom,
        float scale,
        string text,
        Windows.UI.Color color) {
        // A band 32 * scale tall centered vertically in the pitch area, spanning the plot width.
        var rect = new Windows.Foundation.Rect(
            left,
            (top + bottom) / 2 - 16 * scale,
            Math.Max(1, right - left),
            32 * scale);
        drawing.DrawText(
            text,
            rect,
            color,
            Format(drawing, item, 15 * scale, CanvasHorizontalAlignment.Center));
    }

    /// <summary>
    /// Maps a staff position to y, with low at the bottom and high at the top, clamped to the band.
    /// Example: low 0, high 10, top 100, bottom 300 and position 5 give 200. It depends on high
    /// &gt; low, which Draw ensures.
    /// </summary>
    static double MapY(
        float position,
        float low,
        float high,
        double top,
        double bottom) {
        double ratio = (position - low) / (high - low);
        return bottom - Math.Clamp(ratio, 0, 1) * (bottom - top);
    }

    /// <summary>
    /// Returns a non-negative remainder, so -1 with divisor 4 gives 3; a divisor of zero or less
    /// returns 0.
    /// </summary>
    static int Modulo(int value, int divisor) {
        if (divisor <= 0) return 0;
        int result = value % divisor;
        return result < 0 ? result + divisor : result;
    }

    static Windows.UI.Color ToColor(WorldColor color)
        => Windows.UI.Color.FromArgb(color.A, color.R, color.G, color.B);

    /// <summary>
    /// Takes a format from the shared pool, with size clamped to 6 to 96. Alignment and wrapping
    /// are not part of the pool request, so they are set on the returned format on every call
    /// before it is used.
    /// </summary>
    static CanvasTextFormat Format(
        CanvasDrawingSession drawing,
        WorldVoiceGraphItemState item,
        float size,
        CanvasHorizontalAlignment alignment) {
        var family = AppFonts.Win2DFamilyOf(item.FontFamily, 400);
        var format = textFormats.Get(
            drawing,
            family,
            Math.Clamp(size, 6, 96),
            FontWeights.Normal,
            Windows.UI.Text.FontStyle.Normal);
        format.HorizontalAlignment = alignment;
        format.VerticalAlignment = CanvasVerticalAlignment.Top;
        format.WordWrapping = CanvasWordWrapping.NoWrap;
        return format;
    }
}

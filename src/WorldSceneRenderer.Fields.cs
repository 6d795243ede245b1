/*
 * Holds the renderer's long-lived state: per-item caches keyed by item id, sets of keys already
 * reported so each problem is logged once, lists reused from frame to frame, static colour and
 * text tables built once when the type is first used, and two small holder classes for calendar
 * surfaces and held text layouts. The YouTube chat and commenter sources are static delegates, so
 * one assignment changes the source for every renderer instance.
 */
using System.Globalization;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldSceneRenderer : IDisposable
{
    private readonly List<WorldCheersParticipantState> cheersActive = [];
    private readonly Dictionary<string, CalendarSurface> calendarSurfaces = new(StringComparer.Ordinal);
    /// <summary>
    /// The ordinal comparer makes keys that differ only by letter case separate entries.
    /// </summary>
    private readonly HashSet<string> reportedItemDrawFailures = new(StringComparer.Ordinal);
    private readonly WorldMvLyricsRenderer mvLyricsRenderer = new();
    private readonly List<WorldAvatarState> avatarDrawOrder = [];
    private readonly WorldEffectRenderer effectRenderer = new();
    /// <summary>
    /// Starts at 1, meaning no scaling until another value is assigned.
    /// </summary>
    private double displayScale = 1;
    private WorldCanvasSize sceneCanvas = WorldCanvasSize.Landscape;
    private double backgroundZoomForOutput = 1;
    private readonly HashSet<string> reportedUndrawableItems = new(StringComparer.Ordinal);
    /// <summary>
    /// Built once when the type is first used and shared by every instance.
    /// </summary>
    private static readonly string[] TicTacToeRuleTexts = BuildTicTacToeRuleTexts();
    private static readonly string[][] TicTacToeFreeTurnTexts = BuildTicTacToeFreeTurnTexts();
    // Speaker positions in the photo, as a fraction of its width.
    private static readonly double[] JukeboxSpeakerX = { 0.1426, 0.8574 };
    // Buzzer cross: near-black keyline over a light fill.
    private static readonly Color BuzzerCrossEdge = Color.FromArgb(0xF0, 0x12, 0x14, 0x1E);
    private static readonly Color BuzzerCrossFill = Color.FromArgb(0xFF, 0xF4, 0xF6, 0xFA);
    // Key-cap: soft shadow, rim light in the button amber.
    private static readonly Color BuzzerPlateShadow = Color.FromArgb(0x55, 0, 0, 0);
    private static readonly Color BuzzerPlateEdge = Color.FromArgb(0xFF, 0xF2, 0xC1, 0x4E);

    private static readonly string[] ClockGlyphStrings = BuildClockGlyphStrings();
    /// <summary>
    /// Entry n is n written with invariant culture, for 0 through MaxSides, so the array has
    /// MaxSides + 1 entries and a face value can index it directly; if MaxSides were 6 it would
    /// hold "0" to "6".
    /// </summary>
    private static readonly string[] DiceNumberTexts = Enumerable
        .Range(0, WorldDiceItemState.MaxSides + 1)
        .Select(n => n.ToString(CultureInfo.InvariantCulture))
        .ToArray();
    private static readonly Color DiceNumberColor = Color.FromArgb(0xFF, 0x1B, 0x21, 0x3A);
    private static readonly Color CoinFaceColor = Color.FromArgb(0xFF, 0xD9, 0xB8, 0x4E);
    private static readonly Color RouletteRimColor = Color.FromArgb(0xFF, 0x4A, 0x2A, 0x16);
    private static readonly Color RouletteRimHighlight = Color.FromArgb(0xFF, 0xD9, 0xA4, 0x41);
    private static readonly Color RouletteSeparatorColor = Color.FromArgb(0x8C, 0x3A, 0x22, 0x14);
    private static readonly Color RouletteHubColor = Color.FromArgb(0xFF, 0x3A, 0x22, 0x14);
    private static readonly Color RouletteNeedleColor = Color.FromArgb(0xFF, 0xF2, 0xC1, 0x4E);
    private static readonly Color RouletteNeedleEdge = Color.FromArgb(0xFF, 0x5A, 0x34, 0x10);
    private static readonly Color RouletteWinGlow = Color.FromArgb(0x5A, 0xFF, 0xFF, 0xFF);
    /// <summary>
    /// Keyed on the text together with the font family, weight and style, so the same clock string
    /// in another font gets its own measured rects.
    /// </summary>
    private readonly Dictionary<(string Text, string Family, WorldItemFontWeight Weight,
        WorldItemFontStyle Style), Rect[]> clockGlyphMetrics = new();
    private readonly List<int> clockGlyphIndices = [];
    private readonly Dictionary<string, LayoutTextHold> layoutTextHolds = new(StringComparer.Ordinal);
    private readonly HashSet<string> reportedExtremeTextBlocks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DiceSlot> diceSlots = new(StringComparer.Ordinal);
    /// <summary>
    /// The dice lists are fields, not locals, so one instance is reused across calls.
    /// </summary>
    private readonly List<(DiceSlot Slot, WorldDiceItemState Item, DiceKey Key)> diceFrame = [];
    private readonly List<(WorldDiceShape Shape, WorldDicePose Pose)> dicePoses = [];
    private readonly List<string> diceExpired = [];
    private readonly Dictionary<string, RouletteResources> rouletteCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SetlistMotionState> setlistMotions = new(StringComparer.Ordinal);
    private readonly Dictionary<ShapeKey, CachedShape> shapeCache = new();
    private readonly Dictionary<string, ShapeItemResources> shapeItemCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The two strings are the clipper's identifiers, one ASCII and one Japanese; they are passed
    /// as given.
    /// </summary>
    private readonly WorldRectClipper textClipper = new("text-clip-interop", "文字の切り抜き");
    /// <summary>
    /// Each key maps to a list, so several cached layouts can share one key.
    /// </summary>
    private readonly Dictionary<TextLayoutKey, List<CachedTextLayout>> textLayoutCache = [];
    /// <summary>
    /// Keyed on the layout object itself, so entries belong to one specific layout instance.
    /// </summary>
    private readonly Dictionary<CanvasTextLayout, CanvasGeometry> textGeometryCache = new();
    private readonly Dictionary<CanvasTextLayout, Rect> textInkCache = [];
    private readonly List<CanvasTextLayout> retiredTextLayouts = [];
    /// <summary>
    /// Font specs are compared ignoring case, so two specs that differ only in capitals count as
    /// the same rejected spec.
    /// </summary>
    private readonly HashSet<string> rejectedTextFontSpecs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at -1, which differs from zero and from any positive generation count.
    /// </summary>
    private int textFontGeneration = -1;
    private readonly List<IDisposable> retiredDrawResources = [];
    private readonly Dictionary<string, TurnLabelFade> turnLabelFades = [];
    private readonly Dictionary<string, VoiceGraphSurface> voiceGraphSurfaces = new(StringComparer.Ordinal);
    private readonly Dictionary<string, VrmSlot> vrmSlots = new(StringComparer.Ordinal);
    private readonly List<(VrmSlot Slot, WorldAvatarState Avatar)> vrmFrame = [];
    private readonly List<string> vrmExpired = [];
    private readonly WorldVrmLookSelector vrmLook = new();

    /// <summary>
    /// -1 marks that no frame has been recorded yet.
    /// </summary>
    private long youTubeLayoutFrame = -1;
    private WorldYouTubeSettings youTubeWorld = WorldYouTubeSettings.None;
    private readonly Dictionary<string, YouTubeChatLines> youTubeChatLines = new(StringComparer.Ordinal);
 
    private readonly Dictionary<CanvasTextLayout, double> youTubeLayoutHeights
        = new();
    private readonly Dictionary<CanvasTextLayout, double> youTubeLayoutWidths
        = new();
    private readonly Dictionary<string, Microsoft.Graphics.Canvas.CanvasBitmap> youTubeIcons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Text, bool Live, bool Replaying, YouTubeFeedStatus Status, string Badges)> youTubeChatHeaders = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Author, string Lead, string Tail)> youTubeCommentInline = new(StringComparer.Ordinal);
    private readonly Dictionary<string, YouTubeCommentersFit> youTubeCommentersFits = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Text, int Count, string Body)> youTubeCommentersHeaders = new(StringComparer.Ordinal);
    // One shown-at instant per item, stored with the identity of the name set it was taken for.
    private readonly Dictionary<string, (long FormatId, long ShownAt)> youTubeCreditsShown = new(StringComparer.Ordinal);
    private long youTubeNameLayoutFrame = -1;
    /// <summary>
    /// Static and assignable, so it can be swapped for every renderer at once; the default asks the
    /// shared YouTubeLiveHub instance for the given source and view, passing false as the third
    /// argument.
    /// </summary>
    internal static Func<string, YouTubeChatView, YouTubeChatSnapshot?> YouTubeChatSource
        = (source, view) => YouTubeLiveHub.Instance.GetChat(source, view, false);
    /// <summary>
    /// The default always requests the All view and passes YouTubeCommentersSignedIn, which is read
    /// each time the delegate runs.
    /// </summary>
    internal static Func<string, YouTubeChatSnapshot?> YouTubeCommentersSource
        = source => YouTubeLiveHub.Instance.GetChat(
            source, YouTubeChatView.All, YouTubeCommentersSignedIn);

    /// <summary>
    /// Pairs a render target with the size it was drawn at and a separate pending size with the
    /// time it was first requested. Dispose nulls Bitmap after releasing it, so a second Dispose
    /// does nothing.
    /// </summary>
    private sealed class CalendarSurface : IDisposable
    {
        public string Key = "";
        public CanvasRenderTarget? Bitmap;
        public double RenderedWidth;
        public double RenderedHeight;
        public double PendingWidth;
        public double PendingHeight;
        public long PendingSinceMs;
        public long LastUsedFrame;

        public void Dispose()
        {
            Bitmap?.Dispose();
            Bitmap = null;
        }
    }

    /// <summary>
    /// Holds the font size and box a text layout is drawn at, apart from the size most recently
    /// requested and the time that request last changed.
    /// </summary>
    private sealed class LayoutTextHold
    {
        public float FontSize;
        public double Width;
        public double Height;
        // The size requested for this hold and when it last changed.
        public float RequestedFontSize;
        public double RequestedWidth;
        public double RequestedHeight;
        public long ChangedAtMs;
    }

    // DiceMotion and DiceFaceLayout stand in WorldSceneRenderer.Dice.cs.
}

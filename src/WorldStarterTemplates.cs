/*
 * Builds the starting item set for a new world from a template kind, and supplies the display name
 * and description of each kind. Create picks one of three base layouts from the canvas aspect
 * ratio, scales each layout rectangle to the canvas size, and creates the items in the order the
 * layout yields them. That order sets ZOrder, and every item gets the same colors and automatic
 * font sizing.
 */
namespace PribeZa;

// 利用目的から作る開始テンプレート。
// 配置は基準キャンバス上の座標で持ち、実際のキャンバスの大きさに写して作る。

internal static class WorldStarterTemplates
{
    /// <summary>
    /// Any kind not listed, including undefined values, gets the build-from-blank label.
    /// </summary>
    public static string Name(WorldStarterTemplateKind kind)
    {
        return kind switch
        {
            WorldStarterTemplateKind.Solo => "ソロ配信",
            WorldStarterTemplateKind.Collaboration => "コラボ配信",
            WorldStarterTemplateKind.Practice => "練習",
            _ => "空白から作る"
        };
    }

    /// <summary>
    /// Falls back to the blank-world description the same way Name does.
    /// </summary>
    public static string Description(WorldStarterTemplateKind kind)
    {
        return kind switch
        {
            WorldStarterTemplateKind.Solo => "曲名・時計・歌詞を配置します。中央はアバター用の空間です。",
            WorldStarterTemplateKind.Collaboration => "配信タイトル・伴奏名・時計・歌詞を配置します。中央に参加者のアバターを並べられます。",
            WorldStarterTemplateKind.Practice => "伴奏名・BPM・経過タイマー・歌詞を配置します。タイマーは停止状態から始まります。",
            _ => "背景だけのワールドを作ります。あとから好きなアイテムを追加できます。"
        };
    }

    /// <summary>横固定。キャンバスを渡す (Doc/world_canvas_size_study_2026-11.md §7.3)</summary>
    [Obsolete("横固定。キャンバスを渡す (Doc/world_canvas_size_study_2026-11.md §7.3)")]
    public static IReadOnlyList<WorldItemState> Create(WorldStarterTemplateKind kind)
    {
        // Forwards with a landscape canvas.
        return Create(kind, WorldCanvasSize.Landscape);
    }

    /// <summary>
    /// 各テンプレートを、キャンバスの向きに合う位置に並べて返す。
    /// 配置は基準キャンバス上の座標で持ち、いま作った場面の大きさで実座標に写す。
    /// </summary>
    public static IReadOnlyList<WorldItemState> Create(WorldStarterTemplateKind kind, WorldCanvasSize canvas)
    {
        var items = new List<WorldItemState>();
        var (baseWidth, baseHeight, layout) = LayoutFor(canvas);
        // The base sizes are doubles, so these divisions are floating point; example: a 720x1280
        // canvas takes the portrait base 1080x1920, so sx = sy = 2/3, and the portrait Solo lyrics
        // box (60, 600, 900, 260) becomes (40, 400, 600, 173.33).
        var sx = canvas.SceneWidth / baseWidth;
        var sy = canvas.SceneHeight / baseHeight;
        // An undefined kind throws; a defined kind that none of the layout switches lists yields
        // nothing, so the returned list is empty.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        foreach (var (itemKind, x, y, width, height, content) in layout(kind))
        {
            Add(itemKind, x, y, width, height, content);
        }

        return items;

        // Local function that captures sx, sy, canvas and items from the enclosing call.
        void Add(WorldItemKind itemKind, double x, double y, double width, double height, string? text = null)
        {
            var item = WorldItemFactory.Create(
                itemKind,
                Guid.NewGuid().ToString("N"),
                new WorldRect(x * sx, y * sy, width * sx, height * sy),
                canvas);
            // Uses the count before adding, so ZOrder runs 0, 1, 2 in yield order and later
            // entries get the higher value.
            item.ZOrder = items.Count;
            // Content is null for every item except the Text entries, which receive the literal
            // title from the layout.
            item.ApplyConfiguration(new WorldItemConfiguration
            {
                Foreground = "#FFFFFFFF",
                Background = "#E618202A",
                AutoFontSize = true,
                Content = text
            });
            items.Add(item);
        }
    }

    // 横は 1920x1080、縦・正方形はそれぞれのキャンバスで座標を持つ。
    // 位置だけを置き換え、構成（何をどう並べるか）は変えない。
    private delegate IEnumerable<(WorldItemKind, double, double, double, double, string?)> Layout(WorldStarterTemplateKind kind);

    /// <summary>
    /// A ratio of 1.4 or more picks landscape and 0.75 or less picks portrait; anything between
    /// uses the square base, so for a non-square canvas in that band sx and sy differ and the
    /// square layout is stretched.
    /// </summary>
    private static (double, double, Layout) LayoutFor(WorldCanvasSize canvas)
    {
        var ratio = canvas.SceneWidth / canvas.SceneHeight;
        if (ratio >= 1.4)
        {
            return (1920, 1080, LandscapeLayout);
        }
        if (ratio <= 0.75)
        {
            return (1080, 1920, PortraitLayout);
        }
        return (1080, 1080, SquareLayout);
    }

    /// <summary>
    /// Coordinates are on the 1920x1080 base; the middle band between the top row and the lyrics is
    /// left empty for the avatar.
    /// </summary>
    private static IEnumerable<(WorldItemKind, double, double, double, double, string?)> LandscapeLayout(
        WorldStarterTemplateKind kind)
    {
        switch (kind)
        {
            case WorldStarterTemplateKind.Solo:
                yield return (WorldItemKind.SongTitle, 96, 64, 1300, 110, null);
                yield return (WorldItemKind.Clock, 1510, 64, 314, 110, null);
                yield return (WorldItemKind.Lyrics, 160, 750, 1600, 250, null);
                break;
            case WorldStarterTemplateKind.Collaboration:
                yield return (WorldItemKind.Text, 96, 64, 1300, 110, "コラボ配信");
                yield return (WorldItemKind.Clock, 1510, 64, 314, 110, null);
                yield return (WorldItemKind.BgmTitle, 96, 190, 1300, 100, null);
                yield return (WorldItemKind.Lyrics, 96, 790, 1728, 220, null);
                break;
            case WorldStarterTemplateKind.Practice:
                yield return (WorldItemKind.BgmTitle, 96, 64, 1250, 110, null);
                yield return (WorldItemKind.Bpm, 1480, 64, 344, 110, null);
                // The timer sits under the BPM box in the right-hand column.
                yield return (WorldItemKind.CountdownTimer, 1440, 220, 384, 170, null);
                yield return (WorldItemKind.Lyrics, 96, 650, 1728, 350, null);
                break;
        }
    }

    // 縦 1080x1920。
    private static IEnumerable<(WorldItemKind, double, double, double, double, string?)> PortraitLayout(
        WorldStarterTemplateKind kind)
    {
        switch (kind)
        {
            case WorldStarterTemplateKind.Solo:
                yield return (WorldItemKind.SongTitle, 60, 110, 900, 120, null);
                yield return (WorldItemKind.Clock, 660, 250, 300, 100, null);
                // In portrait the lyrics take the middle of the tall canvas and leave the lower
                // part empty.
                yield return (WorldItemKind.Lyrics, 60, 600, 900, 260, null);
                break;
            case WorldStarterTemplateKind.Collaboration:
                yield return (WorldItemKind.Text, 60, 110, 900, 110, "コラボ配信");
                yield return (WorldItemKind.BgmTitle, 60, 240, 580, 100, null);
                yield return (WorldItemKind.Clock, 660, 240, 300, 100, null);
                yield return (WorldItemKind.Lyrics, 60, 620, 900, 240, null);
                break;
            case WorldStarterTemplateKind.Practice:
                yield return (WorldItemKind.BgmTitle, 60, 110, 900, 110, null);
                yield return (WorldItemKind.Bpm, 60, 240, 300, 110, null);
                yield return (WorldItemKind.CountdownTimer, 580, 240, 380, 150, null);
                yield return (WorldItemKind.Lyrics, 60, 520, 900, 340, null);
                break;
        }
    }

    // 正方形 1080x1080。
    private static IEnumerable<(WorldItemKind, double, double, double, double, string?)> SquareLayout(
        WorldStarterTemplateKind kind)
    {
        switch (kind)
        {
            case WorldStarterTemplateKind.Solo:
                yield return (WorldItemKind.SongTitle, 50, 40, 720, 100, null);
                yield return (WorldItemKind.Clock, 790, 40, 240, 100, null);
                // In the square layout the lyrics sit just under the title row instead of near the
                // bottom.
                yield return (WorldItemKind.Lyrics, 80, 170, 920, 200, null);
                break;
            case WorldStarterTemplateKind.Collaboration:
                yield return (WorldItemKind.Text, 50, 40, 720, 100, "コラボ配信");
                yield return (WorldItemKind.Clock, 790, 40, 240, 100, null);
                yield return (WorldItemKind.BgmTitle, 50, 150, 720, 90, null);
                yield return (WorldItemKind.Lyrics, 50, 260, 980, 170, null);
                break;
            case WorldStarterTemplateKind.Practice:
                yield return (WorldItemKind.BgmTitle, 50, 40, 700, 100, null);
                yield return (WorldItemKind.Bpm, 770, 40, 260, 100, null);
                yield return (WorldItemKind.CountdownTimer, 770, 160, 260, 140, null);
                // Lyrics share the top edge of the timer, in a left column that stops at 750,
                // before the 770 column holding BPM and timer.
                yield return (WorldItemKind.Lyrics, 50, 160, 700, 280, null);
                break;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa;

/// <summary>
/// A prize wheel. Its cells come from the label mode (numbers, letters, custom lines, fixed sets,
/// or the members / YouTube commenters taken at spin time). The controller decides a spin
/// (result cell, spot inside it, extra turns) and the wheel then turns for
/// <see cref="WorldRouletteMotion.TotalMs"/> on every surface from the same numbers; the result
/// shows when it stops. Each spin or reset bumps Sequence.
/// </summary>
internal sealed class WorldRouletteItemState : WorldFontItemState
{
    public const int MinCells = 2;
    public const int MaxCells = 50;
    public const int MaxLabelLength = 40;

    public static readonly string[] BloodTypeLabels = ["A型", "B型", "O型", "AB型"];
    public static readonly string[] AnimalLabels = ["いぬ", "ねこ", "うさぎ", "くま", "パンダ", "ぞう", "きりん", "ライオン"];
    public static readonly string[] ZodiacLabels =
        ["おひつじ座", "おうし座", "ふたご座", "かに座", "しし座", "おとめ座", "てんびん座", "さそり座", "いて座", "やぎ座", "みずがめ座", "うお座"];
    public static readonly string[] EtoLabels = ["子", "丑", "寅", "卯", "辰", "巳", "午", "未", "申", "酉", "戌", "亥"];
    public static readonly string[] PrefectureLabels =
    [
        "北海道", "青森県", "岩手県", "宮城県", "秋田県", "山形県", "福島県", "茨城県", "栃木県", "群馬県",
        "埼玉県", "千葉県", "東京都", "神奈川県", "新潟県", "富山県", "石川県", "福井県", "山梨県", "長野県",
        "岐阜県", "静岡県", "愛知県", "三重県", "滋賀県", "京都府", "大阪府", "兵庫県", "奈良県", "和歌山県",
        "鳥取県", "島根県", "岡山県", "広島県", "山口県", "徳島県", "香川県", "愛媛県", "高知県", "福岡県",
        "佐賀県", "長崎県", "熊本県", "大分県", "宮崎県", "鹿児島県", "沖縄県",
    ];

    internal static Func<long> Clock = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private int cellCount = 8;
    private List<string> customLabels = [];
    private List<string> memberLabels = [];
    private double totalTurn;
    private string resultCellsKey = "";
    private long lastCueElapsedMs = long.MinValue;
    private int cueSequence = -1;

    public override WorldItemKind Kind => WorldItemKind.Roulette;
    public WorldRouletteLabelMode LabelMode { get; set; } = WorldRouletteLabelMode.Number;
    public WorldColor ColorA { get; set; } = new(255, 255, 214, 64);
    public WorldColor ColorB { get; set; } = new(255, 226, 74, 84);
    public bool AutoInk { get; set; } = true;
    public WorldColor BackgroundColor { get; set; } = WorldColor.Transparent;

    public int Sequence { get; private set; }
    public bool HasSpun { get; private set; }
    public bool IsCleared { get; private set; }
    public int Result { get; private set; }
    public double Offset { get; private set; }
    public double From { get; private set; }
    public int ExtraTurns { get; private set; }
    public long SpinStartLocalMs { get; private set; }

    public WorldRouletteItemState()
    {
        TextColor = WorldColor.Black;
    }

    /// <summary>The count used by the number and letter modes (2..50).</summary>
    public int CellCount
    {
        get => cellCount;
        set => cellCount = Math.Clamp(value, MinCells, MaxCells);
    }

    public IReadOnlyList<string> CustomLabels => customLabels;
    public IReadOnlyList<string> MemberLabels => memberLabels;

    public static bool UsesCellCount(WorldRouletteLabelMode mode) =>
        mode is WorldRouletteLabelMode.Number or WorldRouletteLabelMode.Alphabet;

    public static bool HasWordLabels(WorldRouletteLabelMode mode) =>
        mode is not (WorldRouletteLabelMode.Number or WorldRouletteLabelMode.Alphabet or WorldRouletteLabelMode.BloodType
            or WorldRouletteLabelMode.Eto);

    public static bool HasLongLabels(WorldRouletteLabelMode mode) =>
        mode is WorldRouletteLabelMode.Custom or WorldRouletteLabelMode.Members or WorldRouletteLabelMode.Listed
            or WorldRouletteLabelMode.Viewers;

    /// <summary>A, B, ... Z, AA, AB, ... for the zero-based index.</summary>
    public static string AlphabetLabel(int index)
    {
        index = Math.Max(0, index);
        string label = "";
        do
        {
            label = (char)('A' + index % 26) + label;
            index = index / 26 - 1;
        }
        while (index >= 0);
        return label;
    }

    /// <summary>Member names in a stable order (by user id), blanks and repeats left out.</summary>
    public static List<string> OrderMemberNames(IEnumerable<(string UserId, string Name)> members) =>
        members.Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .OrderBy(x => x.UserId ?? "", StringComparer.Ordinal)
            .Select(x => Clean(x.Name))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxCells)
            .ToList();

    /// <summary>The wheel's labels in cell order.</summary>
    public IReadOnlyList<string> Labels => LabelMode switch
    {
        WorldRouletteLabelMode.Number => Enumerable.Range(1, cellCount).Select(x => x.ToString()).ToArray(),
        WorldRouletteLabelMode.Alphabet => Enumerable.Range(0, cellCount).Select(AlphabetLabel).ToArray(),
        WorldRouletteLabelMode.Custom => customLabels.Count >= MinCells ? customLabels : PadTo(customLabels),
        WorldRouletteLabelMode.Prefecture => PrefectureLabels,
        WorldRouletteLabelMode.BloodType => BloodTypeLabels,
        WorldRouletteLabelMode.Animal => AnimalLabels,
        WorldRouletteLabelMode.Zodiac => ZodiacLabels,
        WorldRouletteLabelMode.Eto => EtoLabels,
        _ => memberLabels.Count >= MinCells ? memberLabels : PadTo(memberLabels),
    };

    public int Cells => Labels.Count;

    /// <summary>Custom text: one label a line, blank lines dropped, at most 50.</summary>
    public void SetCustomText(string text) =>
        customLabels = (text ?? "").Split('\n').Select(Clean).Where(x => x.Length > 0).Take(MaxCells).ToList();

    /// <summary>Replaces the member/viewer labels; true when they changed.</summary>
    public bool SetMemberLabels(IEnumerable<string> names)
    {
        var next = names.Select(Clean).Where(x => x.Length > 0).Take(MaxCells).ToList();
        if (next.SequenceEqual(memberLabels, StringComparer.Ordinal)) return false;
        memberLabels = next;
        return true;
    }

    /// <summary>Cells alternate the two colours; an odd count gives the last cell a blend so it never meets its twin.</summary>
    public WorldColor CellColor(int index)
    {
        if (Cells % 2 == 1 && index == Cells - 1 && Cells > 1)
            return new WorldColor(255, (byte)((ColorA.R + ColorB.R) / 2), (byte)((ColorA.G + ColorB.G) / 2), (byte)((ColorA.B + ColorB.B) / 2));
        return index % 2 == 0 ? ColorA : ColorB;
    }

    /// <summary>With auto ink, black or white by the cell's brightness; else the text colour.</summary>
    public WorldColor InkColor(int index)
    {
        if (!AutoInk) return TextColor;
        var cell = CellColor(index);
        double luminance = 0.299 * cell.R + 0.587 * cell.G + 0.114 * cell.B;
        return luminance > 150 ? WorldColor.Black : new WorldColor(255, 255, 255, 255);
    }

    public long ElapsedMs(long unixNowMs) => unixNowMs - SpinStartLocalMs;

    public bool IsSpinning(long unixNowMs) =>
        HasSpun && !IsCleared && ElapsedMs(unixNowMs) < WorldRouletteMotion.TotalMs;

    /// <summary>The wheel's angle: at rest where it last stopped, else turning from From.</summary>
    public double AngleAt(long unixNowMs) =>
        HasSpun && !IsCleared ? From + WorldRouletteMotion.TurnAt(Math.Max(0, ElapsedMs(unixNowMs)), totalTurn) : From;

    public int IndexUnderNeedle(long unixNowMs) => WorldRouletteMotion.IndexAt(AngleAt(unixNowMs), Cells);

    /// <summary>The winning label once the wheel has stopped; null before that.</summary>
    public string? ResultLabel(long unixNowMs)
    {
        if (!HasSpun || IsCleared || ElapsedMs(unixNowMs) < WorldRouletteMotion.TotalMs) return null;
        var labels = Labels;
        return (uint)Result < (uint)labels.Count ? labels[Result] : null;
    }

    /// <summary>Decides and starts a spin; false while turning or with too few cells.</summary>
    public bool Spin(Random random, long unixNowMs)
    {
        if (IsSpinning(unixNowMs) || Cells < MinCells) return false;
        double from = WorldRouletteMotion.Normalize(AngleAt(unixNowMs));
        StartSpin(Sequence + 1, random.Next(Cells),
            WorldRouletteMotion.MinOffset + random.NextDouble() * (WorldRouletteMotion.MaxOffset - WorldRouletteMotion.MinOffset),
            from, random.Next(0, WorldRouletteMotion.MaxExtraTurns + 1), unixNowMs);
        return true;
    }

    private void StartSpin(int sequence, int result, double offset, double from, int extraTurns, long startLocalMs)
    {
        Sequence = sequence;
        Result = Math.Clamp(result, 0, Math.Max(0, Cells - 1));
        Offset = Math.Clamp(offset, 0, 0.999);
        From = WorldRouletteMotion.Normalize(from);
        ExtraTurns = Math.Clamp(extraTurns, 0, WorldRouletteMotion.MaxExtraTurns);
        SpinStartLocalMs = startLocalMs;
        HasSpun = true;
        IsCleared = false;
        totalTurn = WorldRouletteMotion.TotalTurn(Cells, Result, Offset, From, ExtraTurns);
        resultCellsKey = CellsKey();
    }

    /// <summary>
    /// Clears the result and leaves the wheel where it stopped. Refused before a spin or while
    /// turning, unless forced (the cells changed under a result).
    /// </summary>
    public bool ClearResult(long unixNowMs, bool force = false)
    {
        if (!HasSpun || (!force && IsSpinning(unixNowMs))) return false;
        From = WorldRouletteMotion.Normalize(AngleAt(unixNowMs));
        HasSpun = false;
        IsCleared = true;
        Sequence++;
        return true;
    }

    /// <summary>A wheel loaded from storage shows its result at rest instead of spinning again.</summary>
    public void SettleStored()
    {
        if (!HasSpun) return;
        SpinStartLocalMs = Math.Min(SpinStartLocalMs, Clock() - WorldRouletteMotion.TotalMs);
    }

    /// <summary>True when the cells no longer match those the last result was drawn from.</summary>
    public bool CellsChangedSinceResult() => HasSpun && !IsCleared && resultCellsKey != CellsKey();

    /// <summary>When, in ms after the start, the needle crosses a cell edge in the last seconds.</summary>
    public IReadOnlyList<double> TickTimesMs()
    {
        if (!HasSpun) return Array.Empty<double>();
        return WorldRouletteMotion.BoundaryCrossingTimes(
            WorldRouletteMotion.TotalMs - WorldRouletteMotion.TickWindowMs, WorldRouletteMotion.TotalMs, From, totalTurn, Cells);
    }

    /// <summary>
    /// The sounds due since the last call: the start (just after the spin began), ticks as the
    /// needle passes cell edges while slowing, and the fanfare when it stops. Cues that are late
    /// by more than their grace are dropped, so a stalled surface does not play a backlog.
    /// </summary>
    public WorldRouletteCue AdvanceSound(long unixNowMs)
    {
        if (!HasSpun || IsCleared) return WorldRouletteCue.None;
        long elapsed = ElapsedMs(unixNowMs);
        var cue = WorldRouletteCue.None;
        if (cueSequence != Sequence)
        {
            cueSequence = Sequence;
            lastCueElapsedMs = long.MinValue;
            if (elapsed >= 0 && elapsed < WorldRouletteMotion.StartCueGraceMs) cue |= WorldRouletteCue.Start;
        }
        long previous = lastCueElapsedMs == long.MinValue ? elapsed : lastCueElapsedMs;
        if (elapsed - previous <= WorldRouletteMotion.MaxCueGapMs)
        {
            double lastTick = double.NegativeInfinity;
            foreach (double tick in TickTimesMs())
            {
                if (tick > previous && tick <= elapsed && tick - lastTick >= WorldRouletteMotion.MinTickGapMs)
                {
                    cue |= WorldRouletteCue.Tick;
                    lastTick = tick;
                }
            }
        }
        if (previous < WorldRouletteMotion.TotalMs && elapsed >= WorldRouletteMotion.TotalMs
            && elapsed - WorldRouletteMotion.TotalMs < WorldRouletteMotion.FanfareGraceMs)
            cue |= WorldRouletteCue.Fanfare;
        lastCueElapsedMs = elapsed;
        return cue;
    }

    public override WorldItemConfiguration CreateConfiguration() => WithFontAppearance(new()
    {
        RouletteCells = cellCount,
        RouletteLabels = ModeStorage(LabelMode),
        RouletteItems = memberLabels.Count == 0 ? null : [.. memberLabels],
        RouletteCustom = customLabels.Count == 0 ? null : [.. customLabels],
        RouletteColorA = WorldItemSerializer.ColorText(ColorA),
        RouletteColorB = WorldItemSerializer.ColorText(ColorB),
        RouletteAutoInk = AutoInk,
        Background = WorldItemSerializer.ColorText(BackgroundColor),
    });

    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        CellCount = c.RouletteCells ?? cellCount;
        LabelMode = c.RouletteLabels is { } mode ? ParseMode(mode) : LabelMode;
        if (c.RouletteItems != null) memberLabels = c.RouletteItems.Select(Clean).Where(x => x.Length > 0).Take(MaxCells).ToList();
        if (c.RouletteCustom != null) customLabels = c.RouletteCustom.Select(Clean).Where(x => x.Length > 0).Take(MaxCells).ToList();
        ColorA = WorldItemSerializer.ParseColor(c.RouletteColorA) ?? ColorA;
        ColorB = WorldItemSerializer.ParseColor(c.RouletteColorB) ?? ColorB;
        AutoInk = c.RouletteAutoInk ?? AutoInk;
        BackgroundColor = WorldItemSerializer.ParseColor(c.Background) ?? BackgroundColor;
        ApplyFontAppearance(c);
    }

    /// <summary>
    /// The spin travels as its numbers plus the time since it started on the sender's clock, so
    /// each surface places it on its own clock.
    /// </summary>
    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        RouletteSequence = Sequence,
        RouletteCells = HasSpun ? Cells : null,
        RouletteResult = HasSpun ? Result : null,
        RouletteOffset = HasSpun ? Math.Round(Offset, 4) : null,
        RouletteFrom = Math.Round(From, 3),
        RouletteElapsed = HasSpun ? Math.Clamp(ElapsedMs(Clock()), 0, WorldRouletteMotion.TotalMs + WorldRouletteMotion.FanfareGraceMs) : null,
        RouletteExtraTurns = HasSpun ? ExtraTurns : null,
        RouletteCleared = IsCleared ? 1 : null,
    };

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        int sequence = runtime.RouletteSequence ?? Sequence;
        double from = runtime.RouletteFrom is { } f && double.IsFinite(f) ? f : From;
        if (runtime.RouletteCleared == 1 || runtime.RouletteResult is not { } result)
        {
            // A reset, or a wheel that never spun: at rest at its angle.
            Sequence = sequence;
            From = WorldRouletteMotion.Normalize(from);
            IsCleared = runtime.RouletteCleared == 1;
            HasSpun = false;
            return;
        }
        // The same spin arriving again keeps its local start, so the wheel does not jump.
        if (HasSpun && sequence == Sequence && result == Result) return;
        long elapsed = Math.Max(0, runtime.RouletteElapsed ?? 0);
        StartSpin(sequence, result, runtime.RouletteOffset ?? 0.5, from, runtime.RouletteExtraTurns ?? 0, Clock() - elapsed);
    }

    private string CellsKey() => string.Join("\n", Labels);

    private static IReadOnlyList<string> PadTo(List<string> labels) =>
        labels.Count == 0 ? ["1", "2"] : [.. labels, .. Enumerable.Range(labels.Count + 1, MinCells - labels.Count).Select(x => x.ToString())];

    private static string Clean(string value)
    {
        var text = (value ?? "").Trim();
        return text.Length > MaxLabelLength ? text[..MaxLabelLength] : text;
    }

    private static string ModeStorage(WorldRouletteLabelMode mode) => mode.ToString().ToLowerInvariant();

    /// <summary>Unknown names keep numbers.</summary>
    private static WorldRouletteLabelMode ParseMode(string value) =>
        Enum.TryParse<WorldRouletteLabelMode>(value, true, out var mode) && Enum.IsDefined(mode) ? mode : WorldRouletteLabelMode.Number;
}

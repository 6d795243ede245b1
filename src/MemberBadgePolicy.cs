namespace PribeZa;

/// <summary>The member card's small badges: how they wrap and shrink, and their texts.</summary>
internal static class MemberBadgePolicy
{
    /// <summary>
    /// Row index for each badge, filled left to right: a badge that would pass breakWidth starts a
    /// new row (a row's first badge always stays). Hidden badges (width 0) take no place.
    /// </summary>
    public static int[] LayoutRows(IReadOnlyList<double> widths, double breakWidth, double gap, out int rowCount)
    {
        var rows = new int[widths.Count];
        int row = 0;
        double used = 0;
        bool empty = true;
        for (int i = 0; i < widths.Count; i++)
        {
            if (widths[i] <= 0) { rows[i] = row; continue; }
            double needed = empty ? widths[i] : used + gap + widths[i];
            if (!empty && needed > breakWidth)
            {
                row++;
                needed = widths[i];
            }
            rows[i] = row;
            used = needed;
            empty = false;
        }
        rowCount = empty ? 0 : row + 1;
        return rows;
    }

    /// <summary>Shrinks the content to fit the slot; never enlarges it.</summary>
    public static double FitScale(double contentWidth, double availableWidth) =>
        contentWidth > availableWidth && contentWidth > 0 && availableWidth > 0 ? availableWidth / contentWidth : 1.0;

    /// <summary>The audio interface mode a peer reports (see PeerAudioStatus.EncodeMode); null hides the badge.</summary>
    public static string? InterfaceText(byte mode) => mode switch
    {
        1 => "ASIO",
        2 => "WASAPI",
        3 => "VST",
        _ => null,
    };

    public static string InterfaceTooltip(byte mode, bool isSelf) => InterfaceText(mode) is { } text
        ? $"{(isSelf ? "自分" : "このメンバー")}の音声の入出力: {text}"
        : "";

    public static string TransferText(MemberTransferKind kind, int percent) => kind switch
    {
        MemberTransferKind.Receiving => percent >= 0 ? $"受信 {percent}%" : "受信中",
        MemberTransferKind.Waiting => "受信待ち",
        MemberTransferKind.Next => "次の曲",
        _ => "",
    };

    public static string TransferTooltip(MemberTransferKind kind) => kind switch
    {
        MemberTransferKind.Receiving => "曲を受け取っています",
        MemberTransferKind.Waiting => "曲の受け取りを待っています",
        MemberTransferKind.Next => "次の曲を受け取っています",
        _ => "",
    };
}

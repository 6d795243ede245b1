/*
 * Prepares text for drawing. NormalizeForRendering truncates text to a UTF-16 length and replaces
 * NUL characters and unpaired surrogates with U+FFFD. LimitLayoutTextBlock estimates how many
 * characters fit in a box from its size and the font size, and cuts longer text to that many.
 * Depending on the vertical alignment, it keeps the start, the end or the middle.
 */
using System;

namespace PribeZa;

internal static class WorldTextSafety {
    internal const int MaxRenderLength = 4096;
    /// <summary>
    /// Text of this length or shorter is never cut by LimitLayoutTextBlock, and no cut goes below
    /// it.
    /// </summary>
    internal const int MinLayoutTextBlockLength = 8;

    public static string NormalizeForRendering(string? value, int maxLength = MaxRenderLength) {
        if (string.IsNullOrEmpty(value) || maxLength <= 0) {
            return string.Empty;
        }
        int inspected = Math.Min(value.Length, maxLength);
        // Each input char yields at most one output char, so a buffer of the inspected length
        // always suffices.
        char[] buffer = new char[inspected];
        int count = 0;
        for (int index = 0; index < inspected; index++) {
            char character = value[index];
            if (character == '\0') {
                buffer[count++] = '�';
                continue;
            }
            if (char.IsHighSurrogate(character)) {
                if (index + 1 < inspected && char.IsLowSurrogate(value[index + 1])) {
                    buffer[count++] = character;
                    // The pre-increment consumes the low surrogate, so the loop does not visit it
                    // again.
                    buffer[count++] = value[++index];
                } else {
                    buffer[count++] = '�';
                }
                continue;
            }
            buffer[count++] = char.IsLowSurrogate(character) ? '�' : character;
        }
        return new string(buffer, 0, count);
    }

    public static string LimitLayoutTextBlock(
        string? displayText,
        double boxWidth,
        double visibleHeight,
        float fontSize,
        WorldItemTextVerticalAlignment vertical) {
        // Null or empty text is returned as is, as is text of eight characters or fewer.
        if (string.IsNullOrEmpty(displayText) || displayText.Length <= MinLayoutTextBlockLength) {
            return displayText!;
        }
        // A NaN or non-positive font size, or a non-finite box size, skips the estimate.
        if (!(fontSize > 0f) || !double.IsFinite(boxWidth) || !double.IsFinite(visibleHeight)) {
            return displayText;
        }

        double lineHeight = fontSize * 1.35;
        int averageGlyphWidth = Math.Max(1, (int)(Math.Max(1d, boxWidth) / Math.Max(1d, fontSize * 0.5)));
        // Example: font 20 gives a line height of 27 and 200/10 = 20 characters per line. A
        // visible height of 100 gives ceil(100/27) = 4 lines, so the budget is 80. Taking the max
        // with lineHeight guarantees at least one line.
        int visibleLineCount = Math.Max(1, (int)Math.Ceiling(Math.Max(lineHeight, visibleHeight) / lineHeight));
        long visibleBudget = (long)visibleLineCount * averageGlyphWidth;
        if (displayText.Length <= visibleBudget) {
            return displayText;
        }
        int budget = (int)Math.Max(
            MinLayoutTextBlockLength,
            Math.Min((long)displayText.Length, visibleBudget));
        // Bottom keeps the last budget characters; any other alignment keeps a centred run. For
        // example, length 100 with budget 80 starts at index 10.
        return vertical switch {
            WorldItemTextVerticalAlignment.Top => displayText[..budget],
            WorldItemTextVerticalAlignment.Bottom => displayText[^budget..],
            _ => displayText.Substring((displayText.Length - budget) / 2, budget),
        };
    }
}

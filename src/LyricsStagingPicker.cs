#nullable enable

using System;
using System.Collections.Generic;

using Microsoft.UI.Windowing;

namespace PribeZa;

// What a font or effect picker shows for the lines it acts on.

internal sealed record LyricsStagingPickerTarget(string Caption, string SampleText, string SampleFont,
    double AvailableSeconds, bool Uniform, string? Current, string Unavailable);

// What the picker needs from the window that opens it: applying a choice, the font list, the current look, undo,
// and the owning and sibling windows it is placed against.
internal sealed class LyricsStagingPickerHost
{
    public required Action<LyricsStagingPickerKind, string?> Choose { get; init; }
    public required Func<IReadOnlyList<(string Name, string Sample, bool Colorful)>> Fonts { get; init; }
    /// <summary>
    /// One look object is shared for the host's lifetime, since the property is set only at
    /// construction.
    /// </summary>
    public required WorldMvLyricsItemState Look { get; init; }
    public required Action Undo { get; init; }
    /// <summary>
    /// Called with the closing picker so the host can drop its reference to that window.
    /// </summary>
    public required Action<LyricsStagingPickerWindow> Closed { get; init; }
    public required Func<AppWindow?> Owner { get; init; }
    /// <summary>
    /// Returns null when no picker of that kind is open, so there is nothing to cascade against.
    /// </summary>
    public required Func<LyricsStagingPickerKind, AppWindow?> Sibling { get; init; }
    public required Action ActivateOwner { get; init; }
}

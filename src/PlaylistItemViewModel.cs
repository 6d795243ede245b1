using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

using File = System.IO.File;

namespace PribeZa;

public class PlaylistItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Paths that carry this prefix are placeholder rows with no audio file behind them.
    /// </summary>
    public const string DummyPrefix = "dummy:";

    public string FilePath { get; set; } = "";
    private string _songTitle = "";
    private string _rowColor = "";

    /// <summary>
    /// Text actually displayed on the playlist row.
    /// Delegated to <see cref="PlaylistRowPolicy.DisplayName"/>.
    /// </summary>
    public string DisplayName => PlaylistRowPolicy.DisplayName(FilePath, _songTitle, HasLyricsFile());

    /// <summary>
    /// Song name for display and editing. A null value is stored as blank.
    /// When the name actually changes, notifies the display name and tooltip.
    /// </summary>
    public string SongTitle
    {
        get => _songTitle;
        set
        {
            string v = value ?? "";
            // Comparing after the null-to-blank conversion means setting null on a blank title
            // raises nothing.
            if (_songTitle == v) return;
            _songTitle = v;
            // Only DisplayName and NameTooltip are raised; SongTitle itself is never notified, so
            // a binding to it alone will not refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NameTooltip)));
        }
    }

    /// <summary>
    /// Tooltip on the name column.
    /// </summary>
    public string NameTooltip => PlaylistRowPolicy.NameTooltip(FilePath, _songTitle);

    /// <summary>
    /// Per-song row colour, normalized by <see cref="PlaylistRowColor"/>.
    /// </summary>
    public string RowColor
    {
        get => _rowColor;
        set
        {
            // Normalize first so two spellings of the same colour compare equal and raise no
            // change notification.
            value = PlaylistRowColor.Normalize(value);
            if (_rowColor == value) return;
            _rowColor = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowColor)));
        }
    }

    /// <summary>
    /// Background brush for a playlist row: the highlight wins, then the song's own colour; a
    /// high-contrast theme keeps the row colourless.
    /// Null means no background.
    /// </summary>
    public static Brush? RowBackground(HighlightState state, string rowColor)
    {
        // A highlight always wins over the song colour, even in high contrast; the colour is only
        // consulted when the state is None.
        if (state != HighlightState.None) return HighlightToBrush(state);
        if (!PlaylistRowColor.PaintsBackground(rowColor, AppTheme.IsHighContrast)) return null;
        return PlaylistRowColorBrush.For(rowColor);
    }

    /// <summary>
    /// The theme a row renders in: light when it has a highlight or a painted colour,
    /// otherwise it inherits.
    /// </summary>
    public static ElementTheme RowTheme(HighlightState state, string rowColor)
        => state == HighlightState.None && !PlaylistRowColor.PaintsBackground(rowColor, AppTheme.IsHighContrast)
            ? ElementTheme.Default : ElementTheme.Light;

    /// <summary>
    /// Brush of the playlist row's left colour-bar marker.
    /// </summary>
    public static Brush RowStripeBrush(string rowColor) => PlaylistRowColorBrush.For(rowColor);

    /// <summary>Colour-bar marker visibility: shown whenever a song colour is set.</summary>
    public static Visibility RowStripeVisibility(string rowColor)
        => PlaylistRowColor.HasColor(rowColor) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Opacity for a missing song, taking into account whether the row colour paints the background.
    /// Uses the current theme via AppTheme.IsHighContrast.
    /// </summary>
    public static double MissingOpacityFor(bool missing, string rowColor)
        => PlaylistRowColor.MissingOpacity(missing, PlaylistRowColor.PaintsBackground(rowColor, AppTheme.IsHighContrast));

    private int _plannedSec;

    /// <summary>Planned playback time (sec). Setting it updates the duration display.</summary>
    public int PlannedSec
    {
        get => _plannedSec;
        // Equal values return early so a rebind that rewrites the same number sends no
        // notifications.
        set { if (_plannedSec != value) { _plannedSec = value; NotifyDurationChanged(); } }
    }

    private bool _isLooping;

    /// <summary>Loop flag. Setting it updates the duration display.</summary>
    public bool IsLooping
    {
        get => _isLooping;
        set { if (_isLooping != value) { _isLooping = value; NotifyDurationChanged(); } }
    }

    private int _durationSec;

    /// <summary>
    /// Decoded duration (sec). Setting it updates the duration display.
    /// </summary>
    public int DurationSec
    {
        get => _durationSec;
        set { if (_durationSec != value) { _durationSec = value; NotifyDurationChanged(); } }
    }

    /// <summary>
    /// Notify every property that shows PlannedSec / DurationSec / IsLooping.
    /// </summary>
    private void NotifyDurationChanged()
    {
        // All three are raised on any one of PlannedSec, IsLooping or DurationSec changing,
        // because each of them reads all three values.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LoopIconVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationTooltip)));
    }

    /// <summary>
    /// Text for the duration column.
    /// </summary>
    public string DurationText => PlaylistRowPolicy.DurationText(FilePath, IsMissing, _plannedSec, _isLooping, _durationSec);

    /// <summary>Visibility of the loop icon.</summary>
    public Visibility LoopIconVisibility => PlaylistRowPolicy.ShowsLoopIcon(FilePath, IsMissing, _isLooping) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Tooltip for the duration column.
    /// </summary>
    public string DurationTooltip => PlaylistRowPolicy.DurationTooltip(FilePath, IsMissing, _plannedSec, _isLooping, _durationSec);

    /// <summary>Whether lyrics exist for the song.</summary>
    private bool HasLyricsFile()
    {
        try
        {
            // The dummy prefix is stripped before building the key, so a dummy entry finds the
            // same lyrics as its bare path.
            string path = LyricsManager.MakeSongKey(StripDummyPrefix(FilePath));
            return LyricsManager.HasLyricsForSong(path);
        }
        catch
        {
            // Any failure in the lyrics lookup counts as no lyrics, so building the display name
            // never throws from here.
            return false;
        }
    }

    /// <summary>
    /// True for a dummy entry (no audio file).
    /// </summary>
    public static bool IsDummy(string? path)
        => PlaylistRowPolicy.IsDummy(path);

    /// <summary>
    /// The path with the dummy prefix removed.
    /// </summary>
    public static string StripDummyPrefix(string? path)
        => PlaylistRowPolicy.StripDummyPrefix(path);

    /// <summary>Is the file gone? A dummy has no file, so never treat it as missing.</summary>
    public bool IsMissing
    {
        get
        {
            if (_isMissing == null)
            {
                // The result is cached on first read and never cleared, so a file created or
                // deleted later, or a FilePath change, is not reflected until a new item is built.
                // A dummy entry is never missing, so File.Exists is only reached for real paths.
                _isMissing = !IsDummy(FilePath) && !File.Exists(FilePath);
            }
            return _isMissing.Value;
        }
    }
    private bool? _isMissing;

    /// <summary>
    /// Mutually exclusive highlight of the song in the playlist table (changes the row background).
    /// None = plain / Playing = currently playing / CurrentStopped = current but stopped.
    /// </summary>
    public enum HighlightState
    {
        None,
        Playing,
        CurrentStopped
    }
    /// <summary>
    /// A missing file is drawn at 40% opacity; a present one stays fully opaque.
    /// </summary>
    public static double MissingToOpacity(bool missing) => missing ? 0.40 : 1.0;

    private HighlightState _highlight;
    public HighlightState Highlight
    {
        get => _highlight;
        set
        {
            if (_highlight == value) return;
            _highlight = value;
            // Only Highlight is raised; RowBackground and RowTheme are static and take the state
            // as an argument, so the binding must re-evaluate them from this notification.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Highlight)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public static Brush? HighlightToBrush(HighlightState state) => state switch
    {
        HighlightState.Playing        => ThemeBrushes.Follow("NowPlayingRowBackgroundBrush"),
        HighlightState.CurrentStopped => ThemeBrushes.Follow("CurrentRowBackgroundBrush"),
        _                             => null
    };

    /// <summary>
    /// Any highlight forces the light theme, matching RowTheme for a row with no painted colour.
    /// </summary>
    public static ElementTheme HighlightToTheme(HighlightState state) => state switch
    {
        HighlightState.Playing or HighlightState.CurrentStopped => ElementTheme.Light,
        _ => ElementTheme.Default
    };
}

// Shows a per-mille double value as a whole percentage.
public class PerMilleToPercentConverter : IValueConverter
{
    public object Convert(object? value, Type? targetType, object? parameter, string? language)
    {
        if (value is double d)
        {
            // Per-mille to percent divides by ten; 455 becomes 45.5 and F0 rounds it to "46%".
            double percent = d / 10.0;
            return $"{percent:F0}%";
        }
        // Anything that is not a double, including null, is passed through unchanged.
        return value!;
    }

    public object ConvertBack(object? value, Type? targetType, object? parameter, string? language)
        => throw new NotImplementedException();
}

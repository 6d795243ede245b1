using System.ComponentModel;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>
/// The look of a member's name on the room cards: the member-name font and size of <see cref="AppFonts"/>.
/// One shared instance; it tells the bound cards when the font settings change.
/// </summary>
public sealed class MemberNameLook : INotifyPropertyChanged
{
    public static MemberNameLook Shared { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    private MemberNameLook()
    {
        AppFonts.Changed += () =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FontFamily)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FontSize)));
        };
    }

    public FontFamily FontFamily => AppFonts.XamlFontFamily(FontRole.MemberName);

    public double FontSize => AppFonts.SizeOf(FontRole.MemberName);
}

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace PribeZa;

// The VRM motion part of the emote picker (self card with a VRM avatar): motion clips by genre,
// stop, idle poses, faces, and the VRM settings / avatar picker buttons. Each button calls the
// action the room hands in.
internal sealed class VrmMotionStrip
{
    public FrameworkElement Root { get; }

    public VrmMotionStrip(Func<WorldVrmClip, bool> play, Action stop, Action<WorldVrmIdlePose> setIdlePose,
        Action openVrmSettings, Action? openAvatarPicker, Action<WorldVrmFace> setFace, Func<WorldVrmFace> currentFace)
    {
        var column = new StackPanel { Spacing = 4, Padding = new Thickness(4) };
        foreach (var (genre, clips) in WorldVrmClips.ByGenre())
        {
            var row = Row(column, genre);
            foreach (var clip in clips) row.Children.Add(Button(clip.Label, () => play(clip)));
        }
        var tools = Row(column, "");
        tools.Children.Add(Button("止める", stop));
        tools.Children.Add(Button("VRM設定...", openVrmSettings));
        if (openAvatarPicker != null) tools.Children.Add(Button("アバター...", openAvatarPicker));
        var poses = Row(column, "待機");
        foreach (var pose in Enum.GetValues<WorldVrmIdlePose>()) poses.Children.Add(Button(pose.ToString(), () => setIdlePose(pose)));
        var faces = Row(column, "表情");
        foreach (var face in Enum.GetValues<WorldVrmFace>())
        {
            var toggle = new ToggleButton { Content = face.ToString(), IsChecked = currentFace() == face };
            toggle.Click += (_, _) =>
            {
                setFace(face);
                foreach (var other in faces.Children.OfType<ToggleButton>()) other.IsChecked = currentFace().ToString() == (string)other.Content;
            };
            faces.Children.Add(toggle);
        }
        Root = new ScrollViewer { Content = column, MaxHeight = 320 };
    }

    private static StackPanel Row(StackPanel column, string title)
    {
        if (title.Length > 0) column.Children.Add(new TextBlock { Text = title, Opacity = 0.7 });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        column.Children.Add(new ScrollViewer { Content = row, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        return row;
    }

    private static Button Button(string text, Action click)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => click();
        return button;
    }
}

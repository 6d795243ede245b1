using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;

namespace PribeZa;

public sealed partial class LSSS_Room : Page {
    /// <summary>
    /// Connects the controls of one room member entry to its view model.
    /// The fader's secondary volume follows the member's broadcast volume,
    /// and both mute toggles follow the member's muted state, in both directions.
    /// </summary>
    private static void BindRoomMemberControls(
        RoomMemberViewModel member,
        VolumeFaderMeter volumeFader,
        ToggleButton muteToggle,
        ToggleButton compactMuteToggle) {
        // With no member there is no binding source, so the controls are left as they are and keep
        // any bindings set earlier.
        if (member == null) {
            return;
        }

        // A missing fader skips only its own binding; the toggles are still bound.
        volumeFader?.SetBinding(VolumeFaderMeter.SecondaryVolumeProperty, new Binding {
            Source = member,
            Path = new PropertyPath(nameof(RoomMemberViewModel.BroadcastVolume)),
            Mode = BindingMode.TwoWay,
        });

        // Both toggles bind TwoWay to the same IsMuted, so checking either one writes the member
        // setting, and the other follows through the binding.
        muteToggle?.SetBinding(ToggleButton.IsCheckedProperty, new Binding {
            Source = member,
            Path = new PropertyPath(nameof(RoomMemberViewModel.IsMuted)),
            Mode = BindingMode.TwoWay,
        });

        compactMuteToggle?.SetBinding(ToggleButton.IsCheckedProperty, new Binding {
            Source = member,
            Path = new PropertyPath(nameof(RoomMemberViewModel.IsMuted)),
            Mode = BindingMode.TwoWay,
        });
    }
}

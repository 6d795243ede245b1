using Microsoft.UI.Xaml;

namespace PribeZa;

internal sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin
{
}

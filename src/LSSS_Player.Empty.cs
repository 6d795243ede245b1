using Microsoft.UI.Xaml;

namespace PribeZa;

public sealed partial class LSSS_Player : Window
{
}

using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>
/// One finding on the room's remote diagnosis panel: severity ("error", "warning", "info"), title,
/// detail and suggested action; the title is coloured by the severity.
/// </summary>
public sealed class RemoteDiagnosisFindingViewModel
{
    public string Severity { get; set; } = "info";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string SuggestedAction { get; set; } = "";

    public Brush Brush => new SolidColorBrush(Severity switch
    {
        "error" => Colors.IndianRed,
        "warning" => Colors.Orange,
        _ => Colors.Gray,
    });
}

namespace PribeZa;

// Shared by the pages' .g.cs files (what the XAML compiler would generate): a named
// element of the loaded XAML, or a clear error when the XAML does not hold it.
internal static class GeneratedXaml
{
    internal static object FindIn(global::Microsoft.UI.Xaml.FrameworkElement root, string name) =>
        root.FindName(name) ?? throw new InvalidOperationException("XAML element not found: " + name);
}

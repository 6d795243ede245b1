using Microsoft.UI.Xaml.Markup;

namespace PribeZa;

// What the XAML compiler would generate for App.xaml. The shipped App.xaml holds no resources, but
// the generated type info (PribeZa_XamlTypeInfo) names XamlControlsResources, which App.xaml merges
// in every WinUI 3 program: without it no control has a template and lookups such as
// "CaptionTextBlockStyle" fail.
public partial class App : IXamlMetadataProvider
{
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        Resources.MergedDictionaries.Add(new Microsoft.UI.Xaml.Controls.XamlControlsResources());
    }

    // The XAML parser asks the application for the types it meets (XamlReader.Load of the pages).
    private PribeZa_XamlTypeInfo.XamlTypeInfoProvider? typeInfoProvider;
    private PribeZa_XamlTypeInfo.XamlTypeInfoProvider TypeInfoProvider => typeInfoProvider ??= new();

    public IXamlType GetXamlType(Type type) => TypeInfoProvider.GetXamlTypeByType(type);

    public IXamlType GetXamlType(string fullName) => TypeInfoProvider.GetXamlTypeByName(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => [];
}

namespace PribeZa;

// What the XAML compiler would generate for App.xaml (which holds no resources).
public partial class App
{
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
    }
}

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace PribeZa;

/// <summary>The start, as the XAML compiler would generate it: runs App on a WinUI thread.</summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}

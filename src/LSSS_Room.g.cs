namespace PribeZa;

// What the XAML compiler would generate for the room page: the bindings
// interface, the page's binding connector, the binding setters the Update_ methods call, the named
// element fields and InitializeComponent (the page has no .xaml: its view is built in code).
partial class LSSS_Room
{
    private interface ILSSS_Room_Bindings
    {
        void Initialize();
        void Update();
        void StopTracking();
        void DisconnectUnloadedObject(int connectionId);
    }

    private ILSSS_Room_Bindings? Bindings;

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
    {
        global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null!;
        switch (connectionId)
        {
            case 1:
            {
                var element1 = (global::Microsoft.UI.Xaml.Controls.Page)target;
                var bindings = new LSSS_Room_obj1_Bindings();
                returnValue = bindings;
                bindings.SetDataRoot(this);
                this.Bindings = bindings;
                element1.Loading += bindings.Loading;
                break;
            }
            case 31:
            {
                var element31 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
                var bindings = new LSSS_Room_obj31_Bindings();
                returnValue = bindings;
                bindings.SetDataRoot(element31.DataContext);
                element31.DataContextChanged += bindings.DataContextChangedHandler;
                global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element31, bindings);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element31, bindings);
                break;
            }
            case 148:
            {
                var element148 = (global::Microsoft.UI.Xaml.Controls.StackPanel)target;
                var bindings = new LSSS_Room_obj148_Bindings();
                returnValue = bindings;
                bindings.SetDataRoot(element148.DataContext);
                element148.DataContextChanged += bindings.DataContextChangedHandler;
                global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element148, bindings);
                global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.SetDataTemplateComponent(element148, bindings);
                break;
            }
        }
        return returnValue;
    }

    private partial class LSSS_Room_obj31_Bindings
    {
        public bool ProcessBinding(uint phase)
        {
            throw new global::System.NotSupportedException();
        }
    }
}

namespace PribeZa;

// The mic auto-setup result kept in the settings.
public partial class AppSetting
{
    public partial class SessionSetting
    {
        public MicAutoSetupRecord micAutoSetup;
    }
}

namespace PribeZa;

// The mic auto-setup result kept in the settings (built once MicAutoSetupRecord is in the build).
public partial class AppSetting
{
    public partial class SessionSetting
    {
        public MicAutoSetupRecord micAutoSetup;
    }
}

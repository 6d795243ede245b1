using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// The first-start page: the user's name,
/// the audio settings through the settings window, then on to the lobby, which enters the
/// user's room once (LSSS_Login.WizardCompletedAutoEnterParameter).
/// </summary>
public sealed partial class LSSS_Wizard : Page
{
    private readonly TextBox nameBox;

    public LSSS_Wizard()
    {
        var setting = AppSetting.Instance;
        nameBox = new TextBox { Header = "表示名", Text = setting.userSetting.userName ?? "", MaxLength = 30 };
        var audioButton = new Button { Content = "音声の設定を開く" };
        audioButton.Click += (_, _) => SettingsWindowLauncher.Open(this, SettingTab.Monitor);
        var startButton = new Button { Content = "はじめる", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        startButton.Click += StartButton_Click;
        Content = new StackPanel
        {
            Spacing = 12,
            Padding = new Thickness(24),
            MaxWidth = 480,
            Children =
            {
                new TextBlock { Text = "はじめに", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                new TextBlock { Text = "名前と音声の設定を確かめてから、ルームへ進みます。", TextWrapping = TextWrapping.Wrap },
                nameBox,
                audioButton,
                startButton,
            },
        };
    }

    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        var setting = AppSetting.Instance;
        string name = nameBox.Text.Trim();
        if (name.Length > 0) setting.userSetting.userName = name;
        // Saving writes the settings file, so the next start goes straight to the lobby.
        setting.Save();
        App.MainWindow?.NavigateTo(typeof(LSSS_Login), LSSS_Login.WizardCompletedAutoEnterParameter);
    }
}

/*
 * Fetches the active cloud room's details, shows them in a dialog, and runs the owner actions
 * started from that dialog: rename, close, persistence, visibility, password and room message.
 * ShowRoomDetailsAsync lays out the values in a two-column grid through the section and row
 * helpers, and adds edit buttons only when the user is the owner. Each button hides the details
 * dialog and queues its follow-up on the DispatcherQueue instead of running it inside the click
 * handler. The follow-ups call session.CloudApi, then update session.CloudRoom, the header and
 * published metadata, or report failures through an error dialog or a toast.
 */
using System.Globalization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace PribeZa;

public sealed partial class LSSS_Room
{
    /// <summary>
    /// Does nothing without an active cloud room, and shows only an error dialog if the details
    /// request fails.
    /// </summary>
    private async Task ShowRoomDetailsAsync()
    {
        if (!session.CloudRoom.IsActive) return;
        CloudApiClient.RoomDetailsResult details;
        try
        {
            // The await resumes on the UI thread, which every control built after it needs.
            details = await session.CloudApi.GetRoomDetailsAsync(session.CloudRoom.RoomId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "ルーム詳細を取得できませんでした", ex.Message);
            return;
        }

        // Ownership counts if either the server response or the local room state grants it; this
        // flag decides which edit buttons appear.
        var owner = details.IsOwner || session.CloudRoom.IsOwner;
        // Kept in a variable so the rename follow-up can write the new name into this same
        // TextBlock.
        var nameValue = new TextBlock { Text = details.Name, TextWrapping = TextWrapping.Wrap };

        var content = new StackPanel { Spacing = 10, MinWidth = 420, MaxWidth = 560 };
        var grid = new Grid { ColumnSpacing = 20, RowSpacing = 10 };
        // The label column sizes to its content and the value column takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(grid);

        // Created before the rows because the edit-button lambdas capture it in order to call
        // Hide.
        var dialog = new ContentDialog
        {
            Title = "ルーム詳細",
            Content = new ScrollViewer
            {
                Content = content,
                MaxHeight = 650,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollMode = ScrollMode.Disabled,
            },
            CloseButtonText = "閉じる",
            XamlRoot = XamlRoot,
        };

        AddRoomDetailSection(grid, "基本情報");
        AddRoomDetailRow(grid, "ルーム名", nameValue);
        AddRoomDetailRow(grid, "オーナー名", new TextBlock { Text = details.OwnerName });
        // Shows the parsed time in local time, or the raw server text if it cannot be parsed.
        AddRoomDetailRow(grid, "作成日時", new TextBlock { Text = FormatRoomCreatedAt(details.CreatedAt) });
        AddRoomDetailRow(grid, "残り時間", new TextBlock { Text = FormatSessionRemaining(details.SessionRemainingSec) });
        AddRoomDetailRow(grid, "最大メンバー数", new TextBlock
        {
            Text = $"{details.MaxMembers}人{RoomCapacityText.EffectiveLimitNote(details.MaxMembers)}",
        });
        AddRoomDetailRow(grid, "このルームで使える機能", new TextBlock { Text = FormatRoomFeatures(details.Features), TextWrapping = TextWrapping.Wrap });

        AddRoomDetailSection(grid, "参加条件");
        var visibilityValue = new TextBlock
        {
            Text = RoomBehaviorPolicy.VisibilityLabel(details.Visibility),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AddRoomDetailRow(grid, "公開状態", CreateRoomDetailActionValue(visibilityValue, "変更...", owner, () =>
        {
            dialog.Hide();
            // The bool that TryEnqueue returns is discarded, so a failed enqueue passes silently.
            _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, async () => await ChangeRoomVisibilityAsync(details.Visibility).ConfigureAwait(false));
        }));

        // A fixed mask stands in for the password, so its length says nothing about the real
        // password.
        var passwordValue = new TextBlock
        {
            Text = details.HasPassword ? "＊＊＊＊＊＊＊＊" : "（パスワードなし）",
            VerticalAlignment = VerticalAlignment.Center,
        };
        AddRoomDetailRow(grid, "パスワード", CreateRoomDetailActionValue(passwordValue, "設定...", owner, () =>
        {
            dialog.Hide();
            _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, async () => await ChangeRoomPasswordAsync(details.HasPassword).ConfigureAwait(false));
        }));

        AddRoomDetailSection(grid, "お知らせ");
        var roomMessageValue = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(details.RoomMessage) ? "（メッセージなし）" : details.RoomMessage,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // stackBelow places the button under the message, because a long message wraps.
        AddRoomDetailRow(grid, "ルームメッセージ", CreateRoomDetailActionValue(roomMessageValue, "設定...", owner, () =>
        {
            dialog.Hide();
            _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, async () => await ChangeRoomMessageAsync(details.RoomMessage, details.RoomMessageColor).ConfigureAwait(false));
        }, stackBelow: true));

        AddRoomDetailSection(grid, "ルーム管理");
        // Enabled for an owner whose plan allows persistence, or when the room is already
        // persistent, so an owner can still turn it off.
        var persistentCheck = new CheckBox
        {
            Content = "永続ルーム（タイムアウトで閉じない）",
            IsChecked = details.IsPersistent,
            IsEnabled = owner && (details.CanSetPersistent || details.IsPersistent),
        };
        ToolTipService.SetToolTip(persistentCheck, details.CanSetPersistent || details.IsPersistent
            ? "メンバーがいない状態が続いてもルームを保持します。"
            : "永続ルームを作成できるのはプレミアムプランのオーナーだけです。");
        if (owner)
        {
            // The handler is attached only for owners, which matches the enabled state above.
            persistentCheck.Click += async (_, _) => await SetRoomPersistentFromDetailsAsync(persistentCheck, details.CanSetPersistent);
        }
        AddRoomDetailRow(grid, "ルームの保持", persistentCheck);

        // Rename and close get their own row under a divider, shown only to owners.
        if (owner)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
            var rename = new Button { Content = "ルーム名を変更..." };
            rename.Click += (_, _) =>
            {
                dialog.Hide();
                _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, async () => await RenameRoomFromDetailsAsync(nameValue).ConfigureAwait(false));
            };
            var close = new Button { Content = "ルームを閉鎖", Style = ThemeBrushes.Style("DangerButtonStyle") };
            ToolTipService.SetToolTip(close, "参加中のメンバーを退出させ、このセッションを終了します。");
            close.Click += (_, _) =>
            {
                dialog.Hide();
                _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, async () => await CloseRoomFromDetailsAsync().ConfigureAwait(false));
            };
            actions.Children.Add(rename);
            actions.Children.Add(close);
            content.Children.Add(new Border
            {
                Height = 1,
                Background = ThemeBrushes.Follow("DividerStrokeColorDefaultBrush"),
            });
            content.Children.Add(actions);
        }

        // Shown through DialogHost rather than by calling ShowAsync on the dialog directly.
        await DialogHost.ShowAsync(dialog);
    }

    private static void AddRoomDetailRow(Grid grid, string label, FrameworkElement value)
    {
        // The new row index equals the current row count, so sections and rows stack in call
        // order; after one section and six rows the next row is 7.
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var name = new TextBlock
        {
            Text = label,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // This replaces any alignment the caller set on the outer element, keeping values
        // top-aligned with their labels.
        value.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(name, row);
        Grid.SetColumn(name, 0);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        grid.Children.Add(name);
        grid.Children.Add(value);
    }

    private static void AddRoomDetailSection(Grid grid, string title)
    {
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = new Thickness(0, row == 0 ? 0 : 10, 0, 2),
        };
        Grid.SetRow(text, row);
        // Spans both columns so the heading is not squeezed into the label column.
        Grid.SetColumnSpan(text, 2);
        grid.Children.Add(text);
    }

    private static FrameworkElement CreateRoomDetailActionValue(
        FrameworkElement value,
        string buttonText,
        bool canEdit,
        Action action,
        bool stackBelow = false)
    {
        // Non-editors get the bare value with no wrapper panel.
        if (!canEdit) return value;
        var panel = new StackPanel
        {
            Orientation = stackBelow ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = stackBelow ? 6 : 10,
        };
        var button = new Button
        {
            Content = buttonText,
            MinHeight = 28,
            Padding = new Thickness(10, 2, 10, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Click += (_, _) => action();
        panel.Children.Add(value);
        panel.Children.Add(button);
        return panel;
    }

    private static string FormatRoomCreatedAt(string? value)
    {
        // AssumeUniversal treats a string with no offset as UTC, and AdjustToUniversal keeps the
        // result in UTC until ToLocalTime converts it.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return parsed.ToLocalTime().ToString("yyyy年M月d日 HH:mm (ローカル時間)");
        }
        // Null or blank input shows the Japanese text for unknown; any other unparseable text is
        // shown as it is.
        return string.IsNullOrWhiteSpace(value) ? "不明" : value;
    }

    private static string FormatSessionRemaining(int? seconds)
    {
        // A null remaining time is shown as unlimited.
        if (seconds is null) return "無制限";
        // Negative values are clamped to zero and show as 0分0秒.
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds.Value));
        // TotalHours is not capped at 24: 3725 seconds gives 1時間2分, 90000 seconds gives 25時間0分,
        // and 125 seconds gives 2分5秒.
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}時間{span.Minutes}分" : $"{span.Minutes}分{span.Seconds}秒";
    }

    private static string FormatRoomFeatures(string[] features)
    {
        // An empty array shows the standard-features label.
        if (features.Length == 0) return "標準機能";
        var labels = new List<string>();
        foreach (var feature in features)
        {
            // The two known feature codes get Japanese labels, and any other code passes through
            // unchanged.
            labels.Add(feature switch
            {
                "private_room" => "非公開・パスワード付きルーム",
                "priority_server" => "優先サーバー",
                _ => feature,
            });
        }
        // For example, private_room followed by an unknown code x gives the private-room label,
        // the Japanese comma and then x.
        return string.Join("、", labels);
    }

    private async Task RenameRoomFromDetailsAsync(TextBlock nameValue)
    {
        // Prefilled with the name currently shown, and limited to 30 characters.
        var input = new TextBox { Text = nameValue.Text, MaxLength = 30, MinWidth = 360 };
        var dialog = new ContentDialog
        {
            Title = "ルーム名を変更",
            Content = input,
            PrimaryButtonText = "変更",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) return;
        var name = input.Text.Trim();
        // A name that is empty after trimming is dropped without any message.
        if (name.Length == 0) return;
        try
        {
            var result = await session.CloudApi.RenameRoomAsync(session.CloudRoom.RoomId, name).ConfigureAwait(true);
            // Uses the name the server returns, falling back to the submitted name if the server
            // returns a blank one.
            var displayName = string.IsNullOrWhiteSpace(result.Name) ? name : result.Name;
            // Updates the session, the saved settings, the header and the details TextBlock in
            // that order, and only after the server accepts the name.
            session.CloudRoom.UpdateRoomName(displayName);
            appSetting.userSetting.roomName = displayName;
            appSetting.Save();
            RoomTitleText.Text = displayName;
            nameValue.Text = displayName;
            Toast.Show("ルーム名を変更しました。");
        }
        catch (Exception ex)
        {
            await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "ルーム名を変更できませんでした", ex.Message);
        }
    }

    private async Task CloseRoomFromDetailsAsync()
    {
        var confirmation = new ContentDialog
        {
            Title = "ルームを閉鎖しますか？",
            Content = "現在のセッションを終了し、参加中のメンバー全員を退出させます。マイルームは次回入室時に新しく作られます。",
            PrimaryButtonText = "ルームを閉鎖",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await DialogHost.ShowAsync(confirmation) != ContentDialogResult.Primary) return;
        // Set before the API call and cleared only if the call fails, so it stays true once the
        // close succeeds.
        closingRoomByMe = true;
        try
        {
            await session.CloudApi.CloseRoomSessionAsync(session.CloudRoom.RoomId).ConfigureAwait(true);
            // Navigates away only after the server has confirmed the close.
            LeaveAndNavigateToLogin(true, "room_closed_self", null);
        }
        catch (Exception ex)
        {
            closingRoomByMe = false;
            await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "ルームを閉鎖できませんでした", ex.Message);
        }
    }

    private async Task SetRoomPersistentFromDetailsAsync(CheckBox checkBox, bool canSetPersistent)
    {
        // By the time Click fires, IsChecked already holds the new state the user picked.
        var persistent = checkBox.IsChecked == true;
        // Disabled while the request is in flight, so repeated clicks cannot send overlapping
        // requests.
        checkBox.IsEnabled = false;
        try
        {
            await session.CloudApi.SetRoomPersistentAsync(session.CloudRoom.RoomId, persistent).ConfigureAwait(true);
            Toast.Show(persistent ? "永続ルームにしました。" : "永続ルームを解除しました。");
        }
        catch (Exception ex)
        {
            // Reverts the checkbox to its state before the click, because the server rejected the
            // change.
            checkBox.IsChecked = !persistent;
            Toast.Show("永続ルームの設定を変更できませんでした: " + ex.Message, ToastLevel.Error);
        }
        finally
        {
            // Uses the same rule as the initial enabled state; if the plan disallows persistence
            // and the user just turned it off, the box stays disabled.
            checkBox.IsEnabled = canSetPersistent || checkBox.IsChecked == true;
        }
    }

    private async Task ChangeRoomVisibilityAsync(string currentVisibility)
    {
        // The exception is stored, and its error dialog is shown after the try/catch rather than
        // inside the catch block.
        Exception? failure = null;
        var choices = RoomBehaviorPolicy.VisibilityChoices(currentVisibility);
        var choice = new ComboBox { MinWidth = 240 };
        foreach (var option in choices)
        {
            choice.Items.Add(RoomBehaviorPolicy.VisibilityChoiceLabel(option));
        }

        // The initial selection comes from RoomBehaviorPolicy and is not recomputed here from
        // choices.
        choice.SelectedIndex = RoomBehaviorPolicy.InitialVisibilityChoice(currentVisibility);
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(choice);
        // The warning about losing my-room status appears only when the current visibility is
        // unlisted.
        if (currentVisibility == "unlisted")
        {
            content.Children.Add(new TextBlock
            {
                Text = "公開・非公開にすると、このルームはマイルームではなくなります。\n元には戻せません。",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var dialog = new ContentDialog
        {
            Title = "ルームの公開状態を変更",
            Content = content,
            PrimaryButtonText = "変更",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) return;
        // A dialog confirmed with nothing selected changes nothing.
        if (choice.SelectedIndex < 0) return;
        // Items were added in the same order as choices, so the selected index maps straight back
        // to a visibility value.
        var visibility = choices[choice.SelectedIndex];
        // Choosing the current visibility again skips the account check and the API call.
        if (visibility == currentVisibility) return;
        if (!await CloudAccountUi.EnsureSnsAccountAsync(
                XamlRoot,
                "ルームの公開状態を変更する",
                "Google 連携すると、マイルームの公開や非公開ルームの設定ができます。").ConfigureAwait(true))
        {
            return;
        }
        try
        {
            var result = await session.CloudApi.SetRoomVisibilityAsync(session.CloudRoom.RoomId, visibility).ConfigureAwait(true);
            // Local privacy state is taken from the server's IsPrivate, then the header is
            // refreshed and the room metadata republished.
            session.CloudRoom.UpdatePrivacy(result.IsPrivate, visibility);
            RefreshCloudRoomHeader();
            await session.CloudRoom.PublishRoomMetadataAsync(null, false).ConfigureAwait(true);
            // Every successful change that is not public shows the made-private toast.
            Toast.Show(visibility == "public" ? "ルームを公開しました。" : "ルームを非公開にしました。");
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        if (failure != null)
        {
            await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "公開状態を変更できませんでした", failure.Message);
        }
    }

    private async Task ChangeRoomPasswordAsync(bool hasPassword)
    {
        var password = new PasswordBox { Header = "新しいパスワード（4～64文字）", MinWidth = 360, PlaceholderText = "パスワードを入力" };
        var dialog = new ContentDialog
        {
            Title = "ルームのパスワードを設定",
            Content = password,
            PrimaryButtonText = "設定",
            SecondaryButtonText = hasPassword ? "パスワードを解除" : null,
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        var action = await DialogHost.ShowAsync(dialog);
        // None means the dialog was cancelled.
        if (action == ContentDialogResult.None) return;
        // Secondary removes the password, which is sent to the API as null.
        var newPassword = action == ContentDialogResult.Secondary ? null : password.Password;
        // Only a new password is length-checked, so an empty entry confirmed with the primary
        // button fails here at length 0.
        if (newPassword is not null && (newPassword.Length < 4 || newPassword.Length > 64))
        {
            await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "パスワードを設定できません", "パスワードは4～64文字で入力してください。");
            return;
        }
        // Setting a password requires a linked SNS account, but removing one does not.
        if (newPassword is not null)
        {
            if (!await CloudAccountUi.EnsureSnsAccountAsync(
                    XamlRoot,
                    "ルームにパスワードを設定する",
                    "Google 連携すると、ルームにパスワードを設定できます。").ConfigureAwait(true))
            {
                return;
            }
        }
        try
        {
            var changed = await session.CloudApi.SetRoomPasswordAsync(session.CloudRoom.RoomId, newPassword).ConfigureAwait(true);
            // The local flag follows the server's HasPassword rather than the requested action.
            session.CloudRoom.UpdateHasPassword(changed.HasPassword);
            RefreshCloudRoomHeader();
            await session.CloudRoom.PublishRoomMetadataAsync(null, false).ConfigureAwait(true);
            // The toast wording also follows the server result, so it reports what actually
            // changed.
            Toast.Show(changed.HasPassword ? "パスワードを設定しました。" : "パスワードを解除しました。");
        }
        catch (Exception ex)
        {
            await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "パスワードを変更できませんでした", ex.Message);
        }
    }
}

/*
 * Handles two image uploads from the settings window: one picks, crops, encodes and uploads an
 * account icon, and the other normalizes an image file, asks for confirmation and adds it to the
 * avatar library. Each flow returns at once while its busy flag is set, so a repeated click or
 * call is ignored. Encoder failures carry a Reason string that is mapped to a user message, and
 * API errors are described by CloudAccountUi. A finally block runs on every path, including
 * cancellation, to clear the busy state and show the final status.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;


namespace PribeZa
{
    public sealed partial class LSSS_Setting : Window
    {
        // ===== アカウント設定（クラウド会員） =====================================

        /// <summary>画像を選び、切り抜いてアカウントのアイコンとしてアップロードする。</summary>
        private async void AccountIconPickButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignore clicks while a previous pick or upload is still running.
            if (iconBusy)
            {
                return;
            }
            SetIconBusy(true, "");
            // Status stays empty on the cancel paths (no file picked, crop dismissed), so finally
            // passes an empty message to SetIconBusy.
            string status = "";
            try
            {
                var picker = new FileOpenPicker();
                // A picker in a desktop WinUI window must be tied to the window handle before it
                // is shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                foreach (var ext in CloudFigureEncoder.PickerExtensions)
                {
                    picker.FileTypeFilter.Add(ext);
                }
                picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
                // Null means the user cancelled. The return still runs finally, which clears the
                // busy state.
                var file = await PickerHost.TryPickSingleFileAsync(picker, Content.XamlRoot, "AccountIconPickButton_Click");
                if (file is null)
                {
                    return;
                }

                UserIconSource source;
                using (var stream = await file.OpenReadAsync())
                {
                    source = await UserIconEncoder.LoadAsync(stream, default(CancellationToken));
                }

                // A null crop means the crop dialog was dismissed, so nothing is encoded or
                // uploaded.
                var crop = await ShowIconCropDialogAsync(source);
                if (crop is null)
                {
                    return;
                }

                AccountIconStatusText.Text = "アップロードしています...";
                var bytes = await UserIconEncoder.EncodeAsync(source, crop, default(CancellationToken));
                await SessionManager.Instance.CloudApi.UploadAvatarAsync(bytes, default(CancellationToken));
                status = "アイコンを変更しました。ほかの人には次の入室から表示されます。";
            }
            catch (UserIconEncodeException ex)
            {
                // Reasons not listed here fall to the generic "could not load" message.
                status = ex.Reason switch
                {
                    "too_small" => "画像が小さすぎます (16px 以上が必要です)。",
                    "transparent" => "画像が全部透明です。",
                    _ => "この画像は読み込めませんでした。",
                };
            }
            catch (CloudApiException ex)
            {
                status = CloudAccountUi.DescribeApiError(ex);
            }
            catch (Exception ex)
            {
                // Only unexpected failures are logged. Encoder and API errors get their own
                // messages without logging.
                AppLog.Error("Icon", "change icon failed", ex);
                status = "アイコンを変更できませんでした。";
            }
            finally
            {
                SetIconBusy(false, status);
            }
        }

        /// <summary>画像ファイルを正規化し、確認のうえでアバターライブラリへ登録する。</summary>
        private async Task AddAvatarFromFileAsync(StorageFile file)
        {
            if (avatarBusy)
            {
                return;
            }
            // The flag is set before the first await, so a second call made during this one
            // returns at the check above.
            avatarBusy = true;
            RefreshAvatarUi();
            ShowAvatarProgress("画像を読み込んでいます...");
            string? error = null;
            try
            {
                FigureEncodeResult encoded;
                using (var stream = await file.OpenReadAsync())
                {
                    encoded = await CloudFigureEncoder.NormalizeAsync(stream, CancellationToken.None);
                }
                // Progress is hidden while the confirmation dialog is open. Finally calls
                // EndAvatarProgress again on every path.
                EndAvatarProgress();

                // Declining clears the status and leaves error null, so no error dialog follows.
                if (!await ConfirmAvatarRegistrationAsync(encoded))
                {
                    AvatarStatusText.Text = "";
                    return;
                }

                ShowAvatarProgress("アップロードしています...");
                // Failure may come either as an exception or as a null item with an optional
                // reason. A null reason gets a generic message.
                var (item, reason) = await AvatarLibrary.AddAsync(encoded.Bytes, encoded.MediaType, null, default(CancellationToken), null);
                if (item is not null)
                {
                    AvatarStatusText.Text = "「" + item.Name + "」を登録しました。";
                }
                else
                {
                    error = reason ?? "登録できませんでした。";
                }
            }
            catch (FigureEncodeException ex)
            {
                error = ex.Reason switch
                {
                    "too_small" => "画像が小さすぎます (16px 以上が必要です)。",
                    "transparent" => "画像が全部透明です。",
                    "too_large" => "この画像は登録できません (複雑すぎて 1MB に収まりません)。",
                    "gif_dimensions" => "アニメーションGIFは縦横とも1024px以内にしてください。",
                    "gif_frames" => "アニメーションGIFは300コマ以内にしてください。",
                    "gif_decoded_too_large" => "アニメーションGIFが大きすぎます。寸法またはコマ数を減らしてください。",
                    _ => "この画像は読み込めませんでした。",
                };
            }
            catch (CloudApiException ex)
            {
                error = CloudAccountUi.DescribeApiError(ex);
            }
            catch (Exception)
            {
                // Any other exception produces a generic failure message.
                error = "登録に失敗しました。";
            }
            finally
            {
                EndAvatarProgress();
                avatarBusy = false;
                if (error is not null)
                {
                    AvatarStatusText.Text = error;
                }
                // 一覧の再描画で状態表示が消えないよう保持して戻す
                var status = AvatarStatusText.Text;
                RefreshAvatarUi();
                AvatarStatusText.Text = status;
            }

            // The error dialog opens after finally has run, so the busy flag is already cleared
            // and the list refreshed.
            if (error is not null)
            {
                await ShowAvatarErrorAsync("画像を登録できませんでした", error);
            }
        }
    }
}

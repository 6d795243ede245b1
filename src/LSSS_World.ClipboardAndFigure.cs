/*
 * Handles pasting clipboard content into the world scene, the Google account prompt that comes
 * before cloud actions, a delayed clipboard read that feeds current-topic items, and turning a VRM
 * model into a figure image. A paste picks one route: a world clip, dropped files or a bitmap. The
 * topic read compares a generation number with the shared clipboardReadGeneration field, so a
 * newer request makes an older read stop. Clipboard read failures go to CrashReport through the
 * shared reportedClipboardReadFailures flag, at most once while that flag stays set. The VRM
 * method returns null on success and an error message otherwise.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using NAudio.Wave;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.System;
using WinRT.Interop;
using Windows.ApplicationModel.Background;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Geolocation;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.Display;
using Windows.Graphics.Effects;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Input.Inking;
using Windows.UI.Text;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation.Numerics;
using MessagePack;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Xml.Serialization;

using Microsoft.UI.Xaml.Controls;

namespace PribeZa
{
    sealed partial class LSSS_World
    {
        async Task PasteFromClipboardAsync()
        {
            // Returns at once when RequireEditingMode reports that editing is not allowed.
            if (!RequireEditingMode("貼り付け")) return;
            try
            {
                var data = Clipboard.GetContent();
                // Pasted content is placed at the centre of the canvas.
                var pos = new Point(SceneCanvas.ActualWidth / 2, SceneCanvas.ActualHeight / 2);
                // With no text on the clipboard, text is "", which the world-clip check below is
                // given instead of null.
                var text = data.Contains(StandardDataFormats.Text) ? await data.GetTextAsync() : "";
                var selected = SelectedPicture();
                // When a picture is selected and the clipboard also holds a bitmap or files, the
                // image route wins even if the text is a world clip. With no selection, a world
                // clip is pasted and nothing else is added.
                if (!(selected is not null && (data.Contains(StandardDataFormats.Bitmap) || data.Contains(StandardDataFormats.StorageItems))) && WorldClipboard.IsWorldClip(text)) { PasteWorldClip(text); return; }
                // Files are checked before a bitmap, so a clipboard that holds both adds the
                // files.
                if (data.Contains(StandardDataFormats.StorageItems))
                {
                    var items = await data.GetStorageItemsAsync();
                    await AddStorageItemsAsync(items, pos, selected);
                }
                else if (data.Contains(StandardDataFormats.Bitmap) && await EnsureWorldSnsAsync(WorldSnsAction.UploadImage))
                {
                    var bitmap = await data.GetBitmapAsync();
                    // The bitmap is saved as a PNG first. A null file means nothing is added.
                    var file = await SaveClipboardBitmapAsPngAsync(bitmap);
                    if (file is not null) await AddPngAsync(file, pos, selected);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the steps above ends as an error toast and is not thrown to the
                // caller.
                ShowWorldToast("貼り付けできませんでした\n" + ex.Message, ToastLevel.Error);
            }
        }

        async Task<bool> PromptWorldSnsAsync(WorldSnsAction action)
        {
            try
            {
                // With no XamlRoot no dialog can be shown, so a warning toast explains the need
                // for a Google link and false is returned.
                var xamlRoot = Content?.XamlRoot;
                if (xamlRoot is null)
                {
                    ShowWorldToast("この操作には Google 連携が必要です。設定のアカウントから Google を連携してください。", ToastLevel.Warning);
                    return false;
                }
                // The dialog title and text depend on the action. Any action other than creating a
                // world or uploading an image gets the general wording.
                var (title, message) = action switch
                {
                    WorldSnsAction.CreateWorld => ("ワールドを作成する", "Google 連携すると、自分のワールドを作成してクラウドに保存できます。"),
                    WorldSnsAction.UploadImage => ("ワールドへ画像をアップロードする", "Google 連携すると、参加中のワールドへ画像をアップロードしてメンバーと共有できます。"),
                    _ => ("この操作を行う", "Google 連携すると、この操作を利用できます。"),
                };
                return await CloudAccountUi.EnsureSnsAccountAsync(xamlRoot, title, message);
            }
            catch (OperationCanceledException)
            {
                // A cancelled prompt counts as declining, with no toast.
                return false;
            }
            catch (Exception ex)
            {
                ShowWorldToast("Google 連携を開始できませんでした\n" + ex.Message, ToastLevel.Error);
                return false;
            }
            finally
            {
                // Runs on every exit path, so worldSnsPromptTask no longer refers to this finished
                // prompt.
                worldSnsPromptTask = null;
            }
        }

        async Task ReadCurrentTopicFromClipboardAsync(int generation)
        {
            try
            {
                // Each entry is a wait before one attempt, so the array length is the number of
                // attempts. With three entries, up to three reads are made.
                var delaysMs = ClipboardReadRetryDelaysMs;
                string? text = null;
                Exception? lastError = null;
                for (var attempt = 0; attempt < delaysMs.Length; attempt++)
                {
                    await Task.Delay(delaysMs[attempt]);
                    // After each wait, a newer request (a changed generation) or a false
                    // ShouldReadCurrentTopicClipboard ends this read quietly.
                    if (generation != Volatile.Read(ref clipboardReadGeneration) || !ShouldReadCurrentTopicClipboard()) return;
                    try
                    {
                        var data = Clipboard.GetContent();
                        if (data is not null && data.Contains(StandardDataFormats.Text)) text = await data.GetTextAsync();
                        // Only non-blank text stops the retries. Blank text leads to the next
                        // attempt.
                        if (!string.IsNullOrWhiteSpace(text)) break;
                    }
                    catch (Exception ex)
                    {
                        // A failed attempt is kept and the loop goes on, so a later attempt can
                        // still succeed.
                        lastError = ex;
                    }
                }
                // The topic is applied only if the window is open, no newer read began, the local
                // user owns the world and a latest topic can be parsed from the text.
                if (closed || generation != Volatile.Read(ref clipboardReadGeneration) || !WorldController.Instance.IsLocalWorldOwner || !WorldCurrentTopicParser.TryExtractLatest(text, out var latestTopic))
                {
                    // Reports only when no attempt returned text and at least one threw.
                    // CompareExchange moves the flag from 0 to 1, so only the first such failure
                    // is written.
                    if (text is null && lastError is not null && Interlocked.CompareExchange(ref reportedClipboardReadFailures, 1, 0) == 0)
                        CrashReport.Write("LSSS_World.ReadCurrentTopicFromClipboardAsync", lastError, null);
                    return;
                }

                var changedTopic = false;
                // Takes a snapshot of the items that have clipboard monitoring on before changing
                // any of them.
                foreach (var item in scene.Items.OfType<WorldCurrentTopicItemState>().Where(item => item.ClipboardMonitoringEnabled).ToArray())
                {
                    // The ordinal comparison skips items that already show exactly this topic, so
                    // they are not submitted again.
                    if (string.Equals(item.CurrentTopic, latestTopic, StringComparison.Ordinal)) continue;
                    item.SetCurrentTopic(latestTopic);
                    // The fanfare plays at most once per read, even when several items with sound
                    // enabled change.
                    if (item.TopicChangeSoundEnabled && !changedTopic)
                    {
                        WorldGameSounds.Play(WorldGameSound.Fanfare);
                        changedTopic = true;
                    }
                    SubmitItemRuntime(item, true);
                }
            }
            catch (Exception ex)
            {
                // Unexpected errors share the same once-only flag as the failed reads above.
                if (Interlocked.CompareExchange(ref reportedClipboardReadFailures, 1, 0) == 0)
                    CrashReport.Write("LSSS_World.ReadCurrentTopicFromClipboardAsync", ex, null);
            }
        }

        /// <summary>
        /// Returns null on success, or a message from ReportWorldError. When share is true, a
        /// library entry that is accepted replaces the local-only swap.
        /// </summary>
        async Task<string?> ApplyVrmFigureAsync(string vrmPath, bool share)
        {
            try
            {
                var device = canvasDevice;
                // Without a canvas device the figure cannot be rendered, so a message is returned.
                if (device is null) return "ワールドの描画の準備ができていません";
                var mesh = await WorldVrmAsset.LoadAsync(vrmPath);
                var raw = await WorldVrmFigure.RenderPngAsync(device, mesh, framing: WorldVrmFraming.FullBody, trial: WorldVrmTrial.ForceOutline);
                using var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(raw.AsBuffer());
                // The stream is rewound to its start after writing, so NormalizeAsync reads the
                // PNG from the beginning.
                stream.Seek(0);
                var image = await CloudFigureEncoder.NormalizeAsync(stream, lifetime.Token);
                // An empty model title falls back to the file name without its extension.
                var title = mesh.Model.Title.Length > 0 ? mesh.Model.Title : Path.GetFileNameWithoutExtension(vrmPath);
                string status;
                if (share)
                {
                    var (avatar, verification) = await AvatarLibrary.AddAsync(image.Bytes, image.MediaType, "VRM: " + title, lifetime.Token);
                    // A non-null avatar means the library took the image. The method then ends
                    // with a toast and does not apply the figure locally.
                    if (avatar is not null)
                    {
                        ShowWorldToast($"VRM の立ち絵を「{avatar.Name}」として登録しました", ToastLevel.Info);
                        return null;
                    }
                    // A rejected upload keeps the verification text, which becomes part of the
                    // returned error.
                    status = verification;
                }
                else status = "共有しない";
                var tempPath = Path.GetTempPath();
                // The name includes the process id, so each process reuses and overwrites one temp
                // file.
                var path = Path.Combine(tempPath, $"SyncueSong_vrm_figure_{Environment.ProcessId}.png");
                await File.WriteAllBytesAsync(path, image.Bytes);
                // The same file is applied to this world view and to the avatar overlay.
                ApplySelfLocalFigure(path);
                AvatarOverlayController.Instance.ApplySelfLocalFigure(path);
                // When sharing failed, the figure is still swapped locally, but the failure is
                // returned with the status text.
                return share ? ReportWorldError("VRM の立ち絵をライブラリへ登録できませんでした (この画面だけ差し替えました): " + status) : null;
            }
            catch (FigureEncodeException ex)
            {
                return ReportWorldError("VRM の立ち絵を作れませんでした: " + ex.Reason);
            }
            catch (Exception ex)
            {
                return ReportWorldError("VRM の立ち絵を作れませんでした: " + ex.Message);
            }
        }
    }
}

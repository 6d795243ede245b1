/*
 * Lets the avatar settings page accept a dropped file and confirm an image before it is
 * registered, and supplies the row model that the avatar library list binds to. A drop is routed
 * by file type to either the VRM path or the image path, and the first usable item is the one
 * registered. ConfirmAvatarRegistrationAsync previews already-encoded image bytes with their size
 * details and reports whether the user chose to register. AvatarLibraryRowVm copies one library
 * item, raises change notifications for each property and its derived visibilities, and loads a
 * small thumbnail from the item's path.
 */
using PribeZa;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PribeZa;

public sealed partial class LSSS_Setting
{
   private async Task<bool> ConfirmAvatarRegistrationAsync(FigureEncodeResult result)
   {
      Image image = new Image
      {
         Stretch = Stretch.Uniform,
         MaxHeight = 260,
         MaxWidth = 320
      };
      var bitmap = new BitmapImage();
      var stream = new InMemoryRandomAccessStream();
      try
      {
         // Writing leaves the stream position at the end, so it is rewound before the bitmap reads
         // it from the first byte.
         await stream.WriteAsync(result.Bytes.AsBuffer()).AsTask();
         stream.Seek(0);
         await bitmap.SetSourceAsync(stream);
      }
      finally
      {
         stream.Dispose();
      }
      image.Source = bitmap;

      var panel = new StackPanel { Spacing = 8 };
      panel.Children.Add(image);
      panel.Children.Add(new TextBlock
      {
         Text = $"{result.Width} × {result.Height} px / {Math.Max(1, result.Bytes.Length / 1024)} KB"
            + (result.FrameCount > 1 ? $" / アニメーションGIF {result.FrameCount}コマ" : "")
            + (result.Width != result.SourceWidth || result.Height != result.SourceHeight
               ? $" (元: {result.SourceWidth} × {result.SourceHeight})"
               : ""),
         TextWrapping = TextWrapping.Wrap
      });

      var dialog = new ContentDialog
      {
         Title = "この画像をアバターとして登録しますか？",
         Content = panel,
         PrimaryButtonText = "登録",
         CloseButtonText = "キャンセル",
         DefaultButton = ContentDialogButton.Primary,
         XamlRoot = Content.XamlRoot
      };
      // True only when the primary register button closed the dialog; cancelling or any other
      // close gives false.
      return await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary;
   }

   private async void AvatarDrop_Drop(object sender, DragEventArgs e)
   {
      // The drop is marked handled before any check, so it is not passed on even when it is
      // ignored.
      e.Handled = true;
      // Drops are ignored while an avatar operation is running or while the add button is
      // disabled.
      if (avatarBusy || !AvatarAddButton.IsEnabled)
      {
         return;
      }
      if (!e.DataView.Contains(StandardDataFormats.StorageItems))
      {
         return;
      }

      try
      {
         IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
         // Items are checked in order, with VRM tested before image types, so the first matching
         // file is registered and the remaining items are skipped.
         foreach (IStorageItem item in items)
         {
            if (item is StorageFile vrmFile && WorldVrmRegistration.IsVrmFile(vrmFile.FileType))
            {
               await AddVrmAvatarAsync(vrmFile.Path);
               return;
            }
            if (item is StorageFile imageFile && CloudFigureEncoder.IsSupportedExtension(imageFile.FileType))
            {
               await AddAvatarFromFileAsync(imageFile);
               return;
            }
         }
         // Reached only when no dropped item was a VRM or a supported image file.
         AvatarStatusText.Text = "画像ファイル (PNG / JPEG / WebP / BMP / GIF) か VRM をドロップしてください。";
      }
      catch (Exception)
      {
      }
   }
}

public class AvatarLibraryRowVm : INotifyPropertyChanged
{
   private string name = "";
   private bool isActive;
   private ImageSource? thumbnail;
   private bool isVrm;

   internal AvatarLibraryRowVm(AvatarLibraryItem item)
   {
      Id = item.Id;
      name = item.Name;
      isActive = item.IsActive;
      isVrm = item.IsVrm;
      LoadThumbnail(item.Path);
   }

   public string Id { get; }

   public string Name
   {
      get => name;
      set
      {
         if (name != value)
         {
            name = value;
            Notify(nameof(Name));
         }
      }
   }

   public bool IsActive
   {
      get => isActive;
      set
      {
         // Equal values return early, so no notifications fire. A real change also notifies
         // ActiveVisibility and SwitchVisibility, because both are computed from IsActive and
         // bindings to them would otherwise stay stale.
         if (isActive == value)
            return;
         isActive = value;
         Notify(nameof(IsActive));
         Notify(nameof(ActiveVisibility));
         Notify(nameof(SwitchVisibility));
      }
   }

   public ImageSource? Thumbnail
   {
      get => thumbnail;
      private set
      {
         thumbnail = value;
         Notify(nameof(Thumbnail));
      }
   }

   public Visibility ActiveVisibility => IsActive ? Visibility.Visible : Visibility.Collapsed;
   public Visibility VrmVisibility => isVrm ? Visibility.Visible : Visibility.Collapsed;
   public Visibility SwitchVisibility => IsActive ? Visibility.Collapsed : Visibility.Visible;

   public static Thickness ActiveToThickness(bool active)
   {
      // Active rows get a border thickness of 2, and all other rows get 1.
      return new Thickness(active ? 2 : 1);
   }

   public static Brush ActiveToBrush(bool active)
   {
      return ThemeBrushes.Follow(active ? "BrandStrokeBrush" : "ControlStrokeColorDefaultBrush");
   }

   internal void Apply(AvatarLibraryItem item)
   {
      Name = item.Name;
      IsActive = item.IsActive;
      // isVrm has no setter, so VrmVisibility is notified here and only when the flag actually
      // changes.
      if (isVrm != item.IsVrm)
      {
         isVrm = item.IsVrm;
         Notify(nameof(VrmVisibility));
      }
      // A thumbnail is loaded only once. A row whose file was missing earlier retries on each
      // Apply until a bitmap is set.
      if (Thumbnail == null)
      {
         LoadThumbnail(item.Path);
      }
   }

   private void LoadThumbnail(string path)
   {
      try
      {
         // A missing file returns early and leaves Thumbnail unchanged.
         if (!File.Exists(path))
         {
            return;
         }
         // DecodePixelWidth makes the image decode at 128 wide instead of full size, which keeps
         // list thumbnails small in memory.
         var bitmap = new BitmapImage { DecodePixelWidth = 128 };
         bitmap.UriSource = new Uri(path);
         Thumbnail = bitmap;
      }
      catch (Exception)
      {
      }
   }

   public event PropertyChangedEventHandler? PropertyChanged;

   private void Notify(string propertyName)
   {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
   }
}

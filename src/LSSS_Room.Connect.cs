using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Windows.System.Power;

namespace PribeZa;

public sealed partial class LSSS_Room : Page, IComponentConnector
{
    [GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2609")]
    [DebuggerNonUserCode]
    public void Connect(int connectionId, object target)
    {
      switch (connectionId)
      {
        case 2:
          ((global::Microsoft.UI.Xaml.Input.KeyboardAccelerator)target).Invoked += PasteInviteAccelerator_Invoked;
          break;
        case 17:
          this.RoomRoot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
          ((global::Microsoft.UI.Xaml.FrameworkElement)this.RoomRoot).SizeChanged += RoomRoot_SizeChanged;
          ((global::Microsoft.UI.Xaml.UIElement)this.RoomRoot).DragOver += BgmButton_DragOver;
          ((global::Microsoft.UI.Xaml.UIElement)this.RoomRoot).Drop += BgmButton_Drop;
          ((global::Microsoft.UI.Xaml.UIElement)this.RoomRoot).KeyDown += RoomRoot_KeyDown;
          ((global::Microsoft.UI.Xaml.UIElement)this.RoomRoot).KeyUp += RoomRoot_KeyUp;
          break;
        case 18:
          this.OutputCardsGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
          break;
        case 19:
          this.MemberSectionGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
          ((global::Microsoft.UI.Xaml.FrameworkElement)this.MemberSectionGrid).SizeChanged += MemberSectionGrid_SizeChanged;
          break;
        case 20:
          this.EmoteOverlayCanvas = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Canvas>(target);
          break;
        case 21:
          this.DisplayModeIconButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          break;
        case 22:
          this.PrereleaseBadgeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PrereleaseBadgeButton).Click += PrereleaseBadgeButton_Click;
          break;
        case 23:
          this.VersionStampButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.VersionStampButton).Click += VersionStampButton_Click;
          break;
        case 24:
          this.VersionStampText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 25:
          global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target).Opening += DisplayModeIconMenu_Opening;
          break;
        case 26:
          this.WaitingRoomPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 27:
          this.MemberListView = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
          ((global::Microsoft.UI.Xaml.FrameworkElement)this.MemberListView).SizeChanged += MemberListView_SizeChanged;
          ((global::Microsoft.UI.Xaml.UIElement)this.MemberListView).PreviewKeyDown += MemberListView_PreviewKeyDown;
          break;
        case 28:
          this.MemberEmptyStatePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          ((global::Microsoft.UI.Xaml.FrameworkElement)this.MemberEmptyStatePanel).SizeChanged += MemberEmptyStatePanel_SizeChanged;
          break;
        case 29:
          this.InviteMembersButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.InviteMembersButton).Click += InviteMembersButton_Click;
          break;
        case 31:
          ((global::Microsoft.UI.Xaml.FrameworkElement)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target)).SizeChanged += MemberCardRoot_SizeChanged;
          break;
        case 34:
          ((global::Microsoft.UI.Xaml.FrameworkElement)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target)).SizeChanged += MemberTailCheck_SizeChanged;
          break;
        case 45:
          global::Microsoft.UI.Xaml.Controls.Grid obj = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
          ((global::Microsoft.UI.Xaml.FrameworkElement)obj).Loaded += MemberAvatar_Loaded;
          ((global::Microsoft.UI.Xaml.FrameworkElement)obj).Unloaded += MemberAvatar_Unloaded;
          ((global::Microsoft.UI.Xaml.UIElement)obj).RightTapped += MemberAvatar_RightTapped;
          break;
        case 48:
          ((global::Microsoft.UI.Xaml.FrameworkElement)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target)).SizeChanged += MemberGainPanel_SizeChanged;
          break;
        case 133:
          this.WaitingRoomTitleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 134:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += BgmButton_Click;
          break;
        case 135:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += WaitingRoomRecordButton_Click;
          break;
        case 136:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += WaitingRoomWorldButton_Click;
          break;
        case 137:
          this.WaitingRoomMyRoomButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WaitingRoomMyRoomButton).Click += WaitingRoomMyRoomButton_Click;
          break;
        case 138:
          this.RemoteDiagnosticsRequestPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 139:
          this.RemoteDiagnosticsPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 140:
          this.RemoteDiagnosticsSummaryText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 141:
          this.RemoteDiagnosticsNoticeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 142:
          this.RemoteDiagnosticsNextActionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 143:
          this.ReceiveWarnRelaxButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ReceiveWarnRelaxButton).Click += ReceiveWarnRelaxButton_Click;
          break;
        case 144:
          this.RemoteDiagnosticsDetailExpander = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target);
          break;
        case 145:
          this.RemoteDiagnosticsDetailsText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 152:
          this.RemoteDiagnosticsResetButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RemoteDiagnosticsResetButton).Click += RemoteDiagnosticsResetButton_Click;
          break;
        case 153:
          this.RemoteDiagnosticsRefreshButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RemoteDiagnosticsRefreshButton).Click += RemoteDiagnosticsRefreshButton_Click;
          break;
        case 154:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += RemoteDiagnosticsCopySummaryButton_Click;
          break;
        case 155:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += RemoteDiagnosticsCopyDetailButton_Click;
          break;
        case 156:
          this.RemoteDiagnosticsUploadButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RemoteDiagnosticsUploadButton).Click += RemoteDiagnosticsUploadButton_Click;
          break;
        case 157:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += RemoteDiagnosticsCloseButton_Click;
          break;
        case 158:
          this.RemoteDiagnosticsTitleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 159:
          this.RemoteDiagnosticsProgress = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
          break;
        case 160:
          this.RemoteDiagnosticsAllowButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RemoteDiagnosticsAllowButton).Click += RemoteDiagnosticsAllowButton_Click;
          break;
        case 161:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += RemoteDiagnosticsRequestCloseButton_Click;
          break;
        case 162:
          this.RemoteDiagnosticsRequestText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 163:
          this.MemberIndividualFxToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MemberIndividualFxToggle).Click += MemberIndividualFxToggle_Click;
          break;
        case 164:
          this.SeparateMemberVolumeToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SeparateMemberVolumeToggle).Click += SeparateMemberVolumeToggle_Click;
          break;
        case 165:
          this.MonitorLeadPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 166:
          this.SyncMonButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SyncMonButton).Click += SyncMonButton_Click;
          break;
        case 167:
          this.SyncStateSummaryText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 168:
          this.MonitorLeadText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 169:
          this.MonitorLeadRefreshButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MonitorLeadRefreshButton).Click += MonitorLeadRefreshButton_Click;
          break;
        case 170:
          this.MonitorCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 171:
          this.BroadcastCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 172:
          this.SendCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 173:
          this.RecordingCard = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 174:
          this.RecordSourceText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 175:
          this.RecordElapsedText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 176:
          this.MultiTrackIndicatorText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 177:
          this.RecordStorageWarningText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 178:
          this.ConvertStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 179:
          this.RecordButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RecordButton).Click += RecordButton_Click;
          break;
        case 180:
          this.RecordOverflowButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          break;
        case 181:
          global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target).Opening += RecordOverflowFlyout_Opening;
          break;
        case 182:
          this.PlayLastRecordingMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
          this.PlayLastRecordingMenuItem.Click += PlayLastRecordingMenuItem_Click;
          break;
        case 183:
          this.RenameLastRecordingMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
          this.RenameLastRecordingMenuItem.Click += RenameLastRecordingMenuItem_Click;
          break;
        case 184:
          this.OpenRecordingFolderMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target);
          this.OpenRecordingFolderMenuItem.Click += OpenRecordingFolderMenuItem_Click;
          break;
        case 185:
          this.MultiTrackMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
          ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.MultiTrackMenuItem).Click += MultiTrackMenuItem_Click;
          break;
        case 186:
          this.RecordSourceAutoMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
          ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.RecordSourceAutoMenuItem).Click += RecordSourceAutoMenuItem_Click;
          break;
        case 187:
          this.RecordSourceAsioMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
          ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.RecordSourceAsioMenuItem).Click += RecordSourceAsioMenuItem_Click;
          break;
        case 188:
          this.RecordSourceWasapiMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
          ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.RecordSourceWasapiMenuItem).Click += RecordSourceWasapiMenuItem_Click;
          break;
        case 189:
          this.RecordButtonIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
          break;
        case 190:
          this.RecordButtonLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 191:
          this.SendToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SendToggle).Click += SendToggle_Click;
          break;
        case 192:
          this.SendOutputContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
          break;
        case 193:
          this.SendTrafficGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
          break;
        case 194:
          this.SendEffectButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SendEffectButton).Click += SendMasterEffectMenuItem_Click;
          break;
        case 195:
          this.SendEffectButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 196:
          this.SendTrafficSendText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 197:
          this.SendTrafficReceiveText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 198:
          this.SendChannelsStereoRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SendChannelsStereoRadio).Click += SendChannelsStereoMenuItem_Click;
          break;
        case 199:
          this.SendChannelsMonoRadio = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SendChannelsMonoRadio).Click += SendChannelsMonoMenuItem_Click;
          break;
        case 200:
          this.SendToggleLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 201:
          this.WasapiButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.WasapiButton).Click += WasapiButton_Click;
          break;
        case 202:
          this.BroadcastNotUsedPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
          break;
        case 203:
          this.BroadcastOutputContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
          break;
        case 204:
          this.BroadcastEffectButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BroadcastEffectButton).Click += BroadcastMasterEffectMenuItem_Click;
          break;
        case 205:
          this.BroadcastEffectButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 206:
          this.BroadcastDestinationCaption = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 207:
          this.WasapiDeviceText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 208:
          this.RtmpPublishPanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
          break;
        case 209:
          this.WasapiOutputSlider = global::WinRT.CastExtensions.As<ValueThumbSlider>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.WasapiOutputSlider).ValueChanged += WasapiOutputSlider_ValueChanged;
          ((global::Microsoft.UI.Xaml.UIElement)this.WasapiOutputSlider).DoubleTapped += WasapiOutputSlider_DoubleTapped;
          break;
        case 210:
          this.WasapiOutputVolumeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 211:
          this.RtmpPublishButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RtmpPublishButton).Click += RtmpPublishButton_Click;
          break;
        case 212:
          this.RtmpPublishStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 213:
          this.RtmpPublishButtonIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
          break;
        case 214:
          this.RtmpPublishButtonLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 215:
          this.BroadcastEnableInSettingsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BroadcastEnableInSettingsButton).Click += BroadcastEnableInSettings_Click;
          break;
        case 216:
          this.WasapiButtonLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 217:
          this.MonitorOutputToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MonitorOutputToggle).Click += MonitorOutputToggle_Click;
          break;
        case 218:
          this.MonitorOutputContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
          break;
        case 219:
          this.MonitorSyncWarningButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MonitorSyncWarningButton).Click += MonitorSyncWarning_Click;
          break;
        case 220:
          this.AsioBufferWarningButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.AsioBufferWarningButton).Click += AsioBufferWarning_Click;
          break;
        case 221:
          this.MonitorDryThroughWarning = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 222:
          this.MonitorDawLinkWarning = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 223:
          this.MonitorDawLinkWarningText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 224:
          this.AsioBufferWarningText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 225:
          this.MonitorSyncWarningText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 226:
          this.MonitorEffectButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MonitorEffectButton).Click += MonitorMasterEffectMenuItem_Click;
          break;
        case 227:
          this.MonitorEffectButtonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 228:
          this.MonitorDeviceText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 229:
          this.AsioOutputSlider = global::WinRT.CastExtensions.As<ValueThumbSlider>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase)this.AsioOutputSlider).ValueChanged += AsioOutputSlider_ValueChanged;
          ((global::Microsoft.UI.Xaml.UIElement)this.AsioOutputSlider).DoubleTapped += AsioOutputSlider_DoubleTapped;
          break;
        case 230:
          this.AsioOutputVolumeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 231:
          this.GuideStorage = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
          break;
        case 232:
          this.RoomMessageBanner = global::WinRT.CastExtensions.As<global::PribeZa.RoomMessageBanner>(target);
          break;
        case 233:
          this.MicrophoneCardBorder = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
          break;
        case 234:
          this.MicFxStrip = global::WinRT.CastExtensions.As<global::PribeZa.RoomMicFxStrip>(target);
          break;
        case 235:
          this.MicMuteToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MicMuteToggle).Click += MicMuteToggle_Click;
          break;
        case 236:
          this.MicVoiceChangerMonoNoticeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 237:
          this.BgmButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BgmButton).Click += BgmButton_Click;
          ((global::Microsoft.UI.Xaml.UIElement)this.BgmButton).DragOver += BgmButton_DragOver;
          ((global::Microsoft.UI.Xaml.UIElement)this.BgmButton).Drop += BgmButton_Drop;
          break;
        case 238:
          this.BgmInfoViewport = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
          ((global::Microsoft.UI.Xaml.FrameworkElement)this.BgmInfoViewport).SizeChanged += BgmInfoViewport_SizeChanged;
          break;
        case 239:
          this.MetronomeButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MetronomeButton).Click += MetronomeButton_Click;
          break;
        case 240:
          this.SoundPadButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SoundPadButton).Click += SoundPadButton_Click;
          break;
        case 241:
          this.AppAudioButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          break;
        case 242:
          this.AppAudioStateDot = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Shapes.Ellipse>(target);
          break;
        case 243:
          this.AppAudioFlyout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Flyout>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)this.AppAudioFlyout).Opening += AppAudioFlyout_Opening;
          ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)this.AppAudioFlyout).Closed += AppAudioFlyout_Closed;
          break;
        case 244:
          this.AppAudioReasonText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 245:
          this.AppAudioListHeader = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 246:
          this.AppAudioAppList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
          break;
        case 247:
          this.AppAudioListEmpty = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 248:
          this.AppAudioAllModeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 249:
          this.AppAudioDestText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 250:
          this.AppAudioWarnText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 251:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target)).Click += AppAudioSettingsLink_Click;
          break;
        case 252:
          this.AppAudioFaderMeter = global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target);
          break;
        case 253:
          this.AppAudioToggle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleSwitch>(target);
          this.AppAudioToggle.Toggled += AppAudioToggle_Toggled;
          break;
        case 254:
          this.BgmInfoText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          ((global::Microsoft.UI.Xaml.FrameworkElement)this.BgmInfoText).SizeChanged += BgmInfoText_SizeChanged;
          break;
        case 255:
          this.BgmInfoShift = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Media.TranslateTransform>(target);
          break;
        case 256:
          this.MicFaderMeter = global::WinRT.CastExtensions.As<global::PribeZa.VolumeFaderMeter>(target);
          break;
        case 257:
          this.SelfFxGrid = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
          ((global::Microsoft.UI.Xaml.FrameworkElement)this.SelfFxGrid).SizeChanged += SelfFxGrid_SizeChanged;
          break;
        case 258:
          this.SelfReverbColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
          break;
        case 259:
          this.SelfPanColumn = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>(target);
          break;
        case 260:
          this.SelfReverbBar = global::WinRT.CastExtensions.As<global::PribeZa.SendBar>(target);
          break;
        case 261:
          this.SelfPanBar = global::WinRT.CastExtensions.As<global::PribeZa.PanBar>(target);
          break;
        case 262:
          this.SelfEqButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.SelfEqButton).Click += SelfEqButton_Click;
          break;
        case 263:
          this.SelfMicOffsetButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          break;
        case 264:
          this.SelfMicOffsetLineText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 265:
          this.MicOffsetEditFlyout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Flyout>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)this.MicOffsetEditFlyout).Opening += MicOffsetEditFlyout_Opening;
          ((global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase)this.MicOffsetEditFlyout).Closing += MicOffsetEditFlyout_Closing;
          break;
        case 266:
          this.MicOffsetMsBoxMain = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
          this.MicOffsetMsBoxMain.ValueChanged += MicOffsetMsBoxMain_ValueChanged;
          break;
        case 267:
          this.MicOffsetMeasureButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MicOffsetMeasureButton).Click += MicOffsetMeasureButton_Click;
          break;
        case 268:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += MicOffsetCloseEdit_Click;
          break;
        case 269:
          global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyout>(target).Opening += SelfOverflowFlyout_Opening;
          break;
        case 270:
          this.SelfMuteMenuItem = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>(target);
          ((global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem)this.SelfMuteMenuItem).Click += SelfMuteMenuItem_Click;
          break;
        case 271:
          global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += SelfMicOffsetMenuItem_Click;
          break;
        case 272:
          this.MicMuteLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 273:
          this.MicMuteIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
          break;
        case 274:
          this.MicMutedIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
          break;
        case 275:
          this.GuidePopupContent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
          break;
        case 276:
          this.GuidePopupTitle = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 277:
          this.PurposeGuidePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
          break;
        case 278:
          this.RoutesGuidePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
          break;
        case 279:
          this.TroubleshootingGuidePanel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
          break;
        case 280:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += CloseOperationGuide_Click;
          break;
        case 281:
          this.AudioHelpSymptomCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.AudioHelpSymptomCombo).SelectionChanged += AudioHelpChanged;
          break;
        case 282:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += AudioHelpRefresh_Click;
          break;
        case 283:
          this.AudioHelpStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 284:
          this.AudioHelpSteps = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
          break;
        case 285:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += AudioRouteRefresh_Click;
          break;
        case 286:
          this.AudioRouteCheckedAt = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 287:
          this.MonitorRouteSummary = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 288:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += MonitorRouteSettings_Click;
          break;
        case 289:
          this.BroadcastRouteSummary = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 290:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += BroadcastRouteSettings_Click;
          break;
        case 291:
          this.RecordingRouteSummary = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 292:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += RecordingRouteSettings_Click;
          break;
        case 293:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += BgmButton_Click;
          break;
        case 294:
          global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Expander>(target).Expanding += SyncPurpose_Expanding;
          break;
        case 295:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += EnableSyncGuide_Click;
          break;
        case 296:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += ResetAutoSyncReference_Click;
          break;
        case 297:
          this.SyncGuideStatus = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 298:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += WorldMenuItem_Click;
          break;
        case 299:
          this.SyncPurposeChoice = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SyncPurposeChoice).SelectionChanged += SyncPurposeChanged;
          break;
        case 300:
          this.SyncPurposePeer = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.SyncPurposePeer).SelectionChanged += SyncPurposeChanged;
          break;
        case 301:
          this.SyncPurposeMonitor = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SyncPurposeMonitor).Checked += SyncPurposeMonitorChanged;
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)this.SyncPurposeMonitor).Unchecked += SyncPurposeMonitorChanged;
          break;
        case 302:
          this.SyncPurposePreview = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 303:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += SyncPurposeApply_Click;
          break;
        case 304:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += SyncPurposeRefresh_Click;
          break;
        case 305:
          this.SyncPurposeCurrent = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 306:
          this.SyncPurposeRecording = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 307:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += SyncMonButton_Click;
          break;
        case 308:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += RecordingRouteSettings_Click;
          break;
        case 309:
          this.UpdateInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
          this.UpdateInfoBar.Closed += UpdateInfoBar_Closed;
          break;
        case 310:
          this.ReconnectInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
          break;
        case 311:
          this.LinkOutageInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
          LinkOutageInfoBar.CloseButtonClick += LinkOutageInfoBar_CloseButtonClick;
          break;
        case 312:
          this.PeerNoticeInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
          PeerNoticeInfoBar.CloseButtonClick += PeerNoticeInfoBar_CloseButtonClick;
          break;
        case 313:
          this.BroadcastSyncInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
          BroadcastSyncInfoBar.CloseButtonClick += BroadcastSyncInfoBar_CloseButtonClick;
          break;
        case 314:
          this.ReceiveGapInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
          ReceiveGapInfoBar.CloseButtonClick += ReceiveGapInfoBar_CloseButtonClick;
          break;
        case 315:
          this.BufferAutoNoticeInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
          BufferAutoNoticeInfoBar.CloseButtonClick += BufferAutoNoticeInfoBar_CloseButtonClick;
          break;
        case 316:
          this.CrashReportInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
          CrashReportInfoBar.CloseButtonClick += CrashReportInfoBar_CloseButtonClick;
          break;
        case 317:
          this.DiagReplyInfoBar = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBar>(target);
          DiagReplyInfoBar.CloseButtonClick += DiagReplyInfoBar_CloseButtonClick;
          break;
        case 318:
          this.DiagReplyReadButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DiagReplyReadButton).Click += DiagReplyReadButton_Click;
          break;
        case 319:
          this.CrashReportReviewButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CrashReportReviewButton).Click += CrashReportReviewButton_Click;
          break;
        case 320:
          this.BufferAutoNoticePrimaryButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferAutoNoticePrimaryButton).Click += BufferAutoNoticePrimaryButton_Click;
          break;
        case 321:
          this.BufferAutoNoticeKeepButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferAutoNoticeKeepButton).Click += BufferAutoNoticeKeepButton_Click;
          break;
        case 322:
          this.BufferAutoNoticeNeverButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.HyperlinkButton>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferAutoNoticeNeverButton).Click += BufferAutoNoticeNeverButton_Click;
          break;
        case 323:
          this.BufferAutoNoticeSettingsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BufferAutoNoticeSettingsButton).Click += BufferAutoNoticeSettingsButton_Click;
          break;
        case 324:
          this.ReceiveGapPresetButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ReceiveGapPresetButton).Click += ReceiveGapPresetButton_Click;
          break;
        case 325:
          this.BroadcastSyncFixButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.BroadcastSyncFixButton).Click += BroadcastSyncFixButton_Click;
          break;
        case 326:
          this.ReconnectLeaveButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ReconnectLeaveButton).Click += ReconnectLeaveButton_Click;
          break;
        case 327:
          this.ManualButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          break;
        case 328:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += SettingsButton_Click;
          break;
        case 329:
          this.ToolsButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          break;
        case 330:
          this.DiagnosticsWarningBadge = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.InfoBadge>(target);
          ((global::Microsoft.UI.Xaml.UIElement)this.DiagnosticsWarningBadge).KeyDown += DiagnosticsWarningBadge_KeyDown;
          ((global::Microsoft.UI.Xaml.UIElement)this.DiagnosticsWarningBadge).Tapped += DiagnosticsWarningBadge_Tapped;
          break;
        case 331:
          this.PrivateRoomLockIcon = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
          break;
        case 332:
          this.CopyRoomNameToast = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TeachingTip>(target);
          break;
        case 333:
          this.InviteLinkToast = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TeachingTip>(target);
          break;
        case 334:
          this.PeerBufferRequestTip = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TeachingTip>(target);
          PeerBufferRequestTip.ActionButtonClick += PeerBufferRequestTip_ActionButtonClick;
          PeerBufferRequestTip.Closed += PeerBufferRequestTip_Closed;
          break;
        case 335:
          this.PeerBufferTipBodyText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 336:
          this.PeerBufferTipNudgeText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 337:
          this.PeerBufferTipAutoAcceptCheck = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
          break;
        case 338:
          this.RoomInfoText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 339:
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target)).Click += LeaveButton_Click;
          break;
        case 340:
          this.InviteMenuButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.InviteMenuButton).Click += CopyInviteLinkMenuItem_Click;
          break;
        case 341:
          this.RoomTitleText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
          break;
        case 342:
          this.CopyRoomNameButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CopyRoomNameButton).Click += CopyRoomNameButton_Click;
          break;
        case 343:
          this.UpdateDownloadButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
          ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.UpdateDownloadButton).Click += UpdateDownloadButton_Click;
          break;
      }
      this._contentLoaded = true;
    }
}

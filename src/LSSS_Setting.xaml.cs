/*
 * Holds the per-window state of a settings window: nullable handles for timers, Win2D canvases, a
 * toast and a native audio bridge, plus bool flags grouped by settings area, such as avatars, BGM
 * follow, buffer size, latency graph, fonts, theme, account icon and close confirmation.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.UI;
using PribeZa.NativeBridge;
using MessagePack;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace PribeZa
{
    public sealed partial class LSSS_Setting : Window
    {
        private bool appAudioLoading;

        // PLC 補正効果欄の追加説明 TextBlock。FindName ではなくフィールドで保持する。
        private Microsoft.UI.Xaml.Controls.TextBlock? plcRepairDetailText;

        // ---------- VRM アバター ----------
        private bool avatarBusy;
        private bool avatarTabInitialized;
        private bool avatarRowsRebuilding;
        private bool avatarOrderSavePending;
        private bool vrmLimitsRefreshing;
        private ToastHandle? avatarProgress;
        // ---------- BGM フォロー UI ----------
        private bool bgmFollowLoading;
        // BGM受信ストアの直近の変更カウンタ
        private int bgmReceivedStoreTicks;
        private IReadOnlyList<SongSearchRoot>? bgmDefaultRoots;
        private IReadOnlyList<SongSearchFolderSource>? bgmDefaultSources;
        // 並行実行で結果が入り交じらないための世代番号
        private int bgmDefaultGeneration;
        private bool bgmDefaultFailed;
        /// <summary>
        /// Starts at -1, so it differs from any non-negative sample count until a real value is
        /// stored.
        /// </summary>
        private int displayedBufferSamples = -1;
        private bool bufferSliderShowsAuto;
        private bool resourceOperationRunning;
        private bool designTabBuilt;
        private bool fontCatalogLoading;
        private bool applyingFontSelection;
        private bool applyingFontSize;
        private bool applyingThemeRadio;

        // アカウントページの表示名アイコン入出力。
        private const double IconCropViewport = 280d;
        /// <summary>
        /// The preview's short side is twice IconCropViewport: 560 / 280 = 2.
        /// </summary>
        private const int IconCropPreviewShortSide = 560;
        private const string IconGuestHint = "Google アカウントを連携すると変更できます。";
        private bool iconBusy;

        // 送信先「OBS」行の状態をポーリングするタイマ。
        private Microsoft.UI.Dispatching.DispatcherQueueTimer? obsStatusTimer;

        // ---------- 閉じる前の未適用変更確認 ----------
        private bool pendingCloseConfirmed;
        // 確認窓を出している最中（再入防止）
        private bool pendingCloseDialogOpen;
        private const string PendingBadgeText = "未適用";

        // ---------- 接続経路の遅延計測グラフ ----------
        // Win2D（CanvasControl）で描く。
        private CanvasControl? plcLatencyGraphCanvas;
        private Microsoft.UI.Xaml.DispatcherTimer? plcLatencyGraphTimer;
        private PlcLatencyGraphColors plcLatencyGraphColors;
        private bool plcLatencyGraphNoticeShown;
        private bool plcLatencyGraphPaletteHooked;
        private bool plcLatencyGraphSwitchSyncing;
        private bool plcMonitorRouteNative;
        private CanvasControl? plcMonitorWaveformCanvas;
        private CanvasControl? plcBroadcastWaveformCanvas;
        private NativeAudioCoreBridge? plcWaveformCore;
        private bool plcWaveformCaptureStarted;
        private bool plcWaveformClosed;

        // rtmpFixingKey stands in LSSS_Setting.PlcWaveformAndRtmp.cs.
        private bool rtmpChangedOnLastSave;

        private bool vst3OperationRunning;
        private bool updateChannelLoading;
        private bool usageStatsLoading;

        /// <summary>
        /// Readonly, so it can only be set by an initializer or a constructor, and it keeps that
        /// value for the window's lifetime; it is nullable, so it may hold no tab at all.
        /// </summary>
        private readonly SettingTab? requestedInitialTab;

        // ---------- バッファサイズスライダー ----------
        // スライダーを code-behind から値だけ動かす間の再入防止。
        private bool isSyncingBufferSize;

        /// <summary>
        /// This is a public delegate field, not an event, so assigning a handler replaces any
        /// earlier one, and a caller must check for null before invoking it with the ChangeSummary.
        /// </summary>
        public Action<ChangeSummary>? OnApplied;

        private bool isRebuildingDeviceCombos;

        private Microsoft.UI.Xaml.DispatcherTimer? externalSyncTimer;

        private const int WasapiPathLegacy = 3;
        /// <summary>
        /// This array is allocated once per window with exactly one element; the field is not
        /// readonly, so it can still be replaced.
        /// </summary>
        private NativeAudioCoreInterop.SsAudioPeerDiagnostics[] keepDiagScratch =
            new NativeAudioCoreInterop.SsAudioPeerDiagnostics[1];
        /// <summary>
        /// These measurements are nullable, so "no value yet" stays distinct from a measured zero.
        /// </summary>
        private int? nativeEffectiveBufferSamples;
        private float? measuredUnderrunRate;
        private double? measuredHeadroomMs;
        private double? measuredGuardMs;
        private SolidColorBrush? bufferAutoSliderBrush;
    }
}

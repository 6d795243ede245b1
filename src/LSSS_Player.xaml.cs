/*
 * Holds the per-window state of the player window as fields (timers, cancellation sources, guard
 * flags and cached totals) plus two static helpers that turn a byte count into a readable size
 * string and wrap text in a wrapping TextBlock. Static fields are shared by all instances of the
 * window, while the rest belong to one window.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.CodeDom.Compiler;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using WinRT;
using System.Threading;

namespace PribeZa
{
    /// <summary>
    /// メイン再生ウィンドウ。
    ///  ワイド版（860x470, プレイリスト常時表示）と、
    ///  ナロー版（520x470, プレイリスト表示/非表示トグル）を実行時に切り替える単一窓。
    ///  エフェクト、音声出力設定、プレイリストの並び替え・追加削除を持つ。
    /// </summary>
    public sealed partial class LSSS_Player : Window
    {
        private System.Threading.CancellationTokenSource archiveCancellation;
        private bool archiveCommitStarted;
        private bool isLoadingMetronomeUi;
        private Microsoft.UI.Xaml.DispatcherTimer metronomeBeatTimer;
        private Microsoft.UI.Xaml.DispatcherTimer metronomeEditTimer;
        private Action pendingMetronomeEdit;
        private Action metronomeChangedHandler;
        private bool _relinkRunning;
        Microsoft.UI.Xaml.DispatcherTimer positionTimer;
        bool isSyncingFromPlayback = false;
        bool sequentialPlay;

        bool multiSelectMode = false;

        // ===== ステータス表示の合計時刻 =====
        // 再生中の曲の残り時間＋以降の曲の合計を、残り順送り・残りすべて前提で算出。
        // 手動再生で次曲へ移った直後は HasPrev が偽になるため、リストを参照して
        // 次曲の時刻を得る（1 秒周期タイマーと曲切り替え時に再計算）。
        double entryElapsedSec;     // FadeStartSec 以降の経過秒（同一曲を跨ぐリピート用）
        bool entryFadeStarted;      // FadeStartSec 到達済み（キューを破棄した場合は停止）
        string mcPath;              // 現在持っている adjM の再生秒数を取得した曲パス
        int mcPlannedSec;           // 同再生秒数（上限適用後）。0 = 未取得
        bool mcRunning;             // 取得中の再重複防止
        double totalsTextTimer;     // 再計算を配線していない経路のフェイルセーフ更新タイマー
        SequenceEntry cursorEntry;
        bool hasCursorEntry;
        bool cursorHasPrev;
        bool cursorHasNext;
        int cursorTailSec;          // 次曲以降のリスト合計秒（未定は -1）
        int cursorTailManual;       // 次曲以降のリスト合計手数
        int cursorTotalCount;       // リスト全曲手数（うち未定の件数は固定除外で減らす）
        int displayedTotalSec;      // 表示中の合計秒（-1 = 表示なし）
        int displayedManualCount;   // 表示中の残り手数

        string cursorNextPlayablePath;

        const int NarrowWidth = 520;
        const int WideWidth = 860;

        bool autoRecordStarted;
        string latestRecordingFile;
        
        #region ドラッグ診断ログ

        /// <summary>
        /// ドラッグ診断ログのスロットル。
        /// 1回のドラッグ操作でイベントは数十〜数百回発火するため、
        /// 開始・終了・ガードの3点だけを記録し、量を抑える。
        /// </summary>
        static long lastDragLogTick;
        /// <summary>
        /// Three seconds expressed in milliseconds; lastDragLogTick, declared beside it, is static
        /// and so shared by all instances rather than kept per window.
        /// </summary>
        const long DragLogThrottleMs = 3000;

        #endregion

        string activeSongPlaylistId;
        /// <summary>
        /// Being static, this id and the lyrics window reference below outlive a single player
        /// window and are visible to every instance.
        /// </summary>
        static string lastSourcePlaylistId;
        static LSSS_Lyrics lyricsWindow;

        System.Threading.CancellationTokenSource delayedStartCts;
        System.Threading.CancellationTokenSource fadeOutCts;

        // ===== 再生ボタンのアイコン切替 =====
        // PNG は起動時に 1 度だけデコードして static に保持し、窓ごとには生成しない。
        // 毎回の positionTimer（200ms）ごとに再生状態へ合わせて
        // BitmapImage を差し替えていた点を、状態変化時だけに変更する。
        static BitmapImage playIconImage;
        static BitmapImage pauseIconImage;
        bool isDraggingPosition;
        DispatcherTimer seekApplyTimer;
        DispatcherTimer speedApplyTimer;
        bool isLoadingSpeedKeyUi;
        int currentKeySemitones;

        DispatcherTimer volumeSaveTimer;
        bool isLoadingGuideUi;
        DispatcherTimer guideOffsetTimer;

        PlaylistItemViewModel _lastClickedItem;
        bool isRefreshingPlaylist;
        bool orderSavePending;
        bool isWindowClosed;

        long songOfferAckedTick;
        double songOfferRate;

        // プレイリストセレクタ
        bool isSyncingPlaylistSelector;

        /// <summary>
        /// Picks the unit by a 1 GiB (1024^3 bytes) threshold: below it the size is shown in MB
        /// with one decimal, otherwise in GB with two, both dividing by powers of 1024. For
        /// example, 1,572,864 bytes gives "1.5 MB", and exactly 1,073,741,824 bytes already takes
        /// the GB branch and gives "1.00 GB".
        /// </summary>
        static string ArchiveSize(long bytes)
        {
            // The limit is built from long operands, so the product stays in long arithmetic; zero
            // or negative counts also land here, so 0 gives "0.0 MB".
            if (bytes < 1024L * 1024L * 1024L)
                return $"{bytes / (1024.0 * 1024.0):0.0} MB";
            // Interpolation formats with the current culture, so the decimal separator may be a
            // comma.
            return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.00} GB";
        }

        /// <summary>
        /// Wrapping lets long text break across lines inside its container instead of running past
        /// its width.
        /// </summary>
        static TextBlock ArchiveText(string text)
        {
            return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        }
    }
}

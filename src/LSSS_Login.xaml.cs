/*
 * Runs the login page: it starts cloud sign-in, shows the account and the room list, and routes
 * every way of joining a room (list card, search, invite link, pasted link, solo room, new room,
 * automatic "my room" start, rejoin after being replaced) through PreJoinAudioChecksAsync and then
 * EnterRoomAsync. EnterRoomAsync only asks the cloud room for a room token; the page moves to the
 * room screen later, when the client's OnConnected callback fires. Callbacks from the client, the
 * cloud room, the auth store and the invite service can arrive off the UI thread, so each is
 * queued onto the captured dispatcher. Page fields such as inviteJoinInProgress,
 * joinCancelRequested, autoEnterCancelled and startupMode are shared by these flows and decide
 * whether a join goes ahead, is dropped or is rolled back. The page also keeps the update,
 * crash-report and support-reply info bars current, and shows a one-shot notice left in the static
 * PendingNotice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PribeZa.NativeBridge;
using PribeZa.VstBridge;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;

namespace PribeZa
{
    public sealed partial class LSSS_Login : Page
    {
        /// <summary>
        /// Navigation parameter that asks for a forced "my room" start. OnNavigatedTo matches it by
        /// exact ordinal comparison, so any other parameter, including null, leaves
        /// forceAutoEnterAfterWizard false.
        /// </summary>
        internal const string WizardCompletedAutoEnterParameter = "WizardCompletedAutoEnter";
        /// <summary>
        /// Set again on every navigation and reset to false once it is used, either by
        /// CompleteStartupAuthAsync or by the re-entry branch of OnNavigatedTo. This makes a forced
        /// start happen at most once per navigation.
        /// </summary>
        bool forceAutoEnterAfterWizard;
        /// <summary>
        /// Captured in the constructor on the UI thread. Every callback that touches controls goes
        /// through this queue, because client, cloud-room and auth-store events may be raised on
        /// other threads.
        /// </summary>
        private readonly DispatcherQueue dispatcherQueue;
        private readonly SessionManager session = SessionManager.Instance;
        /// <summary>
        /// These expression-bodied properties read the session singleton on every access, so if the
        /// session swaps its client (see EnsureClientMode in EnterRoomAsync), later calls reach the
        /// new instance.
        /// </summary>
        private RabbitHoleClient client => session.Client;
        private CloudApiClient cloudApi => session.CloudApi;
        private CloudRoomSession cloudRoom => session.CloudRoom;
        private CloudAuthStore authStore => session.AuthStore;
        private readonly AppSetting appSetting = AppSetting.Instance;

        /// <summary>
        /// Makes sure OnNavigatedTo starts client.Listen only once per page instance.
        /// EnterRoomAsync starts listening again on its own when the session reports that it
        /// switched client mode.
        /// </summary>
        private bool isListening;
        /// <summary>
        /// Controls which buttons are enabled and whether invites, pasted links and room-list loads
        /// go ahead. OnAuthenticated sets it to true; OnAuthStoreChanged recomputes it as "the JWT
        /// is non-empty".
        /// </summary>
        private bool isAuthenticated;
        /// <summary>
        /// The first navigation starts InitCloudAuthAsync; later navigations refresh the UI from
        /// the state that already exists instead of signing in again.
        /// </summary>
        bool authStarted;

        /// <summary>
        /// A one-shot notice left for the next login page that is shown. OnNavigatedTo clears it
        /// before showing it, so it appears only once, even if the dialog fails.
        /// </summary>
        internal static LoginNotice? PendingNotice;
        /// <summary>
        /// The time the pending notice was shown. Cloud-room errors that arrive within
        /// PendingNoticeErrorSuppressWindow (10 s) of it are dropped, so a follow-up connection
        /// error does not stack on top of the notice. MinValue turns suppression off.
        /// </summary>
        DateTime pendingNoticeShownAtUtc = DateTime.MinValue;
        static readonly TimeSpan PendingNoticeErrorSuppressWindow = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Checks the support-reply inbox every 2 s while the page is shown. It is created once per
        /// page, started on each navigation to the page and stopped when the page is left.
        /// </summary>
        DispatcherQueueTimer? diagReplyNoticeTimer;

        /// <summary>
        /// Notice handed to OnNavigatedTo. A non-null Rejoin shows the "replaced" dialog with a
        /// rejoin button; otherwise IsError chooses between the error dialog and the info dialog.
        /// TelemetryCode is passed through to the dialog.
        /// </summary>
        internal readonly record struct LoginNotice(
            string Title, string Message, string? TelemetryCode, bool IsError,
            CloudRoomSession.RejoinTarget? Rejoin = null);

        int authAttemptSeq;

        /// <summary>
        /// Upper limit for WaitForVstBridgeAsync. It polls every 250 ms, so 90 s gives about 360
        /// checks before it reports a timeout.
        /// </summary>
        private const int VstBridgeWaitSeconds = 90;

        private static readonly int[] AuthRetryBackoffMs = { 2000, 6000 };

        /// <summary>
        /// OnAuthenticated can run more than once (startup, Google login, restore), so this guard
        /// keeps the test-instance rename and auto-join to a single run.
        /// </summary>
        bool testInstanceStartupStarted;
        /// <summary>
        /// True for the whole of JoinByInviteCodeAsync. While it is set, other invites are held or
        /// dropped and the automatic "my room" start is skipped.
        /// </summary>
        bool inviteJoinInProgress;
        /// <summary>
        /// A load requested while another is running returns at once; it is not queued, so the list
        /// shows whatever the running request returns.
        /// </summary>
        bool roomListLoading;
        /// <summary>
        /// Set by CancelJoin and cleared at the start of each EnterRoomAsync. Together with
        /// joinCancelledAtMs (a TickCount64 value), it decides whether a connection or error that
        /// arrives late should be ignored and rolled back.
        /// </summary>
        bool joinCancelRequested;
        long joinCancelledAtMs;
        /// <summary>
        /// Static, so it survives new page instances: after the first automatic attempt in this
        /// process, coming back to a login page does not open "my room" again unless the call
        /// passes force.
        /// </summary>
        static bool autoEnterAttempted;
        /// <summary>
        /// Set by any user cancel and checked between the steps of TryAutoEnterMyRoomAsync. Only a
        /// forced attempt clears it again.
        /// </summary>
        bool autoEnterCancelled;
        /// <summary>
        /// While true, the entering overlay shows branding and generic text and hides the cancel
        /// button. SetEnteringOverlay(false, ...) always clears it.
        /// </summary>
        bool startupMode;

        /// <summary>
        /// Dialog title used both when the cloud room reports the "replaced" forced-out code and,
        /// because the constant is internal, for notices handed over through PendingNotice.
        /// </summary>
        internal const string ReplacedNoticeTitle = "別の PC で入室しました";

        /// <summary>
        /// InitializeComponent must run first because the version texts are named XAML elements.
        /// The dispatcher is captured before the auth-store subscription so an early Changed event
        /// can already be queued.
        /// </summary>
        public LSSS_Login()
        {
            this.InitializeComponent();
            dispatcherQueue = DispatcherQueue.GetForCurrentThread();

            VersionInfoText.Text = $"Version: {GetAppVersion()}";
            BuildInfoText.Text = $"Build: {GetBuildDateTime():yyyy-MM-dd HH:mm}";

            authStore.Changed += OnAuthStoreChanged;
        }

        /// <summary>
        /// The invite service can raise this from any thread; the attempt is queued onto the UI
        /// thread and its task is fire-and-forget with a log tag.
        /// </summary>
        void OnPendingInviteChanged() => dispatcherQueue.TryEnqueue(() => TaskExtensions.Forget(TryConsumePendingInviteAsync(), "LSSS_Login.TryConsumePendingInvite"));

        void OnAuthStoreChanged() => dispatcherQueue.TryEnqueue(() =>
        {
            // Treats a null or empty JWT as signed out and a non-empty one as signed in; the
            // token's validity is not checked here.
            isAuthenticated = !string.IsNullOrEmpty(authStore.Jwt);
            RefreshAccountUi();
        });

        /// <summary>
        /// Prefers the informational version and drops any build metadata after '+', so
        /// "1.4.2+abc123" becomes "1.4.2". If that attribute is missing or blank, it falls back to
        /// the assembly version, and then to "unknown".
        /// </summary>
        internal static string GetAppVersion()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var infoVersion = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(infoVersion))
            {
                var plusIndex = infoVersion.IndexOf('+');
                return plusIndex >= 0 ? infoVersion[..plusIndex] : infoVersion;
            }
            return assembly.GetName().Version?.ToString() ?? "unknown";
        }

        /// <summary>
        /// Uses the last write time (local time) of the executing assembly as the build time. When
        /// Location is empty, as in a single-file publish, it uses the process path instead. On any
        /// failure it returns MinValue, which the constructor shows as "0001-01-01 00:00".
        /// </summary>
        internal static DateTime GetBuildDateTime()
        {
            try
            {
                var location = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(location))
                    location = Environment.ProcessPath ?? "";
                if (!string.IsNullOrEmpty(location) && File.Exists(location))
                    return File.GetLastWriteTime(location);
            }
            catch { /* ignore */ }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Removes only the invite subscription and stops the reply timer. The client and
        /// cloud-room callbacks stay assigned until another page overwrites them.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            InviteLinkService.PendingInviteChanged -= OnPendingInviteChanged;
            diagReplyNoticeTimer?.Stop();
        }

        /// <summary>
        /// Sets up the page on every navigation: it reads the wizard flag, binds the client and
        /// cloud-room callbacks, refreshes the notice bars, shows a pending notice or the survey,
        /// then either starts sign-in (the first time) or refreshes rooms and invites, and finally
        /// hooks the update notice.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            forceAutoEnterAfterWizard = string.Equals(
                e.Parameter as string,
                WizardCompletedAutoEnterParameter,
                StringComparison.Ordinal);

            // Removing before adding keeps exactly one subscription, even when the page is
            // navigated to several times without OnNavigatedFrom running between visits.
            InviteLinkService.PendingInviteChanged -= OnPendingInviteChanged;
            InviteLinkService.PendingInviteChanged += OnPendingInviteChanged;

            if (!isListening)
            {
                TaskExtensions.Forget(client.Listen(), "LSSS_Login.Listen");
                isListening = true;
            }
            // Plain assignment replaces any handler set earlier, so while this page is shown,
            // connect and disconnect events come here.
            client.OnConnected = OnConnected;
            client.OnDisconnected = OnDisconnected;

            // Cloud-room errors: the overlay is hidden first, even if the page is gone. Known
            // codes get fixed text and the telemetry code "connect_<code>" (for example room_full
            // becomes connect_room_full). "reflector_dns_failed" shows the server message
            // unchanged. Any other code shows the message with the code in parentheses and uses
            // the telemetry code connect_other.
            cloudRoom.OnError = (code, message) =>
            {
                dispatcherQueue.TryEnqueue(async () =>
                {
                    HideConnectionProgress();
                    // The queued work can run after the user has left the page; without a loaded
                    // page there is no XamlRoot to host the dialog.
                    if (!IsLoaded) return;
                    if (DateTime.UtcNow - pendingNoticeShownAtUtc < PendingNoticeErrorSuppressWindow) return;
                    var text = code switch
                    {
                        "invalid_token" => "入室許可の有効期限が切れました。もう一度参加してください。",
                        "room_full" => "ルームが満員です。",
                        "reconnect_failed" => "サーバーへの再接続に失敗しました。",
                        "reflector_dns_failed" => message,
                        _ => message + " (" + code + ")",
                    };
                    bool known = code == "invalid_token" || code == "room_full" || code == "reconnect_failed"
                        || code == "reflector_dns_failed";
                    var telemetryCode = known ? "connect_" + code : "connect_other";
                    try
                    {
                        await ShowErrorDialogAsync("接続エラー", text, telemetryCode);
                    }
                    catch (Exception) { }
                });
            };

            // The "/8" in the progress text is fixed text; only the attempt number comes from the
            // cloud room.
            cloudRoom.OnReconnecting = attempt =>
            {
                dispatcherQueue.TryEnqueue(() =>
                    ShowConnectionProgress($"再接続中... ({attempt}/8)"));
            };

            // The "replaced" code gets the rejoin dialog with the cloud room's ReplacedFrom
            // target. "banned" gets the ban title and the forced_out_banned code, and every other
            // code is shown as a kick (forced_out_kicked).
            cloudRoom.OnForcedOut = (code, message) =>
            {
                dispatcherQueue.TryEnqueue(async () =>
                {
                    HideConnectionProgress();
                    if (!IsLoaded) return;
                    if (code == "replaced")
                    {
                        try { await ShowReplacedNoticeAsync(ReplacedNoticeTitle, message, cloudRoom.ReplacedFrom); }
                        catch (Exception) { }
                    }
                    else
                    {
                        try { await ShowErrorDialogAsync(code == "banned" ? "入室禁止" : "強制退室", message, code == "banned" ? "forced_out_banned" : "forced_out_kicked"); }
                        catch (Exception) { }
                    }
                });
            };

            // Leaving a room only clears the connection overlay here; no dialog is shown.
            cloudRoom.OnLeft = (code, message) =>
            {
                dispatcherQueue.TryEnqueue(HideConnectionProgress);
            };

            // Clears any overlay left visible by an earlier join attempt, so the page never opens
            // behind a stale "connecting" layer.
            HideConnectionProgress();
            RefreshCrashReportNotice();
            RefreshDiagReplyNotice();
            // The timer is created once per page instance and restarted on each visit, because
            // OnNavigatedFrom only stops it.
            if (diagReplyNoticeTimer is null)
            {
                diagReplyNoticeTimer = dispatcherQueue.CreateTimer();
                diagReplyNoticeTimer.Interval = TimeSpan.FromSeconds(2);
                diagReplyNoticeTimer.Tick += (_, _) => RefreshDiagReplyNotice();
            }
            diagReplyNoticeTimer.Start();

            // ログイン画面へ戻った直後の案内
            if (PendingNotice is { } notice)
            {
                PendingNotice = null;
                pendingNoticeShownAtUtc = DateTime.UtcNow;
                SurveyUi.SkipPendingSession();
                dispatcherQueue.TryEnqueue(async () =>
                {
                    try
                    {
                        // Priority order: a rejoin target wins over IsError, and IsError wins over
                        // the plain info dialog. Dialog exceptions are swallowed so the navigation
                        // is not affected.
                        if (notice.Rejoin is not null)
                            await ShowReplacedNoticeAsync(notice.Title, notice.Message, notice.Rejoin);
                        else if (notice.IsError)
                            await ShowErrorDialogAsync(notice.Title, notice.Message, notice.TelemetryCode);
                        else
                            await CloudAccountUi.ShowInfoDialogAsync(
                                XamlRoot, notice.Title, notice.Message, notice.TelemetryCode);
                    }
                    catch (Exception) { }
                });
            }
            else
            {
                // Without a pending notice, this visit asks the pending session survey instead; a
                // failure is only logged.
                dispatcherQueue.TryEnqueue(async () =>
                {
                    try { await SurveyUi.AskPendingSessionAsync(XamlRoot); }
                    catch (Exception ex) { AppLog.Warn("Login", "session survey failed", ex); }
                });
            }

            // The first visit starts sign-in, whose completion drives the room list, invites and
            // auto-enter. Later visits repeat those steps directly, using the auth state that
            // already exists.
            if (!authStarted)
            {
                authStarted = true;
                TaskExtensions.Forget(InitCloudAuthAsync(), "LSSS_Login.InitCloudAuth");
            }
            else
            {
                RefreshAccountUi();
                if (isAuthenticated)
                    TaskExtensions.Forget(LoadRoomListAsync(), "LSSS_Login.LoadRoomList");
                TaskExtensions.Forget(TryConsumePendingInviteAsync(), "LSSS_Login.TryConsumePendingInvite");
                // Returning from the wizard with sign-in already done: the forced start runs here,
                // because CompleteStartupAuthAsync does not run again on these visits.
                if (forceAutoEnterAfterWizard)
                {
                    forceAutoEnterAfterWizard = false;
                    TaskExtensions.Forget(TryAutoEnterMyRoomAsync(force: true), "LSSS_Login.TryAutoEnterMyRoom");
                }
            }

            // Same remove-then-add pattern as the invite event. ApplyAppUpdateNotice is called
            // right away so a result fetched before the subscription is still shown.
            AppUpdateNotice.EnsureCheckStarted(cloudApi);
            AppUpdateNotice.Changed -= OnAppUpdateNoticeChanged;
            AppUpdateNotice.Changed += OnAppUpdateNoticeChanged;
            ApplyAppUpdateNotice();
        }

        /// <summary>
        /// Update results may arrive off the UI thread, so applying them is queued onto the page's
        /// dispatcher.
        /// </summary>
        void OnAppUpdateNoticeChanged() => DispatcherQueue.TryEnqueue(ApplyAppUpdateNotice);

        /// <summary>
        /// With no update result, the bar is closed and collapsed. Otherwise the bar shows a
        /// warning when the update is required and is informational otherwise. The action button is
        /// visible when an automatic update is possible or a download URL exists.
        /// </summary>
        void ApplyAppUpdateNotice()
        {
            var info = AppUpdateNotice.Result;
            if (info is null)
            {
                if (UpdateInfoBar is not null)
                {
                    UpdateInfoBar.IsOpen = false;
                    UpdateInfoBar.Visibility = Visibility.Collapsed;
                }
                return;
            }
            UpdateInfoBar.Title = AppUpdateNotice.BuildTitle(info);
            UpdateInfoBar.Message = AppUpdateNotice.BuildMessage(info);
            UpdateInfoBar.Severity = info.UpdateRequired
                ? InfoBarSeverity.Warning
                : InfoBarSeverity.Informational;
            UpdateDownloadButton.Content = AppUpdateNotice.BuildActionLabel(info);
            UpdateDownloadButton.Visibility = AppUpdateNotice.CanAutoUpdate(info)
                    || !string.IsNullOrEmpty(info.DownloadUrl)
                ? Visibility.Visible : Visibility.Collapsed;
            UpdateInfoBar.Visibility = Visibility.Visible;
            UpdateInfoBar.IsOpen = true;
        }

        /// <summary>
        /// Collapsing the bar after it closes keeps it from taking up layout space.
        /// </summary>
        void NoticeInfoBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
        {
            sender.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Waits for the pending crash-report check, then updates the bar from its result.
        /// </summary>
        async Task ShowCrashReportNoticeWhenPendingAsync()
        {
            await CrashReportUploadUi.CheckPendingAsync();
            RefreshCrashReportNotice();
        }

        /// <summary>
        /// The null check covers calls made before the XAML elements exist. The else branch changes
        /// the bar only when it is currently shown.
        /// </summary>
        void RefreshCrashReportNotice()
        {
            if (CrashReportInfoBar is null)
                return;

            if (CrashReportUploadUi.ShouldShowNotice)
            {
                CrashReportInfoBar.Title = "前回、LansaNor が予期せず終了しました";
                CrashReportInfoBar.Message = "原因の調査のため、エラー情報を送っていただけると助かります。";
                CrashReportReviewButton.Content = "内容を見て送る";
                CrashReportInfoBar.Visibility = Visibility.Visible;
                CrashReportInfoBar.IsOpen = true;
            }
            else if (CrashReportInfoBar.IsOpen || CrashReportInfoBar.Visibility == Visibility.Visible)
            {
                CrashReportInfoBar.IsOpen = false;
                CrashReportInfoBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Refreshes the bar even if the review fails, because a partial upload may already have
        /// changed whether the notice should show.
        /// </summary>
        async void CrashReportReviewButton_Click(object sender, RoutedEventArgs e)
        {
            try { await CrashReportUploadUi.ReviewAndUploadAsync(XamlRoot); }
            catch (Exception ex) { AppLog.Warn("Login", "crash report review failed", ex); }
            RefreshCrashReportNotice();
        }

        /// <summary>
        /// Records the dismissal in the upload helper, then re-evaluates, so the bar stays closed
        /// for as long as the helper reports that it should not show.
        /// </summary>
        void CrashReportInfoBar_CloseButtonClick(InfoBar sender, object args)
        {
            CrashReportUploadUi.DismissNotice();
            RefreshCrashReportNotice();
        }

        /// <summary>
        /// Returns a boxed tuple (open, title, button label). Title and label are empty strings
        /// when the bar is closed, so a closed bar always reads the same.
        /// </summary>
        internal object CaptureCrashReportNoticeUi()
            => (CrashReportInfoBar.IsOpen,
                CrashReportInfoBar.IsOpen ? CrashReportInfoBar.Title ?? "" : "",
                CrashReportInfoBar.IsOpen ? CrashReportReviewButton.Content as string ?? "" : "");

        /// <summary>
        /// Starts the support-reply inbox and queues the bar refresh onto the UI dispatcher once
        /// the start completes.
        /// </summary>
        async Task ShowDiagReplyNoticeWhenFetchedAsync()
        {
            await DiagReplyInbox.Start();
            dispatcherQueue.TryEnqueue(RefreshDiagReplyNotice);
        }

        /// <summary>
        /// Runs every 2 s from the timer. The early return when the bar is already open with the
        /// same message stops the properties from being reset on every tick.
        /// </summary>
        void RefreshDiagReplyNotice()
        {
            if (DiagReplyInfoBar is null)
                return;

            if (DiagReplyInbox.ShouldShowNotice)
            {
                var message = DiagReplyInbox.NoticeMessage;
                if (DiagReplyInfoBar.IsOpen && DiagReplyInfoBar.Message == message)
                    return;

                DiagReplyInfoBar.Title = "運営からの返信が届いています";
                DiagReplyInfoBar.Message = message;
                DiagReplyReadButton.Content = "読む";
                DiagReplyInfoBar.Visibility = Visibility.Visible;
                DiagReplyInfoBar.IsOpen = true;
            }
            else if (DiagReplyInfoBar.IsOpen || DiagReplyInfoBar.Visibility == Visibility.Visible)
            {
                DiagReplyInfoBar.IsOpen = false;
                DiagReplyInfoBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the reply viewer, then re-evaluates, because reading may clear the inbox's notice
        /// state. Failures are only logged.
        /// </summary>
        async void DiagReplyReadButton_Click(object sender, RoutedEventArgs e)
        {
            try { await DiagReplyUi.ShowAsync(XamlRoot); }
            catch (Exception ex) { AppLog.Warn("Login", "diag reply view failed", ex); }
            RefreshDiagReplyNotice();
        }

        /// <summary>
        /// Dismissal goes through the inbox first, so the next timer tick does not open the bar
        /// again.
        /// </summary>
        void DiagReplyInfoBar_CloseButtonClick(InfoBar sender, object args)
        {
            DiagReplyInbox.DismissNotice();
            RefreshDiagReplyNotice();
        }

        /// <summary>
        /// Same shape as CaptureCrashReportNoticeUi: (open, title, message), with empty strings
        /// when closed.
        /// </summary>
        internal object CaptureDiagReplyNoticeUi()
            => (DiagReplyInfoBar.IsOpen,
                DiagReplyInfoBar.IsOpen ? DiagReplyInfoBar.Title ?? "" : "",
                DiagReplyInfoBar.IsOpen ? DiagReplyInfoBar.Message ?? "" : "");

        async void UpdateDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            await RunAppUpdateAsync();
        }

        /// <summary>
        /// Without a result it does nothing; without automatic update it only opens the download
        /// page. Otherwise the button is disabled while the update runs and the bar shows its
        /// progress messages. Success shuts the app down for the update, and failure re-enables the
        /// button. A cancellation is logged; any other exception is shown as a toast.
        /// </summary>
        async Task RunAppUpdateAsync()
        {
            try
            {
                var info = AppUpdateNotice.Result;
                if (info is null)
                    return;
                if (!AppUpdateNotice.CanAutoUpdate(info))
                {
                    AppUpdateNotice.OpenDownloadPage(info.DownloadUrl);
                    return;
                }
                UpdateDownloadButton.IsEnabled = false;
                if (await AppUpdateNotice.TryRunUpdateAsync(
                    message => { if (UpdateInfoBar is not null) UpdateInfoBar.Message = message; }))
                {
                    AppUpdateNotice.ShutdownForUpdate();
                }
                else
                {
                    UpdateDownloadButton.IsEnabled = true;
                }
            }
            catch (OperationCanceledException) { AppLog.Info("Login", "update download failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Login", "update download failed", ex);
                Toast.Show($"更新を始められませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
            }
        }

        /// <summary>
        /// Order matters: OnAuthenticated starts the list, invite and reply work first. Test
        /// instances skip the name prompt and auto-enter. Guests get the name prompt once, marked
        /// as shown before it opens. Then come the native-audio prompt and the crash notice, and
        /// the wizard flag is consumed and passed to auto-enter.
        /// </summary>
        async Task CompleteStartupAuthAsync(string authType, string displayName)
        {
            OnAuthenticated();

            if (StartupOptions.IsTestInstance)
            {
                if (CrashReportUploadUi.TestNoticeEnabled)
                    TaskExtensions.Forget(ShowCrashReportNoticeWhenPendingAsync(), "LSSS_Login.CrashNotice");
                await AskReturnToNativeIfNeededAsync();
                return;
            }

            if (authType == "guest" && !authStore.NamePromptShown && IsLoaded)
            {
                authStore.MarkNamePromptShown();
                await ShowFirstRunNamePromptAsync(displayName);
            }
            await AskReturnToNativeIfNeededAsync();
            TaskExtensions.Forget(ShowCrashReportNoticeWhenPendingAsync(), "LSSS_Login.CrashNotice");
            var forceAutoEnter = forceAutoEnterAfterWizard;
            forceAutoEnterAfterWizard = false;
            await TryAutoEnterMyRoomAsync(force: forceAutoEnter);
        }

        /// <summary>
        /// A Google session expired. Test instances only update the status text. Otherwise a
        /// three-way dialog offers Google login (Primary), a new guest account (Secondary) or
        /// "later" (Close). Only cloud API errors are caught; every path that does not complete
        /// sign-in ends at the status text below.
        /// </summary>
        async Task HandleSnsReauthRequiredAsync()
        {
            if (StartupOptions.IsTestInstance)
            {
                AccountStatusText.Text = "Google でログインし直してください";
                RefreshAccountUi();
                return;
            }
            await WhenLoadedAsync();
            var name = authStore.DisplayName;
            var dialog = new ContentDialog
            {
                Title = "Google でログインし直してください",
                Content = (string.IsNullOrEmpty(name)
                    ? "Google アカウントの"
                    : $"Google アカウント「{name}」の")
                    + "\nログインが切れました。\n\nログインし直すと、これまでのアカウント\n(ルーム・アバター・設定) に戻れます。\n\n「ゲストで始める」を選ぶと、\nこれまでとは別の新しいアカウントになります。",
                PrimaryButtonText = "Google でログイン",
                SecondaryButtonText = "ゲストで始める",
                CloseButtonText = "あとで",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            var choice = await DialogHost.ShowAsync(dialog);
            try
            {
                // Because of the short circuit, the Google login runs only when Primary was
                // chosen. If that login returns false, control falls through to the Secondary
                // check and then to the status text.
                bool authed = choice == ContentDialogResult.Primary
                    && await CloudAccountUi.RunGoogleLoginAsync(XamlRoot);
                if (authed)
                {
                    await CompleteStartupAuthAsync(authStore.AuthType, authStore.DisplayName);
                    return;
                }
                else if (choice == ContentDialogResult.Secondary)
                {
                    var guest = await cloudApi.GuestRegisterAsync();
                    await CompleteStartupAuthAsync(guest.AuthType, guest.DisplayName);
                    return;
                }
            }
            catch (CloudApiException ex)
            {
                Trace.WriteLine($"[Login] sign-in after sns session expiry failed: {ex}");
                await ShowErrorDialogAsync("ログインできませんでした", DescribeApiError(ex));
            }
            // 失敗・キャンセルだった場合も、左ペインに次の経路を出しておく
            AccountStatusText.Text = "Google でログインし直してください";
            RefreshAccountUi();
        }

        /// <summary>
        /// The policy gets the current audio settings, whether the native core is available, which
        /// prompt was already answered, the test-instance flag and an override (the environment
        /// variable equal to "1"). The prompt version is saved before the dialog opens, so it is
        /// not asked again even if the user just closes it.
        /// </summary>
        async Task AskReturnToNativeIfNeededAsync()
        {
            var asio = appSetting.asioSetting;
            if (!NativeReturnPromptPolicy.ShouldAsk(
                    asio.useNativeAudioCore,
                    asio.useNativeWasapiMonitor,
                    NativeAudioCoreBridge.IsAvailable,
                    appSetting.nativeReturnPromptAsked,
                    StartupOptions.IsTestInstance,
                    Environment.GetEnvironmentVariable("SYNCUE_TEST_NATIVE_RETURN_PROMPT") == "1"))
                return;
            // Without a live XamlRoot no dialog can be shown; returning before the setting is
            // saved leaves the prompt to be asked at a later start.
            if (!IsLoaded || XamlRoot is null)
                return;
            appSetting.nativeReturnPromptAsked = NativeReturnPromptPolicy.CurrentPrompt;
            appSetting.Save();

            var dialog = new ContentDialog
            {
                Title = "ネイティブ音声コアに戻しませんか",
                Content = "いまは互換経路 (C#) で動いています。\n\n音声処理が改善され、以前の問題の多くは\n直っています。ネイティブ音声コアのほうが\n音が途切れにくく、遅延も小さくなります。",
                PrimaryButtonText = "戻す",
                CloseButtonText = "今はしない",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            var choice = await DialogHost.ShowAsync(dialog);
            if (choice != ContentDialogResult.Primary)
                return;
            // Only the "return" choice changes the audio settings, and it saves them again after
            // switching.
            appSetting.ReturnAudioToNative();
            appSetting.Save();
            AppLog.Info("Login", "ネイティブ音声コアへ戻しました (起動時の案内)");
        }

        /// <summary>
        /// Runs the whole sign-in again; it is not guarded against a sign-in that is already
        /// running.
        /// </summary>
        void RetryAuthButton_Click(object sender, RoutedEventArgs e)
        {
            TaskExtensions.Forget(InitCloudAuthAsync(), "LSSS_Login.InitCloudAuth");
        }

        /// <summary>
        /// Completes at once when the page is loaded and has a XamlRoot. Otherwise it uses a Loaded
        /// handler that removes itself. RunContinuationsAsynchronously keeps the awaiting code from
        /// running inside the Loaded event. If the page never loads, the task never completes.
        /// </summary>
        Task WhenLoadedAsync()
        {
            if (IsLoaded && XamlRoot != null)
                return Task.CompletedTask;
            var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            RoutedEventHandler? handler = null;
            handler = (_, _) => { Loaded -= handler; loaded.TrySetResult(); };
            Loaded += handler;
            return loaded.Task;
        }

        /// <summary>
        /// The account is scheduled for deletion. Confirming calls GuestRegisterAsync with true,
        /// then treats the user as signed in and tries the normal (non-forced) "my room" start. An
        /// API failure shows a dialog and a status line; declining leaves a status line only.
        /// </summary>
        async Task HandleRestorableAccountAsync()
        {
            await WhenLoadedAsync();
            var dialog = new ContentDialog
            {
                Title = "アカウントの復旧",
                Content = "このアカウントは削除予定になっています。\n削除を取り消して復旧しますか？",
                PrimaryButtonText = "復旧する",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };

            if (await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary)
            {
                try
                {
                    await cloudApi.GuestRegisterAsync(true);
                    OnAuthenticated();
                    await TryAutoEnterMyRoomAsync();
                }
                catch (CloudApiException ex)
                {
                    await ShowErrorDialogAsync("復旧に失敗しました", DescribeApiError(ex));
                    AccountStatusText.Text = "アカウント復旧に失敗しました";
                }
            }
            else
            {
                AccountStatusText.Text = "アカウントは削除予定です (復旧しない限り使用できません)";
            }
        }

        /// <summary>
        /// Fans out several fire-and-forget tasks. Each has its own guard (roomListLoading,
        /// inviteJoinInProgress, testInstanceStartupStarted), so repeated calls after re-login are
        /// tolerated.
        /// </summary>
        void OnAuthenticated()
        {
            isAuthenticated = true;
            RefreshAccountUi();
            TaskExtensions.Forget(LoadRoomListAsync(), "LSSS_Login.LoadRoomList");
            TaskExtensions.Forget(TryConsumePendingInviteAsync(), "LSSS_Login.TryConsumePendingInvite");
            TaskExtensions.Forget(ShowDiagReplyNoticeWhenFetchedAsync(), "LSSS_Login.DiagReplyNotice");
            if (StartupOptions.IsTestInstance)
                TaskExtensions.Forget(RunTestInstanceStartupAsync(), "LSSS_Login.RunTestInstanceStartup");
        }

        /// <summary>
        /// Test instance startup: it renames the user if a display name was requested, then, if an
        /// invite code was given, looks up the room name and password flag, asks for a password
        /// only when the user is not the owner, runs the audio checks and joins by invite. Failed
        /// lookups leave the defaults: a generic room name and no password.
        /// </summary>
        async Task RunTestInstanceStartupAsync()
        {
            if (testInstanceStartupStarted || !StartupOptions.IsTestInstance)
                return;
            testInstanceStartupStarted = true;

            string? want = StartupOptions.DisplayName;
            // The name in the JWT is preferred over the stored display name; the comparison is
            // ordinal, so a case difference still triggers a rename.
            if (!string.IsNullOrEmpty(want) && (CloudJwt.GetName(authStore.Jwt) ?? authStore.DisplayName) != want)
            {
                try { await cloudApi.UpdateDisplayNameAsync(want); }
                catch (Exception ex) { Trace.WriteLine("[TestInstance] rename to " + want + " failed: " + ex.Message); }
            }
            var code = StartupOptions.JoinInviteCode;
            if (string.IsNullOrEmpty(code))
                return;
            var roomName = "ルーム";
            var hasPassword = false;
            try
            {
                var info = await cloudApi.GetInviteAsync(code);
                if (info.Valid)
                {
                    if (!string.IsNullOrEmpty(info.RoomName))
                        roomName = info.RoomName;
                    hasPassword = info.HasPassword;
                }
            }
            catch (Exception ex) { Trace.WriteLine("[TestInstance] invite lookup failed: " + ex.Message); }
            string? password = null;
            var isOwner = false;
            try
            {
                var info = await cloudApi.GetInviteAsync(code);
                // Ownership is decided by an ordinal match of the invite's owner id and the
                // signed-in user id. A failed lookup leaves isOwner false.
                isOwner = string.Equals(info.OwnerId, authStore.UserId, StringComparison.Ordinal);
            }
            catch { }
            if (hasPassword && !isOwner)
            {
                password = await ShowPasswordDialogAsync(roomName);
                if (password is null) return;
            }
            if (!await PreJoinAudioChecksAsync())
                return;

            await EnterRoomAsync(
                () => cloudRoom.JoinByInviteAndEnterAsync(code, password),
                roomName);
        }

        /// <summary>
        /// Leaves the invite pending, and records why, while another invite is running, sign-in is
        /// not finished or a room is active. Only after those checks is the code taken. A null from
        /// TakePending means nothing is left to consume.
        /// </summary>
        async Task TryConsumePendingInviteAsync()
        {
            if (!InviteLinkService.HasPending)
                return;
            if (inviteJoinInProgress)
            {
                InviteLinkDiagnostics.Record("held", "login: 別の招待を処理中");
                return;
            }
            // JWT 取得前に処理すると未認証の失敗になるため、意図は保持して認証完了を待つ
            if (!isAuthenticated)
            {
                InviteLinkDiagnostics.Record("held", "login: ログインが済んでいない (済んだら拾う)");
                return;
            }
            if (cloudRoom.IsActive)
            {
                InviteLinkDiagnostics.Record("held", "login: 入室中 (ルーム画面が扱う)");
                return;
            }
            var code = InviteLinkService.TakePending();
            if (code is null)
                return;

            // BringToFront runs inside the interpolated string, so the window is raised as a side
            // effect, and its result is written to the diagnostics line.
            InviteLinkDiagnostics.Record("take", $"login code={InviteLinkDiagnostics.Code(code)} front({MainWindowForeground.BringToFront()})");

            // A code the invite service has already confirmed skips the confirmation dialog in
            // JoinByInviteCodeAsync.
            var confirmed = InviteLinkService.ConsumeConfirmed(code);
            await JoinByInviteCodeAsync(code, confirmed);
        }

        /// <summary>
        /// When a text field has focus, the shortcut is left unhandled so the normal paste into
        /// that field still works. Otherwise the clipboard is read as an invite.
        /// </summary>
        async void InvitePasteAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            try
            {
                if (IsTextInputFocused())
                    return;
                args.Handled = true;
                await HandleInvitePasteAsync();
            }
            catch (OperationCanceledException) { AppLog.Info("Login", "invite paste failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Login", "invite paste failed", ex);
                Toast.Show($"招待リンクから参加できませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
            }
        }

        /// <summary>
        /// Covers the four text-entry controls the page uses; focus on anything else lets the paste
        /// shortcut act as an invite paste.
        /// </summary>
        bool IsTextInputFocused()
        {
            return FocusManager.GetFocusedElement(XamlRoot) is
                TextBox or PasswordBox or RichEditBox or AutoSuggestBox;
        }

        /// <summary>
        /// Clipboard errors are swallowed and leave text null. Missing text, text without an invite
        /// code, or a user who is not signed in end quietly; unlike the pending-invite path,
        /// nothing is held for later.
        /// </summary>
        async Task HandleInvitePasteAsync()
        {
            string? text = null;
            try
            {
                var content = Clipboard.GetContent();
                if (content.Contains(StandardDataFormats.Text))
                    text = await content.GetTextAsync();
            }
            catch { }

            var code = InviteLinkService.ExtractCode(text);
            if (code is null)
                return;

            if (!isAuthenticated)
                return;

            InviteLinkDiagnostics.Record("paste", $"login code={InviteLinkDiagnostics.Code(code)}");
            await JoinByInviteCodeAsync(code);
        }

        /// <summary>
        /// Drops the request (it is not held) if another invite is running or a room is active. The
        /// busy flag is cleared in the finally block on every exit. Order: look up, check validity,
        /// confirm, ask for a password, run the audio checks, enter.
        /// </summary>
        async Task JoinByInviteCodeAsync(string code, bool alreadyConfirmed = false)
        {
            if (inviteJoinInProgress || cloudRoom.IsActive)
            {
                InviteLinkDiagnostics.Record("dropped", "login code=" + InviteLinkDiagnostics.Code(code)
                    + (inviteJoinInProgress ? " 別の招待を処理中" : " 入室中"));
                return;
            }
            inviteJoinInProgress = true;
            try
            {
            CloudApiClient.InviteInfo info;
            try
            {
                info = await cloudApi.GetInviteAsync(code);
            }
            catch (CloudApiException ex)
            {
                InviteLinkDiagnostics.Record("lookup", $"login failed {ex.GetType().Name}: {ex.Message}");
                await ShowErrorDialogAsync("招待リンクを確認できませんでした", DescribeApiError(ex));
                return;
            }
            catch (Exception ex)
            {
                InviteLinkDiagnostics.Record("lookup", $"login failed {ex.GetType().Name}: {ex.Message}");
                await ShowErrorDialogAsync("招待リンクを確認できませんでした", ex.Message);
                return;
            }

            InviteLinkDiagnostics.Record("lookup", $"login valid={info.Valid} room={info.RoomId ?? "(閉じている)"} " +
                $"members={info.MemberCount}/{info.MaxMembers?.ToString() ?? "-"} password={info.HasPassword} confirmed={alreadyConfirmed}");

            if (!info.Valid)
            {
                await ShowErrorDialogAsync("招待リンクが無効です", "この招待リンクは無効か、有効期限が切れています。\n招待した人にリンクを作り直してもらってください。");
                return;
            }

            if (!alreadyConfirmed)
            {
                var hostName = string.IsNullOrEmpty(info.HostName) ? "誰か" : info.HostName;
                // The capacity line appears only when the maximum is known. For example, 3 members
                // of 8 shows "3 / 8" people; a null maximum leaves the line empty.
                var capacity = info.MaxMembers is { } max
                    ? $"現在のメンバー: {info.MemberCount} / {max} 人\n"
                    : "";
                var dialog = new ContentDialog
                {
                    Title = "ルームへの招待",
                    Content = $"{hostName} さんがルーム「{info.RoomName}」に招待しています。\n{capacity}\n参加しますか？",
                    PrimaryButtonText = "参加する",
                    CloseButtonText = "キャンセル",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRoot,
                };
                // The pending handle from DialogHost is kept so the diagnostics record can
                // describe how the dialog ended, together with its result.
                var pending = DialogHost.Show(dialog);
                var confirmed = await pending.Result;
                InviteLinkDiagnostics.Record("dialog", "login confirm " + InviteLinkDiagnostics.DescribeDialog(pending, confirmed));
                if (confirmed != ContentDialogResult.Primary)
                    return;
            }

            string? password = null;
            var isOwner = string.Equals(info.OwnerId, authStore.UserId, StringComparison.Ordinal);
            // The policy gets the owner flag, so owners are not asked for their own room's
            // password.
            if (RoomBehaviorPolicy.RequiresPassword(info.HasPassword, isOwner))
            {
                password = await ShowPasswordDialogAsync(info.RoomName);
                if (password is null)
                {
                    InviteLinkDiagnostics.Record("join", "login パスワードの入力を取りやめた");
                    return;
                }
            }

            if (!await PreJoinAudioChecksAsync())
            {
                InviteLinkDiagnostics.Record("join", "login 音声デバイスの準備で止まった (理由はダイアログで表示)");
                return;
            }

            InviteLinkDiagnostics.Record("join", "login join-by-invite へ");
            await EnterRoomAsync(
                () => cloudRoom.JoinByInviteAndEnterAsync(code, password),
                info.RoomName);
            }
            finally { inviteJoinInProgress = false; }
        }

        /// <summary>
        /// Plan codes map to display names and unknown codes are shown as they are. The status text
        /// is written only when the user is signed in, so messages set elsewhere stay visible
        /// otherwise. Google accounts ("sns") hide the Google button and get "account settings";
        /// guests see a "link" label.
        /// </summary>
        void RefreshAccountUi()
        {
            var userId = authStore.UserId ?? "";
            UserNameText.Text = string.IsNullOrEmpty(authStore.DisplayName) ? "(未取得)" : authStore.DisplayName;
            RefreshLoginAvatar(userId);

            if (isAuthenticated)
            {
                var plan = authStore.Plan switch { "free" => "Free", "plus" => "Plus", "pro" => "Pro", _ => authStore.Plan };
                var type = authStore.AuthType == "guest" ? "ゲスト" : "Google 連携";
                AccountStatusText.Text = $"{type} / {plan} プラン";
            }

            ChangeNameButton.IsEnabled = isAuthenticated;
            ChangeNameButton.Content = isAuthenticated && authStore.AuthType == "sns"
                ? "アカウント設定" : "名前を変更";
            RefreshRoomsButton.IsEnabled = isAuthenticated;
            SearchRoomButton.IsEnabled = isAuthenticated;
            CreateRoomButton.IsEnabled = isAuthenticated;
            SoloStartButton.IsEnabled = isAuthenticated;

            // 認証できたら再試行ボタンは隠す
            if (isAuthenticated)
            {
                // The retry button is only hidden here; showing it is left to the sign-in code.
                RetryAuthButton.Visibility = Visibility.Collapsed;
            }

            GoogleLoginButton.Visibility = isAuthenticated && authStore.AuthType == "sns"
                ? Visibility.Collapsed : Visibility.Visible;
            GoogleLoginButtonText.Text = isAuthenticated && authStore.AuthType == "guest"
                ? "Google アカウントと連携"
                : "Google でログイン";
            GoogleAccountLoginButton.IsEnabled = isAuthenticated;
        }

        /// <summary>
        /// With no user id, the current picture is kept. The background starts transparent; the
        /// callback given to CloudAvatar.Build swaps in the preset picture and background when it
        /// is invoked.
        /// </summary>
        void RefreshLoginAvatar(string userId)
        {
            if (string.IsNullOrEmpty(userId))
                return;
            var icon = CloudAvatar.SelfIconUrl(appSetting.cloudSetting.apiBaseUrl,
                userId, authStore.AvatarUrl);
            UserAvatarBackground.Background = new SolidColorBrush(Colors.Transparent);
            UserAvatarPicture.ProfilePicture = CloudAvatar.Build(icon, userId,
                () =>
                {
                    UserAvatarBackground.Background = CloudAvatar.PresetBackground(userId);
                    UserAvatarPicture.ProfilePicture = CloudAvatar.Preset(userId);
                });
        }

        /// <summary>
        /// Shown to new guests after sign-in. Only Primary opens the rename dialog; closing keeps
        /// the generated name.
        /// </summary>
        async Task ShowFirstRunNamePromptAsync(string currentName)
        {
            var dialog = new ContentDialog
            {
                Title = "ようこそ！",
                Content = $"あなたの名前は「{currentName}」に設定されています。\n好きな名前に変更できます (ゲストのままでは 1 回のみ変更可能です)。",
                PrimaryButtonText = "名前を変更する",
                CloseButtonText = "このままにする",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            var result = await DialogHost.ShowAsync(dialog);
            if (result == ContentDialogResult.Primary)
                await ShowChangeNameDialogAsync();
        }

        /// <summary>
        /// Google accounts go to the Account tab of the settings window; guests get the rename
        /// dialog directly.
        /// </summary>
        async void ChangeNameButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (isAuthenticated && authStore.AuthType == "sns")
                {
                    OpenSettingsWindow(SettingTab.Account);
                    return;
                }
                await ShowChangeNameDialogAsync();
            }
            catch (OperationCanceledException) { AppLog.Info("Login", "change name failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Login", "change name failed", ex);
                Toast.Show($"名前を変更できませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
            }
        }

        /// <summary>
        /// A signed-in guest links Google to the current account; everyone else signs in with
        /// Google. The button is disabled during the call and re-enabled in the finally block, even
        /// on failure.
        /// </summary>
        async void GoogleLoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GoogleLoginButton.IsEnabled = false;
                try
                {
                    var success = isAuthenticated && authStore.AuthType == "guest"
                        ? await CloudAccountUi.RunGoogleLinkAsync(XamlRoot)
                        : await CloudAccountUi.RunGoogleLoginAsync(XamlRoot);
                    if (success)
                        OnAuthenticated();
                }
                finally { GoogleLoginButton.IsEnabled = true; }
            }
            catch (OperationCanceledException) { AppLog.Info("Login", "google login failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Login", "google login failed", ex);
                Toast.Show($"Google でログインできませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
            }
        }

        async void GoogleAccountLoginButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The default button is Close, so pressing Enter cancels instead of switching
                // accounts.
                var confirm = new ContentDialog
                {
                    Title = "別のアカウントでログイン",
                    Content = "登録済みの Google アカウントでログインします。\n現在のアカウントのルームや設定は引き継がれません。",
                    PrimaryButtonText = "Google でログイン",
                    CloseButtonText = "キャンセル",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot,
                };
                if (await DialogHost.ShowAsync(confirm) != ContentDialogResult.Primary)
                    return;
                GoogleAccountLoginButton.IsEnabled = false;
                try
                {
                    if (await CloudAccountUi.RunGoogleLoginAsync(XamlRoot))
                        OnAuthenticated();
                }
                finally { GoogleAccountLoginButton.IsEnabled = isAuthenticated; }
            }
            catch (OperationCanceledException) { AppLog.Info("Login", "google account login failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Login", "google account login failed", ex);
                Toast.Show($"Google でログインできませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
            }
        }

        /// <summary>
        /// The account UI is refreshed only when the dialog reports a change.
        /// </summary>
        async Task ShowChangeNameDialogAsync()
        {
            if (await CloudAccountUi.ShowChangeNameDialogAsync(XamlRoot))
                RefreshAccountUi();
        }

        /// <summary>
        /// The list is cleared only after a successful fetch, so a failed refresh keeps the old
        /// cards. Layout: the "create" card first, then the rooms, then the "search" card. The
        /// user's own unlisted rooms are left out; other users' rooms are shown whatever their
        /// visibility. Only API errors are caught here.
        /// </summary>
        async Task LoadRoomListAsync()
        {
            if (roomListLoading)
                return;
            roomListLoading = true;
            RoomListStatusText.Text = "読み込み中...";

            try
            {
                var rooms = await cloudApi.ListRoomsAsync();
                RoomListView.Items.Clear();
                RoomListView.Items.Add(CreateRoomCardItem);
                foreach (var room in rooms.Where(room => !room.IsMine || room.Visibility != "unlisted"))
                    RoomListView.Items.Add(MakeRoomItem(room));
                RoomListView.Items.Add(SearchRoomCardItem);
                // Uses the same predicate as the loop, so the count matches the cards shown; 0
                // shows the "create a room" hint.
                var listed = rooms.Count(room => !room.IsMine || room.Visibility != "unlisted");
                RoomListStatusText.Text = listed == 0
                    ? "ルームがありません。新しいルームをつくってみましょう！"
                    : $"{listed} 件のルーム";
            }
            catch (CloudApiException ex)
            {
                RoomListStatusText.Text = "一覧を取得できませんでした: " + DescribeApiError(ex);
            }
            finally
            {
                roomListLoading = false;
            }
        }

        async void RefreshRoomsButton_Click(object sender, RoutedEventArgs e)
        {
            try { await LoadRoomListAsync(); }
            catch (OperationCanceledException) { AppLog.Info("Login", "room list refresh failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Login", "room list refresh failed", ex);
                Toast.Show($"ルーム一覧を更新できませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
            }
        }

        /// <summary>
        /// Stored in each card's Tag. A non-null InviteCode makes JoinRoomFlowAsync join through
        /// that link instead of the room id.
        /// </summary>
        private sealed record RoomPick(CloudApiClient.RoomInfo Room, string? InviteCode);

        /// <summary>
        /// Returns null for anything that is not a FrameworkElement carrying a RoomPick, such as
        /// the create and search cards.
        /// </summary>
        static RoomPick? PickOf(object? selected)
            => (selected as FrameworkElement)?.Tag as RoomPick;

        /// <summary>
        /// Enter on a focused room card joins that room. Clearing the selection first raises
        /// SelectionChanged with no pick, which does nothing, so the room is not joined twice.
        /// </summary>
        async void RoomListView_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != Windows.System.VirtualKey.Enter)
                return;
            try
            {
                if (FocusManager.GetFocusedElement(XamlRoot) is not GridViewItem item
                    || item.Tag is not RoomPick pick)
                    return;
                e.Handled = true;
                RoomListView.SelectedItem = null;
                await ConfirmAndJoinAsync(pick);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Login", "room list enter failed", ex);
            }
        }

        /// <summary>
        /// Setting the selection to null raises this handler again with no pick, which returns
        /// without doing anything.
        /// </summary>
        async void RoomListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var pick = PickOf(RoomListView.SelectedItem);
                if (pick is not null)
                {
                    // 次回のクリックでも反応するよう選択を戻す
                    RoomListView.SelectedItem = null;
                    await ConfirmAndJoinAsync(pick);
                }
            }
            catch (OperationCanceledException) { AppLog.Info("Login", "room list join failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Login", "room list join failed", ex);
                Toast.Show($"ルームに入れませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
            }
        }

        /// <summary>
        /// Builds the confirmation content: name, capacity and mapped audio quality (unknown codes
        /// are shown raw), a private-room line, and a password line only when the policy says a
        /// password is needed. Only Primary continues to the join.
        /// </summary>
        async Task ConfirmAndJoinAsync(RoomPick pick)
        {
            var room = pick.Room;
            var quality = room.AudioQuality switch { "standard" => "標準", "high" => "高音質", "ultra" => "最高", _ => room.AudioQuality };
            var content = new StackPanel { Spacing = 4, MinWidth = 300 };
            content.Children.Add(new TextBlock
            {
                Text = room.Name, Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
            content.Children.Add(new TextBlock
            {
                Text = CapacityText(room) + (string.IsNullOrEmpty(quality) ? "" : " ・ 音質: " + quality),
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = AppTheme.Brush("TextFillColorSecondaryBrush"),
            });
            if (room.IsPrivate)
                content.Children.Add(new TextBlock()
                {
                    Text = room.IsMine ? "自分のルーム (一覧非表示)" : "非公開ルーム",
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                    Foreground = AppTheme.Brush("SystemFillColorCriticalBrush"),
                });
            if (RoomBehaviorPolicy.RequiresPassword(room.HasPassword, room.IsMine))
                content.Children.Add(new TextBlock
                {
                    Text = "🔒 パスワードが必要です",
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                });

            var dialog = new ContentDialog
            {
                Title = "ルームに入室",
                Content = content,
                PrimaryButtonText = "入室",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary)
                return;
            await JoinRoomFlowAsync(pick);
        }

        /// <summary>
        /// The avatar key is the room id, or the owner name when the id is empty. Cards are 164 px
        /// wide. The user's own rooms use the accent text colour and other users' private rooms the
        /// critical colour.
        /// </summary>
        Microsoft.UI.Xaml.Controls.GridViewItem MakeRoomItem(
            CloudApiClient.RoomInfo room, string? inviteCode = null)
        {
            var ownerPicture = new Microsoft.UI.Xaml.Controls.PersonPicture { Width = 64, Height = 64 };
            var avatarKey = string.IsNullOrEmpty(room.RoomId) ? room.OwnerName : room.RoomId;
            var ownerBackground = new Border
            {
                Width = 64, Height = 64,
                CornerRadius = new CornerRadius(32),
                Background = CloudAvatar.BackgroundFor(room.OwnerAvatar, avatarKey),
                Child = ownerPicture,
            };
            ownerPicture.ProfilePicture = CloudAvatar.Build(room.OwnerAvatar, avatarKey,
                () =>
                {
                    ownerBackground.Background = CloudAvatar.PresetBackground(avatarKey);
                    ownerPicture.ProfilePicture = CloudAvatar.Preset(avatarKey);
                });
            var body = new StackPanel
            {
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            body.Children.Add(new TextBlock
            {
                Text = (room.HasPassword ? "🔒 " : "") + room.Name,
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 44,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            });
            body.Children.Add(new TextBlock
            {
                Text = "（" + CapacityText(room) + "）",
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Opacity = 0.72,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            });
            ownerBackground.HorizontalAlignment = HorizontalAlignment.Center;
            body.Children.Add(ownerBackground);
            body.Children.Add(new TextBlock
            {
                Text = "オーナー：" + (string.IsNullOrWhiteSpace(room.OwnerName) ? "不明" : room.OwnerName),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            });
            if (!string.IsNullOrWhiteSpace(room.RoomMessage))
                body.Children.Add(new RoomMessageBanner
                {
                    MessageColor = room.RoomMessageColor,
                    MessageText = room.RoomMessage,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                });
            var item = new Microsoft.UI.Xaml.Controls.GridViewItem
            {
                Content = body,
                Tag = new RoomPick(room, inviteCode),
                Width = 164,
                Padding = new Thickness(8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = AppTheme.Brush("CardBackgroundFillColorDefaultBrush"),
                BorderBrush = AppTheme.Brush("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
            };
            if (room.IsMine)
            {
                item.Foreground = AppTheme.Brush("AccentTextFillColorPrimaryBrush");
            }
            else if (room.IsPrivate)
            {
                item.Foreground = AppTheme.Brush("SystemFillColorCriticalBrush");
            }
            return item;
        }

        /// <summary>
        /// Single-line room label. For example, an own private room "Jam" with a password, 2 of 4
        /// members and "high" quality gives "[自分の部屋・非表示] 🔒 Jam   (2/4 人)   音質: 高音質".
        /// </summary>
        static string FormatRoomListItem(CloudApiClient.RoomInfo room)
        {
            var quality = room.AudioQuality switch { "standard" => "標準", "high" => "高音質", "ultra" => "最高", _ => room.AudioQuality };
            var pw = room.HasPassword ? "🔒 " : "";
            var mine = room.IsMine ? (room.IsPrivate ? "[自分の部屋・非表示] " : "[自分の部屋] ") : (room.IsPrivate ? "[非公開] " : "");
            var q = string.IsNullOrEmpty(quality) ? "" : $"   音質: {quality}";
            return $"{mine}{pw}{room.Name}   ({CapacityText(room)}){q}";
        }

        /// <summary>
        /// A maximum of zero or less means the capacity is not known yet, and "opens on join" text
        /// is shown; otherwise, for example, "2/4 人".
        /// </summary>
        static string CapacityText(CloudApiClient.RoomInfo room)
            => room.MaxMembers <= 0 ? "参加すると開きます" : $"{room.MemberCount}/{room.MaxMembers} 人";

        /// <summary>
        /// Builds a search dialog with local helpers. The join button stays disabled until a card
        /// is selected. Enter in the box and the search button share the guarded search, and a
        /// double-tap closes the dialog as a join.
        /// </summary>
        async void SearchRoomButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var queryBox = new TextBox
                {
                    Header = "ルーム名 または 招待リンク",
                    PlaceholderText = "公開ルームは部分一致、非公開ルームは完全一致。招待リンクの貼り付けも可",
                    MaxLength = 200,
                };
                var listView = new GridView
                {
                    Height = 240,
                    SelectionMode = ListViewSelectionMode.Single,
                    BorderBrush = AppTheme.Brush("CardStrokeColorDefaultBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                };
                var statusText = new TextBlock
                {
                    Text = "ルーム名を入力して検索してください。",
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                    TextWrapping = TextWrapping.Wrap,
                };

                // The query is trimmed; an empty one only prompts. A pasted invite link is
                // resolved to one synthetic card that carries the code; anything else runs a name
                // search.
                async Task RunSearchAsync()
                {
                    var query = queryBox.Text.Trim();
                    if (query.Length == 0)
                    {
                        statusText.Text = "ルーム名か招待リンクを入力してください。";
                        return;
                    }
                    listView.Items.Clear();

                    // 招待リンクを貼り付けたら、そのルームを解決して 1 件出す
                    var inviteCode = InviteLinkService.ExtractCode(query);
                    if (inviteCode is not null)
                    {
                        statusText.Text = "招待リンクを確認中...";
                        try
                        {
                            var info = await cloudApi.GetInviteAsync(inviteCode);
                            if (!info.Valid)
                            {
                                statusText.Text = "この招待リンクは無効か、有効期限が切れています。招待した人にリンクを作り直してもらってください。";
                                return;
                            }
                            // A null maximum becomes 0, so CapacityText shows the "opens on join"
                            // text. Ownership is an ordinal id match, which drives the password
                            // policy later.
                            listView.Items.Add(MakeRoomItem(new CloudApiClient.RoomInfo
                            {
                                RoomId = info.RoomId ?? "",
                                Name = info.RoomName,
                                MemberCount = info.MemberCount,
                                MaxMembers = info.MaxMembers ?? 0,
                                HasPassword = info.HasPassword,
                                IsMine = string.Equals(info.OwnerId, authStore.UserId, StringComparison.Ordinal),
                                RoomMessage = info.RoomMessage,
                                RoomMessageColor = info.RoomMessageColor,
                            }, inviteCode));
                            var hostNote = string.IsNullOrEmpty(info.HostName) ? "" : $"（{info.HostName} さんのルーム）";
                            statusText.Text = $"招待リンクのルームが見つかりました{hostNote}。選んで参加してください。";
                        }
                        catch (CloudApiException ex)
                        {
                            statusText.Text = $"招待リンクを確認できませんでした: {DescribeApiError(ex)}";
                        }
                        return;
                    }

                    statusText.Text = "検索中...";

                    try
                    {
                        var rooms = await cloudApi.SearchRoomsAsync(query);
                        foreach (var room in rooms)
                            listView.Items.Add(MakeRoomItem(room));

                        statusText.Text = rooms.Length == 0
                            ? "該当するルームが見つかりませんでした。\nマイルームは名前では検索できません。\n招待リンクをそのまま貼り付けて検索してください。"
                            : $"{rooms.Length} 件見つかりました（赤字は非公開ルーム）。";
                    }
                    catch (CloudApiException ex)
                    {
                        statusText.Text = $"検索できませんでした: {DescribeApiError(ex)}";
                    }
                }

                // The search runs from async void handlers, so every exception is caught here and
                // shown as a toast; none reaches the dialog.
                async Task RunSearchGuardedAsync()
                {
                    try { await RunSearchAsync(); }
                    catch (OperationCanceledException) { AppLog.Info("Login", "room search run failed (canceled)"); }
                    catch (Exception ex)
                    {
                        AppLog.Error("Login", "room search run failed", ex);
                        Toast.Show($"ルームを検索できませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
                    }
                }

                async void RunSearchHandler(object s, RoutedEventArgs args)
                {
                    await RunSearchGuardedAsync();
                }

                async void QueryKeyHandler(object s, KeyRoutedEventArgs args)
                {
                    if (args.Key == Windows.System.VirtualKey.Enter)
                        await RunSearchGuardedAsync();
                }

                var searchButton = new Button { Content = "検索" };
                searchButton.Click += RunSearchHandler;
                queryBox.KeyDown += QueryKeyHandler;

                var searchRow = new Grid { ColumnSpacing = 8 };
                searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                searchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(searchButton, 1);
                searchButton.VerticalAlignment = VerticalAlignment.Bottom;
                searchRow.Children.Add(queryBox);
                searchRow.Children.Add(searchButton);

                var panel = new StackPanel { Spacing = 8, Width = 460 };
                panel.Children.Add(searchRow);
                panel.Children.Add(listView);
                panel.Children.Add(statusText);

                var dialog = new ContentDialog
                {
                    Title = "ルームを検索",
                    Content = panel,
                    PrimaryButtonText = "参加",
                    CloseButtonText = "キャンセル",
                    DefaultButton = ContentDialogButton.Primary,
                    IsPrimaryButtonEnabled = false,
                    XamlRoot = XamlRoot,
                };
                listView.SelectionChanged += (_, _) =>
                    dialog.IsPrimaryButtonEnabled = listView.SelectedItem is not null;
                // Hide closes the dialog without a Primary result, so this flag is what tells a
                // double-tap join apart from a cancel.
                var doubleTapJoin = false;
                listView.DoubleTapped += (_, _) =>
                {
                    if (listView.SelectedItem is not null)
                    {
                        doubleTapJoin = true;
                        dialog.Hide();
                    }
                };

                if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary && !doubleTapJoin)
                    return;
                var pick = PickOf(listView.SelectedItem);
                if (pick is not null)
                    await ConfirmAndJoinAsync(pick);
            }
            catch (OperationCanceledException) { AppLog.Info("Login", "room search failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Login", "room search failed", ex);
                Toast.Show($"ルームを検索できませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
            }
        }

        /// <summary>
        /// The audio checks come first and show the overlay; the overlay is hidden again before a
        /// password prompt so the dialog is not covered. Rooms found through an invite link join
        /// with that code; the rest join by room id.
        /// </summary>
        async Task JoinRoomFlowAsync(RoomPick pick)
        {
            var room = pick.Room;
            if (!await PreJoinAudioChecksAsync())
                return;

            // 招待リンクから来たルームは、そのリンクで入る
            if (pick.InviteCode is not null)
            {
                string? invitePassword = null;
                if (RoomBehaviorPolicy.RequiresPassword(room.HasPassword, room.IsMine))
                {
                    HideConnectionProgress();
                    invitePassword = await ShowPasswordDialogAsync(room.Name);
                    if (invitePassword is null)
                        return;
                }

                await EnterRoomAsync(
                    () => cloudRoom.JoinByInviteAndEnterAsync(pick.InviteCode, invitePassword),
                    room.Name);
                return;
            }

            string? password = null;
            if (RoomBehaviorPolicy.RequiresPassword(room.HasPassword, room.IsMine))
            {
                HideConnectionProgress();
                password = await ShowPasswordDialogAsync(room.Name);
                if (password is null)
                    return;
            }

            await EnterRoomAsync(
                () => cloudRoom.JoinAndEnterAsync(room.RoomId, password),
                room.Name);
        }

        /// <summary>
        /// Returns null on cancel. An empty box confirmed with the join button returns an empty
        /// string, not null.
        /// </summary>
        async Task<string?> ShowPasswordDialogAsync(string roomName)
        {
            var passwordBox = new PasswordBox { Header = "パスワード" };
            var dialog = new ContentDialog
            {
                Title = $"「{roomName}」に参加",
                Content = passwordBox,
                PrimaryButtonText = "参加",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary)
                return null;
            return passwordBox.Password;
        }

        /// <summary>
        /// Enters the user's own room after the audio checks; errors are logged and shown as a
        /// toast.
        /// </summary>
        async void SoloStartButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!await PreJoinAudioChecksAsync())
                    return;

                await EnterRoomAsync(
                    async () => await cloudRoom.CreateSoloAndEnterAsync(),
                    "自分の部屋");
            }
            catch (OperationCanceledException) { AppLog.Info("Login", "solo start failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Login", "solo start failed", ex);
                Toast.Show($"自分の部屋に入れませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
            }
        }

        /// <summary>
        /// The audio checks run before the form so a failing device stops the flow early; the
        /// overlay is then hidden for the dialog. Password and private options need a Google
        /// account and a plan that does not deny them. The name is trimmed and must be 1–30
        /// characters; an empty password means none, otherwise it must be 4–64.
        /// </summary>
        async void CreateRoomButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!await PreJoinAudioChecksAsync())
                    return;
                HideConnectionProgress();

                var isSns = authStore.AuthType == "sns";
                // HasPlanFeature can return null; "!= false" treats an unknown answer as allowed.
                var privateAllowed = isSns && authStore.HasPlanFeature("private_room") != false;

                var nameBox = new TextBox { Header = "ルーム名 (1〜30 文字)", Text = appSetting.userSetting.roomName, MaxLength = 30 };
                var passwordBox = new PasswordBox { Header = "パスワード (4〜64 文字、任意)", IsEnabled = privateAllowed };
                var privateCheck = new CheckBox { Content = "ルームを非公開にする（一覧に表示しない）", IsEnabled = privateAllowed };
                var panel = new StackPanel { Spacing = 8, MinWidth = 340 };
                panel.Children.Add(nameBox);
                panel.Children.Add(passwordBox);
                panel.Children.Add(privateCheck);
                if (!privateAllowed)
                {
                    ToolTipService.SetToolTip(passwordBox, "パスワード付き・非公開ルームの作成には Google 連携が必要です");
                    ToolTipService.SetToolTip(privateCheck, "パスワード付き・非公開ルームの作成には Google 連携が必要です");
                    panel.Children.Add(new TextBlock
                    {
                        Text = "※ パスワード付き・非公開ルームの作成には Google 連携が必要です。Google アカウントを連携すると使えるようになります。",
                        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                        TextWrapping = TextWrapping.Wrap,
                    });
                }
                var dialog = new ContentDialog
                {
                    Title = "ルームを作成",
                    Content = panel,
                    PrimaryButtonText = "作成して入室",
                    CloseButtonText = "キャンセル",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRoot,
                };
                if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary)
                    return;

                var name = nameBox.Text.Trim();
                if (name.Length is < 1 or > 30)
                {
                    await ShowErrorDialogAsync("ルームを作成できませんでした", "ルーム名は 1〜30 文字で入力してください。");
                    return;
                }
                var password = passwordBox.Password.Length > 0 ? passwordBox.Password : null;
                if (password is not null && password.Length is < 4 or > 64)
                {
                    await ShowErrorDialogAsync("ルームを作成できませんでした", "パスワードは 4〜64 文字で入力してください。");
                    return;
                }

                var isPrivate = privateCheck.IsChecked ?? false;
                // The room name is saved before entering, so it is prefilled next time even if the
                // join fails.
                appSetting.userSetting.roomName = name;
                appSetting.Save();

                await EnterRoomAsync(
                    () => cloudRoom.CreateAndEnterAsync(name, password, isPrivate),
                    name);
            }
            catch (OperationCanceledException) { AppLog.Info("Login", "create room failed (canceled)"); }
            catch (Exception ex)
            {
                AppLog.Error("Login", "create room failed", ex);
                Toast.Show($"ルームを作成できませんでした: {ex.Message}", ToastLevel.Error, durationMs: 4200);
            }
        }

        /// <summary>
        /// If the session switched to client mode, listening restarts and the callbacks are bound
        /// to the current client. Buttons are disabled while the token request runs. Success does
        /// not navigate; OnConnected does that later. A cancel made during the wait makes the page
        /// leave the room. Errors after a cancel are logged without a dialog. Buttons return to the
        /// auth state in the finally block.
        /// </summary>
        async Task EnterRoomAsync(Func<Task<CloudApiClient.RoomTokenResult>> enter, string roomName)
        {
            if (session.EnsureClientMode())
            {
                TaskExtensions.Forget(client.Listen(), "LSSS_Login.Listen");
                client.OnConnected = OnConnected;
                client.OnDisconnected = OnDisconnected;
            }

            joinCancelRequested = false;
            ShowConnectionProgress($"「{roomName}」に接続中...");
            SearchRoomButton.IsEnabled = false;
            CreateRoomButton.IsEnabled = false;
            RefreshRoomsButton.IsEnabled = false;
            SoloStartButton.IsEnabled = false;
            try
            {
                await enter();
                if (joinCancelRequested && cloudRoom.IsActive)
                    await AbortCloudJoinAsync();
            }
            catch (CloudApiException ex)
            {
                HideConnectionProgress();
                if (joinCancelRequested)
                {
                    AppLog.Info("Login", "enter room failed after cancel: " + ex.ErrorCode);
                    return;
                }
                await ShowErrorDialogAsync("入室できませんでした", DescribeApiError(ex));
            }
            catch (Exception ex)
            {
                AppLog.Warn("Login", "enter room failed", ex);
                HideConnectionProgress();
                if (!joinCancelRequested)
                    await ShowErrorDialogAsync("入室できませんでした", ex.Message);
            }
            finally
            {
                SearchRoomButton.IsEnabled = isAuthenticated;
                CreateRoomButton.IsEnabled = isAuthenticated;
                RefreshRoomsButton.IsEnabled = isAuthenticated;
                SoloStartButton.IsEnabled = isAuthenticated;
            }
        }

        /// <summary>
        /// In startup mode, the overlay keeps its generic "connecting to server" text and hides the
        /// cancel button; the status line still shows the specific text.
        /// </summary>
        void ShowConnectionProgress(string text)
        {
            ConnectionStatusText.Text = text;
            ConnectionStatusText.Visibility = Visibility.Visible;
            SetEnteringOverlay(true, startupMode ? "サーバーに接続しています..." : text);
            EnteringCancelButton.IsEnabled = true;
            EnteringCancelButton.Visibility = startupMode ? Visibility.Collapsed : Visibility.Visible;
        }

        void HideConnectionProgress()
        {
            ConnectionStatusText.Visibility = Visibility.Collapsed;
            SetEnteringOverlay(false, null);
        }

        /// <summary>
        /// Hiding the overlay also hides the cancel button and leaves startup mode, which restores
        /// the default overlay title, so every hide resets the startup branding.
        /// </summary>
        void SetEnteringOverlay(bool show, string? detail)
        {
            EnteringOverlayDetail.Text = detail ?? "";
            EnteringOverlayDetail.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
            EnteringOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show)
            {
                EnteringCancelButton.Visibility = Visibility.Collapsed;
                SetStartupMode(false, null);
            }
        }

        /// <summary>
        /// A cancel counts for 10 s by TickCount64. For example, a connection 3,000 ms after the
        /// cancel stays on the page; one 12,000 ms after it goes ahead and navigates.
        /// </summary>
        bool JoinRecentlyCancelled
            => joinCancelRequested && Environment.TickCount64 - joinCancelledAtMs < 10000;

        void EnteringCancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelJoin("cancel button");
        }

        /// <summary>
        /// Records the cancel and its time, also stops any automatic start, and disables the button
        /// against double clicks. A room that is already active is left at once; if the token
        /// request is still running, EnterRoomAsync checks the flag when it returns.
        /// </summary>
        void CancelJoin(string source)
        {
            joinCancelRequested = true;
            joinCancelledAtMs = Environment.TickCount64;
            autoEnterCancelled = true;
            EnteringCancelButton.IsEnabled = false;
            HideConnectionProgress();
            AppLog.Info("Login", $"join cancelled by user ({source}), cloudActive={cloudRoom.IsActive}");
            if (cloudRoom.IsActive)
                TaskExtensions.Forget(AbortCloudJoinAsync(), "LSSS_Login.AbortCloudJoin");
        }

        /// <summary>
        /// Leave failures are only logged. The peer mesh and the link-outage state are reset
        /// whether or not the leave worked.
        /// </summary>
        async Task AbortCloudJoinAsync()
        {
            try
            {
                await cloudRoom.LeaveAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Login", "leave after join cancel failed", ex);
            }
            session.PeerMeshStore.Clear();
            session.Client.LinkOutage.Reset();
        }

        /// <summary>
        /// A null title restores the default "entering room" title.
        /// </summary>
        void SetStartupMode(bool startup, string? title)
        {
            startupMode = startup;
            StartupBrandPanel.Visibility = startup ? Visibility.Visible : Visibility.Collapsed;
            StartupChooseRoomButton.Visibility = startup ? Visibility.Visible : Visibility.Collapsed;
            if (startup)
                EnteringCancelButton.Visibility = Visibility.Collapsed;
            EnteringOverlayTitle.Text = title ?? "ルーム入室中...";
        }

        /// <summary>
        /// Cancels the running automatic start so the user can choose a room on this page.
        /// </summary>
        void StartupChooseRoomButton_Click(object sender, RoutedEventArgs e)
        {
            CancelJoin("choose room");
        }

        /// <summary>
        /// Guards: already attempted (unless forced), test instance, "room list" chosen as the
        /// startup action (unless forced), a pending or command-line invite, or a join that is
        /// running or already active. The attempted flag is set before any await so a second call
        /// cannot start in parallel. Cancels are checked again after the overlay is drawn and after
        /// the audio checks.
        /// </summary>
        async Task TryAutoEnterMyRoomAsync(bool force = false)
        {
            if (autoEnterAttempted && !force)
                return;
            if (StartupOptions.IsTestInstance)
                return;
            if (!force && appSetting.uiSetting.startupAction == "RoomList")
                return;    // ルーム一覧を選んでいるときは開かない
            if (InviteLinkService.HasPending || !string.IsNullOrEmpty(StartupOptions.JoinInviteCode))
                return;    // 招待リンクから来た場合は自分の部屋を開かない
            if (inviteJoinInProgress || cloudRoom.IsActive)
                return;
            if (force)
                autoEnterCancelled = false;

            autoEnterAttempted = true;
            SetStartupMode(true, "マイルームを開いています...");
            await ShowEnteringOverlayAsync(null);

            if (autoEnterCancelled)
            {
                HideConnectionProgress();
                return;
            }

            if (!await PreJoinAudioChecksAsync())
            {
                HideConnectionProgress();
                return;
            }

            if (autoEnterCancelled)
            {
                HideConnectionProgress();
                return;
            }

            // Startup mode is set again because a failed audio start inside the checks hides the
            // overlay, which clears startup mode, before the WASAPI retry shows the overlay again.
            SetStartupMode(true, "マイルームを開いています...");
            await EnterRoomAsync(
                async () => await cloudRoom.CreateSoloAndEnterAsync(),
                "マイルーム");
        }

        /// <summary>
        /// Waits for two rendered frames so the overlay can appear before the work that follows,
        /// some of which, such as StartMonitor, runs synchronously on the UI thread.
        /// </summary>
        async Task ShowEnteringOverlayAsync(string? detail)
        {
            SetEnteringOverlay(true, detail);
            await WaitForRenderedFrameAsync();
            await WaitForRenderedFrameAsync();
        }

        /// <summary>
        /// Each wait ends on the next Rendering callback or after 250 ms. On timeout the handler is
        /// removed explicitly, so a window that is not rendering delays each call by at most 250
        /// ms.
        /// </summary>
        async Task WaitForRenderedFrameAsync()
        {
            var tcs = new TaskCompletionSource();
            EventHandler<object>? handler = null;
            handler = (_, _) =>
            {
                CompositionTarget.Rendering -= handler;
                tcs.TrySetResult();
            };
            CompositionTarget.Rendering += handler;
            var timeout = Task.Delay(250);
            if (await Task.WhenAny(tcs.Task, timeout) == timeout)
                CompositionTarget.Rendering -= handler;
        }

        private static string DescribeApiError(CloudApiException ex)
            => CloudAccountUi.DescribeApiError(ex);

        /// <summary>
        /// The rejoin button is added only when there is a target. A rejoin is skipped if a room is
        /// already active. It resets the error-suppression time so problems during the rejoin are
        /// shown, then runs the normal audio checks and enters with the target's room name.
        /// </summary>
        async Task ShowReplacedNoticeAsync(string title, string message,
            CloudRoomSession.RejoinTarget? target)
        {
            var detail = message + "\n\n" +
                (target is not null ? "この PC で入り直すと、もう一方の PC が退室します。\n" : "") +
                "2 台とも同じルームに入るには、\n片方を別のアカウントでログインしてください。";
            var dialog = new ContentDialog
            {
                Title = title,
                Content = new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap },
                CloseButtonText = "閉じる",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            if (target is not null)
                dialog.PrimaryButtonText = "この PC で入り直す";
            if (await DialogHost.ShowAsync(dialog, "forced_out_replaced")
                    != ContentDialogResult.Primary || target is null)
                return;
            if (cloudRoom.IsActive)
                return;
            AppLog.Info("Login", "rejoin after replaced (この PC で入り直す)");
            pendingNoticeShownAtUtc = DateTime.MinValue;
            if (!await PreJoinAudioChecksAsync())
                return;
            await EnterRoomAsync(() => cloudRoom.RejoinAsync(target), target.RoomName);
        }

        /// <summary>
        /// The caller's file and member names are filled in at each call site on this page and
        /// passed on with the dialog.
        /// </summary>
        Task ShowErrorDialogAsync(string title, string message,
            string? telemetryCode = null,
            [System.Runtime.CompilerServices.CallerFilePath] string callerFile = "",
            [System.Runtime.CompilerServices.CallerMemberName] string callerMember = "")
            => CloudAccountUi.ShowErrorDialogAsync(XamlRoot, title, message, telemetryCode, callerFile, callerMember);

        /// <summary>
        /// Returns true when audio is ready to join. For a VST monitor with no session, it waits
        /// for the plugin. Then it requires an ASIO device name unless VST or WASAPI is in use, and
        /// for ASIO it starts the monitor, offering a switch to WASAPI on failure. WASAPI and VST
        /// do not start the monitor here.
        /// </summary>
        async Task<bool> PreJoinAudioChecksAsync()
        {
            await ShowEnteringOverlayAsync(null);

            if (AudioEngine.Instance.IsMonitorVst && VstBridgeService.Instance.SessionCount <= 0)
            {
                var waitResult = await WaitForVstBridgeAsync();
                if (waitResult != VstBridgeWaitOutcome.Connected)
                {
                    HideConnectionProgress();
                    if (waitResult == VstBridgeWaitOutcome.TimedOut)
                        await ShowVstBridgeErrorAsync();
                    return false;
                }
                // 接続できたら下の ASIO デバイス未選択チェックを含む通常フローへ戻す
            }

            var vstInput = AudioEngine.Instance.IsMonitorVst;
            var asio = appSetting.asioSetting;
            var useWasapi = !vstInput && !asio.useAsio;
            var currentIsWasapi = AudioEngine.Instance.MonitorBackendKind == AudioBackendKind.Wasapi;
            // Example: not VST, ASIO chosen, the current backend is not WASAPI and the device name
            // is empty gives the "device not selected" prompt, which can open the Monitor settings
            // tab.
            if (!vstInput && !useWasapi && !currentIsWasapi && string.IsNullOrEmpty(asio.asioDeviceName))
            {
                HideConnectionProgress();
                if (await AudioStartFailureUi.ShowAsioDeviceNotSelectedAsync(XamlRoot))
                    OpenSettingsWindow(SettingTab.Monitor);
                return false;
            }

            if (!vstInput && !useWasapi)
            {
                // Each failure shows a choice. UseWasapi switches the monitor and goes round again
                // to retry StartMonitor; settings, update or close return false. If a room became
                // active during the dialog, it stops.
                while (true)
                {
                    await ShowEnteringOverlayAsync("音声デバイスを初期化しています...");
                    Exception? startError = null;
                    try
                    {
                        AudioEngine.Instance.StartMonitor();
                    }
                    catch (Exception ex) { startError = ex; }
                    if (startError is null)
                        break;
                    HideConnectionProgress();
                    var choice = await AudioStartFailureUi.ShowStartFailedAsync(XamlRoot, AudioEngine.Instance.MonitorBackendKind, startError, null, "WASAPI で入る");
                    if (cloudRoom.IsActive)
                        return false;
                    if (choice != AudioStartFailureChoice.UseWasapi)
                    {
                        if (choice == AudioStartFailureChoice.OpenSettings)
                            OpenSettingsWindow(SettingTab.Monitor);
                        else if (choice == AudioStartFailureChoice.Update)
                            await RunAppUpdateAsync();
                        return false;
                    }
                    AudioStartFailureUi.SwitchMonitorToWasapi();
                }
            }
            return true;
        }

        /// <summary>
        /// Polls every 250 ms for up to 90 s. A cancel counts only if it happened at or after the
        /// start of this wait, so a cancel from an earlier join is ignored. The overlay title is
        /// restored in the finally block. The cancel button is shown unless the page is in startup
        /// mode.
        /// </summary>
        async Task<VstBridgeWaitOutcome> WaitForVstBridgeAsync()
        {
            var started = Environment.TickCount64;
            var previousTitle = EnteringOverlayTitle.Text;
            AppLog.Info("AudioStart", "VST bridge selected but no VST session yet; waiting for the DAW plugin");
            EnteringOverlayTitle.Text = "DAW とのつながりを待っています...";
            SetEnteringOverlay(true,
                "DAW で LansaNor VST を読み込むと、そのまま入室します。\nDAW を使わない場合は取りやめて、設定で方式を ASIO か WASAPI に切り替えてください。");
            if (!startupMode)
            {
                EnteringCancelButton.IsEnabled = true;
                EnteringCancelButton.Visibility = Visibility.Visible;
            }
            try
            {
                while (Environment.TickCount64 - started < (long)VstBridgeWaitSeconds * 1000)
                {
                    if (VstBridgeService.Instance.SessionCount > 0)
                    {
                        AppLog.Info("AudioStart", $"VST session connected after {(Environment.TickCount64 - started) / 1000.0:F1}s; continuing to join");
                        if (!startupMode) EnteringCancelButton.Visibility = Visibility.Collapsed;
                        SetEnteringOverlay(true, null);
                        return VstBridgeWaitOutcome.Connected;
                    }
                    if (joinCancelRequested && joinCancelledAtMs >= started)
                    {
                        AppLog.Info("AudioStart", "waiting for the DAW plugin was cancelled by the user");
                        return VstBridgeWaitOutcome.Cancelled;
                    }
                    await Task.Delay(250);
                }
                AppLog.Warn("AudioStart", $"no VST session within {VstBridgeWaitSeconds}s");
                return VstBridgeWaitOutcome.TimedOut;
            }
            finally
            {
                EnteringOverlayTitle.Text = previousTitle;
            }
        }

        // VST 連携を選んでいるのに VST が無い分岐の案内文。
        async Task ShowVstBridgeErrorAsync()
        {
            // The Primary choice opens the Monitor settings tab, where the audio method is chosen.
            AppLog.Warn("AudioStart", "VST bridge selected but no VST session connected (SessionCount=0)");
            var dialog = new ContentDialog
            {
                Title = "DAW とつながっていません",
                Content = "DAW 連携 (VST) で参加する設定になっていますが、DAW 上の LansaNor VST とまだつながっていません。\n\nDAW でプラグインを読み込んでから、もう一度参加してください。DAW を使わない場合は、設定で方式を ASIO か WASAPI に切り替えてください。",
                PrimaryButtonText = "設定を開く",
                CloseButtonText = "閉じる",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            if (await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary)
                OpenSettingsWindow(SettingTab.Monitor);
        }

        /// <summary>
        /// Only TimedOut leads to the explanation dialog; Cancelled makes the checks return false
        /// without a message.
        /// </summary>
        enum VstBridgeWaitOutcome
        {
            Connected,
            Cancelled,
            TimedOut,
        }

        void OpenSettingsWindow(SettingTab? tab = null)
            => SettingsWindowLauncher.Open(this, tab);

        void SettingsButton_Click(object sender, RoutedEventArgs e)
            => OpenSettingsWindow();

        /// <summary>
        /// Does nothing if there is no main window.
        /// </summary>
        void WizardButton_Click(object sender, RoutedEventArgs e)
            => App.MainWindow?.NavigateTo(typeof(LSSS_Wizard));

        void StuckReportButton_Click(object sender, RoutedEventArgs e)
            => TaskExtensions.Forget(StuckReportUi.ShowAsync(XamlRoot, "login"), "LSSS_Login.StuckReport");

        /// <summary>
        /// Records the help telemetry, then opens the manual in the default browser through shell
        /// execute; failures to start the browser are ignored.
        /// </summary>
        void ManualButton_Click(object sender, RoutedEventArgs e)
        {
            Telemetry.HelpOpened("login.manual");
            try
            {
                Process.Start(new ProcessStartInfo("https://docs.example/manual/") { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        void CreditsButton_Click(object sender, RoutedEventArgs e)
        {
            // Each click creates and activates a new credits window.
            var window = new LSSS_Credits();
            window.Activate();
        }

        /// <summary>
        /// On the UI thread it hides the overlay. After a recent cancel it stays on this page and
        /// leaves any active room. Otherwise it records room-enter telemetry (value 1 for an invite
        /// join, plus a one-time invite event), network and mic state, requests an upload, and
        /// navigates to the room page.
        /// </summary>
        void OnConnected()
        {
            dispatcherQueue.TryEnqueue(() =>
            {
                HideConnectionProgress();
                if (JoinRecentlyCancelled)
                {
                    AppLog.Info("Login", "connected after join cancel; staying on login page");
                    if (cloudRoom.IsActive)
                        TaskExtensions.Forget(AbortCloudJoinAsync(), "LSSS_Login.AbortCloudJoin");
                    return;
                }
                var byInvite = cloudRoom.EnteredByInvite;
                Telemetry.TrackOnce(TelemetryEvent.RoomEnter, null, null, byInvite ? 1 : 0, double.NaN);
                if (byInvite) Telemetry.TrackOnce(TelemetryEvent.InviteJoined, null, null, double.NaN, double.NaN);
                SurveyUi.OnRoomEntered();
                Telemetry.TrackNetwork(NetworkConnectionMonitor.Current);
                Telemetry.TrackMicState(session.MicMuted,
                    AppSetting.Instance.sessionSetting.isSendVoice,
                    "room_enter");
                Telemetry.UploadSoon();
                App.MainWindow?.NavigateTo(typeof(LSSS_Room));
            });
        }

        void OnDisconnected()
        {
            // A disconnect only clears the connection overlay; no dialog or navigation happens
            // here.
            dispatcherQueue.TryEnqueue(HideConnectionProgress);
        }
    }
}

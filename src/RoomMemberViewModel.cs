/*
 * Holds the bindable state behind one room member's card, either the local user's own card
 * (IsSelf) or a peer's card. A user action on the card passes through BeginUserEdit into the
 * stored channel-strip settings and is committed through ChannelStripSettings. Restore paths read
 * those settings back into the bound properties. Peer volume and mute are also written straight
 * onto streams in the playback and broadcast mixers. Room code pushes network, sync, badge and
 * meter state in through the Set and Update methods, which return early on unchanged input and
 * raise only the affected property names. Static dictionaries keyed by member name track one open
 * channel-strip, statistics or sync-correction window per name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics;

namespace PribeZa
{
    /// <summary>
    /// Most numeric setters treat a difference of 0.0001 or less as unchanged, and the notifying
    /// setters raise PropertyChanged only on a real change. This keeps meter or fader updates that
    /// repeat the same value from causing binding work.
    /// </summary>
    public class RoomMemberViewModel : INotifyPropertyChanged
    {
        private const double SyncCorrectionBelowScale = 0.8;

        /// <summary>
        /// These two layout flags change only through SetCardLayout. Any property that reads them
        /// must be listed in CardLayoutProperties, or its binding is not told when the layout
        /// changes.
        /// </summary>
        private bool denseCard = false;
        private bool twoRowCard = false;

        private ImageSource? avatarSource;
        private Brush? avatarBackground;

        public ImageSource? AvatarSource
        {
            get => avatarSource;
            private set => SetField(ref avatarSource, value);
        }

        public Brush? AvatarBackground
        {
            get => avatarBackground;
            private set => SetField(ref avatarBackground, value);
        }

        /// <summary>
        /// Plain auto-property with no change notification. When it is true, stream creation,
        /// settings restore, stored-strip edits and the channel-strip window are all skipped.
        /// </summary>
        public bool IsDummy { get; set; }

        /// <summary>
        /// Set without change notification. Most handlers below branch on it: the self card
        /// forwards its actions to the room page, while peer cards edit their own strip and mixer
        /// streams.
        /// </summary>
        public bool IsSelf { get; set; } = false;

        /// <summary>
        /// 参加者カードの名前の見た目を決める共通の部品。見た目は <see cref="MemberNameLook"/> の
        /// <see cref="MemberNameLook.Shared"/> に集約してある。
        /// </summary>
        public MemberNameLook NameLook => MemberNameLook.Shared;

        /// <summary>自分にだけ出す目印の出し分け。</summary>
        public Visibility SelfOnlyVisibility => IsSelf ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Complement of SelfOnlyVisibility, so exactly one of the two markers is visible for any
        /// card.
        /// </summary>
        public Visibility PeerOnlyVisibility => IsSelf ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// This getter and the next three read the global session settings on every get.
        /// RefreshMemberCardModes is the only place that raises their names, so it must be called
        /// after those settings change.
        /// </summary>
        public Visibility IndividualFxVisibility =>
            AppSetting.Instance.sessionSetting.memberIndividualFxEnabled ? Visibility.Visible : Visibility.Collapsed;

        public Visibility SingleVolumeVisibility =>
            AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume
                ? Visibility.Collapsed : Visibility.Visible;

        public Visibility SeparateVolumeVisibility =>
            AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume
                ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Aligns the volume panel to the top whenever either extra panel (individual effects, or
        /// separate monitor and broadcast volumes) is on, and centers it only when both are off.
        /// </summary>
        public VerticalAlignment VolumePanelVerticalAlignment =>
            AppSetting.Instance.sessionSetting.memberIndividualFxEnabled
                || AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume
                ? VerticalAlignment.Top
                : VerticalAlignment.Center;

        /// <summary>カードに適用している形式を入れ替え、形式に関わる表示へ変化を伝える。</summary>
        public void SetCardLayout(bool dense, bool twoRow)
        {
            // Returning early on an unchanged pair keeps repeated calls from raising the 30 layout
            // names again.
            if (denseCard == dense && twoRowCard == twoRow) return;
            denseCard = dense;
            twoRowCard = twoRow;
            // Raises every name in CardLayoutProperties, whether or not that particular value
            // differs between the old and new layout.
            foreach (string name in CardLayoutProperties) OnPropertyChanged(name);
        }

        /// <summary>
        /// Dense mode cuts the top and bottom padding from 4 to 1 and keeps the side padding.
        /// </summary>
        public Thickness CardPadding => denseCard ? new Thickness(6, 1, 4, 1) : new Thickness(6, 4, 4, 4);
        public double AvatarSize => denseCard ? 32 : 48;
        /// <summary>
        /// The avatar column is always the avatar size plus 4: 32 becomes 36 when dense, 48 becomes
        /// 52 otherwise.
        /// </summary>
        public GridLength AvatarColumnWidth => new GridLength(denseCard ? 36 : 52);
        /// <summary>
        /// In two-row mode the separate name column collapses to width 0, and NameColumnSpan of 3
        /// lets the name run across the row instead.
        /// </summary>
        public GridLength NameColumnWidth => new GridLength(twoRowCard ? 0 : 150);
        public int NameColumnSpan => twoRowCard ? 3 : 1;
        public int NameMaxLines => denseCard ? 1 : 2;
        public bool BadgesSingleRow => denseCard;
        public double MuteIconSize => denseCard ? 18 : 30;
        public double SelfMuteGlyphSize => denseCard ? 15 : 26;
        /// <summary>
        /// Two-row mode moves mute and gain down to row 1, into columns 0 and 1, and lets gain span
        /// 6 columns. The one-row layout keeps them in row 0, columns 2 and 3.
        /// </summary>
        public int MuteGridRow => twoRowCard ? 1 : 0;
        public int MuteGridColumn => twoRowCard ? 0 : 2;
        public int GainGridRow => twoRowCard ? 1 : 0;
        public int GainGridColumn => twoRowCard ? 1 : 3;
        public int GainGridColumnSpan => twoRowCard ? 6 : 1;
        public double CardMeterHeight => denseCard ? 6 : 13.5;
        public bool ShowFaderTicks => !denseCard;
        /// <summary>
        /// The comm bars appear only in the default layout, which is neither dense nor two-row.
        /// </summary>
        public Visibility CommBarsVisibility => !denseCard && !twoRowCard ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// NetFlowMargin and NetFlowHeight both key off this, so either compact mode gives the
        /// narrow 2-pixel margins and the 14-pixel height.
        /// </summary>
        public bool NetFlowCompact => denseCard || twoRowCard;
        public Thickness NetFlowMargin => NetFlowCompact ? new Thickness(2, 0, 2, 0) : new Thickness(15, 0, 40, 0);
        public double NetFlowHeight => NetFlowCompact ? 14 : 36;
        /// <summary>
        /// Dense gives 36. Otherwise the height is 46 while the sync-correction readout is visible
        /// and 52 when it is hidden. Because of that second input, the SyncCorrectionVisibility
        /// setter also raises this name.
        /// </summary>
        public double SyncButtonHeight => denseCard ? 36 : (syncCorrectionVisibility == Visibility.Visible ? 46 : 52);
        public Orientation SyncStackOrientation => denseCard ? Orientation.Horizontal : Orientation.Vertical;
        public double SyncStackSpacing => denseCard ? 3 : 1;
        public Orientation SyncCorrectionOrientation => denseCard ? Orientation.Vertical : Orientation.Horizontal;
        /// <summary>
        /// NaN leaves the width unset, so outside dense mode the layout sizes the correction
        /// readout itself.
        /// </summary>
        public double SyncCorrectionWidth => denseCard ? 28 : double.NaN;
        public double SyncCorrectionLabelFontSize => denseCard ? 9 : 7.2;
        public double SyncCorrectionValueFontSize => denseCard ? 12 : 9.6;
        public double SyncCorrectionLabelLineHeight => denseCard ? 11 : 12;
        public double SyncCorrectionValueLineHeight => denseCard ? 15 : 12;
        public Thickness SyncCorrectionUnitMargin => denseCard ? new Thickness(0) : new Thickness(0, 0, 2, 0);

        /// <summary>
        /// Raises the four names that read the session settings directly; call it after those
        /// settings change.
        /// </summary>
        public void RefreshMemberCardModes()
        {
            OnPropertyChanged(nameof(IndividualFxVisibility));
            OnPropertyChanged(nameof(SingleVolumeVisibility));
            OnPropertyChanged(nameof(SeparateVolumeVisibility));
            OnPropertyChanged(nameof(VolumePanelVerticalAlignment));
        }

        /// <summary>
        /// Every property above that reads denseCard or twoRowCard must appear here, because
        /// SetCardLayout raises exactly these names.
        /// </summary>
        private static readonly string[] CardLayoutProperties = new[] {
            nameof(CardPadding),
            nameof(AvatarSize), nameof(AvatarColumnWidth),
            nameof(NameColumnWidth), nameof(NameColumnSpan), nameof(NameMaxLines),
            nameof(BadgesSingleRow),
            nameof(MuteIconSize), nameof(SelfMuteGlyphSize), nameof(MuteGridRow), nameof(MuteGridColumn),
            nameof(GainGridRow), nameof(GainGridColumn), nameof(GainGridColumnSpan),
            nameof(CardMeterHeight), nameof(ShowFaderTicks),
            nameof(CommBarsVisibility),
            nameof(SyncButtonHeight),
            nameof(NetFlowCompact),
            nameof(NetFlowMargin),
            nameof(NetFlowHeight),
            nameof(SyncStackOrientation),
            nameof(SyncStackSpacing),
            nameof(SyncCorrectionOrientation),
            nameof(SyncCorrectionWidth),
            nameof(SyncCorrectionLabelFontSize),
            nameof(SyncCorrectionValueFontSize),
            nameof(SyncCorrectionLabelLineHeight),
            nameof(SyncCorrectionValueLineHeight),
            nameof(SyncCorrectionUnitMargin),
        };

        /// <summary>
        /// The two speaker bitmaps are static, so every card shares them. MuteIcon just returns one
        /// of them by reference.
        /// </summary>
        private static readonly BitmapImage SpeakerOnIcon = new(new Uri("ms-appx:///Resource/Icons/icon_speaker_on.png"));
        private static readonly BitmapImage SpeakerOffIcon = new(new Uri("ms-appx:///Resource/Icons/icon_speaker_off.png"));

        /// <summary>
        /// Static registries shared by every card, keyed by member name. Lookups and edits happen
        /// under a lock on the dictionary itself, and each window's Closed hook removes its own
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, ChannelStripWindow> openChannelStripWindows = new();
        private static readonly Dictionary<string, LSSS_Stastics> openStasticsWindows = new();
        private static readonly Dictionary<string, SyncCorrectionWindow> openSyncCorrectionWindows = new();

        private string selfMonitorGlyph = "\uE7F6";
        public string SelfMonitorGlyph
        {
            get => selfMonitorGlyph;
            set => SetField(ref selfMonitorGlyph, value);
        }

        /// <summary>
        /// Looked up again on every access. It is null when there is no main window or when the
        /// current page is not an LSSS_Room, and then every Room?. call becomes a no-op.
        /// </summary>
        private static LSSS_Room? Room => (App.MainWindow?.CurrentPage as LSSS_Room);

        private string name = "";
        /// <summary>
        /// The name is the key for mixer streams, stored strip settings, native peer lookups and
        /// the window registries. Changing it makes later lookups use the new key.
        /// </summary>
        public string Name
        {
            get => name;
            set => SetField(ref name, value);
        }

        public string UserId { get; set; } = "";
        public string FigureUrl { get; set; } = "";
        private string avatarUrl = "";
        /// <summary>
        /// Returns whatever URL was last passed to SetAvatar, even if the preset fallback has since
        /// replaced the image.
        /// </summary>
        public string IconUrl => avatarUrl;

        /// <summary>ユーザーの画像 URL を画面の画像へ反映する。画像 URL が変わらなければ何もしない。</summary>
        public void SetAvatar(string url)
        {
            // Skips only when the URL matches and an image already exists. The first call
            // therefore always builds, even with an empty URL, because AvatarSource starts as
            // null.
            if (avatarUrl == url && AvatarSource is not null) return;
            avatarUrl = url;
            // The background is picked from the URL and user id before the image is built. The
            // callback handed to Build swaps both for the user's preset image and background, at
            // whatever point Build invokes it.
            AvatarBackground = CloudAvatar.BackgroundFor(url, UserId);
            AvatarSource = CloudAvatar.Build(url, UserId,
                () =>
                {
                    AvatarSource = CloudAvatar.Preset(UserId);
                    AvatarBackground = CloudAvatar.PresetBackground(UserId);
                });
        }

        /// <summary>
        /// Lazy iterator: nothing runs until it is enumerated. Each step gets the member's stream
        /// from the playback mixer, then the broadcast mixer, skipping a null mixer. A missing
        /// stream is created with that mixer's channel count. Dummy or unnamed cards yield nothing.
        /// </summary>
        private IEnumerable<AudioStream> GetOrCreatePlaybackStreams()
        {
            if (IsDummy) yield break;
            if (string.IsNullOrEmpty(name)) yield break;
            SessionManager session = SessionManager.Instance;
            foreach (AudioMixer mixer in new[] { session.PlaybackAudioMixer, session.BroadcastMixer })
            {
                if (mixer is null) continue;
                yield return mixer.GetStream(name) ?? mixer.AddStream(name, mixer.Channels);
            }
        }

        private bool isMuted = false;
        public bool IsMuted
        {
            get => isMuted;
            set
            {
                // The flag and its three bound names update before any audio work, so the card
                // reflects the new state even when no stream exists.
                if (isMuted != value)
                {
                    isMuted = value;
                    OnPropertyChanged(nameof(IsMuted));
                    OnPropertyChanged(nameof(MuteIcon));
                    OnPropertyChanged(nameof(IsUnmuted));

                    // 他人のミュートは playback・broadcast の両 mixer のストリームにまとめて掛ける。
                    if (!this.IsSelf)
                    {
                        // Enumerating here also creates any missing stream, so a mute set before
                        // the first volume change still lands on both mixers.
                        foreach (AudioStream pStream in GetOrCreatePlaybackStreams())
                        {
                            pStream.IsMuted = value;
                        }
                        // The native peer level is pushed with the current volume together with
                        // the new mute flag, which keeps the two in one update.
                        AsioManager.TryPushNativePeerLevel(Name, (float)volume, value);
                    }
                }
            }
        }

        public bool IsUnmuted => !isMuted;
        public BitmapImage MuteIcon => isMuted ? SpeakerOffIcon : SpeakerOnIcon;

        /// <summary>
        /// True only inside RestoreChannelStripSettings. While it is set, BeginUserEdit returns
        /// null, so any edit handler reached during a restore leaves the stored strip alone.
        /// </summary>
        private bool isRestoringSettings;

        private double volume = 1.0;
        public double Volume
        {
            get => volume;
            set
            {
                // With the 0.0001 tolerance, writing 0.50005 over a stored 0.5 does nothing at
                // all, including no mixer write.
                if (Math.Abs(volume - value) > 0.0001)
                {
                    volume = value;
                    OnPropertyChanged(nameof(Volume));
                    // While BGM is linked, BgmVolume reads this same field, so its binding must
                    // hear about the change too.
                    if (bgmVolumeLinked)
                    {
                        OnPropertyChanged(nameof(BgmVolume));
                    }

                    // The self card touches no mixer stream and makes no native push here. It only
                    // mirrors the shown broadcast value when monitor and broadcast volumes are not
                    // separated.
                    if (this.IsSelf)
                    {
                        if (!AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume)
                        {
                            // The backing field is written directly rather than through
                            // BroadcastVolume, so that setter's own mixer write does not run.
                            broadcastVolume = value;
                            OnPropertyChanged(nameof(BroadcastVolume));
                        }
                        return;
                    }

                    // Peer path: find the member's playback stream, creating one with the mixer's
                    // channel count if it is missing.
                    SessionManager session = SessionManager.Instance;
                    AudioStream? pStream = session.PlaybackAudioMixer?.GetStream(name);
                    pStream ??= session.PlaybackAudioMixer?.AddStream(name, session.PlaybackAudioMixer.Channels);

                    if (pStream is not null)
                        pStream.Volume = (float)value;

                    // 分離が OFF の間は、声のボリュームと配信ボリュームを同じ値で動かす。
                    if (!AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume)
                    {
                        // With separation off, the broadcast stream gets the same gain. The field
                        // is set directly afterwards, so the BroadcastVolume setter is not
                        // re-entered.
                        AudioStream? bStream = session.BroadcastMixer?.GetStream(name);
                        bStream ??= session.BroadcastMixer?.AddStream(name, session.BroadcastMixer.Channels);
                        if (bStream is not null)
                            bStream.Volume = (float)value;
                        // 分けない間はここが配信ボリュームの書き込み口なので、表示の値も声と同じに揃える。
                        broadcastVolume = value;
                        OnPropertyChanged(nameof(BroadcastVolume));
                        // While BGM broadcast follows the voice, its getter returns
                        // broadcastVolume, so that name is raised as well.
                        if (BgmBroadcastFollowsVoice)
                        {
                            OnPropertyChanged(nameof(BgmBroadcastVolume));
                        }
                    }

                    // Runs only for peers, after both mixers are updated, and carries the current
                    // mute flag.
                    AsioManager.TryPushNativePeerLevel(Name, (float)value, isMuted);
                }
            }
        }

        private double broadcastVolume = 1.0;
        public double BroadcastVolume
        {
            get => broadcastVolume;
            set
            {
                // Same 0.0001 tolerance as Volume. After the notifications, the self card stops,
                // because its broadcast level is handled by the room page.
                if (Math.Abs(broadcastVolume - value) <= 0.0001) return;
                broadcastVolume = value;
                OnPropertyChanged(nameof(BroadcastVolume));
                if (BgmBroadcastFollowsVoice) OnPropertyChanged(nameof(BgmBroadcastVolume));
                if (IsSelf) return;
                AudioMixer? broadcastMixer = SessionManager.Instance.BroadcastMixer;
                AudioStream? broadcastStream = broadcastMixer?.GetStream(name);
                // Creates the member's broadcast stream if it is missing, using the broadcast
                // mixer's channel count. A null mixer leaves the stream null and skips the write.
                broadcastStream ??= broadcastMixer?.AddStream(name, broadcastMixer.Channels);
                if (broadcastStream is not null) broadcastStream.Volume = (float)value;
            }
        }

        private double pan;
        /// <summary>
        /// Display value only. OnPanChangedByUser and RefreshStripState are the places that tie it
        /// to the stored strip.
        /// </summary>
        public double Pan
        {
            get => pan;
            set
            {
                if (Math.Abs(pan - value) > 0.0001)
                {
                    pan = value;
                    OnPropertyChanged(nameof(Pan));
                }
            }
        }

        private double reverbSend;
        public double ReverbSend
        {
            get => reverbSend;
            set
            {
                if (Math.Abs(reverbSend - value) > 0.0001)
                {
                    reverbSend = value;
                    OnPropertyChanged(nameof(ReverbSend));
                }
            }
        }

        /// <summary>
        /// This instance initializer calls EqBadgeBrush, so the first card that is constructed
        /// creates the two shared brushes.
        /// </summary>
        private Brush eqBadgeForeground = EqBadgeBrush(false);

        /// <summary>
        /// Static brushes shared by every card. They are repainted in place, never replaced.
        /// </summary>
        private static SolidColorBrush? eqBadgeIdleBrush;
        private static SolidColorBrush? eqBadgeActiveBrush;

        /// <summary>
        /// EQ バッジの文字色。状態ごとに別のブラシを持ち、テーマが変わったら色を塗り直す。
        /// </summary>
        public static Brush EqBadgeBrush(bool active)
        {
            // Both brushes are created together and never set back to null, so the theme-change
            // subscription is added once.
            if (eqBadgeIdleBrush is null || eqBadgeActiveBrush is null)
            {
                eqBadgeIdleBrush = new SolidColorBrush();
                eqBadgeActiveBrush = new SolidColorBrush();
                // Painting before subscribing gives the brushes their colors at once, rather than
                // waiting for the first theme change.
                PaintEqBadgeBrushes();
                AppTheme.Changed += PaintEqBadgeBrushes;
            }
            // Returns one of the two shared instances. Switching state swaps the reference, which
            // SetField notices. A theme change only recolors the existing brushes, so bound cards
            // update with no property notification.
            return active ? eqBadgeActiveBrush : eqBadgeIdleBrush;
        }

        private static void PaintEqBadgeBrushes()
        {
            if (eqBadgeIdleBrush is null || eqBadgeActiveBrush is null) return;
            bool dark = AppTheme.IsDark;
            CopyBrush(eqBadgeIdleBrush, AppTheme.Brush("SoftAccentForegroundBrush", dark));
            // In a dark theme, idle and active use the same soft-accent brush. In a light theme,
            // the active state takes the primary accent text fill.
            CopyBrush(eqBadgeActiveBrush, dark ? AppTheme.Brush("SoftAccentForegroundBrush", dark) : AppTheme.Brush("AccentTextFillColorPrimaryBrush", dark));
        }

        internal static void CopyBrush(SolidColorBrush target, Brush source)
        {
            // A source that is not a SolidColorBrush leaves the target's color and opacity as they
            // were.
            if (source is not SolidColorBrush solid) return;
            target.Color = solid.Color;
            target.Opacity = solid.Opacity;
        }

        public Brush EqBadgeForeground
        {
            get => eqBadgeForeground;
            private set => SetField(ref eqBadgeForeground, value);
        }

        private AppSetting.SessionSetting.PeerChannelStrip? StripSetting
        {
            // The self card always maps to the single self-monitor strip. Peers are looked up by
            // name without being created, and an empty name gives null.
            get
            {
                if (IsSelf) return AppSetting.Instance.sessionSetting.selfMonitorChannelStrip;
                return string.IsNullOrEmpty(name) ? null : AppSetting.Instance.sessionSetting.GetPeerChannelStrip(name);
            }
        }

        public void RestoreChannelStripSettings()
        {
            if (IsDummy) return;
            // The self card may restore with an empty name, because its strip does not depend on
            // the name.
            if (!IsSelf && string.IsNullOrEmpty(name)) return;
            isRestoringSettings = true;
            try
            {
                if (IsSelf)
                {
                    AppSetting.SessionSetting session = AppSetting.Instance.sessionSetting;
                    // Stored values are clamped into 0 to MeterMath.MaxFaderLinear before they are
                    // assigned. A negative stored volume becomes 0, and one above the maximum
                    // becomes the maximum.
                    Volume = Math.Clamp((double)session.selfMonitorVolume, 0d, MeterMath.MaxFaderLinear);
                    BroadcastVolume = Math.Clamp((double)session.selfBroadcastVolume, 0d, MeterMath.MaxFaderLinear);
                    IsMuted = session.selfMonitorMuted;
                }
                else
                {
                    // A peer with no stored strip keeps its current volume, broadcast volume and
                    // mute.
                    AppSetting.SessionSetting.PeerChannelStrip? strip = StripSetting;
                    if (strip is not null)
                    {
                        Volume = Math.Clamp((double)strip.volume, 0d, MeterMath.MaxFaderLinear);
                        BroadcastVolume = Math.Clamp((double)strip.broadcastVolume, 0d, MeterMath.MaxFaderLinear);
                        IsMuted = strip.muted;
                    }
                }
                // Runs inside the try, so the pan, reverb and BGM refresh also happens with the
                // restore flag set.
                RefreshStripState();
            }
            finally
            {
                // The finally block clears the flag even when a setter throws, so later user edits
                // are not silently dropped.
                isRestoringSettings = false;
            }
            if (!IsSelf)
            {
                // Runs after the flag is cleared and only for peers, applying the stored strip to
                // that peer by name.
                ChannelStripSettings.ApplyToPeer(name);
            }
        }

        /// <summary>
        /// Copies the stored strip into pan, reverb, the EQ badge color and the BGM lanes. A
        /// missing strip gives pan 0, send 0, reverb off and the idle badge.
        /// </summary>
        public void RefreshStripState()
        {
            AppSetting.SessionSetting.PeerChannelStrip? strip = StripSetting;
            // Pan is clamped to -1 to 1 and the reverb send to 0 to 1. A stored pan of 1.7, for
            // example, shows as 1.
            Pan = strip is not null ? Math.Clamp((double)strip.pan, -1d, 1d) : 0d;
            ReverbSend = strip is not null ? Math.Clamp((double)strip.reverbSend, 0d, 1d) : 0d;
            ReverbEnabled = strip is not null && strip.reverbEnabled;
            EqBadgeForeground = EqBadgeBrush(strip is not null && strip.HasActiveEffect());
            RefreshBgmVolumeState();
        }

        private bool bgmVolumeLinked;
        private bool bgmSectionShown;
        private bool bgmSectionTest;
        private ConnectionInfo? bgmSectionConn;
        private double bgmVolume = 1.0;
        private double bgmBroadcastVolume = 1.0;
        /// <summary>
        /// Starts as true, which keeps the BGM broadcast lane editable until SetBgmVolumeSection
        /// decides otherwise.
        /// </summary>
        private bool bgmBroadcastSplit = true;

        /// <summary>
        /// The broadcast BGM lane follows the voice when BGM is linked, or when broadcast does not
        /// split BGM. For example, unlinked with split false still follows.
        /// </summary>
        private bool BgmBroadcastFollowsVoice => bgmVolumeLinked || !bgmBroadcastSplit;

        public bool IsBgmBroadcastEditable => !BgmBroadcastFollowsVoice;

        /// <summary>
        /// A tooltip appears only when the lane follows the voice purely because of the missing
        /// split. Linked, or unlinked with split, gives null.
        /// </summary>
        public string? BgmBroadcastLaneToolTip =>
            bgmVolumeLinked || bgmBroadcastSplit
                ? null
                : "配信では BGM を声と分けていないため、配信の BGM 音量は声の音量に従います";

        public Visibility BgmVolumeSectionVisibility => bgmSectionShown ? Visibility.Visible : Visibility.Collapsed;

        public bool BgmVolumeLinked => bgmVolumeLinked;

        public bool IsBgmVolumeEditable => !bgmVolumeLinked;

        public double BgmVolume
        {
            // While linked, the getter returns the voice volume, so the fader tracks Volume rather
            // than the stored BGM value.
            get => bgmVolumeLinked ? volume : bgmVolume;
            set
            {
                // Writes are ignored while linked, because the shown value then belongs to the
                // voice.
                if (bgmVolumeLinked || Math.Abs(bgmVolume - value) <= 0.0001) return;
                bgmVolume = value;
                OnPropertyChanged(nameof(BgmVolume));
                // With monitor and broadcast volumes not separated, the broadcast BGM value is
                // mirrored from the monitor BGM value.
                if (!AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume)
                {
                    bgmBroadcastVolume = value;
                    OnPropertyChanged(nameof(BgmBroadcastVolume));
                }
            }
        }

        public double BgmBroadcastVolume
        {
            // While following the voice, this shows the member's broadcast volume instead of its
            // own field.
            get => BgmBroadcastFollowsVoice ? broadcastVolume : bgmBroadcastVolume;
            set
            {
                // Ignored while following, since the lane then shows broadcastVolume.
                if (BgmBroadcastFollowsVoice || Math.Abs(bgmBroadcastVolume - value) <= 0.0001) return;
                bgmBroadcastVolume = value;
                OnPropertyChanged(nameof(BgmBroadcastVolume));
            }
        }

        /// <summary>
        /// Peer only. It takes the linked flag and both BGM volumes from
        /// ChannelStripSettings.ResolvePeerBgmVolume, using the stored strip and the separation
        /// setting, and applies them only when at least one differs.
        /// </summary>
        private void RefreshBgmVolumeState()
        {
            if (IsSelf) return;
            (bool linked, float bgm, float bgmBroadcast) = ChannelStripSettings.ResolvePeerBgmVolume(
                StripSetting, AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume);
            bool linkedChanged = linked != bgmVolumeLinked;
            bool bgmChanged = Math.Abs(bgmVolume - bgm) > 0.0001;
            bool bgmBroadcastChanged = Math.Abs(bgmBroadcastVolume - bgmBroadcast) > 0.0001;
            if (!linkedChanged && !bgmChanged && !bgmBroadcastChanged) return;
            bgmVolumeLinked = linked;
            bgmVolume = bgm;
            bgmBroadcastVolume = bgmBroadcast;
            // The editability and tooltip names depend only on the linked flag, so they are raised
            // only when it flips.
            if (linkedChanged)
            {
                OnPropertyChanged(nameof(BgmVolumeLinked));
                OnPropertyChanged(nameof(IsBgmVolumeEditable));
                OnPropertyChanged(nameof(IsBgmBroadcastEditable));
                OnPropertyChanged(nameof(BgmBroadcastLaneToolTip));
            }
            // Both BGM values are raised on any change, because a link flip changes which field
            // their getters read.
            OnPropertyChanged(nameof(BgmVolume));
            OnPropertyChanged(nameof(BgmBroadcastVolume));
        }

        /// <summary>
        /// Stores the connection and the test flag for UpdateBgmLevel, then works out the split
        /// flag and whether the section is shown.
        /// </summary>
        internal void SetBgmVolumeSection(ConnectionInfo? conn, bool shown, bool test)
        {
            bgmSectionConn = conn;
            bgmSectionTest = test;
            // This reads as (conn is not null && shown) ? conn.FollowBgmBroadcastSplit : (test ||
            // current). With no connection and test off, the split stays as it was. With test on,
            // it becomes true.
            bool split = conn is not null && shown ? conn.FollowBgmBroadcastSplit : test || bgmBroadcastSplit;
            if (split != bgmBroadcastSplit)
            {
                bgmBroadcastSplit = split;
                OnPropertyChanged(nameof(IsBgmBroadcastEditable));
                OnPropertyChanged(nameof(BgmBroadcastLaneToolTip));
                OnPropertyChanged(nameof(BgmBroadcastVolume));
            }
            // The self card never shows the peer BGM section, whatever the arguments say.
            bool sectionShown = !IsSelf && (shown || test);
            if (sectionShown == bgmSectionShown) return;
            bgmSectionShown = sectionShown;
            OnPropertyChanged(nameof(BgmVolumeSectionVisibility));
            // TailVisibility also reads bgmSectionShown, so it must be raised here.
            OnPropertyChanged(nameof(TailVisibility));
            if (!sectionShown)
            {
                // Hiding the section zeroes the BGM meters, so old levels do not appear when it is
                // shown again.
                ClearBgmLevels();
            }
        }

        internal bool IsBgmVolumeSectionShown => bgmSectionShown;

        internal bool IsBgmBroadcastSplit => bgmBroadcastSplit;

        /// <summary>
        /// Returns false when the input is ignored (self, or linked). Otherwise it clamps the
        /// value, sets the displayed volume, stores it, and returns true.
        /// </summary>
        internal bool SetBgmVolumeFromUser(double value)
        {
            if (IsSelf || bgmVolumeLinked) return false;
            value = Math.Clamp(value, 0d, MeterMath.MaxFaderLinear);
            BgmVolume = value;
            OnBgmVolumeChangedByUser(this, value);
            return true;
        }

        /// <summary>
        /// Same pattern for the broadcast BGM lane. It is refused while that lane follows the
        /// voice.
        /// </summary>
        internal bool SetBgmBroadcastVolumeFromUser(double value)
        {
            if (IsSelf || BgmBroadcastFollowsVoice) return false;
            value = Math.Clamp(value, 0d, MeterMath.MaxFaderLinear);
            BgmBroadcastVolume = value;
            OnBgmBroadcastVolumeChangedByUser(this, value);
            return true;
        }

        /// <summary>
        /// Writes the BGM monitor volume into the stored strip and marks BGM unlinked. Returns
        /// without storing while a restore is running, or for a dummy or unnamed card.
        /// </summary>
        public void OnBgmVolumeChangedByUser(object sender, double value)
        {
            if (IsSelf || bgmVolumeLinked) return;
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            if (strip is null) return;
            strip.bgmVolumeLinked = false;
            strip.bgmVolume = (float)Math.Clamp(value, 0d, MeterMath.MaxFaderLinear);
            // Without separation, the stored broadcast BGM value is mirrored, just as the
            // BgmVolume setter mirrors the shown one.
            if (!AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume)
            {
                strip.bgmBroadcastVolume = strip.bgmVolume;
            }
            CommitStripChange();
        }

        /// <summary>
        /// Stores only the broadcast BGM value and leaves the monitor BGM value as it was.
        /// </summary>
        public void OnBgmBroadcastVolumeChangedByUser(object sender, double value)
        {
            if (IsSelf || BgmBroadcastFollowsVoice) return;
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            if (strip is null) return;
            strip.bgmVolumeLinked = false;
            strip.bgmBroadcastVolume = (float)Math.Clamp(value, 0d, MeterMath.MaxFaderLinear);
            CommitStripChange();
        }

        public void OnBgmVolumeLinkedClick(object sender, RoutedEventArgs e)
        {
            // A ToggleButton's IsChecked decides the value, and null counts as false. Any other
            // sender flips the current linked state.
            bool linked = sender is ToggleButton toggle ? toggle.IsChecked.GetValueOrDefault() : !bgmVolumeLinked;
            SetBgmVolumeLinkedFromUser(linked);
        }

        internal void SetBgmVolumeLinkedFromUser(bool linked)
        {
            if (IsSelf) return;
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            // When there is no strip, nothing is stored. BgmVolumeLinked is raised again so the
            // toggle snaps back to the in-memory state.
            if (strip is null)
            {
                OnPropertyChanged(nameof(BgmVolumeLinked));
                return;
            }
            bool separate = AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume;
            // When unlinking, the BGM lanes are seeded from the current voice values so the faders
            // do not jump. With volume 0.7 and no separation, both BGM values become 0.7.
            if (!linked)
            {
                strip.bgmVolume = (float)Math.Clamp(volume, 0d, MeterMath.MaxFaderLinear);
                strip.bgmBroadcastVolume = separate
                    ? (float)Math.Clamp(broadcastVolume, 0d, MeterMath.MaxFaderLinear)
                    : strip.bgmVolume;
            }
            strip.bgmVolumeLinked = linked;
            // Reads the just-edited strip back through ResolvePeerBgmVolume, so the shown lanes
            // match what is stored.
            RefreshBgmVolumeState();
            // Raised even when the refresh saw no change, so a toggle that flipped on its own is
            // pushed back to the model's value.
            OnPropertyChanged(nameof(BgmVolumeLinked));
            CommitStripChange();
        }

        /// <summary>
        /// The BGM meter properties below are display-only with private setters. UpdateBgmLevel
        /// feeds them, and ClearBgmLevels zeroes them.
        /// </summary>
        private double bgmLevel;
        public double BgmLevel
        {
            get => bgmLevel;
            private set
            {
                if (Math.Abs(bgmLevel - value) <= 0.0001) return;
                bgmLevel = value;
                OnPropertyChanged(nameof(BgmLevel));
            }
        }

        private double bgmMeterLevelTop;
        public double BgmMeterLevelTop
        {
            get => bgmMeterLevelTop;
            private set
            {
                if (Math.Abs(bgmMeterLevelTop - value) <= 0.0001) return;
                bgmMeterLevelTop = value;
                OnPropertyChanged(nameof(BgmMeterLevelTop));
            }
        }

        private double bgmMeterLevelR;
        public double BgmMeterLevelR
        {
            get => bgmMeterLevelR;
            private set
            {
                if (Math.Abs(bgmMeterLevelR - value) <= 0.0001) return;
                bgmMeterLevelR = value;
                OnPropertyChanged(nameof(BgmMeterLevelR));
            }
        }

        private bool isBgmStereoLevel;
        public bool IsBgmStereoLevel
        {
            get => isBgmStereoLevel;
            private set => SetField(ref isBgmStereoLevel, value);
        }

        private double bgmBroadcastLevel;
        public double BgmBroadcastLevel
        {
            get => bgmBroadcastLevel;
            private set
            {
                if (Math.Abs(bgmBroadcastLevel - value) <= 0.0001) return;
                bgmBroadcastLevel = value;
                OnPropertyChanged(nameof(BgmBroadcastLevel));
            }
        }

        private void ClearBgmLevels()
        {
            BgmLevel = 0;
            BgmMeterLevelTop = 0;
            BgmMeterLevelR = 0;
            BgmBroadcastLevel = 0;
        }

        /// <summary>
        /// Does nothing while the section is hidden. Levels come from the connection when it
        /// reports its BGM section as shown, or else from fixed test values in test mode; otherwise
        /// all four are 0.
        /// </summary>
        private void UpdateBgmLevel(SessionManager session)
        {
            if (!bgmSectionShown) return;
            float meterL = 0f;
            float meterR = 0f;
            float broadcastL = 0f;
            float broadcastR = 0f;
            ConnectionInfo? conn = bgmSectionConn;
            if (conn is not null && conn.FollowBgmSectionShown)
            {
                meterL = conn.FollowBgmMeterL;
                meterR = conn.FollowBgmMeterR;
                broadcastL = conn.FollowBgmBroadcastMeterL;
                broadcastR = conn.FollowBgmBroadcastMeterR;
            }
            else if (bgmSectionTest)
            {
                meterL = 0.5f;
                meterR = 0.35f;
                broadcastL = 0.4f;
                broadcastR = 0.4f;
            }
            // The ratio is clamped by the policy. The gain is BgmVolume, which means the voice
            // volume while BGM is linked.
            float ratio = BgmFollowSeparatePolicy.ClampRatio(AppSetting.Instance.bgmFollowSetting.bgmRatio);
            float gain = (float)BgmVolume;
            float left = BgmFollowSeparatePolicy.BgmMeter(meterL, gain, ratio);
            float right = BgmFollowSeparatePolicy.BgmMeter(meterR, gain, ratio);
            // The combined level is the louder channel. For example, 0.5 left and 0.35 right after
            // BgmMeter gives the left value.
            BgmLevel = Math.Max(left, right);
            // A null playback mixer counts as 1 channel, so the meter stays mono: the top bar
            // shows the combined level and the right bar shows 0.
            bool stereo = (session.PlaybackAudioMixer?.Channels ?? 1) >= 2;
            IsBgmStereoLevel = stereo;
            BgmMeterLevelTop = stereo ? left : BgmLevel;
            BgmMeterLevelR = stereo ? right : 0f;
            // && binds tighter than ||. Test mode always shows a broadcast level; otherwise a
            // native broadcast mixer must be running and the member must be unmuted.
            bool broadcasting = bgmSectionTest
                || AudioEngine.Instance.UsingNativeBroadcastMixer && AudioEngine.Instance.IsBroadcastRunning && !IsMuted;
            // A NaN channel counts as 0. The louder broadcast channel is scaled by the BGM
            // broadcast volume and the same ratio.
            BgmBroadcastLevel = broadcasting
                ? BgmFollowSeparatePolicy.BgmMeter(
                    Math.Max(float.IsNaN(broadcastL) ? 0f : broadcastL, float.IsNaN(broadcastR) ? 0f : broadcastR),
                    (float)BgmBroadcastVolume, ratio)
                : 0f;
        }

        /// <summary>
        /// The single gate for writes to stored strips. It gives null during a restore, for a dummy
        /// card, or for an unnamed peer, and callers then return without committing.
        /// </summary>
        private AppSetting.SessionSetting.PeerChannelStrip? BeginUserEdit()
        {
            if (isRestoringSettings || IsDummy) return null;
            if (IsSelf) return AppSetting.Instance.sessionSetting.selfMonitorChannelStrip;
            if (string.IsNullOrEmpty(name)) return null;
            // Peers get their strip created on first edit, so a first fader move stores a new
            // entry.
            return AppSetting.Instance.sessionSetting.GetOrCreatePeerChannelStrip(name);
        }

        private void CommitStripChange()
        {
            // The self strip and peer strips are committed through separate ChannelStripSettings
            // entry points, and the peer one is keyed by name.
            if (IsSelf)
            {
                ChannelStripSettings.CommitSelfChange();
                return;
            }
            ChannelStripSettings.CommitPeerChange(name);
        }

        /// <summary>
        /// The self card forwards to the room page. For a peer, only the stored strip changes; the
        /// Volume property is not set by this method.
        /// </summary>
        public void OnVolumeChangedByUser(object sender, double value)
        {
            if (IsSelf)
            {
                Room?.ApplySelfMonitorVolumeFromCard(value);
                return;
            }
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            if (strip is null) return;
            strip.volume = (float)Math.Clamp(value, 0d, MeterMath.MaxFaderLinear);
            // Without separation, the broadcast volume is stored as the same value and marked as
            // initialized.
            if (!AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume)
            {
                strip.broadcastVolume = strip.volume;
                strip.broadcastVolumeInitialized = true;
            }
            CommitStripChange();
        }

        public void OnBroadcastVolumeChangedByUser(object sender, double value)
        {
            if (IsSelf)
            {
                Room?.ApplySelfBroadcastVolumeFromCard(value);
                return;
            }
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            if (strip is null) return;
            // Storing a broadcast value always marks it initialized, whether or not volumes are
            // separated.
            strip.broadcastVolume = (float)Math.Clamp(value, 0d, MeterMath.MaxFaderLinear);
            strip.broadcastVolumeInitialized = true;
            CommitStripChange();
        }

        /// <summary>
        /// Clamps, then sets Volume first so mixer streams follow at once, and only then stores the
        /// value. The self card forwards to the room page after Volume is set.
        /// </summary>
        internal void SetVolumeFromWorld(double value)
        {
            value = Math.Clamp(value, 0d, MeterMath.MaxFaderLinear);
            Volume = value;
            if (IsSelf)
            {
                Room?.ApplySelfMonitorVolumeFromCard(value);
                return;
            }
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            if (strip is null) return;
            strip.volume = (float)value;
            if (!AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume)
            {
                strip.broadcastVolume = strip.volume;
                strip.broadcastVolumeInitialized = true;
            }
            CommitStripChange();
        }

        /// <summary>
        /// Self forwards to the room page. For a peer, the mute flips in memory and on the mixers
        /// first, so when no strip can be had the change still applies but is not stored.
        /// </summary>
        internal void ToggleMuteFromWorld()
        {
            if (IsSelf)
            {
                Room?.ToggleSelfMonitorMuteFromCard();
                return;
            }
            IsMuted = !IsMuted;
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            if (strip is null) return;
            strip.muted = IsMuted;
            CommitStripChange();
        }

        public void OnMuteToggled(object sender, RoutedEventArgs e)
        {
            // A ToggleButton gives its IsChecked, with null counting as false, and a menu toggle
            // gives its IsChecked. For any other sender, the self card asks for the opposite of
            // its current mute, while a peer card asks for its current state again.
            bool muted = sender switch
            {
                ToggleButton toggle => toggle.IsChecked.GetValueOrDefault(),
                ToggleMenuFlyoutItem item => item.IsChecked,
                _ => IsSelf ? !IsMuted : IsMuted,
            };
            SetMutedFromUser(muted);
        }

        /// <summary>
        /// Self forwards to the room page. For a peer, unlike ToggleMuteFromWorld, nothing changes
        /// at all when BeginUserEdit returns null.
        /// </summary>
        public void SetMutedFromUser(bool muted)
        {
            if (IsSelf)
            {
                Room?.SetSelfOutputMutedFromCard(muted);
                return;
            }
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            if (strip is null) return;
            if (IsMuted != muted)
            {
                IsMuted = muted;
            }
            strip.muted = muted;
            CommitStripChange();
        }

        /// <summary>
        /// There is no self branch, so the self card edits the self-monitor strip through
        /// BeginUserEdit.
        /// </summary>
        public void OnPanChangedByUser(object sender, double value)
        {
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            if (strip is null) return;
            strip.pan = (float)Math.Clamp(value, -1d, 1d);
            // The clamped value goes into the backing field directly, so no Pan change
            // notification is raised.
            pan = strip.pan;
            CommitStripChange();
        }

        private bool reverbEnabled;
        public bool ReverbEnabled
        {
            get => reverbEnabled;
            set
            {
                if (reverbEnabled != value)
                {
                    reverbEnabled = value;
                    OnPropertyChanged(nameof(ReverbEnabled));
                }
            }
        }

        public void OnReverbEnabledChangedByUser(object sender, bool value)
        {
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            if (strip is null) return;
            strip.reverbEnabled = value;
            ReverbEnabled = value;
            if (sender is FrameworkElement element)
            {
                // Width is taken only when the sender is a SendBar whose parent is a
                // FrameworkElement. In any other case it is 0, and the current compact state is
                // kept.
                double width = (sender as SendBar)?.Parent is FrameworkElement parent ? parent.ActualWidth : 0d;
                bool compact = width > 0 ? LSSS_Room.ResolvePanHidden(width, value) : compactCard;
                QueueCompactCard(compact, element);
            }
            CommitStripChange();
        }

        public void OnReverbSendChangedByUser(object sender, double value)
        {
            AppSetting.SessionSetting.PeerChannelStrip? strip = BeginUserEdit();
            if (strip is null) return;
            strip.reverbSend = (float)Math.Clamp(value, 0d, 1d);
            // Same as pan: the field is updated without a ReverbSend notification.
            reverbSend = strip.reverbSend;
            CommitStripChange();
        }

        public void OnChannelStripClick(object sender, RoutedEventArgs e)
        {
            // A position captured when the member menu opened wins over the live cursor. Clearing
            // it means a later click without the menu uses the cursor instead.
            PointInt32? openPosition = memberMenuOpenPosition ?? GetCursorScreenPosition();
            memberMenuOpenPosition = null;
            if (IsSelf)
            {
                Room?.OpenSelfMonitorChannelStrip();
                return;
            }
            // Dummy and unnamed peers get no window.
            if (IsDummy || string.IsNullOrEmpty(name)) return;
            lock (openChannelStripWindows)
            {
                if (openChannelStripWindows.TryGetValue(name, out ChannelStripWindow? existing))
                {
                    // Moving and activating an existing window that throws is taken to mean that
                    // window is unusable. Its entry is dropped, and a new window is made below.
                    try
                    {
                        existing.MoveTo(openPosition);
                        existing.Activate();
                        return;
                    }
                    catch
                    {
                        openChannelStripWindows.Remove(name);
                    }
                }
                var window = new ChannelStripWindow(name, openPosition, ChannelStripWindow.StripTarget.Peer);
                openChannelStripWindows[name] = window;
                // The handler captures the member name as it was at creation time and removes that
                // entry when the window closes.
                WindowEventHooks.AddClosed(window, new TypedEventHandler<object, WindowEventArgs>((_, _) =>
                {
                    lock (openChannelStripWindows)
                    {
                        openChannelStripWindows.Remove(name);
                    }
                }));
                window.Activate();
            }
        }

        private string latencyLineText = "";
        public string LatencyLineText
        {
            get => latencyLineText;
            set => SetField(ref latencyLineText, value);
        }

        /// <summary>
        /// Per-member transmit and receive series, filled one second at a time by PushFlow.
        /// </summary>
        public NetFlowSeries FlowTx { get; } = new NetFlowSeries();
        public NetFlowSeries FlowRx { get; } = new NetFlowSeries();

        public bool FlowOutage { get; private set; }

        /// <summary>
        /// Pushes one second into each series. FlowOutage is replaced without a change
        /// notification.
        /// </summary>
        public void PushFlow(in NetFlowPipe.Second tx, in NetFlowPipe.Second rx, bool outage)
        {
            FlowTx.Push(in tx);
            FlowRx.Push(in rx);
            FlowOutage = outage;
        }

        private string txBufferMsText = "-";
        public string TxBufferMsText
        {
            get => txBufferMsText;
            set => SetField(ref txBufferMsText, value);
        }

        private string txNetworkMsText = "";
        public string TxNetworkMsText
        {
            get => txNetworkMsText;
            set => SetField(ref txNetworkMsText, value);
        }

        private string rxBufferMsText = "-";
        public string RxBufferMsText
        {
            get => rxBufferMsText;
            set => SetField(ref rxBufferMsText, value);
        }

        /// <summary>
        /// commsBaseText holds the network-status text, and commsStateText holds what is shown,
        /// which link text overrides.
        /// </summary>
        private string commsStateText = "計測待ち";
        private string commsBaseText = "計測待ち";
        public string CommsStateText
        {
            get => commsStateText;
            set => SetField(ref commsStateText, value);
        }

        internal long LinkEvalVersion = -1L;
        internal long LinkEvalSecond = -1L;

        /// <summary>
        /// A non-null linkText from SetLinkState overrides the network status for text, tone, head
        /// line and note.
        /// </summary>
        private string? linkText;
        private LinkTone linkTone;
        private string? commsStateToolTip;
        private MemberNetStatusPolicy.Tone shownCommsTone;
        private MemberNetStatusPolicy.Status netStatus;
        private bool netStatusSet;
        private string netTipBaseHead = "";
        private string netTipBaseNote = "";

        public string? CommsStateToolTip
        {
            get => commsStateToolTip;
            private set => SetField(ref commsStateToolTip, value);
        }

        public Brush CommsStateForeground => EffectiveCommsTone switch
        {
            MemberNetStatusPolicy.Tone.Danger => ThemeBrushes.Danger,
            MemberNetStatusPolicy.Tone.Warning => ThemeBrushes.Warning,
            MemberNetStatusPolicy.Tone.Caution => ThemeBrushes.Caution,
            _ => ThemeBrushes.TextSecondary,
        };

        /// <summary>
        /// With link text present, the link tone maps to Warning, Danger or Normal. Without it, the
        /// network status's own tone is used.
        /// </summary>
        private MemberNetStatusPolicy.Tone EffectiveCommsTone =>
            linkText is not null
                ? linkTone switch
                {
                    LinkTone.Warning => MemberNetStatusPolicy.Tone.Warning,
                    LinkTone.Danger => MemberNetStatusPolicy.Tone.Danger,
                    _ => MemberNetStatusPolicy.Tone.Normal,
                }
                : netStatus.Tone;

        /// <summary>
        /// Recomputes the texts and detail lines from a new status, then refreshes what is shown.
        /// </summary>
        public void SetNetStatus(in MemberNetStatusPolicy.Status status)
        {
            // netStatusSet lets the first call apply even when the status equals the default value
            // of the field.
            if (netStatusSet && status == netStatus) return;
            netStatusSet = true;
            netStatus = status;
            commsBaseText = MemberNetStatusPolicy.ChooseText(in status, 120d);
            netTipBaseHead = MemberNetStatusPolicy.HeadText(in status);
            netTipBaseNote = MemberNetStatusPolicy.HeadNote(in status);
            string txDetail = MemberNetStatusPolicy.DirectionDetail(in status, true);
            string rxDetail = MemberNetStatusPolicy.DirectionDetail(in status, false);
            NetTipTxText = txDetail;
            NetTipRxText = rxDetail;
            // Each direction's detail line is visible only when its text is not empty.
            NetTipTxVisibility = txDetail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            NetTipRxVisibility = rxDetail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            RefreshCommsState();
        }

        public void SetLinkState(in LinkCardState state)
        {
            // The change check runs before the fields are overwritten, comparing text, tone and
            // tooltip ordinally.
            bool changed = !string.Equals(linkText, state.Text, StringComparison.Ordinal)
                           || linkTone != state.Tone
                           || !string.Equals(commsStateToolTip, state.ToolTip, StringComparison.Ordinal);
            linkText = state.Text;
            linkTone = state.Tone;
            // The tooltip is assigned on every call, and SetField raises it only when it differs.
            CommsStateToolTip = state.ToolTip;
            if (changed)
            {
                RefreshCommsState();
            }
        }

        /// <summary>
        /// Combines link state and network status into the shown text, icons, head line and note.
        /// </summary>
        private void RefreshCommsState()
        {
            bool hasLink = linkText is not null;
            CommsStateText = linkText ?? commsBaseText;
            // Transmit and receive icons appear only when no link text is shown and the status
            // flags that direction.
            CommsTxIconVisibility = !hasLink && netStatus.Tx ? Visibility.Visible : Visibility.Collapsed;
            CommsRxIconVisibility = !hasLink && netStatus.Rx ? Visibility.Visible : Visibility.Collapsed;
            // The head line is a fixed prefix plus the link text when there is one. Otherwise it
            // is the status head text.
            NetTipHeadText = hasLink ? "状態：" + linkText : netTipBaseHead;
            string note = hasLink ? commsStateToolTip ?? "" : netTipBaseNote;
            NetTipHeadNote = note;
            NetTipHeadNoteVisibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            MemberNetStatusPolicy.Tone tone = EffectiveCommsTone;
            // The foreground is raised only when the effective tone changes. shownCommsTone starts
            // at the enum default.
            if (tone != shownCommsTone)
            {
                shownCommsTone = tone;
                OnPropertyChanged(nameof(CommsStateForeground));
            }
        }

        private Visibility commsTxIconVisibility = Visibility.Collapsed;
        public Visibility CommsTxIconVisibility
        {
            get => commsTxIconVisibility;
            private set => SetField(ref commsTxIconVisibility, value);
        }

        private Visibility commsRxIconVisibility = Visibility.Collapsed;
        public Visibility CommsRxIconVisibility
        {
            get => commsRxIconVisibility;
            private set => SetField(ref commsRxIconVisibility, value);
        }

        private string netTipHeadText = "状態：計測待ち";
        public string NetTipHeadText
        {
            get => netTipHeadText;
            private set => SetField(ref netTipHeadText, value);
        }

        private string netTipHeadNote = "";
        public string NetTipHeadNote
        {
            get => netTipHeadNote;
            private set => SetField(ref netTipHeadNote, value);
        }

        private Visibility netTipHeadNoteVisibility = Visibility.Collapsed;
        public Visibility NetTipHeadNoteVisibility
        {
            get => netTipHeadNoteVisibility;
            private set => SetField(ref netTipHeadNoteVisibility, value);
        }

        private string netTipTxText = "";
        public string NetTipTxText
        {
            get => netTipTxText;
            private set => SetField(ref netTipTxText, value);
        }

        private string netTipRxText = "";
        public string NetTipRxText
        {
            get => netTipRxText;
            private set => SetField(ref netTipRxText, value);
        }

        private Visibility netTipTxVisibility = Visibility.Collapsed;
        public Visibility NetTipTxVisibility
        {
            get => netTipTxVisibility;
            private set => SetField(ref netTipTxVisibility, value);
        }

        private Visibility netTipRxVisibility = Visibility.Collapsed;
        public Visibility NetTipRxVisibility
        {
            get => netTipRxVisibility;
            private set => SetField(ref netTipRxVisibility, value);
        }

        /// <summary>
        /// The last shown values start at int.MinValue, so the first SetNetTipLatency call formats
        /// all four lines.
        /// </summary>
        private int netTipTxLatencyMs = int.MinValue;
        private int netTipRxLatencyMs = int.MinValue;
        private int netTipPingMs = int.MinValue;
        private int netTipAudioRttMs = int.MinValue;

        /// <summary>
        /// The initial texts are built with -1, the same input a later call would pass for an
        /// unmeasured value.
        /// </summary>
        private string netTipTxLatencyText = MemberNetStatusPolicy.LatencyLine(true, -1);
        public string NetTipTxLatencyText
        {
            get => netTipTxLatencyText;
            private set => SetField(ref netTipTxLatencyText, value);
        }

        private string netTipRxLatencyText = MemberNetStatusPolicy.LatencyLine(false, -1);
        public string NetTipRxLatencyText
        {
            get => netTipRxLatencyText;
            private set => SetField(ref netTipRxLatencyText, value);
        }

        private string netTipRttText = MemberNetStatusPolicy.RttLine(-1);
        public string NetTipRttText
        {
            get => netTipRttText;
            private set => SetField(ref netTipRttText, value);
        }

        private string netTipAudioRttText = MemberNetStatusPolicy.AudioRttLine(-1);
        public string NetTipAudioRttText
        {
            get => netTipAudioRttText;
            private set => SetField(ref netTipAudioRttText, value);
        }

        /// <summary>
        /// Each of the four lines is reformatted only when its own value differs from the last one
        /// shown.
        /// </summary>
        public void SetNetTipLatency(int txMs, int rxMs, int audioRttMs, int pingMs)
        {
            if (txMs != netTipTxLatencyMs)
            {
                netTipTxLatencyMs = txMs;
                NetTipTxLatencyText = MemberNetStatusPolicy.LatencyLine(true, txMs);
            }
            if (rxMs != netTipRxLatencyMs)
            {
                netTipRxLatencyMs = rxMs;
                NetTipRxLatencyText = MemberNetStatusPolicy.LatencyLine(false, rxMs);
            }
            if (audioRttMs != netTipAudioRttMs)
            {
                netTipAudioRttMs = audioRttMs;
                NetTipAudioRttText = MemberNetStatusPolicy.AudioRttLine(audioRttMs);
            }
            if (pingMs != netTipPingMs)
            {
                netTipPingMs = pingMs;
                NetTipRttText = MemberNetStatusPolicy.RttLine(pingMs);
            }
        }

        private bool txRequestActive;
        private bool rxRequestActive;

        /// <summary>
        /// Visible while either direction has an active request.
        /// </summary>
        public Visibility NetTipRequestVisibility =>
            txRequestActive || rxRequestActive ? Visibility.Visible : Visibility.Collapsed;

        public void OnNetStatusPointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // Touch input is ignored, so the hover card opens only for mouse or pen.
            if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touch) return;
            if (sender is FrameworkElement element)
            {
                NetStatusHoverCard.Enter(element);
            }
        }

        public void OnNetStatusPointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                NetStatusHoverCard.Exit(element);
            }
        }

        public void OnNetTipAdjustClick(object sender, RoutedEventArgs e)
        {
            NetStatusHoverCard.HideOpen();
            // Uses the live cursor position, not one captured by the member menu.
            OpenSyncCorrectionWindow(GetCursorScreenPosition());
        }

        /// <summary>
        /// The transparent brush is a static shared instance. The other three are looked up through
        /// ThemeBrushes.Follow on every get.
        /// </summary>
        private static readonly Brush PeerBufferChipTransparent = new SolidColorBrush(Colors.Transparent);
        private static Brush PeerBufferChipBackground => ThemeBrushes.Follow("BadgeWarningBackgroundBrush");
        private static Brush PeerBufferChipForeground => ThemeBrushes.Follow("BadgeForegroundBrush");
        private static Brush PeerBufferDefaultForeground => ThemeBrushes.Follow("TextFillColorPrimaryBrush");

        /// <summary>
        /// An active request shows its value as a warning chip. Otherwise the value has a
        /// transparent background and primary text color.
        /// </summary>
        public Brush TxValueBackground => txRequestActive ? PeerBufferChipBackground : PeerBufferChipTransparent;
        public Brush TxValueForeground => txRequestActive ? PeerBufferChipForeground : PeerBufferDefaultForeground;
        public Brush RxValueBackground => rxRequestActive ? PeerBufferChipBackground : PeerBufferChipTransparent;
        public Brush RxValueForeground => rxRequestActive ? PeerBufferChipForeground : PeerBufferDefaultForeground;

        public void SetTxRequestActive(bool active)
        {
            if (txRequestActive == active) return;
            txRequestActive = active;
            OnPropertyChanged(nameof(TxValueBackground));
            OnPropertyChanged(nameof(TxValueForeground));
            OnPropertyChanged(nameof(NetTipRequestVisibility));
        }

        /// <summary>
        /// Besides the receive colors, the revert-request line also depends on rxRequestActive.
        /// </summary>
        public void SetRxRequestActive(bool active)
        {
            if (rxRequestActive == active) return;
            rxRequestActive = active;
            OnPropertyChanged(nameof(RxValueBackground));
            OnPropertyChanged(nameof(RxValueForeground));
            OnPropertyChanged(nameof(RevertRemoteRequestVisibility));
            OnPropertyChanged(nameof(NetTipRequestVisibility));
        }

        /// <summary>
        /// -1 in both fields means no remote request is shown.
        /// </summary>
        private int remoteRequestAppliedFrames = -1;
        private int remoteRequestOwnFrames = -1;

        private string revertRemoteRequestText = "";
        public string RevertRemoteRequestText
        {
            get => revertRemoteRequestText;
            set => SetField(ref revertRemoteRequestText, value);
        }

        public Visibility RevertRemoteRequestVisibility => rxRequestActive ? Visibility.Visible : Visibility.Collapsed;

        public void SetRemoteRequest(bool active, int appliedFrames, int ownFrames, int sampleRate)
        {
            if (!active)
            {
                // Clears only once. Later inactive calls find -1 and return.
                if (remoteRequestAppliedFrames == -1) return;
                remoteRequestAppliedFrames = -1;
                remoteRequestOwnFrames = -1;
                RevertRemoteRequestText = "";
                return;
            }
            // The text is rebuilt only when either frame count changes.
            if (appliedFrames == remoteRequestAppliedFrames && ownFrames == remoteRequestOwnFrames) return;
            remoteRequestAppliedFrames = appliedFrames;
            remoteRequestOwnFrames = ownFrames;
            // If FramesToMs gave 21.3 and 5.33, the text would end with "(21 ms → 5.3 ms)": F0 for
            // the applied value and F1 for the member's own, in the current culture.
            RevertRemoteRequestText =
                $"{name} の希望を元に戻す ({PeerBufferRequestPolicy.FramesToMs(appliedFrames, sampleRate):F0} ms → {PeerBufferRequestPolicy.FramesToMs(ownFrames, sampleRate):F1} ms)";
        }

        public void OnRevertRemoteRequestClick(object sender, RoutedEventArgs e)
        {
            Room?.RevertAcceptedPeerBufferRequest(name);
        }

        private string rxNetworkMsText = "";
        public string RxNetworkMsText
        {
            get => rxNetworkMsText;
            set => SetField(ref rxNetworkMsText, value);
        }

        /// <summary>
        /// compactCard is the applied state. pendingCompactCard and panLayoutUpdateQueued batch
        /// layout changes onto the dispatcher.
        /// </summary>
        private bool compactCard;
        private bool panLayoutUpdateQueued;
        private bool pendingCompactCard;

        public void OnReverbBarSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Expects a Grid holding a SendBar and reads that bar's reverb state.
            if (sender is not Grid grid) return;
            SendBar? bar = grid.Children.OfType<SendBar>().FirstOrDefault();
            if (bar is null) return;
            double width = grid.ActualWidth;
            // A width of 0 or less, as before layout, is ignored.
            if (width <= 0) return;
            bool compact = LSSS_Room.ResolvePanHidden(width, bar.ReverbEnabled);
            // Queues only when the resolved state differs from the applied one.
            if (compact != compactCard && sender is FrameworkElement element)
            {
                QueueCompactCard(compact, element);
            }
        }

        private void QueueCompactCard(bool compact, FrameworkElement source)
        {
            // The pending value is overwritten on every call, so the queued callback applies
            // whichever value came last.
            pendingCompactCard = compact;
            // Only one callback is queued at a time. Calls in between just update the pending
            // value.
            if (panLayoutUpdateQueued) return;
            panLayoutUpdateQueued = true;
            // Runs at low priority on the element's dispatcher queue.
            if (!source.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    panLayoutUpdateQueued = false;
                    SetCompactCard(pendingCompactCard);
                    // Raised even when SetCompactCard returned early, because the reverb column
                    // also depends on ReverbEnabled, which can change without a compact flip.
                    OnPropertyChanged(nameof(ReverbColumnWidth));
                }))
            {
                // A failed enqueue clears the flag so a later call can try again.
                panLayoutUpdateQueued = false;
            }
        }

        /// <summary>
        /// A change to the compact state collapses or restores the pan column and resizes the
        /// reverb column.
        /// </summary>
        public void SetCompactCard(bool compact)
        {
            if (compactCard == compact) return;
            compactCard = compact;
            OnPropertyChanged(nameof(PanVisibility));
            OnPropertyChanged(nameof(PanColumnWidth));
            OnPropertyChanged(nameof(ReverbColumnWidth));
        }

        public Visibility PanVisibility => compactCard ? Visibility.Collapsed : Visibility.Visible;

        public GridLength PanColumnWidth => compactCard ? new GridLength(0) : new GridLength(1, GridUnitType.Star);

        /// <summary>
        /// The reverb column sizes to its content only when reverb is off and the card is not
        /// compact. Otherwise it takes a star share.
        /// </summary>
        public GridLength ReverbColumnWidth =>
            !ReverbEnabled && !compactCard ? GridLength.Auto : new GridLength(1, GridUnitType.Star);

        private string micOffsetText = "";
        private int micOffsetMsShown = -1;
        public string MicOffsetText
        {
            get => micOffsetText;
            set => SetField(ref micOffsetText, value);
        }

        /// <summary>
        /// Reformats only for a new value. The text is always prefixed with "+".
        /// </summary>
        public void SetMicOffsetMs(int ms)
        {
            if (ms == micOffsetMsShown) return;
            micOffsetMsShown = ms;
            MicOffsetText = $"+{ms}ms";
        }

        private string rttBottomText = "⇄ –";
        private int rttShownMs = int.MinValue;
        public string RttBottomText
        {
            get => rttBottomText;
            private set => SetField(ref rttBottomText, value);
        }

        /// <summary>
        /// Example: 42 gives the arrow followed by "42" in invariant culture, and any negative
        /// value gives the arrow with a dash.
        /// </summary>
        public void SetRttAudio(int audioRttMs)
        {
            if (audioRttMs == rttShownMs) return;
            rttShownMs = audioRttMs;
            RttBottomText = audioRttMs >= 0 ? "⇄ " + audioRttMs.ToString(CultureInfo.InvariantCulture) : "⇄ –";
        }

        private bool isSynced;
        public bool IsSynced
        {
            get => isSynced;
            set => SetField(ref isSynced, value);
        }

        /// <summary>
        /// syncCorrectionMs starts at int.MinValue, so the first visible call always sets the text.
        /// syncCorrectionSamples starts at -1, meaning no breakdown is available.
        /// </summary>
        private int syncCorrectionMs = int.MinValue;
        private int syncCorrectionSamples = -1;
        private SyncCorrectionBreakdown syncCorrectionBreakdown;

        private string syncCorrectionText = "";
        public string SyncCorrectionText
        {
            get => syncCorrectionText;
            private set => SetField(ref syncCorrectionText, value);
        }

        private Visibility syncCorrectionVisibility = Visibility.Collapsed;
        public Visibility SyncCorrectionVisibility
        {
            get => syncCorrectionVisibility;
            private set
            {
                // SetField's result gates the extra notice, because the non-dense SyncButtonHeight
                // depends on this visibility.
                if (SetField(ref syncCorrectionVisibility, value))
                {
                    OnPropertyChanged(nameof(SyncButtonHeight));
                }
            }
        }

        /// <summary>
        /// Always the fixed unavailable text. The live breakdown comes from
        /// CurrentSyncCorrectionToolTip when the tooltip opens.
        /// </summary>
        public string SyncCorrectionToolTip => SyncCorrectionToolTipText.Unavailable(IsSelf);

        internal void SetSyncCorrection(bool visible, int delaySamples, in SyncCorrectionBreakdown breakdown)
        {
            SyncCorrectionVisibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // When hidden, the stored samples and breakdown keep their last values.
            if (!visible) return;
            syncCorrectionSamples = delaySamples;
            syncCorrectionBreakdown = breakdown;
            // Converts samples to whole milliseconds, rounding halves away from zero. At 48000 Hz,
            // 1000 samples give 20.83, shown as 21. A negative delay becomes -1.
            int ms = delaySamples < 0
                ? -1
                : (int)Math.Round(delaySamples * 1000d / AudioMixer.SampleRate, MidpointRounding.AwayFromZero);
            // The text changes only when the rounded milliseconds change. -1 shows a dash.
            if (ms == syncCorrectionMs) return;
            syncCorrectionMs = ms;
            SyncCorrectionText = ms < 0 ? "—" : ms.ToString(CultureInfo.InvariantCulture);
        }

        public void OnSyncCorrectionToolTipOpened(object sender, RoutedEventArgs e)
        {
            if (sender is not ToolTip toolTip) return;
            // The content is rebuilt each time the tooltip opens, so it reflects the latest
            // samples.
            toolTip.Content = CurrentSyncCorrectionToolTip();
        }

        internal string CurrentSyncCorrectionToolTip()
        {
            // With samples at 0 or more, the full breakdown is built at the mixer sample rate.
            // Otherwise the unavailable text is used.
            if (syncCorrectionSamples >= 0)
            {
                return SyncCorrectionToolTipText.Build(syncCorrectionSamples, in syncCorrectionBreakdown, AudioMixer.SampleRate);
            }
            return SyncCorrectionToolTipText.Unavailable(IsSelf);
        }

        private bool lpcBypassActive;
        /// <summary>
        /// The setter raises both this flag and the badge visibility that follows it.
        /// </summary>
        public bool LpcBypassActive
        {
            get => lpcBypassActive;
            set
            {
                if (lpcBypassActive != value)
                {
                    lpcBypassActive = value;
                    OnPropertyChanged(nameof(LpcBypassActive));
                    OnPropertyChanged(nameof(LpcBypassVisibility));
                }
            }
        }

        public Visibility LpcBypassVisibility => lpcBypassActive ? Visibility.Visible : Visibility.Collapsed;

        private bool isRoomOwner;
        /// <summary>
        /// The owner badge visibility follows this flag and is raised with it.
        /// </summary>
        public bool IsRoomOwner
        {
            get => isRoomOwner;
            set
            {
                if (isRoomOwner != value)
                {
                    isRoomOwner = value;
                    OnPropertyChanged(nameof(IsRoomOwner));
                    OnPropertyChanged(nameof(OwnerBadgeVisibility));
                }
            }
        }

        public Visibility OwnerBadgeVisibility => isRoomOwner ? Visibility.Visible : Visibility.Collapsed;

        private bool ipv6RouteActive;
        private bool relayActive;
        private string relayBadgeTooltip = "";
        private LanConnectionState lanConnectionState;

        public bool Ipv6RouteActive
        {
            get => ipv6RouteActive;
            set
            {
                if (ipv6RouteActive != value)
                {
                    ipv6RouteActive = value;
                    OnPropertyChanged(nameof(Ipv6RouteActive));
                    OnPropertyChanged(nameof(Ipv6BadgeVisibility));
                }
            }
        }

        /// <summary>
        /// The IPv6 badge shows only when that route is active, no LAN connection state is set, and
        /// no relay is in use. This is why the relay and LAN setters also raise it.
        /// </summary>
        public Visibility Ipv6BadgeVisibility =>
            !ipv6RouteActive || lanConnectionState != LanConnectionState.None || relayActive
                ? Visibility.Collapsed
                : Visibility.Visible;

        public void SetRelay(bool active, string tooltip)
        {
            // The tooltip name is raised on any change. Visibility is raised only when the active
            // flag itself flips.
            if (relayActive == active && relayBadgeTooltip == tooltip) return;
            bool activeChanged = relayActive != active;
            relayActive = active;
            relayBadgeTooltip = tooltip;
            OnPropertyChanged(nameof(RelayBadgeTooltip));
            if (!activeChanged) return;
            OnPropertyChanged(nameof(RelayBadgeVisibility));
            OnPropertyChanged(nameof(Ipv6BadgeVisibility));
        }

        public string RelayBadgeTooltip => relayBadgeTooltip;

        public Visibility RelayBadgeVisibility => relayActive ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The LAN text, tooltip and both badge variants are derived from this one state, and the
        /// IPv6 badge depends on it too.
        /// </summary>
        public void SetLanConnection(LanConnectionState state)
        {
            if (lanConnectionState == state) return;
            lanConnectionState = state;
            OnPropertyChanged(nameof(LanBadgeText));
            OnPropertyChanged(nameof(LanBadgeTooltip));
            OnPropertyChanged(nameof(LanBadgeNormalVisibility));
            OnPropertyChanged(nameof(LanBadgeWarnVisibility));
            OnPropertyChanged(nameof(Ipv6BadgeVisibility));
        }

        public string LanBadgeText => LanConnectionPolicy.BadgeText(lanConnectionState);

        public string LanBadgeTooltip => LanConnectionPolicy.BadgeTooltip(lanConnectionState);

        /// <summary>
        /// Connected shows the normal badge, Unconfirmed shows the warning badge, and any other
        /// state shows neither.
        /// </summary>
        public Visibility LanBadgeNormalVisibility =>
            lanConnectionState == LanConnectionState.Connected ? Visibility.Visible : Visibility.Collapsed;

        public Visibility LanBadgeWarnVisibility =>
            lanConnectionState == LanConnectionState.Unconfirmed ? Visibility.Visible : Visibility.Collapsed;

        private NetworkKind networkKind;
        private bool networkIsVirtual;
        private int wifiSignal = -1;

        public void SetNetwork(NetworkKind kind, int signalPercent, bool isVirtual = false)
        {
            // Any kind other than Wi-Fi has its signal forced to -1, so a stale percentage neither
            // shows nor counts as a change.
            if (kind != NetworkKind.Wifi)
            {
                signalPercent = -1;
            }
            // All three inputs are compared, so only a real change raises the four badge names.
            if (networkKind == kind && wifiSignal == signalPercent && networkIsVirtual == isVirtual) return;
            networkKind = kind;
            wifiSignal = signalPercent;
            networkIsVirtual = isVirtual;
            OnPropertyChanged(nameof(NetworkBadgeText));
            OnPropertyChanged(nameof(NetworkBadgeTooltip));
            OnPropertyChanged(nameof(NetworkBadgeNormalVisibility));
            OnPropertyChanged(nameof(NetworkBadgeWarnVisibility));
        }

        private byte interfaceMode;

        /// <summary>
        /// A mode for which MemberBadgePolicy.InterfaceText returns null hides the interface badge.
        /// </summary>
        public void SetInterfaceMode(byte mode)
        {
            if (interfaceMode == mode) return;
            interfaceMode = mode;
            OnPropertyChanged(nameof(InterfaceBadgeVisibility));
            OnPropertyChanged(nameof(InterfaceBadgeText));
            OnPropertyChanged(nameof(InterfaceBadgeTooltip));
        }

        public Visibility InterfaceBadgeVisibility =>
            MemberBadgePolicy.InterfaceText(interfaceMode) is null ? Visibility.Collapsed : Visibility.Visible;

        public string InterfaceBadgeText => MemberBadgePolicy.InterfaceText(interfaceMode) ?? "";

        public string InterfaceBadgeTooltip => MemberBadgePolicy.InterfaceTooltip(interfaceMode, IsSelf);

        private bool micMutedBadge;
        private bool micSendOffBadge;

        /// <summary>
        /// Raises the three mic badge names only when either flag changes.
        /// </summary>
        public void SetMicState(bool muted, bool sendOff)
        {
            if (micMutedBadge == muted && micSendOffBadge == sendOff) return;
            micMutedBadge = muted;
            micSendOffBadge = sendOff;
            OnPropertyChanged(nameof(MicBadgeVisibility));
            OnPropertyChanged(nameof(MicBadgeText));
            OnPropertyChanged(nameof(MicBadgeTooltip));
        }

        public Visibility MicBadgeVisibility =>
            micMutedBadge || micSendOffBadge ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Mute takes precedence over send-off when both are set.
        /// </summary>
        public string MicBadgeText => micMutedBadge ? "ミュート" : micSendOffBadge ? "送信OFF" : "";

        public string MicBadgeTooltip
        {
            get
            {
                // The tooltip wording differs for the self card and peers. Send-off text is used
                // only when the mic is not muted.
                if (micMutedBadge)
                {
                    return IsSelf
                        ? "マイクがミュートになっています。相手には声が届きません (M キーで切り替え)。"
                        : "この人はマイクをミュートしています。声は届きません。";
                }
                if (!micSendOffBadge) return "";
                return IsSelf
                    ? "「声を送る」が OFF です。相手には声が届きません (V キーで切り替え)。"
                    : "この人は「声を送る」を OFF にしています。声は届きません。";
            }
        }

        /// <summary>
        /// Wired and unknown kinds get no network badge at all.
        /// </summary>
        private bool NetworkBadgeShown =>
            networkKind is NetworkKind.Wifi or NetworkKind.Mobile or NetworkKind.Other;

        /// <summary>
        /// Warns for mobile, and for Wi-Fi whose signal is known and below 40. Example: 35% warns,
        /// 40% is normal, and an unknown -1 is normal.
        /// </summary>
        private bool NetworkBadgeWarn =>
            networkKind == NetworkKind.Mobile
            || networkKind == NetworkKind.Wifi && wifiSignal >= 0 && wifiSignal < 40;

        public Visibility NetworkBadgeNormalVisibility =>
            NetworkBadgeShown && !NetworkBadgeWarn ? Visibility.Visible : Visibility.Collapsed;

        public Visibility NetworkBadgeWarnVisibility =>
            NetworkBadgeShown && NetworkBadgeWarn ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// A Wi-Fi badge shows the percentage only when it is known. An "Other" kind is worded
        /// differently for a virtual adapter.
        /// </summary>
        public string NetworkBadgeText => networkKind switch
        {
            NetworkKind.Wifi => wifiSignal >= 0 ? $"Wi-Fi {wifiSignal}%" : "Wi-Fi",
            NetworkKind.Mobile => "モバイル",
            NetworkKind.Other => networkIsVirtual ? "VPN等" : "その他",
            _ => "",
        };

        public string NetworkBadgeTooltip
        {
            get
            {
                switch (networkKind)
                {
                    case NetworkKind.Wifi:
                        // The same below-40 threshold as NetworkBadgeWarn picks the weak-signal
                        // wording.
                        if (wifiSignal >= 0 && wifiSignal < 40)
                        {
                            return $"Wi-Fi でつないでいます (電波 {wifiSignal}%)。電波が弱く、音が途切れやすい状態です。ルーターに近づくか、有線 LAN がおすすめです。";
                        }
                        return wifiSignal >= 0
                            ? $"Wi-Fi でつないでいます (電波 {wifiSignal}%)。音が途切れるときは有線 LAN がおすすめです。"
                            : "Wi-Fi でつないでいます。音が途切れるときは有線 LAN がおすすめです。";
                    case NetworkKind.Mobile:
                        return "モバイル回線 (スマホのテザリングなど) でつないでいます。遅れや途切れが出やすい回線です。";
                    case NetworkKind.Other:
                        return networkIsVirtual
                            ? "VPN や仮想アダプタを経由してつないでいます。遅れが増えることがあります。"
                            : "有線・Wi-Fi・モバイル以外の方法でつないでいます。";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Hold time in the same unit as nowTick. A mismatch must persist this long before the
        /// badge shows.
        /// </summary>
        private const long FamilyMismatchHoldMs = 3000L;
        /// <summary>
        /// 0 means no mismatch run is being timed.
        /// </summary>
        private long familyMismatchSinceTick;
        private bool familyMismatchActive;

        public bool FamilyMismatchActive
        {
            get => familyMismatchActive;
            private set
            {
                if (familyMismatchActive != value)
                {
                    familyMismatchActive = value;
                    OnPropertyChanged(nameof(FamilyMismatchActive));
                    OnPropertyChanged(nameof(FamilyMismatchVisibility));
                }
            }
        }

        public Visibility FamilyMismatchVisibility => familyMismatchActive ? Visibility.Visible : Visibility.Collapsed;

        public void UpdateFamilyMismatch(bool mismatch, long nowTick)
        {
            // Any non-mismatch report resets the timer and hides the badge at once.
            if (!mismatch)
            {
                familyMismatchSinceTick = 0L;
                FamilyMismatchActive = false;
                return;
            }
            if (familyMismatchSinceTick == 0L)
            {
                familyMismatchSinceTick = nowTick;
            }
            // A mismatch first seen at tick 10000 shows the badge only when a call arrives at
            // 13000 or later.
            if (nowTick - familyMismatchSinceTick >= FamilyMismatchHoldMs)
            {
                FamilyMismatchActive = true;
            }
        }

        private bool sampleRateMismatchActive;
        private int sampleRateMismatchPeerRate;
        private int sampleRateMismatchOwnRate;

        public string SampleRateMismatchToolTip { get; private set; } = "";

        public Visibility SampleRateMismatchVisibility =>
            sampleRateMismatchActive ? Visibility.Visible : Visibility.Collapsed;

        public void UpdateSampleRateMismatch(bool mismatch, int peerRate, int ownRate)
        {
            // A non-mismatch report zeroes both rates, so a cleared state compares equal no matter
            // what rates the caller passed.
            if (!mismatch)
            {
                peerRate = 0;
                ownRate = 0;
            }
            if (mismatch == sampleRateMismatchActive && peerRate == sampleRateMismatchPeerRate
                                                     && ownRate == sampleRateMismatchOwnRate) return;
            // The visibility name is raised only when the active flag flips. The tooltip name is
            // raised on any change.
            bool activeChanged = mismatch != sampleRateMismatchActive;
            sampleRateMismatchActive = mismatch;
            sampleRateMismatchPeerRate = peerRate;
            sampleRateMismatchOwnRate = ownRate;
            SampleRateMismatchToolTip = mismatch ? SampleRatePolicy.CardToolTip(peerRate, ownRate) : "";
            if (mismatch)
            {
                // A log line is appended each time a mismatch is entered or its rates change.
                PribeZa.Mcp.LogRingBuffer.Instance.Append(
                    $"[SampleRate] {Name}: {SampleRatePolicy.Warning(peerRate, ownRate)} (SYNC 整列から除外)");
            }
            OnPropertyChanged(nameof(SampleRateMismatchToolTip));
            if (activeChanged)
            {
                OnPropertyChanged(nameof(SampleRateMismatchVisibility));
            }
        }

        public void OnSyncClick(object sender, RoutedEventArgs e)
        {
            SessionManager session = SessionManager.Instance;
            AppSetting.SessionSetting setting = AppSetting.Instance.sessionSetting;
            // SyncCardClickPolicy decides from the current synced state and whether this is the
            // self card.
            SyncCardClickAction action = SyncCardClickPolicy.Decide(isSynced, IsSelf);
            if (action == SyncCardClickAction.ShowSelfMenu)
            {
                // The toggle is put back to the model's state before the menu opens, because the
                // click itself does not change sync.
                RestoreSyncToggle(sender);
                if (sender is FrameworkElement anchor)
                {
                    ShowSyncSelfMenu(anchor);
                }
                return;
            }
            if (action == SyncCardClickAction.TurnOffAll)
            {
                // Turning sync off clears both device sync delays, the automatic BGM reference and
                // the peer reference. syncFeatureEnabled is left as it is.
                setting.asioSyncDelay = false;
                setting.wasapiSyncDelay = false;
                setting.syncAutoBgmReference = false;
                setting.syncReferenceMode = "Peer";
                setting.syncReferencePeerName = "";
                session.SyncTargetName = null;
            }
            else
            {
                // Turning sync on makes this member the peer reference and the session's sync
                // target. Only the WASAPI delay flag is set here.
                setting.syncFeatureEnabled = true;
                setting.syncAutoBgmReference = false;
                setting.syncReferenceMode = "Peer";
                setting.syncReferencePeerName = name;
                session.SyncTargetName = name;
                setting.wasapiSyncDelay = true;
            }
            // A failed save is swallowed. The in-memory settings keep their changes, and the
            // refresh still runs.
            try
            {
                AppSetting.Instance.Save();
            }
            catch
            {
            }
            Room?.RefreshSyncDelayNow();
            // The toggle is reset to isSynced, which this method does not change itself.
            RestoreSyncToggle(sender);
        }

        private void RestoreSyncToggle(object sender)
        {
            if (sender is ToggleButton toggle && toggle.IsChecked != isSynced)
            {
                toggle.IsChecked = isSynced;
            }
        }

        private static void ShowSyncSelfMenu(FrameworkElement anchor)
        {
            LSSS_Room? room = Room;
            if (room is null) return;
            AppSetting.SessionSetting setting = AppSetting.Instance.sessionSetting;
            // Works out which self choice is currently active, or null, so the matching radio item
            // starts checked.
            SyncSelfChoice? current = SyncCardClickPolicy.CurrentSelfChoice(
                setting.syncFeatureEnabled, setting.syncAutoBgmReference, setting.syncReferenceMode);
            new MenuFlyout
            {
                // Opens below the anchor with the two self choices, a separator, then the
                // automatic BGM choice.
                Placement = FlyoutPlacementMode.Bottom,
                Items =
                {
                    SyncSelfMenuItem(room, SyncSelfChoice.SelfMic, current),
                    SyncSelfMenuItem(room, SyncSelfChoice.SelfBgm, current),
                    new MenuFlyoutSeparator(),
                    SyncSelfMenuItem(room, SyncSelfChoice.AutoBgm, current),
                },
            }.ShowAt(anchor);
        }

        private static RadioMenuFlyoutItem SyncSelfMenuItem(LSSS_Room room, SyncSelfChoice choice, SyncSelfChoice? current)
        {
            // A shared GroupName makes the three items behave as one radio group.
            var item = new RadioMenuFlyoutItem
            {
                Text = SyncMenuText.SelfChoice(choice),
                GroupName = "SyncSelfChoice",
            };
            item.IsChecked = current == choice;
            ToolTipService.SetToolTip(item, SyncMenuText.SelfChoiceHint(choice));
            // The handler captures the room page that was current when the menu was built.
            item.Click += (_, _) => room.ApplySyncSelfChoice(choice, "カードの SYNC");
            return item;
        }

        public Visibility SyncButtonVisibility =>
            AppSetting.Instance.sessionSetting.syncFeatureEnabled ? Visibility.Visible : Visibility.Collapsed;

        public void NotifySyncFeatureChanged()
        {
            OnPropertyChanged(nameof(SyncButtonVisibility));
        }

        private string? syncButtonLitToolTip;
        private bool syncTipLit;
        private bool syncTipAuto;
        private bool syncTipSelfMic;
        private bool syncTipCurrent;
        private bool syncTipCurrentIsSelf;
        private string? syncTipCurrentName;

        /// <summary>
        /// The lit tooltip wins while it is set. Otherwise the fixed self or peer wording is used.
        /// </summary>
        public string SyncButtonToolTip =>
            syncButtonLitToolTip
            ?? (IsSelf
                ? "みんなが自分に合わせて歌うときに ON にします。\n押すと、何にそろえるかを選べます。"
                : "この人に合わせて歌うときに ON にします。\n・この人が BGM を流している\n・この人のドラムなどがリズムの基準\n配信・録音で、全員の歌声が\nこの人の音にそろいます。");

        internal void SetSyncButtonState(bool lit, bool auto, bool selfMic, bool isCurrent, string? currentName, bool currentIsSelf)
        {
            if (!lit)
            {
                // Clears only once. Later unlit calls with nothing set return at once.
                if (!syncTipLit && syncButtonLitToolTip is null) return;
                syncTipLit = false;
                syncButtonLitToolTip = null;
                OnPropertyChanged(nameof(SyncButtonToolTip));
                return;
            }
            // The lit tooltip is rebuilt only when one of the cached inputs differs from the last
            // call.
            if (syncTipLit && syncTipAuto == auto && syncTipSelfMic == selfMic && syncTipCurrent == isCurrent
                && syncTipCurrentIsSelf == currentIsSelf
                && string.Equals(syncTipCurrentName, currentName, StringComparison.Ordinal)) return;
            syncTipLit = true;
            syncTipAuto = auto;
            syncTipSelfMic = selfMic;
            syncTipCurrent = isCurrent;
            syncTipCurrentIsSelf = currentIsSelf;
            syncTipCurrentName = currentName;
            syncButtonLitToolTip = SyncMenuText.LitCardToolTip(IsSelf, auto, selfMic, isCurrent, currentName, currentIsSelf);
            OnPropertyChanged(nameof(SyncButtonToolTip));
        }

        /// <summary>
        /// Opacity used by SetSyncButtonDim. SetSyncButtonRestingOpacity can set any other value
        /// directly.
        /// </summary>
        public const double SyncButtonDimOpacity = 0.5;

        private double syncButtonOpacity = 1.0;
        public double SyncButtonOpacity
        {
            get => syncButtonOpacity;
            private set => SetField(ref syncButtonOpacity, value);
        }

        internal void SetSyncButtonDim(bool dim)
        {
            SyncButtonOpacity = dim ? SyncButtonDimOpacity : 1.0;
        }

        internal void SetSyncButtonRestingOpacity(double opacity)
        {
            SyncButtonOpacity = opacity;
        }

        private bool isBgmPlaying;
        public bool IsBgmPlaying
        {
            get => isBgmPlaying;
            set
            {
                if (isBgmPlaying == value) return;
                isBgmPlaying = value;
                OnPropertyChanged(nameof(IsBgmPlaying));
                OnPropertyChanged(nameof(BgmBadgeVisibility));
            }
        }

        public Visibility BgmBadgeVisibility => isBgmPlaying ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// transferBadgePercent is -1 whenever the kind is not Receiving.
        /// </summary>
        private MemberTransferKind transferBadgeKind;
        private int transferBadgePercent = -1;
        private string transferBadgeText = "";

        public string TransferBadgeText => transferBadgeText;

        public string TransferBadgeTooltip => MemberBadgePolicy.TransferTooltip(transferBadgeKind);

        public Visibility TransferBadgeVisibility =>
            transferBadgeKind == MemberTransferKind.None ? Visibility.Collapsed : Visibility.Visible;

        internal void SetTransferBadge(bool has, in FollowTransferView view)
        {
            // No transfer, or one not in progress, gives None. A transfer for the next slot gives
            // Next. A queued transfer, or one whose state is not Receiving, gives Waiting. Only an
            // active receive counts as Receiving.
            MemberTransferKind kind = !has || !view.InProgress ? MemberTransferKind.None
                : view.Slot == SongTransferSlot.Next ? MemberTransferKind.Next
                : view.Queued || view.State != FollowTransferState.Receiving ? MemberTransferKind.Waiting
                : MemberTransferKind.Receiving;
            // The percent is kept only while receiving, so a Waiting badge never shows stale
            // progress.
            int percent = kind == MemberTransferKind.Receiving ? view.Percent : -1;
            if (kind == transferBadgeKind && percent == transferBadgePercent) return;
            // Visibility changes only when moving to or from None. A switch between two visible
            // kinds leaves it alone.
            bool visibilityChanged = (kind == MemberTransferKind.None) != (transferBadgeKind == MemberTransferKind.None);
            bool kindChanged = kind != transferBadgeKind;
            transferBadgeKind = kind;
            transferBadgePercent = percent;
            transferBadgeText = MemberBadgePolicy.TransferText(kind, percent);
            OnPropertyChanged(nameof(TransferBadgeText));
            if (kindChanged)
            {
                OnPropertyChanged(nameof(TransferBadgeTooltip));
            }
            if (visibilityChanged)
            {
                OnPropertyChanged(nameof(TransferBadgeVisibility));
            }
        }

        private bool localBgmNotice;

        public Visibility LocalBgmNoticeVisibility => localBgmNotice ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The local BGM notice is one of the inputs to TailVisibility, so both are raised.
        /// </summary>
        internal void SetLocalBgmNotice(bool shown)
        {
            if (localBgmNotice == shown) return;
            localBgmNotice = shown;
            OnPropertyChanged(nameof(LocalBgmNoticeVisibility));
            OnPropertyChanged(nameof(TailVisibility));
        }

        private ObservableCollection<RoomMemberViewModel>? allMembers;

        public void SetMembersRef(ObservableCollection<RoomMemberViewModel> members)
        {
            allMembers = members;
        }

        private PointInt32? memberMenuOpenPosition;

        /// <summary>
        /// Captures the cursor when the member menu opens, so windows launched from that menu open
        /// where it was invoked.
        /// </summary>
        public void OnMemberMenuOpening(object sender, object e)
        {
            memberMenuOpenPosition = GetCursorScreenPosition();
            LSSS_Room.ApplyExperienceToMemberFlyout(sender);
        }

        public void OnSelfMemberMenuOpening(object sender, object e)
        {
            if (sender is MenuFlyout flyout)
            {
                Room?.FillSelfMemberFlyout(flyout, this);
            }
        }

        /// <summary>
        /// Returns null when the native call fails, and windows then open with no position.
        /// </summary>
        private static PointInt32? GetCursorScreenPosition()
        {
            if (!NativeMethods.GetCursorPos(out NativeMethods.NativePoint point)) return null;
            return new PointInt32(point.X, point.Y);
        }

        internal static PointInt32? GetCursorScreenPositionForHost() => GetCursorScreenPosition();

        public void OnStasticsClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (openStasticsWindows)
            {
                // The statistics window is only activated, not moved. A throwing window is dropped
                // and replaced.
                if (openStasticsWindows.TryGetValue(name, out LSSS_Stastics? existing))
                {
                    try
                    {
                        existing.Activate();
                        return;
                    }
                    catch
                    {
                        openStasticsWindows.Remove(name);
                    }
                }
                var window = new LSSS_Stastics(name);
                openStasticsWindows[name] = window;
                WindowEventHooks.AddClosed(window, new TypedEventHandler<object, WindowEventArgs>((_, _) =>
                {
                    lock (openStasticsWindows)
                    {
                        openStasticsWindows.Remove(name);
                    }
                }));
                window.Activate();
            }
        }

        /// <summary>
        /// Takes a snapshot and clears the registry under the lock, then closes each window after
        /// the lock is released. A window that throws on Close is skipped so the rest still close.
        /// </summary>
        internal static void CloseAllSyncCorrectionWindows()
        {
            SyncCorrectionWindow[] windows;
            lock (openSyncCorrectionWindows)
            {
                windows = openSyncCorrectionWindows.Values.ToArray();
                openSyncCorrectionWindows.Clear();
            }
            foreach (SyncCorrectionWindow window in windows)
            {
                try
                {
                    window.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Cancels any pending hover card before opening the window at the menu or cursor position.
        /// </summary>
        public void OnSyncCorrectionClick(object sender, RoutedEventArgs e)
        {
            NetStatusHoverCard.Cancel();
            PointInt32? openPosition = memberMenuOpenPosition ?? GetCursorScreenPosition();
            memberMenuOpenPosition = null;
            OpenSyncCorrectionWindow(openPosition);
        }

        private void OpenSyncCorrectionWindow(PointInt32? openPosition)
        {
            // Unnamed members get no window. There is one sync-correction window per name, moved
            // and reused while it is still open.
            if (string.IsNullOrEmpty(name)) return;
            lock (openSyncCorrectionWindows)
            {
                if (openSyncCorrectionWindows.TryGetValue(name, out SyncCorrectionWindow? existing))
                {
                    try
                    {
                        existing.MoveTo(openPosition);
                        existing.Activate();
                        return;
                    }
                    catch
                    {
                        openSyncCorrectionWindows.Remove(name);
                    }
                }
                var window = new SyncCorrectionWindow(name, openPosition);
                openSyncCorrectionWindows[name] = window;
                WindowEventHooks.AddClosed(window, new TypedEventHandler<object, WindowEventArgs>((_, _) =>
                {
                    lock (openSyncCorrectionWindows)
                    {
                        openSyncCorrectionWindows.Remove(name);
                    }
                }));
                window.Activate();
            }
        }

        /// <summary>
        /// Opens the same sync-correction window as the sync-correction menu entry.
        /// </summary>
        public void OnBufferSettingClick(object sender, RoutedEventArgs e)
        {
            PointInt32? openPosition = memberMenuOpenPosition ?? GetCursorScreenPosition();
            memberMenuOpenPosition = null;
            OpenSyncCorrectionWindow(openPosition);
        }

        public void OnRemoteDiagnoseClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (App.MainWindow?.CurrentPage is LSSS_Room room)
            {
                // The diagnose task is started without being awaited. TaskExtensions.Forget
                // receives it with a label.
                TaskExtensions.Forget(room.DiagnoseRemoteLinkAsync(name), "LSSS_Room.DiagnoseRemoteLink");
            }
        }

        private bool canManageMembers;
        public bool CanManageMembers
        {
            get => canManageMembers;
            set
            {
                // SetField's result gates the extra notice, so the visibility name is raised only
                // on a real change.
                if (SetField(ref canManageMembers, value))
                {
                    OnPropertyChanged(nameof(ManageMembersVisibility));
                }
            }
        }

        public Visibility ManageMembersVisibility => canManageMembers ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Each of the four kick entries passes a ban kind and an optional duration in seconds:
        /// none, temp for 300 seconds (5 minutes), temp for 3600 seconds (1 hour), or perm.
        /// </summary>
        public void OnKickOnlyClick(object sender, RoutedEventArgs e) => RequestKick("none", null);

        public void OnBanShortClick(object sender, RoutedEventArgs e) => RequestKick("temp", 300);

        public void OnBanLongClick(object sender, RoutedEventArgs e) => RequestKick("temp", 3600);

        public void OnBanPermClick(object sender, RoutedEventArgs e) => RequestKick("perm", null);

        private void RequestKick(string ban, int? banSeconds)
        {
            if (App.MainWindow?.CurrentPage is LSSS_Room room)
            {
                // Passes the card itself to the room page and does not await the result.
                TaskExtensions.Forget(room.KickMemberAsync(this, ban, banSeconds), "LSSS_Room.room.KickMember");
            }
        }

        /// <summary>
        /// Level, MeterLevelTop, MeterLevelR and BroadcastLevel are filled by UpdateLevel and use
        /// the same 0.0001 tolerance.
        /// </summary>
        private double level;
        public double Level
        {
            get => level;
            private set
            {
                if (Math.Abs(level - value) > 0.0001)
                {
                    level = value;
                    OnPropertyChanged(nameof(Level));
                }
            }
        }

        private double meterLevelTop;
        public double MeterLevelTop
        {
            get => meterLevelTop;
            private set
            {
                if (Math.Abs(meterLevelTop - value) > 0.0001)
                {
                    meterLevelTop = value;
                    OnPropertyChanged(nameof(MeterLevelTop));
                }
            }
        }

        private double meterLevelR;
        public double MeterLevelR
        {
            get => meterLevelR;
            private set
            {
                if (Math.Abs(meterLevelR - value) > 0.0001)
                {
                    meterLevelR = value;
                    OnPropertyChanged(nameof(MeterLevelR));
                }
            }
        }

        private bool isStereoLevel;
        public bool IsStereoLevel
        {
            get => isStereoLevel;
            private set => SetField(ref isStereoLevel, value);
        }

        /// <summary>
        /// A stereo meter shows left on the top bar and right on the R bar. A mono meter shows
        /// Level on top and 0 on R.
        /// </summary>
        private void SetStereoMeter(bool stereo, float left, float right)
        {
            IsStereoLevel = stereo;
            if (stereo)
            {
                MeterLevelTop = left;
                MeterLevelR = right;
                return;
            }
            // Mono reads Level, so callers must set Level before calling this, as UpdateLevel
            // does.
            MeterLevelTop = Level;
            MeterLevelR = 0;
        }

        private double broadcastLevel;
        public double BroadcastLevel
        {
            get => broadcastLevel;
            private set
            {
                if (Math.Abs(broadcastLevel - value) > 0.0001)
                {
                    broadcastLevel = value;
                    OnPropertyChanged(nameof(BroadcastLevel));
                }
            }
        }

        public void OnMicOffsetClick(object sender, RoutedEventArgs e)
        {
            // Only the self card has a mic offset. The flyout is anchored to the sender when the
            // sender is a FrameworkElement.
            if (!IsSelf) return;
            Room?.ShowMicOffsetFlyoutAt(sender as FrameworkElement);
        }

        public void UpdateLevel()
        {
            SessionManager session = SessionManager.Instance;
            // The self card reads monitor, stereo and broadcast levels from the room page. A
            // missing page gives 0 and mono.
            if (IsSelf)
            {
                Level = Room?.GetSelfMonitorLevel() ?? 0f;
                float selfLeft = 0f;
                float selfRight = 0f;
                bool selfStereo = Room?.GetSelfMonitorStereoLevel(out selfLeft, out selfRight) ?? false;
                SetStereoMeter(selfStereo, selfLeft, selfRight);
                BroadcastLevel = Room?.GetSelfBroadcastLevel() ?? 0f;
                // The room page also refreshes the self card's BGM and app rows, and the method
                // returns before the peer logic.
                Room?.UpdateSelfTail(this);
                return;
            }

            AudioStream? stream = session.PlaybackAudioMixer?.GetStream(name);
            float raw;
            // When a native peer meter is available, its raw levels are scaled by the stream's
            // volume. Otherwise the stream's own levels are used.
            if (TryGetNativeMeter(session, out float rawL, out float rawR))
            {
                // Gain falls back to 1 when there is no stream. With rawL 0.6, rawR 0.4 and gain
                // 1.5, Level is 0.9 and the bars read 0.9 and 0.6.
                float gain = stream?.Volume ?? 1f;
                raw = Math.Max(rawL, rawR);
                Level = Math.Clamp(raw * gain, 0f, 1f);
                // Stereo needs a stream, a playback mixer of 2 or more channels, and either a
                // stereo source or a pan off center.
                bool stereo = stream is not null
                              && (session.PlaybackAudioMixer?.Channels ?? 1) >= 2
                              && (stream.SourceChannels >= 2 || stream.IsPanOffCenter);
                SetStereoMeter(stereo, Math.Clamp(rawL * gain, 0f, 1f), Math.Clamp(rawR * gain, 0f, 1f));
            }
            else
            {
                // The stream level is clamped into 0 to 1 by hand. No stream means 0.
                float streamLevel = stream?.Level ?? 0f;
                if (streamLevel < 0f) streamLevel = 0f;
                if (streamLevel > 1f) streamLevel = 1f;
                Level = streamLevel;
                // In this path the value used for broadcast is the stream's RawLevel. In the
                // native path it is the louder pre-gain channel.
                raw = stream?.RawLevel ?? 0f;
                bool stereo = stream is not null && stream.LevelIsStereo
                                                 && (stream.SourceChannels >= 2 || stream.IsPanOffCenter);
                SetStereoMeter(stereo, Math.Clamp(stream?.LevelL ?? 0f, 0f, 1f), Math.Clamp(stream?.LevelR ?? 0f, 0f, 1f));
            }

            float broadcast;
            if (AudioEngine.Instance.UsingNativeBroadcastMixer)
            {
                // With the native broadcast mixer, the level is the raw value times
                // broadcastVolume, and 0 while broadcast is stopped or the member is muted.
                broadcast = AudioEngine.Instance.IsBroadcastRunning && !IsMuted ? raw * (float)broadcastVolume : 0f;
            }
            else
            {
                // Otherwise the level is read from the member's stream in the broadcast mixer. A
                // missing mixer or stream gives 0.
                broadcast = session.BroadcastMixer?.GetStream(name)?.Level ?? 0f;
            }
            BroadcastLevel = Math.Clamp(broadcast, 0f, 1f);
            // Runs last, so the BGM meters update in the same tick as the voice meters.
            UpdateBgmLevel(session);
        }

        private bool TryGetNativeMeter(SessionManager session, out float rawL, out float rawR)
        {
            rawL = 0f;
            rawR = 0f;
            RabbitHoleClient? client = session.Client;
            // Needs a client that maps this name to a native peer index, and a live ASIO manager.
            // Otherwise the result is false with both outputs 0.
            if (client is null || !client.TryGetNativePeerIndex(name, out int peerIndex)) return false;
            AsioManager? asio = AsioManager.InstanceOrNull;
            return asio is not null && asio.TryGetNativePeerMeter(peerIndex, out rawL, out rawR, out _);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with the default equality comparer, so reference types such as brushes compare
        /// by their own Equals. Returns true only when it stored a new value and raised the name.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // The names listed here reuse a static event-args instance, so no allocation is made
            // per notification. Any other name allocates a new instance on every call.
            PropertyChangedEventArgs args = propertyName switch
            {
                nameof(Name) => NameChangedArgs,
                nameof(AvatarSource) => AvatarSourceChangedArgs,
                nameof(IsMuted) => IsMutedChangedArgs,
                nameof(MuteIcon) => MuteIconChangedArgs,
                nameof(Volume) => VolumeChangedArgs,
                nameof(Pan) => PanChangedArgs,
                nameof(ReverbSend) => ReverbSendChangedArgs,
                nameof(EqBadgeForeground) => EqBadgeForegroundChangedArgs,
                nameof(LatencyLineText) => LatencyLineTextChangedArgs,
                nameof(TxBufferMsText) => TxBufferMsTextChangedArgs,
                nameof(TxNetworkMsText) => TxNetworkMsTextChangedArgs,
                nameof(RxBufferMsText) => RxBufferMsTextChangedArgs,
                nameof(RxNetworkMsText) => RxNetworkMsTextChangedArgs,
                nameof(CommsStateText) => CommsStateTextChangedArgs,
                nameof(CommsStateToolTip) => CommsStateToolTipChangedArgs,
                nameof(CommsStateForeground) => CommsStateForegroundChangedArgs,
                nameof(CommsTxIconVisibility) => CommsTxIconVisibilityChangedArgs,
                nameof(CommsRxIconVisibility) => CommsRxIconVisibilityChangedArgs,
                nameof(NetTipHeadText) => NetTipHeadTextChangedArgs,
                nameof(NetTipTxText) => NetTipTxTextChangedArgs,
                nameof(NetTipRxText) => NetTipRxTextChangedArgs,
                nameof(NetTipTxVisibility) => NetTipTxVisibilityChangedArgs,
                nameof(NetTipRxVisibility) => NetTipRxVisibilityChangedArgs,
                nameof(NetTipTxLatencyText) => NetTipTxLatencyTextChangedArgs,
                nameof(NetTipRxLatencyText) => NetTipRxLatencyTextChangedArgs,
                nameof(NetTipRttText) => NetTipRttTextChangedArgs,
                nameof(NetTipAudioRttText) => NetTipAudioRttTextChangedArgs,
                nameof(NetTipHeadNote) => NetTipHeadNoteChangedArgs,
                nameof(NetTipHeadNoteVisibility) => NetTipHeadNoteVisibilityChangedArgs,
                nameof(NetTipRequestVisibility) => NetTipRequestVisibilityChangedArgs,
                nameof(TxValueBackground) => TxValueBackgroundChangedArgs,
                nameof(TxValueForeground) => TxValueForegroundChangedArgs,
                nameof(RxValueBackground) => RxValueBackgroundChangedArgs,
                nameof(RxValueForeground) => RxValueForegroundChangedArgs,
                nameof(RevertRemoteRequestText) => RevertRemoteRequestTextChangedArgs,
                nameof(RevertRemoteRequestVisibility) => RevertRemoteRequestVisibilityChangedArgs,
                nameof(MicOffsetText) => MicOffsetTextChangedArgs,
                nameof(RttBottomText) => RttBottomTextChangedArgs,
                nameof(IsSynced) => IsSyncedChangedArgs,
                nameof(SyncButtonOpacity) => SyncButtonOpacityChangedArgs,
                nameof(SyncButtonToolTip) => SyncButtonToolTipChangedArgs,
                nameof(SyncCorrectionText) => SyncCorrectionTextChangedArgs,
                nameof(SyncCorrectionVisibility) => SyncCorrectionVisibilityChangedArgs,
                nameof(IsBgmPlaying) => IsBgmPlayingChangedArgs,
                nameof(BgmBadgeVisibility) => BgmBadgeVisibilityChangedArgs,
                nameof(TransferBadgeText) => TransferBadgeTextChangedArgs,
                nameof(TransferBadgeTooltip) => TransferBadgeTooltipChangedArgs,
                nameof(TransferBadgeVisibility) => TransferBadgeVisibilityChangedArgs,
                nameof(LocalBgmNoticeVisibility) => LocalBgmNoticeVisibilityChangedArgs,
                nameof(BgmVolumeSectionVisibility) => BgmVolumeSectionVisibilityChangedArgs,
                nameof(BgmVolumeLinked) => BgmVolumeLinkedChangedArgs,
                nameof(IsBgmVolumeEditable) => IsBgmVolumeEditableChangedArgs,
                nameof(BgmVolume) => BgmVolumeChangedArgs,
                nameof(BgmBroadcastVolume) => BgmBroadcastVolumeChangedArgs,
                nameof(BgmLevel) => BgmLevelChangedArgs,
                nameof(BgmMeterLevelTop) => BgmMeterLevelTopChangedArgs,
                nameof(BgmMeterLevelR) => BgmMeterLevelRChangedArgs,
                nameof(IsBgmStereoLevel) => IsBgmStereoLevelChangedArgs,
                nameof(BgmBroadcastLevel) => BgmBroadcastLevelChangedArgs,
                nameof(IsBgmBroadcastEditable) => IsBgmBroadcastEditableChangedArgs,
                nameof(BgmBroadcastLaneToolTip) => BgmBroadcastLaneToolTipChangedArgs,
                nameof(SyncButtonVisibility) => SyncButtonVisibilityChangedArgs,
                nameof(LpcBypassActive) => LpcBypassActiveChangedArgs,
                nameof(LpcBypassVisibility) => LpcBypassVisibilityChangedArgs,
                nameof(Ipv6RouteActive) => Ipv6RouteActiveChangedArgs,
                nameof(Ipv6BadgeVisibility) => Ipv6BadgeVisibilityChangedArgs,
                nameof(FamilyMismatchActive) => FamilyMismatchActiveChangedArgs,
                nameof(FamilyMismatchVisibility) => FamilyMismatchVisibilityChangedArgs,
                nameof(Level) => LevelChangedArgs,
                nameof(SelfBgmLevelTop) => SelfBgmLevelTopChangedArgs,
                nameof(SelfBgmLevelR) => SelfBgmLevelRChangedArgs,
                nameof(SelfBgmVolume) => SelfBgmVolumeChangedArgs,
                nameof(SelfAppLevel) => SelfAppLevelChangedArgs,
                nameof(SelfAppLevelR) => SelfAppLevelRChangedArgs,
                _ => new PropertyChangedEventArgs(propertyName),
            };
            PropertyChanged?.Invoke(this, args);
        }

        private bool selfBgmShown;
        private bool selfAppShown;

        /// <summary>
        /// The tail row shows when any of the self BGM row, the self app row, the peer BGM section
        /// or the local BGM notice is on.
        /// </summary>
        public Visibility TailVisibility =>
            selfBgmShown || selfAppShown || bgmSectionShown || localBgmNotice ? Visibility.Visible : Visibility.Collapsed;

        public Visibility SelfBgmRowVisibility => selfBgmShown ? Visibility.Visible : Visibility.Collapsed;

        public Visibility SelfAppRowVisibility => selfAppShown ? Visibility.Visible : Visibility.Collapsed;

        internal bool IsSelfBgmRowShown => selfBgmShown;

        internal bool IsSelfAppRowShown => selfAppShown;

        internal void SetSelfTail(bool bgmShown, bool appShown)
        {
            // Peers always have both self rows forced off.
            if (!IsSelf)
            {
                bgmShown = false;
                appShown = false;
            }
            bool tailWasShown = selfBgmShown || selfAppShown;
            if (bgmShown != selfBgmShown)
            {
                selfBgmShown = bgmShown;
                OnPropertyChanged(nameof(SelfBgmRowVisibility));
                // A hidden row has its meters zeroed, so old levels do not show when it returns.
                if (!bgmShown)
                {
                    SelfBgmLevelTop = 0;
                    SelfBgmLevelR = 0;
                }
            }
            if (appShown != selfAppShown)
            {
                selfAppShown = appShown;
                OnPropertyChanged(nameof(SelfAppRowVisibility));
                if (!appShown)
                {
                    SelfAppLevel = 0;
                    SelfAppLevelR = 0;
                }
            }
            // TailVisibility is raised here only when the combined self-row state flips. The BGM
            // section and the notice raise it themselves.
            if (tailWasShown != (selfBgmShown || selfAppShown))
            {
                OnPropertyChanged(nameof(TailVisibility));
            }
        }

        /// <summary>
        /// Starts at 0.8 until the room page sends a value through SetSelfBgmMeter.
        /// </summary>
        private double selfBgmVolume = 0.8;
        public double SelfBgmVolume
        {
            get => selfBgmVolume;
            private set
            {
                if (Math.Abs(selfBgmVolume - value) <= 0.0001) return;
                selfBgmVolume = value;
                OnPropertyChanged(nameof(SelfBgmVolume));
            }
        }

        private double selfBgmLevelTop;
        public double SelfBgmLevelTop
        {
            get => selfBgmLevelTop;
            private set
            {
                if (Math.Abs(selfBgmLevelTop - value) <= 0.0001) return;
                selfBgmLevelTop = value;
                OnPropertyChanged(nameof(SelfBgmLevelTop));
            }
        }

        private double selfBgmLevelR;
        public double SelfBgmLevelR
        {
            get => selfBgmLevelR;
            private set
            {
                if (Math.Abs(selfBgmLevelR - value) <= 0.0001) return;
                selfBgmLevelR = value;
                OnPropertyChanged(nameof(SelfBgmLevelR));
            }
        }

        private bool isSelfBgmStereo;
        public bool IsSelfBgmStereo
        {
            get => isSelfBgmStereo;
            private set => SetField(ref isSelfBgmStereo, value);
        }

        internal void SetSelfBgmMeter(double volume, bool stereo, double top, double right)
        {
            SelfBgmVolume = volume;
            IsSelfBgmStereo = stereo;
            SelfBgmLevelTop = Math.Clamp(top, 0d, 1d);
            // A mono BGM meter keeps the right bar at 0. Both bars are clamped into 0 to 1.
            SelfBgmLevelR = stereo ? Math.Clamp(right, 0d, 1d) : 0d;
        }

        public void OnSelfBgmVolumeChangedByUser(object sender, double value)
        {
            if (!IsSelf) return;
            // The field is written without notification, and the value is forwarded to the room
            // page. Peers are ignored.
            selfBgmVolume = value;
            Room?.ApplySelfBgmVolumeFromCard(value);
        }

        /// <summary>
        /// Starts at 0.7 until SetSelfAppMeter is called.
        /// </summary>
        private double selfAppVolume = 0.7;
        public double SelfAppVolume
        {
            get => selfAppVolume;
            private set => SetField(ref selfAppVolume, value);
        }

        private double selfAppLevel;
        public double SelfAppLevel
        {
            get => selfAppLevel;
            private set
            {
                if (Math.Abs(selfAppLevel - value) <= 0.0001) return;
                selfAppLevel = value;
                OnPropertyChanged(nameof(SelfAppLevel));
            }
        }

        private double selfAppLevelR;
        public double SelfAppLevelR
        {
            get => selfAppLevelR;
            private set
            {
                if (Math.Abs(selfAppLevelR - value) <= 0.0001) return;
                selfAppLevelR = value;
                OnPropertyChanged(nameof(SelfAppLevelR));
            }
        }

        internal void SetSelfAppMeter(double volume, double left, double right)
        {
            SelfAppVolume = volume;
            SelfAppLevel = Math.Clamp(left, 0d, 1d);
            SelfAppLevelR = Math.Clamp(right, 0d, 1d);
        }

        public void OnSelfAppVolumeChangedByUser(object sender, double value)
        {
            if (!IsSelf) return;
            // As with the BGM fader, the field is set without notification and the value is
            // forwarded to the room page.
            selfAppVolume = value;
            Room?.ApplySelfAppVolumeFromCard(value);
        }

        /// <summary>
        /// Cached event args are created once per process and shared by every card through
        /// OnPropertyChanged.
        /// </summary>
        private static readonly PropertyChangedEventArgs NameChangedArgs = new(nameof(Name));
        private static readonly PropertyChangedEventArgs AvatarSourceChangedArgs = new(nameof(AvatarSource));
        private static readonly PropertyChangedEventArgs IsMutedChangedArgs = new(nameof(IsMuted));
        private static readonly PropertyChangedEventArgs MuteIconChangedArgs = new(nameof(MuteIcon));
        private static readonly PropertyChangedEventArgs VolumeChangedArgs = new(nameof(Volume));
        private static readonly PropertyChangedEventArgs PanChangedArgs = new(nameof(Pan));
        private static readonly PropertyChangedEventArgs ReverbSendChangedArgs = new(nameof(ReverbSend));
        private static readonly PropertyChangedEventArgs EqBadgeForegroundChangedArgs = new(nameof(EqBadgeForeground));
        private static readonly PropertyChangedEventArgs LatencyLineTextChangedArgs = new(nameof(LatencyLineText));
        private static readonly PropertyChangedEventArgs TxBufferMsTextChangedArgs = new(nameof(TxBufferMsText));
        private static readonly PropertyChangedEventArgs TxNetworkMsTextChangedArgs = new(nameof(TxNetworkMsText));
        private static readonly PropertyChangedEventArgs RxBufferMsTextChangedArgs = new(nameof(RxBufferMsText));
        private static readonly PropertyChangedEventArgs RxNetworkMsTextChangedArgs = new(nameof(RxNetworkMsText));
        private static readonly PropertyChangedEventArgs CommsStateTextChangedArgs = new(nameof(CommsStateText));
        private static readonly PropertyChangedEventArgs CommsStateToolTipChangedArgs = new(nameof(CommsStateToolTip));
        private static readonly PropertyChangedEventArgs CommsStateForegroundChangedArgs = new(nameof(CommsStateForeground));
        private static readonly PropertyChangedEventArgs CommsTxIconVisibilityChangedArgs = new(nameof(CommsTxIconVisibility));
        private static readonly PropertyChangedEventArgs CommsRxIconVisibilityChangedArgs = new(nameof(CommsRxIconVisibility));
        private static readonly PropertyChangedEventArgs NetTipHeadTextChangedArgs = new(nameof(NetTipHeadText));
        private static readonly PropertyChangedEventArgs NetTipTxTextChangedArgs = new(nameof(NetTipTxText));
        private static readonly PropertyChangedEventArgs NetTipRxTextChangedArgs = new(nameof(NetTipRxText));
        private static readonly PropertyChangedEventArgs NetTipTxVisibilityChangedArgs = new(nameof(NetTipTxVisibility));
        private static readonly PropertyChangedEventArgs NetTipRxVisibilityChangedArgs = new(nameof(NetTipRxVisibility));
        private static readonly PropertyChangedEventArgs NetTipTxLatencyTextChangedArgs = new(nameof(NetTipTxLatencyText));
        private static readonly PropertyChangedEventArgs NetTipRxLatencyTextChangedArgs = new(nameof(NetTipRxLatencyText));
        private static readonly PropertyChangedEventArgs NetTipRttTextChangedArgs = new(nameof(NetTipRttText));
        private static readonly PropertyChangedEventArgs NetTipAudioRttTextChangedArgs = new(nameof(NetTipAudioRttText));
        private static readonly PropertyChangedEventArgs NetTipHeadNoteChangedArgs = new(nameof(NetTipHeadNote));
        private static readonly PropertyChangedEventArgs NetTipHeadNoteVisibilityChangedArgs = new(nameof(NetTipHeadNoteVisibility));
        private static readonly PropertyChangedEventArgs NetTipRequestVisibilityChangedArgs = new(nameof(NetTipRequestVisibility));
        private static readonly PropertyChangedEventArgs TxValueBackgroundChangedArgs = new(nameof(TxValueBackground));
        private static readonly PropertyChangedEventArgs TxValueForegroundChangedArgs = new(nameof(TxValueForeground));
        private static readonly PropertyChangedEventArgs RxValueBackgroundChangedArgs = new(nameof(RxValueBackground));
        private static readonly PropertyChangedEventArgs RxValueForegroundChangedArgs = new(nameof(RxValueForeground));
        private static readonly PropertyChangedEventArgs RevertRemoteRequestTextChangedArgs = new(nameof(RevertRemoteRequestText));
        private static readonly PropertyChangedEventArgs RevertRemoteRequestVisibilityChangedArgs = new(nameof(RevertRemoteRequestVisibility));
        private static readonly PropertyChangedEventArgs MicOffsetTextChangedArgs = new(nameof(MicOffsetText));
        private static readonly PropertyChangedEventArgs RttBottomTextChangedArgs = new(nameof(RttBottomText));
        private static readonly PropertyChangedEventArgs IsSyncedChangedArgs = new(nameof(IsSynced));
        private static readonly PropertyChangedEventArgs SyncButtonOpacityChangedArgs = new(nameof(SyncButtonOpacity));
        private static readonly PropertyChangedEventArgs SyncButtonToolTipChangedArgs = new(nameof(SyncButtonToolTip));
        private static readonly PropertyChangedEventArgs SyncCorrectionTextChangedArgs = new(nameof(SyncCorrectionText));
        private static readonly PropertyChangedEventArgs SyncCorrectionVisibilityChangedArgs = new(nameof(SyncCorrectionVisibility));
        private static readonly PropertyChangedEventArgs IsBgmPlayingChangedArgs = new(nameof(IsBgmPlaying));
        private static readonly PropertyChangedEventArgs BgmBadgeVisibilityChangedArgs = new(nameof(BgmBadgeVisibility));
        private static readonly PropertyChangedEventArgs TransferBadgeTextChangedArgs = new(nameof(TransferBadgeText));
        private static readonly PropertyChangedEventArgs TransferBadgeTooltipChangedArgs = new(nameof(TransferBadgeTooltip));
        private static readonly PropertyChangedEventArgs TransferBadgeVisibilityChangedArgs = new(nameof(TransferBadgeVisibility));
        private static readonly PropertyChangedEventArgs LocalBgmNoticeVisibilityChangedArgs = new(nameof(LocalBgmNoticeVisibility));
        private static readonly PropertyChangedEventArgs BgmVolumeSectionVisibilityChangedArgs = new(nameof(BgmVolumeSectionVisibility));
        private static readonly PropertyChangedEventArgs BgmVolumeLinkedChangedArgs = new(nameof(BgmVolumeLinked));
        private static readonly PropertyChangedEventArgs IsBgmVolumeEditableChangedArgs = new(nameof(IsBgmVolumeEditable));
        private static readonly PropertyChangedEventArgs BgmVolumeChangedArgs = new(nameof(BgmVolume));
        private static readonly PropertyChangedEventArgs BgmBroadcastVolumeChangedArgs = new(nameof(BgmBroadcastVolume));
        private static readonly PropertyChangedEventArgs BgmLevelChangedArgs = new(nameof(BgmLevel));
        private static readonly PropertyChangedEventArgs BgmMeterLevelTopChangedArgs = new(nameof(BgmMeterLevelTop));
        private static readonly PropertyChangedEventArgs BgmMeterLevelRChangedArgs = new(nameof(BgmMeterLevelR));
        private static readonly PropertyChangedEventArgs IsBgmStereoLevelChangedArgs = new(nameof(IsBgmStereoLevel));
        private static readonly PropertyChangedEventArgs BgmBroadcastLevelChangedArgs = new(nameof(BgmBroadcastLevel));
        private static readonly PropertyChangedEventArgs IsBgmBroadcastEditableChangedArgs = new(nameof(IsBgmBroadcastEditable));
        private static readonly PropertyChangedEventArgs BgmBroadcastLaneToolTipChangedArgs = new(nameof(BgmBroadcastLaneToolTip));
        private static readonly PropertyChangedEventArgs SyncButtonVisibilityChangedArgs = new(nameof(SyncButtonVisibility));
        private static readonly PropertyChangedEventArgs LpcBypassActiveChangedArgs = new(nameof(LpcBypassActive));
        private static readonly PropertyChangedEventArgs LpcBypassVisibilityChangedArgs = new(nameof(LpcBypassVisibility));
        private static readonly PropertyChangedEventArgs Ipv6RouteActiveChangedArgs = new(nameof(Ipv6RouteActive));
        private static readonly PropertyChangedEventArgs Ipv6BadgeVisibilityChangedArgs = new(nameof(Ipv6BadgeVisibility));
        private static readonly PropertyChangedEventArgs FamilyMismatchActiveChangedArgs = new(nameof(FamilyMismatchActive));
        private static readonly PropertyChangedEventArgs FamilyMismatchVisibilityChangedArgs = new(nameof(FamilyMismatchVisibility));
        private static readonly PropertyChangedEventArgs LevelChangedArgs = new(nameof(Level));
        private static readonly PropertyChangedEventArgs SelfBgmLevelTopChangedArgs = new(nameof(SelfBgmLevelTop));
        private static readonly PropertyChangedEventArgs SelfBgmLevelRChangedArgs = new(nameof(SelfBgmLevelR));
        private static readonly PropertyChangedEventArgs SelfBgmVolumeChangedArgs = new(nameof(SelfBgmVolume));
        private static readonly PropertyChangedEventArgs SelfAppLevelChangedArgs = new(nameof(SelfAppLevel));
        private static readonly PropertyChangedEventArgs SelfAppLevelRChangedArgs = new(nameof(SelfAppLevelR));
    }
}

/*
 * Resolves which settings record and which live ChannelStrip a channel strip window edits, reads
 * the strip's meter values for display, and builds knob and slider rows bound to getter and setter
 * delegates. A control change passes through its row's setter and then Commit, which sets
 * committing around CommitCore; CommitCore pushes the change to the master, self or peer path and
 * then redraws the curves and nav badges. Each row adds a refresher to controlRefreshers so its
 * control can be re-read from settings, and RefreshOpenWindows uses these to repaint other open
 * windows. While isApplying is true, handlers update only what is shown and write nothing. Reverb
 * quality values go either to the strip itself or to the shared room settings, which hold a
 * monitor copy and a send copy, depending on reverbUseRoom.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace PribeZa;

public sealed partial class ChannelStripWindow : Window
{
    /// <summary>
    /// A null position leaves the window where it is; only a supplied point moves it.
    /// </summary>
    public void MoveTo(Windows.Graphics.PointInt32? position)
    {
        if (position is { } p)
            MoveWindow(p);
    }

    /// <summary>
    /// probingDefaults is checked first, so getters evaluated inside ProbeDefault read DefaultStrip
    /// whatever the target. Broadcast and send masters both resolve through MasterStripSourceFor
    /// with MasterRole. Any other target falls through to the peer record, which is created if
    /// peerName has none yet.
    /// </summary>
    private AppSetting.SessionSetting.PeerChannelStrip Strip()
    {
        if (probingDefaults)
            return DefaultStrip;
        if (target == StripTarget.Self) return AppSetting.Instance.sessionSetting.micChannelStrip;
        if (target == StripTarget.SelfMonitor) return AppSetting.Instance.sessionSetting.selfMonitorChannelStrip;
        if (target == StripTarget.MonitorMaster) return AppSetting.Instance.sessionSetting.monitorMasterStrip;
        if (target == StripTarget.BroadcastMaster || target == StripTarget.SendMaster)
            return ChannelStripSettings.MasterStripSourceFor(AppSetting.Instance.sessionSetting, MasterRole);
        return AppSetting.Instance.sessionSetting.GetOrCreatePeerChannelStrip(peerName);
    }

    /// <summary>変更のたびに即座に設定へ届くので、開いているウインドウへ外から届いた値を映す。</summary>
    public static void RefreshOpenWindows(StripTarget? target = null, string? peerName = null)
    {
        // Iterates a copy, so changes to openWindows during a refresh cannot break the
        // enumeration.
        foreach (var window in openWindows.ToArray())
        {
            // A window whose own Commit is still running is skipped, so a refresh triggered from
            // inside that commit does not rewrite its controls.
            if (window.committing) continue;
            // A null target refreshes every window. Peer windows must also match peerName by
            // ordinal comparison. Other targets match on target alone.
            if (target is { } t && (window.target != t ||
                (t == StripTarget.Peer && !string.Equals(window.peerName, peerName, StringComparison.Ordinal))))
                continue;
            // Exceptions are swallowed so one failing window does not stop the rest from
            // refreshing.
            try { window.RefreshControlsFromSettings(); } catch (Exception) { }
        }
    }

    private void Commit()
    {
        RenderDiagnostics.Record("channel-strip-change");
        // The flag is cleared in finally, so it resets even when CommitCore throws.
        committing = true;
        try { CommitCore(); } finally { committing = false; }
    }

    private void CommitCore()
    {
        // Only the master path requests a save here; self and peer changes go through the
        // ChannelStripSettings commit helpers. Every path then redraws the curves and badges.
        if (isMaster)
        {
            ChannelStripSettings.ApplyMasterStrips(AppSetting.Instance);
            AppSetting.RequestSave();
        }
        else if (isAnySelf)
            ChannelStripSettings.CommitSelfChange();
        else
            ChannelStripSettings.CommitPeerChange(peerName);
        RedrawCurve();
        RedrawCompCurve();
        RedrawLimiterCurve();
        RefreshNavBadges();
    }

    private StripMeterView ReadMeters(ChannelStrip? strip)
    {
        // With no live strip, reductions read 0 dB, levels sit at the -120 dB floor and the gate
        // shows as open.
        var state = new StripMeterView
        {
            CompGrDb = strip?.LastGainReductionDb ?? 0f,
            CompDetectorDb = strip?.LastDetectorDb ?? -120f,
            GateLevelDb = strip?.LastGateLevelDb ?? -120f,
            GateOpen = strip?.LastGateOpen ?? true,
            DeEsserGrDb = strip?.LastDeEsserReductionDb ?? 0f,
            LimiterGrDb = strip?.Limiter.LastReductionDb ?? 0f,
            LimiterInputDb = strip?.Limiter.LastInputPeakDb ?? -120f
        };
        // For peers, native meters replace the managed values only when they can be read.
        // Otherwise the managed values stand. Either way the method returns here.
        if (target == StripTarget.Peer)
        {
            if (TryReadNativePeerMeters(peerName, out var pm))
            {
                state.CompGrDb = pm.CompReductionDb;
                state.CompDetectorDb = pm.CompDetectorDb;
                state.GateLevelDb = pm.GateLevelDb;
                state.GateOpen = pm.GateOpen != 0;
                state.DeEsserGrDb = pm.DeEsserReductionDb;
                state.LimiterGrDb = pm.LimiterReductionDb;
                // The native peak is linear, so it is converted to dB like the other inputs.
                state.LimiterInputDb = LinearToDb(pm.Peak);
            }
            return state;
        }
        bool isSelf = target == StripTarget.Self;
        bool isSelfMonitor = target == StripTarget.SelfMonitor;
        bool isMonitorMaster = target == StripTarget.MonitorMaster;
        bool isSendMaster = target == StripTarget.SendMaster;
        // BroadcastMaster has no diagnostics group below, so it keeps the managed values.
        if (!isSelf && !isSelfMonitor && !isMonitorMaster && !isSendMaster) return state;
        var bridge = AsioManager.InstanceOrNull?.NativeCore;
        // If the native core is absent or diagnostics fail, the managed values from the live strip
        // are returned.
        if (bridge == null || !bridge.TryGetDiagnostics(out var d)) return state;
        // Each target reads its own diagnostics group: Self reads the mic pre-strip fields and
        // SelfMonitor reads the plain Strip fields.
        if (isSelf)
        {
            state.CompGrDb = d.MicPreStripCompReductionDb;
            state.CompDetectorDb = d.MicPreStripCompDetectorDb;
            state.GateLevelDb = d.MicPreStripGateLevelDb;
            state.GateOpen = d.MicPreStripGateOpen != 0;
            state.DeEsserGrDb = d.MicPreStripDeEsserReductionDb;
            state.LimiterGrDb = d.MicPreStripLimiterReductionDb;
            state.LimiterInputDb = LinearToDb(d.MicPreStripPeak);
        }
        else if (isSelfMonitor)
        {
            state.CompGrDb = d.StripCompReductionDb;
            state.CompDetectorDb = d.StripCompDetectorDb;
            state.GateLevelDb = d.StripGateLevelDb;
            state.GateOpen = d.StripGateOpen != 0;
            state.DeEsserGrDb = d.StripDeEsserReductionDb;
            state.LimiterGrDb = d.StripLimiterReductionDb;
            state.LimiterInputDb = LinearToDb(d.StripPeak);
        }
        else if (isSendMaster)
        {
            state.CompGrDb = d.SendMasterStripCompReductionDb;
            state.CompDetectorDb = d.SendMasterStripCompDetectorDb;
            state.GateLevelDb = d.SendMasterStripGateLevelDb;
            state.GateOpen = d.SendMasterStripGateOpen != 0;
            state.DeEsserGrDb = d.SendMasterStripDeEsserReductionDb;
            state.LimiterGrDb = d.SendMasterStripLimiterReductionDb;
            state.LimiterInputDb = LinearToDb(d.SendMasterStripPeak);
        }
        else
        {
            // Only MonitorMaster reaches this branch, and it reads the MasterStrip fields.
            state.CompGrDb = d.MasterStripCompReductionDb;
            state.CompDetectorDb = d.MasterStripCompDetectorDb;
            state.GateLevelDb = d.MasterStripGateLevelDb;
            state.GateOpen = d.MasterStripGateOpen != 0;
            state.DeEsserGrDb = d.MasterStripDeEsserReductionDb;
            state.LimiterGrDb = d.MasterStripLimiterReductionDb;
            state.LimiterInputDb = LinearToDb(d.MasterStripPeak);
        }
        return state;
    }

    private static float LinearToDb(float linear)
    {
        // Uses 20·log10 of the amplitude, so 1.0 gives 0 dB and 0.5 gives about -6.02 dB. Values
        // at or below 1e-7, including zero and negatives, are pinned to -120 dB instead of being
        // computed.
        return linear > 1e-7f ? (float)(20.0 * Math.Log10(linear)) : -120f;
    }

    /// <summary>
    /// Native meters are read only when the native core, the session client and
    /// IsNativeMonitorBgmActive are all present. The peer name must also map to a native index. On
    /// any failure meters stays default and false is returned.
    /// </summary>
    private static bool TryReadNativePeerMeters(string? name, out NativeBridge.NativeAudioCoreInterop.SsAudioPeerStripMeters meters)
    {
        meters = default;
        var asio = AsioManager.InstanceOrNull;
        var bridge = asio?.NativeCore;
        var client = SessionManager.Instance.Client;
        if (bridge == null || client == null || asio is not { IsNativeMonitorBgmActive: true })
            return false;
        if (!client.TryGetNativePeerIndex(name, out int idx))
            return false;
        return bridge.TryReadPeerStripMeters(idx, out meters);
    }

    /// <summary>
    /// Self reads the "mic" stream of the send mixer, SelfMonitor the "local" stream of the
    /// playback mixer, and peers the playback stream keyed by peer name. Returns null when the
    /// mixer or stream is missing.
    /// </summary>
    private ChannelStrip? TargetStrip()
    {
        var session = SessionManager.Instance;
        if (target == StripTarget.MonitorMaster) return session.PlaybackAudioMixer?.MasterStrip;
        if (target == StripTarget.BroadcastMaster) return session.BroadcastMixer?.MasterStrip;
        if (target == StripTarget.SendMaster) return session.SendAudioMixer?.MasterStrip;
        if (target == StripTarget.Self) return session.SendAudioMixer?.GetStream("mic")?.Strip;
        string key = target == StripTarget.SelfMonitor ? "local" : peerName;
        return session.PlaybackAudioMixer?.GetStream(key)?.Strip;
    }

    /// <summary>
    /// Only the three master targets have a mixer; self and peer targets get null.
    /// </summary>
    private AudioMixer? TargetMixer()
    {
        var session = SessionManager.Instance;
        return target == StripTarget.MonitorMaster ? session.PlaybackAudioMixer
            : target == StripTarget.BroadcastMaster ? session.BroadcastMixer
            : target == StripTarget.SendMaster ? session.SendAudioMixer
            : null;
    }

    private static AppSetting.SessionSetting.ReverbSetting Room()
        => AppSetting.Instance.sessionSetting.monitorReverb;

    /// <summary>
    /// The self strip keeps its reverb send in a session-level field rather than in the strip
    /// record.
    /// </summary>
    private double GetReverbSend()
        => isSelf ? AppSetting.Instance.sessionSetting.micReverbSendToMonitor : Strip().reverbSend;

    private void SetReverbSend(double v)
    {
        // Values are clamped to 0..1, so 1.3 is stored as 1.
        float f = (float)Math.Clamp(v, 0, 1);
        if (isSelf) AppSetting.Instance.sessionSetting.micReverbSendToMonitor = f;
        else Strip().reverbSend = f;
    }

    /// <summary>ルームの残響パラメーターは、モニター用と送出用の両方へ同じ値として適用する。</summary>
    private static void SetRoomParam(Action<AppSetting.SessionSetting.ReverbSetting> apply)
    {
        var s = AppSetting.Instance.sessionSetting;
        apply(s.monitorReverb);
        apply(s.sendReverb);
    }

    /// <summary>
    /// Self targets never use the room, whatever their strip's flag says.
    /// </summary>
    private bool UsesRoomReverb => !isAnySelf && Strip().reverbUseRoom;

    private double GetQuality(Func<AppSetting.SessionSetting.ReverbSetting, float> fromRoom,
        Func<AppSetting.SessionSetting.PeerChannelStrip, float> fromStrip)
    {
        // Room reads come from monitorReverb only. Writes go to both copies through SetRoomParam,
        // so the two stay equal.
        return UsesRoomReverb ? fromRoom(Room()) : fromStrip(Strip());
    }

    private void SetQuality(Action<AppSetting.SessionSetting.ReverbSetting> toRoom,
        Action<AppSetting.SessionSetting.PeerChannelStrip> toStrip)
    {
        if (UsesRoomReverb) SetRoomParam(toRoom); else toStrip(Strip());
    }

    private void OnUseRoomReverbChanged()
    {
        // Self targets ignore this checkbox entirely.
        if (isApplying || isAnySelf) return;
        var strip = Strip();
        bool useRoom = useRoomReverbCheck.IsChecked == true;
        if (!useRoom && strip.reverbUseRoom)
        {
            // 離れた瞬間にルームの値を個別の設定へ写しておく（以前の個別値へ戻さない）
            var room = Room();
            strip.reverbDecaySec = room.decaySec;
            strip.reverbDamping = room.damping;
            strip.reverbBandwidth = room.bandwidth;
            strip.reverbPreDelayMs = room.preDelayMs;
        }
        else if (useRoom && !strip.reverbUseRoom && target == StripTarget.Peer)
        {
            // ルームへ入るときは他チャンネルの最大の送り量にそろえる
            strip.reverbSend = ChannelStripSettings.GetMaxPeerReverbSend();
        }
        // The flag is set before the refresh, so the quality controls then read from the side just
        // chosen. Commit comes last, after both the strip and the controls agree.
        strip.reverbUseRoom = useRoom;
        RefreshControlsFromSettings();
        Commit();
    }

    /// <summary>自分以外の全チャンネルの残響を、モニタールームの設定にそろえ、以後もそろえ続ける。</summary>
    private void ApplyReverbQualityToAll()
    {
        // If this strip is not yet on the room, its current values are copied into both room
        // copies first. The room then takes over the values that were on screen.
        var session = AppSetting.Instance.sessionSetting;
        if (!UsesRoomReverb)
        {
            // ルーム基準にする前に、現在の個別の値をルームへ写す
            var strip = Strip();
            SetRoomParam(r =>
            {
                r.decaySec = strip.reverbDecaySec;
                r.damping = strip.reverbDamping;
                r.bandwidth = strip.reverbBandwidth;
                r.preDelayMs = strip.reverbPreDelayMs;
            });
        }
        // Only entries in peerChannelStrips are switched to the room here.
        foreach (var peerStrip in session.peerChannelStrips)
            peerStrip.reverbUseRoom = true;
        RefreshControlsFromSettings();
        // Self and all peers are re-applied before Commit. Afterwards the room page and every
        // other open window are refreshed, this one included, since committing is already cleared.
        ChannelStripSettings.ApplySelf(AppSetting.Instance);
        ChannelStripSettings.ApplyAllPeers(AppSetting.Instance);
        Commit();
        if (App.MainWindow?.CurrentPage is LSSS_Room room) room.RefreshAllStripUi();
        RefreshOpenWindows();
    }

    private void OnDeEssListenChanged()
    {
        if (isApplying) return;
        Strip().deEsserListen = deEssListenCheck.IsChecked == true;
        Commit();
    }

    private void OnEnhancerListenChanged()
    {
        if (isApplying) return;
        Strip().enhancerListen = enhancerListenCheck.IsChecked == true;
        Commit();
    }

    private void OnDelayPingPongChanged()
    {
        if (isApplying) return;
        Strip().delayPingPong = delayPingPongCheck.IsChecked == true;
        Commit();
    }

    /// <summary>キャラクターは 0 が偶で 1 が奇。両端に名前を付け、間は数値で示す。</summary>
    private static string FormatEnhancerCharacter(double v)
    {
        // Values within 0.02 of either end show the end names. Between them, 0.3 shows as 偶70:奇30.
        if (v <= 0.02) return "柔らかい";
        if (v >= 0.98) return "硬い";
        return $"偶{((1.0 - v) * 100.0):0}:奇{v * 100.0:0}";
    }

    private void OnHpfCheckChanged()
    {
        // Enabling the slider runs before the isApplying check, so it follows the checkbox even
        // during programmatic updates.
        UpdateHpfRowVisibility();
        if (isApplying) return;
        bool enabled = hpfCheck.IsChecked == true;
        // Off is stored as 0 Hz. On reads the log slider mapped between CurveMinHz and 400 Hz.
        float freq = enabled
            ? (float)SliderToLog(hpfSlider.Value, CurveMinHz, 400d)
            : 0f;
        Strip().hpfHz = freq;
        Commit();
    }

    private void UpdateHpfRowVisibility()
    {
        hpfSlider.IsEnabled = hpfCheck.IsChecked == true;
    }

    private static AppSetting.SessionSetting.PeerChannelStrip DefaultStrip => defaultStrip.Value;

    /// <summary>ウインドウの幅に合わせて折り返すノブの列</summary>
    private static FlowRowPanel CreateKnobRow() => new() { ColumnSpacing = 4, RowSpacing = 10 };

    private static void StyleBandKnob(RotaryKnob knob, int band, bool primary, string description)
    {
        // Primary knobs are larger and take the band's header color for their label. Every knob's
        // tooltip is its description followed by KnobHelp.
        knob.KnobSize = primary ? BandKnobSize : SubKnobSize;
        knob.ArcBrush = BandHandleBrush(band);
        if (primary)
            knob.LabelBrush = BandHeaderBrush(band);
        ToolTipService.SetToolTip(knob, description + "。" + KnobHelp);
    }

    private RotaryKnob AddGainRow(Panel host, string label, Func<float> get, Action<double> set)
    {
        // Gain rows are linear from -12 to +12 dB in 0.1 steps, so the knob also gets a 0 dB
        // origin mark.
        return AddRow(host, label, -12.0, 12d, 0.1, () => get(), set, v => $"{v:F1} dB", false);
    }

    private RotaryKnob AddLogRow(Panel host, string label, double min, double max,
        Func<double> get, Action<double> set, Func<double, string> fmt, double? resetTo = null)
    {
        // Log rows move in whole slider units between 0 and SliderUnits, and the physical value
        // comes from SliderToLog.
        return AddRow(host, label, min, max, 1.0, get, set, fmt, true, resetTo: resetTo);
    }

    private RotaryKnob AddRow(Panel host, string label, double min, double max, double step,
        Func<double> get, Action<double> set, Func<double, string> fmt, bool isLog,
        Action? onChanged = null, double? resetTo = null, Func<double, (string Number, string Unit)>? knobText = null)
    {
        double initial = get();
        // Unless resetTo is given, the reset value comes from running the same getter against
        // DefaultStrip.
        double defaultValue = resetTo ?? ProbeDefault(get);
        double range = max - min;
        // Linear keyboard steps are fixed fractions of the range rounded to step. For -12..12 with
        // step 0.1, SmallChange is round(24/50/0.1)·0.1 = 0.5 and LargeChange is 24/10 = 2.4. A
        // NaN default leaves the knob with no reset value.
        var knob = new RotaryKnob
        {
            Minimum = isLog ? 0 : min,
            Maximum = isLog ? SliderUnits : max,
            Step = isLog ? 1.0 : step,
            SmallChange = isLog ? 20d : Math.Max(step, Math.Round(range / 50.0 / step) * step),
            LargeChange = isLog ? 100.0 : Math.Max(step, Math.Round(range / 10.0 / step) * step),
            Value = ToKnob(initial),
            // 範囲が 0 をまたぐ値はノブに 0 の印を付ける
            Origin = !isLog && min < 0 && max > 0 ? 0 : double.NaN,
            ResetValue = double.IsNaN(defaultValue) ? double.NaN : ToKnob(Math.Clamp(defaultValue, min, max)),
            Label = label,
            Width = KnobCellWidth,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        ApplyKnobUnit(knob, initial);
        ToolTipService.SetToolTip(knob, KnobHelp);
        // The knob position is converted back to a physical value. The display is always updated,
        // but the value is written only when isApplying is false. A supplied onChanged replaces
        // Commit.
        knob.ValueChanged += (_, e) =>
        {
            double physical = isLog ? SliderToLog(e.NewValue, min, max) : e.NewValue;
            ApplyKnobUnit(knob, physical);
            if (isApplying) return;
            set(physical);
            if (onChanged != null)
                onChanged();
            else
                Commit();
        };
        // Right-click offers the current formatted value for editing. Unparseable input is
        // ignored. Log values are mapped back to slider units, and linear values are rounded to
        // the knob step.
        knob.RightTapped += (_, e) => PromptNumericEntry(label + " の数値を入力",
            fmt(isLog ? SliderToLog(knob.Value, min, max) : knob.Value),
            text =>
            {
                var value = ParseKnobInput(text, min, max);
                if (value is not { } parsed) return;
                if (isLog)
                    knob.Value = LogToSlider(parsed, min, max);
                else
                    knob.Value = NumericEntryPolicy.RoundToStep(parsed, knob.Step);
            }, e);
        // The refresher re-reads the getter, so outside changes to settings reach the knob.
        controlRefreshers.Add(() =>
        {
            double v = get();
            knob.Value = ToKnob(v);
            ApplyKnobUnit(knob, v);
        });
        host.Children.Add(knob);
        return knob;

        double ToKnob(double physical) => isLog ? LogToSlider(physical, min, max) : physical;

        // Shows the physical value on the knob as number and unit.
        void ApplyKnobUnit(RotaryKnob k, double physical)
        {
            var (number, unit) = knobText != null ? knobText(physical) : KnobTexts(fmt(physical));
            k.ValueDisplay = number;
            k.UnitDisplay = unit;
        }
    }

    /// <summary>表示文字列を数値と単位に分け、1000 以上の Hz は kHz、ms は秒へ換算する（4桁にしない）</summary>
    internal static (string Number, string Unit) KnobTexts(string text)
    {
        // The text is split at its first space; with no space the whole text is the number and the
        // unit is empty. " 以上" in the unit becomes "〜". For example, "1500 Hz" gives ("1.5",
        // "kHz"), "2500 ms" gives ("2.50", "秒"), and "800 Hz" is unchanged.
        int space = text.IndexOf(' ');
        if (space < 0) return (text, "");
        string number = text[..space];
        string unit = text[(space + 1)..].Replace(" 以上", "〜", StringComparison.Ordinal);
        // At or above 1000, the value is divided by 1000. Hz becomes kHz with one
        // decimal, and ms becomes seconds with two decimals.
        if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && Math.Abs(value) >= 1000d)
        {
            if (unit.StartsWith("Hz", StringComparison.Ordinal))
                return ((value / 1000d).ToString("0.0", CultureInfo.InvariantCulture), "k" + unit);
            if (unit == "ms")
                return ((value / 1000d).ToString("0.00", CultureInfo.InvariantCulture), "秒");
        }
        return (number, unit);
    }

    /// <summary>単位付きの数値や % 表記を受け付け、範囲内に収めて返す。</summary>
    internal static double? ParseKnobInput(string text, double min, double max)
    {
        // Only the first matching suffix in list order is removed, case-insensitively. kHz is
        // tested before k and Hz, and dBFS before dB. For example, "2.5kHz" becomes 2.5 × 1000 =
        // 2500.
        string normalized = NumericEntryPolicy.Normalize(text);
        double displayScale = 1;
        foreach (var (suffix, scale) in new (string, double)[]
        {
            ("kHz", 1000d), ("k", 1000d), ("Hz", 1),
            ("dBFS", 1), ("dB", 1), ("ms", 1), ("秒", 1000d),
            ("半音", 1), ("以上", 1), (":1", 1)
        })
        {
            if (!normalized.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
            normalized = normalized[..^suffix.Length];
            displayScale = scale;
            break;
        }
        // A percent sign divides by 100. For ranges that top out at 1 or less, a bare number above
        // 1 is also read as a percent, so "30" becomes 0.3.
        bool percent = normalized.EndsWith('%');
        if (percent) normalized = normalized[..^1];
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
            !double.IsFinite(value)) return null;
        if (percent || max <= 1 && value > 1)
            value /= 100;
        // Thousand-scaled suffixes count as plain numbers when max is 100 or less. Every result is
        // clamped to the range, and unparseable or non-finite input returns null.
        if (displayScale == 1000d && max <= 100) displayScale = 1;
        return Math.Clamp(value * displayScale, min, max);
    }

    private double ProbeDefault(Func<double> get)
    {
        // While the flag is set, Strip returns DefaultStrip. A getter that throws yields NaN,
        // which AddRow treats as having no reset value. The flag is cleared in finally.
        probingDefaults = true;
        try { return get(); } catch { return double.NaN; } finally { probingDefaults = false; }
    }

    private Slider AddSliderRow(Panel host, string label, double min, double max, double step,
        Func<double> get, Action<double> set, Func<double, string> fmt, bool isLog, Action? onChanged = null)
    {
        double initial = get();
        var valueText = new TextBlock
        {
            Text = fmt(initial),
            FontSize = 11,
            Opacity = 0.72,
            MinWidth = 74,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        var slider = new Slider
        {
            Minimum = isLog ? 0 : min,
            Maximum = isLog ? SliderUnits : max,
            StepFrequency = isLog ? 1.0 : step,
            SmallChange = isLog ? 1.0 : step,
            Value = isLog ? LogToSlider(initial, min, max) : initial,
            IsThumbToolTipEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };

        // Unlike the knob rows, a supplied onChanged runs instead of Commit, and the value text
        // updates even while isApplying is true.
        slider.ValueChanged += (_, e) =>
        {
            double physical = isLog ? SliderToLog(e.NewValue, min, max) : e.NewValue;
            valueText.Text = fmt(physical);
            if (isApplying) return;
            set(physical);
            if (onChanged != null)
                onChanged();
            else
                Commit();
        };

        slider.DoubleTapped += (_, e) =>
        {
            // Double-tap sets a linear slider to 0 and leaves a log slider as it is. In both cases
            // the event is marked handled.
            if (!isLog) slider.Value = 0;
            e.Handled = true;
        };

        controlRefreshers.Add(() =>
        {
            double v = get();
            slider.Value = isLog ? LogToSlider(v, min, max) : v;
            valueText.Text = fmt(v);
        });

        // The entry prompt shows the range and the current value. Parsed text is turned back into
        // slider units, or null when it cannot be read.
        SliderValueEntry.Attach(slider, () => new SliderEntrySpec(
            $"{label}: {fmt(min)} 〜 {fmt(max)}",
            fmt(isLog ? SliderToLog(slider.Value, min, max) : slider.Value),
            text =>
            {
                double? physical = ParseKnobInput(text, min, max);
                if (physical is not { } value) return null;
                return isLog ? LogToSlider(value, min, max) : NumericEntryPolicy.RoundToStep(value, step);
            }));

        // The row uses three columns: an 86-pixel label, a slider that stretches, and the value
        // text sized to its content.
        var grid = new Microsoft.UI.Xaml.Controls.Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 12,
            Opacity = 0.85,
            VerticalAlignment = VerticalAlignment.Center
        };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(labelText, 0);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(slider, 1);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(valueText, 2);

        grid.Children.Add(labelText);
        grid.Children.Add(slider);
        grid.Children.Add(valueText);
        host.Children.Add(grid);
        return slider;
    }

    /// <summary>
    /// Returns the mic noise suppressor settings from the session.
    /// </summary>
    private static AppSetting.SessionSetting.NoiseSuppressorSetting Ns()
        => AppSetting.Instance.sessionSetting.micNoiseSuppressor;
}

/*
 * Holds the state and event handlers behind the per-item panels of the item settings window. Each
 * nested class keeps a reference to an item state and to the controls it has to adjust. Its
 * methods take incoming values, convert them (enum casts, percent to fraction, seconds to
 * milliseconds, table lookups) and write them into that state. Some methods also show, hide,
 * enable or disable related controls so that only the fields that matter stay active.
 * SkippedSongsList and cmi poll on a DispatcherQueueTimer and stop the owner's shared liveTimer
 * when the window closes. Changes that must reach the running item go through
 * owner.ApplyDraftImmediately or owner.EditRuntime.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace PribeZa;

sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin
{
    sealed partial class SkippedSongsList
    {
        /// <summary>
        /// Passes every selected title to owner.UnskipSetlistSongs in one call. If the callback
        /// throws, the exception message appears in owner.error instead of propagating.
        /// </summary>
        internal void RemoveSelected(object sender, RoutedEventArgs e)
        {
            var selected = new List<string> ();
            // The list is filled only with strings by Refresh, so the pattern check just keeps the
            // selected titles.
            foreach (object item in view!.SelectedItems)
                if (item is string title)
                    selected.Add (title);
            // With nothing selected the method returns before touching the error text, so an
            // earlier message stays visible.
            if (selected.Count == 0)
                return;
            // The error text is cleared first so an old message does not survive a successful
            // unskip.
            owner.error.Text = "";
            try
            {
                // With no callback assigned, this does nothing and the error text stays empty.
                owner.UnskipSetlistSongs?.Invoke (selected);
            }
            catch (Exception exception)
            {
                owner.error.Text = exception.Message;
            }
        }
        /// <summary>
        /// Rebuilds the summary and skipped-song list from the live item when owner.readLive gives
        /// a setlist item. Otherwise it falls back to the draft, so the panel still shows something
        /// before the item runs.
        /// </summary>
        internal void Refresh()
        {
            // If readLive returns a non-setlist item, the as-cast yields null and the draft is
            // used. The draft itself is cast directly, so it must be a WorldSetlistItemState.
            var item = owner.readLive?.Invoke () as WorldSetlistItemState ?? (WorldSetlistItemState) owner.draft;
            // Skips the rebuild when both the content sequence and the entry count match what is
            // already shown. Without this, every timer tick would clear the list and lose the
            // user's selection.
            if (item.ContentSequence == shownSequence && item.Entries.Count == shownEntries)
                return;
            shownSequence = item.ContentSequence;
            shownEntries = item.Entries.Count;
            // The summary reports how many songs are in the list now and how many are skipped.
            summary.Text = $"いま一覧に {item.Entries.Count} 曲、載せない曲は {item.SkippedSongs.Count} 曲です。";
            // The list is cleared and refilled from scratch, so its order always follows
            // item.SkippedSongs.
            view!.Items.Clear ();
            foreach (var title in item.SkippedSongs)
                view.Items.Add (title);
            // When no songs are skipped, the empty placeholder replaces the list, and the remove
            // button is hidden along with the list.
            bool isEmpty = item.SkippedSongs.Count == 0;
            empty!.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
            view.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;
            remove!.Visibility = view.Visibility;
            // The refilled list has no selection, so the remove button starts disabled.
            remove.IsEnabled = false;
        }
        /// <summary>
        /// Runs on each tick of the owner's live timer. It is cheap when nothing has changed
        /// because Refresh exits early.
        /// </summary>
        internal void OnTimerTick(DispatcherQueueTimer timer, object? sender)
        {
            this.Refresh ();
        }
        /// <summary>
        /// Stops and clears owner.liveTimer so no tick reaches this panel after the window closes.
        /// cmi.OnClosed resets the same shared field.
        /// </summary>
        internal void OnClosed(object sender, WindowEventArgs args)
        {
            owner.liveTimer?.Stop ();
            owner.liveTimer = null;
        }
    }
    /// <summary>
    /// Spout sender picker for one WorldSpoutInputItemState. The names list runs parallel to
    /// combo.Items, index by index. Index 0 is the empty name meaning no sender is specified. Then
    /// come the listed senders, and last a saved name that was not found, if there is one.
    /// </summary>
    sealed class cmi
    {
        /// <summary>
        /// filling is true while FillSenders rebuilds the combo, so the SelectionChanged events
        /// raised by Clear and by setting SelectedIndex are ignored by OnSenderChanged.
        /// </summary>
        public bool filling; public List<string> names; public ComboBox combo;
        public WorldSpoutInputItemState spout;
        public WorldItemSettingsWindow owner; public TextBlock status;
        /// <summary>
        /// Rebuilds names and combo items from the current sender list, then selects the saved
        /// sender.
        /// </summary>
        internal void FillSenders()
        {
            this.filling = true;
            try
            {
                // Passes the current own output name, or an empty string when there is no
                // WorldSpoutInputs.Current.
                var senders = WorldSpoutInputs.ListSelectableSenders (WorldSpoutInputs.Current?.OwnOutputName ?? "");
                this.names!.Clear();
                this.combo!.Items.Clear();
                this.names.Add ("");
                // The label of the unspecified entry names the first sender in the list when at
                // least one sender exists.
                this.combo.Items.Add (senders.Count > 0 ? $"指定なし（一覧の先頭: {senders [0].Name}）" : "指定なし（一覧の先頭）");
                foreach (var sender in senders)
                {
                    this.names.Add (sender.Name);
                    this.combo.Items.Add (sender.Name);
                }
                // A saved sender that is missing now is still added, with a "not found" suffix.
                // This keeps the setting from silently falling back to unspecified after a
                // refresh.
                if (this.spout!.SenderName.Length > 0 && !this.names.Contains (this.spout.SenderName))
                {
                    this.names.Add (this.spout.SenderName);
                    this.combo.Items.Add ($"{this.spout.SenderName}（見つかりません）");
                }
                // Example: saved "Cam" is missing and the senders are A and B, so names is ["",
                // "A", "B", "Cam"] and index 3 is selected. An empty SenderName matches index 0.
                // Math.Max only guards against -1.
                this.combo.SelectedIndex = Math.Max (0, this.names.IndexOf (this.spout.SenderName));
            }
            finally
            {
                // Cleared in finally so a failure while listing senders cannot leave later
                // selections ignored forever.
                this.filling = false;
            }
        }
        internal void OnSenderChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events raised during FillSenders, and also the -1 index that appears while
            // the combo is cleared.
            if (this.filling || this.combo!.SelectedIndex < 0 || this.combo.SelectedIndex >= this.names!.Count)
                return;
            // Maps the combo index back through the parallel names list. Choosing index 0 stores
            // the empty name.
            this.spout!.SenderName = this.names [this.combo.SelectedIndex];
            // A sender change is pushed to the running item at once instead of waiting for a later
            // apply.
            this.owner.ApplyDraftImmediately ();
        }
        internal void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            this.FillSenders ();
        }
        /// <summary>
        /// The value is cast straight to the enum, so the option order must match the numeric
        /// values of WorldSpoutAlphaMode. The same holds for SetFit and WorldSpoutFit.
        /// </summary>
        internal void SetAlphaMode(int value)
        {
            this.spout!.AlphaMode = (WorldSpoutAlphaMode) value;
        }
        internal void SetFit(int value)
        {
            this.spout!.Fit = (WorldSpoutFit) value;
        }
        /// <summary>
        /// Shows a hint that reception starts once the item appears in the world while the status
        /// is Unknown. That includes the case where no WorldSpoutInputs.Current exists. Any other
        /// state shows its Describe text.
        /// </summary>
        internal void UpdateStatus()
        {
            var status = WorldSpoutInputs.Current?.StatusOf (this.spout!.ItemId) ?? WorldSpoutInputStatus.Unknown;
            this.status!.Text = status.State == WorldSpoutInputState.Unknown ? "ワールドに表示されると受信を始めます" : status.Describe ();
        }
        internal void OnTimerTick(DispatcherQueueTimer timer, object? sender)
        {
            this.UpdateStatus ();
        }
        /// <summary>
        /// Same shutdown as SkippedSongsList.OnClosed, acting on the same owner.liveTimer field.
        /// </summary>
        internal void OnClosed(object sender, WindowEventArgs args)
        {
            this.owner.liveTimer?.Stop ();
            this.owner.liveTimer = null;
        }
    }
    /// <summary>
    /// Setters for a YouTube commenters item. Each setter writes straight into item. SetMode also
    /// re-evaluates which controls are usable.
    /// </summary>
    sealed class cmq
    {
        public WorldYouTubeCommentersItemState item;
        /// <summary>
        /// These controls may be null, so every use in UpdateEnabled is null-checked.
        /// </summary>
        public NumberBox? size, speed, line;
        public ToggleSwitch? autoStart, twinkle;
        /// <summary>
        /// Font size is disabled only in Fit mode. Speed, line spacing and auto start are enabled
        /// only in Credits mode, and twinkle only in Fit mode.
        /// </summary>
        internal void UpdateEnabled()
        {
            bool credits = item.Mode == YouTubeCommentersMode.Credits;
            if (this.size is not null)
                this.size.IsEnabled = item.Mode != YouTubeCommentersMode.Fit;
            if (this.speed is not null)
                this.speed.IsEnabled = credits;
            if (this.line is not null)
                this.line.IsEnabled = credits;
            if (this.autoStart is not null)
                this.autoStart.IsEnabled = credits;
            if (this.twinkle is not null)
                this.twinkle.IsEnabled = item.Mode == YouTubeCommentersMode.Fit;
        }
        internal void SetMode(int value)
        {
            // Casts the combo index to the mode enum, then updates enabled states so they follow
            // the new mode at once.
            item.Mode = (YouTubeCommentersMode)value;
            UpdateEnabled ();
        }
        internal void SetFontSize(double value)
        {
            item.FontSize = (float) value;
        }
        internal void SetCreditsSpeed(double value)
        {
            // Rounded to the nearest whole number, so 2.6 is stored as 3. Line spacing is rounded
            // the same way.
            item.CreditsSpeed = (int) Math.Round (value);
        }
        internal void SetLineSpacing(double value)
        {
            item.LineSpacing = (int) Math.Round (value);
        }
        internal void SetAutoStart(bool value)
        {
            item.AutoStart = value;
        }
        internal void SetTwinkle(bool value)
        {
            item.Twinkle = value;
        }
        internal void SetHighlightColor(WorldColor value)
        {
            item.HighlightColor = value;
        }
        internal void SetShowHeader(bool value)
        {
            item.ShowHeader = value;
        }
        internal void SetHeaderText(string value)
        {
            item.HeaderText = value;
        }
        internal void SetHeaderCount(bool value)
        {
            item.HeaderCount = value;
        }
    }
    /// <summary>
    /// Shared setter bag for many item kinds. Each field points at one item state. A setter touches
    /// only its own field and asserts it is non-null, so it must be wired only for the matching
    /// item kind. owner gives access to the window for runtime edits and form rebuilds.
    /// </summary>
    sealed class cms
    {
        public WorldClockItemState clock;
        public WorldCalendarItemState calendar;
        public WorldCountdownItemState countdown;
        public WorldCountupItemState countup;
        public WorldLyricsItemState lyrics;
        public WorldMovingLightItemState movingLight;
        public WorldCustomTextItemState customText;
        public WorldCurrentTopicItemState currentTopic;
        public WorldShapeItemState shape;
        public WorldPictureItemState picture;
        public WorldBpmItemState bpm;
        public WorldCounterItemState counter;
        public WorldVoiceGraphItemState voiceGraph;
        public WorldDiceItemState dice;
        public WorldTicTacToeItemState ticTacToe;
        public WorldOthelloItemState othello;
        public WorldPongItemState pong;
        public WorldItemSettingsWindow owner;
        internal void SetClockStyle(int value)
        {
            // Index 1 means analog. Any other index selects the digital face.
            this.clock!.IsAnalog = value == 1;
        }
        internal void SetClock24Hour(bool value)
        {
            this.clock!.Is24Hour = value;
        }
        internal void SetClockShowSeconds(bool value)
        {
            this.clock!.ShowSeconds = value;
        }
        internal void SetHandThickness(double value)
        {
            this.clock!.HandThickness = (float) value;
        }
        internal void SetHandColor(WorldColor value)
        {
            this.clock!.HandColor = value;
        }
        internal void SetFaceColor(WorldColor value)
        {
            this.clock!.FaceColor = value;
        }
        internal void SetWeekStart(int value)
        {
            // Index 0 means weeks start on Sunday. Any other index stores false.
            this.calendar!.SundayStart = value == 0;
        }
        internal void SetCalendarBackground(WorldColor value)
        {
            this.calendar!.BackgroundColor = value;
        }
        internal void SetCountdownStart(long value)
        {
            // The long from the duration fields is narrowed to int. cmt limits it to at most
            // 359999 seconds.
            this.countdown!.StartSeconds = (int) value;
        }
        /// <summary>
        /// Used to find which emote option matches the stored id. The ordinal comparison makes it
        /// case-sensitive and exact.
        /// </summary>
        internal bool IsSelectedCompletionEmote((string Id, string Label) option)
        {
            return string.Equals (option.Id, this.countdown!.CompletionEmote, StringComparison.Ordinal);
        }
        internal void SetShowNextLyrics(bool value)
        {
            this.lyrics!.ShowNextLyrics = value;
        }
        internal void SetLightMount(int value)
        {
            this.movingLight!.Mount = (WorldMovingLightMount) value;
        }
        internal void SetSwingRate(int value)
        {
            // The index selects an entry of WorldMovingLightItemState.SwingRates. The option order
            // must match that table.
            this.movingLight!.SwingRate = WorldMovingLightItemState.SwingRates [value];
        }
        internal void SetLightCount(double value)
        {
            this.movingLight!.LightCount = (int) value;
        }
        internal void SetSwingAngle(double value)
        {
            this.movingLight!.SwingAngle = (float) value;
        }
        internal void SetBeamAngle(double value)
        {
            this.movingLight!.BeamAngle = (float) value;
        }
        internal void SetMirror(bool value)
        {
            this.movingLight!.Mirror = value;
        }
        internal void SetBrightness(double value)
        {
            // Converts percent to a fraction, so 75 becomes 0.75. SetReactDepth converts the same
            // way.
            this.movingLight!.Brightness = (float) (value / 100.0);
        }
        internal void SetLightColor(WorldColor value)
        {
            this.movingLight!.LightColor = value;
        }
        internal void SetVaryHue(bool value)
        {
            this.movingLight!.VaryHue = value;
        }
        internal void SetMoodColor(bool value)
        {
            this.movingLight!.MoodColor = value;
        }
        internal void SetVolumeReact(bool value)
        {
            this.movingLight!.VolumeReact = value;
        }
        internal void SetReactBand(int value)
        {
            this.movingLight!.ReactBand = (WorldMovingLightBand) value;
        }
        internal void SetReactDepth(double value)
        {
            this.movingLight!.ReactDepth = (float) (value / 100.0);
        }
        internal void SetBeatStrobe(bool value)
        {
            this.movingLight!.BeatStrobe = value;
        }
        internal void SetShowPool(bool value)
        {
            this.movingLight!.ShowPool = value;
        }
        internal void SetCustomText(string value)
        {
            this.customText!.Content = value;
        }
        internal void SetClipboardMonitoring(bool value)
        {
            this.currentTopic!.ClipboardMonitoringEnabled = value;
        }
        internal void SetTopicChangeSound(bool value)
        {
            this.currentTopic!.TopicChangeSoundEnabled = value;
        }
        /// <summary>
        /// Writes the topic into the draft and, through EditRuntime, into the running topic item as
        /// well. Other item kinds reached by EditRuntime are left alone.
        /// </summary>
        internal void SetCurrentTopic(string value)
        {
            this.currentTopic!.SetCurrentTopic (value);
            this.owner.EditRuntime (item =>
            {
                if (item is WorldCurrentTopicItemState topic)
                    topic.SetCurrentTopic (value);
            });
        }
        internal void SetCornerRadius(double value)
        {
            this.shape!.CornerRadius = (float) value;
        }
        internal void SetTrapezoidTop(double value)
        {
            // Converts percent to a ratio, so 40 becomes 0.4. The other trapezoid, parallelogram
            // and triangle ratios below use the same conversion.
            this.shape!.TrapezoidTopRatio = (float) value / 100f;
        }
        internal void SetTrapezoidBottom(double value)
        {
            this.shape!.TrapezoidBottomRatio = (float) value / 100f;
        }
        internal void SetParallelogramEdge(double value)
        {
            this.shape!.ParallelogramEdgeRatio = (float) value / 100f;
        }
        internal void SetTriangleApex(double value)
        {
            this.shape!.TriangleApexRatio = (float) value / 100f;
        }
        internal void SetTriangleDirection(int value)
        {
            this.shape!.TriangleDirection = (WorldShapeTriangleDirection) value;
        }
        internal void SetLineThickness(double value)
        {
            this.shape!.LineThickness = (float) value;
        }
        internal void SetLinePattern(int value)
        {
            this.shape!.LinePattern = (WorldShapeLinePattern) value;
        }
        internal void SetFillColor(WorldColor value)
        {
            this.shape!.FillColor = value;
        }
        internal void SetGradientColor(WorldColor value)
        {
            this.shape!.GradientColor = value;
        }
        internal void SetGradientAngle(double value)
        {
            this.shape!.GradientAngle = (float) value;
        }
        internal void SetPictureShape(int value)
        {
            this.picture!.Shape = (WorldPictureShape) value;
        }
        internal void SetPictureFit(int value)
        {
            this.picture!.Fit = (WorldPictureFit) value;
        }
        internal void SetKeepAspect(bool value)
        {
            this.picture!.KeepAspect = value;
        }
        internal void SetPadColor(WorldColor value)
        {
            this.picture!.PadColor = value;
        }
        internal void SetScratchEnabled(bool value)
        {
            this.picture!.ScratchEnabled = value;
        }
        internal void SetScratchColor(WorldColor value)
        {
            this.picture!.ScratchColor = value;
        }
        internal void SetSlideshow(bool value)
        {
            this.picture!.Slideshow = value;
        }
        internal void SetSlideSeconds(double value)
        {
            this.picture!.SlideSeconds = (int) value;
        }
        internal void SetTransition(int value)
        {
            // The index selects an entry of WorldVisualTransitions.All, and that entry's Value is
            // stored, not the index itself.
            this.picture!.Transition = WorldVisualTransitions.All [value].Value;
        }
        internal void SetTransitionDuration(double value)
        {
            // Converts seconds to rounded milliseconds, so 0.35 becomes 350.
            this.picture!.TransitionMilliseconds = (int) Math.Round (value * 1000.0);
        }
        internal void SetShowBpmLabel(bool value)
        {
            this.bpm!.ShowLabel = value;
        }
        internal void SetBeatFlash(bool value)
        {
            this.bpm!.BeatFlash = value;
        }
        internal void SetFlashColor(WorldColor value)
        {
            this.bpm!.FlashColor = value;
        }
        internal void SetBackgroundFlash(bool value)
        {
            this.bpm!.BackgroundFlash = value;
        }
        internal void SetBackgroundFlashColor(WorldColor value)
        {
            this.bpm!.BackgroundFlashColor = value;
        }
        internal void SetCounterSound(bool value)
        {
            this.counter!.SoundEnabled = value;
        }
        internal void SetRecordSeconds(double value)
        {
            this.voiceGraph!.RecordSeconds = (int) value;
        }
        internal void SetBpmMode(int index)
        {
            // Index 0 turns automatic BPM on. Any other index means the manual BPM is used.
            this.voiceGraph!.BpmAuto = index == 0;
        }
        internal void SetManualBpm(double value)
        {
            this.voiceGraph!.ManualBpm = (float) value;
        }
        internal void SetBeatsPerBar(double value)
        {
            this.voiceGraph!.BeatsPerBar = (int) value;
        }
        internal void SetStartOnSound(bool value)
        {
            this.voiceGraph!.StartOnSound = value;
        }
        internal void SetMetronome(bool value)
        {
            this.voiceGraph!.Metronome = value;
        }
        internal void SetRange(int index)
        {
            this.voiceGraph!.Range = (WorldVoiceGraphRange) index;
        }
        internal void SetShowStaff(bool value)
        {
            this.voiceGraph!.ShowStaff = value;
        }
        internal void SetShowGrid(bool value)
        {
            this.voiceGraph!.ShowGrid = value;
        }
        internal void SetShowNoteNames(bool value)
        {
            this.voiceGraph!.ShowNoteNames = value;
        }
        internal void SetShowLevel(bool value)
        {
            this.voiceGraph!.ShowLevel = value;
        }
        internal void SetVoiceGraphFont(string value)
        {
            this.voiceGraph!.FontFamily = value;
        }
        internal void SetPitchColor(WorldColor value)
        {
            this.voiceGraph!.PitchColor = value;
        }
        internal void SetGuideColor(WorldColor value)
        {
            this.voiceGraph!.GuideColor = value;
        }
        internal void SetLevelColor(WorldColor value)
        {
            this.voiceGraph!.LevelColor = value;
        }
        internal void SetVoiceGraphBackground(WorldColor value)
        {
            this.voiceGraph!.BackgroundColor = value;
        }
        /// <summary>
        /// Changing between a coin and a die changes the form's layout, so RebuildForm is queued on
        /// the dispatcher and runs after this handler returns, not inside it. The shape choice
        /// panel is visible only for 100 sides.
        /// </summary>
        internal void SetDiceSides(int index)
        {
            var wasCoin = this.dice!.IsCoin;
            this.dice.Sides = WorldDiceItemState.SidesChoices [index];
            if (wasCoin != this.dice.IsCoin)
                this.owner!.DispatcherQueue.TryEnqueue (this.owner.RebuildForm);
            if (this.owner!.diceShapePanel is not null)
                this.owner.diceShapePanel.Visibility = this.dice.Sides == 100 ? Visibility.Visible : Visibility.Collapsed;
        }
        internal void SetDiceShape(int index)
        {
            // Index 1 selects the sphere for the 100-sided die. Any other index clears it.
            this.dice!.Sphere100 = index == 1;
        }
        internal void SetRollTogether(bool value)
        {
            this.dice!.RollTogether = value;
        }
        internal void SetWinLength(double value)
        {
            // Keeps the win length between 3 and the grid size. On a 5 grid, 7 becomes 5 and 2
            // becomes 3.
            this.ticTacToe!.WinLength = Math.Clamp ((int) value, 3, this.ticTacToe.GridSize);
        }
        internal void SetTicTacToeFixPlayers(bool value)
        {
            this.ticTacToe!.FixPlayers = value;
        }
        internal void SetOthelloFixPlayers(bool value)
        {
            this.othello!.FixPlayers = value;
        }
        internal void SetWinsToFinish(double value)
        {
            this.pong!.WinsToFinish = (int) value;
        }
        internal void SetBallSpeed(double value)
        {
            this.pong!.BallSpeed = value;
        }
        internal void SetPaddleSize(double value)
        {
            this.pong!.PaddleSize = value;
        }
    }
    /// <summary>
    /// Countdown-specific fields that need more than cms holds: the start-time field container and
    /// the option tables for completion sound and emote.
    /// </summary>
    sealed class cmt
    {
        public StackPanel startFields;
        public WorldCountdownCompletionSound[] completionSounds;
        public List<(string Id, string Label)> completionEmotes;
        public cms outer;
        /// <summary>
        /// Fills the start-time editor via owner.FillDurationFields with a range of 1 to 359999
        /// seconds. Committed values are written back to StartSeconds.
        /// </summary>
        internal void FillStartFields()
        {
            this.outer.owner.FillDurationFields (this.startFields!, "カウント開始時間", this.outer.countdown!.StartSeconds,
                this.outer.countdown.Format, 1L, 359999L, value => this.outer.countdown.StartSeconds = (int) value);
        }
        /// <summary>
        /// The start fields are rebuilt so their layout follows the new format.
        /// </summary>
        internal void SetFormat(int value)
        {
            this.outer.countdown!.Format = (WorldTimerFormat) value;
            this.FillStartFields ();
        }
        internal void SetCompletionSound(int value)
        {
            // The index is clamped into the table, so -1 picks the first sound and a too-large
            // index picks the last.
            this.outer.countdown!.CompletionSound = this.completionSounds [Math.Clamp (value, 0, this.completionSounds!.Length - 1)];
        }
        internal void SetCompletionEmote(int value)
        {
            // Clamped the same way, and only the chosen option's Id is stored.
            this.outer.countdown!.CompletionEmote = this.completionEmotes! [Math.Clamp (value, 0, this.completionEmotes!.Count - 1)].Id;
        }
    }
    /// <summary>
    /// Count-up timer helpers: the editor for the current timer value and the format switch.
    /// </summary>
    sealed class cmu
    {
        public StackPanel currentFields;
        public cms outer;
        /// <summary>
        /// Shows the current elapsed time, preferring the live timer from readLive over the draft
        /// count-up.
        /// </summary>
        internal void FillCurrentFields()
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds ();
            var elapsedMs = (this.outer.owner.readLive?.Invoke () as WorldTimerItemState ?? this.outer.countup!)
                .ElapsedMs (timestamp);
            // Whole seconds with the remainder dropped, so 65432 ms shows as 65 seconds.
            var currentSeconds = elapsedMs / 1000L;
            this.outer.owner.FillDurationFields (this.currentFields!, "現在のタイマー値", currentSeconds,
                this.outer.countup!.Format, 0L, 359999L, value =>
                {
                    // An edited value changes only the running timer, not the draft. It is stored
                    // in milliseconds with a timestamp taken when the edit is committed, not when
                    // the fields were filled.
                    this.outer.owner.EditRuntime (item =>
                    {
                        if (item is WorldTimerItemState timer)
                            timer.SetElapsed (value * 1000L, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds ());
                    });
                });
        }
        internal void SetFormat(int value)
        {
            // Index 1 selects hours:minutes:seconds and any other index minutes:seconds. The
            // fields are then refilled to match.
            this.outer.countup!.Format = value == 1 ? WorldTimerFormat.HourMinuteSecond : WorldTimerFormat.MinuteSecond;
            this.FillCurrentFields ();
        }
    }
    /// <summary>
    /// Carries a topic string so it can be applied to an item through a method. Items that are not
    /// topic items are ignored.
    /// </summary>
    sealed class cmw
    {
        public string value;
        internal void ApplyTopic(WorldItemState item)
        {
            if (item is WorldCurrentTopicItemState topic)
                topic.SetCurrentTopic (this.value);
        }
    }
    /// <summary>
    /// Shape panel: keeps the two slant combos in step and shows only the property groups that
    /// apply to the current shape and fill settings.
    /// </summary>
    sealed class cmx
    {
        public ComboBox horizontalSlant, verticalSlant;
        public StackPanel roundedProperties, trapezoidProperties, parallelogramProperties,
            horizontalSlantProperties, verticalSlantProperties, triangleProperties,
            lineProperties, fillProperties, gradientColorProperties, gradientAngleProperties;
        /// <summary>
        /// Maps combo indexes to shape kinds, so the list order does not have to follow the enum.
        /// </summary>
        public WorldShapeKind[] shapeKinds;
        public cms outer;
        /// <summary>
        /// Both slant combos edit one stored direction, so each is brought to the new value. The
        /// inequality checks avoid reassigning a combo that already shows it, which stops the round
        /// trip when that combo's own handler fires.
        /// </summary>
        internal void SetSlantDirection(int value)
        {
            this.outer.shape!.ParallelogramSlantDirection = (WorldShapeSlantDirection) value;
            if (this.horizontalSlant is not null && this.horizontalSlant.SelectedIndex != value)
                this.horizontalSlant.SelectedIndex = value;
            if (this.verticalSlant is not null && this.verticalSlant.SelectedIndex != value)
                this.verticalSlant.SelectedIndex = value;
        }
        /// <summary>
        /// Each property group is visible only for its shape. Slant groups also depend on which
        /// edges are parallel. The gradient colour needs fill plus any gradient, and the angle
        /// needs fill plus a linear gradient.
        /// </summary>
        internal void UpdateVisibility()
        {
            this.roundedProperties!.Visibility = this.outer.shape!.Shape == WorldShapeKind.RoundedRectangle
                ? Visibility.Visible : Visibility.Collapsed;
            this.trapezoidProperties!.Visibility = this.outer.shape.Shape == WorldShapeKind.Trapezoid
                ? Visibility.Visible : Visibility.Collapsed;
            this.parallelogramProperties!.Visibility = this.outer.shape.Shape == WorldShapeKind.Parallelogram
                ? Visibility.Visible : Visibility.Collapsed;
            this.horizontalSlantProperties!.Visibility = this.outer.shape.Shape == WorldShapeKind.Parallelogram
                && this.outer.shape.ParallelogramParallelEdges == WorldShapeParallelEdges.TopBottom
                ? Visibility.Visible : Visibility.Collapsed;
            this.verticalSlantProperties!.Visibility = this.outer.shape.Shape == WorldShapeKind.Parallelogram
                && this.outer.shape.ParallelogramParallelEdges == WorldShapeParallelEdges.LeftRight
                ? Visibility.Visible : Visibility.Collapsed;
            this.triangleProperties!.Visibility = this.outer.shape.Shape == WorldShapeKind.Triangle
                ? Visibility.Visible : Visibility.Collapsed;
            this.lineProperties!.Visibility = this.outer.shape.Shape == WorldShapeKind.Line
                ? Visibility.Visible : Visibility.Collapsed;
            this.fillProperties!.Visibility = this.outer.shape.FillEnabled
                ? Visibility.Visible : Visibility.Collapsed;
            this.gradientColorProperties!.Visibility = this.outer.shape.FillEnabled
                && this.outer.shape.Gradient != WorldShapeGradientKind.None
                ? Visibility.Visible : Visibility.Collapsed;
            this.gradientAngleProperties!.Visibility = this.outer.shape.FillEnabled
                && this.outer.shape.Gradient == WorldShapeGradientKind.Linear
                ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Each change that affects visibility is stored first and then followed by
        /// UpdateVisibility, because that method reads the shape state.
        /// </summary>
        internal void SetShapeKind(int value)
        {
            this.outer.shape!.Shape = this.shapeKinds [value];
            this.UpdateVisibility ();
        }
        internal void SetParallelEdges(int value)
        {
            this.outer.shape!.ParallelogramParallelEdges = (WorldShapeParallelEdges) value;
            this.UpdateVisibility ();
        }
        internal void SetFillEnabled(bool value)
        {
            this.outer.shape!.FillEnabled = value;
            this.UpdateVisibility ();
        }
        internal void SetGradient(int value)
        {
            this.outer.shape!.Gradient = (WorldShapeGradientKind) value;
            this.UpdateVisibility ();
        }
    }
    sealed class cmz
    {
        public NumberBox? winLength;
        public cms outer;
        /// <summary>
        /// Lowering the grid also lowers the win length when needed. Shrinking from 5 to 3 with a
        /// win length of 4 gives 3. The win-length box's maximum and value are updated to match,
        /// when the box exists.
        /// </summary>
        internal void SetGridSize(double value)
        {
            this.outer.ticTacToe!.GridSize = (int) value;
            this.outer.ticTacToe.WinLength = Math.Min (this.outer.ticTacToe.WinLength, this.outer.ticTacToe.GridSize);
            if (this.winLength is null)
                return;
            this.winLength.Maximum = this.outer.ticTacToe.GridSize;
            if (this.winLength.Value > this.outer.ticTacToe.GridSize)
                this.winLength.Value = this.outer.ticTacToe.GridSize;
        }
    }
    /// <summary>
    /// Settings for an MV lyrics item, including greying out the outline and backdrop controls when
    /// those features are off.
    /// </summary>
    sealed class cnb
    {
        public WorldMvLyricsItemState item;
        public WorldItemSettingsWindow owner;
        public NumberBox? thickness;
        public TextBlock thicknessLabel;
        public StackPanel outlineColorCell, backdropColorCell;
        internal void SetTextColor(WorldColor value)
        {
            item.TextColor = value;
        }
        internal void SetAccentColor(WorldColor value)
        {
            item.AccentColor = value;
        }
        internal void SetBackgroundColor(WorldColor value)
        {
            item.BackgroundColor = value;
        }
        /// <summary>
        /// A cleared NumberBox reports NaN, which is ignored. Other values are clamped to 0.5
        /// through 16, so 20 is stored as 16, and then applied at once.
        /// </summary>
        internal void OnThicknessChanged(NumberBox sender, NumberBoxValueChangedEventArgs e)
        {
            if (double.IsNaN(e.NewValue))
                return;
            item.OutlineThickness = (float) Math.Clamp(e.NewValue, 0.5, 16.0);
            this.owner.ApplyDraftImmediately();
        }
        internal void SetOutlineColor(WorldColor value)
        {
            item.OutlineColor = value;
        }
        /// <summary>
        /// Enables or disables the thickness box and recolours its label with the primary or
        /// disabled theme brush. Children of the outline colour cell are handled by type: controls
        /// are enabled or disabled, and text blocks are recoloured.
        /// </summary>
        internal void UpdateOutlineEnabled(bool on)
        {
            this.thickness!.IsEnabled = on;
            var brush = on ? ThemeBrushes.Follow("TextFillColorPrimaryBrush") : ThemeBrushes.Follow("TextFillColorDisabledBrush");
            this.thicknessLabel!.Foreground = brush;
            foreach (var child in this.outlineColorCell!.Children)
            {
                if (child is Control control)
                    control.IsEnabled = on;
                else if (child is TextBlock text)
                    text.Foreground = brush;
            }
        }
        internal void SetOutlineEnabled(bool value)
        {
            item.OutlineEnabled = value;
            this.UpdateOutlineEnabled (value);
        }
        internal void SetBackdropColor(WorldColor value)
        {
            item.SongBackdropColor = value;
        }
        /// <summary>
        /// Same treatment for the backdrop colour cell. No separate label exists outside that cell.
        /// </summary>
        internal void UpdateBackdropEnabled(bool on)
        {
            foreach (var child in this.backdropColorCell!.Children)
            {
                if (child is Control control)
                    control.IsEnabled = on;
                else if (child is TextBlock text)
                    text.Foreground = on ? ThemeBrushes.Follow("TextFillColorPrimaryBrush") : ThemeBrushes.Follow("TextFillColorDisabledBrush");
            }
        }
        internal void SetSongBackdrop(bool value)
        {
            item.SongBackdrop = value;
            this.UpdateBackdropEnabled (value);
        }
        internal void SetFrontOfAvatars(bool value)
        {
            item.FrontOfAvatars = value;
        }
    }
    /// <summary>
    /// Auto/manual switch with a tappable label on each side. The highlighted label and the
    /// accessible name always follow toggle.IsOn.
    /// </summary>
    sealed class cne
    {
        public TextBlock autoLabel, manualLabel;
        public ToggleSwitch toggle;
        public string name;
        public Action<bool> manualChanged;
        public WorldItemSettingsWindow owner;
        internal void UpdateLabels()
        {
            // Auto is shown as selected when the toggle is off, and manual when it is on.
            WorldItemSettingsWindow.ApplySelectedLabelStyle(this.autoLabel!, !this.toggle!.IsOn);
            WorldItemSettingsWindow.ApplySelectedLabelStyle(this.manualLabel!, this.toggle.IsOn);
            AutomationProperties.SetName(this.toggle,
                this.name + ": " + (this.toggle.IsOn ? "手動選択" : "自動選択"));
        }
        /// <summary>
        /// Tapping a label only sets IsOn. The Toggled event then does the label update, the
        /// callback and the apply.
        /// </summary>
        internal void OnAutoTapped(object sender, TappedRoutedEventArgs e)
        {
            this.toggle!.IsOn = false;
        }
        internal void OnManualTapped(object sender, TappedRoutedEventArgs e)
        {
            this.toggle!.IsOn = true;
        }
        /// <summary>
        /// Labels are updated first. Then manualChanged receives true for manual, and the draft is
        /// applied at once.
        /// </summary>
        internal void OnToggled(object sender, RoutedEventArgs e)
        {
            this.UpdateLabels();
            this.manualChanged!(this.toggle!.IsOn);
            this.owner!.ApplyDraftImmediately();
        }
    }
    sealed partial class cnh
    {
        public WorldItemSettingsWindow owner; public bool holds; public WorldMvLyricsItemState? item; public string song;
        /// <summary>
        /// Clears the base font from the staged lyrics document. The lambda returns false when no
        /// font is set, and drops Base when removing the font leaves it empty.
        /// </summary>
        internal void OnResetFontClick(object sender, RoutedEventArgs e)
        {
            // The error text is set only when the update fails and returns an error message.
            if (!LyricsManager.Instance.UpdateStaging(doc =>
                {
                    if (string.IsNullOrWhiteSpace (doc.Base?.Font))
                        return (false, (string?) null);
                    doc.Base.Font = null;
                    if (doc.Base.IsEmpty)
                        doc.Base = null;
                    return (true, (string?) null);
                }, out var error) && error is not null)
                this.owner.error.Text = error;
            // mvSongFontShown is cleared and the font display refreshed in every outcome,
            // including when nothing changed.
            this.owner.mvSongFontShown = null;
            this.owner.RefreshMvSongFont ();
        }
    }
}

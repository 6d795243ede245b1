namespace PribeZa
{
    /// <summary>
    /// 録音の停止窓口。ミックス録音とマルチトラック録音を一緒に止め、凍結した録り role を解く。
    /// </summary>
    public static class RecordingController
    {
        private static readonly object gate = new object();

        /// <summary>最後の Start が失敗した理由。成功したとき、または理由を言えないときは null。</summary>
        public static string? LastStartError { get; private set; }

        /// <summary>
        /// 録音を始める。録る role を凍結し、設定のフォルダ・ファイル名でミックスを録る。
        /// マルチトラックのときはセッションフォルダを作り、各トラックも録る。
        /// </summary>
        public static bool Start(string? folderPath = null, bool? multiTrack = null)
        {
            lock (gate)
            {
                LastStartError = null;
                var rec = PlaybackRecorder.Instance;
                if (rec.IsRecording)
                {
                    LastStartError = "すでに録音中です。";
                    return false;
                }
                var s = AppSetting.Instance.recordingSetting;
                bool multi = multiTrack ?? s.multiTrack;
                string folder = RecordingFileNameBuilder.ResolveFolder(folderPath ?? s.folderPath);
                // The role is frozen before the mixers are read, since the tap sits on the role's mixer.
                AudioRoleId role = SessionManager.ResolveRecordingRoleForDisplay();
                SessionManager.SetActiveRecordingRole(role);
                SessionManager.Instance.EnsureAudioMixersInitialized();
                int sampleRate = AudioMixer.SampleRate;
                int channels = AppSetting.Instance.asioSetting.playChannels;
                string baseName = RecordingFileNameBuilder.BuildBaseName(DateTime.Now);
                // The native mixer's recording tap is used where the role mixes natively (it then
                // writes the tracks itself); otherwise the managed mixers feed the recorder.
                NativeBridge.NativeRecordingCapture? capture = null;
                try
                {
                    SessionManager.Instance.Client?.RegisterRecordingPeerNames(AsioManager.InstanceOrNull?.NativeCore);
                    capture = AudioEngine.Instance.StartNativeRecording(role, sampleRate, channels, playbackCapture: multi);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Recording", "ネイティブの録音タップを使えないので C# の録音で録ります", ex);
                }
                bool started = capture != null
                    ? rec.StartNative(folder, sampleRate, channels, baseName, multi, capture)
                    : rec.Start(folder, sampleRate, channels, baseName, createSessionFolder: multi);
                if (!started)
                {
                    SessionManager.SetActiveRecordingRole(null);
                    LastStartError = "録音ファイルを作れませんでした。\n" + folder
                        + (rec.LastError != null ? "\n" + rec.LastError : "");
                    return false;
                }
                if (multi && capture == null && rec.CurrentSessionFolder is { } sessionFolder
                    && MultiTrackRecorder.Instance.Start(sessionFolder, sampleRate, channels))
                {
                    SessionManager.Instance.ConfigureMultiTrackTapForRecording(true, role);
                }
                return true;
            }
        }

        /// <summary>録音を止める。録音していなければ何もしない。</summary>
        public static void Stop()
        {
            lock (gate)
            {
                // The path is read before Stop; the finished WAV then goes to the encoder.
                string? filePath = PlaybackRecorder.Instance.IsRecording ? PlaybackRecorder.Instance.CurrentFilePath : null;
                PlaybackRecorder.Instance.Stop();
                RecordingEncoder.Instance.EnqueueFromSettings(filePath);
                if (MultiTrackRecorder.Instance.IsRecording)
                    MultiTrackRecorder.Instance.Stop();
                // The tap is disarmed and the frozen role cleared, so the next session does not
                // inherit this one's recording route.
                SessionManager.InstanceOrNull?.ConfigureMultiTrackTapForRecording(false);
                SessionManager.SetActiveRecordingRole(null);
            }
        }

        /// <summary>指定の role から録っているときだけ止める（その出力が消える前に呼ぶ）。</summary>
        public static void StopIfRecordingFrom(AudioRoleId role)
        {
            if (!SessionManager.IsActiveRecordingRole(role)) return;
            Stop();
        }
    }
}

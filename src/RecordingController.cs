namespace PribeZa
{
    /// <summary>
    /// 録音の停止窓口。ミックス録音とマルチトラック録音を一緒に止め、凍結した録り role を解く。
    /// </summary>
    public static class RecordingController
    {
        private static readonly object gate = new object();

        /// <summary>録音を止める。録音していなければ何もしない。</summary>
        public static void Stop()
        {
            lock (gate)
            {
                PlaybackRecorder.Instance.Stop();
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

/*
 * Defines data holders for two kinds of audio diagnostic events, a record of current connection
 * facts, and a record for one help step that pairs a title and detail text with a UI action and
 * its button label. Build turns a reported symptom plus those facts into an ordered list of
 * troubleshooting steps. A missing VST connection while VST monitoring is on adds a leading step,
 * then a fixed set of steps follows for each symptom, with some detail texts chosen from the
 * facts. The two event classes are not used by Build.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// Settable properties for one low-water event; strings default to empty and the trace array to an
/// empty array, so a fresh instance holds no nulls.
/// </summary>
public sealed class WasapiLowWaterEventDiagnostics
{
    public long UnixMs { get; set; }
    public string Kind { get; set; } = "";
    public string Stream { get; set; } = "";
    public int QueueSamples { get; set; }
    public int ThresholdSamples { get; set; }
    public int RequestSamples { get; set; }
    public double GapMs { get; set; }
    public int ReadLast5SecSamples { get; set; }
    public int EnqLast5SecSamples { get; set; }
    public int[] QueueTraceMinMax { get; set; } = Array.Empty<int>();
}

/// <summary>
/// Settable properties for one delay-step event, with string properties defaulting to empty.
/// </summary>
public sealed class DelayStepEventDiagnostics
{
    public long UnixMs { get; set; }
    public string Kind { get; set; } = "";
    public string Stream { get; set; } = "";
    public int DeltaSamples { get; set; }
    public int QueueSamples { get; set; }
    public int TargetSamples { get; set; }
    public int RequestSamples { get; set; }
    public double DurationMs { get; set; }
}

/// <summary>
/// RecentLocalOverload is nullable: null means the overload state could not be judged, and Build
/// shows a third wording for that case.
/// </summary>
public sealed record AudioHelpFacts(
    bool? RecentLocalOverload,
    bool BroadcastEnabled,
    bool BroadcastMuted,
    bool MonitorSyncEnabled,
    bool VstMonitor,
    bool VstConnected,
    bool Recording,
    bool BroadcastRunning);

/// <summary>
/// Action selects which screen the step's button opens; Button is that button's label.
/// </summary>
public sealed record AudioHelpStep(string Title, string Detail, AudioHelpAction Action, string Button);

/// <summary>症状と現在の接続条件から、次に確認する安全な操作だけを返す。</summary>
public static class AudioTroubleshootingGuide
{
    /// <summary>
    /// Builds a new list on each call, so order carries meaning: the connection step, when present,
    /// precedes the symptom steps. Example: DelayedMonitor with VstMonitor true and VstConnected
    /// false yields four steps.
    /// </summary>
    public static IReadOnlyList<AudioHelpStep> Build(AudioHelpSymptom symptom, AudioHelpFacts facts)
    {
        var steps = new List<AudioHelpStep>();
        // Checked before the switch so the connection problem comes first for every symptom.
        if (facts.VstMonitor && !facts.VstConnected)
            steps.Add(new AudioHelpStep("DAWとの接続を確認", "VSTのMIX接続が見つかりません。DAWでSyncueSong VSTを開き、MIXトラックと音声処理が有効か確認してください。", AudioHelpAction.MonitorSettings, "モニター設定を開く"));
        switch (symptom)
        {
            case AudioHelpSymptom.AllAudioBreaks:
                // The switch on bool? covers true, false, and null via the discard arm.
                steps.Add(new AudioHelpStep("まずPC側の処理を確認", facts.RecentLocalOverload switch {
                    true => "最近10秒に音声処理の遅れを検出しました。DAWの重いエフェクトやワールド描画の負荷を一つずつ確認してください。受信バッファを増やしてもPCの停止は解消しません。",
                    false => "最近10秒の計測では処理超過を検出していません。症状が出た直後に「状態を再確認」を押してください。短い観測だけでは原因を断定できません。",
                    _ => "現在の接続では、このガイドからPCの処理遅れを判定できません。マイクやBGMも同時に途切れるか確認してください。",
                }, AudioHelpAction.Diagnostics, "詳しい診断を見る"));
                steps.Add(new AudioHelpStep("機器が音を処理する余裕を増やす", "ASIOなら機器のバッファ、VSTならDAW側のブロックサイズを一段だけ大きくして比較します。大きくすると安定しやすくなりますが、自分に聞こえる音は遅くなります。", AudioHelpAction.MonitorSettings, "モニター設定を開く"));
                break;
            case AudioHelpSymptom.OnePeerBreaks:
                steps.Add(new AudioHelpStep("途切れる相手のカードを開く", "その人の「遅延・音質の調整」で受信する音の余裕を確認します。ほかの人や自分のBGMが正常なら、全員の設定をまとめて変える必要はありません。", AudioHelpAction.PeerBufferSettings, "相手を選んで調整を開く"));
                steps.Add(new AudioHelpStep("一つの設定だけで比較する", "相手の受信バッファ上限を少し増やして、30秒試聴します。「元に戻す」で比較してください。欠落が続く場合は相手の送信や回線も確認します。", AudioHelpAction.Diagnostics, "通信と音声の診断を見る"));
                break;
            case AudioHelpSymptom.DelayedMonitor:
                steps.Add(new AudioHelpStep("自分に聞こえる音の経路を確認", "機器の直接モニター、DAW、SyncueSongから同じ音が二重に聞こえていないか確認します。VSTの場合はDAWのブロックサイズやエフェクトも遅れに影響します。", AudioHelpAction.MonitorSettings, "モニター設定を開く"));
                // Only the detail text depends on MonitorSyncEnabled; title, action and button
                // stay the same.
                steps.Add(new AudioHelpStep("SYNCによる待ち時間を確認",
                    facts.MonitorSyncEnabled
                        ? "モニターへのSYNCがONです。相手とそろえるために音を待たせています。配信への適用と自分の聞こえへの適用を分けて確認してください。"
                        : "モニターへのSYNCはOFFです。受信バッファと機器・DAWの遅れを確認します。SYNCは通信を速くする機能ではありません。", AudioHelpAction.SyncSettings, "SYNCの適用先を確認"));
                steps.Add(new AudioHelpStep("小さくしすぎない", "受信バッファを減らすと遅れは減りますが、途切れやすくなります。一度に一つだけ変更し、30秒試して元の音と比較してください。", AudioHelpAction.BufferSettings, "バッファ設定を開く"));
                break;
            case AudioHelpSymptom.BroadcastSilent:
                // Conditions are tested in order and the first match wins. Example: enabled, not
                // running and muted gives the not-running text, since the muted text is reached
                // only while output is running.
                steps.Add(new AudioHelpStep("配信出力の状態を確認",
                    !facts.BroadcastEnabled ? "SyncueSongの配信出力を使っていません。設定画面の「配信・録音出力」で有効にしてから、出力先を確認してください。"
                    : !facts.BroadcastRunning ? "配信出力の設定はONですが、現在は動作していません。出力先のデバイスが利用できるか確認してください。"
                    : facts.BroadcastMuted ? "配信出力がミュートされています (OBSなどへは無音が流れています)。ルーム画面の配信カードのボタン (Oキー) でミュートを解除し、音量も確認してください。"
                    : "配信出力はONで、ミュートも解除されています。これはOBSへの到達を保証するものではないので、次に接続先を確認します。", AudioHelpAction.BroadcastSettings, "配信出力設定を開く"));
                steps.Add(new AudioHelpStep("OBSまでのつながりを確認", "SyncueSongの配信出力先と、OBSが取り込むデバイスの組み合わせを確認します。仮想ケーブルなら再生側と録音側は対になる別名です。モニターで聞こえるだけではOBSへは届きません。", AudioHelpAction.BroadcastSettings, "配信先のデバイスを見る"));
                steps.Add(new AudioHelpStep("メーターを順番に見る", "SyncueSongの配信メーター、次にOBSの音声メーターを見ます。BGMだけ・マイクだけ出ない場合は、その音源の配信用音量とミュートを確認してください。", AudioHelpAction.Diagnostics, "出力の診断を見る"));
                break;
            // An unhandled symptom throws even after the connection step was added, so the caller
            // gets no partial list.
            default:
                throw new ArgumentOutOfRangeException(nameof(symptom));
        }
        return steps;
    }
}

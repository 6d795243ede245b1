/*
 * Defines the data passed between the sync monitor's waveform capture and its UI. A
 * WaveformBuildRequest holds a snapshot of the settings and the streams to sample, and each
 * WaveformLaneModel holds one lane's result: snapshots, level and peaks. WaveformLaneView,
 * WaveformCanvasState and PeerCorrectionRow keep the XAML elements each lane or member row
 * updates. WaveformFrame groups the ASIO and WASAPI lane models and, on Dispose, passes both lists
 * to ReturnRentedSamples.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
namespace PribeZa;
public sealed partial class LSSS_SyncMonitor:Window,
 IComponentConnector
{
/// <summary>
/// Value-type record, so two suggestions compare equal only when all seven fields match.
/// </summary>
readonly record struct MeasurementCorrectionSuggestion(
string UserName,
int DeltaMs,
int CurrentMs,
int NewMs,
int Count,
double ErrorMedianMs,
string SourceId);
/// <summary>
/// One lane's result for a single frame; every member is init-only, so a model cannot change once
/// built.
/// </summary>
sealed class WaveformLaneModel
{
public required string Id{get;init;}
public required string MixerName{get;init;}
public required string StreamName{get;init;}
public required AudioStream Stream{get;init;}
public required int SampleRate{get;init;}
public required double WindowMs{get;init;}
public required AudioStream.SyncMonitorWaveformSnapshot Snapshot{get;init;}
public required(double PeakDb,double RmsDb,bool HasSignal)Level{get;init;}
public required IReadOnlyList<WaveformPeak>Peaks{get;init;}
public required WaveformPeak Peak{get;init;}
/// <summary>
/// Nullable, unlike the required members, so a lane can exist without a rented array for its
/// current snapshot or, below, its queued one.
/// </summary>
public short[]?RentedSamples{get;init;}
public required AudioStream.SyncMonitorWaveformSnapshot QueuedSnapshot{get;init;}
public short[]?QueuedRentedSamples{get;init;}
// Carril procedente del motor nativo (fuera del proceso): el jitter sale
// de su telemetría, no de AudioStream.
public bool Native{get;init;}
public int?NativeJitterBufferSamples{get;init;}
/// <summary>
/// Any native value wins, even 0; the stream's own figure is used only when the native telemetry
/// gave none.
/// </summary>
public int JitterBufferSamples=>NativeJitterBufferSamples??Stream.JitterBufferSamples;
// Buffer total: en carriles nativos, morro + jitter; en los propios, la
// cola objetivo del stream.
public int TotalDelaySamples=>NativeJitterBufferSamples is int nativeJitter
	?(int)Math.Min(int.MaxValue,(long)Stream.DelaySamples+Math.Max(0,nativeJitter))
	:Stream.TargetQueueSamples;}

/// <summary>
/// Per-lane UI elements plus the gauge's mutable state; unlike the lane model, it persists and is
/// changed in place.
/// </summary>
sealed class WaveformLaneView
{
public bool UpdatingLaneSliders;
public long GaugeLastPollTs;
public double GaugeRecentMinMs;
public double GaugeRecentMaxMs;
public required Border Root{get;init;}
public required TextBlock NameText{get;init;}
public required TextBlock TotalText{get;init;}
public required TextBlock DelayWarnText{get;init;}
public required TextBlock SyncJbufText{get;init;}
public required TextBlock QueueText{get;init;}
public required TextBlock BufferSamplesText{get;init;}
public required TextBlock LevelText{get;init;}
public required TextBlock PeakText{get;init;}
public required TextBlock ExpectedText{get;init;}
public required Button SyncRefButton{get;init;}
public required StackPanel CorrPanel{get;init;}
public required Slider CorrSlider{get;init;}
public required TextBlock CorrValueText{get;init;}
public required TextBlock CorrWarnText{get;init;}
public required StackPanel MicPanel{get;init;}
public required Slider MicSlider{get;init;}
public required TextBlock MicValueText{get;init;}
public required Canvas Canvas{get;init;}
public required Canvas Gauge{get;init;}
public required Rectangle GaugeRedBand{get;init;}
public required Rectangle GaugeGreenBand{get;init;}
public required Rectangle GaugeYellowBand{get;init;}
public required Rectangle GaugeSyncSeg{get;init;}
public required Rectangle GaugeJbufSeg{get;init;}
public required Rectangle GaugeCurrentBar{get;init;}
public required Line GaugeTargetLine{get;init;}
public required Line GaugeMinTick{get;init;}
public required Line GaugeMaxTick{get;init;}
public string LanePeerName="";
/// <summary>
/// The field is readonly, but the queue itself is mutable: entries are enqueued and dequeued on the
/// same instance.
/// </summary>
public readonly Queue<(double Min,double Max)>GaugeStatHistory=new();
}

/// <summary>
/// Drawing elements for one lane canvas; the waveform is rendered into WaveBitmap through the
/// WavePixels buffer and WavePixelStream.
/// </summary>
sealed class WaveformCanvasState
{
public required Line MidLine{get;init;}
public required Line PlayheadLine{get;init;}
public required Line TargetLine{get;init;}
public required Image WaveImage{get;init;}
public required WriteableBitmap WaveBitmap{get;init;}
public required byte[]WavePixels{get;init;}
public required Stream WavePixelStream{get;init;}
public required TextBlock WaitingText{get;init;}
/// <summary>
/// Nullable bool with three states: null until first assigned, then true or false.
/// </summary>
public bool?LastDrawWaveform{get;set;}
/// <summary>
/// The lists themselves cannot be replaced, but their contents can grow and shrink as elements are
/// added and removed.
/// </summary>
public readonly List<Line>GridLines=new();
public readonly List<TextBlock>GridLabels=new();
public readonly List<Line>EventLines=new();
public readonly List<TextBlock>EventLabels=new();
public readonly List<Line>PeakLines=new();
public readonly List<TextBlock>PeakLabels=new();}
readonly record struct PeakDetectionOptions(
PeakDetectionMode Mode,
int ThresholdSample,
int MinGapSamples);
/// <summary>
/// A default instance has Found false and every other field zero, so callers should check Found
/// before reading the rest.
/// </summary>
readonly record struct WaveformPeak(
bool Found,
int WindowIndex,
long Frame,
double X,
double AgeMs,
int AbsSample);
readonly record struct StreamDelayDisplay(
double DelayMs,
double CorrectionMs,
string Summary,
string Breakdown,
double UncorrectedDelayMs);
/// <summary>
/// One row of the member correction table, keyed by UserName.
/// </summary>
sealed class PeerCorrectionRow{
public required string UserName{get;init;}
public required TextBlock MemberText{get;init;}
public required TextBlock RttText{get;init;}
public required TextBlock MicText{get;init;}
public required TextBlock ArrivalText{get;init;}
public required TextBlock AutoText{get;init;}
public required TextBlock JitterText{get;init;}       // jitter PROPIO (QNode)
public required TextBlock PeerJitterText{get;init;}   // jitter MEDIO del MIEMBRO (send)
public required NumberBox ManualBox{get;init;}         // reserva manual del miembro — Plan I2
public required TextBlock TotalText{get;init;}
public required TextBlock DriftText{get;init;}}
/// <summary>
/// Settings captured in one object so a build works from a fixed set of values; the stream
/// collections are arrays of key/value pairs rather than dictionaries.
/// </summary>
sealed class WaveformBuildRequest
{
public required KeyValuePair<string,AudioStream>[]AsioStreams{get;init;}
public required KeyValuePair<string,AudioStream>[]WasapiStreams{get;init;}
public required int SampleRate{get;init;}
public required double WindowMs{get;init;}
public required PeakDetectionOptions PeakOptions{get;init;}
public required int WindowSamples{get;init;}
public required int MaxSnapshotSamples{get;init;}
public required bool ShowAsio{get;init;}
public required bool ShowWasapi{get;init;}
public required bool NeedAnalysis{get;init;}
public required bool CaptureWaveform{get;init;}
public required bool IncludeEvents{get;init;}
// Carriles procedentes del motor nativo (fuera del proceso).
public bool AsioNative{get;init;}
public bool WasapiNative{get;init;}}
sealed partial class WaveformFrame:IDisposable
{
/// <summary>
/// Set to null! only to satisfy nullability; Dispose hands these lists straight to
/// ReturnRentedSamples, so both should be assigned first.
/// </summary>
public IReadOnlyList<WaveformLaneModel>AsioModels{get;set;}=null!;
public IReadOnlyList<WaveformLaneModel>WasapiModels{get;set;}=null!;
/// <summary>
/// Passes both lists to ReturnRentedSamples, ASIO first and then WASAPI, so their rented sample
/// arrays should not be read once the frame is disposed.
/// </summary>
public void Dispose()
{
ReturnRentedSamples(AsioModels);
ReturnRentedSamples(WasapiModels);
}}
}

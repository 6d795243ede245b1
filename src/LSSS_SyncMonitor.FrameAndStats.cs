/*
 * Nested helpers for the sync monitor window: a step that releases pooled waveform sample buffers,
 * a collector of paired millisecond timings, and a choice between two peak detection modes.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using WinRT.Interop;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.Asio;

namespace PribeZa;

public sealed partial class LSSS_SyncMonitor : Window
{
    private sealed partial class WaveformFrame : IDisposable
    {
        /// <summary>
        /// Hands each lane's current and queued sample arrays back to the shared pool and skips
        /// null slots; a returned array must not be read afterwards.
        /// </summary>
        private static void ReturnRentedSamples(IReadOnlyList<WaveformLaneModel> models)
        {
            foreach (var model in models)
            {
                if (model.RentedSamples is not null)
                {
                    ArrayPool<short>.Shared.Return(model.RentedSamples);
                }
                if (model.QueuedRentedSamples is not null)
                {
                    ArrayPool<short>.Shared.Return(model.QueuedRentedSamples);
                }
            }
        }
    }

    private sealed class MeasurementStats
    {
        public readonly List<double> DiffMs = new();
        public readonly List<double> ErrorMs = new();

        /// <summary>
        /// Adding through here keeps both lists the same length, so index i in each belongs to one
        /// measurement.
        /// </summary>
        public void Add(double diffMs, double errorMs)
        {
            DiffMs.Add(diffMs);
            ErrorMs.Add(errorMs);
        }
    }

    private enum PeakDetectionMode
    {
        Max,
        ClickTrain
    }
}

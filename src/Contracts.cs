/*
 * Declares interfaces that let parts exchange data without sharing concrete types: witness
 * lookups, a network flow visual, a title bar pin factory, and a sink for bone, blend and
 * completion callbacks.
 */
using System;
using System.Numerics;
using System.Threading;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa {

    public interface ILinkWitnessSource {
        bool TryGetWitness(string reporter, string target, out int silentMs, out long receivedAtTick);
    }

    public interface INetFlowPipe : IDisposable {
        Visual Visual { get; }
        bool Active { get; }
        /// <summary>
        /// latest arrives by readonly reference, so Update cannot reassign it.
        /// </summary>
        void Update(in NetFlowPipe.Second latest, ReadOnlySpan<NetFlowPipe.Second> recent, bool outage, bool calmWhenHealthy);
    }

    internal interface ITitleBarPinProvider {
        Button CreateTitleBarPin(double barHeight);
    }

    internal interface IVmcSink {
        void OnBone(int bone, Vector3 position, Quaternion rotation);
        void OnBlend(ReadOnlySpan<byte> name, float value);
        void OnBlendApply();
        void OnOk(int loaded);
    }


}

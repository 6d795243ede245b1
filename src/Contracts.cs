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
        /// latest is passed by readonly reference, so the struct is not copied. recent is a span
        /// and can be empty.
        /// </summary>
        void Update(in NetFlowPipe.Second latest, ReadOnlySpan<NetFlowPipe.Second> recent, bool outage, bool calmWhenHealthy);
    }

    internal interface IPerWindowPin {
        string PinToolTip(bool pinned);
    }

    internal interface IRtmpKeyProtector {
        /// <summary>
        /// Unprotect must return exactly the bytes that were given to Protect. Bytes stored through
        /// Protect can only be read back through this pair.
        /// </summary>
        byte[] Protect(byte[] plain);
        byte[] Unprotect(byte[] protectedBytes);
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

    internal interface IWorldBrowserFrames {
        void Refresh(CanvasDevice device, WorldSceneModel model, int outputWidth, long nowMs);
        /// <summary>
        /// This follows the Try pattern. When it returns false, bitmap holds no usable frame.
        /// </summary>
        bool TryGetFrame(CanvasDevice device, WorldBrowserItemState item, out CanvasBitmap bitmap);
    }

    internal interface IWorldLocomotionEnvironment {
        double GroundLift(double x, double z);
        WorldLocomotionSweep Sweep(WorldPoint from, WorldPoint to, double radius, double stepUp);
        WorldRect ClampAvatar(WorldRect rect);
    }

    internal interface IWorldStackedObject {
        int ZOrder { get; set; }
        bool IsVisible { get; }
        bool IsLocked { get; set; }
        string GroupId { get; set; }
        double Rotation { get; set; }
        WorldFlip Flip { get; set; }
    }

    internal interface IYouTubeNameStyle {
        YouTubeChatLayout Layout { get; set; }
        bool ShowIcons { get; set; }
        bool ShowNames { get; set; }
        int NameScale { get; set; }
        WorldColor NameColor { get; set; }
    }
}

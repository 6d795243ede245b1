using PribeZa.EffectPresets;

namespace PribeZa;

// The channel strip's effect sections as preset values (the preset picker's snapshots).
public partial class AppSetting
{
    public partial class SessionSetting
    {
        public partial class PeerChannelStrip
        {
            public IReadOnlyDictionary<string, float> EqParams() => EffectPresetBindings.CaptureStrip(EffectPresetKind.Eq, this);
            public IReadOnlyDictionary<string, float> CompParams() => EffectPresetBindings.CaptureStrip(EffectPresetKind.Comp, this);
            public IReadOnlyDictionary<string, float> EnhancerParams() => EffectPresetBindings.CaptureStrip(EffectPresetKind.Enhancer, this);
            public IReadOnlyDictionary<string, float> DelayParams() => EffectPresetBindings.CaptureStrip(EffectPresetKind.Delay, this);
            public IReadOnlyDictionary<string, float> ReverbParams() => EffectPresetBindings.CaptureStrip(EffectPresetKind.Reverb, this);
        }
    }

    /// <summary>A snapshot of one effect section, held apart from the strip it came from.</summary>
    public partial class FxSettingsHolder
    {
        public EffectPresetKind Kind;
        public SessionSetting.PeerChannelStrip Strip = new();

        /// <summary>Copies the values of one section into a strip of its own.</summary>
        public static FxSettingsHolder Clone(EffectPresetKind kind, IReadOnlyDictionary<string, float> values)
        {
            var holder = new FxSettingsHolder { Kind = kind };
            EffectPresetBindings.ApplyStrip(kind, holder.Strip, values);
            return holder;
        }

        /// <summary>Puts the held section onto a strip.</summary>
        public void ApplyTo(SessionSetting.PeerChannelStrip target) =>
            EffectPresetBindings.ApplyStrip(Kind, target, EffectPresetBindings.CaptureStrip(Kind, Strip));
    }
}

using System;
using System.Threading;

namespace PribeZa
{
    // The pad press and the voice start/hold steps the dispatch thread runs in Render.
    public sealed partial class SfxPlayer
    {
        /// <summary>True when at least one pad holds a sound.</summary>
        public bool HasAnySound
        {
            get
            {
                for (int i = 0; i < PadCount; i++)
                    if (Volatile.Read(ref pads[i]) != null) return true;
                return false;
            }
        }

        /// <summary>
        /// Presses a pad: the voice starts on the next Render. A hold-to-play pad sounds (looping)
        /// until <see cref="Release"/>. False for an empty pad.
        /// </summary>
        public bool Trigger(int index)
        {
            if (!IsValidIndex(index) || Volatile.Read(ref pads[index]) == null) return false;
            float volume = Volatile.Read(ref padVolumes[index]);
            if (IsMomentary(index))
            {
                Volatile.Write(ref holdStates[index], 1);
                PadHoldChanged?.Invoke(index, true, volume);
            }
            Interlocked.Increment(ref pendingTriggers[index]);
            PadTriggered?.Invoke(index, volume);
            return true;
        }

        private void StartPendingVoices()
        {
            for (int pad = 0; pad < PadCount; pad++)
            {
                int count = Math.Min(Interlocked.Exchange(ref pendingTriggers[pad], 0), MaxVoices);
                PadSound? sound = Volatile.Read(ref pads[pad]);
                if (count <= 0 || sound == null) continue;
                bool hold = IsMomentary(pad);
                // A held pad has one voice: pressing again restarts it from the top.
                if (hold) count = 1;
                while (count-- > 0)
                {
                    int slot = hold ? FindHoldVoice(pad) : -1;
                    if (slot < 0) slot = FindFreeVoice();
                    voices[slot] = new Voice
                    {
                        Sound = sound,
                        Volume = Volatile.Read(ref padVolumes[pad]),
                        Seq = ++voiceSeq,
                        HoldPad = hold ? pad : -1,
                        Loop = hold,
                    };
                }
            }
        }

        /// <summary>Voices of pads no longer held start their release fade.</summary>
        private void UpdateHeldVoices()
        {
            int fade = Math.Max(1, (int)(ReleaseFadeSeconds * Volatile.Read(ref sampleRate)));
            for (int i = 0; i < voices.Length; i++)
            {
                int pad = voices[i].HoldPad;
                if (voices[i].Sound == null || pad < 0 || voices[i].FadeRemaining > 0) continue;
                if (Volatile.Read(ref holdStates[pad]) != 0) continue;
                voices[i].FadeLength = fade;
                voices[i].FadeRemaining = fade;
            }
        }
    }
}

/*
 * Mixes up to eight short audition voices into an interleaved stereo buffer. Trigger methods run
 * on a control thread: each claims a free slot, fills its fields and then publishes it. Mix, on
 * the audio thread, plays only published slots, adds them into the buffer and frees each slot once
 * its frame count runs out. ReleasePitch leaves a fade length in a per-slot field, and Mix picks
 * it up at its next block. When every slot is busy, a new trigger is dropped.
 */
using System;
using System.Linq;
using System.Threading;

namespace EVDELOR.Engine;

/// <summary>
/// One-shot preview voices (a sine, a simple filtered patch, or a sample) summed into
/// the output stream, so the note editor can audition notes.
/// </summary>
public sealed class PreviewMixer
{
    private const int Slots = 8;
    private readonly Slot[] _slots = new Slot[Slots];

    public PreviewMixer()
    {
        for (int i = 0; i < _slots.Length; i++)
            _slots[i] = new Slot();
    }

    public void TriggerSynth(int sampleRate, double frequency, float velocity, int durationFrames, int midiPitch = -1)
    {
        // With all eight slots busy the note is dropped silently, and nothing is stolen.
        var slot = Claim();
        if (slot is null) return;
        slot.Sampler = false;
        slot.Pitch = midiPitch;
        slot.Freq = frequency; slot.Velocity = velocity;
        slot.Remaining = Math.Max(1, durationFrames); slot.Total = slot.Remaining;
        slot.Phase = 0; slot.SampleRate = Math.Max(1, sampleRate);
        // A wave of -1 selects the plain sine path in MixSynth, which skips the filter.
        slot.Wave = -1;
        // Setting Active to 1 only after every field is written keeps Mix from reading a half-set
        // slot.
        Volatile.Write(ref slot.Active, 1);
    }

    public void TriggerPatch(int sampleRate, double frequency, float velocity, int durationFrames, int wave, float cutoff, float resonance, int midiPitch = -1)
    {
        var slot = Claim();
        if (slot is null) return;
        slot.Sampler = false;
        slot.Pitch = midiPitch;
        slot.Freq = frequency; slot.Velocity = velocity;
        slot.Remaining = Math.Max(1, durationFrames); slot.Total = slot.Remaining;
        slot.Phase = 0; slot.SampleRate = Math.Max(1, sampleRate);
        // MixSynth reads 0 as saw, 1 as square, 2 as sine and 3 as triangle.
        slot.Wave = wave < 0 ? 0 : (wave > 3 ? 3 : wave);
        slot.Cutoff = cutoff < 0 ? 0 : (cutoff > 1 ? 1 : cutoff);
        slot.Resonance = resonance < 0 ? 0 : (resonance > 1 ? 1 : resonance);
        // Clearing the filter state keeps the previous voice's filter from ringing into this one.
        slot.Filt = 0; slot.FiltBand = 0;
        Volatile.Write(ref slot.Active, 1);
    }

    public void TriggerSample(float[] pcm, int channels, int srcRate, int outRate, double pitchRatio, float velocity, int durationFrames, int midiPitch = -1)
    {
        if (pcm.Length == 0) return;
        var slot = Claim();
        if (slot is null) return;
        slot.Sampler = true;
        slot.Pitch = midiPitch;
        slot.Pcm = pcm;
        slot.Channels = Math.Max(1, channels);
        slot.ReadPos = 0;
        // This is the number of source frames advanced per output frame; a 48000 sample at 44100
        // with ratio 1 steps about 1.088 frames, and a ratio of 2 doubles that.
        slot.ReadInc = (double)Math.Max(1, srcRate) / Math.Max(1, outRate) * Math.Max(0.01, pitchRatio);
        slot.Velocity = velocity;
        slot.Remaining = Math.Max(1, durationFrames); slot.Total = slot.Remaining;
        Volatile.Write(ref slot.Active, 1);
    }

    /// <summary>Key went up: shorten the sounding note to a short fade; only ever shortens.</summary>
    public void ReleasePitch(int pitch)
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            var slot = _slots[i];
            if (Volatile.Read(in slot.Active) != 1 || slot.Pitch != pitch) continue;
            // A fortieth of a second: 1102 frames at 44100.
            int fade = Math.Max(1, slot.SampleRate / 40);
            // The mixer applies it at its next block, so only the audio thread writes Remaining.
            Volatile.Write(ref slot.Release, fade);
        }
    }

    /// <summary>
    /// Voices are added onto whatever dest already holds. This sampleRate, not the slot's, sets the
    /// synth phase step.
    /// </summary>
    public void Mix(Span<float> dest, int sampleRate)
    {
        int frames = dest.Length / 2;
        for (int i = 0; i < _slots.Length; i++)
        {
            var slot = _slots[i];
            if (Volatile.Read(in slot.Active) != 1) continue;
            // Exchange takes the pending fade and clears it in one step, so a release written
            // meanwhile waits for the next block instead of being lost; a fade only ever shortens
            // Remaining.
            int release = Interlocked.Exchange(ref slot.Release, 0);
            if (release > 0 && slot.Remaining > release) slot.Remaining = release;
            if (slot.Sampler) MixSample(slot, dest, frames);
            else MixSynth(slot, dest, frames, sampleRate);
            // Setting Active back to 0 returns the slot to Claim.
            if (slot.Remaining <= 0) Volatile.Write(ref slot.Active, 0);
        }
    }

    private Slot? Claim()
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            // Moving 0 to 2 atomically lets only one trigger take a slot, and state 2 keeps Mix
            // away until setup finishes.
            if (Interlocked.CompareExchange(ref _slots[i].Active, 2, 0) == 0)
            {
                // A release that reached the previous voice as it ended is not the new voice's.
                _slots[i].Release = 0;
                return _slots[i];
            }
        }
        return null;
    }

    private static void MixSynth(Slot slot, Span<float> dest, int frames, int sampleRate)
    {
        double inc = 2 * Math.PI * slot.Freq / Math.Max(1, sampleRate);
        int count = Math.Min(frames, slot.Remaining);
        for (int i = 0; i < count; i++)
        {
            // The envelope index is the number of frames played so far, so when a release cuts
            // Remaining the index jumps forward and the fade-out lands on the new end.
            float env = Envelope(slot.Total - slot.Remaining + i, slot.Total);
            float s;
            if (slot.Wave < 0)
            {
                s = (float)(Math.Sin(slot.Phase) * env * slot.Velocity * 0.2);
            }
            else
            {
                double t = slot.Phase / (2 * Math.PI);
                t -= Math.Floor(t);
                float raw = slot.Wave switch
                {
                    1 => t < 0.5 ? 1f : -1f,
                    2 => (float)Math.Sin(slot.Phase),
                    3 => (float)(t < 0.5 ? t * 4 - 1 : 3 - t * 4),
                    _ => (float)(t * 2 - 1),
                };
                // A state-variable filter: the coefficient runs from 0.05 to 0.55 with cutoff, and
                // q falls from about 3.3 at zero resonance to about 0.23 at full, so less damping
                // rings more. Filt holds the low-pass output that is played.
                float coefficient = 0.05f + slot.Cutoff * 0.5f;
                float q = 1.0f / (0.3f + slot.Resonance * 4.0f);
                float high = raw - slot.Filt - q * slot.FiltBand;
                slot.FiltBand += coefficient * high;
                slot.Filt += coefficient * slot.FiltBand;
                s = slot.Filt * env * slot.Velocity * 0.2f;
            }
            dest[i * 2] += s;
            dest[i * 2 + 1] += s;
            slot.Phase += inc;
            // Wrapping the phase keeps the double small, so the sine stays precise over long
            // notes.
            if (slot.Phase > 2 * Math.PI) slot.Phase -= 2 * Math.PI;
        }
        slot.Remaining -= count;
    }

    private static void MixSample(Slot slot, Span<float> dest, int frames)
    {
        if (slot.Pcm is null) { slot.Remaining = 0; return; }
        int srcFrames = slot.Pcm.Length / slot.Channels;
        int count = Math.Min(frames, slot.Remaining);
        for (int i = 0; i < count; i++)
        {
            // Truncating ReadPos picks the lower source frame, with no interpolation.
            int idx = (int)slot.ReadPos;
            // A sample that ends before the duration leaves silence, yet Remaining still counts
            // down, so the slot stays held until then.
            if (idx < 0 || idx >= srcFrames) break;
            int src = idx * slot.Channels;
            float left = slot.Pcm[src];
            float right = slot.Channels > 1 ? slot.Pcm[src + 1] : left;
            float env = Envelope(slot.Total - slot.Remaining + i, slot.Total) * slot.Velocity * 0.5f;
            dest[i * 2] += left * env;
            dest[i * 2 + 1] += right * env;
            slot.ReadPos += slot.ReadInc;
        }
        slot.Remaining -= count;
    }

    /// <summary>
    /// Attack is a quarter of the note, up to 128 frames, and release is a third, up to 256. For
    /// 1000 frames, frame 64 gets 0.5 and frame 900, 100 frames from the end, gets 100/256, about
    /// 0.39.
    /// </summary>
    private static float Envelope(int index, int total)
    {
        if (total <= 1) return 1.0f;
        int atk = Math.Min(total / 4, 128);
        int rel = Math.Min(total / 3, 256);
        float g = 1.0f;
        if (index < atk && atk > 0) g = (float)index / atk;
        int rem = total - index;
        if (rem < rel && rel > 0) g *= (float)rem / rel;
        return g;
    }

    private sealed class Slot
    {
        /// <summary>
        /// 0 means free, 2 means claimed and being set up, and 1 means sounding.
        /// </summary>
        public int Active;
        public bool Sampler;
        public int Pitch = -1;
        public double Freq, Phase;
        public int Remaining, Total, Release;
        public float Velocity = 1.0f;
        public float[]? Pcm;
        public int Channels = 1;
        public double ReadPos, ReadInc = 1.0;
        public int SampleRate = 44100;
        public int Wave = -1;
        public float Cutoff = 1.0f;
        public float Resonance;
        /// <summary>
        /// Low-pass and band-pass states of the patch filter.
        /// </summary>
        public float Filt, FiltBand;
    }
}

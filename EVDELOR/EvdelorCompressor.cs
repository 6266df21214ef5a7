/*
 * Compresses an interleaved float buffer in place. For each frame it takes the loudest channel's
 * absolute sample as the level in dB and computes gain reduction above the threshold, scaled by
 * the ratio. That gain is smoothed by a one-pole filter that uses the attack coefficient when the
 * gain falls and the release coefficient when it rises. Every channel of the frame is then
 * multiplied by the smoothed gain and the makeup gain. Initialize must run first so the sample
 * rate and channel count match the buffer, and the smoothed gain in _env carries over from one
 * Process call to the next.
 */
using System;
using System.Collections.Generic;

namespace EVDELOR
{
    public class EvdelorCompressor : IEvdelorPlugin
    {
        public string Name => "Evdelor Compressor";
        public string Version => "1.0";
        public IReadOnlyList<PluginParameter> Parameters => _params;

        // Params: Threshold, Ratio, Attack, Release, Makeup Gain, Sidechain
        private readonly List<PluginParameter> _params = new()
        {
            new PluginParameter { Name = "Threshold", Min = -60f, Max = 0f, Value = -20f, Default = -20f },
            new PluginParameter { Name = "Ratio", Min = 1f, Max = 20f, Value = 4f, Default = 4f },
            new PluginParameter { Name = "Attack", Min = 0.1f, Max = 100f, Value = 10f, Default = 10f }, // ms
            new PluginParameter { Name = "Release", Min = 10f, Max = 1000f, Value = 100f, Default = 100f }, // ms
            new PluginParameter { Name = "Makeup", Min = 0f, Max = 24f, Value = 0f, Default = 0f }, // dB
            new PluginParameter { Name = "Sidechain", Min = 0f, Max = 1f, Value = 0f, Default = 0f }
        };

        /// <summary>
        /// Used only until Initialize supplies the real rate; it sets the attack and release
        /// coefficients.
        /// </summary>
        private int _sampleRate = 44100;
        private int _channels = 2;
        /// <summary>
        /// Smoothed linear gain; it starts at unity, so the first samples pass at full level and
        /// are only pulled down at the attack rate if they are over the threshold.
        /// </summary>
        private float _env = 1f;

        public void Initialize(int sampleRate, int channels)
        {
            _sampleRate = sampleRate;
            _channels = channels;
            // Resetting to unity means a new stream starts with no gain reduction left over from
            // the previous one.
            _env = 1f;
        }

        public void Process(float[] buffer, int offset, int count)
        {
            float thresholdDb = _params[0].Value;
            float ratio = _params[1].Value;
            float attackMs = _params[2].Value;
            float releaseMs = _params[3].Value;
            float makeupDb = _params[4].Value;

            // A one-pole coefficient of exp(-1 / time constant in samples); at 44100 Hz and 10 ms
            // that is exp(-1/441), about 0.9977, so each frame closes about 0.23% of the gap to
            // the target.
            float attackCoeff = (float)Math.Exp(-1.0 / (_sampleRate * attackMs / 1000.0));
            float releaseCoeff = (float)Math.Exp(-1.0 / (_sampleRate * releaseMs / 1000.0));
            // Makeup dB becomes a linear factor: 6 dB gives about 2.0 and 0 dB gives exactly 1.
            float makeupLinear = (float)Math.Pow(10, makeupDb / 20.0);

            // i is the first sample of each interleaved frame, so the step is the channel count.
            for (int i = offset; i < offset + count; i += _channels)
            {
                // Detection (Peak)
                float input = 0f;
                for (int ch = 0; ch < _channels; ch++)
                {
                    float abs = Math.Abs(buffer[i + ch]);
                    // Peak detection across the channels means one gain is shared by the whole
                    // frame, which keeps the stereo image from shifting.
                    if (abs > input) input = abs;
                }

                // The 0.000001 floor keeps Log10 finite on silence, which reads as -120 dB and
                // sits below any threshold in the -60 to 0 range.
                float inputDb = 20f * (float)Math.Log10(input + 0.000001f);
                float gainDb = 0f;

                // Gain Computer
                if (inputDb > thresholdDb)
                {
                    // The gain is the difference between the compressed level and the input level:
                    // at threshold -20, ratio 4 and input -8 dB, it is -20 + 12/4 + 8 = -9 dB, so
                    // the output peak is -17 dB.
                    gainDb = thresholdDb + (inputDb - thresholdDb) / ratio - inputDb;
                }

                // Target Gain (Linear)
                float gainLinear = (float)Math.Pow(10, gainDb / 20.0);

                // Envelope Follower (Smooth Gain)
                // If target < current env (Attack phase/Compressing)
                if (gainLinear < _env)
                    _env = attackCoeff * _env + (1 - attackCoeff) * gainLinear;
                else
                    _env = releaseCoeff * _env + (1 - releaseCoeff) * gainLinear;

                // Apply
                for (int ch = 0; ch < _channels; ch++)
                {
                    // _env is the smoothed gain from above, so reduction builds at attack speed
                    // and recovers at release speed before makeup is applied on top.
                    buffer[i + ch] *= _env * makeupLinear;
                }
            }
        }
    }
}

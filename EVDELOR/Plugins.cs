/*
 * Provides two effects that process interleaved float buffers in place. The delay keeps one
 * circular buffer with the channels interleaved and mixes the delayed signal with the dry one,
 * feeding part of the delayed signal back. The reverb runs each channel through eight parallel
 * feedback combs and then four allpass stages in series, with every channel's state interleaved in
 * the same lines. Both need Initialize to size their buffers before Process, and their read and
 * write positions persist across calls.
 */
using System;
using System.Collections.Generic;

namespace EVDELOR
{
    public class EvdelorDelay : IEvdelorPlugin
    {
        public string Name => "Evdelor Delay";
        public string Version => "1.0";
        public IReadOnlyList<PluginParameter> Parameters => _params;

        private readonly List<PluginParameter> _params = new()
        {
            new PluginParameter { Name = "Time", Min = 0.05f, Max = 1.0f, Value = 0.3f, Default = 0.3f }, // Seconds
            new PluginParameter { Name = "Feedback", Min = 0f, Max = 0.95f, Value = 0.4f, Default = 0.4f },
            new PluginParameter { Name = "Mix", Min = 0f, Max = 1f, Value = 0.3f, Default = 0.3f }
        };

        private float[] _buffer = Array.Empty<float>();
        private int _sampleRate = 44100;
        private int _channels = 2;
        private int _writePos = 0;

        public void Initialize(int sampleRate, int channels)
        {
            _sampleRate = sampleRate;
            _channels = channels;
            // Max delay 1.1s
            int maxSamples = (int)(sampleRate * 1.1) * channels;
            _buffer = new float[maxSamples];
            _writePos = 0;
        }

        public void Process(float[] buffer, int offset, int count)
        {
            // The delay is a count of samples in whole frames; 0.3 s at 44100 Hz in stereo is
            // 26460.
            int delaySamples = (int)(_params[0].Value * _sampleRate) * _channels;
            float feedback = _params[1].Value;
            float mix = _params[2].Value;

            // The minimum is one frame, so reading and writing never land on the same slot.
            if (delaySamples < _channels) delaySamples = _channels;

            for (int i = offset; i < offset + count; i += _channels)
            {
                for (int ch = 0; ch < _channels; ch++)
                {
                    // Read Delay
                    int readPos = _writePos - delaySamples;
                    // _writePos, delaySamples and the buffer length are all multiples of the
                    // channel count, so readPos + ch stays in bounds after the wrap.
                    if (readPos < 0) readPos += _buffer.Length;

                    // The delayed sample is read before this slot is overwritten, and the line
                    // stores dry plus wet × feedback, so with 0.4 the echoes fall as 1, 0.4, 0.16
                    // and so on.
                    float dry = buffer[i + ch];
                    float wet = _buffer[readPos + ch];

                    // Write to Delay Line
                    _buffer[_writePos + ch] = dry + wet * feedback;

                    // Mix Output
                    buffer[i + ch] = dry * (1 - mix) + wet * mix;
                }

                // The position advances one frame and wraps exactly to 0, because the length is a
                // multiple of the channel count.
                _writePos = (_writePos + _channels) % _buffer.Length;
            }
        }
    }

    public class EvdelorReverb : IEvdelorPlugin
    {
        public string Name => "Evdelor Reverb";
        public string Version => "1.0";
        public IReadOnlyList<PluginParameter> Parameters => _params;

        // Params: RoomSize, Damping, Mix
        private readonly List<PluginParameter> _params = new()
        {
            new PluginParameter { Name = "Room Size", Min = 0.1f, Max = 1.0f, Value = 0.7f, Default = 0.7f },
            new PluginParameter { Name = "Damping", Min = 0f, Max = 1f, Value = 0.5f, Default = 0.5f },
            new PluginParameter { Name = "Mix", Min = 0f, Max = 1f, Value = 0.3f, Default = 0.3f }
        };

        private int _sampleRate = 44100;
        private int _channels = 2;

        // Parallel Combs + Series Allpass
        // Buffers per channel
        private float[][] _combBuffers = Array.Empty<float[]>();
        private int[] _combIndices = Array.Empty<int>();
        /// <summary>
        /// The comb lengths are frame counts at 44100 Hz, and Initialize rescales them for other
        /// rates.
        /// </summary>
        private readonly int[] _combLengths = { 1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617 };

        private float[][] _allpassBuffers = Array.Empty<float[]>();
        private int[] _allpassIndices = Array.Empty<int>();
        private readonly int[] _allpassLengths = { 556, 441, 341, 225 };

        public void Initialize(int sampleRate, int channels)
        {
            _sampleRate = sampleRate;
            _channels = channels;

            int numCombs = _combLengths.Length;
            _combBuffers = new float[numCombs][];
            _combIndices = new int[numCombs];

            for (int i = 0; i < numCombs; i++)
            {
                // Each length is rescaled and then multiplied by the channel count, so at 48000 Hz
                // in stereo 1116 becomes 1214 × 2 = 2428.
                int len = (int)(_combLengths[i] * sampleRate / 44100.0) * channels;
                _combBuffers[i] = new float[len];
            }

            int numAll = _allpassLengths.Length;
            _allpassBuffers = new float[numAll][];
            _allpassIndices = new int[numAll];

            for (int i = 0; i < numAll; i++)
            {
                int len = (int)(_allpassLengths[i] * sampleRate / 44100.0) * channels;
                _allpassBuffers[i] = new float[len];
            }
        }

        public void Process(float[] buffer, int offset, int count)
        {
            // Room Size 0.1 to 1.0 becomes a comb feedback of 0.728 to 0.98, and the default 0.7
            // gives 0.896.
            float roomSize = _params[0].Value * 0.28f + 0.7f; // Scale 0.7 - 0.98
            // Damping is limited to 0 to 0.4 of the blend below.
            float damp = _params[1].Value * 0.4f;
            float mix = _params[2].Value;

            for (int i = offset; i < offset + count; i += _channels)
            {
                for (int ch = 0; ch < _channels; ch++)
                {
                    float input = buffer[i + ch];
                    // The input is scaled down by 0.015 before it enters the combs.
                    float gain = 0.015f;
                    float inputScaled = input * gain;

                    // Parallel Combs
                    float combSum = 0;
                    for (int c = 0; c < _combBuffers.Length; c++)
                    {
                        var comb = _combBuffers[c];
                        // The shared index is always a multiple of the channel count, so adding ch
                        // picks this channel's own slot.
                        int idx = (_combIndices[c] + ch) % comb.Length;

                        // out_ is the value written one comb length of frames earlier; the new
                        // value is blended back toward it, so with damp 0.2 the stored value is
                        // 0.8 × (input + out_ × room) + 0.2 × out_.
                        float out_ = comb[idx];
                        comb[idx] = inputScaled + out_ * roomSize;

                        // Damping (LowPass simple)
                        comb[idx] = comb[idx] * (1 - damp) + out_ * damp;

                        combSum += out_;
                    }

                    // Series Allpass
                    float allOut = combSum;
                    for (int a = 0; a < _allpassBuffers.Length; a++)
                    {
                        var ap = _allpassBuffers[a];
                        int idx = (_allpassIndices[a] + ch) % ap.Length;

                        float bufOut = ap[idx];
                        // Each allpass stage uses a fixed coefficient of 0.5, which smears the
                        // summed comb output in time.
                        float current = allOut + bufOut * 0.5f;
                        ap[idx] = current;
                        allOut = bufOut - current * 0.5f;
                    }

                    // Mix
                    buffer[i + ch] = input * (1 - mix) + allOut * mix;
                }

                // Advance indices
                for (int c = 0; c < _combIndices.Length; c++)
                    _combIndices[c] = (_combIndices[c] + _channels) % _combBuffers[c].Length;

                // The comb indices above and these allpass indices advance by one frame per outer
                // iteration, keeping every channel's slot in step.
                for (int a = 0; a < _allpassIndices.Length; a++)
                    _allpassIndices[a] = (_allpassIndices[a] + _channels) % _allpassBuffers[a].Length;
            }
        }
    }
}

/*
 * Runs a four-band equalizer made of biquad filters: a low shelf, two peaking bands and a high
 * shelf, with one filter per band per channel. Initialize allocates the filters and calls
 * UpdateFilters, which recomputes every coefficient from the current parameter values, so later
 * parameter changes take effect only after another UpdateFilters call. Process filters the first
 * two channels of each frame through the four bands in series. It also gathers the unfiltered left
 * samples into a 2048-sample block, and on every third full block it fills FftMagnitudes for the
 * editor's spectrum. GetResponse reports the combined curve of the channel 0 filters in dB, and
 * CreateEditor syncs parameters with a PluginState before building the WPF editor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace EVDELOR
{
    public class EvdelorEQ : IEvdelorPluginWithUI
    {
        public string Name => "Evdelor EQ";
        public string Version => "1.0";
        public IReadOnlyList<PluginParameter> Parameters => _params;

        /// <summary>
        /// UpdateFilters reads this list by position, so reordering entries changes which value
        /// drives which band.
        /// </summary>
        private readonly List<PluginParameter> _params = new()
        {
            new PluginParameter { Name = "Low Freq", Min = 20, Max = 500, Value = 100, Default = 100 },
            new PluginParameter { Name = "Low Gain", Min = -15, Max = 15, Value = 0, Default = 0 },
            new PluginParameter { Name = "P1 Freq", Min = 100, Max = 2000, Value = 500, Default = 500 },
            new PluginParameter { Name = "P1 Gain", Min = -15, Max = 15, Value = 0, Default = 0 },
            new PluginParameter { Name = "P1 Q", Min = 0.5f, Max = 5, Value = 1f, Default = 1f },
            new PluginParameter { Name = "P2 Freq", Min = 1000, Max = 10000, Value = 3000, Default = 3000 },
            new PluginParameter { Name = "P2 Gain", Min = -15, Max = 15, Value = 0, Default = 0 },
            new PluginParameter { Name = "P2 Q", Min = 0.5f, Max = 5, Value = 1f, Default = 1f },
            new PluginParameter { Name = "High Freq", Min = 5000, Max = 20000, Value = 8000, Default = 8000 },
            new PluginParameter { Name = "High Gain", Min = -15, Max = 15, Value = 0, Default = 0 }
        };

        private int _sampleRate = 44100;
        private int _channels = 2;

        // State
        private BiquadFilter[] _lowShelf = Array.Empty<BiquadFilter>();
        /// <summary>
        /// These arrays stay empty until Initialize, and GetResponse checks that to return 0 dB.
        /// </summary>
        private BiquadFilter[] _peak1 = Array.Empty<BiquadFilter>();
        private BiquadFilter[] _peak2 = Array.Empty<BiquadFilter>();
        private BiquadFilter[] _highShelf = Array.Empty<BiquadFilter>();

        public void Initialize(int sampleRate, int channels)
        {
            _sampleRate = sampleRate;
            _channels = channels;

            _lowShelf = new BiquadFilter[channels];
            _peak1 = new BiquadFilter[channels];
            _peak2 = new BiquadFilter[channels];
            _highShelf = new BiquadFilter[channels];

            for (int i = 0; i < channels; i++)
            {
                _lowShelf[i] = new BiquadFilter();
                _peak1[i] = new BiquadFilter();
                _peak2[i] = new BiquadFilter();
                _highShelf[i] = new BiquadFilter();
            }

            // A new BiquadFilter has all-zero coefficients and would output silence, so
            // coefficients must be set before any Process call.
            UpdateFilters();
        }

        public void UpdateFilters()
        {
            for (int i = 0; i < _channels; i++)
            {
                _lowShelf[i].SetLowShelf(_sampleRate, _params[0].Value, _params[1].Value);
                // Q sits at index 4 and gain at index 3; they are passed in this order to match
                // SetPeaking's (q, gainDb) signature.
                _peak1[i].SetPeaking(_sampleRate, _params[2].Value, _params[4].Value, _params[3].Value);
                _peak2[i].SetPeaking(_sampleRate, _params[5].Value, _params[7].Value, _params[6].Value);
                _highShelf[i].SetHighShelf(_sampleRate, _params[8].Value, _params[9].Value);
            }
        }

        /// <summary>
        /// Multiplies the four band magnitudes at freq and converts the product to dB. With every
        /// gain at 0 dB each magnitude is 1, so the result is about 0 dB.
        /// </summary>
        public float GetResponse(float freq)
        {
            if (_lowShelf.Length == 0) return 0;
            float mag = 1.0f;
            mag *= _lowShelf[0].GetMagnitude(_sampleRate, freq);
            mag *= _peak1[0].GetMagnitude(_sampleRate, freq);
            mag *= _peak2[0].GetMagnitude(_sampleRate, freq);
            mag *= _highShelf[0].GetMagnitude(_sampleRate, freq);

            return 20 * (float)Math.Log10(mag + 0.000001f);
        }

        public void Process(float[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i += _channels)
            {
                float l = buffer[i];
                // With a mono buffer r only mirrors l, and it is never written back.
                float r = _channels > 1 ? buffer[i + 1] : l;
                
                // FFT Data Collection (Left channel)
                _fftBuffer[_fftBufferIndex++] = l;
                // The block holds raw input taken before the EQ, so the spectrum shows what enters
                // the plugin; 2048 samples is about 46 ms at 44100 Hz.
                if (_fftBufferIndex >= FftSize)
                {
                    _fftBufferIndex = 0;
                    // Throttle: calculate every third block
                     _fftUpdateCounter++;
                     // The counter reaches 3 on the third full block, so the FFT runs once every
                     // 6144 samples, about every 139 ms at 44100 Hz.
                     if (_fftUpdateCounter > 2)
                     {
                         _fftUpdateCounter = 0;
                         // The reused scratch arrays avoid allocating on the audio path, and
                         // FftMagnitudes is overwritten in place.
                         FFT.Calculate(_fftBuffer, FftMagnitudes, _fftReal, _fftImag);
                     }
                }

                // Child processing
                l = _lowShelf[0].Process(l);
                l = _peak1[0].Process(l);
                l = _peak2[0].Process(l);
                l = _highShelf[0].Process(l);
                buffer[i] = l;

                // Filters for index 1 exist only when Initialize was given at least two channels,
                // and this guard matches that.
                if (_channels > 1)
                {
                    r = _lowShelf[1].Process(r);
                    r = _peak1[1].Process(r);
                    r = _peak2[1].Process(r);
                    r = _highShelf[1].Process(r);
                    buffer[i + 1] = r;
                }
            }
        }

        public FrameworkElement CreateEditor(PluginState state)
        {
             foreach(var p in _params)
            {
               // Values already stored in the state override the plugin's values, and any missing
               // keys are seeded from the plugin so the editor's key lookups find them.
               if(!state.ParameterValues.ContainsKey(p.Name)) state.ParameterValues[p.Name] = p.Value;
               else p.Value = state.ParameterValues[p.Name];
            }
            return new EvdelorEQEditor(this, state);
        }

        // FFT
        public const int FftSize = 2048; // Fixed FFT size for display
        /// <summary>
        /// FftSize / 2 gives 1024 bins, the count the editor walks through.
        /// </summary>
        public float[] FftMagnitudes { get; private set; } = new float[FftSize / 2];
        private float[] _fftBuffer = new float[FftSize];
        private int _fftBufferIndex = 0;
        private int _fftUpdateCounter = 0;

        // Reusable buffers for FFT to reduce GC pressure
        private readonly float[] _fftReal = new float[FftSize];
        private readonly float[] _fftImag = new float[FftSize];

        /// <summary>
        /// A direct-form biquad whose coefficients are divided by a0, so a0 is always 1 after any
        /// Set call. x1 and x2 hold the last two inputs and y1 and y2 the last two outputs, and
        /// recomputing the coefficients leaves this history intact.
        /// </summary>
        public class BiquadFilter
        {
            private float a0, a1, a2, b0, b1, b2;
            private float x1, x2, y1, y2;

            public void SetPeaking(float sampleRate, float freq, float q, float gainDb)
            {
                // Peaking uses 10^(dB/40), the square root of the linear gain; so do the shelves
                // below, whose formulas take the same A.
                float A = (float)Math.Pow(10, gainDb / 40.0);
                float w0 = 2 * (float)Math.PI * freq / sampleRate;
                // For 500 Hz at 44100 Hz, w0 is about 0.0712; with Q 1, alpha is about 0.0356, and
                // a higher Q gives a smaller alpha and a narrower bell.
                float alpha = (float)Math.Sin(w0) / (2 * q);
                float cos = (float)Math.Cos(w0);

                // At 0 dB, A is 1, so the numerator and denominator terms are equal and the band
                // passes the signal unchanged.
                b0 = 1 + alpha * A;
                b1 = -2 * cos;
                b2 = 1 - alpha * A;
                a0 = 1 + alpha / A;
                a1 = -2 * cos;
                a2 = 1 - alpha / A;

                Normalize();
            }

            public void SetLowShelf(float sampleRate, float freq, float gainDb)
            {
                float A = (float)Math.Pow(10, gainDb / 40.0);
                float w0 = 2 * (float)Math.PI * freq / sampleRate;
                // At 0 dB, A is 1 and the square root is about 1.68, giving alpha of about 0.84
                // times sin(w0).
                float alpha = (float)Math.Sin(w0) / 2 * (float)Math.Sqrt((A + 1 / A) * (1 / 0.707f - 1) + 2);
                float cos = (float)Math.Cos(w0);
                float sqrtA = (float)Math.Sqrt(A);

                b0 = A * ((A + 1) - (A - 1) * cos + 2 * sqrtA * alpha);
                b1 = 2 * A * ((A - 1) - (A + 1) * cos);
                b2 = A * ((A + 1) - (A - 1) * cos - 2 * sqrtA * alpha);
                a0 = (A + 1) + (A - 1) * cos + 2 * sqrtA * alpha;
                a1 = -2 * ((A - 1) + (A + 1) * cos);
                a2 = (A + 1) + (A - 1) * cos - 2 * sqrtA * alpha;

                Normalize();
            }

            public void SetHighShelf(float sampleRate, float freq, float gainDb)
            {
                float A = (float)Math.Pow(10, gainDb / 40.0);
                float w0 = 2 * (float)Math.PI * freq / sampleRate;
                float alpha = (float)Math.Sin(w0) / 2 * (float)Math.Sqrt((A + 1 / A) * (1 / 0.707f - 1) + 2);
                float cos = (float)Math.Cos(w0);
                float sqrtA = (float)Math.Sqrt(A);

                b0 = A * ((A + 1) + (A - 1) * cos + 2 * sqrtA * alpha);
                b1 = -2 * A * ((A - 1) + (A + 1) * cos);
                b2 = A * ((A + 1) + (A - 1) * cos - 2 * sqrtA * alpha);
                a0 = (A + 1) - (A - 1) * cos + 2 * sqrtA * alpha;
                a1 = 2 * ((A - 1) - (A + 1) * cos);
                a2 = (A + 1) - (A - 1) * cos - 2 * sqrtA * alpha;

                Normalize();
            }

            /// <summary>
            /// Process and GetMagnitude both leave out a0, so they depend on this division having
            /// happened.
            /// </summary>
            private void Normalize()
            {
                b0 /= a0;
                b1 /= a0;
                b2 /= a0;
                a1 /= a0;
                a2 /= a0;
                a0 = 1;
            }

            /// <summary>
            /// Evaluates the transfer function at z = e^(jw), with each z^-k term written as
            /// cos(kw) - j sin(kw), and returns its magnitude. The sampleRate passed here must
            /// match the one used to set the coefficients, and a zero denominator returns 1.
            /// </summary>
            public float GetMagnitude(float sampleRate, float freq)
            {
                float w = 2 * (float)Math.PI * freq / sampleRate;
                float cos = (float)Math.Cos(w);
                float sin = (float)Math.Sin(w);
                float cos2 = (float)Math.Cos(2 * w);
                float sin2 = (float)Math.Sin(2 * w);

                // Numerator
                float N_Re = b0 + b1 * cos + b2 * cos2;
                float N_Im = -b1 * sin - b2 * sin2;

                // Denominator
                float D_Re = 1 + a1 * cos + a2 * cos2;
                float D_Im = -a1 * sin - a2 * sin2;

                float num = (float)Math.Sqrt(N_Re * N_Re + N_Im * N_Im);
                float den = (float)Math.Sqrt(D_Re * D_Re + D_Im * D_Im);

                if (den == 0) return 1;
                return num / den;
            }

            public float Process(float input)
            {
                // The state shifts after the output is formed, so on the next call this sample is
                // x1 and this output is y1.
                float output = b0 * input + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = input;
                y2 = y1; y1 = output;
                return output;
            }
        }
    }
}

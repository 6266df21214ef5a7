/*
 * Implements a five-band equalizer: a low shelf, two peaks, a high shelf and a low-pass high cut,
 * each a Biquad per channel, followed by an output gain. Sixteen PluginParameters hold the
 * settings. Process copies them into volatile fields, rebuilds the coefficients, filters the
 * interleaved block in place and writes each frame's mono average into a ring buffer. The editor
 * reads and writes the same fields through the internal accessors, and Persist mirrors its edits
 * back into the parameters and, once CreateEditor has run, into the PluginState. Initialize must
 * run before Process or ComputeResponse, because the filter arrays start empty.
 */
using System.Collections.Generic;
using System.Windows;

namespace EVDELOR.Plugins;

public class EvdelorEQ : IEvdelorPluginWithUI
{
    /// <summary>
    /// Bands are addressed by a fixed index: 0 low shelf, 1 peak 1, 2 peak 2, 3 high shelf, 4 high
    /// cut, in UpdateCoefficients, Process and ComputeResponse alike.
    /// </summary>
    private const int BandCount = 5; // Low shelf, P1, P2, High shelf, HighCut
    /// <summary>
    /// Must stay a power of two, because ring indexes are taken with a mask of AnalyzerSize - 1.
    /// For example, position 1030 &amp; 1023 gives slot 6.
    /// </summary>
    private const int AnalyzerSize = 1024;

    /// <summary>
    /// ReadParameters reads these by index 0..15 and Persist finds them by name, so both the order
    /// and the names must match the constructor list.
    /// </summary>
    private readonly PluginParameter[] _params;

    // ── State ──────────────────────────────────────────────────────────────
    private volatile float _lowFreq = 80f,   _lowGain = 6f,  _p1Freq = 250f, _p1Gain = -3f;
    /// <summary>
    /// Live settings, with frequencies in Hz and gains in dB. ReadParameters, ApplyState and the
    /// editor setters write them, and Process and ComputeResponse read them; volatile makes every
    /// read see the latest write.
    /// </summary>
    private volatile float _p2Freq = 1800f,  _p2Gain = 5f,   _hiFreq = 8000f, _hiGain = 4f;
    private volatile float _cutFreq = 16000f;
    private volatile float _outGain = 0f;
    private volatile bool _bypass;
    private volatile bool _lowOn = true, _p1On = true, _p2On = true, _hiOn = true, _cutOn = true;

    // ── DSP ────────────────────────────────────────────────────────────────
    private int _sampleRate = 44100;
    private int _channels = 2;
    /// <summary>
    /// Empty until Initialize allocates one Biquad per band and channel.
    /// </summary>
    private Biquad[][] _bands = System.Array.Empty<Biquad[]>(); // [band][channel]
    private readonly float[] _ring = new float[AnalyzerSize];
    /// <summary>
    /// Counts every analyzed frame since construction and is never reset; the low bits select the
    /// ring slot.
    /// </summary>
    private long _writePos;
    /// <summary>
    /// Stays null until CreateEditor, so Persist skips the project state until then.
    /// </summary>
    private PluginState _state;

    public string Name => "EVDELOR EQ";
    public string Version => "1.1.0";
    public IReadOnlyList<PluginParameter> Parameters => _params;

    public EvdelorEQ()
    {
        _params = new[]
        {
            MakeParam("Low Shelf Freq",   20f, 2000f,  80f),
            MakeParam("Low Shelf Gain",  -24f,   24f,   6f),
            MakeParam("Low Shelf Enabled", 0f,    1f,    1f),
            MakeParam("Peak 1 Freq",      100f, 8000f, 250f),
            MakeParam("Peak 1 Gain",     -24f,   24f,  -3f),
            MakeParam("Peak 1 Enabled",    0f,    1f,    1f),
            MakeParam("Peak 2 Freq",      200f,16000f, 1800f),
            MakeParam("Peak 2 Gain",     -24f,   24f,   5f),
            MakeParam("Peak 2 Enabled",    0f,    1f,    1f),
            MakeParam("High Shelf Freq", 1000f,20000f, 8000f),
            MakeParam("High Shelf Gain", -24f,   24f,   4f),
            MakeParam("High Shelf Enabled", 0f,  1f,    1f),
            MakeParam("High Cut Freq",   1000f,20000f, 16000f),
            MakeParam("High Cut Enabled",  0f,    1f,    1f),
            MakeParam("Output Gain",     -24f,   24f,   0f),
            MakeParam("Bypass",            0f,    1f,    0f)
        };
    }

    private static PluginParameter MakeParam(string name, float min, float max, float def) =>
        new PluginParameter { Name = name, Min = min, Max = max, Default = def, Value = def };

    /// <summary>
    /// Builds new filters, which discards any previous filter history. Each channel gets its own
    /// Biquad so that its delay state stays separate from the others.
    /// </summary>
    public void Initialize(int sampleRate, int channels)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        _bands = new Biquad[BandCount][];
        for (int b = 0; b < BandCount; b++)
        {
            _bands[b] = new Biquad[channels];
            for (int c = 0; c < channels; c++)
                _bands[b][c] = new Biquad();
        }
        UpdateCoefficients();
    }

    /// <summary>
    /// All channels get identical coefficients. The shelves and the cut use Q 0.7 and the peaks use
    /// Q 1.0. Only the coefficients are replaced; each filter's z1 and z2 are kept, so audio
    /// continues without a reset.
    /// </summary>
    private void UpdateCoefficients()
    {
        for (int c = 0; c < _channels; c++)
        {
            _bands[0][c].SetLowShelf(_sampleRate, _lowFreq, 0.7, _lowGain);
            _bands[1][c].SetPeak(_sampleRate, _p1Freq, 1.0, _p1Gain);
            _bands[2][c].SetPeak(_sampleRate, _p2Freq, 1.0, _p2Gain);
            _bands[3][c].SetHighShelf(_sampleRate, _hiFreq, 0.7, _hiGain);
            _bands[4][c].SetLowPass(_sampleRate, _cutFreq, 0.7);
        }
    }

    /// <summary>
    /// Runs once per block. The Parameters (saved values, automation, the editor) are read and
    /// coefficients recomputed on every call, so a change takes effect on the next block without a
    /// separate update step.
    /// </summary>
    public void Process(float[] buffer, int offset, int count)
    {
        ReadParameters();
        // Returns before any filtering and before the ring write, so the buffer passes through
        // unchanged and the analyzer stops advancing.
        if (_bypass) return;
        UpdateCoefficients();

        // The buffer is interleaved. For example, 512 samples with 2 channels give 256 frames.
        int frames = count / _channels;
        // Converts dB to a linear factor: -6 dB gives 10^(-0.3), about 0.501, and 0 dB gives 1.
        float outMul = System.MathF.Pow(10f, _outGain / 20f);

        // The enable flags are captured once, so every frame in this block goes through the same
        // chain even if the editor toggles a band midway.
        bool lowOn = _lowOn, p1On = _p1On, p2On = _p2On, hiOn = _hiOn, cutOn = _cutOn;
        for (int f = 0; f < frames; f++)
        {
            float mono = 0f;
            for (int c = 0; c < _channels; c++)
            {
                int idx = offset + f * _channels + c;
                float s = buffer[idx];

                if (lowOn)  s = _bands[0][c].Process(s);
                if (p1On)   s = _bands[1][c].Process(s);
                if (p2On)   s = _bands[2][c].Process(s);
                if (hiOn)   s = _bands[3][c].Process(s);
                if (cutOn)  s = _bands[4][c].Process(s);

                s *= outMul;
                buffer[idx] = s;
                mono += s;
            }
            // Feed the post-EQ mono sum to the analyzer
            _ring[(int)(_writePos & (AnalyzerSize - 1))] = mono / _channels;
            _writePos++;
        }
    }

    public FrameworkElement CreateEditor(PluginState state)
    {
        // Stores the state so that later Persist calls write into it, then loads the saved values
        // into the live fields.
        _state = state;
        ApplyState(state);
        return new EQEditor(this, state);
    }

    private void ApplyState(PluginState state)
    {
        // A missing key falls back to the built-in default. The Enabled and Bypass entries count
        // as on when they are above 0.5.
        float Get(string k, float d) => state.ParameterValues.TryGetValue(k, out var v) ? v : d;

        _lowFreq = Get("Low Shelf Freq", 80f);
        _lowGain = Get("Low Shelf Gain", 6f);
        _lowOn   = Get("Low Shelf Enabled", 1f) > 0.5f;
        _p1Freq  = Get("Peak 1 Freq", 250f);
        _p1Gain  = Get("Peak 1 Gain", -3f);
        _p1On    = Get("Peak 1 Enabled", 1f) > 0.5f;
        _p2Freq  = Get("Peak 2 Freq", 1800f);
        _p2Gain  = Get("Peak 2 Gain", 5f);
        _p2On    = Get("Peak 2 Enabled", 1f) > 0.5f;
        _hiFreq  = Get("High Shelf Freq", 8000f);
        _hiGain  = Get("High Shelf Gain", 4f);
        _hiOn    = Get("High Shelf Enabled", 1f) > 0.5f;
        _cutFreq = Get("High Cut Freq", 16000f);
        _cutOn   = Get("High Cut Enabled", 1f) > 0.5f;
        _outGain = Get("Output Gain", 0f);
        _bypass  = Get("Bypass", 0f) > 0.5f;
    }

    /// <summary>
    /// Copies the Parameters, which PluginLoader, BuiltinSlot and automation write, into the live
    /// fields.
    /// </summary>
    private void ReadParameters()
    {
        // The indices follow the constructor's order, and the toggles use the same 0.5 threshold
        // as ApplyState.
        _lowFreq = _params[0].Value;  _lowGain = _params[1].Value;  _lowOn = _params[2].Value > 0.5f;
        _p1Freq  = _params[3].Value;  _p1Gain  = _params[4].Value;  _p1On  = _params[5].Value > 0.5f;
        _p2Freq  = _params[6].Value;  _p2Gain  = _params[7].Value;  _p2On  = _params[8].Value > 0.5f;
        _hiFreq  = _params[9].Value;  _hiGain  = _params[10].Value; _hiOn  = _params[11].Value > 0.5f;
        _cutFreq = _params[12].Value; _cutOn   = _params[13].Value > 0.5f;
        _outGain = _params[14].Value; _bypass  = _params[15].Value > 0.5f;
    }

    // ── UI accessors ───────────────────────────────────────────────────────
    internal void SetLow(float f, float g, bool on)  { _lowFreq = f; _lowGain = g; _lowOn = on; Persist("Low Shelf Freq", f); Persist("Low Shelf Gain", g); Persist("Low Shelf Enabled", on ? 1 : 0); }
    /// <summary>
    /// Each setter updates the live fields immediately and then persists them. The next block's
    /// ReadParameters reads the same values back from _params, so they stick.
    /// </summary>
    internal void SetP1(float f, float g, bool on)   { _p1Freq = f; _p1Gain = g; _p1On = on; Persist("Peak 1 Freq", f); Persist("Peak 1 Gain", g); Persist("Peak 1 Enabled", on ? 1 : 0); }
    internal void SetP2(float f, float g, bool on)   { _p2Freq = f; _p2Gain = g; _p2On = on; Persist("Peak 2 Freq", f); Persist("Peak 2 Gain", g); Persist("Peak 2 Enabled", on ? 1 : 0); }
    internal void SetHi(float f, float g, bool on)   { _hiFreq = f; _hiGain = g; _hiOn = on; Persist("High Shelf Freq", f); Persist("High Shelf Gain", g); Persist("High Shelf Enabled", on ? 1 : 0); }
    internal void SetCut(float f, bool on)           { _cutFreq = f; _cutOn = on; Persist("High Cut Freq", f); Persist("High Cut Enabled", on ? 1 : 0); }
    internal void SetOut(float g)                    { _outGain = g; Persist("Output Gain", g); }
    internal void SetBypass(bool b)                  { _bypass = b; Persist("Bypass", b ? 1 : 0); }
    /// <summary>
    /// Changes are written to the Parameters, and to the project state only after CreateEditor has
    /// supplied it.
    /// </summary>
    private void Persist(string k, float v)          { _params.First(p => p.Name == k).Value = v; if (_state != null) _state.ParameterValues[k] = v; }

    /// <summary>
    /// These return the live fields that the editor shows, as last written by ReadParameters,
    /// ApplyState or a setter.
    /// </summary>
    internal (float f, float g, bool on) GetLow()  => (_lowFreq, _lowGain, _lowOn);
    internal (float f, float g, bool on) GetP1()   => (_p1Freq, _p1Gain, _p1On);
    internal (float f, float g, bool on) GetP2()   => (_p2Freq, _p2Gain, _p2On);
    internal (float f, float g, bool on) GetHi()   => (_hiFreq, _hiGain, _hiOn);
    internal (float f, bool on) GetCut()           => (_cutFreq, _cutOn);
    internal float GetOut()                        => _outGain;
    internal bool GetBypass()                      => _bypass;

    /// <summary>
    /// Reading starts at the slot that is overwritten next, so a 1024-long dest runs from oldest to
    /// newest. For example, with wp = 1030, dest[0] is slot 6 and dest[1023] is slot 5, the latest
    /// frame.
    /// </summary>
    internal void ReadAnalyzer(float[] dest)
    {
        long wp = System.Threading.Interlocked.Read(ref _writePos);
        for (int i = 0; i < dest.Length; i++)
            dest[i] = _ring[(int)((wp + i) & (AnalyzerSize - 1))];
    }

    /// <summary>
    /// Frequencies are spaced logarithmically from fMin to fMax. For example, with 3 points from 20
    /// to 20000, they are 20, about 632.5 and 20000. Channel 0's filters stand for every channel,
    /// since all channels share the same coefficients. Multiplying the enabled bands' magnitudes
    /// gives the cascade's response. The 1e-6 floor limits each value to -120 dB, and output gain
    /// is not included.
    /// </summary>
    internal double[] ComputeResponse(int points, double fMin, double fMax)
    {
        UpdateCoefficients();
        var mag = new double[points];
        for (int i = 0; i < points; i++)
        {
            double u = (double)i / (points - 1);
            double freq = fMin * System.Math.Pow(fMax / fMin, u);
            double m = 1.0;
            var b = _bands;
            if (_lowOn)  m *= b[0][0].MagnitudeAt(freq, _sampleRate);
            if (_p1On)   m *= b[1][0].MagnitudeAt(freq, _sampleRate);
            if (_p2On)   m *= b[2][0].MagnitudeAt(freq, _sampleRate);
            if (_hiOn)   m *= b[3][0].MagnitudeAt(freq, _sampleRate);
            if (_cutOn)  m *= b[4][0].MagnitudeAt(freq, _sampleRate);
            mag[i] = 20.0 * System.Math.Log10(System.Math.Max(m, 1e-6));
        }
        return mag;
    }
}

/// <summary>
/// A second-order IIR filter whose coefficients are stored already divided by a0. The Set methods
/// replace only the coefficients. Process runs the filter in transposed direct form II, with _z1
/// and _z2 carrying state between samples and blocks, and MagnitudeAt evaluates the gain of the
/// current coefficients at one frequency.
/// </summary>
internal sealed class Biquad
{
    private double _b0, _b1, _b2, _a1, _a2, _z1, _z2;

    public void SetLowShelf(double sr, double f, double q, double gainDb)
    {
        // A is the square root of the linear gain; 6 dB gives A of about 1.413. sn is sin(w) /
        // (2q), and al scales it by 2·sqrt(A) for the shelf slope.
        double A = System.Math.Pow(10, gainDb / 40.0);
        double w = 2 * System.Math.PI * f / sr;
        double cs = System.Math.Cos(w);
        double sn = System.Math.Sin(w) / (2 * q);
        double al = 2 * System.Math.Sqrt(A) * sn;
        double b0 = A * ((A + 1) - (A - 1) * cs + al);
        double b1 = 2 * A * ((A - 1) - (A + 1) * cs);
        double b2 = A * ((A + 1) - (A - 1) * cs - al);
        double a0 = (A + 1) + (A - 1) * cs + al;
        double a1 = -2 * ((A - 1) + (A + 1) * cs);
        double a2 = (A + 1) + (A - 1) * cs - al;
        Set(b0/a0, b1/a0, b2/a0, a1/a0, a2/a0);
    }

    public void SetHighShelf(double sr, double f, double q, double gainDb)
    {
        double A = System.Math.Pow(10, gainDb / 40.0);
        double w = 2 * System.Math.PI * f / sr;
        double cs = System.Math.Cos(w);
        double sn = System.Math.Sin(w) / (2 * q);
        double al = 2 * System.Math.Sqrt(A) * sn;
        double b0 = A * ((A + 1) + (A - 1) * cs + al);
        double b1 = -2 * A * ((A - 1) + (A + 1) * cs);
        double b2 = A * ((A + 1) + (A - 1) * cs - al);
        double a0 = (A + 1) - (A - 1) * cs + al;
        double a1 = 2 * ((A - 1) - (A + 1) * cs);
        double a2 = (A + 1) - (A - 1) * cs - al;
        Set(b0/a0, b1/a0, b2/a0, a1/a0, a2/a0);
    }

    public void SetPeak(double sr, double f, double q, double gainDb)
    {
        double A = System.Math.Pow(10, gainDb / 40.0);
        double w = 2 * System.Math.PI * f / sr;
        double cs = System.Math.Cos(w);
        double sn = System.Math.Sin(w) / (2 * q);
        // The numerator and denominator differ only in sn·A versus sn/A, so the gain at the center
        // frequency is A², the linear gain, and the response returns to 1 far from it.
        double b0 = 1 + sn * A;
        double b1 = -2 * cs;
        double b2 = 1 - sn * A;
        double a0 = 1 + sn / A;
        double a1 = -2 * cs;
        double a2 = 1 - sn / A;
        Set(b0/a0, b1/a0, b2/a0, a1/a0, a2/a0);
    }

    public void SetLowPass(double sr, double f, double q)
    {
        double w = 2 * System.Math.PI * f / sr;
        double cs = System.Math.Cos(w);
        double sn = System.Math.Sin(w) / (2 * q);
        // At DC, b0 + b1 + b2 = 2(1 - cs) and a0 + a1 + a2 = 2(1 - cs), so the gain there is
        // exactly 1.
        double b0 = (1 - cs) / 2;
        double b1 = 1 - cs;
        double b2 = (1 - cs) / 2;
        double a0 = 1 + sn;
        double a1 = -2 * cs;
        double a2 = 1 - sn;
        Set(b0/a0, b1/a0, b2/a0, a1/a0, a2/a0);
    }

    private void Set(double b0, double b1, double b2, double a1, double a2)
    {
        _b0 = b0; _b1 = b1; _b2 = b2; _a1 = a1; _a2 = a2;
    }

    public float Process(float x)
    {
        // Each output depends on the current input plus state built from the two previous samples;
        // _z1 and _z2 are updated from both x and y.
        double y = _b0 * x + _z1;
        _z1 = _b1 * x - _a1 * y + _z2;
        _z2 = _b2 * x - _a2 * y;
        return (float)y;
    }

    public double MagnitudeAt(double freq, double sr)
    {
        double w = 2 * System.Math.PI * freq / sr;
        double cs = System.Math.Cos(w);
        double sn = System.Math.Sin(w);
        double ccs = System.Math.Cos(2 * w);
        double sns = System.Math.Sin(2 * w);
        // This substitutes e^(-jw) = cos w - j sin w into the transfer function. The denominator's
        // leading 1 stands for a0, which has already been divided out.
        double n_r = _b0 + _b1 * cs + _b2 * ccs;
        double n_i = -_b1 * sn - _b2 * sns;
        double d_r = 1 + _a1 * cs + _a2 * ccs;
        double d_i = -_a1 * sn - _a2 * sns;
        return System.Math.Sqrt((n_r * n_r + n_i * n_i) / (d_r * d_r + d_i * d_i));
    }
}

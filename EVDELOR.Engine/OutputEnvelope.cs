using System;

namespace EVDELOR.Engine;

/// <summary>
/// Output gain state for mute and solo transitions: a linear ramp toward a target gain.
/// </summary>
public sealed class OutputEnvelope
{
    private float _target;
    private float _step;

    /// <summary>Current gain.</summary>
    public float Gain { get; private set; }

    /// <summary>
    /// Begin a linear move. <paramref name="rampSamples"/> floored at 1: zero here would divide
    /// by zero and put NaN into the stream.
    /// </summary>
    public void SetTarget(float target, int rampSamples)
    {
        _target = Math.Clamp(target, 0f, 1f);
        int ramp = Math.Max(1, rampSamples);
        // The step is taken from the current gain, so retargeting mid-ramp continues smoothly from
        // where it is.
        _step = (_target - Gain) / ramp;
    }

    /// <summary>Move immediately, with no ramp; clamped to 0..1 because Gain feeds the
    /// output directly.</summary>
    public void Snap(float gain)
    {
        Gain = _target = Math.Clamp(gain, 0f, 1f);
        _step = 0;
    }

    /// <summary>True once the gain has reached its target.</summary>
    public bool AtTarget => Math.Abs(Gain - _target) < 0.0001f;

    /// <summary>Apply the current gain to interleaved stereo frames.</summary>
    public void Apply(Span<float> interleavedStereo)
    {
        int frames = interleavedStereo.Length / 2;
        for (int i = 0; i < frames; i++)
        {
            // Reaching or passing the target snaps the gain exactly onto it and stops the ramp, so
            // float steps never overshoot.
            if (_step > 0f && Gain >= _target) { Gain = _target; _step = 0; }
            else if (_step < 0f && Gain <= _target) { Gain = _target; _step = 0; }
            else if (_step != 0f) Gain += _step;

            interleavedStereo[i * 2] *= Gain;
            interleavedStereo[i * 2 + 1] *= Gain;
        }
    }
}

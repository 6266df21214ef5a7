using System;

namespace EVDELOR.Engine;

/// <summary>
/// Small level, pan and limiter helpers.
/// </summary>
public static class Dsp
{
    /// <summary>
    /// Soft-knee threshold. Below this the limiter is exactly linear, and above it the
    /// output approaches a ceiling of 1.0.
    /// </summary>
    public const float LimitThreshold = 0.9660509f;

    /// <summary>
    /// Headroom factor for synth voices.
    /// </summary>
    public const float SynthHeadroom = 0.15f;

    /// <summary>
    /// Number of non-releasing voices at which a new note starts stealing.
    /// </summary>
    public const int MaxSoundingVoices = 32;

    /// <summary>
    /// Constant-power pan (cos/sin) for a mono voice, scaled by sqrt(2) so a centered
    /// voice plays at unity in each channel.
    /// </summary>
    public static void EqualPowerPan(float pan, out float left, out float right)
    {
        // Maps pan -1..1 to an angle of 0..pi/2, so hard left gives cos=1 and sin=0.
        float theta = (Math.Clamp(pan, -1f, 1f) + 1f) * (MathF.PI * 0.25f);
        // sqrt(2): the value of cos and sin at center is 1/sqrt(2).
        const float centerScale = 1.4142135f;
        left = MathF.Cos(theta) * centerScale;
        // Hard left gives about 1.414 in the left channel and 0 in the right: a 3 dB boost over
        // center.
        right = MathF.Sin(theta) * centerScale;
    }

    /// <summary>
    /// Safety limiter.
    ///
    /// Below the knee the signal passes through completely unchanged. Above it, the output
    /// follows a tanh curve toward a unity ceiling. NaN and infinity become silence.
    /// </summary>
    public static float Limit(float x)
    {
        if (float.IsNaN(x) || float.IsInfinity(x)) return 0.0f;

        float magnitude = MathF.Abs(x);
        // Below the knee the signal is returned bit for bit, so quiet material is never colored.
        if (magnitude <= LimitThreshold)
            return x;

        const float Headroom = 1.0f - LimitThreshold;
        // The tanh curve starts with slope 1 at the knee, so the bend has no kink, and it
        // approaches the threshold plus the headroom, which is 1.0.
        float limited = LimitThreshold + (Headroom * MathF.Tanh((magnitude - LimitThreshold) / Headroom));
        // Guards against float rounding carrying the result a hair above 1.
        limited = Math.Min(limited, 1.0f);
        return MathF.CopySign(limited, x);
    }

    /// <summary>
    /// Apply <see cref="Limit"/> to every sample.
    /// </summary>
    public static void LimitInPlace(Span<float> buffer)
    {
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = Limit(buffer[i]);
    }

    /// <summary>
    /// One-pole smoothing coefficient for an exponential move of <paramref name="seconds"/> at
    /// the given rate. Time and rate are floored so the result stays finite.
    /// </summary>
    public static float SmoothAlpha(int sampleRate, float seconds)
    {
        float time = Math.Max(0.0001f, seconds);
        float rate = Math.Max(1, sampleRate);
        // Example: 48000 Hz over 10 ms gives 1 - e^(-1/480), about 0.00208 per sample.
        return 1.0f - MathF.Exp(-1.0f / (rate * time));
    }

    /// <summary>
    /// Which voice the pool steals when a new note arrives.
    ///
    /// Once at least <see cref="MaxSoundingVoices"/> voices are sounding (not releasing), the
    /// oldest of them is returned; -1 means there is still room and nothing needs stealing.
    /// </summary>
    public static int SelectStealIndex(ReadOnlySpan<int> releasing, ReadOnlySpan<long> startFrames, int count)
    {
        int sounding = 0;
        int stealable = -1;
        long oldest = long.MaxValue;
        // Clamping the loop bound keeps a count claimed past either span from overrunning it.
        int usable = Math.Min(count, Math.Min(releasing.Length, startFrames.Length));
        for (int i = 0; i < usable; i++)
        {
            if (releasing[i] != 0) continue;
            sounding++;
            // The less-or-equal compare means the last voice among equal oldest start frames is
            // chosen.
            if (startFrames[i] <= oldest) { oldest = startFrames[i]; stealable = i; }
        }
        // Releasing voices are not counted, so voices that are fading never force a steal.
        if (sounding < MaxSoundingVoices) return -1;
        return stealable;
    }
}

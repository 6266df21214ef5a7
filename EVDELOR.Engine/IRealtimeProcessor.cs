namespace EVDELOR.Engine;

/// <summary>Interleaved stereo float buffer, one clip/track's worth of frames.</summary>
public interface IRealtimeProcessor
{
    void Process(float[] interleavedStereo, int frames);

    /// <summary>Set a parameter to a normalized [0,1] value. Called from the
    /// render thread at control rate (not per sample).</summary>
    void ApplyAutomation(int parameter, float normalized);
}

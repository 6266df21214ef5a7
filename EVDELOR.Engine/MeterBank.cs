namespace EVDELOR.Engine;

/// <summary>
/// One reading per lane, allocated once for the bank's life so reading meters
/// allocates nothing.
/// </summary>
public sealed class MeterBank
{
    /// <summary>Fixed number of lanes.</summary>
    public const int Max = 64;

    /// <summary>Latest block peak per lane.</summary>
    public readonly float[] Peak = new float[Max];
    /// <summary>Latest block RMS per lane.</summary>
    public readonly float[] Rms = new float[Max];
    /// <summary>Frames until the clip indicator resets.</summary>
    public readonly int[] ClipHold = new int[Max];
}

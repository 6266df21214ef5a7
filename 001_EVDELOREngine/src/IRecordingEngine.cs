namespace EVDELOR.Engine;

public enum RecordRoute
{
    Audio,
    Midi
}

/// <summary>One recorded MIDI note, positioned and sized in bars.</summary>
public struct TakenNote
{
    public int Pitch;
    public int Velocity;
    public double StartBar;
    public double LengthBars;
}

/// <summary>Synth settings used to voice a MIDI clip.</summary>
public struct SynthProgram
{
    /// <summary>
    /// When false, MIDI clips without samples use the built-in additive tone.
    /// </summary>
    public bool Active;
    public int Wave;
    public float Cutoff;
    public float Resonance;
    public float Attack;
    public float Decay;
    public float Sustain;
    public float Release;
}

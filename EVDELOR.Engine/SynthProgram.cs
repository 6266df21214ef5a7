namespace EVDELOR.Engine;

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

using System;
using System.Collections.Generic;

namespace EVDELOR.Engine;

/// <summary>A note as played: when, how long, how hard, which key.</summary>
public struct TakenNote
{
    /// <summary>MIDI key.</summary>
    public int Pitch;
    /// <summary>1..127.</summary>
    public int Velocity;
    /// <summary>Where it starts, in bars.</summary>
    public double StartBar;
    /// <summary>How long it was held, in bars.</summary>
    public double LengthBars;
}

/// <summary>
/// Play along and Evdelor writes down what you played, in bars.
///
/// A held key is a note waiting for its off, and an off with no on is ignored.
/// </summary>
public sealed class MidiTake
{
    private readonly List<TakenNote> _notes = new();
    /// <summary>
    /// Holds at most one open note per pitch; its value indexes into the note list and stays valid
    /// because notes are only ever appended.
    /// </summary>
    private readonly Dictionary<int, int> _open = new();   // pitch → index of its note

    /// <summary>Everything captured, including anything that is still held down.</summary>
    public IReadOnlyList<TakenNote> Notes => _notes;

    /// <summary>Count of notes played.</summary>
    public int Count => _notes.Count;

    /// <summary>Notes still sounding. A take is complete when this is zero.</summary>
    public int OpenCount => _open.Count;

    /// <summary>Where to put a note struck at <paramref name="bar"/>. 0.25 is a sixteenth; 0 or negative is free.</summary>
    public static double Snap(double bar, double step)
    {
        // With no grid the bar is returned as is, apart from clamping negatives to zero; a NaN bar
        // passes through unchanged.
        if (step <= 1e-9 || double.IsNaN(bar)) return bar < 0 ? 0 : bar;
        // Example: bar 1.13 on a 0.25 step becomes 1.25 (midpoint values round to even).
        double snapped = Math.Round(bar / step) * step;
        return snapped < 0 ? 0 : snapped;
    }

    /// <summary>
    /// Struck now, in <paramref name="bar"/>. Re-striking a key already down closes
    /// the old note at this instant rather than stacking a second one on it.
    /// </summary>
    public void NoteOn(int pitch, int velocity, double bar)
    {
        pitch = Math.Clamp(pitch, 0, 127);
        velocity = Math.Clamp(velocity, 1, 127);
        if (double.IsNaN(bar) || bar < 0) bar = 0;

        // A repeated note-on for a held key ends the earlier note here instead of leaving two open
        // notes on one key.
        if (_open.TryGetValue(pitch, out int previous)) CloseAt(previous, bar);

        // The placeholder length stands until the note-off or a close-held call sets the real
        // length.
        _notes.Add(new TakenNote { Pitch = pitch, Velocity = velocity, StartBar = bar, LengthBars = MinLength });
        _open[pitch] = _notes.Count - 1;
    }

    /// <summary>
    /// Let go now, at <paramref name="bar"/>. An off with no matching on is ignored:
    /// MIDI has no obligation to be tidy and a controller reconnecting mid-note can
    /// easily send one.
    /// </summary>
    public bool NoteOff(int pitch, double bar)
    {
        // Removing first means a second off for the same key finds nothing and returns false.
        if (!_open.Remove(pitch, out int index)) return false;
        if (double.IsNaN(bar) || bar < 0) bar = 0;
        CloseAt(index, bar);
        return true;
    }

    /// <summary>Close everything still held, at <paramref name="bar"/> — the take stopped with a key down.</summary>
    public int CloseHeld(double bar)
    {
        if (double.IsNaN(bar) || bar < 0) bar = 0;
        int closed = _open.Count;
        // Every held note is given the same end point; the map is cleared after the loop because
        // it cannot change while being enumerated.
        foreach (int index in _open.Values) CloseAt(index, bar);
        _open.Clear();
        return closed;
    }

    /// <summary>
    /// Snap every note to a grid and restore at least one step of length to anything
    /// that rounded down below it.
    /// </summary>
    public void Quantize(double step)
    {
        if (step <= 1e-9) return;
        for (int i = 0; i < _notes.Count; i++)
        {
            var n = _notes[i];
            // The end is snapped from the unsnapped start, so a note keeps its grid-aligned end
            // even when its start moves.
            double end = Snap(n.StartBar + n.LengthBars, step);
            n.StartBar = Snap(n.StartBar, step);
            double length = end - n.StartBar;
            // Example: on a 0.25 grid a note from 1.1 to 1.2 snaps to 1.0 and 1.25, giving 0.25;
            // one snapping to zero length gets one full step.
            n.LengthBars = length < step ? step : length;
            _notes[i] = n;
        }
    }

    private void CloseAt(int index, double bar)
    {
        var n = _notes[index];
        // A close before the note's own start gives a negative length, which the floor below also
        // catches.
        double length = bar - n.StartBar;
        // A note that opened and closed at the same instant still gets a minimum
        // length, so it stays selectable in the editor.
        if (length < MinLength) length = MinLength;
        n.LengthBars = length;
        _notes[index] = n;
    }

    // A 128th of a bar: the shortest length a captured note is given.
    private const double MinLength = 1.0 / 128.0;
}

using System;
using System.Linq;
using EVDELOR.Engine;

namespace EVDELOR
{
    /// <summary>
    /// Realtime plugin slot for the built-in DSP effects. Automation maps
    /// normalized 0..1 values onto each parameter's range, and enable changes
    /// are crossfaded so toggling is click-free.
    /// </summary>
    internal sealed class BuiltinSlot : IRealtimeProcessor
    {
        private readonly IEvdelorPlugin _plugin;
        private readonly PluginState _state;
        private readonly float[] _dry;
        private readonly int _sampleRate;
        private float _wet;

        public BuiltinSlot(IEvdelorPlugin plugin, PluginState state, int sampleRate, int maxFrames)
        {
        _plugin = plugin;
        _state = state;
        _sampleRate = sampleRate;
        // The buffer holds interleaved stereo, so 8192 frames need 16384 floats.
        _dry = new float[maxFrames * 2];
        _wet = state.IsEnabled ? 1f : 0f;
        }

        public void ApplyAutomation(int parameter, float normalized)
        {
        var list = _plugin.Parameters;
        // The unsigned cast rejects negative indexes and indexes past the end in a single
        // comparison.
        if ((uint)parameter >= (uint)list.Count) return;
        var p = list[parameter];
        float n = normalized < 0f ? 0f : normalized > 1f ? 1f : normalized;
        // Example: with Min=-12, Max=12 and n=0.25, the value is -6.
        p.Value = p.Min + (p.Max - p.Min) * n;
        // Interactions with heavy side effects (filter coefficient rebuild) are
        // reapplied here so the authored curve drives them during playback.
        if (_plugin is EvdelorEQ eq) eq.UpdateFilters();
        }

        public void Process(float[] buffer, int frames)
        {
        int count = frames * 2;
        // Blocks larger than maxFrames are processed only up to the buffer capacity; any extra
        // samples pass through unprocessed.
        if (count > _dry.Length) count = _dry.Length;
        float target = _state.IsEnabled ? 1f : 0f;
        // The fast paths skip the copy and the blend once the crossfade has settled within 0.001
        // of its target.
        if (target >= 1f && _wet >= 0.999f)
        {
            _wet = 1f;
            try { _plugin.Process(buffer, 0, count); } catch { }
            return;
        }
        if (target <= 0f && _wet <= 0.001f)
        {
            _wet = 0f; // bypassed: leave the buffer untouched
            return;
        }

        Array.Copy(buffer, _dry, count);
        try { _plugin.Process(buffer, 0, count); }
        catch { Array.Copy(_dry, buffer, count); return; }

        // Per-sample glide between dry and processed signal on enable changes.
        const float RAMP = 0.02f;
        for (int i = 0; i < frames && i * 2 + 1 < count; i++)
        {
            // A one-pole glide moves 2% of the remaining distance per frame; going from 0 to 0.999
            // takes about 340 frames, roughly 8 ms at 44.1 kHz.
            _wet += (target - _wet) * RAMP;
            float dry = 1f - _wet;
            buffer[i * 2]     = _dry[i * 2] * dry + buffer[i * 2] * _wet;
            buffer[i * 2 + 1] = _dry[i * 2 + 1] * dry + buffer[i * 2 + 1] * _wet;
        }
        }

        /// <summary>Private copy of the effect for bounce, keeping the live GUI state untouched.</summary>
        public BuiltinSlot CreateOfflineCopy()
        {
        // This needs a public parameterless constructor on the plugin type.
        var copy = (IEvdelorPlugin)Activator.CreateInstance(_plugin.GetType())!;
        copy.Initialize(_sampleRate, 2);
        foreach (var p in _plugin.Parameters)
        {
            var dst = copy.Parameters.FirstOrDefault(x => x.Name == p.Name);
            if (dst != null) dst.Value = p.Value;
        }
        if (copy is EvdelorEQ eq) eq.UpdateFilters();
        // Wet starts at its settled value, so the offline render begins without a crossfade.
        return new BuiltinSlot(copy, _state, _sampleRate, _dry.Length / 2) { _wet = _state.IsEnabled ? 1f : 0f };
        }
    }
}

/*
 * Plugin that scales each sample in the given span by the Gain parameter, from silence at 0
 * through unchanged at 1 to double at 2.
 */
using System;
using System.Collections.Generic;

namespace MyPlugins
{
    public class GainPlugin : EVDELOR.IEvdelorPlugin
    {
        private readonly List<EVDELOR.PluginParameter> _params = new()
        {
            new EVDELOR.PluginParameter { Name = "Gain", Min = 0f, Max = 2f, Value = 1f, Default = 1f }
        };

        public string Name => "Gain";
        public string Version => "1.0";
        public IReadOnlyList<EVDELOR.PluginParameter> Parameters => _params;

        /// <summary>
        /// Keeps no state, so the sample rate and channel count are not needed.
        /// </summary>
        public void Initialize(int sampleRate, int channels) { }

        public void Process(float[] buffer, int offset, int count)
        {
            // Gain is read once per call, so a change made during processing takes effect on the
            // next block.
            float g = _params[0].Value;
            for (int i = 0; i < count; i++)
                buffer[offset + i] *= g;
        }
    }
}

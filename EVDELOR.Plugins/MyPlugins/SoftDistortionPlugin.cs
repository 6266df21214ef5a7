/*
 * Plugin that saturates each sample with tanh(sample·Drive) and blends the result with the dry
 * input by Mix, keeping no state between calls.
 */
using System;
using System.Collections.Generic;

namespace MyPlugins
{
    public class SoftDistortionPlugin : EVDELOR.IEvdelorPlugin
    {
        private readonly List<EVDELOR.PluginParameter> _params = new()
        {
            new EVDELOR.PluginParameter { Name = "Drive", Min = 1f, Max = 10f, Value = 3f, Default = 3f },
            new EVDELOR.PluginParameter { Name = "Mix", Min = 0f, Max = 1f, Value = 0.5f, Default = 0.5f }
        };

        public string Name => "Soft Distortion";
        public string Version => "1.0";
        public IReadOnlyList<EVDELOR.PluginParameter> Parameters => _params;

        /// <summary>
        /// Nothing depends on the sample rate or channel count, so there is nothing to set up.
        /// </summary>
        public void Initialize(int sampleRate, int channels) { }

        public void Process(float[] buffer, int offset, int count)
        {
            float drive = _params[0].Value;
            float mix = _params[1].Value;
            for (int i = 0; i < count; i++)
            {
                float dry = buffer[offset + i];
                // tanh keeps the wet signal within ±1 and rounds peaks off gradually; with drive
                // 3, an input of 0.5 becomes about 0.905.
                float wet = (float)Math.Tanh(dry * drive);
                // Linear crossfade where mix 0 is fully dry and 1 fully wet; at 0.5 the example
                // above gives 0.25 + 0.45 ≈ 0.70.
                buffer[offset + i] = dry * (1f - mix) + wet * mix;
            }
        }
    }
}

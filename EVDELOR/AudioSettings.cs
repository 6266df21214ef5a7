using System.IO;
using System.Text.Json;

namespace EVDELOR
{
    /// <summary>
    /// Machine-wide audio configuration. Unlike song data, this belongs to the
    /// installation (which interface, which buffer, limiter policy) and must
    /// survive application updates, which is why it lives under the roaming
    /// profile rather than next to the executable.
    /// </summary>
    public sealed class AudioSettings
    {
        /// <summary>Sample rate selected for the new session.</summary>
        public int SampleRate { get; set; } = 44100;
        /// <summary>Play buffer size in frames.</summary>
        public int BufferFrames { get; set; } = 1024;
        public string? OutputDeviceId { get; set; }
        public string? InputDeviceId { get; set; }
        /// <summary>Whether the output-chain limiter is enabled.</summary>
        public bool Limiter { get; set; } = true;
        /// <summary>Whether a metronome count-in precedes recording.</summary>
        public bool CountIn { get; set; }
        /// <summary>Whether live audio input is monitored.</summary>
        public bool InputMonitor { get; set; }
        /// <summary>The MIDI input device used as an external controller.</summary>
        public string? MidiInput { get; set; }

        /// <summary>Clamps to rates and buffer sizes the engine supports.</summary>
        public AudioSettings Normalized()
        {
            // Every rate except 48000 becomes 44100, so 96000 is stored as 44100.
            if (SampleRate != 48000) SampleRate = 44100;
            // Buffer sizes outside the allowed set fall back to 1024; 300 becomes 1024, while 256
            // is kept.
            BufferFrames = BufferFrames is 128 or 256 or 512 or 1024 or 2048 ? BufferFrames : 1024;
            // This changes the instance in place and returns the same object, so Save also
            // rewrites the caller's settings.
            return this;
        }
    }

    /// <summary>Loads and saves <see cref="AudioSettings"/> as JSON.</summary>
    public static class AudioSettingsStore
    {
        /// <summary>Reads the saved audio configuration, falling back to defaults if it cannot be parsed.</summary>
        public static AudioSettings Load()
        {
            try
            {
                AppPaths.EnsureReady();
                // If no file exists, the unnormalized defaults are returned; they already fall
                // within the supported ranges.
                if (!File.Exists(AppPaths.AudioSettingsFile)) return new AudioSettings();
                var json = File.ReadAllText(AppPaths.AudioSettingsFile);
                // A JSON "null" deserializes to null, which is replaced with defaults.
                return (JsonSerializer.Deserialize<AudioSettings>(json) ?? new AudioSettings()).Normalized();
                }
            catch
            {
                // Corrupt JSON or a read error silently resets to defaults; the bad file is left
                // in place until the next Save.
                return new AudioSettings();
            }
        }

        /// <summary>Writes the current audio configuration to AppData\EVDELOR\audio.json, ignoring write failures.</summary>
        public static void Save(AudioSettings settings)
        {
            try
            {
                AppPaths.EnsureReady();
                // The settings are normalized before writing, so out-of-range values never reach
                // disk.
                var json = JsonSerializer.Serialize(settings.Normalized(), new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(AppPaths.AudioSettingsFile, json);
                }
            catch
            {
                // Missing preferences only cost a re-configuration next launch.
            }
        }
    }
}

using NAudio.Wave;
using Xunit;

namespace EVDELOR.Tests;

/// <summary>
/// The plug-ins DLL (002_EVDELOR) as the app finds and plays it: PluginLoader scans
/// Plugins/Evdelor beside the running assembly, where the test project puts the built DLL.
/// </summary>
public class PluginTests
{
    private static readonly string Dll = Path.Combine(PluginLoader.PluginsDirectory, "Evdelor", "EVDELOR.Plugins.dll");

    [Fact]
    public void Rescan_FindsThePlugInsOfTheBuiltDll()
    {
        PluginLoader.Rescan();

        Assert.Contains(PluginLoader.DiscoveredPlugins, p => p.TypeName == "MyPlugins.GainPlugin" && p.AssemblyPath == Dll && p.DisplayName == "Gain");
        Assert.Contains(PluginLoader.DiscoveredPlugins, p => p.TypeName == "MyPlugins.SoftDistortionPlugin" && p.AssemblyPath == Dll && p.DisplayName == "Soft Distortion");
        // Only the plug-ins' own DLL lies in the folder: the app's DLL there would list each built-in twice.
        Assert.Single(PluginLoader.DiscoveredPlugins, p => p.TypeName == typeof(EvdelorDelay).FullName);
    }

    [Fact]
    public void ExportToWav_RendersATrackThroughTheDllsGain()
    {
        PluginLoader.Rescan();
        using var engine = new AudioEngine();
        int rate = engine.SampleRate;
        string tone = Path.Combine(TestHome.Folder, "tone.wav");
        using (var writer = new WaveFileWriter(tone, WaveFormat.CreateIeeeFloatWaveFormat(rate, 2)))
        {
            for (int i = 0; i < rate * 2; i++)
            {
                float s = 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / rate);
                writer.WriteSample(s);
                writer.WriteSample(s);
            }
        }

        // Peak of the second 0.5..1.5 s of the export, away from the clip's edges.
        float ExportPeak(List<PluginState> plugins, string name)
        {
            var track = new PlaylistTrack { Plugins = plugins };
            var project = new PlaylistProject { TempoBpm = 120, Tracks = { track } };
            project.Clips.Add(new PlaylistClip { TrackId = track.Id, SourcePath = tone, StartBar = 1, LengthBars = 1 });
            string path = Path.Combine(TestHome.Folder, name);
            engine.ExportToWav(project, path);

            using var reader = new WaveFileReader(path);
            var samples = reader.ToSampleProvider();
            var buffer = new float[rate * 2 * 3 / 2];
            int read = samples.Read(buffer);
            float peak = 0f;
            for (int i = rate; i < read; i++) peak = Math.Max(peak, Math.Abs(buffer[i]));
            return peak;
        }

        float plain = ExportPeak(new List<PluginState>(), "plain.wav");
        float gained = ExportPeak(new List<PluginState>
        {
            new PluginState { TypeName = "MyPlugins.GainPlugin", AssemblyPath = Dll, ParameterValues = { ["Gain"] = 0.5f } }
        }, "gain.wav");

        Assert.True(plain > 0.2f, $"plain export peak {plain}");
        Assert.Equal(0.5f, gained / plain, 2);
    }
}

using Xunit;

namespace EVDELOR.Tests;

/// <summary>
/// The plug-ins DLL (EVDELOR.Plugins) as the app finds and plays it: PluginLoader scans
/// Plugins/Evdelor beside the running assembly, where the test project puts the built DLL.
/// </summary>
[Collection("App")]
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
        string tone = Media.Write(Path.Combine(Media.Dir("gain"), "tone.wav"), 88200,
            (i, _) => 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 44100));

        // Peak of 0.5..1.5 s of the export, away from the clip's edges.
        float ExportPeak(params PluginState[] plugins)
        {
            var project = new PlaylistProject { TempoBpm = 120 };
            Media.AddTrack(project, new PlaylistClip { SourcePath = tone, StartBar = 1, LengthBars = 1 }).Plugins.AddRange(plugins);
            return Media.Export(engine, project).Peak(0.5, 1.5);
        }

        float plain = ExportPeak();
        float gained = ExportPeak(new PluginState { TypeName = "MyPlugins.GainPlugin", AssemblyPath = Dll, ParameterValues = { ["Gain"] = 0.5f } });

        Assert.True(plain > 0.2f, $"plain export peak {plain}");
        Assert.Equal(0.5f, gained / plain, 2);
    }
}

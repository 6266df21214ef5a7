using System.Runtime.CompilerServices;

namespace EVDELOR.Tests;

/// <summary>
/// Points HOME at a fresh temporary folder before any test runs, so AppPaths and ProjectStore
/// (application data under HOME/.config, documents under HOME/Documents) touch nothing else.
/// </summary>
internal static class TestHome
{
    public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "evdelor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Folder, ".config"));
        Directory.CreateDirectory(Path.Combine(Folder, "Documents"));
        Environment.SetEnvironmentVariable("HOME", Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        // The WAVs the tests write and export go with the folder when the run ends.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Folder, true); } catch { } };
    }
}

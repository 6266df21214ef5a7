/*
 * Declares the contract an in-process audio plugin fulfils, with a name, version, parameters,
 * setup by sample rate and channels and in-place processing of a float buffer slice. It also
 * declares an optional WPF editor and the record the plugin scan fills.
 */
using System;
using System.Collections.Generic;

namespace EVDELOR;

public interface IEvdelorPlugin
{
    string Name { get; }
    string Version { get; }
    IReadOnlyList<PluginParameter> Parameters { get; }
    void Initialize(int sampleRate, int channels);
    void Process(float[] buffer, int offset, int count);
}

public interface IEvdelorPluginWithUI : IEvdelorPlugin
{
    System.Windows.FrameworkElement CreateEditor(PluginState state);
}

public class Vst3PluginInfo
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Identifier { get; set; } = "";
    /// <summary>
    /// Set when the scanned path ends in .dll.
    /// </summary>
    public bool IsVst2 { get; set; }
}

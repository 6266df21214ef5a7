using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using NAudio.Wave;

namespace EVDELOR
{
    public class PluginParameter
    {
        public string Name { get; set; } = "Param";
        public float Min { get; set; }
        public float Max { get; set; } = 1.0f;
        public float Value { get; set; }
        public float Default { get; set; }
    }

    public class PluginState
    {
        public string TypeName { get; set; } = "";
        public string AssemblyPath { get; set; } = "";
        public bool IsVst3 { get; set; }
        public bool IsEnabled { get; set; } = true;
        public Dictionary<string, float> ParameterValues { get; set; } = new Dictionary<string, float>();
        public byte[]? StateData { get; set; }
    }

    public static class PluginLoader
    {
        public class PluginDescriptor
        {
            public string TypeName { get; set; } = "";
            public string AssemblyPath { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public Type Type { get; set; } = null!;
        }

        public static string PluginsDirectory { get; } =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");

        public static List<PluginDescriptor> DiscoveredPlugins { get; private set; } = new List<PluginDescriptor>();
        public static string LastScanError { get; private set; } = "";

        public static void Rescan()
        {
            // Replace the list rather than clearing it, so a caller holding the previous list
            // keeps an unchanged snapshot.
            DiscoveredPlugins = new List<PluginDescriptor>();
            LastScanError = "";

            DiscoveredPlugins.Add(new PluginDescriptor { TypeName = typeof(EvdelorDelay).FullName!, AssemblyPath = "Built-in", DisplayName = "Evdelor Delay", Type = typeof(EvdelorDelay) });
            DiscoveredPlugins.Add(new PluginDescriptor { TypeName = typeof(EvdelorReverb).FullName!, AssemblyPath = "Built-in", DisplayName = "Evdelor Reverb", Type = typeof(EvdelorReverb) });
            DiscoveredPlugins.Add(new PluginDescriptor { TypeName = typeof(EvdelorEQ).FullName!, AssemblyPath = "Built-in", DisplayName = "Evdelor EQ", Type = typeof(EvdelorEQ) });
            DiscoveredPlugins.Add(new PluginDescriptor { TypeName = typeof(EvdelorCompressor).FullName!, AssemblyPath = "Built-in", DisplayName = "Evdelor Compressor", Type = typeof(EvdelorCompressor) });

            try
            {
                if (!Directory.Exists(PluginsDirectory))
                {
                    Directory.CreateDirectory(PluginsDirectory);
                    // A folder that was just created holds no libraries, so the scan ends here
                    // with only the built-in effects.
                    return;
                }

                string evdelorFolder = Path.Combine(PluginsDirectory, "Evdelor");
                if (!Directory.Exists(evdelorFolder))
                {
                    Directory.CreateDirectory(evdelorFolder);
                }

                string[] dlls = Directory.GetFiles(evdelorFolder, "*.dll");
                foreach (var dll in dlls)
                {
                    try
                    {
                        Assembly a = Assembly.LoadFrom(dll);
                        Type[] types;
                        try
                        {
                            types = a.GetTypes();
                        }
                        catch (ReflectionTypeLoadException ex)
                        {
                            // A library with some types that fail to load still offers the types
                            // that did load.
                            types = ex.Types.Where(t => t != null).ToArray()!;
                        }

                        foreach (var t in types)
                        {
                            if (t != null && t.IsClass && !t.IsAbstract && typeof(IEvdelorPlugin).IsAssignableFrom(t))
                            {
                                string displayName = t.Name;
                                try
                                {
                                    // A throwaway instance is made here only to read its display
                                    // name. If construction fails, the class name is used instead.
                                    var inst = Activator.CreateInstance(t) as IEvdelorPlugin;
                                    if (inst != null) displayName = inst.Name;
                                }
                                catch { }

                                DiscoveredPlugins.Add(new PluginDescriptor
                                {
                                    TypeName = t.FullName ?? t.Name,
                                    AssemblyPath = dll,
                                    DisplayName = displayName,
                                    Type = t
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are collected per file, so one bad library does not stop the rest
                        // from being scanned.
                        LastScanError += Path.GetFileName(dll) + ": " + ex.Message + "\n";
                    }
                }
            }
            catch (Exception ex)
            {
                LastScanError += ex.Message;
            }
        }

        /// <summary>
        /// Keyed weakly by PluginState, so a live instance goes away with its state and needs no
        /// explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<PluginState, IEvdelorPlugin> _live =
            new ConditionalWeakTable<PluginState, IEvdelorPlugin>();
        /// <summary>Sample rate each live instance was last Initialize()'d at. Keeps a re-acquired
        /// cached instance (still alive in the ConditionalWeakTable across effect-object recreation)
        /// from being wrongly skipped for a different rate. Keyed weakly too, so a discarded state
        /// is not kept alive here.</summary>
        private static readonly ConditionalWeakTable<PluginState, StrongBox<int>> _liveRate = new ConditionalWeakTable<PluginState, StrongBox<int>>();

        private static IEvdelorPlugin? InstantiateInternal(PluginState state, int sampleRate, int channels)
        {
            // Match on type name and assembly path first; if the plugin file has moved, fall back
            // to the first plugin with the same type name.
            PluginDescriptor? desc = DiscoveredPlugins.FirstOrDefault(x => x.TypeName == state.TypeName && x.AssemblyPath == state.AssemblyPath)
                   ?? DiscoveredPlugins.FirstOrDefault(x => x.TypeName == state.TypeName);
            if (desc == null) return null;

            try
            {
                IEvdelorPlugin inst = (IEvdelorPlugin)Activator.CreateInstance(desc.Type)!;
                inst.Initialize(sampleRate, channels);
                foreach (var p in inst.Parameters)
                {
                    if (state.ParameterValues.TryGetValue(p.Name, out float val))
                        p.Value = val;
                }
                if (inst is EvdelorEQ eq) eq.UpdateFilters();
                // Record the rate this instance was set up at, so EnsureSampleRate can skip a
                // later call at the same rate.
                lock (_liveRate) _liveRate.AddOrUpdate(state, new StrongBox<int>(sampleRate));
                return inst;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Return the live plugin instance for this state, creating it on first use only.
        /// Never re-instantiates, so it keeps its explicitly-set parameters. Call
        /// <see cref="EnsureSampleRate"/> after it if the chain's sample rate may have changed.</summary>
        public static IEvdelorPlugin? GetOrCreate(PluginState state, int sampleRate, int channels)
        {
            // The table holds an instance only while its PluginState is reachable. The factory
            // runs only when the state has no entry yet. If instantiation fails, null is stored,
            // and later calls return null without retrying.
            return _live.GetValue(state, s => InstantiateInternal(s, sampleRate, channels)!);
        }

        /// <summary>Re-initialize this (cached) instance only if the sample rate actually changed
        /// since it was last set up, so ordinary edits keep the DSP state and the current parameters.
        /// Reassigns parameters from state for the new rate.</summary>
        public static void EnsureSampleRate(PluginState state, IEvdelorPlugin inst, int sampleRate, int channels)
        {
            lock (_liveRate)
            {
                // Re-initialize only when the rate differs or no rate is recorded. Parameter edits
                // at the same rate keep the delay lines and tails intact.
                if (_liveRate.TryGetValue(state, out var setUp) && setUp.Value == sampleRate) return;
            }
            // Initialize may reset parameters, so the saved values are reapplied after it. A
            // parameter missing from the saved state keeps whatever Initialize gave it.
            inst.Initialize(sampleRate, channels);
            foreach (var p in inst.Parameters)
            {
                if (state.ParameterValues.TryGetValue(p.Name, out float val)) p.Value = val;
            }
            // The EQ needs its filters rebuilt for the new rate after its parameters are
            // reassigned.
            if (inst is EvdelorEQ eq) eq.UpdateFilters();
            lock (_liveRate) _liveRate.AddOrUpdate(state, new StrongBox<int>(sampleRate));
        }

        /// <summary>Return a live instance for rendering: <b>reuse</b> the instance cached for this
        /// PluginState (its delay lines/reverb tails and live parameter values persist across
        /// effect rebuilds).
        /// RT-safety: never instantiate/Initialize on a render thread when a live instance already
        /// exists. A null return (unknown plugin) is handled by the caller as pass-through.</summary>
        public static IEvdelorPlugin? Instantiate(PluginState state, int sampleRate, int channels)
        {
            return GetOrCreate(state, sampleRate, channels);
        }

        public static List<IEvdelorPlugin> BuildChain(List<PluginState> states, int sampleRate, int channels)
        {
            List<IEvdelorPlugin> chain = new List<IEvdelorPlugin>();
            if (states == null) return chain;
            foreach (var s in states)
            {
                // VST3 entries are left out of this chain, and so are disabled effects. Effects
                // that fail to instantiate are skipped silently.
                if (s.IsEnabled && !s.IsVst3)
                {
                    var inst = GetOrCreate(s, sampleRate, channels);
                    if (inst != null) chain.Add(inst);
                }
            }
            return chain;
        }
    }

    /// <summary>Wraps a sample provider (e.g. the mixed song) with an ordered chain of live
    /// <see cref="IEvdelorPlugin"/> effects. In-place processing; pass-through when the chain is empty.</summary>
    internal sealed class PluginChainProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly List<IEvdelorPlugin> _plugins;

        public WaveFormat WaveFormat => _source.WaveFormat;

        public PluginChainProvider(ISampleProvider source, List<IEvdelorPlugin> plugins)
        {
            _source = source;
            _plugins = plugins;
        }

        /// <summary>
        /// Holds one block per pass. A 40000-sample read is processed as 16384 + 16384 + 7232.
        /// </summary>
        private readonly float[] _scratch = new float[16384];

        public int Read(Span<float> buffer)
        {
            int read = _source.Read(buffer);
            // Nothing is copied or processed when the source is exhausted or the chain is empty.
            if (read <= 0 || _plugins.Count == 0) return read;
            int s = 0;
            while (s < read)
            {
                int n = Math.Min(_scratch.Length, read - s);
                // Plugins take an array with an offset, so each block goes through the scratch
                // array and is copied back afterwards.
                buffer.Slice(s, n).CopyTo(_scratch);
                // Plugins run in list order on each block, so each one hears the output of the one
                // before it.
                for (int i = 0; i < _plugins.Count; i++)
                {
                    try { _plugins[i].Process(_scratch, 0, n); } catch { /* bad plugin must not kill audio */ }
                }
                _scratch.AsSpan(0, n).CopyTo(buffer.Slice(s, n));
                s += n;
            }
            return read;
        }
    }
}

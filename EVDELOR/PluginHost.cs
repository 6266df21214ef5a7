using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVDELOR.Engine;

namespace EVDELOR
{
    /// <summary>
    /// Owns plugin instances shared between the realtime mixer and the editor UI.
    /// One <see cref="PluginState"/> has one instance: a VST3 wrapper or a
    /// built-in DSP plugin.
    /// </summary>
    internal sealed class PluginHost
    {
        private readonly object _gate = new object();
        private readonly Dictionary<PluginState, IRealtimeProcessor> _live = new Dictionary<PluginState, IRealtimeProcessor>();
        private readonly Dictionary<PluginState, OwnVST3Host.ThreadedVst3Wrapper> _vst = new Dictionary<PluginState, OwnVST3Host.ThreadedVst3Wrapper>();
        /// <summary>
        /// This tracks states with a load in flight so that repeated binds start only one
        /// LoadAsync.
        /// </summary>
        private readonly Dictionary<PluginState, byte> _loading = new Dictionary<PluginState, byte>();
        /// <summary>
        /// Pinned states survive ReleaseUnused even when the project no longer refers to them.
        /// </summary>
        private readonly HashSet<PluginState> _pinned = new HashSet<PluginState>();
        /// <summary>
        /// Each retired wrapper is stored with the TickCount64 time at which it was retired, and
        /// FlushRetired uses that time for the 400 ms delay.
        /// </summary>
        private readonly List<(long at, OwnVST3Host.ThreadedVst3Wrapper wrapper)> _retire = new List<(long, OwnVST3Host.ThreadedVst3Wrapper)>();
        private SynchronizationContext? _ui;
        private Action? _republish;
        private int _sampleRate = 44100;

        /// <summary>
        /// Disposing a VST3 wrapper can block until its apartment has quit.
        /// Wrappers are therefore only disposed while this returns true:
        /// new binds immediately build a fresh instance instead of waiting,
        /// and the backlog is drained on a later bind.
        /// </summary>
        public Func<bool>? CanDispose;

        /// <summary>
        /// Disposes retired wrappers that have waited at least 400 ms, but only
        /// while disposal is currently allowed.
        /// </summary>
        private void FlushRetired()
        {
        // A null CanDispose means disposal is always allowed.
        if (CanDispose != null && !CanDispose()) return; // disposal not allowed now: keep the backlog
        long now = Environment.TickCount64;
        // Looping backwards keeps the indexes valid while RemoveAt removes entries.
        for (int i = _retire.Count - 1; i >= 0; i--)
        {
            if (now - _retire[i].at >= 400) // let apartments quit on their own time
            {
                try { _retire[i].wrapper.Dispose(); } catch { }
                _retire.RemoveAt(i);
            }
        }
        }

        /// <summary>Captures the UI context and a callback used once an asynchronous plugin load completes.</summary>
        public void Attach(SynchronizationContext? ui, Action republish)
        {
            _ui = ui;
            _republish = republish;
        }

        /// <summary>Sample rate used for plugins bound or loaded from now on.</summary>
        public int SampleRate
        {
        get => _sampleRate;
        // A new rate drops the cached built-in slots, so the next Bind rebuilds them at that rate;
        // loaded VST3 instances keep their old rate until RetargetAsync runs.
        set
        {
            lock (_gate)
            {
                if (value != _sampleRate)
                    foreach (var s in _live.Keys.Where(s => !s.IsVst3).ToList()) _live.Remove(s);
                _sampleRate = value; // read by binds/loads on the next audio request
            }
        }
        }

        /// <summary>
        /// Resolves the processor for a state. <paramref name="offline"/> builds a
        /// private copy for bounce so the live GUI state is never disturbed;
        /// VST plugins always render from the single loaded instance.
        /// </summary>
        public IRealtimeProcessor? Bind(PluginState state, bool offline)
        {
        lock (_gate)
        {
            FlushRetired();
            IRealtimeProcessor? p = GetOrCreate(state);
            if (p == null) return null;

            if (offline)
            {
                // Only built-in plugins get an offline copy; a VST render shares the live instance
                // and its state.
                if (p is BuiltinSlot b) return b.CreateOfflineCopy();
                return p;
            }
            return p;
        }
        }

        public bool TryGet(PluginState state, out OwnVST3Host.ThreadedVst3Wrapper? wrapper)
        {
        lock (_gate) return _vst.TryGetValue(state, out wrapper);
        }

        /// <summary>Makes sure a state's plugin is loaded, returning its wrapper (or <see langword="null"/> for built-in plugin states).</summary>
        public async Task<OwnVST3Host.ThreadedVst3Wrapper?> GetOrLoadAsync(PluginState state)
        {
        lock (_gate)
        {
            // This lock is released before the await, because a lock cannot be held across an
            // await.
            if (_vst.TryGetValue(state, out var w)) return w;
        }
        // This call does not check _loading, so it can run alongside a load started by Bind;
        // whichever finishes first keeps the _vst entry, and the other's wrapper is retired.
        await LoadAsync(state);
        lock (_gate)
        {
            // After a failed load, null is returned, the same result as for a built-in state.
            return _vst.TryGetValue(state, out var w) ? w : null;
        }
        }

        public void Pin(PluginState state)
        {
        lock (_gate) _pinned.Add(state);
        }

        public void Unpin(PluginState state)
        {
        lock (_gate) _pinned.Remove(state);
        }

        public void Retire(PluginState state)
        {
        lock (_gate) RetireLocked(state);
        }

        /// <summary>Releases plugins that are no longer referenced by the current project.</summary>
        public void ReleaseUnused(PlaylistProject project)
        {
        lock (_gate)
        {
            var live = new HashSet<PluginState>();
            foreach (var t in project.Tracks)
                foreach (var p in t.Plugins) live.Add(p);
            if (project.MasterPlugins != null)
                foreach (var p in project.MasterPlugins) live.Add(p);
            // A built-in slot of a state the project no longer holds goes too, so the state and
            // its instance can be collected.
            foreach (var s in _live.Keys.Where(s => !s.IsVst3 && !live.Contains(s)).ToList()) _live.Remove(s);

            // ToList takes a snapshot first, because RetireLocked removes entries from _vst during
            // the loop.
            foreach (var state in _vst.Keys.ToList())
            {
                if (!live.Contains(state) && !_pinned.Contains(state)) RetireLocked(state);
            }
        }
        }

        /// <summary>Disposes every loaded and retired plugin.</summary>
        public void DisposeAll()
        {
        lock (_gate)
        {
            // This disposes everything at once and ignores CanDispose and the 400 ms retirement
            // delay, so it can block.
            foreach (var w in _vst.Values)
            {
                try { w.Dispose(); } catch { }
            }
            _vst.Clear();
            _live.Clear();
            foreach (var r in _retire)
            {
                try { r.wrapper.Dispose(); } catch { }
            }
            _retire.Clear();
        }
        }

        /// <summary>Re-initializes loaded VST3 plugins at a new sample rate.</summary>
        public async Task RetargetAsync(int sampleRate)
        {
        List<PluginState> states;
        // Only the key snapshot is taken under the lock; each wrapper is looked up again because
        // it may have been retired during an earlier await.
        lock (_gate)
        {
            _sampleRate = sampleRate;          // later instances start at the right rate
            states = _vst.Keys.ToList();
        }
        foreach (var state in states)
        {
            OwnVST3Host.ThreadedVst3Wrapper? w;
            lock (_gate) _vst.TryGetValue(state, out w);
            if (w == null) continue;
            try
            {
                // The maximum block matches the size used by LoadAsync and the slots.
                await w.InitializeAsync(sampleRate, ProjectRenderer.MaxFrames);
                    }
            catch
            {
                // Initialization failures are ignored.
            }
        }
        }

        private IRealtimeProcessor? GetOrCreate(PluginState state)
        {
        // A cached slot runs at the current rate: SampleRate drops the built-in slots when it changes.
        if (_live.TryGetValue(state, out var existing)) return existing;

        if (!state.IsVst3)
        {
            // Built-in plugins are created synchronously inside the lock; only VST3 loading runs
            // asynchronously.
            var plugin = PluginLoader.GetOrCreate(state, _sampleRate, 2);
            if (plugin == null) return null;
            PluginLoader.EnsureSampleRate(state, plugin, _sampleRate, 2);
            var slot = new BuiltinSlot(plugin, state, _sampleRate, ProjectRenderer.MaxFrames);
            _live[state] = slot;
            return slot;
        }

        if (_vst.TryGetValue(state, out var wrapper))
        {
            var slot = new VstSlot(wrapper, state, ProjectRenderer.MaxFrames);
            _live[state] = slot;
            return slot;
        }

        if (!_loading.ContainsKey(state))
        {
            _loading[state] = 1;
            // This is fire-and-forget; LoadAsync catches its own exceptions, and its finally block
            // clears _loading.
            _ = LoadAsync(state);
        }
        // A null result means the caller outputs silence; a later Bind picks up the wrapper once
        // the republish callback has been invoked.
        return null; // paint silence until loaded
        }

        /// <summary>Loads a VST3 wrapper, restores saved state or parameters, then stores it in the host collections.</summary>
        private async Task LoadAsync(PluginState state)
        {
        OwnVST3Host.ThreadedVst3Wrapper? wrapper = null;
        try
        {
            var path = state.AssemblyPath ?? "";
            // The path may be a file or a folder bundle; if neither exists, the load silently does
            // nothing.
            if (!File.Exists(path) && !Directory.Exists(path)) return;
            int rate;
            lock (_gate) rate = _sampleRate;
            wrapper = new OwnVST3Host.ThreadedVst3Wrapper();
            if (!await wrapper.LoadPluginAsync(path))
            {
                wrapper.Dispose();
                wrapper = null;
                return;
            }
            if (!await wrapper.InitializeAsync(rate, ProjectRenderer.MaxFrames))
            {
                wrapper.Dispose();
                wrapper = null;
                return;
            }
            if (state.StateData != null && state.StateData.Length > 0)
            {
                // If restoring the state blob throws, parameters are restored by name as a
                // fallback.
                try { await wrapper.SetStateAsync(state.StateData); }
                catch { await RestoreParameters(wrapper, state); }
            }
            else if (state.ParameterValues.Count > 0)
            {
                await RestoreParameters(wrapper, state);
            }
            lock (_gate)
            {
                // A second load of the same state keeps the first wrapper, which a slot may
                // already use; the second goes to the retirement queue.
                if (!_vst.TryAdd(state, wrapper)) _retire.Add((Environment.TickCount64, wrapper));
                // Clearing the local variable stops the catch block from disposing a wrapper that
                // _vst or the queue now owns.
                wrapper = null; // owned now
            }
            var ui = _ui;
            // The republish callback runs on the captured UI context when one is available.
            if (ui != null) ui.Post(_ => _republish?.Invoke(), null);
            else _republish?.Invoke();
        }
        catch
        {
            try { wrapper?.Dispose(); } catch { }
        }
        finally
        {
            lock (_gate) _loading.Remove(state);
        }
        }

        private static async Task RestoreParameters(OwnVST3Host.ThreadedVst3Wrapper wrapper, PluginState state)
        {
        try
        {
            var list = await wrapper.GetAllParametersAsync().ConfigureAwait(false);
            foreach (var kv in state.ParameterValues)
            {
                // Parameters are matched by name, so saved values for renamed or missing
                // parameters are dropped.
                var p = list.FirstOrDefault(x => x.Name == kv.Key);
                if (p != null) wrapper.SetParameter(p.Id, kv.Value);
            }
        }
        catch
        {
        }
        }

        /// <summary>Moves a wrapper to the retirement queue and removes it from the active collections.</summary>
        private void RetireLocked(PluginState state)
        {
        // The cached slot goes as well, so the next Bind builds a new one and never uses a retired
        // wrapper.
        _live.Remove(state);
        if (_vst.Remove(state, out var w))
        {
            // The wrapper is not disposed here; FlushRetired disposes it later.
            _retire.Add((Environment.TickCount64, w));
        }
        }
    }
}

// Stand-in for the OwnVST3Host VST3 host library: it loads no native plug-in binary and has
// no sound of its own. A plug-in "loads" when its file or bundle folder exists, passes audio
// through unchanged, knows no parameters and hands back the state it was given last.
namespace OwnVST3Host;

public sealed class Vst3Parameter
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class ThreadedVst3Wrapper : IDisposable
{
    private bool _loaded, _initialized, _disposed;
    private byte[]? _state;

    public bool IsReady => _loaded && _initialized && !_disposed;

    public Task<bool> LoadPluginAsync(string path)
    {
        _loaded = File.Exists(path) || Directory.Exists(path);
        return Task.FromResult(_loaded);
    }

    public Task<bool> InitializeAsync(int sampleRate, int maxBlockSize)
    {
        _initialized = _loaded && !_disposed && sampleRate > 0 && maxBlockSize > 0;
        return Task.FromResult(_initialized);
    }

    public bool ProcessAudio(float[][] inputs, float[][] outputs, int channels, int frames)
    {
        if (!IsReady) return false;
        for (int c = 0; c < channels; c++)
            Array.Copy(inputs[c], outputs[c], frames);
        return true;
    }

    public void SetParameter(int id, float value)
    {
        // The stand-in has no parameters, so there is nothing to set.
    }

    public Task<List<Vst3Parameter>> GetAllParametersAsync() => Task.FromResult(new List<Vst3Parameter>());

    public Task<byte[]?> GetStateAsync() => Task.FromResult(_state == null ? null : (byte[]?)_state.ToArray());

    public Task<bool> SetStateAsync(byte[] data)
    {
        _state = data.ToArray();
        return Task.FromResult(true);
    }

    public void Dispose()
    {
        _disposed = true;
    }
}

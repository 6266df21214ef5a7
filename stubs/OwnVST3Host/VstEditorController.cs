// Stand-in for the OwnVST3Host VST3 host library's editor window: a plug-in's own editor is
// a native window of the plug-in binary, which this stand-in does not load, so it opens nothing.
namespace OwnVST3Host.NativeWindow;

public sealed class VstEditorController : IDisposable
{
    public VstEditorController(ThreadedVst3Wrapper wrapper)
    {
    }

    public void Show()
    {
        // There is no native editor to show.
    }

    public void Dispose()
    {
    }
}

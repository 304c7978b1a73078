// Stand-in for the native module's functions, which are not rebuilt here: it allocates and frees
// the renderer in unmanaged memory.
using System.Runtime.InteropServices;
using std;

internal static unsafe class NativeModule
{
    public static CWaveformRenderer* CreateWaveformRenderer()
    {
        var renderer = (CWaveformRenderer*) Marshal.AllocHGlobal(sizeof(CWaveformRenderer));
        *renderer = new CWaveformRenderer();
        return renderer;
    }

    public static void DestroyWaveformRenderer(CWaveformRenderer* renderer)
    {
        Marshal.FreeHGlobal((System.IntPtr) renderer);
    }

    /// <summary>
    /// The std ranges carry no data in this assembly, so there is nothing to copy.
    /// </summary>
    public static void CopyBlockRange(BlockRange* b, BlockRange* e)
    {
    }

    /// <summary>
    /// The std ranges carry no data in this assembly, so there is nothing to release.
    /// </summary>
    public static void ReleaseQueueRange(QueueRange* b, QueueRange* e)
    {
    }
}

/*
 * Two native-layout structs whose static helpers pass a begin and end pointer pair straight to
 * NativeModule, one to copy a block range and one to release a queue range.
 */
using System.Runtime.CompilerServices;
using Microsoft.VisualC;

namespace std
{
    [DebugInfoInPDB]
    [NativeCppClass]
    [MiscellaneousBits(64)]
    internal struct BlockRange
    {
        [SpecialName]
        public static unsafe void CopyRange(BlockRange* b, BlockRange* e)
        {
            NativeModule.CopyBlockRange(b, e);
        }
    }
    [MiscellaneousBits(64)]
    [NativeCppClass]
    [DebugInfoInPDB]
    internal struct QueueRange
    {
        [SpecialName]
        public static unsafe void ReleaseRange(QueueRange* b, QueueRange* e)
        {
            NativeModule.ReleaseQueueRange(b, e);
        }
    }
}

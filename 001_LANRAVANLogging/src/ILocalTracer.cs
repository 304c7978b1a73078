/*
 * Declares one method for tracing handled errors with arbitrary values.
 */
namespace LANRAVAN.Logging
{
    public interface ILocalTracer
    {        
        void TraceHandledError(params object[] data);

    }
}

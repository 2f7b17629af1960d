/*
 * Forwards messages unchanged to System.Diagnostics.Trace. Inside this namespace the name Trace
 * resolves to this class, not to the framework one.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class Trace
    {
        public static void TraceInformation(string message)
        {
            System.Diagnostics.Trace.TraceInformation(message);
        }

        public static void TraceError(string message)
        {
            System.Diagnostics.Trace.TraceError(message);
        }
    }
}

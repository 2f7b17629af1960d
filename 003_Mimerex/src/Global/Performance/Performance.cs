using Mimerex.Global.Performance.Models;

namespace Mimerex.Global.Performance
{
    /// <summary>
    /// The performance meter of the application: the operations it measures and the
    /// measurements taken.
    /// </summary>
    public class Performance
    {
        public static Performance Instance { get; } = new Performance();

        public PerformanceData Data { get; } = new PerformanceData();

        public AppOperationList AppOperations { get; } = new AppOperationList();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.Global.Performance.Models
{
    /// <summary>
    /// The measured operations: every operation type except NotUsed and WebAppNone, on the
    /// server; the button clicks also on the client, which reports the time the user waited.
    /// </summary>
    public class AppOperationList
    {
        private readonly Dictionary<int, AppOperation> operations = Enum.GetValues(typeof(AppOperation.OperationType))
            .Cast<AppOperation.OperationType>()
            .Where(t => t != AppOperation.OperationType.NotUsed && t != AppOperation.OperationType.WebAppNone)
            .ToDictionary(t => (int)t, t => new AppOperation(t, true, t.ToString().StartsWith("Click_On_", StringComparison.Ordinal)));

        /// <summary>
        /// The operation with the type number, or null when it is not measured.
        /// </summary>
        public AppOperation GetOperationByType(int operationType)
        {
            AppOperation operation;
            return operations.TryGetValue(operationType, out operation) ? operation : null;
        }
    }
}

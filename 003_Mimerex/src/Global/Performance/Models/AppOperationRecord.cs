using System;

namespace Mimerex.Global.Performance.Models
{
    /// <summary>
    /// One measurement of an operation: made on the server at the end of a request, or posted by
    /// the browser (model binding uses the parameterless constructor).
    /// </summary>
    public class AppOperationRecord
    {
        public AppOperationRecord()
        {
        }

        public AppOperationRecord(AppOperation operation, DateTime started, float serverDuration, float clientDuration,
            int userPersonId, AppOperationData[] data, string domain)
        {
            OperationType = (int)operation.Type;
            Started = started;
            ServerDuration = serverDuration;
            ClientDuration = clientDuration;
            UserPersonId = userPersonId;
            Data = data;
            Domain = domain;
        }

        public int OperationType { get; set; }
        public DateTime Started { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public float ServerDuration { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public float ClientDuration { get; set; }

        public int UserPersonId { get; set; }
        public AppOperationData[] Data { get; set; }

        /// <summary>
        /// The host the request was made on (the tenant with multitenancy).
        /// </summary>
        public string Domain { get; set; }
    }
}

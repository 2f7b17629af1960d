using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using Mimerex.Global.Performance.Models;

namespace Mimerex.Global.Performance
{
    /// <summary>
    /// The measurements of the application operations, kept in memory (the latest
    /// MaxRecords). Measuring is on when appSettings "PerformanceMeasurement" is "true".
    /// </summary>
    public class PerformanceData
    {
        public const int MaxRecords = 10000;

        private readonly ConcurrentQueue<AppOperationRecord> records = new ConcurrentQueue<AppOperationRecord>();

        public bool IsMeasurementEnabled()
        {
            return string.Equals(ConfigurationManager.AppSettings["PerformanceMeasurement"], "true", StringComparison.OrdinalIgnoreCase);
        }

        public void Add(AppOperationRecord record)
        {
            records.Enqueue(record);
            AppOperationRecord dropped;
            while (records.Count > MaxRecords && records.TryDequeue(out dropped))
            {
            }
        }

        /// <summary>
        /// The kept measurements, oldest first.
        /// </summary>
        public IEnumerable<AppOperationRecord> Records => records.ToArray();
    }
}

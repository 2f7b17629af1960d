/*
 * Serializable exception for failures while importing CSV data, offering the standard constructor
 * set.
 */
using System;
using System.Runtime.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    [Serializable]
    public class ImportCsvException : Exception
    {
        public ImportCsvException() : base() { }
        public ImportCsvException(string message) : base(message) { }
        public ImportCsvException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Restores the message and inner exception from SerializationInfo when a serialized
        /// instance is deserialized.
        /// </summary>
        protected ImportCsvException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

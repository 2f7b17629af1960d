/*
 * An internal exception type offering the standard constructors: none, a message, or a message
 * with an inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
	[Serializable]
	internal class InvalidSassSyntaxException : System.Exception
	{
		public InvalidSassSyntaxException()
		{
		}

		public InvalidSassSyntaxException(string message) : base(message)
		{
		}

		public InvalidSassSyntaxException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// Used when deserializing, together with the Serializable attribute, to rebuild the
		/// exception from stored data.
		/// </summary>
		protected InvalidSassSyntaxException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

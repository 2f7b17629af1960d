/*
 * An exception carrying the id of the act an operation was refused on, with the default base
 * message.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    public class UnauthorizedActOperationException : Exception
    {
        public int ActId { get; set; }

        public UnauthorizedActOperationException(int actId)
        {
            ActId = actId;
        }
    }
}

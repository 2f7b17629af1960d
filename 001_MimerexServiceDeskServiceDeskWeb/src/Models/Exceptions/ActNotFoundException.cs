/*
 * An exception carrying the id of the act not found; the base message is left at its default.
 */
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    public class ActNotFoundException : Exception
    {
        public int ActId { get; set; }

        public ActNotFoundException(int actId)
        {
            ActId = actId;
        }
    }
}

/*
 * Exception for a failed state change that can carry a state id and an edit deadline string
 * alongside the usual message forms.
 */
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    public class ChangeStateException : Exception
    {
        public int StateId { get; set; }
        public ChangeStateException()
        {
        }

        /// <summary>
        /// Message stays at the base default here, and the other constructors leave StateId at 0.
        /// </summary>
        public ChangeStateException(int stateId)
        {
            this.StateId = stateId;
        }
        /// <summary>
        /// No constructor sets this, so it stays null unless a caller assigns it after
        /// construction.
        /// </summary>
        public string EditDeadline { get; set; }


        public ChangeStateException(string message)
            : base(message)
        {
        }

        public ChangeStateException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

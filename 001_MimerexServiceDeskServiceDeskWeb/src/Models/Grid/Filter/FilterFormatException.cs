/*
 * Exception the grid filter Parser throws when filter text cannot be parsed.
 */
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Filter
{
    public class FilterFormatException : Exception
    {
        public FilterFormatException() : base()
        { }
    }
}

/*
 * Holds one sender address string as a plain settable property.
 */
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas
{
    public class SlaAlertRuleSender
    {
        public string SenderAddress { get; set; }
    }
}

using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketAlertType")]
    public class TicketAlertType
    {
        /// <summary>
        /// There is no [Key], but Dapper.Contrib takes a property named id as the key by
        /// convention.
        /// </summary>
        public virtual Int32 id { get; set; }
        public virtual String MsgTemplateNoParams { get; set; }
        public virtual String MsgTemplateParam1 { get; set; }
        public virtual String Name { get; set; }

        /// <summary>
        /// Ids of the TicketAlertType rows that the code sets itself.
        /// </summary>
        public enum AlertTypeEnum
        {
            InternalDeadline = 1
        }
    }
}

/*
 * Maps dbo.tHdTicketAltMessageTag; [Key] makes Dapper.Contrib treat iHdTicketAltMessageTagId as
 * database-generated and leave it out of inserts.
 */
using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tHdTicketAltMessageTag")]
    public class tHdTicketAltMessageTag
    {
        [Key]
        public virtual Int32 iHdTicketAltMessageTagId { get; set; }
        public virtual Int32 liHdTicketAltMessageTagHdTicketId { get; set; }
        public virtual String sHdTicketAltMessageTag { get; set; }
    }
}

/*
 * Maps the dbo.vEvent view for Dapper.Contrib. It has the same fields as Event plus the string
 * sPerson, and no property carries the [Key] attribute.
 */
using Dapper.Contrib.Extensions;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.vEvent")]
    public class vEvent
    {
        public virtual int intEventId { get; set; }
        public virtual DateTime? dteSignalDate { get; set; }
        public virtual DateTime dteDate { get; set; }
        public virtual string txtMemo { get; set; }
        public virtual int liPersonId { get; set; }
        public virtual bool bolChecked { get; set; }
        public virtual string sPerson { get; set; }
    }
}

/*
 * Maps dbo.tblEvent for Dapper.Contrib. intEventId is the database-generated [Key], and the dates,
 * memo, checked flag and person id are written as given.
 */
using Dapper.Contrib.Extensions;
using System;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.tblEvent")]
    public class Event
    {
        [Key]
        public virtual int intEventId { get; set; }
        public virtual DateTime? dteSignalDate { get; set; }
        public virtual DateTime dteDate { get; set; }
        public virtual string txtMemo { get; set; }
        public virtual bool bolChecked { get; set; }
        public virtual int liPersonId { get; set; }
    }
}

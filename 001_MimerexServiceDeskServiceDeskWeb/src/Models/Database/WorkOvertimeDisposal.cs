using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>Overtime hours a person took off (or had paid) on a date; removal is soft.</summary>
    [Table("dbo.WorkOvertimeDisposal")]
    public class WorkOvertimeDisposal
    {
        [Key]
        public virtual int id { get; set; }
        public virtual int PersonId { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual double Hours { get; set; }
        public virtual string Notes { get; set; }
        public virtual DateTime? CreatedDate { get; set; }
        public virtual int? CreatedByPersonId { get; set; }
        public virtual DateTime? RemovedDate { get; set; }
        public virtual int? RemovedByPersonId { get; set; }
    }
}

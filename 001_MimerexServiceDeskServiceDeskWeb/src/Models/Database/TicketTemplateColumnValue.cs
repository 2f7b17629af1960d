/*
 * Maps dbo.TicketTemplateColumnValue rows: for one ticket template and one column, a default value
 * in plain and HTML form, with id marked as key.
 */
using System.Web;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.TicketTemplateColumnValue")]
    public class TicketTemplateColumnValue
    {
        public virtual int ColumnId { get; set; }
        public virtual string DefaultValue { get; set; }
        public virtual string DefaultValueHtml { get; set; }
        [Key]
        public virtual int id { get; set; }
        public virtual int TicketTemplateId { get; set; }
    }
}

/*
 * Maps dbo.NewTicketFormColumn rows, which place a column in a ticket-form section with an order
 * and a required flag, and adds runtime data for building the form. PrepareCustomColumns walks the
 * form's columns in order. For each column from tHdTicketCust it calls PrepareCustomColumn, which
 * fills Custom with a single new ColumnValue seeded from ValueFromTemplate.
 * IsThereAttachmentsColumn scans the same list for the attachments pseudo-column. Equality and
 * hashing use ColumnId alone, so sets and Distinct treat two rows placing the same column as one.
 */
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Web;
using static System.Net.Mime.MediaTypeNames;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.NewTicketFormColumn")]
    public class NewTicketFormColumn
    {
        public tColumn Column { get; set; }
        public tHdSection.FormColumnType ColumnType { get; set; }
        public object ValueFromTemplate { get; set; }
        public CustomColumns Custom { get; set; }

        /// <summary>
        /// Linear scan that stops at the first match. Every element needs a non-null Column, or the
        /// scan throws.
        /// </summary>
        public static bool IsThereAttachmentsColumn(IEnumerable<NewTicketFormColumn> columns)
        {
            foreach (NewTicketFormColumn column in columns)
            {
                if (column.Column.sColumn == "@Attachments" && column.Column.sTable == "tHdTicket")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the input order. Custom-table columns are mutated in place and added as the same
        /// instances, because PrepareCustomColumn returns this.
        /// </summary>
        public static IEnumerable<NewTicketFormColumn> PrepareCustomColumns(int sectionId, IEnumerable<NewTicketFormColumn> columns, string invalidFormat = "")
        {
            IList<NewTicketFormColumn> list = new List<NewTicketFormColumn>();
            foreach (NewTicketFormColumn column in columns)
            {
                if (column.Column.sTable == "tHdTicketCust")
                {
                    list.Add(column.PrepareCustomColumn(sectionId, invalidFormat));
                    continue;
                }

                list.Add(column);
            }

            return list;
        }

        public NewTicketFormColumn PrepareCustomColumn(int sectionId, string invalidFormat)
        {
            // When the column has bUseColumnValue set, the plain ColumnValue is replaced by a
            // ColumnValueWithCustom built with the same values.
            ColumnValue value = new ColumnValue() { Column = Column, OriginalValue = null, Required = Required, Value = ValueFromTemplate, ValueEnabled = true };
            if (Column.bUseColumnValue)
            {
                value = new ColumnValueWithCustom() { Column = Column, OriginalValue = null, Required = Required, Value = ValueFromTemplate, ValueEnabled = true };
            }
            // Marked New with OriginalValue null, so the value counts as newly entered with no
            // prior value. It is scoped to the current person and the given section.
            this.Custom = new CustomColumns()
            {
                Id = ColumnId,
                New = true,
                AllColumns = false,
                PersonId = Infrastructure.PersonPrincipal.CurrentPersonId,
                ResolveState = false,
                SectionId = sectionId,
                InvalidFormat = invalidFormat,
                Table = "tHdTicketCust",
                Values = new List<ColumnValue>()
                {
                    value
                }
            };
            return this;
        }

        public override bool Equals(object obj)
        {
            // id, Order, Required and SectionId are ignored, so the same column placed in two
            // sections compares equal.
            return (obj is NewTicketFormColumn) && (((NewTicketFormColumn)obj).ColumnId == ColumnId);
        }

        public override int GetHashCode()
        {
            // Matches Equals by hashing only ColumnId, as hashed collections need.
            return ColumnId.GetHashCode();
        }

        public virtual int ColumnId { get; set; }

        [Key]
        public virtual int id { get; set; }

        public virtual int Order { get; set; }
        public virtual bool Required { get; set; }
        public virtual int SectionId { get; set; }
    }
}

/*
 * Edit form model for one column value. It loads a row by id, prepares a new row with the next
 * order number, and saves by updating or inserting the tColumnValue record. After a save it can
 * renumber the column's values and rebuild their paths.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using Dapper.Contrib.Extensions;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class EditColumnValueModel: tColumnValue
    {
        [Required]
        public override string ColumnValueShort { get => base.ColumnValueShort; set => base.ColumnValueShort = value; }

        [Display(Name = "Order2", ResourceType = typeof(Resources.Localization))]
        public override double nOrder { get; set; }
        
        /// <summary>
        /// Each read runs a column lookup. The result is true only when the owning column's table
        /// is tHdTicketCust.
        /// </summary>
        public bool ShowSectionField
        {
            get
            {
                using (ConnectionScope.Get())
                {
                    return tColumn.GetById(liColumnId, false).sTable == "tHdTicketCust";
                }
            }
        }

        public static EditColumnValueModel GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Returns null when no row has this id.
                return scope.Connection.Query<EditColumnValueModel>("select * from tColumnValue where iColumnValueId = @id", new { id }, scope.Transaction).FirstOrDefault();
            }
        }

        public EditColumnValueModel() { }
        
        public void PrepareNewColumnValue(int itemId, int? parentValueId)
        {
            liColumnId = itemId;
            // getNextOrder returns the highest matching nOrder plus 1, or 1 when none match. For
            // example, orders 1, 2 and 5 give 6.
            nOrder = getNextOrder(itemId, parentValueId);
            ParentValue = parentValueId;
        }

        private double getNextOrder(int itemId, int? parentValueId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // With no parent, every value of the column is considered. With a parent, only the
                // parent itself and its direct children are considered.
                return scope.Connection.ExecuteScalar<double>(
                    @"SELECT ISNULL(MAX(nOrder), 0) + 1 FROM tColumnValue 
                        WHERE liColumnId = @itemId and (iColumnValueId = @parentValueId OR ParentValue = @parentValueId OR @parentValueId IS NULL)",
                    new { itemId, parentValueId }, scope.Transaction);
            }
        }

        public void CreateOrUpdate(bool recalcOrder = true)
        {
            // The long value is overwritten with the short one, so both hold the same text when
            // the row is written.
            mColumnValue = ColumnValueShort;
            using (var scope = ConnectionScope.Get())
            {
                // An id of 0 marks a new row. Insert returns the generated key, which is cast to
                // int and stored back, so a later call updates instead of inserting again.
                if (iColumnValueId != 0)
                {
                    scope.Connection.Update<tColumnValue>(this, scope.Transaction);
                }
                else
                {
                    iColumnValueId = (int)scope.Connection.Insert<tColumnValue>(this, scope.Transaction);
                }
                // Passing false leaves both the order renumbering and the path rebuild undone.
                // UpdateOrder runs before UpdateColumnValuePath.
                if (recalcOrder)
                {
                    tColumnValue.UpdateOrder(liColumnId);
                    tColumnValue.UpdateColumnValuePath(scope, liColumnId);
                }
            }

        }
    }
}

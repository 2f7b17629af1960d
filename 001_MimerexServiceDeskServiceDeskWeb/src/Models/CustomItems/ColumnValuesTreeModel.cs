/*
 * Loads every value of one custom column from tColumnValue, ordered by nOrder, and turns each row
 * into a flat node with its parent id and a flag saying whether it has children. The tree is not
 * nested here: nodes are linked only through pId, so a client can build the hierarchy from the
 * flat list.
 */
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.CustomItems
{
    public class ColumnValuesTreeModel
    {

        public List<ColumnValuesInTree> Values { get; set; }

        public ColumnValuesTreeModel(int columnId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The correlated subquery counts the rows whose ParentValue points at each value,
                // so hasChildren needs no second query.
                var query =
                    @"select CV.*,
	                                (select count(1) cnt from tColumnValue Child where Child.ParentValue = CV.iColumnValueId) AS childrenCount
                                from tColumnValue CV where CV.liColumnId = @columnId
                                order by CV.nOrder";

                // Dapper returns dynamic rows, so the property names below must match the column
                // names in the query exactly.
                var valuesInTree = scope.Connection.Query(query, new { columnId }, transaction: scope.Transaction);

                Values = new List<ColumnValuesInTree>();

                foreach (var value in valuesInTree)
                {
                    Values.Add(new ColumnValuesInTree
                    {
                        id = value.iColumnValueId,
                        pId = value.ParentValue,
                        hasChildren = value.childrenCount > 0,
                        name = value.ColumnValueShort,
                        order = value.nOrder
                    });
                }
            }
        }
    }

    public class ColumnValuesInTree
    {
        public int id { get; set; }
        public int? pId { get; set; }
        public bool hasChildren { get; set; }
        public string name { get; set; }
        public double order { get; set; }
    }
}

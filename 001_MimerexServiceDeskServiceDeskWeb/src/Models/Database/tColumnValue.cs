using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.API.Utils.Localization;
using AutoMapper;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// Row of an ordered, nested list of values for one column. ParentValue links a value to its
    /// parent, and null marks a top-level value.
    /// </summary>
    [Table("dbo.tColumnValue")]
    public class tColumnValue
    {
        public virtual string ColumnValueShort { get; set; }
        [Key]
        public virtual int iColumnValueId { get; set; }
        public virtual int liColumnId { get; set; }
        public virtual int? liHdSectionId { get; set; }
        public virtual string mColumnValue { get; set; }
        public virtual double nOrder { get; set; }
        public virtual int? ParentValue { get; set; }
        public virtual string sExtra1 { get; set; }

        /// <summary>
        /// Dapper.Contrib leaves these out of inserts and updates. They hold only the localized
        /// text.
        /// </summary>
        [IgnoreAttribute]
        public string LocalizedColumnValue { get; set; }
        [IgnoreAttribute]
        public string LocalizedColumnValueShort { get; set; }

        /// <summary>
        /// Deletes the value and its whole subtree, then renumbers what is left in the column and
        /// refreshes the stored paths.
        /// </summary>
        public static void Delete(int columnId, int columnValueId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The recursive part follows ParentValue downwards, so every descendant at any
                // depth is deleted along with the value.
                var sql = @";WITH ValuesToDelete(id) AS 
                                            (
	                                            SELECT iColumnValueId
	                                            FROM tColumnValue
	                                            WHERE iColumnValueId = @columnValueId

	                                            UNION ALL

	                                            SELECT c.iColumnValueId
	                                            FROM tColumnValue AS c 
	                                            INNER JOIN ValuesToDelete AS p ON p.id = c.ParentValue
                                            )
                                            DELETE FROM tColumnValue 
                                            WHERE iColumnValueId IN (SELECT id FROM ValuesToDelete)";
                scope.Connection.Execute(sql, new { columnValueId = columnValueId });

                // Renumbering closes the gaps that the removed rows leave in nOrder.
                UpdateOrder(columnId);
                UpdateColumnValuePath(scope, columnId);
            }
        }

        public static void UpdateColumnValuePath(ScopeInfo scope, int id)
        {
            var sqlParams = new DynamicParameters();
            sqlParams.Add("@ColumnId", id, DbType.Int32);

            scope.Connection.Execute("spUpdateColumnValuePath", sqlParams, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// The position in the list becomes nOrder, so the list must come in final display order,
        /// starting at 1. An empty list changes nothing, but the paths are still refreshed.
        /// </summary>
        public static void UpdateOrderAndParentByTree(int columnId, List<ZTreeModel> values)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The changed-only filter skips rows that already match. ISNULL makes a null
                // parent and a parent of 0 compare equal.
                var sql = @"UPDATE tColumnValue SET nOrder = @order, ParentValue = @pId 
                            WHERE iColumnValueId = @id AND (nOrder != @order OR ISNULL(ParentValue, 0) != ISNULL(@pId, 0))";

                int orderNumber = 1;
                foreach (var value in values)
                {
                    scope.Connection.Execute(sql, new { @id = value.id, @pId = value.pId, @order = orderNumber });
                    orderNumber++;
                }

                UpdateColumnValuePath(scope, columnId);
            }
        }

        /// <summary>
        /// Renumbers every value of the column 1..n in depth-first tree order, each parent directly
        /// before its children.
        /// </summary>
        public static void UpdateOrder(int columnId)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Each nOrder is left-padded with zeros to the longest length, so text sorting
                // matches numeric sorting. With maxLen 2, a parent 3 with child 10 gives "03" and
                // "03.10", which sorts after "03" and before "04". Ties fall back to the id.
                var sql = @"
                    DECLARE @maxLen INT = (select MAX(LEN(nOrder)) from tColumnValue where liColumnId = @columnId) 
                    ;WITH ColumnValues(ColumnValueId, TextOrder) AS 
                    (
	                    SELECT iColumnValueId, convert(nvarchar(255), replicate('0', @maxLen - LEN(nOrder)) + cast(nOrder as nvarchar))
	                    FROM tColumnValue
	                    WHERE ParentValue IS NULL AND liColumnId = @columnId

	                    UNION ALL

	                    SELECT c.iColumnValueId,
		                    convert(nvarchar(255), p.TextOrder + '.' + replicate('0', @maxLen - LEN(c.nOrder)) + cast(c.nOrder as nvarchar))
	                    FROM tColumnValue AS c 
	                    INNER JOIN ColumnValues AS p ON p.ColumnValueId = c.ParentValue
                    )
                    update CV set nOrder = CTE.NewOrder
                    from tColumnValue CV
                    join (select ColumnValueId, ROW_NUMBER() OVER(ORDER BY TextOrder, ColumnValueId) NewOrder from ColumnValues) 
                        CTE on CTE.ColumnValueId = CV.iColumnValueId";

                scope.Connection.Execute(sql, new { columnId });
            }
        }

        private class AutoMapperProfile : Profile
        {
            public AutoMapperProfile()
            {
                CreateMap<vColumnValueLoc, tColumnValue>().ReverseMap();
            }
        }
    }
}

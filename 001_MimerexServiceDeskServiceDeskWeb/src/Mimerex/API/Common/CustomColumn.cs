using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Values of the columns registered in tColumn: the entity's own columns (table tHdTicket,
    /// key iHdTicketId) and its custom columns (table tHdTicketCust, one row per entity, key
    /// liHdTicketId), and the values offered for a column (vColumnValueLoc).
    /// </summary>
    public static class CustomColumn
    {
        /// <summary>
        /// Writes the values into the entity's row of the table; a custom table gets the row when
        /// it has none. Only columns that tColumn registers for the table are written. With
        /// auditLogChanges the changed values are written to the audit log.
        /// </summary>
        public static void UpdateValues(CustomColumnsModel model, bool auditLogChanges)
        {
            var values = model.ColumnValues?.ToList() ?? new List<Model.ColumnValue>();
            if (values.Count == 0)
            {
                return;
            }
            using (var scope = ConnectionScope.Get())
            {
                var registered = scope.Connection.Query<string>(
                    "SELECT sColumn FROM tColumn WHERE sTable = @table AND Removed IS NULL",
                    new { table = model.CustomTableName }, scope.Transaction).ToList();
                // Table and column names go into the SQL text only as spelled in tColumn.
                string table = scope.Connection.Query<string>(
                    "SELECT TOP 1 sTable FROM tColumn WHERE sTable = @table",
                    new { table = model.CustomTableName }, scope.Transaction).FirstOrDefault();
                if (table == null)
                {
                    throw new ArgumentException("The table " + model.CustomTableName + " has no registered columns.");
                }
                var columns = new List<string>();
                var parameters = new DynamicParameters();
                parameters.Add("entityId", model.EntityId);
                foreach (var value in values)
                {
                    string column = registered.FirstOrDefault(c => string.Equals(c, value.ColumnName, StringComparison.OrdinalIgnoreCase));
                    if (column == null)
                    {
                        throw new ArgumentException("The column " + value.ColumnName + " is not registered for the table " + table + ".");
                    }
                    parameters.Add("p" + columns.Count, value.Value);
                    columns.Add(column);
                }
                string key = KeyColumn(table);
                string columnList = string.Join(", ", columns.Select(c => "[" + c + "]"));

                IDictionary<string, object> row = scope.Connection.Query(
                    "SELECT " + columnList + " FROM [" + table + "] WHERE [" + key + "] = @entityId",
                    parameters, scope.Transaction).FirstOrDefault();
                var oldRow = row == null ? null : new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase);

                if (oldRow == null && IsCustomTable(table))
                {
                    scope.Connection.Execute(
                        "INSERT INTO [" + table + "] ([" + key + "], " + columnList + ") VALUES (@entityId, "
                        + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")",
                        parameters, scope.Transaction);
                }
                else
                {
                    scope.Connection.Execute(
                        "UPDATE [" + table + "] SET " + string.Join(", ", columns.Select((c, i) => "[" + c + "] = @p" + i))
                        + " WHERE [" + key + "] = @entityId",
                        parameters, scope.Transaction);
                }

                if (auditLogChanges)
                {
                    var changes = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("Table", table),
                        new KeyValuePair<string, string>("Id", model.EntityId.ToString(CultureInfo.InvariantCulture))
                    };
                    for (int i = 0; i < columns.Count; i++)
                    {
                        string oldValue = Format(oldRow != null && oldRow.TryGetValue(columns[i], out object old) ? old : null);
                        string newValue = Format(values[i].Value);
                        if (oldValue != newValue)
                        {
                            changes.Add(new KeyValuePair<string, string>(columns[i], oldValue + " -> " + newValue));
                        }
                    }
                    if (changes.Count > 2)
                    {
                        AuditLog.LogAuditRecord(AuditLog.MessageType.Edit, changes, true);
                    }
                }
            }
        }

        /// <summary>
        /// The values offered for the column in the person's language whose text contains the
        /// query: those of every section and those of the given section, in their order, at most
        /// top of them.
        /// </summary>
        public static IEnumerable<vColumnValueLoc> SuggestValues(int columnId, int? sectionId, string query, int localeId, int top)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<vColumnValueLoc>(@"
SELECT TOP (@top) * FROM vColumnValueLoc
WHERE liColumnId = @columnId AND ColumnValueLocaleId = @localeId
  AND (liHdSectionId IS NULL OR liHdSectionId = @sectionId)
  AND LocalizedColumnValue LIKE '%' + @query + '%'
ORDER BY nOrder, LocalizedColumnValue",
                    new { top, columnId, sectionId, localeId, query = query ?? string.Empty }, scope.Transaction).ToList();
            }
        }

        private static bool IsCustomTable(string table)
        {
            return table.EndsWith("Cust", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// tHdTicket: iHdTicketId; tHdTicketCust: liHdTicketId (the entity's table name without its
        /// "t" prefix).
        /// </summary>
        private static string KeyColumn(string table)
        {
            string entity = table.Substring(1);
            return IsCustomTable(table)
                ? "li" + entity.Substring(0, entity.Length - "Cust".Length) + "Id"
                : "i" + entity + "Id";
        }

        private static string Format(object value)
        {
            if (value == null || value is DBNull)
            {
                return string.Empty;
            }
            return value is DateTime date ? date.ToString("s", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Holds one result column as described by the SQL Server metadata query in DataQueryExecuteGrid:
 * name, type name, ordinal and error state. It also maps the type name to the SqlDbType used when
 * that grid adds the column.
 */
using System.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries
{
  public class ColumnTypes
  {
    public string Name { get; set; }

    public string Type { get; set; }

    public int Order { get; set; }

    public int TypeId { get; set; }

    public bool HasError { get; set; }

    public string ErrorMessage { get; set; }

    public SqlDbType DbType
    {
      get
      {
        // Matching ignores case: bigint and tinyint also map to Int, and any other name, including
        // an empty one, falls back to NVarChar.
        switch (Type.ToLower())
        {
          case "int":
          case "bigint":
          case "tinyint":
            {
              return SqlDbType.Int;
            }

          case "bit":
            {
              return SqlDbType.Bit;
            }

          case "float":
            {
              return SqlDbType.Float;
            }

          case "datetime":
            {
              return SqlDbType.DateTime;
            }

          default:
            return SqlDbType.NVarChar;
        }
      }
    }
  }
}

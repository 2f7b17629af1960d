/*
 * Prefills a DataQuery as the diagnostics log example, with name, description and SQL script from
 * localized resources and Hidden set to false.
 */
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries.Examples
{
  public class DiagnosticsLogExample : DataQuery
  {
    public DiagnosticsLogExample() : base()
    {
      Name = Resources.Localization.DiagnosticsLogName;
      Description = Resources.Localization.DiagnosticsLogDescription;
      SqlQuery = Resources.Localization.DiagnosticsLogSqlScript;
      Hidden = false;
    }
  }
}

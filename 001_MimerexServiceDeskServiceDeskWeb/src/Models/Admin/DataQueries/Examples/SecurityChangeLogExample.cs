/*
 * Prefills a DataQuery as the security change log example, with name, description and SQL script
 * from localized resources and Hidden set to true.
 */
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries.Examples
{
  public class SecurityChangeLogExample : DataQuery
  {
    public SecurityChangeLogExample() : base()
    {
      Name = Resources.Localization.SecurityChangeLogName;
      Description = Resources.Localization.SecurityChangeLogDescription;
      SqlQuery = Resources.Localization.SecurityChangeLogSqlScript;
      Hidden = true;
    }
  }
}

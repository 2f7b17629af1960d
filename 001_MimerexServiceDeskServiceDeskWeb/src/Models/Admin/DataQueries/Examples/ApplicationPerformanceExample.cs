/*
 * Prefills a DataQuery as the application performance example, taking its name, description and
 * SQL script from localized resources, with Hidden set to false.
 */
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries.Examples
{
  public class ApplicationPerformanceExample : DataQuery
  {
    public ApplicationPerformanceExample() : base()
    {
      Name = Resources.Localization.ApplicationPerformanceName;
      Description = Resources.Localization.ApplicationPerformanceDescription;
      SqlQuery = Resources.Localization.ApplicationPerformanceSqlScript;
      Hidden = false;
    }
  }
}

/*
 * Prefills a DataQuery as the sign-in log example, with name, description and SQL script from
 * localized resources and Hidden set to true.
 */
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DataQueries.Examples
{ 
  public class SigninLogExample : DataQuery
  {
    public SigninLogExample() : base()
    {
      Name = Resources.Localization.SigninLogName;
      Description = Resources.Localization.SigningLogDescription;
      SqlQuery = Resources.Localization.SigninLogSqlScript;
      Hidden = true;
    }
  }
}

/*
 * Dapper.Contrib row for dbo.SamType, a Name and a Desc text keyed by id through Dapper.Contrib's
 * naming convention.
 */
namespace  Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.SamType")]
  public class SamType
  {
    public virtual string Desc { get; set; }

    public virtual int id { get; set; }

    public virtual string Name { get; set; }

  }
}

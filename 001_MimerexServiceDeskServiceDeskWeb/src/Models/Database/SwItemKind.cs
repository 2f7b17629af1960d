/*
 * Dapper.Contrib row for dbo.SwItemKind, a Kind text keyed by id through Dapper.Contrib's naming
 * convention.
 */
namespace  Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.SwItemKind")]
  public class SwItemKind
  {
    public virtual int id { get; set; }

    public virtual string Kind { get; set; }

  }
}

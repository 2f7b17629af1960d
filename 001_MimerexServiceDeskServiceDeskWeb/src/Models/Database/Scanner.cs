/*
 * Dapper.Contrib row for dbo.Scanner, a Name keyed by id through Dapper.Contrib's naming
 * convention.
 */
namespace  Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.Scanner")]
  public class Scanner
  {
    public virtual int id { get; set; }

    public virtual string Name { get; set; }

  }
}

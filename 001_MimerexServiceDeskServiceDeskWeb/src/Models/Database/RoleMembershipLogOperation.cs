/*
 * Dapper.Contrib row for dbo.RoleMembershipLogOperation, pairing a Name with an Id that
 * Dapper.Contrib takes as the key because of its name.
 */
namespace  Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.RoleMembershipLogOperation")]
  public class RoleMembershipLogOperation
  {
    public virtual int Id { get; set; }
    
    public virtual string Name { get; set; }

  }
}

/*
 * Dapper.Contrib row for dbo.RoleMembershipLogMemberType, pairing a Name with an Id that
 * Dapper.Contrib takes as the key because of its name.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.RoleMembershipLogMemberType")]
  public class RoleMembershipLogMemberType
  {
    public virtual int Id { get; set; }

    public virtual string Name { get; set; }

  }
 }

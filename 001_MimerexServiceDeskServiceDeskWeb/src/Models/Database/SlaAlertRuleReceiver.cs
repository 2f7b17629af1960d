/*
 * Dapper.Contrib row for dbo.SlaAlertRuleReceiver, attaching a person, a role or both to the SLA
 * alert rule named by SlaAlertRuleId.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.SlaAlertRuleReceiver")]
  public class SlaAlertRuleReceiver
  {
    /// <summary>
    /// Generated key; Dapper.Contrib omits it on insert and sets it from the new identity.
    /// </summary>
    [Dapper.Contrib.Extensions.KeyAttribute]
    public virtual int id { get; set; }

    public virtual int? PersonId { get; set; }

    public virtual int? RoleId { get; set; }

    public virtual int SlaAlertRuleId { get; set; }

  }
}

/*
 * Dapper.Contrib row for dbo.SamAlertRule, the rule that SamAlert.SamAlertRuleId refers to.
 */
namespace  Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.SamAlertRule")]
  public class SamAlertRule
  {
    public virtual bool Active { get; set; }

    public virtual int? AlertAfterDays { get; set; }

    public virtual int? AlertRoleId { get; set; }

    public virtual bool AlertSuperior { get; set; }

    public virtual bool AlertSwManager { get; set; }

    /// <summary>
    /// Has no [Key] attribute, but Dapper.Contrib still uses it as the key because its name matches
    /// id without regard to case.
    /// </summary>
    public virtual int id { get; set; }

  }
}

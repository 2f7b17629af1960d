/*
 * Dapper.Contrib row for dbo.SamAlertConfig, holding alert timing settings; it has no key
 * property, so Dapper.Contrib's key-based Get, Update and Delete cannot target it.
 */
namespace  Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.SamAlertConfig")]
  public class SamAlertConfig
  {
    public virtual int CheckingDetectPeriod { get; set; }

    public virtual int? MaxDetectAgeDays { get; set; }

    public virtual int? RepeatLastAlertAfterDays { get; set; }

    /// <summary>
    /// A double, so the value can include fractions of an hour.
    /// </summary>
    public virtual double SendTimeHour { get; set; }

  }
}

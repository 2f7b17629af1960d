/*
 * Dapper.Contrib row for dbo.SamAlert, tying a computer, a product and a SamAlertRule to the
 * recipients and send time of one alert.
 */
namespace  Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.SamAlert")]
  public class SamAlert
  {
    public virtual int ComputerId { get; set; }

    /// <summary>
    /// Marks id as the generated key, so Dapper.Contrib leaves it out of inserts and sets it from
    /// the new identity value.
    /// </summary>
    [Dapper.Contrib.Extensions.KeyAttribute]
    public virtual int id { get; set; }

    public virtual int ProductId { get; set; }

    public virtual string Recipients { get; set; }

    /// <summary>
    /// Nullable; null means no resolved date is stored.
    /// </summary>
    public virtual System.DateTime? ResolvedDate { get; set; }

    public virtual int SamAlertRuleId { get; set; }

    public virtual System.DateTime SentDate { get; set; }

    public virtual int SequenceNum { get; set; }

  }
}

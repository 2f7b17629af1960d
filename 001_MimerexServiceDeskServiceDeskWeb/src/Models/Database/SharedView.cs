/*
 * Dapper.Contrib row for dbo.SharedView, a grid's saved settings owned by one person;
 * SharedViewRecipient rows point to it by SharedViewId.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.SharedView")]
  public class SharedView
  {
    public virtual string GridName { get; set; }

    [Dapper.Contrib.Extensions.KeyAttribute]
    public virtual int id { get; set; }

    public virtual int OwnerPersonId { get; set; }

    /// <summary>
    /// Nullable timestamp; null means no removal date is stored.
    /// </summary>
    public virtual System.DateTime? Removed { get; set; }

    /// <summary>
    /// Grid state
    /// </summary>
    public virtual string Settings { get; set; }

  }
}

/*
 * Dapper.Contrib row for dbo.Subscriber, linking a person to a ticket.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.Subscriber")]
  public class Subscriber
  {
    [Dapper.Contrib.Extensions.KeyAttribute]
    public virtual int id { get; set; }

    public virtual int PersonId { get; set; }

    /// <summary>
    /// Null when no start date is stored.
    /// </summary>
    public virtual System.DateTime? SinceDate { get; set; }

    /// <summary>
    /// Nullable person id kept apart from PersonId, recording who made the subscription.
    /// </summary>
    public virtual int? SubscribedByPerson { get; set; }

    public virtual int TicketId { get; set; }

  }
}

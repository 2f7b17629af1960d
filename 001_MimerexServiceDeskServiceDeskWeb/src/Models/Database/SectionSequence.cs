/*
 * Dapper.Contrib row for dbo.SectionSequence holding only NextSectionId; with no key property,
 * key-based Dapper.Contrib calls cannot target it.
 */
namespace  Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.SectionSequence")]
  public class SectionSequence
  {
    public virtual int NextSectionId { get; set; }

  }
}

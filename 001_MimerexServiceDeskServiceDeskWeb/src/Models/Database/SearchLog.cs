namespace  Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  /// <summary>
  /// Dapper maps _Query to a column of exactly that name; renaming breaks reads and writes.
  /// </summary>
  [Dapper.Contrib.Extensions.TableAttribute("dbo.SearchLog")]
  public class SearchLog
  {
    [Dapper.Contrib.Extensions.KeyAttribute]
    public virtual int id { get; set; }

    public virtual int? PersonId { get; set; }

    /// <summary>
    /// Search term
    /// </summary>
    public virtual string _Query { get; set; }

    /// <summary>
    /// Timestamp of the search
    /// </summary>
    public virtual System.DateTime TimeStamp { get; set; }

  }
}

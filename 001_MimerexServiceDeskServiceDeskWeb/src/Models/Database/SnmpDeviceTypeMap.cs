namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
  [Dapper.Contrib.Extensions.TableAttribute("dbo.SnmpDeviceTypeMap")]
  public class SnmpDeviceTypeMap
  {
    /// <summary>
    /// Nullable, so readers must handle a map row with no ClassId.
    /// </summary>
    public virtual int? ClassId { get; set; }

    [Dapper.Contrib.Extensions.KeyAttribute]
    public virtual int id { get; set; }

    /// <summary>
    /// Regex string for matching content from device snmp descr
    /// </summary>
    public virtual string SysDescrRegex { get; set; }

  }
}

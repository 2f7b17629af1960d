/*
 * Maps the dbo.WebhookTopic table for Dapper.Contrib, keyed by id, with a name.
 */
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

[Table("dbo.WebhookTopic")]
public class WebhookTopic
{
    [Key]
    public virtual int id {get;set;}
    public virtual string Name { get; set; }
}

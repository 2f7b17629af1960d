using System;
using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// An address (Url) that is called when an event of its topic (WebhookTopic) happens.
    /// ErrorMessage holds the error of the last call that failed; a webhook with an error is not
    /// called again until it is enabled anew.
    /// </summary>
    [Table("Webhook")]
    public class Webhook
    {
        [Key]
        public int id { get; set; }
        public string Name { get; set; }
        public int TopicId { get; set; }
        public string Url { get; set; }
        public bool Enabled { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? LastInvoked { get; set; }
        public string ErrorMessage { get; set; }
    }
}

using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common
{
    /// <summary>
    /// Webhooks; bulk delete and enable take id collections.
    /// </summary>
    public interface IWebhookService
    {
        /// <summary>
        /// Deletes webhooks by id
        /// </summary>
        void Delete(IEnumerable<int> ids);

        /// <summary>
        /// Enables or disables webhooks by id
        /// </summary>
        void EnableOrDisable(IEnumerable<int> ids, bool enable);

        /// <summary>
        /// Gets webhook by id
        /// </summary>
        Webhook GetById(int id);

        /// <summary>
        /// Gets webhook topic by id
        /// </summary>
        WebhookTopic GetTopicById(int topicId);
    }
}

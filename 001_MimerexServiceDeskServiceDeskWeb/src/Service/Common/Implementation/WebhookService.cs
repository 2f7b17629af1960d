/*
 * Thin wrapper over API.Common.Webhook that reads webhooks and topics by id and applies bulk
 * delete and enable/disable to a list of ids.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation
{
    public class WebhookService : IWebhookService
    {
        public Webhook GetById(int id)
        {
            return API.Common.Webhook.GetById(id);
        }

        public WebhookTopic GetTopicById(int topicId)
        {
            return API.Common.Webhook.GetTopicById(topicId);
        }

        /// <summary>
        /// Ids with no matching webhook are skipped without error, so stale or duplicate ids do not
        /// stop the loop.
        /// </summary>
        public void Delete(IEnumerable<int> ids)
        {
            foreach (var id in ids)
            {
                var webhook = API.Common.Webhook.GetById(id);
                if (webhook != null)
                {
                    API.Common.Webhook.Delete(webhook);
                }
            }
        }

        /// <summary>
        /// Each id is passed to Enable or Disable according to the single flag, without first
        /// checking that the webhook exists.
        /// </summary>
        public void EnableOrDisable(IEnumerable<int> ids, bool enable)
        {
            foreach (var id in ids)
            {
                if (enable)
                {
                    API.Common.Webhook.Enable(id);
                }
                else
                {
                    API.Common.Webhook.Disable(id);
                }
            }
        }
    }
}

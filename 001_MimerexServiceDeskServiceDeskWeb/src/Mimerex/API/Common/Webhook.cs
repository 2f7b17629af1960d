using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Dapper;
using Dapper.Contrib.Extensions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Newtonsoft.Json;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Webhooks (Model.Database.Webhook): the enabled ones of a topic are called with an HTTP POST
    /// of the event as JSON. A call that fails stores its error in the webhook, which is then
    /// left out until it is enabled again.
    /// </summary>
    public static class Webhook
    {
        /// <summary>
        /// The topic (WebhookTopic.id) of a change of fields of a request (ticket).
        /// </summary>
        public const int RequestFieldChangedTopicId = 1;

        private const int CallTimeoutMilliseconds = 10000;

        public static Model.Database.Webhook GetById(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<Model.Database.Webhook>(id, scope.Transaction);
            }
        }

        public static WebhookTopic GetTopicById(int topicId)
        {
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Get<WebhookTopic>(topicId, scope.Transaction);
            }
        }

        public static void Delete(Model.Database.Webhook webhook)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("DELETE FROM Webhook WHERE id = @id", new { webhook.id }, scope.Transaction);
            }
        }

        /// <summary>
        /// Enables the webhook and forgets the error of its last call.
        /// </summary>
        public static void Enable(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("UPDATE Webhook SET Enabled = 1, ErrorMessage = NULL WHERE id = @id", new { id }, scope.Transaction);
            }
        }

        public static void Disable(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                scope.Connection.Execute("UPDATE Webhook SET Enabled = 0 WHERE id = @id", new { id }, scope.Transaction);
            }
        }

        /// <summary>
        /// Calls the webhooks of the topic RequestFieldChanged with the ticket, the person who
        /// changed it and the names of the changed fields; nothing is called when no field changed.
        /// </summary>
        public static void WhenRequestFieldChanged(int ticketId, int personId, IEnumerable<string> changedProperties)
        {
            var fields = changedProperties?.Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList();
            if (fields == null || fields.Count == 0)
            {
                return;
            }
            Invoke(RequestFieldChangedTopicId, new
            {
                Topic = "RequestFieldChanged",
                TicketId = ticketId,
                PersonId = personId,
                ChangedFields = fields
            });
        }

        private static void Invoke(int topicId, object payload)
        {
            List<Model.Database.Webhook> webhooks;
            using (var scope = ConnectionScope.Get())
            {
                webhooks = scope.Connection.Query<Model.Database.Webhook>(
                    "SELECT * FROM Webhook WHERE TopicId = @topicId AND Enabled = 1 AND ErrorMessage IS NULL",
                    new { topicId }, scope.Transaction).ToList();
            }
            string body = JsonConvert.SerializeObject(payload);
            foreach (var webhook in webhooks)
            {
                string error = null;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(webhook.Url);
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.Timeout = CallTimeoutMilliseconds;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    // A status other than 2xx raises a WebException.
                    request.GetResponse().Dispose();
                }
                catch (Exception e) when (e is WebException || e is UriFormatException || e is NotSupportedException)
                {
                    error = e.Message;
                }
                using (var scope = ConnectionScope.Get())
                {
                    scope.Connection.Execute("UPDATE Webhook SET LastInvoked = @now, ErrorMessage = @error WHERE id = @id",
                        new { now = DateTime.UtcNow, error, webhook.id }, scope.Transaction);
                }
            }
        }
    }
}

using System;
using System.Globalization;
using System.Linq;
using Dapper;
using Rebex.Mail;
using Rebex.Net;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;

namespace Mimerex.API.Common
{
    /// <summary>
    /// Outgoing e-mail: messages are handed to the mail server of tSmtp ("host" or "host:port").
    /// </summary>
    public static class Email
    {
        private const int DefaultSmtpPort = 25;

        /// <summary>
        /// Sends the message through the mail server; a message without a sender goes out from the
        /// standard sender address (property MimerexStandardSenderAddress).
        /// </summary>
        public static void Queue(MailMessage message)
        {
            string server;
            using (var scope = ConnectionScope.Get())
            {
                server = scope.Connection.Query<string>("SELECT sSmtpAddress FROM tSmtp", null, scope.Transaction).FirstOrDefault();
            }
            if (string.IsNullOrWhiteSpace(server))
            {
                throw new InvalidOperationException("No outgoing mail server is set (tSmtp.sSmtpAddress).");
            }
            if (message.From.Count == 0)
            {
                message.From.Add(DbProperty.MimerexStandardSenderAddress);
            }

            string host = server.Trim();
            int port = DefaultSmtpPort;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int parsedPort))
            {
                port = parsedPort;
                host = host.Substring(0, colon);
            }
            using (var smtp = new Smtp())
            {
                smtp.Connect(host, port);
                smtp.Send(message);
                smtp.Disconnect();
            }
        }
    }
}

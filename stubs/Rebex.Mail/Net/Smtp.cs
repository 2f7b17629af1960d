// Stand-in for Rebex.Net.Smtp (Rebex Mail, a paid library not to be used here). No mail leaves the machine:
// a message sent is accepted and written as an .eml file into PickupDirectory, where it can be read back.
using System;
using System.IO;
using Rebex.Mail;

namespace Rebex.Net
{
    public class Smtp : IDisposable
    {
        /// <summary>Folder the sent messages are written to (made when the first one is sent).</summary>
        public static string PickupDirectory { get; set; } =
            Environment.GetEnvironmentVariable("SMTP_PICKUP_DIRECTORY") ?? Path.Combine(Path.GetTempPath(), "smtp-pickup");

        public string ServerName { get; private set; }
        public int ServerPort { get; private set; }
        public bool IsConnected { get; private set; }

        public void Connect(string serverName, int serverPort = 25)
        {
            ServerName = serverName;
            ServerPort = serverPort;
            IsConnected = true;
        }

        /// <summary>Writes the message to PickupDirectory as &lt;time&gt;-&lt;guid&gt;.eml.</summary>
        public void Send(MailMessage mail)
        {
            if (!IsConnected) throw new InvalidOperationException("Not connected.");
            Directory.CreateDirectory(PickupDirectory);
            string file = Path.Combine(PickupDirectory, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".eml");
            using (var stream = File.Create(file))
                mail.Save(stream);
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}

// Stand-in for Rebex.Mail (Rebex Mail, a paid library not to be used here): a mail message with its
// addresses, bodies, attachments and linked (inline) resources; Load reads a MIME message (.eml bytes) and
// Save writes one, both through MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using MimeKit.Utils;
using Rebex.Mime;
using Rebex.Mime.Headers;

namespace Rebex.Mail
{
    public class Attachment
    {
        private string fileName;

        public MimeOptions Options { get; set; }
        public string MediaType { get; set; } = "application/octet-stream";
        internal byte[] Content { get; set; } = new byte[0];

        public string FileName
        {
            get => (Options & MimeOptions.AllowUnsafeFilenames) != 0 || fileName == null
                ? fileName
                : Path.GetFileName(fileName.Replace('\\', '/'));
            set => fileName = value;
        }

        /// <summary>Reads the content from the stream.</summary>
        public void SetContent(Stream content, string fileName, string mediaType)
        {
            using (var copy = new MemoryStream())
            {
                content.CopyTo(copy);
                Content = copy.ToArray();
            }
            FileName = fileName;
            if (!string.IsNullOrEmpty(mediaType)) MediaType = mediaType;
        }

        /// <summary>Writes the decoded content to the stream.</summary>
        public void Save(Stream output)
        {
            output.Write(Content, 0, Content.Length);
        }
    }

    /// <summary>A part that the HTML body shows inline, found by its Content-ID (cid:...).</summary>
    public class LinkedResource : Attachment
    {
        public ContentId ContentId { get; set; }
    }

    public class AttachmentCollection : List<Attachment>
    {
    }

    public class LinkedResourceCollection : List<LinkedResource>
    {
    }

    public class MailMessage
    {
        public MailAddressCollection From { get; set; } = new MailAddressCollection();
        public MailAddressCollection To { get; set; } = new MailAddressCollection();
        public MailAddressCollection CC { get; set; } = new MailAddressCollection();
        public MailAddressCollection Bcc { get; set; } = new MailAddressCollection();
        public string Subject { get; set; }
        public string BodyHtml { get; set; }
        public string BodyText { get; set; }
        public MessageId MessageId { get; set; }
        public MailDateTime Date { get; set; } = new MailDateTime(DateTimeOffset.Now);
        /// <summary>When the last server received the message (the newest Received header), or null.</summary>
        public MailDateTime ReceivedDate { get; set; }
        /// <summary>Charset of the bodies and headers that Save writes.</summary>
        public Encoding DefaultCharset { get; set; } = Encoding.UTF8;
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();
        public LinkedResourceCollection Resources { get; } = new LinkedResourceCollection();

        /// <summary>Reads a whole MIME message (the bytes of an .eml file).</summary>
        public void Load(byte[] data)
        {
            MimeMessage message;
            using (var stream = new MemoryStream(data))
                message = MimeMessage.Load(stream);

            From = Addresses(message.From);
            To = Addresses(message.To);
            CC = Addresses(message.Cc);
            Bcc = Addresses(message.Bcc);
            Subject = message.Subject;
            BodyHtml = message.HtmlBody;
            BodyText = message.TextBody;
            MessageId = message.MessageId != null ? new MessageId(message.MessageId) : null;
            Date = new MailDateTime(message.Date);
            ReceivedDate = null;
            var received = message.Headers.FirstOrDefault(h => h.Id == HeaderId.Received);
            if (received != null && received.Value.Contains(";") &&
                DateUtils.TryParse(received.Value.Substring(received.Value.LastIndexOf(';') + 1).Trim(), out var receivedDate))
                ReceivedDate = new MailDateTime(receivedDate);

            Attachments.Clear();
            Resources.Clear();
            foreach (var part in message.BodyParts.OfType<MimePart>())
            {
                if (part.ContentId != null && !part.IsAttachment && !(part is TextPart))
                    Resources.Add((LinkedResource)Read(new LinkedResource { ContentId = new ContentId(part.ContentId) }, part));
                else if (part.IsAttachment)
                    Attachments.Add(Read(new Attachment(), part));
            }
        }

        private static MailAddressCollection Addresses(InternetAddressList list)
        {
            var addresses = new MailAddressCollection();
            foreach (var mailbox in list.Mailboxes)
                addresses.Add(new MailAddress(mailbox.Address, mailbox.Name));
            return addresses;
        }

        private static Attachment Read(Attachment attachment, MimePart part)
        {
            using (var content = new MemoryStream())
            {
                part.Content?.DecodeTo(content);
                content.Position = 0;
                attachment.SetContent(content, part.FileName, part.ContentType.MimeType);
            }
            return attachment;
        }

        /// <summary>Writes the message as MIME (.eml bytes).</summary>
        public void Save(Stream output)
        {
            var charset = DefaultCharset ?? Encoding.UTF8;
            var message = new MimeMessage();
            foreach (var (list, addresses) in new[] { (message.From, From), (message.To, To), (message.Cc, CC), (message.Bcc, Bcc) })
                list.AddRange(addresses.Select(a => new MailboxAddress(charset, a.DisplayName, a.Address)));
            message.Subject = Subject ?? string.Empty;
            message.Date = Date.Date;
            message.MessageId = MessageId?.Id ?? MimeUtils.GenerateMessageId();

            MimeEntity body = null;
            if (BodyText != null)
                body = Text("plain", BodyText, charset);
            if (BodyHtml != null)
            {
                MimeEntity html = Text("html", BodyHtml, charset);
                if (Resources.Count > 0)
                {
                    var related = new MultipartRelated { html };
                    foreach (var resource in Resources)
                    {
                        var part = Part(resource);
                        part.ContentId = resource.ContentId?.Id;
                        part.ContentDisposition = new ContentDisposition(ContentDisposition.Inline) { FileName = resource.FileName };
                        related.Add(part);
                    }
                    html = related;
                }
                body = body == null ? html : new MultipartAlternative { body, html };
            }
            body = body ?? Text("plain", string.Empty, charset);
            if (Attachments.Count > 0)
            {
                var mixed = new Multipart("mixed") { body };
                foreach (var attachment in Attachments)
                {
                    var part = Part(attachment);
                    part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = attachment.FileName };
                    mixed.Add(part);
                }
                body = mixed;
            }
            message.Body = body;
            message.WriteTo(output);
        }

        private static TextPart Text(string subtype, string text, Encoding charset)
        {
            var part = new TextPart(subtype);
            part.SetText(charset, text);
            return part;
        }

        private static MimePart Part(Attachment attachment)
        {
            return new MimePart(ContentType.Parse(attachment.MediaType))
            {
                Content = new MimeContent(new MemoryStream(attachment.Content)),
                ContentTransferEncoding = ContentEncoding.Base64,
            };
        }
    }
}

// Stand-in for Rebex.Mime and Rebex.Mime.Headers (Rebex Mail, a paid library not to be used here): mail
// addresses, message ids, dates and content ids, parsed with MimeKit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MimeKit;

namespace Rebex.Mime
{
    [Flags]
    public enum MimeOptions
    {
        None = 0,
        /// <summary>Keeps a file name as given; without it any directory part is dropped.</summary>
        AllowUnsafeFilenames = 1,
    }
}

namespace Rebex.Mime.Headers
{
    public class MailAddress
    {
        /// <summary>Reads "Name &lt;user@host&gt;" or a bare address.</summary>
        public MailAddress(string address)
        {
            if (MailboxAddress.TryParse(address ?? string.Empty, out var mailbox))
            {
                Address = mailbox.Address;
                DisplayName = mailbox.Name ?? string.Empty;
            }
            else
            {
                Address = (address ?? string.Empty).Trim();
                DisplayName = string.Empty;
            }
        }

        public MailAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName ?? string.Empty;
        }

        public string Address { get; private set; }
        public string DisplayName { get; private set; }

        public static implicit operator MailAddress(string address) => new MailAddress(address);

        public override string ToString() => new MailboxAddress(DisplayName, Address).ToString();
    }

    public class MailAddressCollection : IEnumerable<MailAddress>
    {
        private readonly List<MailAddress> addresses = new List<MailAddress>();

        public MailAddressCollection()
        {
        }

        /// <summary>Addresses separated by ; or ,.</summary>
        public MailAddressCollection(string addressList)
        {
            Add(addressList);
        }

        public int Count => addresses.Count;

        public void Add(string addressList)
        {
            if (string.IsNullOrWhiteSpace(addressList)) return;
            if (InternetAddressList.TryParse(addressList.Replace(';', ','), out var list))
                addresses.AddRange(list.Mailboxes.Select(m => new MailAddress(m.Address, m.Name)));
            else
                addresses.Add(new MailAddress(addressList));
        }

        public void Add(MailAddress address)
        {
            addresses.Add(address);
        }

        public IEnumerator<MailAddress> GetEnumerator() => addresses.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => string.Join(", ", addresses);
    }

    public class MessageId
    {
        public MessageId(string id)
        {
            Id = (id ?? string.Empty).Trim().TrimStart('<').TrimEnd('>');
        }

        public string Id { get; private set; }

        public override string ToString() => "<" + Id + ">";
    }

    public class ContentId
    {
        public ContentId(string id)
        {
            Id = (id ?? string.Empty).Trim().TrimStart('<').TrimEnd('>');
        }

        public string Id { get; private set; }

        public override string ToString() => "<" + Id + ">";
    }

    public class MailDateTime
    {
        public MailDateTime(DateTimeOffset date)
        {
            Date = date;
        }

        public DateTimeOffset Date { get; private set; }
        public DateTime UniversalTime => Date.UtcDateTime;
    }
}

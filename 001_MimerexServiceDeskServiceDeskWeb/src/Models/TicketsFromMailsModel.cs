/*
 * Builds service-desk tickets from stored received emails, one ticket per email, plus a log act on
 * each new ticket. Loading starts from a comma-separated id list: each raw message is read from
 * ReceivedMessage, and LoadValues then fills the form defaults, checking whether every sender can
 * be the requester. Execute re-reads the posted id list and reloads the emails. It picks the
 * requester for each email, stores attachments and inline images in the documents store, and
 * creates the ticket and the log act in one transaction. Finally it deletes the processed messages
 * and any received more than a day ago.
 */
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.API.SD.Model;
using Mimerex.Context;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Rebex.Mail;
using Rebex.Mime.Headers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using ValidationException = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions.ValidationException;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models {
    public class TicketsFromMailsModel : tHdTicket {
        private tPerson _senderPerson;

        [Display(Name = "Requester", ResourceType = typeof(Localization))]
        public override int liHdTicketUserPersonId { get => base.liHdTicketUserPersonId; set => base.liHdTicketUserPersonId = value; }
        [Display(Name = "Service", ResourceType = typeof(Localization))]
        public override int liHdTicketHdSectionId { get => base.liHdTicketHdSectionId; set => base.liHdTicketHdSectionId = value; }

        [Display(Name = "UnregisteredUser", ResourceType = typeof(Localization))]
        public bool UnregisteredUser { get; set; }
        public bool UnregisteredSender { get; set; }
        public bool UnregisteredCreator { get; set; }
        public List<MailMessage> Emails { get; set; }
        public List<int> EmailIds { get; set; }
        public List<Sender> SenderAddresses { get; set; }
        public bool mailSender { get; set; }
        public string stringEmailIds { get; set; }
        public int SectionRequesterId { get; set; }
        /// <summary>
        /// Every read builds a new tPerson from the ticket's user fields. The account id is looked
        /// up from the company name each time, so the result always follows the current field
        /// values.
        /// </summary>
        public tPerson SenderPerson {
            get {
                _senderPerson = new tPerson() {
                    iPersonId = liHdTicketUserPersonId,
                    sPerson = sHdTicketUser,
                    liAccountId = tAccount.GetId(sHdTicketUserCompany),
                    sPersonEmail = sHdTicketUserEmail,
                    sPersonPhone = sHdTicketUserPhone,
                    mPersonContact = mHdTicketUserContact,
                    sPersonMobile = sHdTicketUserMobile,
                    sPersonOffice = sHdTicketUserOffice,
                    sPersonDepartment = sHdTicketUserDepartment,
                    sPersonWorkPosition = sHdTicketUserWorkPosition,
                    Email2 = UserEmail2,
                    Phone2 = UserPhone2,
                    bPersonShared = isShared,
                    sPersonCompany = sHdTicketUserCompany
                };

                return _senderPerson;
            }
            set {
                // A null person clears every user field and points the ticket at the guest person.
                if (value == null) {
                    liHdTicketUserPersonId = tPerson.GetGuestPersonId();
                    sHdTicketUserCompany = null;
                    sHdTicketUser = null;
                    sHdTicketUserEmail = null;
                    sHdTicketUserPhone = null;
                    mHdTicketUserContact = null;
                    sHdTicketUserMobile = null;
                    sHdTicketUserOffice = null;
                    sHdTicketUserDepartment = null;
                    sHdTicketUserWorkPosition = null;
                    UserEmail2 = null;
                    UserPhone2 = null;
                    return;
                }
                if (value.iPersonId > 0) {
                    liHdTicketUserPersonId = value.iPersonId;
                }
                else {
                    liHdTicketUserPersonId = tPerson.GetGuestPersonId();
                }
                sHdTicketUser = value.sPerson;
                // A linked account supplies the company name; otherwise the person's own company
                // text is used. The check below then lets a non-null sPersonCompany override the
                // account name.
                sHdTicketUserCompany = value.liAccountId.HasValue ? tAccount.Get((int)value.liAccountId).sAccount : value.sPersonCompany;
                sHdTicketUserEmail = value.sPersonEmail;
                sHdTicketUserPhone = value.sPersonPhone;
                mHdTicketUserContact = value.mPersonContact;
                sHdTicketUserMobile = value.sPersonMobile;
                sHdTicketUserOffice = value.sPersonOffice;
                sHdTicketUserDepartment = value.sPersonDepartment;
                sHdTicketUserWorkPosition = value.sPersonWorkPosition;
                UserEmail2 = value.Email2;
                UserPhone2 = value.Phone2;
                if (value.sPersonCompany != null) {
                    //pokud je novy osobni ucet, prirad atribut uctu, ktery jsme do nej na FE crte presli
                    sHdTicketUserCompany = value.sPersonCompany;
                }
            }
        }

        [Display(Name = "Subject", ResourceType = typeof(Localization))]
        public override string sHdTicket { get => base.sHdTicket; set => base.sHdTicket = value; }

        public TicketsFromMailsModel() : base() {
            Emails = new List<MailMessage>();
            EmailIds = new List<int>();
            SenderAddresses = new List<Sender>();
        }

        public TicketsFromMailsModel(string selectedTickets) : this() {
            // Parses ids such as "12,15" into [12, 15]. int.Parse throws on any non-numeric item,
            // including an empty input string.
            EmailIds = selectedTickets.Split(',').Select(int.Parse).ToList();

            foreach (var EmailId in EmailIds) {
                // LoadEmailFromDb throws when a message is missing, so once this loop finishes,
                // Emails holds one message per id in the same order.
                LoadEmailFromDb(EmailId);
            }

            LoadValues();
        }

        public void LoadValues() {
            UnregisteredSender = false;
            // The first email's subject is the default subject for the form.
            sHdTicket = Emails[0].Subject;
            // Joined with ", " so the list can be posted back. int.Parse in Execute accepts the
            // leading space, so "12, 15" round-trips to [12, 15].
            stringEmailIds = string.Join(", ", this.EmailIds.ToArray());
            mailSender = true;

            // The last service used by the current person becomes the default service; 0 means no
            // service was found.
            liHdTicketHdSectionId = tPerson.GetLastUsedService(PersonPrincipal.CurrentPersonId);

            foreach (var email in Emails) {
                var personId = IsRegisteredUser(email.From.First().Address);
                // mailSender stays true only if every sender is a registered person, a service is
                // chosen, and each sender is a requester on that service. One failing sender
                // switches the whole batch to a single chosen requester.
                if (!personId.HasValue || liHdTicketHdSectionId == 0 || !tPerson.IsSectionRequester((int)personId, liHdTicketHdSectionId)) {
                    mailSender = false;
                }

                // An unregistered sender is recorded with person id 0.
                SenderAddresses.Add(new Sender(personId.GetValueOrDefault(), email.From.First().Address));
            }

            if (!this.mailSender) {
                // When the senders cannot act as requesters, the current person fills the
                // requester fields.
                SenderPerson = tPerson.Get(PersonPrincipal.CurrentPersonId);
                liHdTicketUserPersonId = SenderPerson.iPersonId;
            }

            SectionRequesterId = PersonPrincipal.CurrentPersonId;
        }

        /// <summary>
        /// Looks up a person by either their primary or second email address. The first matching id
        /// is returned, or null when no row matches.
        /// </summary>
        public int? IsRegisteredUser(string email) {
            int? personId;

            using (var scope = ConnectionScope.Get()) {
                personId = scope.Connection.QueryFirstOrDefault<int?>("SELECT iPersonId FROM tPerson WHERE sPersonEmail LIKE @email OR Email2 LIKE @email", new { email });
            }
            return personId;
        }

        /// <summary>
        /// Loads the raw message bytes by id and parses them. Known subject prefixes are trimmed
        /// before the message is appended to Emails.
        /// </summary>
        public void LoadEmailFromDb(int emailId) {
            byte[] data = null;

            using (ScopeInfo db = ConnectionScope.Get()) {
                data = db.Connection.QuerySingleOrDefault<byte[]>("SELECT EmlMail FROM ReceivedMessage WHERE id = @emailId", new { emailId });

                if (data != null && data.Length > 0) {
                    var message = new MailMessage();
                    message.Load(data);
                    if (!string.IsNullOrEmpty(message.Subject)) {
                        message.Subject = StringLib.TrimSubjectAbbreviations(message.Subject);
                    }
                    Emails.Add(message);
                }
                else {
                    // A missing row or empty data stops the whole load with a localized error.
                    throw new Exception(Localization.OALoadEmailsFromDbException);
                }
            }
        }

        /// <summary>
        /// Copies one email's files into the documents store under the given upload id and returns
        /// the email's HTML body. With isAttachment, every attachment is stored. Otherwise only
        /// linked resources that have a content id and are referenced in the body are stored. Each
        /// such reference in Email.BodyHtml is rewritten to the store id, so the message is changed
        /// in place.
        /// </summary>
        public string SaveDocumentsIntoStore(Guid UniqueUploadId, MailMessage Email, bool isAttachment) {
            if (isAttachment) {
                foreach (Attachment attachment in Email.Attachments) {
                    using (var atachmentStream = new System.IO.MemoryStream()) {
                        attachment.Save(atachmentStream);

                        // The stream is rewound before its bytes are read and handed to the store.
                        atachmentStream.Seek(0, System.IO.SeekOrigin.Begin);
                        
                        tDocument document = new tDocument();
                        document.sDocument = attachment.FileName;
                        document.oDocument = atachmentStream.ToArray();
                        document.sDocumentContentType = System.Web.MimeMapping.GetMimeMapping(attachment.FileName);
                        DocumentsStore.DocumentsStore.GetStore().Add(UniqueUploadId, document, atachmentStream);
                    }
                }
            }
            else {
                string cid;
                foreach (LinkedResource linkedResource in Email.Resources) {
                    if (linkedResource.ContentId != null) {
                        cid = "cid:" + linkedResource.ContentId.Id;
                        using (var resourceStream = new System.IO.MemoryStream()) {
                            linkedResource.Save(resourceStream);

                            resourceStream.Seek(0, System.IO.SeekOrigin.Begin);

                            tDocument document = new tDocument();
                            document.sDocument = linkedResource.FileName;
                            document.oDocument = resourceStream.ToArray();
                            document.sDocumentContentType = System.Web.MimeMapping.GetMimeMapping(linkedResource.FileName);
                            // A resource whose "cid:" reference is absent from the body is not
                            // stored.
                            if (Email.BodyHtml.Contains(cid)) {
                                Guid uid = DocumentsStore.DocumentsStore.GetStore().Add(UniqueUploadId, document, resourceStream);
                                // The interpolation yields "[$cid:" + id + "$]". For example,
                                // "cid:img1" becomes "[$cid:<new guid>$]", which the description
                                // is later prepared with under the same upload id.
                                Email.BodyHtml = Email.BodyHtml.Replace(cid, $"[${"cid"}:" + uid.ToString() + "$]");
                            }
                        }
                    }
                }
            }

            return Email.BodyHtml;
        }

        /// <summary>
        /// Returns the From address of the first email, taken before any requester check, so it is
        /// set even if that email is skipped.
        /// </summary>
        public string Execute() {
            string initialAddress = null;

            using (ScopeInfo db = ConnectionScope.Get()) {
                try {
                    // The id list comes from the posted stringEmailIds. Any malformed item is
                    // reported as an ArgumentException.
                    EmailIds = this.stringEmailIds.Split(',').Select(int.Parse).ToList();
                }
                catch (Exception) {
                    throw new ArgumentException();
                }

                foreach (var EmailId in EmailIds) {
                    LoadEmailFromDb(EmailId);
                }

                //every email one ticket
                foreach (var Email in Emails) {
                    if (string.IsNullOrEmpty(initialAddress)) {
                        initialAddress = Email.From.First().Address;
                    }

                    AttachmentsModel EmailAttachments = new AttachmentsModel();
                    UnregisteredSender = mailSender;
                    // In mail-sender mode, each email's own sender becomes the requester. An email
                    // whose sender is unregistered or is not a requester on the chosen service is
                    // skipped before any transaction starts, so no ticket is created for it.
                    if (UnregisteredSender) {
                        //if user is registered, but not as requester on service, skip ticket
                        var personId = IsRegisteredUser(Email.From.First().Address);
                        if (!personId.HasValue || !tPerson.IsSectionRequester((int)personId, liHdTicketHdSectionId)) {
                            continue;
                        }
                        SenderPerson = tPerson.Get((int)personId);
                        liHdTicketUserPersonId = SenderPerson.iPersonId;
                    }
                    else if (UnregisteredUser) {
                        //If sender is unregistered and he is not enabled to choose other users, set him as user on ticket
                        liHdTicketUserPersonId = tPerson.GetGuestPersonId();
                        if (!tPerson.IsSectionRequester(liHdTicketUserPersonId, liHdTicketHdSectionId)) {
                            throw new ValidationException("liHdTicketSectionId", Localization.RequesterHasNoSlaForService);
                        }
                    }
                    else {
                        // Otherwise the person chosen in the form is the requester for every
                        // email.
                        liHdTicketUserPersonId = this.SectionRequesterId;
                        if (!tPerson.IsSectionRequester(liHdTicketUserPersonId, liHdTicketHdSectionId)) {
                            throw new ValidationException("liHdTicketSectionId", Localization.RequesterHasNoSlaForService);
                        }
                    }

                    db.BeginTransaction();

                    Guid uuid = Guid.NewGuid();
                    string emailBody = Email.BodyHtml;
                    sHdTicket = Email.Subject;
                    
                    // Attachments go under the attachments model's upload id and inline resources
                    // under a fresh uuid. The body kept is the one returned after the content-id
                    // references have been rewritten.
                    emailBody = SaveDocumentsIntoStore(EmailAttachments.UniqueUploadId, Email, true);
                    emailBody = SaveDocumentsIntoStore(uuid, Email, false);

                    if (emailBody == null) {
                        emailBody = "<p></p>";
                    }

                    string listTo = string.Join(";", Email.To.Select(p => p.DisplayName + " <" + p.Address + ">").ToArray());
                    string listCc = string.Join(";", Email.CC.Select(p => p.DisplayName + " <" + p.Address + ">").ToArray());

                    // The To and Cc lists are capped below 2047 characters by cutting back to the
                    // last whole address. For example, a 2100-character list is first cut to 2047
                    // characters, then everything from the last ';' onward is dropped.
                    int length = 2047;
                    if (listTo.Length >= length) {
                        listTo = listTo.Substring(0, length);
                        var lastSemicolon = listTo.LastIndexOf(';');
                        listTo = listTo.Substring(0, lastSemicolon);
                    }
                    if (listCc.Length >= length) {
                        listCc = listCc.Substring(0, length);
                        var lastSemicolon = listCc.LastIndexOf(';');
                        listCc = listCc.Substring(0, lastSemicolon);
                    }

                    tPerson author = null;
                    var from = Email.From.FirstOrDefault();
                    if (from != null) {
                        author = tPerson.GetUnique(from.Address);
                    }
                    // The author is the person found for the From address, falling back to the
                    // guest person when there is no From or no match.
                    author = author ?? tPerson.GetGuest();

                    var displayName = from?.DisplayName;

                    // The header display name is kept only for a guest author with a non-blank
                    // name; otherwise the person's stored name is used.
                    if (!author.bPersonGuest || string.IsNullOrWhiteSpace(displayName)) {
                        displayName = author.sPerson;
                    }

                    var act = new NewTicketModel {
                        Ticket = this.ToApiTicket(),
                        Description = emailBody.PrepareHtmlMessageForAPI(null, EmailAttachments.UniqueUploadId, uuid),
                        InitialActModel = new InitialActSettings {
                            ActTo = listTo,
                            ActCc = listCc,
                            MessageId = Email.MessageId != null ? Email.MessageId.ToString() : null,
                            StartingMailAct = true,
                            ActAuthor = author.ToApiPerson(),
                            ActKind = tActKind.ActKind.HD,
                            ActCreated = (Email.ReceivedDate ?? Email.Date).UniversalTime,
                        },
                        IgnoreRequiredColumns = true,
                        InsertToMainSolverServiceUsage = true,
                    };

                    Mimerex.API.SD.Ticket.Create(act);

                    // The created ticket's ids are copied back so the log act below can be
                    // attached to the new ticket.
                    this.iHdTicketId = act.Ticket.iHdTicketId;
                    this.liHdTicketStartingActId = act.Ticket.liHdTicketStartingActId;

                    var CreatedMessage = Localization.ResourceManager.GetString("CreateByEmailLoad", Section.SectionLanguage());

                    var Subject = Localization.ResourceManager.GetString("TicketCreation", Section.SectionLanguage());

                    var messageModels = CreatedMessage.PrepareHtmlMessageForAPI();

                    var linkedSettings = new ActCreateSettings {
                        IgnoreRights = true
                    };

                    // The log act is written in the section's language by the current person.
                    // Rights checks are skipped for it.
                    Act.Create(iHdTicketId, Subject, messageModels, PersonPrincipal.CurrentPersonId, null, tActKind.ActKind.LOG, linkedSettings);

                    db.CommitTransaction();
                }

                // Removes the processed messages together with every stored message created more
                // than a day ago.
                db.Connection.Execute("DELETE FROM ReceivedMessage WHERE id IN @EmailIds OR Created < GETDATE()- 1", new { EmailIds });
            }

            return initialAddress;
        }

        /// <summary>
        /// Pairs a sender address with its person id, where 0 means the address belongs to no
        /// registered person.
        /// </summary>
        public class Sender {
            public int PersonId { get; set; }
            public string Address { get; set; }

            public Sender(int personId, string address) {
                PersonId = personId;
                Address = address;
            }
        }
    }
}

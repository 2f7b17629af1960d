/*
 * Loads one ticket activity (tAct) for editing and writes the posted changes back to it. The id
 * constructor reads the row, marks it read for the current person, turns its stored HTML or plain
 * notice into an editable Description, builds the kind list and maps ActMarkId to two flags. After
 * a post, the parameterless constructor leaves the inputs for the caller to fill. Execute then
 * reads a fresh copy of the row and copies over only the fields that the current person's
 * authorship, the activity's editability and their ticket roles allow. It collects the name of
 * each changed property for custom applications and saves, rolling back on any exception.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tPerson.TicketRoles;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class ActEditModel
    {
        /// <summary>
        /// Holds the row loaded by load. After a post it carries the submitted values, which
        /// Execute compares field by field against a freshly read row rather than saving this
        /// object itself.
        /// </summary>
        public tAct Act { get; set; }

        public WorkTimeCostModel Cost { get; set; }

        public IEnumerable<tDocument> AttachmentList { get; set; }

        public AttachmentsModel Attachments { get; set; }

        public IEnumerable<SelectListItem> AvailableActKinds { get; set; }

        public CustomDateTimeModel dateAct { get; set; }

        public int TicketId { get; set; }

        /// <summary>
        /// Key of the activity. load and Execute read the row by it, and DeleteAttachments limits
        /// deletion to documents whose liDocumentActId equals it.
        /// </summary>
        public int actId { get; set; }

        /// <summary>
        /// Display text of the current kind, taken from the AvailableActKinds entry whose value
        /// matches the activity's kind id.
        /// </summary>
        public string ActKind { get; set; }

        /// <summary>
        /// For adding attachments to store
        /// </summary>
        public Guid UniqueUploadId { get; set; }
        public UrlHelper Url { get; set; }

        /// <summary>
        /// True only when the activity had stored HTML. Execute uses it to choose between saving
        /// HTML plus derived plaintext, or plaintext alone.
        /// </summary>
        public bool IsHtml { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Comma-separated document ids. load hides them from AttachmentList and Execute deletes
        /// them, so "12,15" removes documents 12 and 15 of this activity.
        /// </summary>
        public string AttachmentsToDelete { get; set; }

        /// <summary>
        /// Mirrors ActMarkId 1. If both this and RequestSolution are set, Execute stores 1.
        /// </summary>
        public bool Important { get; set; }

        public bool RequestSolution { get; set; }

        public bool Popup { get; set; }

        public bool OpenedFromDiary { get; set; }

        /// <summary>
        /// load must run first, because every step below reads Act or AttachmentList; openedFrom
        /// only sets OpenedFromDiary.
        /// </summary>
        public ActEditModel(int id, bool openedFrom = false)
        {
            actId = id;
            load();

            OpenedFromDiary = openedFrom;

            tHdTicket.MarkAsReadSingleEvent(actId, null, PersonPrincipal.CurrentPersonId);

            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);

            // A fresh key for this edit's upload store. Execute passes it to SaveImagesFromStore
            // and GetPlaintextWithImages.
            UniqueUploadId = Guid.NewGuid();

            IsHtml = true;

            if (Act.ActHtml != null)
            {
                // Newlines are dropped before in-text images are merged into the HTML. The
                // helper's out list then replaces AttachmentList.
                Description = Act.ActHtml.Replace(Environment.NewLine, "");
                IEnumerable<tDocument> atts = AttachmentList;
                Description = AttachmentHelper.InsertIntextImageToHtml(Description, AttachmentList, out atts);
                AttachmentList = atts;
                PrepareBody();
            }
            else
            {

                Description = Act.mActNotice ?? string.Empty;
                IsHtml = false;

                // Plain notices other than emails and starting activities get HTML line breaks:
                // "a\r\nb" becomes "a<br>\nb" and then "a<br>b".
                if (!Act.IsEmail() && !Act.IsStartingAct())
                {
                    Description = Description.Replace("\r", "<br>");
                    Description = Description.Replace("\n", "");
                }
            }

            // Each item is marked Selected when its id equals the activity's current kind id.
            AvailableActKinds = tActKind.GetAllAvailableActKindsForAct(true, actId).Select(s =>
            {
                var sli = new SelectListItem
                {
                    Value = s.iActKindId.ToString(),
                    Text = s.sActKind
                };
                sli.Selected = (s.iActKindId == Act.liActKindId);
                return sli;
            });

            // First throws InvalidOperationException if the current kind is not among the
            // available kinds, for example when liActKindId is null.
            ActKind = AvailableActKinds.First(x => x.Value == Act.liActKindId.ToString()).Text;

            Popup = false;
            // Both flags come from the single ActMarkId value, so at most one of them is true
            // after loading.
            Important = (Act.ActMarkId == 1);
            RequestSolution = (Act.ActMarkId == 2);
        }

        /// <summary>
        /// Creates an empty model with only Url set; Act, actId, Description and the other inputs
        /// must be filled before Execute.
        /// </summary>
        public ActEditModel()
        {
            Url = new UrlHelper(HttpContext.Current.Request.RequestContext);
        }

        /// <summary>
        /// Reduces a full HTML document to the inside of its body and removes a wrapper div that
        /// carries the configured style. For example, "&lt;html&gt;&lt;body
        /// class=x&gt;Hi&lt;/body&gt;&lt;/html&gt;" becomes "Hi".
        /// </summary>
        protected void PrepareBody()
        {
            int pos = 0;
            string desclower = "";

            try
            {
                desclower = Description.ToLower();
                // Without "<body", IndexOf returns -1, and IndexOf(">", -1) throws, so the catch
                // restarts at position 0.
                pos = desclower.IndexOf("<body");
                pos = desclower.IndexOf(">", pos);
                pos++;
            }
            catch
            {
                pos = 0;
            }

            try
            {
                // If "</body>" is missing, posend is -1 and Substring throws. The empty catch
                // swallows this and Description stays as it was.
                int posend = desclower.IndexOf("</body>", pos);
                Description = Description.Substring(pos, posend - pos);
            }
            catch { }

            Description = Description.Trim(new char[] { '\r', '\n' });

            string divStart = "<div style=\"" + DbProperty.ServiceDesk_HtmlStyle + "\">";
            string spanStart = "<span style=\"" + DbProperty.ServiceDesk_HtmlStyle + "\">";

            // Every occurrence of the styled opening tag is removed. The last six characters, the
            // length of "</div>", are then dropped as the wrapper's closing tag.
            if (Description.Contains(divStart))
            {
                Description = Description.Replace(divStart, "");
                Description = Description.Substring(0, (Description.Length - "</div>".Length));
            }
        }

        /// <summary>
        /// Reads the activity by actId and derives from it the date model, the attachment list, the
        /// cost model and TicketId. It does not touch Description or IsHtml.
        /// </summary>
        public void load()
        {
            using (var scope = ConnectionScope.Get())
            {
                Act = scope.Connection.Get<tAct>(actId, scope.Transaction);
            };
            dateAct = new CustomDateTimeModel(Act.dAct, showOnlyDate: false);
            // An Attachments model that is already set is kept; a new one is created only when it
            // is null.
            if (Attachments == null)
            {
                Attachments = new AttachmentsModel();
            }
            AttachmentList = Act.Attachments(false, false);
            if (AttachmentsToDelete != null)
            {
                var attch = AttachmentList.ToList();
                // int.Parse throws FormatException on a non-numeric entry here, whereas
                // DeleteAttachments skips such entries. For each id only the first matching
                // document is removed, and the break also stops iterating a list that was just
                // changed.
                foreach (string attToDelId in AttachmentsToDelete.Split(','))
                {
                    foreach (var att in attch)
                        if (att.iDocumentId == int.Parse(attToDelId))
                        {
                            attch.Remove(att);
                            break;
                        }
                }
                AttachmentList = attch;
            }

            Cost = new WorkTimeCostModel(Act);
            TicketId = Act.liActHdTicketId;
        }

        /// <summary>
        /// Reads the row again, applies the posted values in three permission tiers, collects the
        /// changed property names in caa, and then saves and queues the custom-app call.
        /// </summary>
        public void Execute()
        {
            using (var scope = ConnectionScope.Get())
            {
                try
                {
                    var act = scope.Connection.Get<tAct>(actId, scope.Transaction);
                    var caa = new CustomAutoAction(actId, PersonPrincipal.CurrentPersonId);
                    bool isEditable = act.IsEditable();
                    bool isAuthor = act.IsAuthor(PersonPrincipal.CurrentPersonId);
                    bool haveRoleInTicket = PersonPrincipal.CurrentPerson.HaveTicketRole(act.liActHdTicketId, null, SectionSolver | SectionOperator | SectionManager | TicketSolver | TicketApprovalAuthority);
                    // True only for someone without any of the working roles above who is a
                    // section reader or ticket follower.
                    bool isIncompleteDiaryEmail = !haveRoleInTicket && PersonPrincipal.CurrentPerson.HaveTicketRole(act.liActHdTicketId, null, SectionReader | TicketFollower, true);

                    // Set in the author tier, but the delete itself runs only after
                    // BeginTransaction.
                    bool deleteAttachments = false;

                    //Edit activity
                    if (isAuthor && isEditable && (haveRoleInTicket || isIncompleteDiaryEmail))
                    {
                        // Reached only when the person is the author, the activity is editable,
                        // and they hold a working role or the reader/follower role. An invalid
                        // date aborts the whole save through the catch below.
                        if (!this.dateAct.Validate())
                        {
                            throw new ValidationException("dateAct", Localization.InvalidFormat);
                        }

                        if (this.dateAct.HasValue)
                        {
                            // A change is recorded only when the date differs, but the value is
                            // assigned either way.
                            if (act.dAct != dateAct.Value)
                            {
                                caa.AddProperty(nameof(tAct) + "." + nameof(tAct.dAct));
                            }
                            act.dAct = dateAct.Value.Value;
                        }

                        // The posted kind must appear exactly once among the kinds available for
                        // this activity. A null or unavailable kind throws and rolls back.
                        if (this.Act.liActKindId != null && tActKind.GetAllAvailableActKindsForAct(true, actId).Where(m => m.iActKindId == this.Act.liActKindId.Value).Count() == 1)
                        {
                            if (act.liActKindId != this.Act.liActKindId)
                            {
                                caa.AddProperty(nameof(tAct) + "." + nameof(tAct.liActKindId));
                            }
                            act.liActKindId = this.Act.liActKindId;
                        }
                        else
                        {
                            throw new ValidationException(Localization.Kind, Localization.InvalidValue);
                        }

                        if (act.sAct != this.Act.sAct)
                        {
                            caa.AddProperty(nameof(tAct) + "." + nameof(tAct.sAct));
                        }
                        act.sAct = this.Act.sAct;

                        if (this.Description != null)
                        {
                            // Inline images are saved from the upload store first. For HTML,
                            // mActNotice receives the derived plaintext and ActHtml the tagged
                            // HTML; for plain text, ActHtml is cleared.
                            Description = tAct.SaveImagesFromStore(Description, UniqueUploadId, "liDocumentActId", act.iActId, tAct.HtmlObjectType.Act, act);
                            if (IsHtml)
                            {
                                Description = tAct.AddHtmlTags(Description);
                            }
                            string plaintext = IsHtml ? tAct.GetPlaintextWithImages(Description, UniqueUploadId, act) : Description;

                            if (act.mActNotice != plaintext)
                            {
                                caa.AddProperty(nameof(tAct) + "." + nameof(tAct.mActNotice));
                            }
                            act.mActNotice = plaintext;
                            act.ActHtml = IsHtml ? Description : null;
                        }
                        else
                        {
                            // A null Description clears both the notice and the HTML.
                            if (act.mActNotice != null)
                            {
                                caa.AddProperty(nameof(tAct) + "." + nameof(tAct.mActNotice));
                            }
                            act.mActNotice = null;
                            act.ActHtml = null;
                        }

                        if (Attachments != null)
                        {
                            var docs = DocumentsStore.DocumentsStore.GetStore().GetFiles(Attachments.UniqueUploadId);
                            foreach (var ukey in docs.Keys)
                            {
                                // A stored file with iDocumentId 0 counts as a new attachment. It
                                // is recorded once, however many such files there are.
                                if (docs[ukey].iDocumentId == 0)
                                {
                                    caa.AddProperty(nameof(tDocument) + "." + nameof(tDocument.liDocumentActId));
                                    break;
                                }
                            }

                            act.TempStoreUniqueId = Attachments.UniqueUploadId;
                        }
                        if (this.AttachmentsToDelete != null)
                        {
                            caa.AddProperty(nameof(tDocument) + "." + nameof(tDocument.liDocumentActId));
                            deleteAttachments = true;
                        }

                        // The recipient is kept only when a person id is posted and the kind is
                        // not 8; otherwise all three recipient fields are cleared. liActKindId is
                        // already known to be non-null here, because the kind check above throws
                        // when it is null.
                        if (this.Act.liActToPersonId.HasValue && this.Act.liActKindId.Value != 8) // 8 = Invitation to co-partipate based on mail to other person with link to ticket
                        {
                            var person = tPerson.Get(this.Act.liActToPersonId.Value);

                            if (act.liActToPersonId != this.Act.liActToPersonId)
                            {
                                caa.AddProperty(nameof(tAct) + "." + nameof(tAct.sActTo));
                            }
                            act.liActToPersonId = this.Act.liActToPersonId;
                            act.sActTo = person.sPerson;
                            act.sActToEmail = person.sPersonEmail;
                        }
                        else
                        {
                            if (act.liActToPersonId.HasValue)
                            {
                                caa.AddProperty(nameof(tAct) + "." + nameof(tAct.sActTo));
                            }
                            act.liActToPersonId = null;
                            act.sActTo = null;
                            act.sActToEmail = null;
                        }

                        // Sender details are copied only when a different, non-null sender is
                        // posted. A null posted sender leaves the stored sender unchanged.
                        if (act.liActFromPersonId != this.Act.liActFromPersonId && this.Act.liActFromPersonId.HasValue)
                        {
                            this.UpdateActFrom(act, Act);
                        }
                    }

                    // Holders of a working role may change the waiting and read flags on editable
                    // activities or on emails. Reader/follower-only users cannot.
                    if ((isEditable || Act.IsEmail()) && !isIncompleteDiaryEmail && haveRoleInTicket)
                    {
                        if (act.WaitForUser != Act.WaitForUser)
                        {
                            caa.AddProperty(nameof(tAct) + ".bWaitingForUser");
                        }
                        act.WaitForUser = Act.WaitForUser;
                        if (act.UserRead != Act.UserRead)
                        {
                            caa.AddProperty(nameof(tAct) + "." + nameof(tAct.UserRead));
                        }
                        act.UserRead = Act.UserRead;
                    }

                    // Any working-role holder may set the mark, whether or not they are the
                    // author. Important wins over RequestSolution, and when neither is set the
                    // mark is cleared.
                    if (haveRoleInTicket)
                    {
                        byte? oldMark = act.ActMarkId;

                        if (Important)
                        {
                            act.ActMarkId = 1;
                        }
                        else if (RequestSolution)
                        {
                            act.ActMarkId = 2;
                        }
                        else
                        {
                            act.ActMarkId = null;
                        }

                        if (oldMark != act.ActMarkId)
                        {
                            caa.AddProperty(nameof(tAct) + ".ActMarkId");
                        }
                    }

                    // Attachment deletion, the cost writes and act.Update all follow
                    // BeginTransaction.
                    scope.BeginTransaction();
                    if (deleteAttachments)
                    {
                        DeleteAttachments(AttachmentsToDelete);
                    }
                    // Cost fields need the global Work behavior. Authors set hours, distance and
                    // the no-charge flag through Cost.UpdateAct; non-authors on editable
                    // activities may change only the no-charge flag.
                    if (PersonPrincipal.CurrentPerson.HaveGlobalRole(RoleBehavior.BehaviorId.Work, false))
                    {
                        if (isAuthor)
                        {
                            if (Cost != null)
                            {
                                if (!Cost.Validate())
                                {
                                    throw new ValidationException(string.Empty, Localization.InvalidCostFormat);
                                }

                                // TimeSpans are compared and stored as fractional hours, so 1 h 30
                                // min becomes 1.5.
                                double? nActWorkHours = Cost.WorkTime.HasValue ? (double?)Cost.WorkTime.Value.TotalHours : null;
                                double? nActTravelHours = Cost.TravelTime.HasValue ? (double?)Cost.TravelTime.Value.TotalHours : null;
                                if (act.nActTravelHours != nActTravelHours) { caa.AddProperty(nameof(tAct) + "." + nameof(tAct.nActTravelHours)); }
                                if (act.nActWorkHours != nActWorkHours) { caa.AddProperty(nameof(tAct) + "." + nameof(tAct.nActWorkHours)); }
                                if (act.nActTravelKm != Cost.TravelDistance) { caa.AddProperty(nameof(tAct) + "." + nameof(tAct.nActTravelKm)); }
                                if (act.bNoCharge != Cost.DontCharge) { caa.AddProperty(nameof(tAct) + "." + nameof(tAct.bNoCharge)); }
                                Cost.UpdateAct(act);
                            }
                        }
                        else if (isEditable)
                        {
                            if (act.bNoCharge != Cost.DontCharge) { caa.AddProperty(nameof(tAct) + "." + nameof(tAct.bNoCharge)); }
                            act.bNoCharge = Cost.DontCharge;
                        }
                    }

                    //API call is executed after opened transaction so activity is changed after next scope.CommitTransaction()

                    act.Update();
                    // The delayed notification calls the custom applications with the property
                    // names gathered in caa.
                    scope.AddNotification(new Infrastructure.Data.DelayedNotification.Notification(() => caa.CallCustomApps(CustomAutoAction.Service.OnActChange)));
                    scope.CommitTransaction();
                }
                catch (Exception)
                {
                    // Any failure, validation included, is rolled back and rethrown to the caller.
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// Copies the identity and contact details of the person referenced by the posted activity
        /// into the stored row, field by field.
        /// </summary>
        private void UpdateActFrom(tAct actToUpdate, tAct updatedAct)
        {
            var person = updatedAct.ActFromPerson;
            actToUpdate.liActFromPersonId = person.iPersonId;
            actToUpdate.sActFrom = person.sPerson;
            actToUpdate.sActFromEmail = person.sPersonEmail;
            actToUpdate.sActFromPhone = person.sPersonPhone;
            actToUpdate.mActFromContact = person.mPersonContact;
            actToUpdate.sActFromMobile = person.sPersonMobile;
            actToUpdate.sActFromOffice = person.sPersonOffice;
            actToUpdate.sActFromDepartment = person.sPersonDepartment;
            actToUpdate.sActFromWorkPosition = person.sPersonWorkPosition;
            actToUpdate.sActFromCompany = person.sPersonCompany;
        }

        private void DeleteAttachments(string attchs)
        {
            // Entries are trimmed and non-numeric ones are skipped, so " 4, x,7" yields ids 4 and
            // 7.
            var ids = attchs.Split(',')
                .Select(s => int.TryParse(s.Trim(), out int docId) ? (int?)docId : null)
                .Where(docId => docId.HasValue)
                .Select(docId => docId.Value)
                .ToList();
            // An empty id list returns without touching the database.
            if (ids.Count == 0)
            {
                return;
            }

            using (var scope = ConnectionScope.Get())
            {
                // Dapper expands the list parameter after IN into one parameter per id. The actId
                // condition keeps the delete to documents of this activity.
                scope.Connection.Execute("DELETE FROM tDocument WHERE liDocumentActId = @actId" + " AND iDocumentId IN @ids", new { actId, ids }, scope.Transaction);
            }
        }
    }
}

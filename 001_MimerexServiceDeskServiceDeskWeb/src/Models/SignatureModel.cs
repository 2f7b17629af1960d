/*
 * Backs the e-mail signature editor. A signature is loaded, and its HTML is cleaned of an
 * auto-signature anchor, wrapped in a styled div and has in-text images resolved. Create and
 * Update write a tEmailSignature row and then its EmailSignatureHdSection links inside one
 * transaction. Both strip script, derive plain text, and save images from the temporary upload
 * store under the signature id, which is why each does an insert or update first and a second
 * update afterwards. A signature links either to each chosen section or to one null section row.
 * Remove deletes the links and then the signature.
 */
using Mimerex.API;
using Mimerex.API.Common;
using Mimerex.API.Utils;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    #region Signature Models
    public class SignatureModel
    {
        #region Properties
        /// <summary>
        /// AllowHtml lets the editor post markup. Script is stripped later, in Create and Update.
        /// </summary>
        [AllowHtml]
        [Display(ResourceType = typeof(Localization), Name = "EmailSignature")]
        public string textHtml { get; set; }
        public tEmailSignature Signature { get; set; }
        /// <summary>
        /// "personal" ties the signature to the current user. Anything else stores it without a
        /// person.
        /// </summary>
        public string SignatureType { get; set; }
        /// <summary>
        /// "selectedSections" links the signature to the posted section ids. Any other value stores
        /// one link with a null section.
        /// </summary>
        public string SignatureSectionType { get; set; }
        public HdSectionList sectionsGrid { get; set; }
        /// <summary>
        /// Key of the temporary upload store that pasted images go to before they are saved against
        /// the signature.
        /// </summary>
        public Guid TempStoreUniqueId { get; set; }
        public bool Popup { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor for a new signature. Signature stays null here and must be set before Create
        /// or Validate is called.
        /// </summary>
        public SignatureModel()
        {
            SetGrid();
            this.TempStoreUniqueId = new AttachmentsModel().UniqueUploadId;
            Popup = false;
        }

        public void SetGrid()
        {
            this.sectionsGrid = new HdSectionList();
            // Section grid for choosing where the signature applies, filtered by a required-role
            // value of 7.
            this.sectionsGrid.RequiredRolesForSection = 7;
            this.sectionsGrid.ShowViews = false;
            this.sectionsGrid.LoadState();
        }

        /// <summary>
        /// Loads an existing signature by id and prepares its HTML for the editor.
        /// </summary>
        public SignatureModel(int signatureId)
        {
            SetGrid();
            Signature = GetSignature(signatureId);
            // Stored HTML is preferred. The plain text is used when the HTML is empty.
            textHtml = String.IsNullOrEmpty(Signature.EmailSignatureHtml) ? Signature.mEmailSignatureText : Signature.EmailSignatureHtml;
            if (!String.IsNullOrEmpty(textHtml))
            {
                // Removes the auto-signature anchor but keeps its content. Example: <a
                // name="_MailAutoSig">Regards</a> becomes Regards. The first "</a>" in the whole
                // text is cut (4 characters), then the opening tag is removed.
                if(textHtml.IndexOf("<a name=\"_MailAutoSig\">") != -1)
                {
                    int aFinalIndex = textHtml.IndexOf("</a>");
                    if(aFinalIndex != -1)
                    {
                        textHtml = textHtml.Substring(0, aFinalIndex) + textHtml.Substring(aFinalIndex + 4);
                    }
                    textHtml = textHtml.Replace("<a name=\"_MailAutoSig\">", "");
                }

                // Non-empty text gets a fixed font wrapper for display in the editor.
                textHtml = "<div style=\"font-family: 'Segoe UI'; font-size: 11pt; color: black;\">" + textHtml + "</div>";
            }
            // The signature's documents are passed to AttachmentHelper, and the HTML it returns
            // replaces textHtml.
            var images = tDocument.GetBySignature(Signature.iEmailSignatureId, false, true);
            IEnumerable<tDocument> fImages;
            textHtml = AttachmentHelper.InsertIntextImageToHtml(textHtml, images, out fImages);

            // No owning person means a group signature.
            if (Signature.liEmailSignaturePersonId == null)
                SignatureType = "group";
            else
                SignatureType = "personal";

             this.TempStoreUniqueId = new AttachmentsModel().UniqueUploadId;
             Popup = false;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Strips script and wraps the markup in a div styled with the configured service desk HTML
        /// style.
        /// </summary>
        public static string AddHtmlTags(string htmlMessage)
        {
            // Sanitize Html from Javascript
            htmlMessage = htmlMessage.StripJavaScript(true);

            var sb = new StringBuilder();
            sb.Append("<div style=\"" + DbProperty.ServiceDesk_HtmlStyle + "\">");
            sb.Append(htmlMessage);
            sb.Append("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// All writes share one transaction. Any failure, including a non-numeric section id in
        /// int.Parse, rolls back and rethrows.
        /// </summary>
        public void Create(List<string> selectedSections)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                try
                {
                    // Aktivace transakce
                    scope.BeginTransaction();

                    int? personId = null;

                    if (SignatureType == "personal")
                        personId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;

                    var record1 = new tEmailSignature();
                    textHtml = textHtml.StripJavaScript(true);
                    record1.liEmailSignaturePersonId = personId;
                    // The plain-text field is the posted HTML with tags removed and trailing
                    // whitespace trimmed. It is overwritten again after the images are saved.
                    record1.mEmailSignatureText = StringLib.StripHtml(textHtml).TrimEnd();
                    record1.EmailSignatureHtml = AddHtmlTags(GetFriendlySig());
                    record1.sEmailSignature = Signature.sEmailSignature;

                    // The insert comes first because saving images needs the new signature id.
                    Signature.iEmailSignatureId = (int)scope.Connection.Insert(record1, scope.Transaction);

                    // record2 is the same object as record1, so the image-resolved HTML and text
                    // update the inserted row.
                    var record2 = record1 as tEmailSignature;
                    var record3 = new EmailSignatureHdSection();
                    record2.EmailSignatureHtml = tAct.SaveImagesFromStore(record2.EmailSignatureHtml, TempStoreUniqueId, "EmailSignatureId", Signature.iEmailSignatureId, tAct.HtmlObjectType.Signature, record1, null);
                    record2.mEmailSignatureText = tAct.GetPlaintextWithImages(record2.EmailSignatureHtml, TempStoreUniqueId).TrimEnd();

                    // Second write of the same row, now with the saved-image HTML and the text
                    // derived from it.
                    scope.Connection.Update(record2, scope.Transaction);

                    if (SignatureSectionType == "selectedSections")
                    {   
                        for(int i = 0; i < selectedSections.Count; i ++)
                        {
                            record3 = new EmailSignatureHdSection();
                            record3.EmailSignatureId = record2.iEmailSignatureId;
                            record3.HdSectionId = int.Parse(selectedSections[i]);
                            scope.Connection.Insert(record3, scope.Transaction);
                        }
                    }
                    else
                    {
                        // A single link with a null HdSectionId stands for all sections.
                        record3 = new EmailSignatureHdSection();
                        record3.EmailSignatureId = record2.iEmailSignatureId;
                        record3.HdSectionId = null;
                        scope.Connection.Insert(record3, scope.Transaction);
                    }

                    // Potvrzení transakce 
                    scope.CommitTransaction();
                }
                catch (Exception)
                {
                    // Zrušení transakce
                    scope.RollbackTransaction();

                    throw;
                }
            }
        }

        /// <summary>
        /// Requires a loaded signature with a non-zero id. Otherwise InvalidOperationException is
        /// thrown before any database work.
        /// </summary>
        public void Update(List<string> selectedSections)
        {
            if (Signature.iEmailSignatureId == 0)
            {
                throw new InvalidOperationException();
            }

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                try
                {
                scope.BeginTransaction();

                int? personId = null;

                if (SignatureType == "personal")
                    personId = PersonPrincipal.Current.LocalIdentity.Details.iPersonId;

                var record = new tEmailSignature();
                textHtml = textHtml.StripJavaScript(true);
                record.iEmailSignatureId = Signature.iEmailSignatureId;
                record.liEmailSignaturePersonId = personId;
                record.mEmailSignatureText = StringLib.StripHtml(textHtml).TrimEnd();
                // Unlike Create, the friendly HTML is stored without the AddHtmlTags wrapper.
                record.EmailSignatureHtml = GetFriendlySig();
                record.sEmailSignature = Signature.sEmailSignature;

                scope.Connection.Update(record, scope.Transaction);
                // All existing section links are deleted, then rebuilt from the posted choice in
                // the same transaction.
                scope.Connection.Execute("delete from EmailSignatureHdSection where EmailSignatureId = @signatureId", new { signatureId = Signature.iEmailSignatureId }, scope.Transaction);

                var record2 = record as tEmailSignature;
                var record3 = new EmailSignatureHdSection();
                record2.EmailSignatureHtml = tAct.SaveImagesFromStore(record2.EmailSignatureHtml, TempStoreUniqueId, "EmailSignatureId", Signature.iEmailSignatureId, tAct.HtmlObjectType.Signature, record, null);
                record2.mEmailSignatureText = tAct.GetPlaintextWithImages(record2.EmailSignatureHtml, TempStoreUniqueId).TrimEnd();

                scope.Connection.Update(record2, scope.Transaction);
                if (SignatureSectionType == "selectedSections")
                {   
                    for(int i = 0; i < selectedSections.Count; i ++)
                    {
                        record3 = new EmailSignatureHdSection();
                        record3.EmailSignatureId = Signature.iEmailSignatureId;
                        record3.HdSectionId = int.Parse(selectedSections[i]);
                        scope.Connection.Insert(record3, scope.Transaction);
                    }
                }
                else
                {
                    record3 = new EmailSignatureHdSection();
                    record3.EmailSignatureId = Signature.iEmailSignatureId;
                    record3.HdSectionId = null;
                    scope.Connection.Insert(record3, scope.Transaction);
                }

                scope.CommitTransaction();
                }
                catch (Exception)
                {
                    scope.RollbackTransaction();

                    throw;
                }
            }
            
        }

        /// <summary>
        /// Requires a non-zero signature id.
        /// </summary>
        public void Remove()
        {
            if (Signature.iEmailSignatureId == 0)
            {
                throw new InvalidOperationException();
            }

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Links go first, then the signature row. The two deletes run in the scope's
                // current transaction, if there is one.
                scope.Connection.Execute("delete from EmailSignatureHdSection where EmailSignatureId = @signatureId", new { signatureId = Signature.iEmailSignatureId }, scope.Transaction);
                scope.Connection.Execute("delete from tEmailSignature where iEmailSignatureId = @signatureId", new { signatureId = Signature.iEmailSignatureId }, scope.Transaction);
            }
        }

        /// <summary>
        /// Returns null when no signature has that id.
        /// </summary>
        private tEmailSignature GetSignature(int id)
        {
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var result = scope.Connection.Query<tEmailSignature>(@"
                        select *
                        from tEmailSignature
                        where iEmailSignatureId = @signatureId
                        ", new { signatureId = id }, scope.Transaction, buffered: true).FirstOrDefault();

                return result;
            }
        }

        /// <summary>
        /// Turns paragraph markup into divs and joins adjacent paragraphs with a line break.
        /// Example: "&lt;p&gt;A&lt;/p&gt;&lt;p&gt;B&lt;/p&gt;\r\n" becomes
        /// "&lt;div&gt;A&lt;br&gt;B&lt;/div&gt;".
        /// </summary>
        public string GetFriendlySig()
        {
            return textHtml.Replace("</p><p>", "<br>").Replace("<p ", "<div ").Replace("<p>", "<div>").Replace("</p>", "</div>").Replace("\r", "").Replace("\n", "");
        }
        #endregion
        /// <summary>
        /// Both checks always run, so a missing name and missing text are reported together.
        /// </summary>
        public bool Validate(System.Web.Mvc.ModelStateDictionary modelState)
        {
            bool valid = true;

            if (Signature.sEmailSignature == null || Signature.sEmailSignature.Length == 0)
            {
                modelState.AddModelError("Signature.sEmailSignature", Localization.EnterEmailSignatureName);
                valid = false;
            }

            if (textHtml == null || textHtml.Length == 0)
            {
                modelState.AddModelError("textHtml", Localization.EnterEmailSignature);
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Flat record of a signature: id, name, text, user, type and section type. It has no
        /// behaviour.
        /// </summary>
        public class PersonSignature
        {
            #region Properties

            public int? Id { get; set; }
            public string Name { get; set; }
            public string Text { get; set; }
            public string UserId { get; set; }
            public string Type { get; set; }
            public string SectionType { get; set; }
            #endregion
        }

    }
    #endregion
}

/*
 * Sends an e-mail notice to the recipient of an electronic handover document when the feature is
 * active and the transfer uses alert-by-movement confirmation. SendMessage looks up the
 * recipient's address and locale through the handover repository, fetches the localized
 * transfer-alert template, and fills its subject and body through EvaluateTemplate.
 * EvaluateTemplate replaces the bracketed placeholders with document data and with alert-day
 * counts from the active transfer-confirmation rules. GetMessageBody wraps the filled body in an
 * HTML page before the message is queued.
 */
using Mimerex.API.Common;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Common.Repository;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.ElectronicHandover;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Rebex.Mail;
using System.Linq;
using TransferConfirmAlertRule = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TransferConfirmAlertRule;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class ElectronicHandoverService : IElectronicHandoverService
    {
        public Common.IDocumentService documentService = new Common.Implementation.DocumentService();
        public IAMDocumentRepository documentAmRepository = new AMDocumentRepository();
        /// <summary>
        /// Resolves the recipient's e-mail address and locale from a generated document id in
        /// SendMessage.
        /// </summary>
        public IElectronicHandoverRepository electronicHandoverRepository = new ElectronicHandoverRepository();

        private readonly IDocumentRepository documentRepository;
        private readonly ILocalizationRepository localizationRepository;

        public ElectronicHandoverService(IDocumentRepository documentRepository, ILocalizationRepository localizationRepository)
        {
            this.documentRepository = documentRepository;
            this.localizationRepository = localizationRepository;
        }

        public void SendMessage(GeneratePdfModel model)
        {
            // Mail goes out only when all three conditions hold; any other confirmation type, an
            // invalidated document or a deactivated feature returns without sending.
            if (ActivationHelper.IsElectronicHandoverFormsActivated && !model.Invalidated && model.TransferConfirmType == 2) // Alert By Assets Movement
            {
                var message = new MailMessage();
                ElectronicHandoverMessageToSendModel messageToSend = electronicHandoverRepository.MessageToSend(model.GeneratedDocumentId);
                vEmailTemplateLoc template = localizationRepository.GetEmailTemplateByTransferRule(TransferConfirmAlertRule.RuleType.TransferAlerts, messageToSend.PersonLocaleId);
                message.DefaultCharset = System.Text.Encoding.UTF8;
                // The subject is filled without HTML encoding because it is plain text, and it has
                // non-printable characters stripped before placeholders are replaced.
                message.Subject = EvaluateTemplate(template.LocalizedSubject.StripNonPrintableCharacters(), model);
                message.BodyHtml = GetMessageBody(template.LocalizedTextBody, model);
                // The sender is always the configured standard address, and the only recipient is
                // the person from the handover lookup.
                message.From.Add(DbProperty.MimerexStandardSenderAddress);
                message.To.Add(messageToSend.PersonEmail);
                Email.Queue(message);
            }
        }

        /// <summary>
        /// Plain-text overload used for subjects; values are inserted exactly as they are.
        /// </summary>
        private string EvaluateTemplate(string template, GeneratePdfModel model)
        {
            return EvaluateTemplate(template, model, false);
        }

        private string EvaluateTemplate(string template, GeneratePdfModel model, bool htmlEncodeValues)
        {
            // When encoding is on, only user-supplied values (names, text, document number) pass
            // through this; the link, date and day counts are inserted raw.
            System.Func<string, string> encode = s => htmlEncodeValues ? System.Net.WebUtility.HtmlEncode(s) : s;
            var alertRules = TransferConfirmAlertRule.GetAllRules();

            TransferConfirmAlertRule logedUserAlertRule = null;
            TransferConfirmAlertRule movementSenderAlertRule = null;
            TransferConfirmAlertRule approverAlertRule = null;

            // Rule ids 2, 3 and 4 feed ToAlertDays, FromAlertDays and TeamAlertDays respectively,
            // and an inactive or missing rule makes its placeholder read "0"; for example, an
            // active rule 3 with AlertAfterDays 5 turns [$FromAlertDays$] into "5".
            if (alertRules.Count() > 0)
            {
                logedUserAlertRule = alertRules.Where(o => o.id == 2 && o.Active)
                    .FirstOrDefault();

                movementSenderAlertRule = alertRules.Where(o => o.id == 3 && o.Active)
                    .FirstOrDefault();

                approverAlertRule = alertRules.Where(o => o.id == 4 && o.Active)
                    .FirstOrDefault();
            }

            // The link is built as raw HTML from the configured web app URL, so it is meant for
            // the HTML body; in a subject it appears as literal markup.
            template = template.Replace("[$MyDocumentsURL$]", "<a href=\"" + DbProperty.WebAppUrl + "/MyDocuments\">" + DbProperty.WebAppUrl + "/MyDocuments</a>");
            template = template.Replace("[$TeamAlertDays$]", approverAlertRule != null ? approverAlertRule.AlertAfterDays.ToString() : "0");
            template = template.Replace("[$FromPersonName$]", encode(model.HandingOverUserName ?? string.Empty));
            template = template.Replace("[$ToPersonName$]", encode(model.RecipientUserName ?? string.Empty));
            // ToShortDateString follows the current thread culture, so the date format depends on
            // the server or request culture rather than the recipient's locale.
            template = template.Replace("[$Date$]", model.IssuedDate.ToShortDateString());
            template = template.Replace("[$FromAlertDays$]", movementSenderAlertRule != null ? movementSenderAlertRule.AlertAfterDays.ToString() : "0");
            template = template.Replace("[$ToAlertDays$]", logedUserAlertRule != null ? logedUserAlertRule.AlertAfterDays.ToString() : "0");
            template = template.Replace("[$Text$]", encode(model.Text ?? string.Empty));
            template = template.Replace("[$TransferNumber$]", encode(model.DocumentNumber ?? string.Empty));

            return template;
        }

        private string GetMessageBody(string template, GeneratePdfModel model)
        {
            // Newlines become line breaks before placeholders are filled, so newlines inside
            // inserted values such as the transfer text are left untouched rather than turned into
            // breaks.
            template = template.Replace("\n", "<br />");
            template = EvaluateTemplate(template, model, true);
            // DbProperty.HTMLHeader is placed inside the style element, and the filled template
            // sits in a single table cell with the notification classes.
            string body = "<!DOCTYPE html><html><head><style type=\"text/css\">" + DbProperty.HTMLHeader + "</style></head><body><table class=\"notification_border\">" +
                                "<tr><td class=\"base_font\">" + template + "</td></tr></table></body></html>";
            return body;
        }
    }
}

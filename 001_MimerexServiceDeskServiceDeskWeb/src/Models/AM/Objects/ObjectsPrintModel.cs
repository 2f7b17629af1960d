/*
 * Prepares and serializes the data for printing a protocol over one or more objects given as a
 * comma-separated id string. The parameterized constructor fills every choice the print form
 * offers: templates, document folders, number sequences, confirm types, dates, and the
 * handing-over and receiving persons and organizations. It restores the last template and folder
 * from the current person's profile. Once SelectedPrintReportTemplate is set,
 * GenerateDocumentNumber may draw a number, GetXmlData builds XML shaped by the template's type,
 * and GetData returns the header values as a flat key map. Both output methods read the dates and
 * people set beforehand, so they cannot run on an unfilled model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Xml;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.API.Common;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects
{
    public class ObjectsPrintModel
    {
        /// <summary>
        /// Values are powers of two (1, 2, 4); the constructor writes them as ints into a
        /// comma-separated id list for GetTransferConfirmTypeList.
        /// </summary>
        public enum TransferConfirmType
        {
            Paper = 1,
            Web = 2,
            ElectronicPen = 4
        }

        public enum AssetRelationship
        {
            AssetEntrustedForUse = 1,
            OtherEntrustedAsset = 2
        }

        /// <summary>
        /// Both services are created with every instance, even by the parameterless constructor,
        /// while objectPrintService is set only by the parameterized one and stays null otherwise.
        /// </summary>
        private IObjectService objectService = new ObjectService();
        private IPrintReportTemplatesService prtService = new PrintReportTemplatesService();
        private IObjectPrintService objectPrintService;

        /// <summary>
        /// Profile keys under which the last chosen template id and document folder id are stored
        /// per person; both are read and written as ints.
        /// </summary>
        private const string profileLastSelectedPrintTemplate = @"Software\ALC\MIMEREX Asset Management\Console\LastPrintReportTemplate";
        private const string profileLastSelectedDocumentFolderId = @"Software\ALC\MIMEREX Asset Management\PP\LastUsingDocumentFolder";

        public string NodeIds { get; set; }
        public string FirstObjectName { get; set; }

        public bool IsFirstObjectUser { get; set; }

        public bool IsPopup { get; set; }
        public int PrintTemplateId { get; set; }
        public IEnumerable<SelectListItem> PrintTemplatesList { get; set; }
        public string PrintReportTemplateInfoData { get; set; }
        public PrintReportTemplateInfo SelectedPrintReportTemplate { get; set; }
        public bool GenerateNewDocument { get; set; }

        public int DocumentFolderId { get; set; }
        public bool IsDocumentFolderListVisible { get; set; }
        public bool HaveUserRightsForAnyDocumentFolder { get; set; }

        public IEnumerable<SelectListItem> DocumentFolderList { get; set; }

        public string DocumentNumber { get; set; }
        public IEnumerable<SequenceInfo> EnabledSequenceInfoList { get; set; }
        public string EnabledSequenceInfoJsonData { get; set; }
        public IEnumerable<SelectListItem> TransferConfirmTypeList { get; set; }
        public int TransferConfirmTypeId { get; set; }
        public CustomDateTimeModel TransferDate { get; set; }
        public CustomDateTimeModel IssueDate { get; set; }
        public string Text { get; set; }
        public PrintTemplateTransferObject HandingOverUser { get; set; }
        public PrintTemplateTransferObject RecipientUser { get; set; }
        public PrintTemplateTransferObject HandingOverOrganization { get; set; }
        public PrintTemplateTransferObject RecipientOrganization { get; set; }
        public PrintTemplateTransferObject OriginalUser { get; set; }

        /// <summary>
        /// Leaves every property at its default; GetXmlData and GetData need
        /// SelectedPrintReportTemplate, the dates and the persons set before they run.
        /// </summary>
        public ObjectsPrintModel()
        {
        }

        /// <summary>
        /// Inicializace modelu dat pro zobrazeni tisku protokolu
        /// </summary>
        /// <param name="nodeIds">Seznam ID zarizeni pro ktera budeme tisknout protokol oddelene carkou</param>
        public ObjectsPrintModel(IObjectPrintService objectPrintService, string nodeIds, bool isPopup)
        {
            this.objectPrintService = objectPrintService;
            // Falls back to 0 when the person has no stored template, so no list item is
            // preselected unless some template has id 0.
            PrintTemplateId = LastSelectedPrintReportTemplateIdFromProfile();
            NodeIds = nodeIds;

            // Every later lookup uses the first id, and First throws on an empty list, so at least
            // one id is required.
            var nodeIdsList = NodeIds.ToIntList(); //ze stringu do listu

            // The object's name and whether its class id is 7 are looked up only for a single
            // selection; with several ids FirstObjectName stays null and IsFirstObjectUser false.
            if (nodeIdsList.Count() == 1)
            {
                var firstnode = objectService.GetById(nodeIdsList.First());
                FirstObjectName = firstnode.txtName;
                IsFirstObjectUser = firstnode.lintClassId.HasValue &&
                                    firstnode.lintClassId.Value == 7;
            }

            IsPopup = isPopup;

            // nejdrive vezmu data ze zkladny
            var printReportTemplateInfos = prtService.GetPrintReportTemplateList();
            // The full template list also goes to the page as JSON, alongside the select items
            // sorted by name.
            PrintReportTemplateInfoData = System.Web.Helpers.Json.Encode(printReportTemplateInfos);

            PrintTemplatesList = printReportTemplateInfos.Select(s => new SelectListItem()
            {
                Value = s.Id.ToString(),
                Text = s.Name,
                Selected = (s.Id == PrintTemplateId)
            }).OrderBy(s => s.Text);

            GenerateNewDocument = DbProperty.Transfer_Generate_New_Doc;
            DocumentFolderId = LastSelectedDocumentFolderId();
            // Only folders of the objects kind that the current person may use are offered; the
            // stored folder id marks the selected entry.
            DocumentFolderList = prtService.GetDocumentFolderListForPerson(PersonPrincipal.CurrentPersonId, DocumentsViewModel.DocumentFolders.Objects)
       .Select(s => new SelectListItem()
       {
           Value = s.id.ToString(),
           Text = s.Name,
           Selected = s.id == DocumentFolderId

       });

            // E.g. three folders give a visible list and rights; one folder gives a hidden list
            // but still rights; none leaves both false.
            IsDocumentFolderListVisible = DocumentFolderList.Count() > 1;
            HaveUserRightsForAnyDocumentFolder = DocumentFolderList.Count() > 0;

            EnabledSequenceInfoList = prtService.GetEnabledSequenceInfoList();
            EnabledSequenceInfoJsonData = System.Web.Helpers.Json.Encode(EnabledSequenceInfoList);

            string confirmTypeIds;
            // Without the electronic forms activation only Paper is offered: the id string becomes
            // "1" instead of "1, 2, 4".
            if (ActivationHelper.IsElectronicHandoverFormsActivated)
            {
                confirmTypeIds = $"{(int)TransferConfirmType.Paper}, {(int)TransferConfirmType.Web}, {(int)TransferConfirmType.ElectronicPen}";
            }
            else
            {
                confirmTypeIds = $"{(int)TransferConfirmType.Paper}";
            }

            // The confirm type this person used last is preselected; if it is not among the
            // offered types, no item is selected.
            TransferConfirmTypeId = (int)objectPrintService.GetLastUsedConfirmType(PersonPrincipal.CurrentPersonId);
            TransferConfirmTypeList = prtService.GetTransferConfirmTypeList(confirmTypeIds).Select(s => new SelectListItem()
            {
                Value = s.id.ToString(),
                Text = s.Name,
                Selected = s.id == TransferConfirmTypeId

            });

            // Transfer date is the first object's last move time, or the current UTC time when
            // none is returned; issue date is always now in UTC.
            var dateTime = objectService.GetLastMovedDateTime(nodeIdsList.First());
            TransferDate = new CustomDateTimeModel(dateTime == null ? DateTime.UtcNow : dateTime, false, true);
            IssueDate = new CustomDateTimeModel(DateTime.UtcNow, false, true);

            // A UserNodeId of 0 is passed on as null, so the service gets no logged-in user node.
            int? loggedInUserId = PersonPrincipal.Current.UserNodeId == 0 ? (int?)null : PersonPrincipal.Current.UserNodeId;
            // aktualni zarizeni, pokud to je osobni zarizeni pak jde o to ktere mam poslano v nodeIds
            HandingOverUser = prtService.GetHandingOverPerson(PersonPrincipal.CurrentPersonId, loggedInUserId, nodeIdsList.First());
            RecipientUser = prtService.GetRecipientPerson(PersonPrincipal.CurrentPersonId, loggedInUserId, nodeIdsList.First());;
            OriginalUser = prtService.GetOriginalPerson(nodeIdsList.First());

            // Organizations come from the first object only; their Location strings feed the
            // address elements for outer transfers.
            HandingOverOrganization = prtService.GetHandingOverOrganization(nodeIdsList.First());
            RecipientOrganization = prtService.GetRecipientOrganization(nodeIdsList.First());
        }

        /// <summary>
        /// Leaves DocumentNumber unchanged when no new document is requested or the selected
        /// template has SequenceId 0; otherwise takes that sequence's next value.
        /// SelectedPrintReportTemplate must be set first.
        /// </summary>
        internal void GenerateDocumentNumber(IObjectPrintService prtService)
        {
            if (!GenerateNewDocument)
                return;

            var routeId = SelectedPrintReportTemplate.SequenceId;
            if (routeId == 0)
                return;

            DocumentNumber = prtService.GetNextSequenceValue(routeId);
        }

        /// <summary>
        /// Stores SelectedPrintReportTemplate.Id so LastSelectedPrintReportTemplateIdFromProfile
        /// can preselect the same template next time.
        /// </summary>
        public void SaveLastSelectedPrintReportTemplateIdToProfile()
        {
            ProfileValue.InsertOrUpdate(PersonPrincipal.CurrentPersonId, profileLastSelectedPrintTemplate, null, SelectedPrintReportTemplate.Id, false);
        }

        public int LastSelectedPrintReportTemplateIdFromProfile()
        {
            // A missing profile value yields 0.
            return ProfileValue.Get(PersonPrincipal.CurrentPersonId, profileLastSelectedPrintTemplate, false)?.IntValue ?? 0;
        }

        /// <summary>
        /// Pairs with LastSelectedDocumentFolderId, which returns 0 when nothing was stored.
        /// </summary>
        public void SaveLastSelectedDocumentFolderId()
        {
            ProfileValue.InsertOrUpdate(PersonPrincipal.CurrentPersonId, profileLastSelectedDocumentFolderId, null, DocumentFolderId, false);
        }

        public int LastSelectedDocumentFolderId()
        {
            return ProfileValue.Get(PersonPrincipal.CurrentPersonId, profileLastSelectedDocumentFolderId, false)?.IntValue ?? 0;
        }

        /// <summary>
        /// Builds root/report with number, transfer date, issue date, the current person's name and
        /// optional text. It then adds the device subtree of the selected objects, followed by
        /// originator and receiver sections. For outer transfers both sections list the
        /// organizations' address lines; otherwise each holds a person subtree plus a place.
        /// </summary>
        private void CreateXmlForTransferTemplate(XmlDocument doc, PrintReportTemplateInfo.PrintTemplateType type)
        {
            var root = doc.CreateElement("root");
            doc.AppendChild(root);

            var report = doc.CreateElement("report");
            root.AppendChild(report);

            var number = doc.CreateElement("number");
            number.InnerText = DocumentNumber;
            report.AppendChild(number);

            var transferDate = doc.CreateElement("transferdate");
            transferDate.InnerText = TransferDate.Date;
            report.AppendChild(transferDate);

            var date = doc.CreateElement("date");
            date.InnerText = IssueDate.Date;
            report.AppendChild(date);

            var user = doc.CreateElement("user");
            user.InnerText = PersonPrincipal.CurrentPerson.sPerson;
            report.AppendChild(user);

            // Text that is only whitespace is left out rather than written as an empty element.
            if (Text != null && Text.Trim().Length > 0)
            {
                var text = doc.CreateElement("text");
                text.InnerText = Text;
                report.AppendChild(text);
            }

            // The template's flags are OR-ed into one mask; e.g. flags 1, 16 and 32 give 49.
            int flags = 0;
            foreach (PrintReportTemplateInfo.Flag val in SelectedPrintReportTemplate.FlagList)
            {
                int x = (int)val;
                flags = flags | x;
            }

            string nodeIds = String.Join(",", NodeIds);
            XmlNode node = prtService.GetXmlNodeTreeData(nodeIds, flags, PrintReportTemplateInfo.PrintTemplateRootNodeType.Device).SelectSingleNode("device");
            XmlNode importNode = doc.ImportNode(node, true);
            report.AppendChild(importNode);

            // Bit 16 is cleared only after the device subtree has used the full mask, so person
            // subtrees get 33 where the device got 49.
            flags = flags & (~16);

            var originator = doc.CreateElement("originator");
            report.AppendChild(originator);

            // Originator tests the type argument while receiver tests the template's own type;
            // GetXmlData passes the template's type, so both agree there.
            if (type == PrintReportTemplateInfo.PrintTemplateType.TransferOuter)
            {
                CreateXmlAddress(doc, originator, HandingOverOrganization.Location);
            }
            else
            {
                CreateXmlPerson(doc, originator, HandingOverUser, flags);
            }

            var receiver = doc.CreateElement("receiver");
            report.AppendChild(receiver);

            if (SelectedPrintReportTemplate.Type == PrintReportTemplateInfo.PrintTemplateType.TransferOuter)
            {
                CreateXmlAddress(doc, receiver, RecipientOrganization.Location);
            }
            else
            {
                CreateXmlPerson(doc, receiver, RecipientUser, flags);
            }
        }

        /// <summary>
        /// A person with a database object id above 0 is taken from the node tree; otherwise the
        /// element is built from name, personal number and location. Either way the resulting
        /// "node" element is imported into doc.
        /// </summary>
        private void CreateXmlPerson(XmlDocument doc, XmlElement parentEl, PrintTemplateTransferObject obj, int flags)
        {
            XmlDocument nodeDoc = null;
            if (obj.ObjectId > 0)
                nodeDoc = prtService.GetXmlNodeTreeData(obj.ObjectId.ToString(), flags, PrintReportTemplateInfo.PrintTemplateRootNodeType.None);
            else
                nodeDoc = prtService.GetXmlNonDbUserData(obj.Name, obj.PersonalNumber, obj.Location);

            var personNode = nodeDoc.SelectSingleNode("node");
            var node = doc.ImportNode(personNode, true);
            parentEl.AppendChild(node);

            var place = doc.CreateElement("place");
            // The place is chosen by the parent element's name from HandingOverUser or
            // RecipientUser, not from obj.
            place.InnerText = parentEl.Name == "originator" ? HandingOverUser.Location : RecipientUser.Location;
            parentEl.AppendChild(place);
        }

        /// <summary>
        /// Each ';'-separated part becomes an address element, so "A;B" yields two. Null adds
        /// nothing, while an empty string adds one empty address.
        /// </summary>
        private void CreateXmlAddress(XmlDocument doc, XmlElement parentEl, string location)
        {
            if (location == null)
                return;

            var addresses = location.Split(';');

            foreach (var address in addresses)
            {
                var addressEl = doc.CreateElement("address");
                addressEl.InnerText = address;
                parentEl.AppendChild(addressEl);
            }
        }

        /// <summary>
        /// General templates get the "report" element of the report-rooted tree as the document
        /// element itself, with no wrapper.
        /// </summary>
        private void CreateXmlForGeneralTemplate(XmlDocument doc)
        {
            var rootNodeName = "report";
            int flags = 0;

            foreach (PrintReportTemplateInfo.Flag val in SelectedPrintReportTemplate.FlagList)
            {
                int x = (int)val;
                flags = flags | x;
            }

            string nodeIds = String.Join(",", NodeIds);

            var node = prtService.GetXmlNodeTreeData(nodeIds, flags, PrintReportTemplateInfo.PrintTemplateRootNodeType.Report).SelectSingleNode(rootNodeName);

            var importNode = doc.ImportNode(node, true);
            doc.AppendChild(importNode);
        }

        public XmlDocument GetXmlData()
        {
            var doc = new XmlDocument();
            // On a new document DocumentElement is null, so InsertBefore appends the declaration
            // as the first child, ahead of the template content.
            var declaration = doc.CreateXmlDeclaration("1.0", "UTF-16", null);
            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(declaration, root);

            // Only Null and the three transfer types are supported; any other type throws.
            switch (SelectedPrintReportTemplate.Type)
            {
                case PrintReportTemplateInfo.PrintTemplateType.Null:
                    CreateXmlForGeneralTemplate(doc);
                    break;

                case PrintReportTemplateInfo.PrintTemplateType.TransferInner:
                case PrintReportTemplateInfo.PrintTemplateType.TransferInnerSummary:
                case PrintReportTemplateInfo.PrintTemplateType.TransferOuter:
                    CreateXmlForTransferTemplate(doc, SelectedPrintReportTemplate.Type);
                    break;

                default:
                    throw new Exception(String.Format("Unknown print report template type {0}", SelectedPrintReportTemplate.Type));
            }

            return doc;
        }

        /// <summary>
        /// Flat key map of the header values, with dotted keys for receiver and originator fields.
        /// TransferDate, IssueDate, RecipientUser and HandingOverUser must be non-null or this
        /// throws.
        /// </summary>
        public Dictionary<string, string> GetData()
        {
            return new Dictionary<string, string>()
            {
                { "DocumentNumber", DocumentNumber },
                { "TransferDate", TransferDate.Date },
                { "IssueDate", IssueDate.Date },
                { "Text", Text },
                { "CreatedByPerson", PersonPrincipal.CurrentPerson.sPerson },
                { "Receiver.Name", RecipientUser.Name },
                { "Receiver.PersonalNumber", RecipientUser.PersonalNumber},
                { "Receiver.Location", RecipientUser.Location },
                { "Originator.Name", HandingOverUser.Name },
                { "Originator.PersonalNumber", HandingOverUser.PersonalNumber},
                { "Originator.Location", HandingOverUser.Location },
            };
        }
    }
}

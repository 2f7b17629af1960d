using Mimerex.API.Common.Contract;
using Mimerex.API.Common.Repository;
using Mimerex.API.AM.Repository;
using Mimerex.API.Exceptions;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using SelectPdf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Xsl;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class ObjectPrintService : IObjectPrintService
    {
        public IDocumentService documentService = new Common.Implementation.DocumentService();

        public IAMDocumentRepository documentAmRepository = new AMDocumentRepository();

        private readonly IDocumentRepository documentRepository;

        private readonly IObjectPropertyRepository propertyRepository;

        private readonly IObjectPrintRepository objectPrintRepository;

        public ObjectPrintService(IDocumentRepository documentRepository, IObjectPropertyRepository propertyRepository, IObjectPrintRepository objectPrintRepository)
        {
            this.documentRepository = documentRepository;
            this.propertyRepository = propertyRepository;
            this.objectPrintRepository = objectPrintRepository;
        }

        public (string, PrintPreviewXmlInfo) AssemblePrintReport(ObjectsPrintModel printModel)
        {
            var templateDocs = documentService.GetDocumentsByColumnName("PrintReportTemplateId", printModel.SelectedPrintReportTemplate.Id).ToList();
            string printReport;
            PrintPreviewXmlInfo xmlInfo;
            if (!templateDocs.Any(x => x.sDocument.ToLower().EndsWith(".rep")))
            {
                (printReport, xmlInfo) = FillHtmTemplate(printModel, templateDocs);
            }
            else
            {
                (printReport, xmlInfo) = FillRepTemplate(printModel, templateDocs);
            }
            bool showSignatureButton = printModel.TransferConfirmTypeId == 4
                                       && (printModel.SelectedPrintReportTemplate.Type ==
                                           PrintReportTemplateInfo.PrintTemplateType.TransferInner
                                           || printModel.SelectedPrintReportTemplate.Type ==
                                           PrintReportTemplateInfo.PrintTemplateType.TransferInnerSummary)
                                      && ActivationHelper.IsElectronicHandoverFormsActivated;
            var signatureButton = "<button type='button' class='print-signature__signature print-signature__signature__button' style=''>" + Localization.Sign + "</button>";
            var signatureLine = ".........................................";
            printReport = printReport.Replace("@Model.Originator.Signature", showSignatureButton ? signatureButton : signatureLine);
            printReport = printReport.Replace("@Model.Receiver.Signature", showSignatureButton ? signatureButton : signatureLine);
            return (printReport, xmlInfo);
        }

        private (string, PrintPreviewXmlInfo) FillHtmTemplate(ObjectsPrintModel printModel, List<tDocument> templateDocs)
        {
            var xmlInfo = new PrintPreviewXmlInfo
            {
                DocumentNumber = printModel.DocumentNumber,
                Text = printModel.Text,
                IssuedDate = printModel.IssueDate!.Value!.Value
            };
            var template = templateDocs.FirstOrDefault(d => d.sDocument.ToLower().EndsWith(".htm") || d.sDocument.ToLower().EndsWith(".html"));
            if (template == null)
            {
                return (string.Empty, xmlInfo);
            }

            var image = templateDocs.FirstOrDefault(d => d.sDocument.ToLower() == "logo.png" && d.sDocumentContentType.ToLower().StartsWith("image"));
            string logoHtml = string.Empty;
            if (image != null)
            {
                logoHtml = "<image src=\"data:" + image.sDocumentContentType + ";base64," +
                      Convert.ToBase64String(image.oDocument)
                      + "\" alt=\"Company Logo\" />";
            }

            var handler = new HtmlTemplate(objectPrintRepository, template.oDocument, logoHtml);
            return (handler.GetHtml(printModel), xmlInfo);
        }

        private (string, PrintPreviewXmlInfo) FillRepTemplate(ObjectsPrintModel printModel, List<tDocument> templateDocs)
        {
            var web = templateDocs.FirstOrDefault(x => x.sDocument.ToLower() == "web.html");
            var htmlContent = web != null ? Encoding.Default.GetString(web.oDocument) : API.Common.DbProperty.AssetManagement_PrintTemplateHtml;
            var xmlInfo = new PrintPreviewXmlInfo();
            foreach (Match match in Regex.Matches(htmlContent, @"(\[\$.+?\$\])"))
            {
                var tag = match.Groups[0].Value;
                if (tag.ToLower() == "[$printtemplatename$]")
                {
                    htmlContent = htmlContent.Replace(tag, printModel.SelectedPrintReportTemplate.Name);
                    continue;
                }
                string templateVariableName = tag.Substring(2, tag.Length - 4);
                tDocument document;
                if (tag.Contains('.'))
                {
                    document = templateDocs.FirstOrDefault(x => x.sDocument.ToLower() == templateVariableName.ToLower());
                }
                else
                {
                    document = templateDocs.FirstOrDefault(x => x.sDocument.ToLower().EndsWith(templateVariableName.ToLower()));
                }
                if (document == null)
                {
                    continue;
                }
                if (document.sDocument.ToLower().EndsWith("xsl"))
                {
                    var (str, pXMLInfo) = FillXslTemplate(printModel, document);
                    xmlInfo = pXMLInfo;
                    htmlContent = htmlContent.Replace(tag, str);
                }
                else if (document.sDocumentContentType.ToLower().StartsWith("image"))
                {
                    htmlContent = htmlContent.Replace(tag, "data:" + document.sDocumentContentType + ";base64," + Convert.ToBase64String(document.oDocument));
                }
                else
                {
                    htmlContent = htmlContent.Replace(tag, Encoding.Default.GetString(document.oDocument));
                }
            }

            return (htmlContent, xmlInfo);
        }

        private (string, PrintPreviewXmlInfo) FillXslTemplate(ObjectsPrintModel printModel, tDocument xslTemplate)
        {
            var xmlData = printModel.GetXmlData().OuterXml;
            var xsl = Encoding.Unicode.GetString(xslTemplate.oDocument);
            var bom = Encoding.Unicode.GetString(Encoding.Unicode.GetPreamble());
            if (xsl.StartsWith(bom))
            {
                xsl = xsl.Remove(0, bom.Length);
            }
            var xDoc = XDocument.Parse(xmlData);
            var pXmlInfo = new PrintPreviewXmlInfo();
            XElement element = null;
            element = xDoc.Descendants().Where(x => x.Name.LocalName.ToLower() == "number").FirstOrDefault();
            if (element != null)
            {
                pXmlInfo.DocumentNumber = element.Value;
            }
            element = xDoc.Descendants().Where(x => x.Name.LocalName.ToLower() == "text").FirstOrDefault();
            if (element != null)
            {
                pXmlInfo.Text = element.Value;
            }
            pXmlInfo.IssuedDate = printModel.IssueDate!.Value!.Value;
            var sb = new StringBuilder();
            using (var xslStringReader = new StringReader(xsl))
            using (var xslXmlReader = XmlReader.Create(xslStringReader))
            {
                var compiledXsl = new XslCompiledTransform();
                var xsltSettings = new XsltSettings
                {
                    EnableScript = false,
                    EnableDocumentFunction = false,
                };
                compiledXsl.Load(xslXmlReader, xsltSettings, null);

                using (var xmlReader = xDoc.CreateReader())
                {
                    var xmlResult = new XmlWriterSettings
                    {
                        ConformanceLevel = ConformanceLevel.Fragment
                    };
                    using (var xmlWriter = XmlWriter.Create(sb, xmlResult))
                    {
                        compiledXsl.Transform(xmlReader, xmlWriter);
                    }
                }
            }
            return (sb.ToString(), pXmlInfo);
        }

        public MemoryStream HtmlToPdfConverter(GeneratePdfModel model)
        {
            GlobalProperties.LicenseKey = "SELECTPDF_LICENSE_KEY_PLACEHOLDER";

            HtmlToPdf converter = new HtmlToPdf();
            bool showPageNumber = false;
            (converter, showPageNumber) = SetUpConverter(converter, showPageNumber);
            // add page numbers

            if (showPageNumber)
            {
                PdfTextSection text = new PdfTextSection(0, 10, "{page_number} / {total_pages}", new System.Drawing.Font("Arial", 8));
                text.HorizontalAlign = PdfTextHorizontalAlign.Right;
                converter.Footer.Add(text);
                converter.Options.DisplayFooter = true;
                converter.Options.MarginBottom -= MilimetersToPoints(10);
            }

            // create a new pdf document converting an html string
            PdfDocument newDoc = new PdfDocument();
            PdfDocument doc = converter.ConvertHtmlString(model.Html);
            newDoc.Append(doc);

            byte[] pdfBytes = newDoc.Save();
            newDoc.Close();

            doc.Close();

            // write pdf to memory stream
            var result = new MemoryStream();
            result.Write(pdfBytes, 0, pdfBytes.Length);
            result.Close();

            if (model.GenerateNewDocument)
            {
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    scope.BeginTransaction();
                    var doc2 = new API.Common.Model.Database.tblDocument
                    {
                        Name = string.IsNullOrEmpty(model.DocumentNumber) ? Localization.TransferProtocol : null,
                        IdNumber = model.DocumentNumber,
                        lintDocumentKindId = 2, // Print report
                        txtMemo = model.Text,
                        IssuedDate = model.IssuedDate,
                        CreatedDate = DateTime.UtcNow,
                        lintSrcNodeId = model.SourceObjectId == 0 ? null : model.SourceObjectId,
                        lintDestNodeId = model.DestinationObjectId == 0 ? null : model.DestinationObjectId,
                        liCreatedPersonId = model.CreatorId,
                        TransferConfirmTypeId = model.TransferConfirmType,
                        DocumentFolderId = model.DocumentFolderId,
                        SummaryProtocol = model.PrintTemplateType == PrintReportTemplateInfo.PrintTemplateType.TransferInnerSummary,
                    };

                    if (model.PrintTemplateType == PrintReportTemplateInfo.PrintTemplateType.TransferInnerSummary ||
                        model.PrintTemplateType == PrintReportTemplateInfo.PrintTemplateType.TransferInner)
                    {
                        bool sourceOrganizationIsResponsibleForDestinationNode = false;
                        bool destinationOrganizationIsResponsibleForSourceNode = false;
                        bool sourceOrganizationIsInAdministratorRoleForDestinationNode = false;
                        bool destinationOrganizationIsInAdministratorRoleForSourceNode = false;
                        var sourceNodeId = doc2.lintSrcNodeId ?? 0;
                        var destinationNodeId = doc2.lintDestNodeId ?? 0;
                        (sourceOrganizationIsResponsibleForDestinationNode,
                                destinationOrganizationIsResponsibleForSourceNode,
                                sourceOrganizationIsInAdministratorRoleForDestinationNode,
                                destinationOrganizationIsInAdministratorRoleForSourceNode) =
                            objectPrintRepository.GetAssetsRelationships(sourceNodeId,
                                destinationNodeId, model.ObjectIds);
                        doc2.GiverFlags = 0;
                        doc2.ReceiverFlags = 0;
                        if (sourceOrganizationIsInAdministratorRoleForDestinationNode)
                        {
                            doc2.GiverFlags = doc2.GiverFlags + 1;
                        }

                        if (destinationOrganizationIsInAdministratorRoleForSourceNode)
                        {
                            doc2.GiverFlags = doc2.GiverFlags + 2;
                        }

                        doc2.GiverFlags = doc2.GiverFlags > 0 ? doc2.GiverFlags : null;

                        if (sourceOrganizationIsResponsibleForDestinationNode)
                        {
                            doc2.ReceiverFlags = doc2.ReceiverFlags + 1;
                        }

                        if (destinationOrganizationIsResponsibleForSourceNode)
                        {
                            doc2.ReceiverFlags = doc2.ReceiverFlags + 2;
                        }

                        doc2.ReceiverFlags = doc2.ReceiverFlags > 0 ? doc2.ReceiverFlags : null;
                    }

                    if (model.Invalidated)
                    {
                        doc2.dteRemoved = DateTime.UtcNow;
                        doc2.liRemovedPersonId = model.CreatorId;
                    }
                    else if (model.TransferConfirmType == 4)
                    {
                        if (model.PrintTemplateType == PrintReportTemplateInfo.PrintTemplateType.TransferInner ||
                            model.PrintTemplateType == PrintReportTemplateInfo.PrintTemplateType.TransferInnerSummary)
                        {
                            if (ActivationHelper.IsElectronicHandoverFormsActivated)
                            {
                                doc2.SignDate = DateTime.UtcNow;
                            }
                        }
                    }

                    model.GeneratedDocumentId = documentAmRepository.Insert(doc2);
                    var pdfDocument = new API.Common.Model.Database.tDocument();
                    pdfDocument.sDocument = model.DocumentNumber + ".pdf";
                    pdfDocument.oDocument = pdfBytes;
                    pdfDocument.sDocumentContentType = "application/pdf";
                    pdfDocument.AMDocumentId = model.GeneratedDocumentId;
                    documentRepository.Insert(pdfDocument);
                    var objectIds = new List<int>();
                    if (model.ObjectIds != null)
                    {
                        objectIds = model.ObjectIds.Split(',').Select(int.Parse).ToList();
                    }

                    // Include persons and hierarchical descendants (for generating transfer protocol of persons)
                    if (objectIds.Any())
                    {
                        if (model.PrintTemplateType ==
                            PrintReportTemplateInfo.PrintTemplateType.TransferInnerSummary ||
                            model.PrintTemplateType == PrintReportTemplateInfo.PrintTemplateType.TransferInner)
                        {
                            int objectId = objectIds.First();
                            var entrustedIds = objectPrintRepository.GetEntrustedIds(objectId);
                            objectIds = objectIds.Union(entrustedIds).ToList();
                            var reponsibleIds = objectPrintRepository.GetReponsibleIds(objectId);
                            objectIds = objectIds.Union(reponsibleIds).ToList();
                        }
                    }

                    // Include source and destination nodes
                    int id = doc2.lintSrcNodeId ?? 0;
                    if (id > 0 && !objectIds.Contains(id))
                    {
                        objectIds.Add(id);
                    }
                    id = doc2.lintDestNodeId ?? 0;
                    if (id > 0 && !objectIds.Contains(id))
                    {
                        objectIds.Add(id);
                    }

                    documentAmRepository.LinkObjects(model.GeneratedDocumentId, objectIds);
                    scope.CommitTransaction();
                }
            }

            return result;
        }

        private (HtmlToPdf, bool) SetUpConverter(HtmlToPdf converter, bool showPageNumbers)
        {
            var pageSettings = new PrintPageSettings();

            converter.Options.PdfPageSize = PdfPageSize.A4;
            converter.Options.PdfPageOrientation = pageSettings.PageOrientation == PrintPageSettings.Orientation.Portrait ? PdfPageOrientation.Portrait : PdfPageOrientation.Landscape;
            converter.Options.MarginLeft = MilimetersToPoints(pageSettings.MarginLeft);
            converter.Options.MarginRight = MilimetersToPoints(pageSettings.MarginRight);
            converter.Options.MarginTop = MilimetersToPoints(pageSettings.MarginTop);
            converter.Options.MarginBottom = MilimetersToPoints(pageSettings.MarginBottom);
            converter.Options.WebPageWidth = 730;
            showPageNumbers = pageSettings.ShowPageNumbers;
            return (converter, showPageNumbers);
        }

        private int MilimetersToPoints(int mm)
        {
            return (int)((double)mm * 72 / 25.4);
        }

        public string GetNextSequenceValue(int sequenceId)
        {
            return propertyRepository.GetNextSeqValue(sequenceId);
        }

        public ObjectsPrintModel.TransferConfirmType GetLastUsedConfirmType(int personId)
        {
            if (personId <= 0)
            {
                throw new ArgumentOutOfRangeException("Parameter personId must be greater than 0");
            }

            int tcType = objectPrintRepository.GetLastUsedConfirmType(personId);

            if ((tcType > 1 && ActivationHelper.IsElectronicHandoverFormsActivated) || tcType == 1)
            {
                return (ObjectsPrintModel.TransferConfirmType) tcType;
            }
            
            if (!ActivationHelper.IsElectronicHandoverFormsActivated)
            {
                return ObjectsPrintModel.TransferConfirmType.Paper;
            }

            return ObjectsPrintModel.TransferConfirmType.Web;
        }

        private class HtmlTemplate
        {
            private const string PropertyPrefix = "p";
            private readonly IObjectPrintRepository objectPrintRepository;

            private static readonly Regex XmlStartRegex = new Regex(@"^<\?xml\s.*encoding=""(?<encoding>[^""]+)""", RegexOptions.Singleline);
            private static readonly Regex MetaRegex = new Regex(@"<meta.+charset=[""']{0,1}(?<encoding>[^""']+)[""']{0,1}.*>", RegexOptions.IgnoreCase);
            private static readonly Regex WhiteSpaceRegex = new Regex(@"\s+");

            private readonly Regex ModelRegex = new Regex(@"@(?<object>Model)(\.(?<property>\w+(\.\w+)*)){0,1}(\[(?<attribute>[^\]]+)\]){0,1}");
            private readonly Regex NodeRegex = new Regex(@"@(?<object>Node)(\.(?<property>\w+)|\[(?<attribute>[^\]]+)\])");
            private readonly Regex ResponsibleForNodeRegex = new Regex(@"@(?<object>ResponsibleForNode)(\.(?<property>\w+)|\[(?<attribute>[^\]]+)\])");
            private readonly Regex FullRegex = new Regex(@"@(?<object>Model|Node|ResponsibleForNode)(\.(?<property>\w+(\.\w+)*)){0,1}(\[(?<attribute>[^\]]+)\]){0,1}");
            private readonly Regex IdListRegex = new Regex(@"^\d+(,\d+)*$");
            private readonly Regex TypeRegex = new Regex(@"@Model\.PrintTemplateType\s*=\s*(\w+)");
            private readonly string Html;
            private readonly string LogoHtml;
            private readonly Segment RootSegment;

            public HtmlTemplate(IObjectPrintRepository objectPrintRepository, byte[] data, string logoHtml)
            {
                this.objectPrintRepository = objectPrintRepository;
                string html = GetEncodedHtml(data);
                Html = TypeRegex.Replace(html, String.Empty);
                LogoHtml = logoHtml;
                RootSegment = new Segment(Html);
                this.ParseRow(RootSegment);
            }

            private static bool IsUtf8WithBOM(byte[] data)
            {
                if (data == null)
                {
                    return false;
                }
                var bs = Encoding.UTF8.GetPreamble();
                var actual = data.Take(bs.Length);
                return bs.SequenceEqual(actual);
            }

            private static string GetEncodedHtml(byte[] data)
            {
                if (IsUtf8WithBOM(data))
                {
                    return Encoding.UTF8.GetString(data);
                }
                string html = Encoding.Default.GetString(data);
                var match = XmlStartRegex.Match(html);
                if (!match.Success)
                {
                    match = MetaRegex.Match(html);
                }
                if (match.Success)
                {
                    return Encoding.GetEncoding(match.Groups["encoding"].Value).GetString(data);
                }
                return html;
            }

            public string GetHtml(ObjectsPrintModel printModel)
            {
                if (string.IsNullOrEmpty(printModel.NodeIds) || !IdListRegex.IsMatch(printModel.NodeIds))
                {
                    throw new System.ArgumentException("Invalid NodeId list", nameof(printModel.NodeIds));
                }
                var modelData = printModel.GetData();
                modelData["CompanyLogo"] = LogoHtml;

                int receiverId = printModel.RecipientUser?.ObjectId ?? 0;
                if (receiverId != 0)
                {
                    foreach (var pair in GetUserData(receiverId))
                    {
                        modelData["Receiver[" + pair.Key + "]"] = string.Format("{0}", pair.Value);
                    }
                }

                int originatorId = printModel.HandingOverUser?.ObjectId ?? 0;
                if (originatorId != 0)
                {
                    foreach (var pair in GetUserData(originatorId))
                    {
                        modelData["Originator[" + pair.Key + "]"] = string.Format("{0}", pair.Value);
                    }
                }
                var nodeIds = printModel.NodeIds.ToIntList(',');
                int nodeId = nodeIds[0];

                IEnumerable<int> allNodesIds = new List<int>();
                IEnumerable<int> responsibleNodesIds = new List<int>();
                switch (printModel.SelectedPrintReportTemplate.Type)
                {
                    case PrintReportTemplateInfo.PrintTemplateType.TransferInner:
                        allNodesIds = objectPrintRepository.GetSubNodeIds(nodeIds);
                        responsibleNodesIds = objectPrintRepository.GetReponsibleIds(receiverId);
                        break;
                    case PrintReportTemplateInfo.PrintTemplateType.TransferInnerSummary:
                        allNodesIds = objectPrintRepository.GetEntrustedIds(nodeId);
                        responsibleNodesIds = objectPrintRepository.GetReponsibleIds(receiverId);
                        break;
                    default:
                        allNodesIds = objectPrintRepository.GetSubNodeIds(nodeIds);
                        break;
                }
                FillNodeData(modelData, allNodesIds, NodeRegex);
                FillNodeData(modelData, responsibleNodesIds, ResponsibleForNodeRegex);

                RootSegment.FillData(ModelRegex, modelData);
                var sb = new StringBuilder();
                RootSegment.AppendTo(sb);
                return sb.ToString();
            }

            private void FillNodeData(Dictionary<string, string> modelData, IEnumerable<int> objectsIds, Regex regex)
            {
                var rows = new List<Segment>();
                RootSegment.FindObjectRows(rows, regex);
                if (rows.Count == 0 || objectsIds == null || !objectsIds.Any())
                {
                    return;
                }
                
                foreach (var objectValues in objectPrintRepository.GetObjectRows(objectsIds, PropertyPrefix))
                {
                    foreach (var segment in rows)
                    {
                        segment.FillData(FullRegex, modelData, objectValues);
                    }
                }
            }

            private IDictionary<string, object> GetUserData(int userId)
            {
                return objectPrintRepository.GetUserRow(userId, PropertyPrefix);
            }

            private void ParseTable(Segment parent)
            {
                int position = parent.StartIndex;
                int textStart = parent.StartIndex;
                int tableEnd = SearchTag("table", position, true);
                do
                {
                    position = SearchTag("tr", position, false);
                    if (position < tableEnd)
                    {
                        if (position > textStart)
                        {
                            var textSegment = new Segment(parent);
                            textSegment.StartIndex = textStart;
                            textSegment.EndIndex = position - 1;
                        }
                        var row = new Segment(parent) { StartIndex = position, Type = SegmentType.Row };
                        ParseRow(row);
                        textStart = row.EndIndex + 1;
                        position = textStart;
                        tableEnd = SearchTag("table", position, true);
                    }
                } while (position < tableEnd);
                if (tableEnd > textStart)
                {
                    var lastSegment = new Segment(parent);
                    lastSegment.StartIndex = textStart;
                    lastSegment.EndIndex = tableEnd;
                }
                parent.EndIndex = tableEnd;
            }

            private void ParseRow(Segment parent)
            {
                int textStart = parent.StartIndex;
                int position = parent.StartIndex;
                int rowEnd = SearchTag("tr", position, true);
                do
                {
                    position = SearchTag("table", position, false);
                    if (position < rowEnd)
                    {
                        if (position > textStart)
                        {
                            var textSegment = new Segment(parent);
                            textSegment.StartIndex = textStart;
                            textSegment.EndIndex = position - 1;
                        }
                        var table = new Segment(parent) { StartIndex = position, Type = SegmentType.Table };
                        ParseTable(table);
                        textStart = table.EndIndex + 1;
                        position = textStart;
                        rowEnd = SearchTag("tr", position, true);
                    }
                } while (position < rowEnd);
                if (rowEnd > textStart)
                {
                    var lastSegment = new Segment(parent);
                    lastSegment.StartIndex = textStart;
                    lastSegment.EndIndex = rowEnd;
                }
                parent.EndIndex = rowEnd;
            }

            private int SearchTag(string tag, int startIndex, bool endTag = false)
            {
                if (startIndex >= Html.Length)
                {
                    return Html.Length;
                }
                int index = Html.IndexOf(endTag ? "</" + tag : "<" + tag, startIndex, StringComparison.OrdinalIgnoreCase);
                if (endTag && index >= 0)
                {
                    index = Html.IndexOf(">", index + 1);
                }
                if (index >= 0)
                {
                    return index;
                }
                return Html.Length;
            }

            private static string TrimAttribute(string s)
            {
                if (string.IsNullOrEmpty(s))
                {
                    return s;
                }
                s = s.Trim();
                return WhiteSpaceRegex.Replace(s, " ");
            }

            private enum SegmentType
            {
                None,
                Table,
                Row
            }

            private class Segment
            {
                private string Html;
                private StringBuilder Result;

                public List<Segment> Segments { get; } = new List<Segment>();

                public Segment(string html)
                {
                    Html = html;
                }

                public Segment(Segment parent)
                {
                    Parent = parent;
                    this.Html = parent.Html;
                    parent.Segments.Add(this);
                }

                public Segment Parent { get; private set; }

                public string Text
                {
                    get
                    {
                        return GetRange(Html, StartIndex, EndIndex);
                    }
                }

                public SegmentType Type { get; set; }

                public int StartIndex { get; set; }

                public int EndIndex { get; set; }

                public bool Hide { get; private set; }

                public bool IsObjectRow { get; private set; }

                public void AppendTo(StringBuilder builder)
                {
                    if (Hide)
                    {
                        builder.Append(@"<div>-</div>");
                        return;
                    }
                    if (Result != null)
                    {
                        builder.Append(Result);
                        return;
                    }
                    if (Segments.Count > 0)
                    {
                        foreach (var segment in Segments)
                        {
                            segment.AppendTo(builder);
                        }
                    }
                    else
                    {
                        builder.Append(Text);
                    }
                }

                public void FillData(Regex regex, Dictionary<string, string> modelData, IDictionary<string, object> objectValues = null)
                {
                    if (objectValues == null)
                    {
                        if (IsObjectRow)
                        {
                            // Row with object data will be processed separatelly
                            return;
                        }
                        if (HasObjectRows())
                        {
                            // Fill concerned segments separatelly
                            foreach (var segment in Segments)
                            {
                                segment.FillData(regex, modelData);
                            }
                            return;
                        }
                    }

                    bool replaced = false;
                    string result = regex.Replace(Text, match =>
                    {
                        replaced = true;
                        string value = string.Empty;
                        string objectName = match.Groups["object"].Value;
                        bool encode = true;
                        if (objectName == "Model")
                        {
                            Group property = match.Groups["property"];
                            var attribute = match.Groups["attribute"];
                            if (attribute.Success)
                            {
                                string key = property.Value + "[" + PropertyPrefix + attribute.Value + "]";
                                modelData.TryGetValue(key, out value);
                            }
                            else if (property.Success)
                            {
                                modelData.TryGetValue(property.Value, out value);
                                encode = property.Value != "CompanyLogo";
                            }
                        }
                        else if (objectValues != null)
                        {
                            var property = match.Groups["property"];
                            var attribute = match.Groups["attribute"];
                            if (property.Success)
                            {
                                if (Parent != null)
                                {
                                    Parent.Hide = false;
                                }
                                objectValues.TryGetValue(property.Value, out object v);
                                value = v as string ?? string.Empty;
                            }
                            else if (attribute.Success)
                            {
                                if (Parent != null)
                                {
                                    Parent.Hide = false;
                                }
                                objectValues.TryGetValue(PropertyPrefix + TrimAttribute(attribute.Value), out object a);
                                value = a as string ?? string.Empty;
                            }
                        }
                        if (!encode)
                        {
                            return value;
                        }
                        return HttpUtility.HtmlEncode(value);
                    });
                    if (replaced)
                    {
                        Result ??= new StringBuilder();
                        Result.Append(result);
                    }
                }

                public void FindObjectRows(List<Segment> rows, Regex regex)
                {
                    if (Type == SegmentType.Row)
                    {
                        // Table row
                        bool ok = false;
                        foreach (var segment in Segments)
                        {
                            if (segment.Type == SegmentType.None && regex.IsMatch(segment.Text))
                            {
                                ok = true;
                                break;
                            }
                        }
                        if (!ok && Segments.Count == 0 && regex.IsMatch(this.Text))
                        {
                            ok = true;
                        }
                        if (ok)
                        {
                            IsObjectRow = true;
                            rows.Add(this);
                            if (Parent != null)
                            {
                                // Hide all node templates becase there is no row for each node
                                Parent.Hide = true;
                            }
                            return;
                        }
                    }
                    foreach (var segment in Segments)
                    {
                        segment.FindObjectRows(rows, regex);
                    }
                }

                public static string GetRange(string text, int start, int end)
                {
                    if (start >= text.Length || end <= start)
                    {
                        return string.Empty;
                    }
                    return text.Substring(start, Math.Min(end, text.Length - 1) - start + 1);
                }

                private bool HasObjectRows()
                {
                    if (IsObjectRow)
                    {
                        return true;
                    }
                    return this.Segments.Any(s => s.HasObjectRows());
                }
            }
        }
    }
}

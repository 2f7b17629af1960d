/*
 * Builds and validates the state behind the new-ticket form, all held in ViewModel. Setting the
 * requester or section refreshes derived view data. PrepareCustomColumns then rebuilds the column
 * list from the posted ColumnsJson, collects custom-column values and records format errors.
 * CheckRequiredColumns and the template fill both rely on that rebuilt list, so it must run first.
 * Filling from a template overwrites description, ticket fields, custom values, objects and
 * attachments with the template's data. The Section property caches the section record until the
 * section id changes.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using System;
using System.Linq;
using System.Web;
using Mimerex.API.Common;

using System.Collections.Generic;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket
{
    public class NewTicketModel
    {
        protected readonly ISectionService sectionService = new SectionService();
        protected readonly ISectionRepository sectionRepository = new SectionRepository();
        protected readonly ITicketTemplateService ticketTemplateService = new TicketTemplateService();
        private tHdSection section;
        public NewTicketViewModel ViewModel { get; set; }
        public CustomColumns CustomColumns { get; set; }
        public tHdSection Section
        {
            get
            {
                // The cached record is reused only while its id still matches
                // ViewModel.liHdTicketHdSectionId, so changing the id in the view model forces a
                // reload on the next read.
                if (section == null || section.iHdSectionId != ViewModel.liHdTicketHdSectionId)
                    section = tHdSection.GetWithRemoved(ViewModel.liHdTicketHdSectionId);
                return section;
            }
        }
        public void SetRequesterId(int id)
        {
            // ShowRequestedFor is recomputed only when the requester actually changes, which
            // avoids a lookup when the same id is posted again.
            if (ViewModel.liHdTicketUserPersonId != id)
            {
                ViewModel.liHdTicketUserPersonId = id;
                SetShowRequestedFor();
            }
        }
        public void SetSectionId(int id)
        {
            // The section's script is reloaded only on a real change, so setting the same id twice
            // keeps the current ViewModel.Javascript.
            if (ViewModel.liHdTicketHdSectionId != id)
            {
                ViewModel.liHdTicketHdSectionId = id;
                LoadJavascript(id);
            }
        }
        public void LoadJavascript(int id)
        {
            ViewModel.Javascript = sectionRepository.GetJavascriptForSection(id);
        }
        /// <summary>
        /// Must run before CheckRequiredColumns and FillWithTemplate, which both iterate the
        /// ViewModel.Columns this method rebuilds.
        /// </summary>
        public void PrepareCustomColumns(HttpContextBase context, ModelStateDictionary modelState)
        {
            CustomColumns = new CustomColumns(true, ViewModel.liHdTicketHdSectionId);
            // Starts empty so the Concat loop below accumulates the custom values of every column
            // that has a Custom part.
            CustomColumns.Values = new List<ColumnValue>();

            var invalidValue = context.Request.Params["custom.InvalidFormat"];
            // The posted JSON is checked by RequireOwnTypeNames before deserialization, because
            // TypeNameHandling.Objects lets embedded "$type" entries choose the concrete class.
            ViewModel.Columns = NewTicketFormColumn.PrepareCustomColumns(ViewModel.liHdTicketHdSectionId, Newtonsoft.Json.JsonConvert.DeserializeObject<IEnumerable<NewTicketFormColumn>>(RequireOwnTypeNames(ViewModel.ColumnsJson), new Newtonsoft.Json.JsonSerializerSettings() { TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Objects }), invalidValue);

            foreach (var c in ViewModel.Columns.Where(x => x.Custom != null))
                CustomColumns.Values = CustomColumns.Values.Concat(c.Custom.Values);

            // Request values under the "custom" prefix are read only after the values list is
            // complete, so every custom column can receive its posted value.
            CustomColumns.FetchValues(context, "custom", modelState);

            #region InvalidFormat
            if (!string.IsNullOrEmpty(invalidValue))
            {
                // The parameter holds alternating entries separated by ';', and only the even
                // positions are used as model-state keys. For "a;b;c_Suggest;d" the keys are "a"
                // and "c", and an unpaired last entry is ignored.
                var data = invalidValue.Split(new char[] { ';' });
                for (var i = 0; i < data.Length - 1; i += 2)
                {
                    var key = data[i];
                    // Eight is the length of "_Suggest", so the error is attached to the field
                    // without that suffix.
                    if (data[i].Contains("_Suggest"))
                        key = data[i].Substring(0, data[i].Length - 8);

                    modelState.AddModelError(key, Localization.InvalidValue);
                }
            }
            #endregion
        }
        /// <summary>
        /// Returns the JSON unchanged, or throws, after checking every "$type" property at any
        /// depth. A value passes only if it is a string starting with the first segment of
        /// NewTicketFormColumn's namespace plus a dot, and has no '[' character. For a namespace
        /// "Foo.Bar", only names starting with "Foo." are accepted. Empty input is returned as is.
        /// </summary>
        private static string RequireOwnTypeNames(string json)
        {
            if (string.IsNullOrEmpty(json))
                return json;
            var rootNamespace = typeof(NewTicketFormColumn).Namespace.Split('.')[0] + ".";
            // A bare scalar is not a JContainer, so it has no descendants to check and is passed
            // through.
            var container = Newtonsoft.Json.Linq.JToken.Parse(json) as Newtonsoft.Json.Linq.JContainer;
            if (container != null)
            {
                foreach (var property in container.Descendants().OfType<Newtonsoft.Json.Linq.JProperty>().Where(p => p.Name == "$type"))
                {
                    var typeName = property.Value.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)property.Value : null;
                    if (typeName == null || !typeName.StartsWith(rootNamespace, StringComparison.Ordinal) || typeName.IndexOf('[') >= 0)
                        throw new Newtonsoft.Json.JsonSerializationException($"Type '{typeName}' is not allowed in columns data.");
                }
            }
            return json;
        }
        /// <summary>
        /// For each required column, four request keys are tried in order and the first one that
        /// exactly matches its test is reported. An absent parameter reads as null, not
        /// string.Empty, so a field that is not posted at all is not flagged.
        /// </summary>
        public void CheckRequiredColumns(HttpContextBase context, ModelStateDictionary modelState)
        {
            foreach (var col in ViewModel.Columns.Where(x => x.Required))
            {
                string key = null;

                if (context.Request.Params[$"custom.{col.Column.sColumn}.Value"] == string.Empty)
                    key = $"custom.{col.Column.sColumn}.Value";
                else if (context.Request.Params[$"custom.{col.Column.sColumn}"] == string.Empty)
                    key = $"custom.{col.Column.sColumn}";
                else if (context.Request.Params[$"custom.{col.Column.sColumn}.Value.HasValue"] == "false")
                    key = $"custom.{col.Column.sColumn}.Value"; // VT_CHOICE je koren Value_ID, ktory je not null pre required columns, ale HasValue==false
                else if (context.Request.Params[$"{col.Column.sColumn}"] == string.Empty)
                    //Ticket objects
                    if (col.Column.sTable == "tHdTicket" && col.Column.sColumn == "Objects")
                        key = $"{col.Column.sColumn}.ObjectId";
                    else
                        key = $"{col.Column.sColumn}";


                if (key != null)
                    modelState.AddModelError(key, string.Format(Localization.FieldIsMandatory, col.Column.LocalizedTitle));
            }
        }
        public virtual void FillWithDefaultTemplate(bool keepSelectedObjects = false)
        {
            // -1 is passed when the section has no default template, and the template lookups
            // below then run with that id.
            int defaultTemplateId = Section.DefaultTicketTemplateId.HasValue ? Section.DefaultTicketTemplateId.Value : -1;
            dynamic templateColumns = ticketTemplateService.GetTicketTemplateColumns(defaultTemplateId);
            FillWithTemplate(keepSelectedObjects, defaultTemplateId, templateColumns);
        }
        protected void FillWithTemplate(bool keepSelectedObjects, int defaultTemplateId, dynamic templateColumns)
        {
            if (templateColumns.sHdTicket != null)
                ViewModel.sHdTicket = templateColumns.sHdTicket;
            // The description is replaced when the template supplies a notice or when the user has
            // not typed anything yet. Otherwise existing text is kept.
            if (templateColumns.mHdTicketNotice != null || string.IsNullOrEmpty(ViewModel.RequestDescription))
            {
                // DefaultValueHtml takes precedence over the plain notice when both are present.
                if (templateColumns.DefaultValueHtml != null)
                    ViewModel.RequestDescription = templateColumns.DefaultValueHtml;
                else
                    ViewModel.RequestDescription = templateColumns.mHdTicketNotice;


                if (!string.IsNullOrEmpty(ViewModel.UserSignature))
                    ViewModel.RequestDescription += (string.IsNullOrEmpty(ViewModel.RequestDescription) ? "<br />" : "") + "<p />" + ViewModel.UserSignature;

                var newDescription = ViewModel.RequestDescription;
                // The out parameter receives the processed description, which replaces the current
                // one before temporary in-text images are inserted for this upload id.
                tAct.GetAttachmentsNotImagesWithCID(ViewModel.RequestDescription, ViewModel.RequestDescription, new List<tDocument>(), out newDescription);
                ViewModel.RequestDescription = newDescription;
                ViewModel.RequestDescription = AttachmentHelper.InsertIntextImageTemporaryToHtml(ViewModel.RequestDescription, ViewModel.UniqueUploadId);
            }

            var templateValues = CustomColumns.GetValuesOfTicketTemplate(defaultTemplateId);
            var columns = new List<NewTicketFormColumn>();
            foreach (var item in ViewModel.Columns)
            {
                // Built-in ticket columns are copied into dedicated view-model properties only
                // when the template provides a value. Custom columns instead get their template
                // value per column.
                if (item.Column.sTable == "tHdTicket")
                {
                    switch (item.Column.sColumn)
                    {
                        case "liHdTicketSlaId":
                            if (templateColumns.liHdTicketSlaId != null)
                                ViewModel.liHdTicketSlaId = int.Parse(templateColumns.liHdTicketSlaId);
                            break;
                        case "Priority":
                            if (templateColumns.Priority != null)
                                ViewModel.Priority = int.Parse(templateColumns.Priority);
                            break;
                        case "Impact":
                            if (templateColumns.Impact != null)
                                ViewModel.Impact = int.Parse(templateColumns.Impact);
                            break;
                        case "Urgency":
                            if (templateColumns.Urgency != null)
                                ViewModel.Urgency = int.Parse(templateColumns.Urgency);
                            break;
                        case "RelatedAccountId":
                            if (templateColumns.RelatedAccountId != null)
                                ViewModel.RelatedAccountId = int.Parse(templateColumns.RelatedAccountId);
                            break;
                        case "sHdTicketDeviceCode":
                            if (templateColumns.sHdTicketDeviceCode != null)
                                ViewModel.sHdTicketDeviceCode = templateColumns.sHdTicketDeviceCode;
                            break;
                    }
                }
                else if (item.Column.sTable == "tHdTicketCust")
                {
                    try
                    {
                        // SingleOrDefault throws if several template values share the column id,
                        // and the empty catch then leaves ValueFromTemplate as it was.
                        item.ValueFromTemplate = templateValues.SingleOrDefault(x => x.Column.iColumnId == item.ColumnId)?.Value;
                    }
                    catch
                    {
                    }
                }
                columns.Add(item);
            }
            ViewModel.Columns = columns;

            // Passing true keeps the objects the user already chose instead of the template's node
            // list.
            if (!keepSelectedObjects)
                ViewModel.Objects = GetTicketTemplateObjects(defaultTemplateId);

            // A priority is derived only when none is set and the section shows impact or urgency.
            // Missing impact or urgency falls back to the ticket defaults.
            if (!ViewModel.Priority.HasValue && tHdSection.IsShowingImpactOrUrgency(ViewModel.liHdTicketHdSectionId))
                ViewModel.Priority = TicketPriority.PriorityCalculator(ViewModel.Impact.GetValueOrDefault(tHdTicket.DefaultImpact.iColumnValueId), ViewModel.Urgency.GetValueOrDefault(tHdTicket.DefaultUrgency.iColumnValueId));

            // The template's stored documents are copied into this form's upload id, so they
            // appear as attachments of the new ticket.
            DocumentsStore.DocumentsStore.GetStore().CopyFromTemplate(ViewModel.Attachments.UniqueUploadId, defaultTemplateId);
        }
        public static string GetTicketTemplateObjects(int ticketTemplateId)
        {
            // Each node of the template is turned into its NodeId text and reduced with "," into
            // one string for ViewModel.Objects.
            return EnumerableExtensions.Reduce(TicketTemplateNode.GetListByTicketTemplateId(ticketTemplateId), ",", ttn => ttn.NodeId.ToString());
        }
        protected void PresetDeviceCode()
        {
            // Preset deviceCode
            if (string.IsNullOrEmpty(ViewModel.sHdTicketDeviceCode) && DbProperty.UseGetHostEntry)
            {
                try
                {
                    // If the DNS lookup fails for any reason, the raw UserHostName is used as the
                    // device code instead.
                    ViewModel.sHdTicketDeviceCode = System.Net.Dns.GetHostEntry(HttpContext.Current.Request.UserHostName).HostName;
                }
                catch (Exception)
                {
                    ViewModel.sHdTicketDeviceCode = HttpContext.Current.Request.UserHostName;
                }
            }
        }
        protected void SetShowRequestedFor()
        {
            // Recalculated by SetRequesterId whenever the requester changes.
            ViewModel.ShowRequestedFor = tPerson.IsPersonTicketRequesterAuthority(ViewModel.liHdTicketUserPersonId);
        }
    }
}

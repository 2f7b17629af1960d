/*
 * Backs the create and edit forms for ticket templates: a template row, per-column default values,
 * linked object nodes, attachments and custom-column values. The parameterless constructor
 * prepares an empty form. The id constructor loads the stored template through LoadStuff before
 * building the impact and urgency lists, so those lists can preselect loaded values. Validate and
 * ProcessCustomColumns report problems into a ModelStateDictionary. ExecuteNew and ExecuteEdit
 * write inside one transaction and roll back and rethrow on any exception. Each system column is
 * one TicketTemplateColumnValue row keyed by template id and column id, and its Enabled flag
 * decides whether that row is written, kept or deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.Common;
using Mimerex.API.SD;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DocumentsStore;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models {
    public class TicketTemplateModel {
        /// <summary>
        /// Set in both constructors from the current principal's person id.
        /// </summary>
        public int CreatorId;

        /// <summary>
        /// New-form constructor. Both Enabled flags for impact and urgency are still false here, so
        /// FillImpactAndUrgency preselects the tHdTicket defaults.
        /// </summary>
        public TicketTemplateModel() {
            CreatorId = PersonPrincipal.CurrentPersonId;
            Attachments = new AttachmentsModel();
            UploadGuid = Guid.NewGuid();
            UniqueUploadId = Guid.NewGuid();
            customCols = new CustomColumns(true);
            Popup = false; //default

            FillImpactAndUrgency();
        }

        /// <summary>
        /// LoadStuff must run before FillImpactAndUrgency. The dropdown selection compares against
        /// Impact, Urgency and their Enabled flags, and only LoadStuff sets those.
        /// </summary>
        public TicketTemplateModel(int id) {
            this.id = id;
            CreatorId = PersonPrincipal.CurrentPersonId;
            Attachments = new AttachmentsModel();
            UploadGuid = Guid.NewGuid();
            UniqueUploadId = Guid.NewGuid();
            customCols = new CustomColumns(true);
            Popup = false;  //default

            LoadStuff();
            FillImpactAndUrgency();
        }

        /// <summary>
        /// Copies the template row, its attachments and every stored column value back into
        /// properties. Each found value also sets its Enabled flag. tHdTicket values are matched by
        /// column name, and names not listed in the inner switch are ignored. tHdTicketCust values
        /// go into the matching customCols entry, converted by the column's DbType. A value whose
        /// column is not found by tColumn.GetById is skipped. Any other table throws
        /// ArgumentException.
        /// </summary>
        private void LoadStuff() {
            using (var scope = ConnectionScope.Get()) {
                var tt = scope.Connection.Get<TicketTemplate>(id);
                this.UserId = tt.UserId;
                this.Name = tt.Name;
                this.Description = tt.Description;
                this.SectionId = tt.HdSectionId;
                this.SolverPersonId = tt.SolverId;
                this.SolverGroupId = tt.SolverGroupId;
                // Assignment counts as enabled when either the solver person or the solver group
                // is positive. A null id compares false, so SolverId null with SolverGroupId 3
                // gives true, and both null give false.
                this.SolverPersonIdEnabled = tt.SolverId > 0 || tt.SolverGroupId > 0;

                this.AttachmentList = tDocument.GetByTicketTemplate(id, false);

                foreach (var ttcv in scope.Connection.Query<TicketTemplateColumnValue>("SELECT * FROM TicketTemplateColumnValue WHERE TicketTemplateId = @id", new { id }, scope.Transaction)) {
                    var col = tColumn.GetById(ttcv.ColumnId, false);
                    if (col != null)
                        switch (col.sTable) {
                        case "tHdTicket":
                            switch (col.sColumn) {
                                case "sHdTicket":
                                    this.TicketName = ttcv.DefaultValue;
                                    this.TicketNameEnabled = true;
                                    break;
                                case "mHdTicketNotice":
                                    // The HTML variant, not the plaintext DefaultValue, is loaded
                                    // for editing, after passing through
                                    // AttachmentHelper.InsertIntextImageToHtml.
                                    this.TicketDescription = AttachmentHelper.InsertIntextImageToHtml(ttcv.DefaultValueHtml);
                                    this.TicketDescriptionEnabled = true;
                                    break;
                                case "liHdTicketSlaId":
                                    // int.Parse throws FormatException on an empty or non-numeric
                                    // stored value, which aborts the whole load.
                                    this.iSlaId = int.Parse(ttcv.DefaultValue);
                                    this.iSlaIdEnabled = true;
                                    break;
                                case "RelatedAccountId":
                                    this.RelatedAccountId = int.Parse(ttcv.DefaultValue);
                                    this.RelatedAccountIdEnabled = true;
                                    break;
                                case "sHdTicketDeviceCode":
                                    // Writes the backing field directly, so the
                                    // sHdTicketDeviceCode getter returns this stored code instead
                                    // of a host-name lookup.
                                    this.templateDeviceCode = ttcv.DefaultValue;
                                    this.sHdTicketDeviceCodeEnabled = true;
                                    break;
                                case "Impact":
                                    this.Impact = ttcv.DefaultValue;
                                    this.ImpactEnabled = true;
                                    break;
                                case "Urgency":
                                    this.Urgency = ttcv.DefaultValue;
                                    this.UrgencyEnabled = true;
                                    break;
                            }
                            // Moves on to the next stored value, so the default branch is reached
                            // only for tables other than tHdTicket and tHdTicketCust.
                            continue;

                        case "tHdTicketCust":
                            // The value is matched to an entry of the customCols built by the
                            // constructor, using the column id.
                            var customCol = customCols.Values.Where((cv)=> cv.Column.iColumnId == ttcv.ColumnId).FirstOrDefault();
                            customCol.Value = GetTypedValue(ttcv.DefaultValue, customCol.Column.DbType);
                            customCol.ValueEnabled = true;

                            continue;
                        default:
                            throw new ArgumentException($"Edit Ticket Template: Not supported custom column: {col.sColumn}.");
                        }
                }
                // Node ids are joined with commas; for example, nodes 4 and 9 give "4,9". That is
                // the format InsertObjects and InsertDeleteObjects split. No nodes give an empty
                // string, which leaves ObjectsEnabled false.
                this.Objects = TicketTemplateNode.GetListByTicketTemplateId(id).Reduce(",", (ttn) => ttn.NodeId.ToString());
                this.ObjectsEnabled = !string.IsNullOrEmpty(this.Objects);
                // The name template comes from the section, not from the stored template.
                this.TicketNameTemplate = API.SD.Ticket.GetTicketNameTemplate(this.SectionId);
            }
        }

        /// <summary>
        /// Turns a stored default string into the CLR type the custom column expects. Int and Float
        /// use int.Parse and double.Parse, which use the current culture. Bit is true only for
        /// "-1", so "1" gives false. Date and DateTime go through GetDateFromUnknownString. Any
        /// other type throws NotSupportedException.
        /// </summary>
        private object GetTypedValue(string val, SqlDbType sqlDbType) {
            switch (sqlDbType) {
                case SqlDbType.Int: return int.Parse(val);
                case SqlDbType.Float: return double.Parse(val);
                case SqlDbType.NVarChar: return val;
                case SqlDbType.Bit: return val == "-1";
                case SqlDbType.Date:
                case SqlDbType.DateTime: return val.GetDateFromUnknownString();
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Builds the impact and urgency select lists. Each item's Text is the localized value and
        /// its Value is iColumnValueId. When a flag is enabled, the item whose localized text
        /// equals the stored string is selected; otherwise the tHdTicket default is selected by id.
        /// For example, with ImpactEnabled true and Impact "High", only the item shown as "High" is
        /// selected. If no text matches, nothing is selected.
        /// </summary>
        private void FillImpactAndUrgency() {
            this.ImpactList = new List<SelectListItem>();
            IEnumerable<tColumnValue> ImpactColumnValues = tColumn.LocalizedValues(tColumn.GetId("Impact", "tHdTicket"));
            tColumnValue defaultImpact = tHdTicket.DefaultImpact;
            foreach (tColumnValue columnValue in ImpactColumnValues) {
                SelectListItem newItem = new SelectListItem();
                newItem.Text = columnValue.LocalizedColumnValue;
                newItem.Value = columnValue.iColumnValueId.ToString();
                newItem.Selected = ((this.ImpactEnabled && this.Impact == columnValue.LocalizedColumnValue) || (!this.ImpactEnabled && (columnValue.iColumnValueId == defaultImpact.iColumnValueId)));
                this.ImpactList.Add(newItem);
            }

            this.UrgencyList = new List<SelectListItem>();
            tColumnValue defaultUrgency = tHdTicket.DefaultUrgency;
            IEnumerable<tColumnValue> UrgencyColumnValues = tColumn.LocalizedValues(tColumn.GetId("Urgency", "tHdTicket"));
            foreach (tColumnValue columnValue in UrgencyColumnValues) {
                SelectListItem newItem = new SelectListItem();
                newItem.Text = columnValue.LocalizedColumnValue;
                newItem.Value = columnValue.iColumnValueId.ToString();
                newItem.Selected = ((this.UrgencyEnabled && this.Urgency == columnValue.LocalizedColumnValue) || (!this.UrgencyEnabled && (columnValue.iColumnValueId == defaultUrgency.iColumnValueId)));
                this.UrgencyList.Add(newItem);
            }
        }

        /// <summary>
        /// Builds the template row and inserts it first, because every later helper uses the new id
        /// as TicketTemplateId. It then writes enabled system columns, object nodes, attachments
        /// and custom-column values, and commits once at the end. Planning is always false for a
        /// new template, and solver ids are copied only when assignment is enabled.
        /// </summary>
        public void ExecuteNew() {
            var tt = new TicketTemplate();
            tt.Name = this.Name;
            tt.Description = this.Description;
            tt.HdSectionId = this.SectionId;
            tt.Planning = false;
            if (SolverPersonIdEnabled) {
                tt.SolverId = this.SolverPersonId;
                tt.SolverGroupId = this.SolverGroupId;
            }

            // InsertSystemColumn strips the notice again before it turns the text into HTML.
            this.TicketDescription = TicketDescription.StripJavaScript();
            using (var scope = ConnectionScope.Get()) {
                scope.BeginTransaction();
                try {
                    // Assigning the inserted key to the id property is what links all rows written
                    // below to this template.
                    id = (int)scope.Connection.Insert(tt, scope.Transaction);

                    InsertSystemColumn(scope, TicketNameEnabled, "sHdTicket", this.TicketName);
                    InsertSystemColumn(scope, TicketDescriptionEnabled, "mHdTicketNotice", this.TicketDescription);
                    // A null iSlaId gives "" from Nullable.ToString, so InsertSystemColumn skips
                    // the SLA column even when it is enabled. The same applies to RelatedAccountId
                    // on the next line.
                    InsertSystemColumn(scope, iSlaIdEnabled, "liHdTicketSlaId", this.iSlaId.ToString());
                    InsertSystemColumn(scope, RelatedAccountIdEnabled, "RelatedAccountId", this.RelatedAccountId.ToString());
                    InsertSystemColumn(scope, sHdTicketDeviceCodeEnabled, "sHdTicketDeviceCode", this.templateDeviceCode);
                    InsertSystemColumn(scope, ImpactEnabled, "Impact", this.Impact);
                    InsertSystemColumn(scope, UrgencyEnabled, "Urgency", this.Urgency);
                    InsertObjects(scope);
                    // Runs after id is set, because each stored file is saved against that id.
                    SaveAttachmentsFromStore();

                    // Collects the section's columns for the user plus the remaining ones.
                    // tHdTicketCust names are passed to customCols. tHdTicket columns are skipped
                    // because the system-column calls above already handled them. Any other table
                    // throws, which rolls back the whole insert.
                    var sections = tHdSection.Get(SectionId, false);
                    var tcols = tHdSection.AllColumnsForUser(SectionId, sections.Type.id);
                    var tcols2 = tHdSection.AllColumnsOthers(tcols.Select((x) => x.iColumnId), sections.Type.id);
                    var allCustomCols = tcols.Concat(tcols2);
                    var customColsToInsert = new List<string>();
                    foreach (var col in allCustomCols)
                        switch (col.sTable) {
                            case "tHdTicket":
                                //nothing to do 
                                continue;
                            case "tHdTicketCust":
                                customColsToInsert.Add(col.sColumn);
                                continue;
                            default:
                                throw new ArgumentException($"New Ticket Template: Not supported custom column: {col.sColumn}.");
                        }

                    // customCols needs the new template id before it can insert its values.
                    customCols.Id = id;
                    customCols.InsertValuesForTicketTemplate(customColsToInsert);

                    scope.CommitTransaction();
                } catch {
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes one system column only when it is enabled and non-empty; the column id is looked
        /// up by name on tHdTicket. For the notice column, script is stripped and images from the
        /// store under UniqueUploadId are saved. The result is wrapped in a div with the configured
        /// style, and DefaultValue is replaced by a plaintext rendering of that HTML. After the row
        /// is inserted, documents whose ids appear as in-text image CIDs in the HTML are tied to
        /// the template and flagged EmbededImage=1.
        /// </summary>
        private void InsertSystemColumn(ScopeInfo scope, bool enabled, string columnName, string value) {
            if (enabled && !string.IsNullOrEmpty(value)) {
                int colId = tColumn.GetByTableName(columnName, "tHdTicket").iColumnId;
                var ttcv = new TicketTemplateColumnValue() { TicketTemplateId = id, ColumnId = colId, DefaultValue = value };
                if (columnName == "mHdTicketNotice") {
                    value = value.StripJavaScript();
                    ttcv.DefaultValueHtml = "<div style=\"" + DbProperty.ServiceDesk_HtmlStyle + "\">"
                        + tAct.SaveImagesFromStore(value, this.UniqueUploadId, "TicketTemplateId", id, tAct.HtmlObjectType.Template, ttcv, null, true)
                        + "</div>";
                    ttcv.DefaultValue = tAct.GetPlaintextWithImages(ttcv.DefaultValueHtml, this.UniqueUploadId, null);
                }
                
                //Insert to TicketTemplateColumnValue
                scope.Connection.Insert(ttcv, scope.Transaction);

                if (columnName == "mHdTicketNotice") {
                    var imgCIDs = AttachmentHelper.GetIntextImgCIDsFromHtml(ttcv.DefaultValueHtml);
                    if (imgCIDs.Any()) {
                        string sSQLUpd = @"update tDocument set TicketTemplateId=@templateId, EmbededImage=1 where iDocumentId in @documentIds";
                        scope.Connection.Execute(sSQLUpd, new { templateId = ttcv.TicketTemplateId, documentIds = imgCIDs }, scope.Transaction);
                    }
                }
            }
        }

        /// <summary>
        /// Splits the comma list and skips empty or non-integer entries. For example, "4,,x,9"
        /// creates nodes 4 and 9 only.
        /// </summary>
        private void InsertObjects(ScopeInfo scope) {
            if (this.ObjectsEnabled && !string.IsNullOrEmpty(this.Objects)) {
                string[] objectIds = this.Objects.Split(',');
                int nodeId;
                foreach (string objectId in objectIds) {
                    if (!string.IsNullOrEmpty(objectId) && int.TryParse(objectId, out nodeId)) {
                        //Insert to TicketTemplateNode
                        TicketTemplateNode.Create(id, nodeId);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the files staged under Attachments.UniqueUploadId, which is a different key from
        /// the model's own UniqueUploadId used for in-text images. Each file is saved as a template
        /// attachment under the current id.
        /// </summary>
        private void SaveAttachmentsFromStore() {
            using (ConnectionScope.Get()) {
                var documents = DocumentsStore.DocumentsStore.GetStore().GetFiles(this.Attachments.UniqueUploadId);
                foreach (var docGuid in documents.Keys) {
                    documents[docGuid].SaveAttachments(tAct.HtmlObjectType.Template, id);
                }
            }
        }

        /// <summary>
        /// Adds errors to ModelState instead of throwing. The name check excludes the template's
        /// own id, so saving an edited template under its current name passes. A section id below 1
        /// counts as not chosen.
        /// </summary>
        public void Validate(ModelStateDictionary ModelState) {
            using (var scope = ConnectionScope.Get()) {
                //Same name exists
                var templates = scope.Connection.Query<int>("select count(*) cnt from TicketTemplate where Name = @name and id <> @id", new { name = this.Name, id = this.id }, scope.Transaction);
                if (templates.FirstOrDefault() > 0) {
                    ModelState.AddModelError("", Resources.Localization.TemplateNameAlreadyUsed);
                }

                if (String.IsNullOrEmpty(this.Name)) {
                    ModelState.AddModelError("Name", Resources.Localization.EnterTicketTemplateName);
                }

                if (this.SectionId < 1) {
                    ModelState.AddModelError("SectionId", Resources.Localization.ChooseHdSection);
                }
            }
        }

        /// <summary>
        /// Fills customCols from the request and validates it. Then InvalidFormat is read as
        /// semicolon-separated pairs: only even-indexed entries are used as keys, and the Length -
        /// 1 bound drops a trailing unpaired element. A key containing "_Suggest" loses its last 8
        /// characters, the length of "_Suggest". For example, "customCols_5_Suggest;abc;" yields
        /// key "customCols_5". A general InvalidFormat error is always added as well.
        /// </summary>
        public void ProcessCustomColumns(ModelStateDictionary ModelState, HttpContextBase HttpContext) {
            this.customCols.FetchValues(HttpContext, "customCols", ModelState);
            this.customCols.ValidateValues(HttpContext, "customCols");

            if (!string.IsNullOrEmpty(customCols.InvalidFormat)) {
                string[] array = customCols.InvalidFormat.Split(';');
                for (int i = 0; i < array.Length - 1; i += 2) {
                    string key = array[i];
                    if (array[i].Contains("_Suggest")) {
                        key = array[i].Substring(0, array[i].Length - 8);
                    }
                    ModelState.AddModelError(key, Resources.Localization.InvalidValue);
                }
                ModelState.AddModelError("", Resources.Localization.InvalidFormat);
            }
        }

        /// <summary>
        /// Loads the row on the transaction and overwrites its fields. Unlike ExecuteNew, it clears
        /// both solver ids when assignment is disabled. Planning is left as stored. Each system
        /// column is inserted, updated or deleted to match its flag, and custom-column values are
        /// reconciled the same way before the single commit.
        /// </summary>
        public void ExecuteEdit() {
            using (var scope = ConnectionScope.Get()) {
                scope.BeginTransaction();

                try {
                    var tt = scope.Connection.Get<TicketTemplate>(id, scope.Transaction);
                    tt.Name = this.Name;
                    tt.Description = this.Description;
                    tt.HdSectionId = this.SectionId;
                    if (SolverPersonIdEnabled) {
                        tt.SolverId = this.SolverPersonId;
                        tt.SolverGroupId = this.SolverGroupId;
                    } else {
                        tt.SolverId = null;
                        tt.SolverGroupId = null;
                    }
                    scope.Connection.Update(tt, scope.Transaction);

                    InsertUpdateDeleteSystemColumn(scope, TicketNameEnabled, "sHdTicket", this.TicketName);
                    // The notice has its own handler because an update must rebuild its HTML and
                    // embedded images, not just overwrite DefaultValue.
                    InsertUpdateDeleteNoticeColumn(scope, TicketDescriptionEnabled, "mHdTicketNotice", this.TicketDescription);
                    InsertUpdateDeleteSystemColumn(scope, iSlaIdEnabled, "liHdTicketSlaId", this.iSlaId.ToString());
                    InsertUpdateDeleteSystemColumn(scope, RelatedAccountIdEnabled, "RelatedAccountId", this.RelatedAccountId.ToString());
                    InsertUpdateDeleteSystemColumn(scope, sHdTicketDeviceCodeEnabled, "sHdTicketDeviceCode", this.templateDeviceCode);
                    InsertUpdateDeleteSystemColumn(scope, ImpactEnabled, "Impact", this.Impact);
                    InsertUpdateDeleteSystemColumn(scope, UrgencyEnabled, "Urgency", this.Urgency);
                    InsertDeleteObjects(scope);
                    SaveAttachmentsFromStore();

                    // Runs after new files are saved; AttachmentsToDelete holds comma-separated
                    // document ids from the form.
                    if (this.AttachmentsToDelete != null) {
                        DeleteAttachments(AttachmentsToDelete);
                    }

                    var sections = tHdSection.Get(SectionId, false);
                    var tcols = tHdSection.AllColumnsForUser(SectionId, sections.Type.id);
                    var tcols2 = tHdSection.AllColumnsOthers(tcols.Select((x) => x.iColumnId), sections.Type.id);
                    var allCustomCols = tcols.Concat(tcols2);
                    var customColsToInsert = new List<string>();
                    foreach (var col in allCustomCols)
                        switch (col.sTable) {
                            case "tHdTicket":
                                //nothing to do 
                                continue;
                            case "tHdTicketCust":
                                customColsToInsert.Add(col.sColumn);
                                continue;
                            default:
                                throw new ArgumentException($"Edit Ticket Template: Not supported custom column: {col.sColumn}.");
                        }

                    customCols.Id = id;
                    customCols.InsertUpdateDeleteValuesForTicketTemplate(customColsToInsert);

                    scope.CommitTransaction();
                } catch {
                    scope.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// Three outcomes for one column. If it is enabled and non-empty with no row,
        /// InsertSystemColumn adds the row. If it is enabled and non-empty with an existing row,
        /// only DefaultValue is updated. Otherwise any existing row is deleted. For example,
        /// ImpactEnabled true with an empty Impact deletes the stored impact row.
        /// </summary>
        private void InsertUpdateDeleteSystemColumn(ScopeInfo scope, bool enabled, string columnName, string value) {
            int colId = tColumn.GetByTableName(columnName, "tHdTicket").iColumnId;
            TicketTemplateColumnValue ttcv = scope.Connection.Query<TicketTemplateColumnValue>("select * from TicketTemplateColumnValue where TicketTemplateId = @id and ColumnId = @columnId", 
                new { id = this.id, columnId = colId }, scope.Transaction).FirstOrDefault();

            if (enabled && !string.IsNullOrEmpty(value)) {
                if (ttcv == null) {
                    //Add new TicketTemplateColumnValue
                    InsertSystemColumn(scope, enabled, columnName, value);
                } else {
                    //Update TicketTemplateColumnValue
                    ttcv.DefaultValue = value;
                    scope.Connection.Update(ttcv, scope.Transaction);
                }
            } else if(ttcv != null) {
                //Delete TicketTemplateColumnValue
                scope.Connection.Delete(ttcv, scope.Transaction);
            }
        }

        /// <summary>
        /// Here Enabled alone selects the insert or update path. An empty value with no existing
        /// row still writes nothing, because InsertSystemColumn checks for empty itself. The update
        /// path redoes the same HTML, plaintext and image-linking steps as InsertSystemColumn
        /// before saving the row.
        /// </summary>
        private void InsertUpdateDeleteNoticeColumn(ScopeInfo scope, bool enabled, string columnName, string value) {
            int colId = tColumn.GetByTableName(columnName, "tHdTicket").iColumnId;
            TicketTemplateColumnValue ttcv = scope.Connection.Query<TicketTemplateColumnValue>("select * from TicketTemplateColumnValue where TicketTemplateId = @id and ColumnId = @columnId",
                new { id = this.id, columnId = colId }, scope.Transaction).FirstOrDefault();

            if (enabled) {
                if (ttcv == null) {
                    //Add new TicketTemplateColumnValue
                    InsertSystemColumn(scope, enabled, columnName, value);
                } else {
                    //Update TicketTemplateColumnValue
                    value = value.StripJavaScript();
                    ttcv.DefaultValueHtml = "<div style=\"" + DbProperty.ServiceDesk_HtmlStyle + "\">"
                        + tAct.SaveImagesFromStore(value, this.UniqueUploadId, "TicketTemplateId", ttcv.TicketTemplateId, tAct.HtmlObjectType.Template, ttcv, null, true)
                        + "</div>";
                    ttcv.DefaultValue = tAct.GetPlaintextWithImages(ttcv.DefaultValueHtml, this.UniqueUploadId, null);

                    //Update tDocument by whats on page
                    var imgCIDs = AttachmentHelper.GetIntextImgCIDsFromHtml(ttcv.DefaultValueHtml);
                    if (imgCIDs.Any()) {
                        string sSQLUpd = @"update tDocument set TicketTemplateId=@templateId, EmbededImage=1 where iDocumentId in @documentIds";
                        scope.Connection.Execute(sSQLUpd, new { templateId = ttcv.TicketTemplateId, documentIds = imgCIDs }, scope.Transaction);
                    }

                    scope.Connection.Update(ttcv, scope.Transaction);
                }
            } else if(ttcv != null) {
                //Delete TicketTemplateColumnValue
                string sSQLDel = "delete from tDocument where TicketTemplateId = @templateId and EmbededImage = 1";
                scope.Connection.Execute(sSQLDel, new { templateId = ttcv.TicketTemplateId }, scope.Transaction);
                scope.Connection.Delete(ttcv, scope.Transaction);
            }
        }

        /// <summary>
        /// Reconciles nodes by set difference. With posted "4,9" and stored {4,7}, node 9 is added
        /// and node 7 removed. When objects are disabled, nothing is added and every stored node is
        /// removed. Unlike InsertObjects, entries go through int.Parse, so an empty or non-numeric
        /// entry throws FormatException inside ExecuteEdit's try.
        /// </summary>
        private void InsertDeleteObjects(ScopeInfo scope) {
            IEnumerable<int> objectIdsInPost = this.Objects?.Split(',').Select(int.Parse) ?? new List<int>();
            IEnumerable<int> objectIdsInDB = TicketTemplateNode.GetListByTicketTemplateId(id).Select((ttn) => ttn.NodeId);
            IEnumerable<int> toAdd = this.ObjectsEnabled ? objectIdsInPost.Except(objectIdsInDB) : new List<int>();
            IEnumerable<int> toRemove = this.ObjectsEnabled ? objectIdsInDB.Except(objectIdsInPost) : objectIdsInDB;

            //Insert to TicketTemplateNode
            foreach (int objectId in toAdd) {
                TicketTemplateNode.Create(this.id, objectId);
            }

            //Remove from TicketTemplateNode
            TicketTemplateNode.DeleteNodes(this.id, toRemove);
        }

        /// <summary>
        /// Parses the ids with ToIntList and returns early when there are none. The delete is
        /// limited to documents with this template's id, so ids belonging to another template are
        /// left alone.
        /// </summary>
        private void DeleteAttachments(string attchs) {
            var ids = attchs.ToIntList(',');
            if (ids.Count == 0)
                return;

            using (var scope = ConnectionScope.Get()) {
                string sSQLUpd = @"delete from tDocument where TicketTemplateId = @id and iDocumentId in @documentIds";
                scope.Connection.Execute(sSQLUpd, new { id = this.id, documentIds = ids }, scope.Transaction);
            }
        }

        public int? UserId { get; set; }

        /// <summary>
        /// Zero on a new model until ExecuteNew assigns the inserted key. Every helper writes it as
        /// TicketTemplateId.
        /// </summary>
        public int id { get; set; }

        [Display(Name = "TicketTemplateName", ResourceType = typeof(Resources.Localization))]
        public string Name { get; set; }

        [Display(Name = "TicketTemplateDescription", ResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "Service", ResourceType = typeof(Resources.Localization))]
        public int SectionId { get; set; }

        public bool TicketNameEnabled { get; set; }

        [Display(Name = "RequestName", ResourceType = typeof(Resources.Localization))]
        public string TicketName { get; set; }

        [Display(Name = "RequestNameTemplate", ResourceType = typeof(Resources.Localization))]
        public string TicketNameTemplate { get; set; }

        public bool TicketDescriptionEnabled { get; set; }

        [Display(Name = "Description", ResourceType = typeof(Resources.Localization))]
        public string TicketDescription { get; set; }

        [Display(Name = "Attachments", ResourceType = typeof(Resources.Localization))]
        public AttachmentsModel Attachments { get; set; }

        public Guid UploadGuid { get; set; }

        /// <summary>
        /// Key under which in-text images for the notice are looked up in the store while the
        /// notice HTML is built.
        /// </summary>
        public Guid UniqueUploadId { get; set; }

        public IEnumerable<tDocument> AttachmentList { get; set; }

        /// <summary>
        /// Comma-separated document ids, parsed by DeleteAttachments.
        /// </summary>
        public string AttachmentsToDelete { get; set; }

        [Display(Name = "SLA", ResourceType = typeof(Resources.Localization))]
        public bool iSlaIdEnabled { get; set; }

        /// <summary>
        /// Null turns into "" when saved, so a null SLA is never written even if enabled.
        /// </summary>
        public int? iSlaId { get; set; }

        public bool RelatedAccountIdEnabled { get; set; }

        [Display(Name = "RelatedAccount", ResourceType = typeof(Resources.Localization))]
        public int? RelatedAccountId { get; set; }

        public bool sHdTicketDeviceCodeEnabled { get; set; }

        /// <summary>
        /// Holds the stored or posted device code. LoadStuff, ExecuteNew and ExecuteEdit use this
        /// field, not the property.
        /// </summary>
        private string templateDeviceCode;
        [Display(Name = "DeviceCode", ResourceType = typeof(Resources.Localization))]
        public string sHdTicketDeviceCode {
            get {
                if (!String.IsNullOrEmpty(templateDeviceCode))
                    return templateDeviceCode;

                if (DbProperty.UseGetHostEntry) {
                    try {
                        return Dns.GetHostEntry(HttpContext.Current.Request.UserHostName).HostName;
                    } catch (Exception) {
                        return HttpContext.Current.Request.UserHostName;
                    }
                }

                return "";
            }
            set { templateDeviceCode = value; }
        }

        [Display(Name = "Objects", ResourceType = typeof(Resources.Localization))]
        public bool ObjectsEnabled { get; set; }

        /// <summary>
        /// Comma-separated node ids, in the format LoadStuff produces and the insert and edit paths
        /// split.
        /// </summary>
        public string Objects { get; set; }

        public List<SelectListItem> ImpactList { get; set; }

        [Display(Name = "Impact", ResourceType = typeof(Resources.Localization))]
        public bool ImpactEnabled { get; set; }

        /// <summary>
        /// Compared against each option's localized text in FillImpactAndUrgency, not against its
        /// id.
        /// </summary>
        public string Impact { get; set; }

        public List<SelectListItem> UrgencyList { get; set; }

        [Display(Name = "Urgency", ResourceType = typeof(Resources.Localization))]
        public bool UrgencyEnabled { get; set; }

        public string Urgency { get; set; }

        /// <summary>
        /// Built in both constructors with CustomColumns(true). LoadStuff and ProcessCustomColumns
        /// fill its values before the execute methods persist them.
        /// </summary>
        public CustomColumns customCols { get; set; }

        [Display(Name = "Assign", ResourceType = typeof(Resources.Localization))]
        public bool SolverPersonIdEnabled { get; set; }
        /// <summary>
        /// Copied to the template only when SolverPersonIdEnabled is true. When it is false,
        /// ExecuteEdit sets the stored solver to null.
        /// </summary>
        public int? SolverPersonId { get; set; }

        [Display(Name = "SolverGroup", ResourceType = typeof(Resources.Localization))]
        public int? SolverGroupId { get; set; }

        public bool Popup { get; set; }

        public const int RequiredRolesForSections = 7;
    }
}

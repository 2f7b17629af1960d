/*
 * Reads, compares and saves the new-ticket form layout of one or more sections. A layout is a mix
 * of columns, form sections and text blocks, ordered by their Order value. GetFormEditorData
 * gathers each section's items and compares the layouts. If they match item for item, it returns
 * the shared layout and records each section's form section ids in AnotherSectionOccurrences;
 * otherwise it falls back to default columns plus the columns every section shares.
 * UpdateNewTicketForm takes such an edited model and, inside one transaction, clears each target
 * section's stored form and inserts the items again in list order. Every repository and service is
 * created as a field, so each instance of this class holds its own set.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD.Implementation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation
{
    public class NewTicketSectionFormService : INewTicketSectionFormService
    {
        private readonly ISectionRepository sectionRepository = new SectionRepository();
        private readonly INewTicketSectionFormRepository sectionFormRepository = new NewTicketSectionFormRepository();
        private readonly INewTicketFormTextBlockRepository textBlockFormRepository = new NewTicketFormTextBlockRepository();
        private readonly IProcessesService processesService = new ProcessesService();
        private readonly IProcessService processService = new ProcessService();
        private readonly ICustomColumnsService customColumnsService = new CustomColumnsService();
        /// <summary>
        /// Maps SectionModel to NewTicketFormSection when saving, maps it back when reading, and
        /// maps custom columns to ColumnModel.
        /// </summary>
        private AutoMapper.IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();

        /// <summary>
        /// The target sections are the comma list in SectionIds plus SectionId when it is non-zero.
        /// For example, SectionIds "3,5" and SectionId 7 give 3, 5 and 7. Duplicates are not
        /// removed, so an id present in both places is processed twice.
        /// </summary>
        public void UpdateNewTicketForm(SectionFormEditorModel sectionFormEditor)
        {
            List<int> editedSectionIds = new List<int>();
            if (!string.IsNullOrEmpty(sectionFormEditor.SectionIds))
            {
                editedSectionIds.AddRange(sectionFormEditor.SectionIds.ToIntList(','));
            }

            if (sectionFormEditor.SectionId != 0)
            {
                editedSectionIds.Add(sectionFormEditor.SectionId);
            }

            // With no target section the method returns before any transaction is opened.
            if (!editedSectionIds.Any())
            {
                return;
            }

            // All target sections share one transaction. An exception for any section rolls back
            // the work already done for earlier sections and is rethrown, so the commit runs only
            // after every section succeeds.
            using (var transaction = ConnectionScope.Get())
            {
                transaction.BeginTransaction();
                foreach (var sectionId in editedSectionIds)
                {
                    var section = sectionRepository.GetById(sectionId);
                    // For each form section in the edited layout, takes the FormSectionId recorded
                    // for this section in AnotherSectionOccurrences. It uses 0 when the list is
                    // null or has no entry. DeleteFormSections receives these ids along with the
                    // section id.
                    var formSectionIds = sectionFormEditor.FormItems.Where(y => y is SectionModel).Cast<SectionModel>().ToList().Select(x => x.AnotherSectionOccurrences?.FirstOrDefault(y => y.SectionId == sectionId)?.FormSectionId ?? 0).ToList();
                    try
                    {
                        // Collects the ids of images that text blocks reference through img tags
                        // whose attributes contain /Document/Get/ followed by digits. For example,
                        // <img src="/Document/Get/42"> yields 42. The list is passed to
                        // DeleteAllForSection.
                        List<int> imageIds = new List<int>();

                        foreach (var item in sectionFormEditor.FormItems)
                        {
                            if (item is TextBlockModel)
                            {
                                var textBlock = (TextBlockModel)item;
                                string pattern = @"<img\s[^>]*\/Document\/Get\/(\d+)";
                                foreach (Match match in Regex.Matches(textBlock.TextHtml, pattern))
                                {
                                    if (int.TryParse(match.Groups[1].Value, out int imageId))
                                    {
                                        imageIds.Add(imageId);
                                    }
                                }
                            }
                        }

                        // The deletes run before the insert loop, so the layout is rebuilt from
                        // the current FormItems and not merged with stored rows.
                        sectionFormRepository.DeleteFormFields(sectionId);
                        textBlockFormRepository.DeleteAllForSection(sectionId, imageIds);
                        sectionFormRepository.DeleteFormSections(sectionId, formSectionIds);

                        // order is the item's position in FormItems, counted across all item
                        // kinds. For example, a text block third in the list gets order 2,
                        // whatever comes before it.
                        int order = 0;
                        foreach (ItemModel ele in sectionFormEditor.FormItems)
                        {
                            if (ele is ColumnModel)
                            {
                                sectionFormRepository.InsertColumn(sectionId, ele.Id, order, ((ColumnModel)ele).Required);
                            }

                            if (ele is SectionModel)
                            {
                                var sec = (SectionModel)ele;
                                sec.Order = order;
                                // When occurrences are present, the model's Id becomes the form
                                // section id of the section now being saved. This lets one shared
                                // model update a different stored row in each section.
                                if (sec.AnotherSectionOccurrences != null)
                                {
                                    sec.Id = sec.AnotherSectionOccurrences.FirstOrDefault(x => x.SectionId == sectionId).FormSectionId;
                                }

                                var formSec = mapper.Map<NewTicketFormSection>(sec);
                                formSec.SectionId = sectionId;

                                // An Id of 0 means this section has no stored form section for the
                                // item yet, so it is inserted instead of updated.
                                if (sec.Id == 0)
                                {
                                    sectionFormRepository.InsertSection(formSec);
                                }
                                else
                                {
                                    sectionFormRepository.UpdateSection(formSec);
                                }
                            }

                            if (ele is TextBlockModel)
                            {
                                var textBlock = (TextBlockModel)ele;
                                // A text block already stored under this Id is updated in place
                                // with its CID tags replaced and its new order. Otherwise a new
                                // block is built. Its temporary image tags are rewritten, the
                                // temporary in-text images are stored, and the returned
                                // attachments are linked to the id that Insert returns.
                                var textBlockData = textBlockFormRepository.GetById(textBlock.Id);
                                if (textBlockData != null)
                                {
                                    textBlockData.TextHtml = textBlockFormRepository.ReplaceCIDTags(textBlock).Trim();
                                    textBlockData.Order = order;
                                    textBlockFormRepository.Update(textBlockData);
                                }
                                else
                                {
                                    var textBlockForInsert = new NewTicketFormTextBlock();
                                    textBlockForInsert.SectionId = sectionId;
                                    var html = textBlockFormRepository.ReplaceTmpImageTags(textBlock.TextHtml, textBlock.Id, textBlock.IntextImagesUniqueUploadId);
                                    var htmlNew = textBlockFormRepository.InsertTmpIntextImagesToDb(html);
                                    textBlockForInsert.TextHtml = htmlNew.HtmlText.Trim();
                                    textBlockForInsert.Order = order;
                                    textBlockForInsert.id = textBlock.Id;

                                    var textBlockId = textBlockFormRepository.Insert(textBlockForInsert);
                                    textBlockFormRepository.FixAttachmentsTextBlockId(htmlNew.Attachments, textBlockId);
                                }
                            }

                            order++;
                        }

                        // In single edit each setting below is always written. In multi-edit a
                        // setting is written only when its enable flag is set, so sections keep
                        // their own values for disabled settings.
                        if (!sectionFormEditor.IsMultiEdit || sectionFormEditor.MultiEditRequestNameEnabled)
                        {
                            section.TicketNameTemplate = sectionFormEditor.RequestNameTemplate;
                        }

                        if (!sectionFormEditor.IsMultiEdit || sectionFormEditor.MultiEditObjectEnabled)
                        {
                            sectionFormRepository.DeleteNodeClassesNotInList(sectionId, sectionFormEditor.ObjectClasses);
                            sectionFormRepository.InsertNodeClassesNotInList(sectionId, sectionFormEditor.ObjectClasses);
                        }

                        if (!sectionFormEditor.IsMultiEdit || sectionFormEditor.CustomFormMultiEdit)
                        {
                            // In multi-edit with the custom form enabled but CustomUrlEnabled off,
                            // the URL is cleared to null. The model field itself is overwritten,
                            // so later sections in the loop get the same null.
                            sectionFormEditor.CustomUrl = sectionFormEditor.IsMultiEdit && !sectionFormEditor.CustomUrlEnabled ? null : sectionFormEditor.CustomUrl;
                            section.sHdSectionNewHdTicketUrl = sectionFormEditor.CustomUrl;
                        }

                        // A DefaultTicketTemplateId of 0 is stored as null, meaning no default
                        // template.
                        section.DefaultTicketTemplateId = sectionFormEditor.DefaultTicketTemplateId == 0 ? null : sectionFormEditor.DefaultTicketTemplateId;
                        sectionRepository.Update(section);
                    }
                    catch
                    {
                        transaction.RollbackTransaction();
                        throw;
                    }
                }

                transaction.CommitTransaction();
            }
        }

        /// <summary>
        /// Collects the columns of the ticket types behind every process of the given sections and
        /// removes duplicate ids, keeping the first. It sorts them by title and appends the custom
        /// columns for those ids, sorted separately. Any id in excludeColumnIds is then dropped
        /// from both groups.
        /// </summary>
        public SectionFormEditorModel GetAvailibleColumns(string sectionIds, string excludeColumnIds, bool? isNameShown = null)
        {
            var sectionIdParsed = sectionIds.ToIntList(',');
            var excludeColumnIdsArray = excludeColumnIds.ToIntList(',');
            var processIds = processesService.GetBySectionIds(sectionIdParsed);
            var tickettypesColumns = new List<ColumnModel>();
            foreach (var item in processIds)
            {
                tickettypesColumns.AddRange(sectionFormRepository.GetTicketTypesColumns(item));
            }

            tickettypesColumns = tickettypesColumns.DistinctBy(x => x.Id).OrderBy(x => x.Title).ToList();

            var columnIds = tickettypesColumns.Select(item => item.Id).ToList();
            var customColumns = mapper.Map<List<ColumnModel>>(customColumnsService.GetAllTicketCustomColumns(columnIds)).OrderBy(x => x.Title).ToList();

            tickettypesColumns.AddRange(customColumns);
            tickettypesColumns = tickettypesColumns.Where(x => !excludeColumnIdsArray.Contains(x.Id)).ToList();

            // When isNameShown is given, the flag is set on each column object in place before the
            // list is returned.
            if (isNameShown != null)
            {
                tickettypesColumns = tickettypesColumns.Select(c => { c.IsNameShown = isNameShown.Value; return c; }).ToList();
            }

            return new SectionFormEditorModel() { AvaliableColumns = tickettypesColumns };
        }

        /// <summary>
        /// Uses the section's process to load the columns saved for the form and the required
        /// columns the editor does not show.
        /// </summary>
        public IEnumerable<ColumnModel> GetShownColumns(int sectionId)
        {
            var processId = processService.GetBySectionId(sectionId).id;
            var formFields = sectionFormRepository.GetShownColumns(sectionId, processId)?.ToList();
            var requiredColumns = sectionFormRepository.GetRequiredColumnsNotInEditor(sectionId, processId);
            // When the section has saved fields, required columns are appended and the Objects
            // column, if any, receives the section's object classes as suggestions. If a
            // RequestName column exists, every column is flagged IsNameShown true. Otherwise the
            // name column is inserted at index 1, right after the first field, and every column is
            // flagged false.
            if (formFields.Any())
            {
                formFields.AddRange(requiredColumns);
                formFields.FirstOrDefault(x => x.SpecificColumnType == SpecificColumnType.Objects)?.ObjectClassesSuggests.AddRange(sectionFormRepository.GetObjectClasses(sectionId));
                if (formFields.Any(x => x.SpecificColumnType == SpecificColumnType.RequestName))
                {
                    return formFields.Select(c => { c.IsNameShown = true; return c; }).ToList();
                }
                else
                {
                    formFields.Insert(1, sectionFormRepository.GetNameColumn());
                    return formFields.Select(c => { c.IsNameShown = false; return c; }).ToList();
                }
            }

            // A section with no saved fields gets the default columns plus its required columns,
            // and IsNameShown is left unchanged.
            var list = sectionFormRepository.GetDefaultFormColumns()?.ToList();
            list.AddRange(requiredColumns);
            return list;
        }

        public SectionFormEditorModel GetFormEditorData(string sectionIds)
        {
            var formEditor = new SectionFormEditorModel();
            var sectionIdsParsed = sectionIds.ToIntList(',');

            var listOfShowedItems = new List<List<ItemModel>>();
            // Builds one list per section from its shown columns, its text blocks with CID tags
            // replaced, and its form sections in the default database locale. Each list is sorted
            // by Order so the layouts can be compared position by position.
            foreach (var sectionId in sectionIdsParsed)
            {
                var list = new List<ItemModel>();
                var textBlocks = textBlockFormRepository.GetBySectionId(sectionId);

                foreach (var block in textBlocks)
                {
                    block.TextHtml = textBlockFormRepository.ReplaceCIDTags(block);
                }

                list.AddRange(GetShownColumns(sectionId));
                list.AddRange(textBlocks);
                list.AddRange(mapper.Map<List<NewTicketFormSection>, List<SectionModel>>(sectionFormRepository.GetFormSections(sectionId, tLocale.GetDefaultDbLocaleId())?.ToList()));
                listOfShowedItems.Add(list.OrderBy(x => x.Order).ToList());
            }

            if (CompareList(listOfShowedItems))
            {
                // The layouts match, so the first section's items stand for all of them. Each form
                // section collects, from every section's list, the item at the same Order as a
                // pair of its Id and SectionId. UpdateNewTicketForm uses these pairs to find each
                // section's own row.
                formEditor.FormItems = listOfShowedItems.First();
                foreach (var formSection in formEditor.FormItems.Where(x => x is SectionModel))
                {
                    ((SectionModel)formSection).AnotherSectionOccurrences = new List<SectionFormSectionMapping>();
                    foreach (var samplingItems in listOfShowedItems)
                    {
                        var sample = (SectionModel)samplingItems.FirstOrDefault(x => x.Order == formSection.Order);
                        ((SectionModel)formSection).AnotherSectionOccurrences.Add(new SectionFormSectionMapping(sample.Id, sample.SectionId));
                    }
                }

                if (sectionIdsParsed.Count() == 1)
                {
                    // The section name is filled only when exactly one section is edited.
                    formEditor.SectionName = sectionRepository.GetById(sectionIdsParsed.FirstOrDefault()).sHdSectionShort;
                }
            }
            else
            {
                // The layouts differ, so only columns are offered: defaults, every section's
                // mandatory columns, and columns present in all sections. DistinctBy keeps the
                // first copy of each id, so a default column wins over a later duplicate. Text
                // blocks and form sections are left out.
                formEditor.FormItems.Clear();
                formEditor.FormItems.AddRange(sectionFormRepository.GetDefaultFormColumns());
                foreach (var item in listOfShowedItems)
                {
                    formEditor.FormItems.AddRange(item.Where(x => x is ColumnModel && ((ColumnModel)x).Type == ColumnType.Mandatory));
                }

                foreach (ColumnModel col in listOfShowedItems.First().Where(x => x is ColumnModel))
                {
                    if (ColumnIsInAllSections(col, listOfShowedItems))
                    {
                        formEditor.FormItems.Add(col);
                    }
                }

                formEditor.FormItems = formEditor.FormItems.DistinctBy(x => x.Id).ToList();
            }

            ColumnModel objectColumn = (ColumnModel)formEditor.FormItems.FirstOrDefault(x => x is ColumnModel && ((ColumnModel)x).SpecificColumnType == SpecificColumnType.Objects);
            // Object class suggestions are cleared when the sections' node classes differ, so no
            // single section's classes are offered as shared.
            if (objectColumn != null && sectionFormRepository.HaveNodeClassesDiferrences(sectionIdsParsed))
            {
                objectColumn.ObjectClassesSuggests.Clear();
            }

            formEditor.RequestNameTemplate = sectionFormRepository.GetTicketNameTemplate(sectionIdsParsed);
            return formEditor;
        }

        public IEnumerable<ColumnModel> GetDefaultFormColumns()
        {
            return sectionFormRepository.GetDefaultFormColumns();
        }

        public IEnumerable<NewTicketFormSection> GetFormSections(int sectionId, int localeId)
        {
            return sectionFormRepository.GetFormSections(sectionId, localeId);
        }

        /// <summary>
        /// Merges the form sections in the requested locale with the shown columns, ordered by
        /// Order. Text blocks are not included. OrderBy is stable, so on equal Order a form section
        /// comes before a column.
        /// </summary>
        public IEnumerable<ItemModel> GetFormItems(int sectionId, int localeId)
        {
            List<ItemModel> result = new List<ItemModel>();
            result.AddRange(mapper.Map<List<NewTicketFormSection>, List<SectionModel>>(sectionFormRepository.GetFormSections(sectionId, localeId)?.ToList()));
            result.AddRange(GetShownColumns(sectionId));
            return result.OrderBy(x => x.Order);
        }

        /// <summary>
        /// A column counts as shared only when every list has a ColumnModel with the same Id. Order
        /// and Type are not checked here.
        /// </summary>
        private bool ColumnIsInAllSections(ColumnModel col, List<List<ItemModel>> formColumnsList)
        {
            foreach (var item in formColumnsList)
            {
                if (!item.Where(y => y is ColumnModel).Where(x => x.Id == col.Id).Any())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Every list, the first included, is compared with the first one. An empty outer list
        /// gives true, and a single section always matches itself.
        /// </summary>
        private bool CompareList(List<List<ItemModel>> listOfShowedItems)
        {
            var first = listOfShowedItems.FirstOrDefault();
            foreach (var next in listOfShowedItems)
            {
                if (!CompareSections(first, next))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each item of obj needs a counterpart in other with the same Order and Title that
        /// CompareItem accepts. The final count check catches extra items in other. For example,
        /// column 5 and column 6 with the same title at Order 2 make the result false.
        /// </summary>
        private bool CompareSections(List<ItemModel> obj, List<ItemModel> other)
        {
            foreach (var col in obj)
            {
                if (!CompareItem(col, other.Where(x => x.Order == col.Order && x.Title == col.Title).FirstOrDefault()))
                {
                    return false;
                }
            }

            return obj.Count == other.Count;
        }

        /// <summary>
        /// A missing counterpart or a different runtime type never matches. Columns must agree on
        /// Id, Type and Order. Form sections must agree only on Title and Order, because their ids
        /// differ between sections. Text blocks must agree on HTML, Id and Order.
        /// </summary>
        private bool CompareItem(ItemModel col, ItemModel other)
        {
            if (col == null || other == null)
            {
                return false;
            }

            if (col.GetType() != other.GetType())
            {
                return false;
            }

            if (col is ColumnModel && col.Id == other.Id && ((ColumnModel)col).Type == ((ColumnModel)other).Type && col.Order == other.Order)
            {
                return true;
            }

            if (col is SectionModel && col.Title == other.Title && col.Order == other.Order)
            {
                return true;
            }

            if (col is TextBlockModel)
            {
                TextBlockModel textBlockCol = (TextBlockModel)col;
                TextBlockModel textBlockOther = (TextBlockModel)other;
                if (textBlockCol.TextHtml == textBlockOther.TextHtml && textBlockCol.Id == textBlockOther.Id && col.Order == other.Order)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

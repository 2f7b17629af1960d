using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD
{
    /// <summary>
    /// New ticket form editor; section and column ids are passed as strings holding lists of ids.
    /// </summary>
    public interface INewTicketSectionFormService
    {
        /// <summary>
        /// Gets all columns unless they are in the excludeColumnIds collection
        /// </summary>
        SectionFormEditorModel GetAvailibleColumns(string sectionIds, string excludeColumnIds, bool? isNameShown = null);

        /// <summary>
        /// Gets Default form item names
        /// </summary>
        IEnumerable<ColumnModel> GetDefaultFormColumns();

        /// <summary>
        /// Gets form editor data for specified sections
        /// </summary>
        SectionFormEditorModel GetFormEditorData(string sectionIds);

        /// <summary>
        /// Returns shown columns of the section
        /// </summary>
        IEnumerable<ColumnModel> GetShownColumns(int sectionId);

        /// <summary>
        /// Gets form Items for section
        /// </summary>
        IEnumerable<ItemModel> GetFormItems(int sectionId, int localeId);

        /// <summary>
        /// Gets form sections
        /// </summary>
        IEnumerable<NewTicketFormSection> GetFormSections(int sectionId, int localeId);

        /// <summary>
        /// Updates NewTicketForm based on data layed in the model
        /// </summary>
        void UpdateNewTicketForm(SectionFormEditorModel sectionFormEditor);
    }
}

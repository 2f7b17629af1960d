/*
 * Declares how a section's new-ticket form is stored and read. This covers its columns with their
 * order and required flag, its object classes, and its localized form sections. It also returns
 * the column sets that are shown, required but not in the editor, or defaulted, and the name
 * column and name template for several sections.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.SD
{
    public interface INewTicketSectionFormRepository
    {
        void DeleteFormFields(int sectionId);

        /// <summary>
        /// Takes the same inputs as InsertNodeClassesNotInList: a section id and the class ids to
        /// compare against.
        /// </summary>
        void DeleteNodeClassesNotInList(int sectionId, IEnumerable<int> objectClasses);

        void InsertColumn(int sectionId, int columnId, int order, bool required);

        void InsertNodeClassesNotInList(int sectionId, IEnumerable<int> objectClasses);

        IEnumerable<ColumnModel> GetTicketTypesColumns(int typeId);

        IEnumerable<ColumnModel> GetShownColumns(int sectionId, int typeId);

        IEnumerable<ColumnModel> GetRequiredColumnsNotInEditor(int sectionId, int typeId);

        IEnumerable<SuggestDictModel> GetObjectClasses(int sectionId);

        IEnumerable<ColumnModel> GetDefaultFormColumns();

        ColumnModel GetNameColumn();

        bool HaveNodeClassesDiferrences(IEnumerable<int> sectionsId);

        string GetTicketNameTemplate(IEnumerable<int> sectionsId);

        void InsertSection(NewTicketFormSection section);

        void UpdateSection(NewTicketFormSection section);

        IEnumerable<NewTicketFormSection> GetFormSections(int sectionId, int localeId);

        /// <summary>
        /// sectionsToPersevere lists the form sections that are kept while the others under the
        /// section are deleted.
        /// </summary>
        void DeleteFormSections(int sectionId, IEnumerable<int> sectionsToPersevere);
    }
}

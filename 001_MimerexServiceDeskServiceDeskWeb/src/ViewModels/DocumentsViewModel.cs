/*
 * Backs the documents page with a grid created on construction, and defines the folder choices All
 * and Objects.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AMDocuments;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{

    public class DocumentsViewModel
    {
        public enum DocumentFolders
        {
            All = 0,
            Objects = 1,
        }

        public AMDocumentsGrid Grid { get; set; }

        public DocumentsViewModel()
        {
            Grid = new AMDocumentsGrid();
        }
    }
}

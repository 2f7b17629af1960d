/*
 * Plain view models for the document folder admin pages: a folder list and a per-folder rights
 * list, plus form models for editing a folder and editing one access right. The two list models
 * build their grids in their constructors. The rights list passes its folder id both to its grid
 * and to DocumentFolderId.
 */
using System.Transactions;
using System.Web;
using System.Web.Mvc;

using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DocumentFolders;
using System.ComponentModel.DataAnnotations;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
    public class DocumentFolderViewModel
    {
        public DocumentFoldersGrid Grid { get; set; }

        public DocumentFolderViewModel()
        {
            Grid = new DocumentFoldersGrid();
        }

    }

    public class EditDocumentFolderViewModel
    {
        public int id { get; set; }
        public string Name { get; set; }
        public bool Objects { get; set; }
        public bool SwLicenses { get; set; }
        public bool Stocktakings { get; set; }
    }

    public class DocumentFolderRightViewModel
    {
        public DocumentFolderRightsGrid Grid { get; set; }
        public int DocumentFolderId { get; set; }
        public string DocumentFolderName { get; set; }

        /// <summary>
        /// DocumentFolderName is not set here and stays null until something assigns it.
        /// </summary>
        public DocumentFolderRightViewModel(int documentFolderId)
        {
            Grid = new DocumentFolderRightsGrid(documentFolderId);
            DocumentFolderId = documentFolderId;
        }
    }

    public class EditDocumentFolderRightViewModel
    {
        public int id { get; set; }
        public int DocumentFolderId { get; set; }
        /// <summary>
        /// A right can name a person or a role, and MemberId is paired with the IsPerson flag. The
        /// permission flags are nullable, so a bound form may leave any of them without a value.
        /// </summary>
        public int? PersonId { get; set; }
        public int? RoleId { get; set; }
        public bool? CanRead { get; set; }
        public bool? CanModify { get; set; }
        public bool? CanDelete { get; set; }
        public int MemberId { get; set; }
        public bool IsPerson { get; set; }
        public string FolderName { get; set; }
    }
}

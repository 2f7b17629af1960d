/*
 * Command state for a license's attachments: the constructor sets the license id, turns Short on,
 * clears the selection flag and records whether any document folder may be changed.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    public class SoftwareLicensesDetailAttachmentsHelper : SoftwareLicensesHelper
    {
        public bool AnySelection { get; set; }
        public bool HasAnyDocumentFolderChangePermission { get; set; }
        public SoftwareLicensesDetailAttachmentsHelper() { }
        public SoftwareLicensesDetailAttachmentsHelper(int softwareLicenseId, bool hasAnyDocumentFolderChangePermission)
        {
            SoftwareLicenseId = softwareLicenseId;
            Short = true;
            AnySelection = false;
            HasAnyDocumentFolderChangePermission = hasAnyDocumentFolderChangePermission;
        }
    }
}

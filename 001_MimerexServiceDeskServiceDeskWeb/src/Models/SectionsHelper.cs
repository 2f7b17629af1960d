/*
 * Carries the state of section tree and grid actions: visibility switches, selection, copy and
 * paste, and target. Only the two nullable ids can be null-valued; the other fields default to
 * false, 0 or a null array.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SectionsHelper
    {
        public bool SectionRemoved { get; set; }
        public bool HideRemoved { get; set; }
        public bool Paste { get; set; }
        public bool HomePage { get; set; }
        public bool Folder { get; set; }
        public int? SelectedSectionId { get; set; }
        public int SelectedCount { get; set; }
        public int CopiedSectionId { get; set; }
        public bool CopyWithSubTree { get; set; }
        public int[] SelectedIds { get; set; }
        public int? TargetSectionId { get; set; }
        public bool IsSectionGridVisible { get; set; }
    }
}

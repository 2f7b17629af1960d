/*
 * Section picker for news: it uses a NewsHdSectionList grid, stores the given selected IDs, then
 * calls SetGrid.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NewsSectionsModel : SectionsListModel
    {
        public override string GridType { get; set; } = "News";

        public NewsSectionsModel(string sectionsIds)
        {
            SectionsGrid = new NewsHdSectionList();
            SelectedIDs = sectionsIds;
            SetGrid();
        }
    }
}

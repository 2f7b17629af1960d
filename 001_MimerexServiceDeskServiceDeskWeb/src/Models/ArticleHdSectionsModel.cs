/*
 * Builds a sections list model of grid type "Knowledge" from a string of selected section ids,
 * then calls SetGrid.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class ArticleHdSectionsModel : SectionsListModel
    {

        public override string GridType { get; set; } = "Knowledge";

        public ArticleHdSectionsModel(string sectionsIds) : base()
        {
            SectionsGrid = new KnowledgeSectionsList();
            SelectedIDs = sectionsIds;
            SetGrid();
        }
    }
}

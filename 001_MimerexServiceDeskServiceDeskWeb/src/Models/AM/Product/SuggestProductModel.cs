/*
 * Holds one product entry for a suggestion list; RowType is Result unless set otherwise.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Product
{
    public class SuggestProductModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Valid { get; set; }
        public SuggestionRowType RowType { get; set; } = SuggestionRowType.Result;
    }
}

/*
 * Defines the name strings of the suggest fields that can be auto-refreshed; the two using static
 * lines import the model and its nested struct, so these constants can be used unqualified.
 */
using static Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SuggestViewModel;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SuggestViewModel.AutoRefreshSuggestFields;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class SuggestViewModel
    {
        public SuggestViewModel() { }

        //autoRefreshForSuggestFields
        public struct AutoRefreshSuggestFields
        {
            /// <summary>
            /// Each value is the lowercase field name followed by "suggest"; the struct holds only
            /// constants and carries no instance data.
            /// </summary>
            public const string ApprovalScheme = "approvalschemesuggest";
            public const string CustomField = "customfieldsuggest";
            public const string Icon = "iconsuggest";
            public const string OpeningHours = "openinghourssuggest";
            public const string Process = "processsuggest";
            public const string Product = "productsuggest";
            public const string Property = "propertysuggest";
            public const string Sla = "slasuggest";
            public const string Status = "statussuggest";
            public const string TicketTemplate = "tickettemplatesuggest";
            public const string SoftwareLicense = "softwarelicensesuggest";
        }
    }
}

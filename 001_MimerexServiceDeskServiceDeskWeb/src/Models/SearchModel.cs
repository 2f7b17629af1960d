/*
 * Holds the state of the search page: the kind of result shown (tickets, diary, persons or
 * companies), the search text and the grid for that kind. The constructor sets the search-type
 * selector from the current controller and the searchedType request parameter. SetGrid maps a mode
 * string to a SearchMode, builds only the grid for that mode and loads its state. Grid and
 * ModeString both derive from Mode, which SetGrid assigns. Unknown mode strings fall back to
 * tickets ("request").
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SearchModel
    {
        public enum SearchMode
        {
            m_Tickets,
            m_Diary,
            m_Persons,
            m_Companies
        }

        /// <summary>
        /// A null or unknown string gives m_Tickets. This includes "node", "knowledge" and
        /// "software", which SetTypeAndText can produce but which have no SearchMode.
        /// </summary>
        public SearchMode GetMode(string mode)
        {
            switch (mode)
            {
                case "request":
                    {
                        return SearchMode.m_Tickets;
                    }
                case "diary":
                    {
                        return SearchMode.m_Diary;
                    }
                case "person":
                    {
                        return SearchMode.m_Persons;
                    }
                case "company":
                    {
                        return SearchMode.m_Companies;
                    }
            }

            return SearchMode.m_Tickets;
        }

        /// <summary>
        /// The inverse of GetMode for the four known modes.
        /// </summary>
        public string ModeString
        {
            get
            {
                switch (Mode)
                {
                    case SearchMode.m_Tickets: return "request";
                    case SearchMode.m_Diary: return "diary";
                    case SearchMode.m_Persons: return "person";
                    case SearchMode.m_Companies: return "company";
                }

                return "request";
            }
        }

        public SearchTicketsGrid ticketsGrid { get; protected set; }
        public SearchDiaryGrid diaryGrid { get; protected set; }
        public SearchPersonsGrid personsGrid { get; protected set; }
        public SearchCompaniesGrid companiesGrid { get; protected set; }

        /// <summary>
        /// Returns only the grid for the current Mode. The other three grid properties stay null
        /// unless SetGrid was called with their mode.
        /// </summary>
        public WebGrid Grid
        {
            get
            {
                switch (Mode)
                {
                    case SearchMode.m_Diary: return diaryGrid;
                    case SearchMode.m_Persons: return personsGrid;
                    case SearchMode.m_Companies: return companiesGrid;
                    default: return ticketsGrid;
                }
            }
        }

        public SearchMode Mode { get; protected set; }
        public string Text { get; set; }
        public bool FTSEnabled { get; protected set; }

        public string Type { get; set; }
        public string TypeText { get; set; }

        public SearchModel()
        {
            // Text starts out null and is passed to the grid that SetGrid builds, so it must be
            // set before SetGrid. The next line needs an active HTTP request whose route values
            // include "controller".
            Text = null;
            (Type, TypeText) = SetTypeAndText(HttpContext.Current.Request.RequestContext.RouteData.Values["controller"].ToString(), HttpContext.Current.Request.Params["searchedType"]);
        }

        /// <summary>
        /// Returns a pair of the type key and its localized label for the search selector.
        /// </summary>
        public (string, string) SetTypeAndText(string controller, string typeParam)
        {
            string type = "";
            string typeText = "";
            switch (controller)
            {
                case "Search":
                    // A missing searchedType gives "request". An unrecognised value is kept as the
                    // type but labelled Tickets; for example, "foo" gives ("foo", Tickets).
                    type = typeParam ?? "request";
                    switch (typeParam)
                    {
                        case "node":
                            typeText = Localization.Objects;
                            break;
                        case "company":
                            typeText = Localization.Organizations;
                            break;
                        case "person":
                            typeText = Localization.People;
                            break;
                        case "diary":
                            typeText = Localization.TicketsDiaries;
                            break;
                        case "request":
                        default:
                            typeText = Localization.Tickets;
                            break;
                    }
                    break;

                case "Diary":
                    // The diary is preselected only when full-text search is enabled for the
                    // viewer.
                    if (PersonPrincipal.CurrentPerson.GetCachedFTSEnabled())
                    {
                        type = "diary";
                        typeText = Localization.TicketsDiaries;
                    }
                    else
                    {
                        type = "request";
                        typeText = Localization.Tickets;
                    }
                    break;

                case "KnowledgeBase":
                case "Knowledge":
                    type = "knowledge";
                    typeText = Localization.Knowledges;
                    break;

                case "Object":
                case "Node":
                case "Objects":
                case "MyAsset":
                case "LinkDiagram":
                    // Object search is preselected only when asset management is activated and the
                    // viewer has an AM role; otherwise the page falls back to tickets.
                    if (ActivationHelper.IsAmActivated && PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole())
                    {
                        type = "node";
                        typeText = Localization.Objects;
                    }
                    else
                    {
                        type = "request";
                        typeText = Localization.Tickets;
                    }
                    break;
                case "Product":
                case "Software":
                case "SoftwareLicenses":
                case "SoftwareLicense":
                    if (ActivationHelper.IsAmActivated && PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole())
                    {
                        type = "software";
                        typeText = Localization.Software;
                    }
                    else
                    {
                        type = "request";
                        typeText = Localization.Tickets;
                    }
                    break;
                default:
                    // Any other controller gives tickets when the service desk is activated and
                    // the viewer has any of these ticket section roles; otherwise it gives
                    // objects.
                    bool isSD = ActivationHelper.IsSdActivated && PersonPrincipal.Current.LocalIdentity.Details.HaveAnySectionRole(
                        Database.tPerson.TicketRoles.SectionRequester
                        | Database.tPerson.TicketRoles.SectionSolver
                        | Database.tPerson.TicketRoles.SectionOperator
                        | Database.tPerson.TicketRoles.SectionManager
                        | Database.tPerson.TicketRoles.SectionReader
                        | Database.tPerson.TicketRoles.TicketSolver
                        | Database.tPerson.TicketRoles.TicketApprovalAuthority
                        | Database.tPerson.TicketRoles.SectionExceptionalSolver
                        | Database.tPerson.TicketRoles.TicketFollower);
                    type = isSD ? "request" : "node";
                    typeText = isSD ? Localization.Tickets : Localization.Objects;
                    break;
            }

            return (type, typeText);
        }

        public void SetGrid(string mode)
        {
            SetGrid(GetMode(mode));
        }

        public void SetGrid(SearchMode mode)
        {
            bool showViews = true;
            // Mode is set before the switch and before Grid is read, so LoadState runs on the grid
            // just created for this mode.
            Mode = mode;

            switch (Mode)
            {
                case SearchMode.m_Tickets:
                    ticketsGrid = new SearchTicketsGrid(Text);
                    break;
                case SearchMode.m_Diary:
                    diaryGrid = new SearchDiaryGrid(Text);
                    break;
                case SearchMode.m_Persons:
                    personsGrid = new SearchPersonsGrid(Text);
                    break;
                case SearchMode.m_Companies:
                    companiesGrid = new SearchCompaniesGrid(Text);
                    break;
            }

            Grid.LoadState();
            // showViews is never changed above, so views are always shown.
            Grid.ShowViews = showViews;
        }
    }
}

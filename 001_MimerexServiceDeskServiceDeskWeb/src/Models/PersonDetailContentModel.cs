/*
 * Builds the model for a person's detail page and the model of whichever tab is open. LoadDetail
 * stores the person and lets PersonHeaderDetailModel work out the visible tabs and the active one.
 * LoadTabDetail then creates a model for that tab only. Each tab model sets the partial view Path
 * it is drawn with and reads its data from the PersonDetailsModel or from the signed-in principal.
 * LoadDetail must run first, because LoadTabDetail reads the ActiveTab, PersonDetail and IsInModal
 * values that it sets.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Persons;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Net;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class PersonDetailContentModel : DetailBaseContentModel
    {
        public PersonDetailsModel PersonDetail { get; set; }
        public bool IsInModal { get; set; }

        public void LoadDetail(PersonDetailsModel personModel, string tab, bool modal)
        {
            // Reads iPersonId from personModel.PersonDetail, so that object must be present before
            // the header is built.
            Id = personModel.PersonDetail.iPersonId;
            PersonDetail = personModel;

            var headerModel = new PersonHeaderDetailModel();
            headerModel.LoadHeader(personModel, tab);

            // The header falls back to "general" when the requested tab is empty or not among the
            // viewer's visible tabs, so a hidden tab name in the URL opens the general tab.
            ActiveTab = headerModel.ActiveTab;
            IsInModal = modal;
            // Runs last because LoadTabDetail reads ActiveTab, PersonDetail and IsInModal, which
            // are all set above.
            TabDetail = LoadTabDetail();
        }

        public override DetailBaseTabDetailModel LoadTabDetail()
        {
            switch (ActiveTab)
            {

                case "general":
                    return new PersonGeneralTabModel(PersonDetail);
                case "organization":
                    return new PersonOrganizationTabModel(PersonDetail);
                case "subordinates":
                    return new PersonSubordinatesTabModel(PersonDetail);
                case "asset":
                    // Only the asset tab gets the modal flag; inside a modal it always uses the
                    // grid display.
                    return new PersonAssetTabModel(PersonDetail, IsInModal);
                case "documents":
                    // Takes no person argument: the documents tab reads the signed-in principal's
                    // node and locale, not the viewed person's.
                    return new PersonDocumentTabModel();
                default:
                    // Any ActiveTab value other than the five tab names gives a 400 Bad Request.
                    throw new CustomHttpException(HttpStatusCode.BadRequest);
            }
        }
    }

    public class PersonGeneralTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "general";

        public Database.tPerson Person { get; set; }
        public bool ShowManager { get; set; }

        public PersonGeneralTabModel(PersonDetailsModel model)
        {
            Path = "~/Views/Person/Detail/_General.cshtml";
            Person = model.PersonDetail;

            ShowManager = ShouldShowManager();
        }

        private bool ShouldShowManager()
        {
            // The manager is shown only when the viewer is in the person's account or has the
            // person as a subordinate, and the viewer may also read the manager's own record.
            return (PersonPrincipal.CurrentPerson.liAccountId == Person.liAccountId || PersonPrincipal.CurrentPerson.HaveSubordinate(Person.iPersonId)) &&
                   PersonPrincipal.CurrentPerson.CanReadPerson(Person.liPersonManagerPersonId);
        }
    }

    public class PersonOrganizationTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "organization";

        public Database.tAccount Account { get; set; }

        public PersonOrganizationTabModel(PersonDetailsModel model)
        {
            Path = "~/Views/Person/Detail/_Organization.cshtml";

            // Account stays null when the person has no account, so the organization view has to
            // handle a null Account.
            if ((model.PersonDetail != null) &&
                (model.PersonDetail.Account != null))
            {
                Account = model.PersonDetail.Account;
            }
        }
    }

    public class PersonSubordinatesTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "subordinates";

        public SubordinatesGrid Grid { get; set; }

        public PersonSubordinatesTabModel(PersonDetailsModel model)
        {
            Path = "~/Views/Person/Detail/_Subordinates.cshtml";

            Grid = new SubordinatesGrid(model.PersonDetail.iPersonId);
        }
    }

    public class MyAssetDisplayModel
    {
        /// <summary>
        /// Tiles is 0 and Grid is 1. ViewType keeps these as ints, and the 0/1 that
        /// GetMyAssetDisplayType computes maps onto them.
        /// </summary>
        public enum Type
        {
            Tiles,
            Grid
        }
    }

    public class PersonAssetTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "asset";

        public int UserNodeId { get; set; }
        public NodeTilesList NodeTilesList { get; set; }
        public NodeTilesList ResponsibleForAsset { get; set; }
        public MyAssetGrid Grid { get; set; }
        public int ViewType { get; set; }
        public bool IsInModal { get; set; }
        public PersonDetailsModel PersonDetail { get; set; }

        public PersonAssetTabModel(PersonDetailsModel model, bool isInModal)
        {
            PersonDetail = model;

            // A tree-only user always sees their own node, whichever person is viewed. Other
            // viewers see the node linked to the viewed person, or 0 when there is none.
            if (PersonPrincipal.Current.IsOnlyTreeUser)
            {
                UserNodeId = PersonPrincipal.Current.UserNodeId;
            }
            else
            {
                var nodePerson = Infrastructure.Person.GetNodePerson(model.PersonDetail);
                UserNodeId = nodePerson == null ? 0 : nodePerson.NodeId;
            }

            if (isInModal)
            {
                ViewType = (int)MyAssetDisplayModel.Type.Grid;
            }
            else
            {
                ViewType = GetMyAssetDisplayType();
            }

            // True only when the viewer owns none of the rights listed in CheckRightsForUser. The
            // value is passed on to whichever display gets built below.
            bool loadRights = CheckRightsForUser(UserNodeId, model.PersonDetail.iPersonId);

            // Only one display is built. In grid mode NodeTilesList and ResponsibleForAsset stay
            // null, and in tiles mode Grid stays null.
            if (ViewType == (int)MyAssetDisplayModel.Type.Grid)
            {
                Grid = new MyAssetGrid(UserNodeId, loadRights);
                Grid.LoadState();
            }
            else
            {
                NodeTilesList = new NodeTilesList(UserNodeId, loadRights, false);
                ResponsibleForAsset = new NodeTilesList(UserNodeId, loadRights, true);
            }

            IsInModal = isInModal;
            Path = "~/Views/Person/Detail/_Asset.cshtml";
        }

        /// <summary>
        /// Returns false when any of these holds: the node is the viewer's own node, the viewer is
        /// an AM admin, or the person is someone else who is the viewer's subordinate. For example,
        /// a viewer on their own node gets false.
        /// </summary>
        public static bool CheckRightsForUser(int userNodeId, int personId)
        {
            return !((userNodeId == PersonPrincipal.Current.UserNodeId) ||
                PersonPrincipal.CurrentPerson.IsAMAdmin() ||
                ((personId != PersonPrincipal.CurrentPersonId) && PersonPrincipal.CurrentPerson.HaveSubordinate(personId)));
        }

        /// <summary>
        /// Uses the stored profile value when there is one, and falls back to Tiles when its
        /// IntValue is null. With no stored value it counts the signed-in user's assets: 16 or more
        /// gives 1 (Grid), and 15 or fewer gives 0 (Tiles). It then saves that choice for a
        /// signed-in person (id &gt; 0), so later calls read it back instead of counting again.
        /// </summary>
        public static int GetMyAssetDisplayType()
        {
            Mimerex.API.Common.ProfileValue pv = null;
            if (PersonPrincipal.CurrentPersonId > 0)
            {
                pv = ProfileValue.Get(PersonPrincipal.CurrentPersonId, "Software\\ALC\\MIMEREX Asset Management\\WebApp\\ObjectsViewFormat");
            }

            if (pv == null)
            {
                int value = 0;

                Service.Common.IPersonService personService = new Service.Common.Implementation.PersonService();
                int objectsCount = personService.GetPersonAssetCount(PersonPrincipal.Current.UserNodeId, PersonPrincipal.CurrentPersonId);
                value = objectsCount > 15 ? 1 : 0;

                if (PersonPrincipal.CurrentPersonId > 0)
                {
                    ProfileValue.InsertOrUpdate(PersonPrincipal.CurrentPersonId, "Software\\ALC\\MIMEREX Asset Management\\WebApp\\ObjectsViewFormat", intVal: value);
                }
                return value;
            }

            return pv.IntValue ?? (int)MyAssetDisplayModel.Type.Tiles;
        }

        /// <summary>
        /// Works only in tiles mode; in grid mode ResponsibleForAsset is null.
        /// </summary>
        public bool IsResponsibleForAsset()
        {
            return ResponsibleForAsset.ChildNodeTiles.Count > 0;
        }
    }

    public class PersonDocumentTabModel : DetailBaseTabDetailModel
    {
        public const string TabName = "documents";

        public MyDocumentsGrid Grid { get; set; }
        public string WorkflowText { get; set; }
        public int DocumentsCount { get; protected set; }
        public bool RequireUserAuthentication { get; set; }

        public PersonDocumentTabModel()
        {
            Path = "~/Views/Person/Detail/_Documents.cshtml";

            // AM admins and asset managers get the advanced documents grid; all other users get
            // the plain one.
            if (PersonPrincipal.Current.LocalIdentity.Details.IsAMAdmin() || PersonPrincipal.Current.LocalIdentity.Details.IsAssetManager())
            {
                Grid = new MyDocumentsAdvancedGrid();
            }
            else
            {
                Grid = new MyDocumentsGrid();
            }

            Service.AM.IMyDocumentsService myDocumentsService = new Service.AM.Implementation.MyDocumentsService();
            DocumentsCount = myDocumentsService.GetUserProtocolsCount(PersonPrincipal.Current.UserNodeId);
            WorkflowText = myDocumentsService.GetLocalizedHeading(PersonPrincipal.CurrentPerson.LocaleId());
            RequireUserAuthentication = Database.TransferConfirmAlertConfig.Get().RequireUserAuthentication;
        }
    }
}

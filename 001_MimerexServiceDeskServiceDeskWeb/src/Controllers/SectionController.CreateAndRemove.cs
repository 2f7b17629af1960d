/*
 * Serves the administration page that creates a service desk section, plus JSON endpoints for
 * sections. Create fills a new section's edit model. When parentSectionId is nonzero it copies
 * contact, ticket-type, tile colour and other settings from that parent. It also converts the tile
 * colour between the stored integer and the #RRGGBB text the view uses. RemoveOrRecover applies a
 * flag to a section, while GetCurrentUserSolverRights and GetFirstState answer GET requests with
 * JSON about a section.
 */
using System.Linq;
using System.Drawing;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ListRecord;
using System.Web.Mvc;
using System.Web.SessionState;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    public partial class SectionController : Infrastructure.Controller
    {
        /// <summary>
        /// Renders the shared Edit view with only an OK submit command and no navigation;
        /// createSection only chooses which help page is linked.
        /// </summary>
        private ActionResult EditView(SectionEditModel model, bool createSection)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/" + (createSection ? "create_service" : "edit"));
            ViewBag.NoNav = true;
            return View(@"~/Views/Section/Edit.cshtml", model);
        }

        [AccessAuthorize(Roles = "Administrator,SettingsManager")]
        public ActionResult Create(int parentSectionId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/service/create-service");
            SectionEditModel model = new SectionEditModel();
            model.ShowInServiceCatalog = true;
            // Zero means a top-level section. Otherwise the model takes the parent's settings, and
            // iHdSectionId is set to 0 for the section being created.
            if (parentSectionId != 0)
            {
                var parentSection = SectionEditModel.Get(parentSectionId);
                model.iHdSectionId = 0;
                model.liHdSectionParentHdSectionId = parentSectionId;
                model.sHdSectionMessageTagPrefix = parentSection.sHdSectionMessageTagPrefix;
                model.sHdSectionMessageTagSuffix = parentSection.sHdSectionMessageTagSuffix;
                model.sHdSectionEmail = parentSection.sHdSectionEmail;
                model.sHdSectionPhone = parentSection.sHdSectionPhone;
                model.TicketTypeId = parentSection.TicketTypeId;
                model.TileColor = parentSection.TileColor;
                model.sHdSectionUserShowFields = parentSection.sHdSectionUserShowFields;
                model.nHdSectionUserReopenDays = parentSection.nHdSectionUserReopenDays;
                model.liHdSectionBuildingId = parentSection.liHdSectionBuildingId;
            }
            else
            {
                model.TicketTypeId = 1;
                model.nHdSectionUserReopenDays = 9999; //kvuli validaci
            }

            if (model.TileColor.HasValue)
            {
                // The stored integer keeps red in the low byte, so red and blue are swapped before
                // the hex text is built. For example, 0x0000FF becomes #FF0000.
                System.Drawing.Color originalColor = System.Drawing.Color.FromArgb(model.TileColor.Value);
                System.Drawing.Color swappedColor = System.Drawing.Color.FromArgb(originalColor.B, originalColor.G, originalColor.R);
                model.TileColorHex = "#" + swappedColor.R.ToString("X2") + swappedColor.G.ToString("X2") + swappedColor.B.ToString("X2");
            }
            else if (model.AllColors.Any())
            {
                // With no parent colour, the first palette entry is preselected; with no live service's colour
                // (a new database), the default tile colour (below).
                model.AllColors.FirstOrDefault().Selected = true;
                // FirstOrDefault cannot return null here because Any() was checked just above.
                model.TileColorHex = "#" + model.AllColors.FirstOrDefault().Value;
                Color C = ColorTranslator.FromHtml(model.TileColorHex);
                // Reverses the swap so the integer matches the stored layout: #FF0000 gives the
                // hex text 0000FF, which parses to 255.
                var hexColor = C.B.ToString("X2") + C.G.ToString("X2") + C.R.ToString("X2");
                model.TileColor = int.Parse(hexColor, System.Globalization.NumberStyles.HexNumber);
            }
            else
            {
                model.TileColor = tHdSection.DefaultTileColor;
                model.TileColorHex = "#" + model.TileColorHexaString;
            }
            return View("Edit", model);
        }

        [HttpPost]
        [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager")]
        public ActionResult RemoveOrRecover(int sectionId, bool removeSection)
        {
            // The flag chooses between removing and recovering the section, and the reply is
            // always the constant 1.
            tHdSection.RemoveOrRecoverSection(sectionId, removeSection);
            return Json(1);
        }

        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetCurrentUserSolverRights(int? sectionId)
        {
            // Every flag except userIsSectionSolver is forced to false unless this solver
            // assignment setting is on.
            bool solverSettingsExist = API.Common.DbProperty.AssignToSolverChecked;
            // sectionId must be supplied, because .Value on a null nullable throws
            // InvalidOperationException.
            bool checkUserIsSectionSolver = tPerson.IsSectionSolver(PersonPrincipal.CurrentPersonId, sectionId.Value);
            bool checkUserIsSectionSolverAnyRole = solverSettingsExist && PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole();
            bool passRequestToOperator = solverSettingsExist && API.Common.DbProperty.PassRequestToOperator; //rights to edit workflow

            // AllowGet is needed because MVC refuses to return JSON results to GET requests by
            // default.
            return Json(new
            {
                userIsSectionSolver = checkUserIsSectionSolver,
                userIsSectionSolverAnyRole = checkUserIsSectionSolverAnyRole,
                passRequestToOperator = passRequestToOperator,
                isServiceOptions = solverSettingsExist && checkUserIsSectionSolver //rights to edit SO per section
            }, JsonRequestBehavior.AllowGet);
        }

        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public ActionResult GetFirstState(int? sectionId)
        {
            // sectionId has the same precondition here: a null value throws before any lookup.
            var firstAfterAssignState = tHdSection.GetFirstStateAfterAssign(sectionId.Value);
            // When no state is found, id falls back to 0 and srgrId is null.
            return Json(new
            {
                id = firstAfterAssignState?.id ?? 0,
                srgrId = firstAfterAssignState?.SolverGroupRoleId
            }, JsonRequestBehavior.AllowGet);
        }
    }
}

/*
 * Handles the posted new-ticket form and the ticket-template helpers around it. New wraps the
 * posted view model in a RecordTicketModel, reads custom columns and runs a chain of checks that
 * add errors to ModelState. If any check fails, or ticket creation throws a known exception, the
 * same form is redrawn through ReturnAndPrepareViewModelRecordTicket. Otherwise it redirects to a
 * popup closer, the new ticket or the ticket list. The other actions return the template picker
 * partial view, a template's solver and solver group as JSON (read with a Dapper query), a
 * computed priority, and a tile list of recently displayed tickets.
 */
using Mimerex.API.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.API.SD.Model;
using static Mimerex.Global.Performance.Models.AppOperation;
using AutoMapper;
using Castle.Core.Internal;
using Dapper;
using Newtonsoft.Json;
using NPOI.Util;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.TicketTemplates;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    public partial class TicketController : Infrastructure.Controller
    {
        [Infrastructure.Attributes.RequireMode("default")]
        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult New(RecordTicketViewModel viewModel)
        {
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/requests/new-request");
            // Stays 0 unless CreateTicket returns; every catch returns before the redirects below
            // read it.
            int ticketId = 0;
            var model = new Models.Ticket.RecordTicketModel(viewModel);

            try
            {
                //prepared View object from static class - due to container
                ViewBag.Navigation = Models.Commands.CommandsWrapper.SetCommands(Models.Commands.CommandsForPage.NewTicket, PersonPrincipal.CurrentPersonId);

                // Set before any validation, so the flag is present whether the form is redrawn or
                // not.
                ViewBag.canUseTemplates = true;

                try
                {
                    // Custom columns are prepared first, then filled from the request fields under
                    // the "Custom" prefix, with problems recorded in ModelState.
                    model.PrepareCustomColumns(HttpContext, ModelState);

                    model.CustomColumns.FetchValues(ControllerContext.HttpContext, "Custom", ModelState);
                }
                catch (FormatException ex)
                {
                    // A FormatException whose message equals CustomColumns.ModelErrorException
                    // adds nothing here; any other format error becomes a form-level error.
                    // Validation continues in both cases.
                    if (!ex.Message.Equals(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.CustomColumns.ModelErrorException))
                    {
                        ModelState.AddModelError(string.Empty, ex);
                    }
                } 

                model.CheckRequiredColumns(HttpContext, ModelState);

                // A section is valid only if its id is positive, it is not a folder and it has no
                // TargetHdSectionId.
                if (model.ViewModel.liHdTicketHdSectionId < 1 || model.Section.bHdSectionFolder || model.Section.TargetHdSectionId.HasValue)
                {
                    ModelState.AddModelError("liHdTicketHdSectionId", Localization.ChooseSection);
                }

                // A name is required only when the chosen section has no ticket name template; a
                // null or empty template counts as none.
                if (string.IsNullOrEmpty(model.ViewModel.sHdTicket) && string.IsNullOrEmpty(API.SD.Ticket.GetTicketNameTemplate(model.ViewModel.liHdTicketHdSectionId)))
                {
                    ModelState.AddModelError("sHdTicket", Localization.EnterRequestName);
                }

                // An SLA must be chosen (id 1 or higher), and the requester must have it for this
                // section according to tPerson.HasSla.
                if(model.ViewModel.liHdTicketSlaId < 1 || !Models.Database.tPerson.HasSla(model.ViewModel.liHdTicketUserPersonId, model.ViewModel.liHdTicketHdSectionId, model.ViewModel.liHdTicketSlaId))
                {
                    ModelState.AddModelError("liHdTicketSlaId", Localization.ChooseSla);
                }

                if (string.IsNullOrEmpty(model.ViewModel.RequesterContacts.sPerson))
                {
                    ModelState.AddModelError("RequesterContacts.sPerson", Localization.EnterNameAndSurname);
                }

                // When the ticket is recorded for a requester other than the current user, an act
                // kind must be chosen; -1 means none was picked.
                if(PersonPrincipal.CurrentPersonId != model.ViewModel.liHdTicketUserPersonId && model.ViewModel.StartingActKind == -1)
                {
                    ModelState.AddModelError("StartingActKind", Localization.ChooseActKind);
                }
                
                // Only the first failing requested-for check adds an error: no person chosen, then
                // no SLA for that person, then no requester authority. The authority check tests
                // the requester (liHdTicketUserPersonId), not the requested-for person.
                if(model.ViewModel.RequestedForEnabled && !model.ViewModel.RequestedForSuggestionHelper.HasValue)
                {
                    ModelState.AddModelError("RequestedForSuggestionHelper", Localization.FillInThisField);
                }
                else if(model.ViewModel.RequestedForEnabled && model.ViewModel.RequestedForSuggestionHelper.HasValue && 
                    !Models.Database.tPerson.HasSla(model.ViewModel.RequestedForSuggestionHelper.Value, model.ViewModel.liHdTicketHdSectionId, model.ViewModel.liHdTicketSlaId))
                {
                    ModelState.AddModelError("RequestedForSuggestionHelper", Localization.RequestedForNoSLA);
                }
                else if(model.ViewModel.RequestedForEnabled && model.ViewModel.RequestedForSuggestionHelper.HasValue && !Models.Database.tPerson.IsPersonTicketRequesterAuthority(model.ViewModel.liHdTicketUserPersonId))
                {
                    ModelState.AddModelError ("RequestedForSuggestionHelper", Localization.RequesterIsNotTicketRequestAuthority);
                }

                if (model.ViewModel.Assign)
                {
                    // A solver group is required only when the section and requester have at least
                    // one solver group.
                    if (Models.Database.tRole.GetSolverGroups(model.ViewModel.liHdTicketHdSectionId, model.ViewModel.liHdTicketUserPersonId)
                        .Any() && !model.ViewModel.SolverGroupId.HasValue)
                    {
                        ModelState.AddModelError("SolverGroupId", Localization.ChooseSolverGroup);
                    }

                    // Mode 2 requires a specific solver person.
                    if (model.ViewModel.SolverAssignMode == 2 && !model.ViewModel.SolverPersonId.HasValue)
                    {
                        ModelState.AddModelError("SolverPersonId", Localization.ChoosePerson);
                    }

                    if(model.ViewModel.SolverAssignMode == 1)
                    {
                        // In mode 1 any posted solver person is cleared, so CreateTicket receives
                        // no person id.
                        model.ViewModel.SolverPersonId = null;
                    }
                }

                if(model.ViewModel.Cost != null && model.ViewModel.Cost.Visible)
                {
                    try
                    {
                        // TryValidate signals a failure by throwing ValidationException, whose
                        // Field becomes the ModelState key.
                        model.ViewModel.Cost.TryValidate();
                    }
                    catch (ValidationException ex)
                    {
                        ModelState.AddModelError(ex.Field, ex.Message);
                    }
                }

                // Every check above runs before this point, so the redrawn form shows all errors
                // at once.
                if(!ModelState.IsValid)
                {
                    return ReturnAndPrepareViewModelRecordTicket(model);
                }

                // CreateTicket can still throw the exceptions handled below; each one is turned
                // into ModelState errors and the form is redrawn.
                ticketId = ticketService.CreateTicket(model.ViewModel, model.CustomColumns, Url);
            }
            catch(RequiredFieldsException ex) when (ex.Fields != null && ex.Fields.Any())
            {
                if(ex.Fields != null && ex.Fields.Any())
                {
                    foreach (var field in ex.Fields)
                    {
                        // Each mandatory field is mapped to the key the form uses. Ticket objects
                        // go to "Objects.ObjectId". A tHdTicketCust column named "c1" gets both
                        // "custom.c1.Value" and "custom.c1". Any other field uses its column name.
                        if (field.sTable == "tHdTicket" && field.sColumn == "Objects")
                        {
                            ModelState.AddModelError("Objects.ObjectId", string.Format(Localization.FieldIsMandatory, field.LocalizedTitle));
                        }
                        else if (field.sTable == "tHdTicketCust")
                        {
                            ModelState.AddModelError("custom." + field.sColumn + ".Value", string.Format(Localization.FieldIsMandatory, field.LocalizedTitle));
                            ModelState.AddModelError("custom." + field.sColumn, string.Format(Localization.FieldIsMandatory, field.LocalizedTitle));
                        }
                        else
                        {
                            ModelState.AddModelError(field.sColumn, string.Format(Localization.FieldIsMandatory, field.LocalizedTitle));
                        }
                    }
                }
                else
                {
                    ModelState.AddModelError("", RequiredFieldsExtensions.GetNewTicketMessage(ex));
                }

                return ReturnAndPrepareViewModelRecordTicket(model);
            }
            catch(Models.Exceptions.RequiredFieldsException ex)
            {
                // Gives a single form-level message built from MessageNoLink instead of per-field
                // errors.
                ModelState.AddModelError(string.Empty, ex.MessageNoLink);
                return ReturnAndPrepareViewModelRecordTicket(model);
            }
            catch (FormatException ex)
            {
                // Applies the same message filter as the inner catch to format errors raised
                // outside it, for example during CreateTicket.
                if (!ex.Message.Equals(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.CustomColumns.ModelErrorException))
                {
                    ModelState.AddModelError(string.Empty, ex);
                }
                return ReturnAndPrepareViewModelRecordTicket(model);
            }
            catch(ValidationException ex)
            {
                ModelState.AddModelError(ex.Field, ex.Message);
                return ReturnAndPrepareViewModelRecordTicket(model);
            }
            catch (Mimerex.API.Common.Exceptions.MissingPermissionException ex)
            {
                ModelState.AddModelError(string.Empty, ex);
                return ReturnAndPrepareViewModelRecordTicket(model);
            }

            //if popup -> close and reload hint window
            if (model.ViewModel.Popup)
            {
                // In popup mode the flow redirects to PopupEmpty with the new ticket id and skips
                // the performance headers below.
                return RedirectToAction("Index", "PopupEmpty", new { ticketId = ticketId, popupName = "ticket" });                
            }

            // Performance headers are added only after a non-popup creation, tagged with the new
            // TicketId.
            Infrastructure.PerformanceHelper.AddPerformanceHeaders(Response, OperationType.TicketCreated, new List<Global.Performance.Models.AppOperationData>() { new Global.Performance.Models.AppOperationData("TicketId", ticketId) }, this);

            // Opens the new ticket only if the current user may read it; otherwise the flow falls
            // back to the ticket list.
            if (PersonPrincipal.Current.LocalIdentity.Details.CanReadTicket(ticketId))
            {
                return RedirectToAction("Index", new { id = ticketId});
            }

            return RedirectToAction("Index", "Tickets");
        }

        private ActionResult ReturnAndPrepareViewModelRecordTicket(Models.Ticket.RecordTicketModel model)
        {
            // Prepares the form data for the current person's locale, then returns the same view
            // with the posted values and the ModelState errors.
            model.ViewModel.PrepareFormData(PersonPrincipal.CurrentPerson.LocaleId(), true);
            return View(model.ViewModel);
        }

        public ActionResult UseTicketTemplate(int? requesterId, int? linkedTicketId, int? relCompositeId, bool showWarningBeforeOk = false, bool serviceCatalogueUsed = false, bool selectAllTemplates = false)
        {
            UseTicketTemplateModel model;

            if (requesterId.HasValue)
            {
                // With an explicit requester, selectAllTemplates is not passed to the model; it
                // only applies when the current person is the requester.
                model = new UseTicketTemplateModel(requesterId.Value);
                ViewBag.selectedRequester = requesterId;
            }
            else
            {
                model = new UseTicketTemplateModel(PersonPrincipal.CurrentPersonId, selectAllTemplates);
                ViewBag.selectedRequester = PersonPrincipal.CurrentPersonId;
            }

            if (linkedTicketId.HasValue)
            {
                model.LinkedTicketId = linkedTicketId.Value;
            }

            if (relCompositeId.HasValue)
            {
                model.RelCompositeId = relCompositeId.Value;
            }

            // The optional linked ticket and composite ids are copied only when supplied; the
            // service-catalogue and warning flags are always set.
            model.Grid.ServiceCatalogueUsed = serviceCatalogueUsed;

            model.ShowWarningBeforeOk = showWarningBeforeOk;

            return PartialView("_UseTicketTemplate", model);
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult UseTicketTemplate(UseTicketTemplateModel model)
        {
            return new EmptyResult();
        }

        public ActionResult GetTicketTemplateSolverAndSolverGroup(int ticketTemplateId)
        {
            // GetTicketTemplateData returns null when no row matches the id.
            TicketTemplate model = GetTicketTemplateData(ticketTemplateId);

            return Json(
            new
            {
                solverId = model.SolverId,
                solverGroupId = model.SolverGroupId
            }, JsonRequestBehavior.AllowGet);
        }

        private TicketTemplate GetTicketTemplateData(int ticketTemplateId)
        {
            // The query runs on the connection and transaction of the current ConnectionScope. The
            // id is passed as the Dapper parameter @ticketTemplateId, and FirstOrDefault keeps at
            // most one row.
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<TicketTemplate>(
                    $@"
                    SELECT * FROM TicketTemplate T
                    WHERE T.id = @ticketTemplateId",
                    new
                    {
                        ticketTemplateId = ticketTemplateId,
                    },
                    scope.Transaction)
                    .FirstOrDefault();
            }
        }

        public JsonResult PriorityCalculator(int? impactColumnValueId, int? urgencyColumnValueId, int sectionId = 0)
        {
            int priority;
            // A positive sectionId whose section hides impact and urgency yields the default
            // priority. A sectionId of 0 skips this check.
            if (sectionId > 0 && !tHdSection.IsShowingImpactOrUrgency(sectionId))
            {
                priority = TicketPriority.Default();
            }
            else
            {
                // Missing inputs fall back to the default impact or urgency column value. For
                // example, impact null and urgency 5 calls
                // PriorityCalculator(DefaultImpact.iColumnValueId, 5).
                priority = TicketPriority.PriorityCalculator(impactColumnValueId ?? tHdTicket.DefaultImpact.iColumnValueId, urgencyColumnValueId ?? tHdTicket.DefaultUrgency.iColumnValueId);
            }

            return Json(priority, JsonRequestBehavior.AllowGet);
        }

        private List<BaseTileModel> GetLastDisplayedTicketsList()
        {
            List<BaseTileModel> tiles = new List<BaseTileModel>();
            List<TicketsTileModel> lastTickets = tHdTicket.GetLastDisplayedTickets(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);

            // Every ticket tile is marked DontUseHref before being returned.
            lastTickets.ForEach(x => x.DontUseHref = true);

            // A group-name row with Id -1 always comes first, so an empty ticket history still
            // returns one tile.
            tiles.Add(new BaseTileModel()
            {
                Id = -1,
                Name = Localization.LastDisplayedTickets,
                HideIcon = true,
                RowType = SuggestionRowType.GroupName
            });

            tiles.AddRange(lastTickets);

            return tiles;
        }
    }
}

/*
 * Administers the rules applied to received messages: it shows one rule, creates and edits rules,
 * and changes a rule's place in the rule order. Create asks ReceivedMessageRuleEditModel for id 0,
 * and both it and the GET Edit render the Edit view. The posted Edit validates the model, clears
 * the fields of disabled options, and stores the rule through ReceivedMessageRule.CreateOrUpdate.
 * It then redirects to the popup closer or to the detail page. MoveUp and MoveDown shift a rule by
 * one place through ReceivedMessageRule.MoveRule.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ReceivedMessageRules;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Admin
{
    [AccessAuthorize(Roles = "Administrator,SectionAdmin,SettingsManager", RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class ReceivedMessageRuleController : Infrastructure.Controller
    {
        public ReceivedMessageRuleController() : base(SiteIds.ReceivedMessageRules, AppIds.Admin)
        {
        }

        public ActionResult Index(int ruleId)
        {
            var model = ReceivedMessageRuleDetailsModel.Get(ruleId);
            // Detail commands are set only when Get returned a rule with a positive id; otherwise
            // the view gets no navigation.
            if (model.id > 0)
            {
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.CommandsForReceivedMessageRuleDetail, ruleId, null);
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/-/detail");

            return View("~/Views/ReceivedMessageRule/Detail.cshtml", model);
        }

        public ActionResult Create()
        {
            var model = ReceivedMessageRuleEditModel.Get(0);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/roles-messages/create-roles-messages");

            return View("Edit", model);
        }

        public ActionResult Edit(int ruleId)
        {
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null, null);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/roles-messages/detail/edit");

            return View(ReceivedMessageRuleEditModel.Get(ruleId));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(ReceivedMessageRuleEditModel model, bool isPopup)
        {
            // When validation fails, the form is shown again with the popup flag kept, so the next
            // post can still pick the right redirect. Id 0 marks a rule being created and selects
            // the create help page.
            if (!model.Validate(ModelState))
            {
                ViewBag.isPopup = isPopup;
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitOk, null, null);
                ViewBag.NoNav = true;

                if (model.id == 0)
                {
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/roles-messages/create-roles-messages");
                }
                else
                {
                    ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/administration/service-desk/roles-messages/detail/edit");
                }            

                return View(model);
            }

            // The mail and move values are cleared when those options are off, so the stored rule
            // keeps no leftovers from a disabled action.
            if (!model.SendMessage)
            {
                model.MailTo = null;
                model.MailSubject = null;
                model.MailText = null;
            }

            if (!model.MoveRequestToService)
            {
                model.MoveToSectionId = null;
            }

            ReceivedMessageRule.CreateOrUpdate(model);
            // The redirect uses model.id as it stands after CreateOrUpdate. Popups go to
            // PopupEmpty with openerId "receivedMessageRule"; full pages go to the rule detail.
            if (isPopup)
                return RedirectToAction("Index", "PopupEmpty", new { id = model.id, openerId = "receivedMessageRule" });
            else
                return RedirectToAction("Index", "ReceivedMessageRule", new { ruleId = model.id });
        }

        /// <summary>
        /// Move rule up
        /// </summary>
        public ActionResult MoveUp(int position)
        {
            // Moves the rule from position to position - 1, for example 5 to 4. The reply is 1
            // whenever MoveRule returns without throwing.
            ReceivedMessageRule.MoveRule(position, position - 1);
            return Json(1);
        }

        /// <summary>
        /// Move rule down
        /// </summary>
        public ActionResult MoveDown(int position)
        {
            // Same as MoveUp but towards position + 1, for example 5 to 6.
            ReceivedMessageRule.MoveRule(position, position + 1);
            return Json(1);
        }
    }
}

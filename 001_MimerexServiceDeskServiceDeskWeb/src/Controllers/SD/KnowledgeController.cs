/*
 * Serves knowledge-base articles through ASP.NET MVC actions that view, create, edit, remove and
 * restore them. Each action first checks a right of PersonPrincipal.CurrentPerson and throws a
 * CustomHttpException with Forbidden when the check fails. New and the GET Edit both render the
 * shared Edit.cshtml form, which posts back to the POST Edit. The POST Edit stamps modifier and
 * timestamps, validates, requires attached sections for non-root administrators, then calls
 * Execute and redirects. Whenever that form is shown again after a failed post, the article's
 * attachments are reloaded into the model first.
 */
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    /// <summary>
    /// The module requirement applies to every action in addition to each action's own permission
    /// check.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class KnowledgeController : Infrastructure.Controller
    {
        /// <summary>
        /// Used only by New, to look up the display name of a preselected section.
        /// </summary>
        private readonly ISectionService sectionService;

        /// <summary>
        /// Sets the default heading, which most actions then replace with their own.
        /// </summary>
        public KnowledgeController(ISectionService sectionService) : base(SiteIds.KnowledgeBase, AppIds.SD)
        {
            ViewBag.Heading = Localization.KnowledgeBase;
            this.sectionService = sectionService;
        }

        /// <summary>
        /// The search text reaches the view only when it is non-empty.
        /// </summary>
        public ActionResult Index(int id, string searchedText = "")
        {
            if (!string.IsNullOrEmpty(searchedText))
            {
                ViewBag.SearchedText = searchedText;
            }

            // The read check runs before the zero-id shortcut below, so an id of 0 must still pass
            // CanReadKnowledge(0) before it gets the empty result.
            if (!PersonPrincipal.CurrentPerson.CanReadKnowledge(id))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDeniedToKnowledge);
            }

            if (id != 0)
            {
                Knowledge knowledge = new Knowledge();

                // A null article becomes an EntityNotFoundException for the requested id.
                knowledge = Knowledge.GetArticle(id, false) ?? throw new EntityNotFoundException(id);

                // Persons lacking knowledge rights are refused only when the article is removed
                // (Removed is set); they can still open an article that is not removed.
                if(!Knowledge.HaveKnowledgeRights(id, PersonPrincipal.CurrentPerson.iPersonId))
                {
                    if (knowledge.Removed != null)
                    {
                        throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDeniedToKnowledge);
                    }
                }

                CultureInfo ci = CultureInfo.CurrentCulture;
                // Passes the current culture's name, such as "en-US", to the view as a string.
                ViewBag.ci = ci.ToString();
                ViewBag.Heading = knowledge.sArticle;
                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/knowledge");

                //prava na prihlaseneho uzivatele
                if (PersonPrincipal.CurrentPerson.CanManageKnowledges())
                {
                    // Only knowledge managers get the page's command navigation.
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.IndexKnowledge, id);
                }

                // Ajax requests get a partial view flagged as a popup; normal requests get the
                // full page.
                if (IsAjaxRequest)
                {
                    knowledge.isPopup = true;
                    return PartialView(knowledge);
                }
                else
                {
                    knowledge.isPopup = false;
                    return View(knowledge);
                }
            }
            else
            {
                return new EmptyResult();
            }
        }

        /// <summary>
        /// Requires the general manage right, because no article exists yet to check target rights
        /// against.
        /// </summary>
        public ActionResult New(int sectionId = 0)
        {
            if (!PersonPrincipal.CurrentPerson.CanManageKnowledges())
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDeniedToKnowledgeCreate);
            }

            Knowledge tmpKnowledge = new Knowledge();

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewKnowledge);

            // A positive section id preselects that section: for sectionId 7,
            // AttachedToServicesIds becomes "7" and its name is fetched in the person's locale.
            if (sectionId > 0)
            {
                tmpKnowledge.AttachedToServicesIds = sectionId.ToString();
                tmpKnowledge.AttachedToServices = sectionService.GetSectionNames(new List<int> { sectionId }, PersonPrincipal.CurrentPerson.LocaleId(), 1);
            }

            // New articles start with an order value of 10.
            tmpKnowledge.Order = 10;

            ViewBag.Heading = Localization.NewKnowledge;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/manage/new-knowledge");

            // Uses the edit form; the POST Edit treats an iArticleId of 0 as a new article.
            return View("~/Views/Knowledge/Edit.cshtml", tmpKnowledge);
        }

        public ActionResult Edit(int id)
        {
            if (!PersonPrincipal.CurrentPerson.CanManageTargetKnowledge(id))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDeniedToKnowledgeEdit);
            }

            Knowledge model = new Knowledge();

            // Loads the article with the second argument true, unlike Index, which passes false.
            model = Knowledge.GetArticle(id, true) ?? throw new EntityNotFoundException(id);

            (model.AttachedToServices, model.AttachedToServicesIds) = Knowledge.getAttachedToServices(id);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewKnowledge);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/manage/edit-knowledge");

            // When the article has no HTML body, one is built from mArticle with StringLib helpers
            // so the editor has content to show.
            if (model.HtmlArticle == null)
            {
                model.HtmlArticle = StringLib.LinesForParagraphs(StringLib.HtmlEncode2(model.mArticle, true));
            }

            ViewBag.Heading = Localization.EditKnowledge;

            return View("~/Views/Knowledge/Edit.cshtml", model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(Knowledge model)
        {
            // New articles (id 0) need the general manage right; existing ones need the manage
            // right for that specific article.
            if (model.iArticleId == 0 ? !PersonPrincipal.CurrentPerson.CanManageKnowledges() : !PersonPrincipal.CurrentPerson.CanManageTargetKnowledge(model.iArticleId))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDeniedToKnowledgeEdit);
            }

            //natvrdo pridam aktualny datum a kto to ruchal
            model.ModifierPersonId = PersonPrincipal.CurrentPersonId;
            // Modifier and modification time are set on the server, overwriting any posted values.
            model.dArticleModified = System.DateTime.Now.ToUtc();
            // Clears the section error flag so that it shows only when the section check below
            // fails.
            model.ShowErrorMessageForServices = false;
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewKnowledge);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/manage/edit-knowledge");


            // Only new articles get an author, a creation time and the new-knowledge help page.
            if (model.iArticleId == 0)
            {
                model.liArticleAuthorPersonId = PersonPrincipal.CurrentPersonId;
                model.dArticleCreated = System.DateTime.Now.ToUtc();

                ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/manage/new-knowledge");
            }

            // When validation fails, the attachments are reloaded before the form is shown again.
            if (!Validate(ref model))
            {
                model.knowledgeAttachments = Knowledge.GetKnowledgeAttachments(model.iArticleId, false, true);
                return View("~/Views/Knowledge/Edit.cshtml", model);
            }

            // Persons other than the knowledge-base root administrator must attach at least one
            // section; an empty value or "-1" counts as none.
            if (!PersonPrincipal.CurrentPerson.IsKnowledgeBaseRootAdministrator())
            {
                if (string.IsNullOrEmpty(model.AttachedToServicesIds) || model.AttachedToServicesIds == "-1")
                {
                    model.ShowErrorMessageForServices = true;
                    model.knowledgeAttachments = Knowledge.GetKnowledgeAttachments(model.iArticleId, false, true);
                    return View("~/Views/Knowledge/Edit.cshtml", model);
                }
            }


            try
            {
                // The redirect below uses iArticleId as it stands after Execute.
                model.Execute();
                if (model.Popup)
                {
                    return View("PopupEmpty");
                }
                else
                {
                    // Persons with any role in any section go to the article; everyone else goes
                    // to the knowledge-base index.
                    if (PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole())
                    {
                        return RedirectToAction("Index", "Knowledge", new { id = model.iArticleId });
                    }
                    else
                    {
                        return RedirectToAction("Index", "KnowledgeBase");
                    }
                }
            }
            catch (Models.Exceptions.ValidationException ex)
            {
                // A ValidationException from Execute becomes a form-level error with an empty key,
                // and the form is shown again; other exceptions propagate.
                model.knowledgeAttachments = Knowledge.GetKnowledgeAttachments(model.iArticleId, false, true);
                ModelState.AddModelError(String.Empty, ex.Message);
                return View("~/Views/Knowledge/Edit.cshtml", model);
            }
        }

        [HttpPost]
        public ActionResult ShowArticleSections(string sectionIds)
        {
            // ArticleHdSectionsModel builds the section list from the posted string of ids.
            var model = new ArticleHdSectionsModel(sectionIds);
            return PartialView("~/Views/Sections/_SectionsList.cshtml", model);
        }

        /// <summary>
        /// After the target-manage check, removal runs through a fresh Knowledge instance and
        /// returns an empty body on success.
        /// </summary>
        public ActionResult Remove(int id)
        {
            if (!PersonPrincipal.CurrentPerson.CanManageTargetKnowledge(id))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDeniedToKnowledgeEdit);
            }

            try
            {
                Knowledge tmp = new Knowledge();
                tmp.Remove(id);
                return new EmptyResult();
            }
            catch (Exception ex)
            {
                // Any failure is turned into an HTTP 500 that carries the original message.
                throw new HttpException(500, ex.Message);
            }
        }

        /// <summary>
        /// Mirrors Remove with the same rights check and error handling, but calls RestoreRemoved.
        /// </summary>
        public ActionResult Restore(int id)
        {
            if (!PersonPrincipal.CurrentPerson.CanManageTargetKnowledge(id))
            {
                throw new CustomHttpException(HttpStatusCode.Forbidden, Localization.AccessDeniedToKnowledgeEdit);
            }

            try
            {
                Knowledge tmp = new Knowledge();
                tmp.RestoreRemoved(id);
                return new EmptyResult();
            }
            catch (Exception ex)
            {
                throw new HttpException(500, ex.Message);
            }
        }

        /// <summary>
        /// Checks every rule instead of stopping at the first, so all missing fields get messages
        /// at once; model-binding errors also make the result false.
        /// </summary>
        private bool Validate(ref Knowledge model)
        {
            bool isValid = true;

            if (!ModelState.IsValid)
            {
                isValid = false;
            }

            if (string.IsNullOrEmpty(model.sArticle))
            {
                ModelState.AddModelError("sArticle", Localization.EnterKnowledgeName);
                isValid = false;
            }

            if (string.IsNullOrEmpty(model.HtmlArticle))
            {
                ModelState.AddModelError("HtmlArticle", Localization.EnterKnowledgeText);
                isValid = false;
            }

            return isValid;
        }
    }
}

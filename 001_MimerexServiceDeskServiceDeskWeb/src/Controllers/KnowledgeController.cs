/*
 * Serves knowledge-base articles: it shows an article and creates, edits, removes and restores
 * articles. Each action first checks the current person's rights through
 * PersonPrincipal.CurrentPerson and throws a CustomHttpException with Forbidden when they are
 * refused. New and the GET Edit both render the shared "Edit" view. The POST Edit stamps the
 * model, runs Validate and then the services check, and only then calls model.Execute. The actions
 * share no state but the ViewBag keys Heading, Navigation and HelpUrl, which each action sets for
 * its own view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers
{
    /// <summary>
    /// Every action of this controller also passes through AccessAuthorize with the SD module
    /// combination, on top of the per-action rights checks.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class KnowledgeController : Infrastructure.Controller
    {
        private readonly ISectionService sectionService;

        /// <summary>
        /// The Heading set here is a default; Index, New and Edit overwrite it with a heading of
        /// their own.
        /// </summary>
        public KnowledgeController(ISectionService sectionService)
            : base(SiteIds.KnowledgeBase, AppIds.SD)
        {
            ViewBag.Heading = Resources.Localization.KnowledgeBase;
            this.sectionService = sectionService;
        }

        /// <summary>
        /// The read-rights check runs before the id test, so id 0 is also checked; if it passes, id
        /// 0 yields an empty result rather than a view. searchedText reaches the view only when it
        /// is non-empty.
        /// </summary>
        public ActionResult Index(int id, string searchedText = "")
        {
            if (!String.IsNullOrEmpty(searchedText))
                ViewBag.SearchedText = searchedText;

            if (!PersonPrincipal.CurrentPerson.CanReadKnowledge(id))
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDeniedToKnowledge);

            if (id != 0)
            {
                Knowledge kb = new Knowledge();

                kb = Knowledge.GetArticle(id, false);

                // Persons without rights on this article are refused only when it is removed. For
                // example, a removed article with no rights gives 403, while an article that is
                // not removed is still shown to them.
                if (!Knowledge.HaveKnowledgeRights(id, PersonPrincipal.CurrentPerson.iPersonId))
                {
                    if (kb.Removed.HasValue)
                    {
                        throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDeniedToKnowledge);
                    }
                }

                CultureInfo ci = CultureInfo.CurrentCulture;
                ViewBag.ci = ci.ToString();

                ViewBag.Heading = kb.sArticle;
                ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/knowledge");

                if (PersonPrincipal.CurrentPerson.CanManageKnowledges()) //if not admin HD then editing is not allowed
                {
                    ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.IndexKnowledge, id);
                }

                // The same model goes to a partial view for ajax requests and to a full view
                // otherwise; isPopup tells the view which case it is in.
                if (IsAjaxRequest)
                {
                    kb.isPopup = true;
                    return PartialView(kb);
                }
                else
                {
                    kb.isPopup = false;
                    return View(kb);
                }                
            }

            return new EmptyResult();
        }

        /// <summary>
        /// With a sectionId, the attached services from getAttachedToServices() are replaced by
        /// that one section. Its name is resolved in the current person's locale. A new article's
        /// Order starts at 10.
        /// </summary>
        public ActionResult New(int? sectionId)
        {
            if (!PersonPrincipal.CurrentPerson.CanManageKnowledges())
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDeniedToKnowledgeCreate);

            Knowledge model = new Knowledge();
            
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewKnowledge);

            (model.AttachedToServices, model.AttachedToServicesIds) = Knowledge.getAttachedToServices();
            if (sectionId != null)
            {
                model.AttachedToServicesIds = sectionId.Value.ToString();
                model.AttachedToServices = sectionService.GetSectionNames(new List<int>() { sectionId.Value }, PersonPrincipal.CurrentPerson.LocaleId());
            }
            model.Order = 10;
            ViewBag.Heading = Resources.Localization.NewKnowledge;
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/manage/new-knowledge");

            return View("Edit", model);
        }

        /// <summary>
        /// knowledgeId is set to id so that the posted form carries a non-zero knowledgeId. The
        /// POST handler treats that as an edit and checks the rights on this article.
        /// </summary>
        public ActionResult Edit(int id)
        {
            if (!PersonPrincipal.CurrentPerson.CanManageTargetKnowledge(id))
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDeniedToKnowledgeEdit);

            Knowledge model = new Knowledge();

            model = Knowledge.GetArticle(id, true);
            model.knowledgeId = id;

            (model.AttachedToServices, model.AttachedToServicesIds) = Knowledge.getAttachedToServices(id);

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewKnowledge);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/manage/edit-knowledge");

            // An article without an HTML body gets one built from mArticle: the text is
            // HTML-encoded with HtmlEncode2 and then run through LinesForParagraphs.
            if (model.HtmlArticle == null)
                model.HtmlArticle = StringLib.LinesForParagraphs(StringLib.HtmlEncode2(model.mArticle, true));
            
            ViewBag.Heading = Resources.Localization.EditKnowledge;
            return View("Edit", model);
        }

        /// <summary>
        /// A knowledgeId of 0 means create and needs the general manage right. Any other value
        /// means edit and needs the right on that article.
        /// </summary>
        [System.Web.Mvc.HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(Knowledge model)
        {
            if (model.knowledgeId == 0 && !PersonPrincipal.CurrentPerson.CanManageKnowledges())
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDeniedToKnowledgeCreate);
            if (model.knowledgeId != 0 && !PersonPrincipal.CurrentPerson.CanManageTargetKnowledge(model.knowledgeId))
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDeniedToKnowledgeEdit);

            // The modifier and the modification time are set on the server, overwriting whatever
            // came with the posted model.
            model.ModifierPersonId = PersonPrincipal.CurrentPersonId;
            model.dArticleModified = DateTime.Now.ToUtc();

            // The flag is cleared first, so the services error appears only when the check below
            // fails on this post.
            model.ShowErrorMessageForServices = false;

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewKnowledge);
            ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/manage/edit-knowledge");

            // Only a new article gets its author and creation time here, and its help link is
            // switched to the new-knowledge page.
            if (model.knowledgeId == 0)
            {
                model.liArticleAuthorPersonId = PersonPrincipal.CurrentPersonId;
                model.dArticleCreated = DateTime.Now.ToUtc();
                ViewBag.HelpUrl = Infrastructure.Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/manage/new-knowledge");
            }

            // On every path that re-renders the form, the attachments are reloaded from iArticleId
            // before the view is returned.
            if (!Validate(ref model))
            {
                model.knowledgeAttachments = Knowledge.GetKnowledgeAttachments(model.iArticleId, false, true);
                return View(model);
            }

            // Persons who are not knowledge-base root administrators must attach at least one
            // service. A null or empty id list re-renders the form with the services error shown.
            if (!PersonPrincipal.CurrentPerson.IsKnowledgeBaseRootAdministrator() && String.IsNullOrEmpty(model.AttachedToServicesIds))
            {
                model.ShowErrorMessageForServices = true;
                model.knowledgeAttachments = Knowledge.GetKnowledgeAttachments(model.iArticleId, false, true);
                return View(model);
            }

            try
            {
                model.Execute();

                // A popup editor gets the PopupEmpty view. Otherwise the person is sent to the
                // saved article if they hold any section role, or to the KnowledgeBase index if
                // they hold none.
                if (model.Popup)
                    return View("PopupEmpty");

                if (PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole())
                    return RedirectToAction("Index", "Knowledge", new { id = model.iArticleId });

                return RedirectToAction("Index", "KnowledgeBase");
            }
            catch (ValidationException ex)
            {
                // The message of a ValidationException thrown by Execute is added under an empty
                // key, so it shows as a form-level error.
                model.knowledgeAttachments = Knowledge.GetKnowledgeAttachments(model.iArticleId, false, true);
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }
        }

        [System.Web.Mvc.HttpPost]
        public ActionResult ShowArticleSections(string sectionIds)
        {
            // The section ids arrive as one string and are passed as-is to ArticleHdSectionsModel,
            // which the sections partial view renders.
            ArticleHdSectionsModel sectionsModel = new ArticleHdSectionsModel(sectionIds);

            return PartialView("~/Views/Sections/_SectionsList.cshtml", sectionsModel);
        }

        /// <summary>
        /// On success the response has no body. Any exception from loading or removing the article
        /// becomes an HttpException with status 500 carrying its message.
        /// </summary>
        public ActionResult Remove(int id)
        {
            if (!PersonPrincipal.CurrentPerson.CanManageTargetKnowledge(id))
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDeniedToKnowledgeEdit);

            try
            {
                Knowledge kb = new Knowledge(id);
                kb.Remove();
                return new EmptyResult();
            }
            catch (Exception e)
            {
                throw new HttpException((int)HttpStatusCode.InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Restore follows the same pattern as Remove, calling RestoreRemoved instead: a rights
        /// check, an empty result on success, and status 500 on any failure.
        /// </summary>
        public ActionResult Restore(int id)
        {
            if (!PersonPrincipal.CurrentPerson.CanManageTargetKnowledge(id))
                throw new CustomHttpException(HttpStatusCode.Forbidden, Resources.Localization.AccessDeniedToKnowledgeEdit);

            try
            {
                Knowledge kb = new Knowledge(id);
                kb.RestoreRemoved();
                return new EmptyResult();
            }
            catch (Exception e)
            {
                throw new HttpException((int)HttpStatusCode.InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Every check runs, so all errors are recorded at once. For example, an empty title and
        /// empty text with otherwise valid binding add two errors and return false.
        /// </summary>
        private bool Validate(ref Knowledge model)
        {
            bool isValid = true;

            if (!ModelState.IsValid)
                isValid = false;

            if (String.IsNullOrEmpty(model.sArticle))
            {
                ModelState.AddModelError("sArticle", Resources.Localization.EnterKnowledgeName);
                isValid = false;
            }

            if (String.IsNullOrEmpty(model.HtmlArticle))
            {
                ModelState.AddModelError("HtmlArticle", Resources.Localization.EnterKnowledgeText);
                isValid = false;
            }

            return isValid;
        }
    }
}

/*
 * Serves the pages and AJAX endpoints for news posts: the list, a single post, the manage page,
 * creating, editing, hiding and emailing a post. Each action builds a model, puts navigation
 * commands, a heading and a help link into ViewBag, and returns either a view or, for AJAX
 * requests, the same model as JSON. Actions that change posts first check management rights
 * through NewsModel.ShowManageControl or NewsSingleModel.IsManagable and throw a Forbidden
 * CustomHttpException when the check fails. Form posts run every field check first and redisplay
 * the form with errors. Only when these checks pass do they call the model's Execute, which does
 * the work.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Mvc;



namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    /// <summary>
    /// Access to every action is gated at class level by the SD module combination; per-action
    /// management checks come on top of this.
    /// </summary>
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class NewsController : Infrastructure.Controller
    {
		/// <summary>
		/// Used only by the GET Edit action, to turn the stored section ids into display names.
		/// </summary>
		private readonly ISectionService sectionService;

		/// <summary>
		/// The base constructor receives the site and app ids. The default News heading set here is
		/// overwritten by actions such as ShowNews, New and Edit.
		/// </summary>
		public NewsController(ISectionService sectionService) : base(SiteIds.News, AppIds.SD)
        {
            ViewBag.Heading = Localization.News;
			this.sectionService = sectionService;
		}
      
        public ActionResult Index()
        {
            NewsModel model = new NewsModel();

            // Users who may manage news get the index commands; everyone else gets an empty
            // command set.
            if (model.ManageControl)
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.IndexNews);
            else
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.Empty);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news");

            return View(model);
        }

        /// <summary>
        /// A non-empty searchedText is handed to the view through ViewBag; an empty one leaves
        /// ViewBag.SearchedText unset.
        /// </summary>
        public ActionResult ShowNews(int id, string searchedText = "")
        {
            if (!string.IsNullOrEmpty(searchedText))
                ViewBag.SearchedText = searchedText;

            NewsSingleModel model = NewsSingleModel.GetSingleNews(id);

            // Managers get commands built from the post id and from whether the post has an end
            // date to show.
            if (model.Manage)
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.IndexNew, id, model.ShowEndDate.HasValue);
            else
                ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.Empty);

            // ReadNews runs before the response is chosen, so both JSON and view requests go
            // through it.
            model.ReadNews();

            ViewBag.Heading = model.Subject;

            // AJAX callers get the model as JSON. GET is allowed, and HelpUrl is skipped because
            // no view is rendered.
            if (IsAjaxRequest)
                return Json(model, JsonRequestBehavior.AllowGet);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news/current-news");
            return View("ShowSingleNews", model);
        }

        public ActionResult Manage()
        {
            // The manage page is refused with 403 unless the current user may manage news.
            if (!NewsModel.ShowManageControl())
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            NewsManageModel model = new NewsManageModel();

            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ManageNews);

            if (IsAjaxRequest)
                return Json(model, JsonRequestBehavior.AllowGet);

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news/manage");
            return View("Manage", model);
        }

        public ActionResult New()
        {
            if (!NewsModel.ShowManageControl())
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            NewsNewModel model = new NewsNewModel();
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewNewsPost);
            ViewBag.Heading = Localization.NewNewsPost;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news/manage/new-news");

            if (IsAjaxRequest)
                return Json(model, JsonRequestBehavior.AllowGet);

            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult New(NewsNewModel model)
        {
            if (!NewsModel.ShowManageControl())
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            ViewBag.Heading = Localization.NewNewsPost;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news/manage/new-news");

            // The three checks run in turn, so every failing field gets its error in a single
            // round trip. A services value of "-1" counts the same as no selection.
            if (string.IsNullOrEmpty(model.Subject))
                ModelState.AddModelError("Subject", Localization.EnterNewsSubject);

            if (!model.EndShowDate.Validate())
                ModelState.AddModelError("ShowEndDate", Localization.InvalidFormat);

            if (string.IsNullOrEmpty(model.AttachedToServicesIds) || model.AttachedToServicesIds == "-1")
                ModelState.AddModelError("AttachedToServices", Localization.ChooseHdSectionsForNews);

            // Navigation is set before the validity check so that a redisplayed form still has its
            // commands.
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewNewsPost);

            if (!ModelState.IsValid)
                return View(model);

            try
            {
                // The redirect reads model.id after Execute has run.
                model.Execute();
                return RedirectToAction("ShowNews", new { id = model.id });
            }
            catch (ValidationException ex)
            {
                // Only a ValidationException becomes a form-level error; any other exception
                // leaves the action.
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }
        }

        public ActionResult Edit(int id)
        {
            // Rights are checked for this particular post, not for news in general.
            if (!NewsSingleModel.IsManagable(id))
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            NewsEditModel model = new NewsEditModel(id);
            // Section ids are joined into a comma list, so 4, 7 and 9 become "4,7,9". That string
            // is parsed back to ints to look up names in the current user's locale.
            var sectionIds = GetListOfSectionsForNews(model.SingleNews.id).Select(m => m.HdSectionId);
			model.AttachedToServicesIds = string.Join(",", sectionIds);
			model.AttachedToServices = sectionService.GetSectionNames(model.AttachedToServicesIds.ToIntList(), PersonPrincipal.CurrentPerson.LocaleId(), 3);

			ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewNewsPost);
            ViewBag.Heading = Localization.Edit;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news/manage/edit-news");

            if (IsAjaxRequest)
                return Json(model, JsonRequestBehavior.AllowGet);

            return View(model);
        }
        
        /// <summary>
        /// Returns dynamic rows whose HdSectionId column holds the sections a post is attached to.
        /// When NewsHdSection has exactly one row with a null section for the post, the post is
        /// treated as covering sections. In that case the result is every non-removed section the
        /// current user reaches through SLA access, solving, operating or managing. The unions
        /// remove repeated pairs, and with the person fixed this leaves each section once. Any
        /// other count, including two null rows, returns the stored rows as they are.
        /// </summary>
        private static IEnumerable<dynamic> GetListOfSectionsForNews(int newsId)
        {
            using (var scope = ConnectionScope.Get())
                if (scope.Connection.Query<int>("select count(*) from NewsHdSection where NewsId = @newsId and HdSectionId is null", new { newsId }, scope.Transaction).FirstOrDefault() == 1)
                    return scope.Connection.Query(@"select ST.iHdSectionId HdSectionId
				from
				(select liSlaAccessHdSectionId iHdSectionId, liSlaAccessPersonId iPersonId from vSlaAccess
                union
				select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionSolver
				union
				select HdSectionId iHdSectionId, PersonId iPersonId from vHdSectionOperator
				union
				select HdSectionId iHdSectionId, PersonId iPersonId from HdSectionManager) ST
				left join tHdSection HDS on HDS.iHdSectionId = ST.iHdSectionId
				where HDS.dHdSectionRemoved is null and ST.iPersonId = @personId", new { personId = PersonPrincipal.CurrentPersonId }, scope.Transaction);
                else
                    return scope.Connection.Query("select HdSectionId from NewsHdSection where NewsId = @newsId", new { newsId }, scope.Transaction);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(NewsEditModel model)
        {
            if (!NewsSingleModel.IsManagable(model.id))
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            // Attachments are reloaded for the post id before validation, so a redisplayed form
            // lists them.
            model.AttachmentList = tDocument.GetBySingleNews(model.id, false, false);

            ViewBag.Heading = Localization.Edit;
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.NewNewsPost);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news/manage/edit-news");

            if (string.IsNullOrEmpty(model.SingleNews.Subject))
                ModelState.AddModelError("SingleNews.Subject", Localization.EnterNewsSubject);

            if (!model.EndShowDate.Validate())
                ModelState.AddModelError("EndShowDate", Localization.InvalidFormat);

            if (string.IsNullOrEmpty(model.AttachedToServicesIds) || model.AttachedToServicesIds == "-1")
                ModelState.AddModelError("AttachedToServices", Localization.ChooseHdSectionsForNews);

            if (!ModelState.IsValid)
                return View(model);

            try
            {
                model.Execute();
                // Popup edits end on an empty popup view instead of going back to the post.
                if (model.Popup)
                    return View("PopupEmpty");
                return RedirectToAction("ShowNews", new { id = model.id });
            }
            catch (ValidationException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(model);
            }
        }

        [HttpPost, ValidateAntiForgeryToken]
        public bool Hide(int id)
        {
            if (!NewsSingleModel.IsManagable(id))
                throw new CustomHttpException(HttpStatusCode.Forbidden);

            return NewsModel.Hide(id);
        }

        /// <summary>
        /// Gives the same answer as the rights check in Edit and Hide, as a plain bool, for callers
        /// that need to know before trying.
        /// </summary>
        public bool IsEditable(int id)
        {
            return NewsSingleModel.IsManagable(id);
        }

        public ActionResult Send(int id)
        {
            NewsSendModel model = new NewsSendModel(id);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSend);
            ViewBag.Heading = Localization.SendNewsByEmail;
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news/manage/send-news");

            return View(model);
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Send(NewsSendModel model)
        {
            // At least one recipient group is required, and choosing specific recipients also
            // requires a non-empty list. With the section team ticked and specific recipients
            // ticked but the list empty, the form is still rejected.
            if ((!model.SectionRequesters && !model.SectionTeam && !model.SpecificRecipients) || (model.SpecificRecipients && string.IsNullOrEmpty(model.Recipients)))
            {
                ModelState.AddModelError(string.Empty, Localization.SelectNewsRecipients);
                return View(model);
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/news/manage/send-news");
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.OnlySubmitSend);

            // Execute is not wrapped here, so any exception it throws leaves the action.
            model.Execute();

            if (model.Popup)
                return View("PopupEmpty");

            // The redirect uses NewsId, the property NewsSendModel carries, not id.
            return RedirectToAction("ShowNews", new { id = model.NewsId });
        }

        [HttpPost] 
        public ActionResult ShowNewsSections(string sectionIds)
        {
            NewsSectionsModel model = new NewsSectionsModel(sectionIds);
            // Renders the shared sections-list partial for the comma-separated ids that were
            // posted.
            return PartialView("~/Views/Sections/_SectionsList.cshtml", model); 
        }
    }
}

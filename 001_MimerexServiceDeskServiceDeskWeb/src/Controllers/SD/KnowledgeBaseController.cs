/*
 * Serves the knowledge base pages of the SD application. Index and Manage render full views, and
 * Index returns only a partial for Ajax calls. GetKnowledgeList and GetKnowledgeListFromSection
 * fill a KnowledgeListModel for the current person and return the shared _ArticlesList partial.
 * SelectArticle and RedirectToArticleFromSDPortal first check the current person's rights to the
 * article, and on failure they throw a Forbidden exception. Each action builds a fresh model per
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.SD
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SD)]
    public class KnowledgeBaseController : Infrastructure.Controller
    {
        public Knowledge workingModel { get; set; }

        /// <summary>
        /// The heading is set once here for every action, and SelectArticle replaces it with the
        /// article title.
        /// </summary>
        public KnowledgeBaseController() : base(SiteIds.KnowledgeBase, AppIds.SD) 
        {
            ViewBag.Heading = Localization.KnowledgeBase;
        }

        public ActionResult Index(int? id, string searchedText = null)
        {
            KnowledgeBaseModel knowledgeBase = new KnowledgeBaseModel(searchedText);
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.KnowledgeBaseIndex);
            // A chained assignment stores the same tracking ID under both ViewBag keys.
            ViewBag.TrackingID = ViewBag.GATrackingCode = GoogleAnalyticsModel.GetInstance().GetTrackingID();

            // Without an id, the model keeps whatever section its constructor chose.
            if (id != null)
            {
                knowledgeBase.liHdTicketHdSectionIdKb = id.Value; //set actual HD section
            }

            // Ajax callers get only the _Index partial, so HelpUrl is not set for them.
            if (IsAjaxRequest)
            {
                return PartialView("_Index", knowledgeBase);
            }

            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base");
            return View(knowledgeBase);
        }

        public ActionResult Manage()
        {
            // The permission check runs before any model is built, and a refusal surfaces as HTTP
            // 403 with a localized message.
            if (!PersonPrincipal.CurrentPerson.CanManageKnowledges()) 
            {
                throw new CustomHttpException(System.Net.HttpStatusCode.Forbidden, Localization.AccessDeniedToKnowledgeBaseManage);
            }

            ManageKnowledgeBaseModel model = new ManageKnowledgeBaseModel();
            ViewBag.Navigation = CommandsWrapper.SetCommands(CommandsForPage.ManageKnowledge);
            ViewBag.HelpUrl = Help.GetUrl("list-of-windows/mimerex-webapp/knowledge-base/manage");

            return View(model);
        }

        public ActionResult GetKnowledgeList(string searchedText = null, bool chooseArticle = false, bool subordinateServices = false, int? id = null)
        {
            KnowledgeListModel knowledges = new KnowledgeListModel();
            ViewBag.SearchResult = null;

            // Decoding comes first so that trimming and splitting work on plain text, for example
            // "&amp;" becomes "&".
            searchedText = Server.HtmlDecode(searchedText);
            ViewData["chooseArticle"] = chooseArticle;

            if (!string.IsNullOrEmpty(searchedText)) //search of articles
            {
                searchedText = searchedText.Trim();
                // This collapses any run of two or more whitespace characters into one space, so
                // "printer   jam" becomes "printer jam".
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"\s{2,}");
                searchedText = rx.Replace(searchedText, " ");

                knowledges.GetKnowledges(searchedText, PersonPrincipal.Current.LocalIdentity.Details.iPersonId, subordinateServices, id);
                // The search result label shows the count, and the second branch covers exactly
                // the zero case.
                if (knowledges.knowledgeList.Count > 0)
                {
                    //add  total count
                    ViewBag.SearchResult = Localization.ArticlesSearchCount + ": " + knowledges.knowledgeList.Count;
                }
                else if (knowledges.knowledgeList.Count == 0)
                {
                    //no result found
                    ViewBag.SearchResult = Localization.NoArticleFound;
                }

                // Highlight words come from splitting on space, comma and semicolon, keeping only
                // words longer than two characters, longest first, and HTML-encoding each one. For
                // example, "net, network;db" yields "network" and then "net".
                knowledges.wordsToHighlight = new List<string>(); 
                foreach (var word in searchedText.Split(new char[] {' ', ',', ';'}).Where(word => word.Length > 2).OrderByDescending(word => word.Length).ToArray())
                    knowledges.wordsToHighlight.Add(StringLib.HtmlEncode2(word));
            }
            else
            {
                //all articles
                if (id.HasValue && id.Value == 0)
                {
                    // This branch runs only when id is exactly 0. A null or non-zero id goes to
                    // the section query, which receives the nullable id unchanged.
                    knowledges.GetAllKnowledge(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
                }
                else
                {
                    knowledges.GetAllKnowledgeFromSection(id, PersonPrincipal.Current.LocalIdentity.Details.iPersonId, subordinateServices);
                }
            }

            return PartialView("_ArticlesList", knowledges);
        }

        public ActionResult GetKnowledgeListFromSection(int? id)
        {
            // Without an id the client receives an empty response, and subordinate services are
            // never included here.
            if (id.HasValue)
            {
                KnowledgeListModel knowledges = new KnowledgeListModel();
                knowledges.GetAllKnowledgeFromSection(id, PersonPrincipal.Current.LocalIdentity.Details.iPersonId, false);

                return PartialView("_ArticlesList", knowledges);
            }

            return new EmptyResult();
        }

        public ActionResult RedirectToArticleFromSDPortal(int articleId)
        {
            // When rights are granted, the redirect goes to the static Knowledge URL for that
            // article.
            if (Knowledge.HaveKnowledgeRights(articleId, PersonPrincipal.CurrentPersonId))
            {
                return Redirect(this.Url.Static("Knowledge", new { id = articleId }));
            }

            throw new CustomHttpException(System.Net.HttpStatusCode.Forbidden, string.Format(Localization.AccessDeniedToArticle, articleId));
        }

        public ActionResult KnowledgeSearch(ArticlesSearchModel model)
        {
            // The model is bound from the request and handed straight to the partial.
            return PartialView("_ArticlesSearch", model);
        }

        /// <summary>
        /// Method returns detail of article in Json
        /// </summary>
        /// <param name="id">id of article</param>
        /// <param name="isHtml">whether the html tags are kept</param>
        /// <returns>JSON with the article detail</returns>
        public ActionResult SelectArticle(int id, string uploadId, bool isHtml = false)
        {
            if (Knowledge.HaveKnowledgeRights(id, PersonPrincipal.CurrentPersonId))
            {
                SelectedKnowledge knowledges = new SelectedKnowledge();
                // The instance returned by GetSelectedKnowledge replaces the empty one created
                // above.
                knowledges = knowledges.GetSelectedKnowledge(id, uploadId);
                ViewBag.Heading = knowledges.sArticle;
                //strip or leave the html tags
                if (isHtml == false)
                {
                    // With isHtml false, tags are stripped from HtmlArticle. With isHtml true,
                    // mArticle is HTML-encoded instead. Each field is touched only when it is not
                    // null.
                    if (knowledges.HtmlArticle != null)
                    {
                        knowledges.HtmlArticle = StringLib.StripHtml(knowledges.HtmlArticle);
                    }
                }
                else
                {
                    if (knowledges.mArticle != null)
                    {
                        knowledges.mArticle = StringLib.HtmlEncode2(knowledges.mArticle);
                    }
                }

                if (this.IsAjaxRequest)
                {
                    //prohibited in-text images are removed
                    knowledges.HtmlArticle = AttachmentHelper.RemoveProhibitedKBArticleIntextImages(knowledges.HtmlArticle);
                    
                    // AllowGet is needed because this action is reached by GET and MVC blocks JSON
                    // on GET by default.
                    return Json(knowledges, JsonRequestBehavior.AllowGet);
                }

                // Non-Ajax requests are redirected to the Knowledge controller's Index with the
                // same id, so the text changes above are discarded.
                return RedirectToAction("Index", "Knowledge", new { id });
            }

            throw new CustomHttpException(System.Net.HttpStatusCode.Forbidden, Localization.AccessDeniedToKnowledge);
        }
    }
}

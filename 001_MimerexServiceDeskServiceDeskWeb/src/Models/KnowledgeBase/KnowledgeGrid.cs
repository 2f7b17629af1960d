using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Data;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using System.Collections.Generic;
using Mimerex.API.Utils;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.KnowledgeBase
{
    /// <summary>
    /// Represents grid in /KnowledgeBase/Manage/ similar to Navi/Query/QueryDetailObjects
    /// </summary>
    public class KnowledgeGrid : WebGrid
    {
        /// <summary>
        /// Different modes for this grid 
        /// </summary>
        public enum ViewMode {mKnowledge, mSearch };

        /// <summary>
        /// Identifiers of the columns idividualy
        /// </summary>
        public enum ColumnIds
        {
            sArticle,
            articleAnnotation,
            section,
            published,
            order,
            author,
            creationDate,
            lastModifier,
            lastModificationDate,
            removed,
            cCheckBoxSelect
        };

        public const string PROFILE_NAME = "WebApp\\KnowledgeGrid";

        /// <summary>
        /// Mode of this profile
        /// </summary>
        public ViewMode Mode { get; protected set; }

        /// <summary>
        /// Overriden to be always empty
        /// </summary>
        public override bool EmptyInitialSelect()
        {
            // Returning true makes the first select of this grid come back empty.
            return true; 
        }

        /// <summary>
        /// Create instance of the knowledge grid
        /// </summary>
        public KnowledgeGrid() : this(ViewMode.mKnowledge, PROFILE_NAME) { }

        /// <summary>
        /// additionalData must not be null; the chained constructor indexes it directly.
        /// </summary>
        public KnowledgeGrid(Dictionary<string, string> additionalData) : this(additionalData, ViewMode.mKnowledge, PROFILE_NAME) { }

        /// <summary>
        /// Create instance of the grid constructed for specific mode
        /// </summary>
        ///<param name="mode">Mode to use this grid in</param>
        ///<param name="name">Name of the profile</param>
        protected KnowledgeGrid(ViewMode mode, string name) : base(name)
        {
            this.Mode = mode;
            this.ShowViews = true; //show the columns layout-chooser
            this.AllowHighlight = true; //allow highlighting in the grid
            // Per the existing remark, only the link cell navigates, not the whole row.
            this.AllowClickToUrl = true; // dont make whole row clickable. Only the hyperlink cell is clikable
            ShowRemoved = false;

            // Columns must be declared before LoadState, since the saved state refers to them.
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Create instance of the grid with constructed with additional data
        /// </summary>
        /// <param name="additionalData">Additional data, can contains value for key 'showRemoved'</param>
        /// <param name="mode">Mode to use this grid in</param>
        /// <param name="name">Name of the profile</param>
        protected KnowledgeGrid(Dictionary<string, string> additionalData, ViewMode mode, string name) : this(mode, name)
        {
            if (additionalData.ContainsKey("showRemoved"))
            {
                // bool.Parse throws on anything other than "true" or "false" (case-insensitive),
                // so a bad showRemoved value fails construction.
                ShowRemoved = bool.Parse(additionalData["showRemoved"]);
            }
        }


        /// <summary>
        /// Overriden to hardcode the default sections settins
        /// </summary>
        public override void LoadDefaultState()
        {
            string profile = LoadDefaultStateFromDefaultProfile();

            // hardcode default setting, because default settings is filled always with content from defaults
            profile = profile ?? Localization.KnowledgeBase_Manage_Grid;

            LoadState(GetStateString(profile), null);
        }

        /// <summary>
        /// Customizes the parameters for given column
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var u = new UrlHelper(ctx.RequestContext);

            // TileColor and LibraryIconId are rewritten in place, so by the time the section cell
            // is built they hold a hex colour string and an icon URL.
            if (rowData["TileColor"] != null)
            {
                int color;
                // Non-numeric values are left as they are; only parsable integers are converted.
                bool isInt = Int32.TryParse(rowData["TileColor"]?.ToString(), out color);
                if (isInt)
                {
                    // Example: the stored integer is turned into its hex form and prefixed with
                    // "#" for CSS.
                    rowData["TileColor"] = "#" + ((int?)color).GetTileColorHexaString();
                }
            }
            if (rowData["LibraryIconId"] != null)
            {
                int libraryIconId;
                bool isInt = Int32.TryParse(rowData["LibraryIconId"]?.ToString(), out libraryIconId);
                if (isInt)
                {
                    // The cache parameter is part of the URL so icon URLs change when section
                    // icons are invalidated.
                    rowData["LibraryIconId"] = u.DefaultAction("Icon", "Section", new { id = libraryIconId, cacheParam = CacheParams.SectionIcons.Value });
                }
            }
           
            if (dbColumn == "section")
            {
                var dic = new Dictionary<string, object>();
                // The string casts rely on the rewrites above; a value that failed to parse and is
                // not a string would throw here.
                var tile = new SectionTile()
                {
                    tile = (string) rowData["LibraryIconId"],
                    color = (string) rowData["TileColor"],
                    isShortcut = false,
                    isRemoved = (bool) rowData["removed"],
                    tileType = rowData["TileType"] != null ? (int) rowData["TileType"] : (int) hd_tile_type.FORM,
                    name = (string) rowData["section"]
                };
                dic.Add("section", tile);
                return dic;
            }

            if (dbColumn == "articleName")
            {
                // get all needed cell properties
                var sArticle = (string)rowData["articleName"];
                // iArticleId must be present as an int, which AddDataColumn("iArticleId") ensures
                // it is selected.
                var iArticleId = (int)rowData["iArticleId"];
                var res = new Dictionary<string, object>
                {
                    {"text", sArticle },
                    {"url", u.DefaultAction("Index", "Knowledge", new { id = iArticleId }) },
                    {"openNewTab", true }
                };
                return res;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Declare the colums to this grid
        /// </summary>
        public override void DeclareColumns()
        {
            // add local columns
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect, EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);
            // Index 0 keeps the article name link as the first visible column after the checkbox.
            AddColumn(Localization.Name, "articleName", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml", EGridListHeaderDataFlag.gccfSortable).Index = 0;
            AddDbColumn(Localization.Anotation, ColumnIds.articleAnnotation, SqlDbType.NVarChar, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Service, ColumnIds.section, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/SectionCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.PublishToRequesters, ColumnIds.published, SqlDbType.Bit, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.OrderNews, ColumnIds.order, SqlDbType.Int, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Author, ColumnIds.author, SqlDbType.NVarChar, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Created, ColumnIds.creationDate, SqlDbType.DateTime, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.LastEditByPerson, ColumnIds.lastModifier, SqlDbType.NVarChar, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.LastEdit, ColumnIds.lastModificationDate, SqlDbType.DateTime, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Removed_1, ColumnIds.removed, SqlDbType.Bit, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            // These data columns are fetched for CustomViewParameters but are not shown; the false
            // argument hides the four tile and removed fields.
            // The row's key: the page's commands (Remove, Restore) act on the selected article.
            AddDataColumn("iArticleId", true);
            AddDataColumn("removed", false);
            AddDataColumn("LibraryIconId", false);
            AddDataColumn("TileColor", false);
            AddDataColumn("TileType", false);
        }
        
        /// <summary>
        /// Returns the defaulf sorting expression
        /// </summary>
        public override string DefaultSortExpression()
        {
            // Lower order values first, ties broken by most recently edited article.
            return "[order] ASC, lastModificationDate DESC";
        }

        /// <summary>
        /// Handle callback events in the grid
        /// </summary>
        /// <param name="model">The callback data</param>
        /// <param name="ctx">Controller context of the grid caller</param>
        /// <returns>The response to the callback</returns>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            //no callback passed
            CallbackResponse resp = null;

            // A null model yields a null response, as does any callback name other than select.
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new KnowledgeSelectResponse(model, this, ctx);

                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Overriden to handle the initial select.
        /// Some special selection may be directly requested by overriding this function
        /// </summary>
        /// <param name="ctx">Controller context of the grid caller</param>
        /// <returns>Response to the grid's initial selection</returns>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new KnowledgeSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        /// <summary>
        /// Get the grid's select callback response instance
        /// </summary>
        /// <param name="model">Callback model information</param>
        /// <param name="ctx">Controller context to get the request data</param>
        /// <returns>The KnowledgeSelectResponse instance</returns>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new KnowledgeSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Callback response for knowledge base grids
        /// </summary>
        public class KnowledgeSelectResponse : SelectCallbackResponse
        {
            /// <summary>
            /// Create intance from data passed through the callback
            /// </summary>
            /// <param name="grid">Grid for which the data will be returned</param>
            /// <param name="ctx">Controller context to process the callback in</param>
            public KnowledgeSelectResponse(KnowledgeGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            /// <summary>
            /// Create intance from data passed through the callback
            /// </summary>
            /// <param name="model">Model containing the data for the callback</param>
            /// <param name="grid">Grid for which the data will be returned</param>
            /// <param name="ctx">Controller context to process the callback in</param>
            public KnowledgeSelectResponse(CallbackModel model, KnowledgeGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            /// <summary>
            /// Formats the query passed to the grid
            /// </summary>
            protected override void FormatQuery()
            {
                // Rows are limited to articles the user may manage, and their section must be one
                // the user manages, operates or solves; unassigned articles appear only to
                // knowledge base root administrators.
                _query = @"SELECT
    ta.iArticleId,
    ta.sArticle AS articleName,
    ta.mArticleAnnotation AS articleAnnotation,
    ths.LocalizedSection AS section,
    ths.LibraryIconId,
    ths.TileColor,
    ths.TileType,
    (
    SELECT (CASE WHEN ta.Published IS NULL THEN 'False'
                 WHEN ta.Published IS NOT NULL THEN ta.Published
            END)
    ) AS published,
    ta.[Order] AS [order],
    author.sPerson AS author,
    ta.dArticleCreated AS creationDate,
    modifier.sPerson AS lastModifier,
    ta.dArticleModified AS lastModificationDate,
    CONVERT(Bit,(SELECT (CASE WHEN ta.Removed IS NULL THEN 'False'
                 WHEN ta.Removed IS NOT NULL THEN 'True'
            END)
    )) AS removed
FROM tArticle ta
LEFT JOIN ArticleHdSection ahs ON ahs.ArticleId = ta.iArticleId
LEFT JOIN vHdSectionLoc ths ON ths.iHdSectionId = ahs.SectionId and ths.iHdSectionLocaleId=@localeId
LEFT JOIN tPerson author ON author.iPersonId = ta.liArticleAuthorPersonId
LEFT JOIN tPerson modifier ON modifier.iPersonId = ta.ModifierPersonId
WHERE ta.iArticleId IN (SELECT ArticleId FROM dbo.ftCanManageKnowledge(@CurrentUserId))
AND ths.iHdSectionId IN (
SELECT HdSectionId AS SectionId FROM HdSectionManager vsa
                        WHERE PersonId = @CurrentUserId
                        UNION
                        SELECT HdSectionId AS SectionId FROM vHdSectionOperator vsa
                        WHERE PersonId = @CurrentUserId
                        UNION
                        SELECT HdSectionId AS SectionId FROM HdSectionSolver vsa
                        WHERE PersonId = @CurrentUserId
                        UNION
                        SELECT SectionId AS SectionId FROM vHdSectionExceptionalSolver vses
                        WHERE vses.PersonId = @CurrentUserId
)
OR (ahs.SectionId IS NULL and @knowledgeBaseRootAdministrator = 1)";
                // All parameters come from the current principal, so the result set is always per
                // user.
                _whereParameters.Add("CurrentUserId", PersonPrincipal.Current.LocalIdentity.Details.iPersonId, DbType.Int32);
                _whereParameters.Add("localeId", PersonPrincipal.Current.LocalIdentity.Details.LocaleId(), DbType.Int32);
                // The root administrator flag is passed as an integer so the query can compare it
                // with 1.
                _whereParameters.Add("knowledgeBaseRootAdministrator", PersonPrincipal.CurrentPerson.IsKnowledgeBaseRootAdministrator(), DbType.Int32);
            }
        }
    }
}

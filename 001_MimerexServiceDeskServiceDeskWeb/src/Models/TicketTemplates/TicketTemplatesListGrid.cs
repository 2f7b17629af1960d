/*
 * Lists ticket templates in a sortable web grid, filtered by who may see them. The grid's fixed
 * columns come first, then hidden data columns, then one column for each ticket column that any
 * template stores a default value for, read from the database. The nested select response builds
 * the row query: it pivots each template's stored defaults into columns, joins in SLA, account,
 * impact and urgency text and an object summary, and restricts rows to the current person's
 * sections unless SelectAllTemplates is set. CustomViewParameters turns the section and object row
 * values into the data their cell views need.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.API.Utils;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.TicketTemplates
{
	public class TicketTemplatesListGrid: WebGrid
	{
		/// <summary>
		/// Both constructors pass this profile name to the base grid.
		/// </summary>
		public static string ProfileName = @"WebApp\TicketTemplateList";

		public int PersonId { get; set; }
        /// <summary>
        /// Nothing in this class assigns it; every select response the grid creates receives its
        /// current value.
        /// </summary>
        public bool ServiceCatalogueUsed { get; set; }

        /// <summary>
        /// When true, FormatQuery skips the person and SLA filter, so only templates with a
        /// RemovedDate are left out.
        /// </summary>
        public bool SelectAllTemplates { get; set; }

		public TicketTemplatesListGrid(Dictionary<string, string> additionalData) : base(ProfileName)
		{
			// int.Parse throws if the "PersonId" key is missing or its value is not an integer.
			PersonId = int.Parse(additionalData["PersonId"]);
			// A missing key gives false; a present key must parse as a boolean such as "true" or
			// "False", or bool.Parse throws.
			SelectAllTemplates = additionalData.ContainsKey("SelectAllTemplates") && bool.Parse(additionalData["SelectAllTemplates"]);
			ShowViews = false;
			AllowHighlight = true;
			// DeclareColumns queries the database, so building the grid opens a connection scope.
			DeclareColumns();
		}

		public TicketTemplatesListGrid() : base(ProfileName)
		{
            ShowViews = false;
            AllowHighlight = true;
            DeclareColumns();
        }

        public override void LoadDefaultState()
        {
            // If the default profile returns null, the localized default state string is used
            // instead.
            string defaultState = LoadDefaultStateFromDefaultProfile();
            if (defaultState == null)
            {
                defaultState = Localization.TicketTemplatesGrid;
            }
            LoadState(GetStateString(defaultState));
        }       

        public override void DeclareColumns()
        {
            AddColumn(Localization.TicketTemplateName, "Name", SqlDbType.NVarChar, null,
                       ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddColumn(Localization.TicketTemplateDescription, "Description", SqlDbType.NVarChar, null,
                       ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddColumn(Localization.Service, "sHdSection", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/SectionCell.cshtml",
                       ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddColumn(Localization.Objects, "Objects", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml",
                       ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            #region ClassViewData

            // These are not shown as columns; CustomViewParameters reads them to build section
            // tiles and object icons. HdSectionId and id pass true, the rest pass false.
            AddDataColumn("HdSectionId", true);
            AddDataColumn("id", true);
            AddDataColumn("LibraryIconId", false);
            AddDataColumn("TileColor", false);
            AddDataColumn("TileType", false);
            AddDataColumn("lintIconId", false);

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Returns one row for each column that any template stores a default value for, so
                // the grid's column set follows the stored data.
                foreach (dynamic item in scope.Connection.Query(@"
			            SELECT DISTINCT iColumnId,sColumn,sTitle 
                        FROM TicketTemplateColumnValue ttcv 
                        JOIN tColumn tc ON ttcv.ColumnId = tc.iColumnId", new { }, scope.Transaction)
                )
                {
                    string dbColumn = item.sColumn;

                    // The four id columns are renamed to the text columns FormatQuery produces
                    // through its joins (sSla, sAccount, ImpactText, UrgencyText), so the grid
                    // binds to names, not ids.
                    if (dbColumn == "liHdTicketSlaId")
                    {
                        dbColumn = "sSla";
                      
                    }
                    else if (dbColumn == "RelatedAccountId")
                    {
                        dbColumn = "sAccount";
                    }
                    else if (dbColumn == "Impact")
                    {
                        dbColumn = "ImpactText";
                    }
                    else if (dbColumn == "Urgency")
                    {
                        dbColumn = "UrgencyText";
                    }
                    string colLoc = item.sTitle;
                    // Subject and description get localized captions in place of the stored
                    // sTitle; these checks run on the renamed value, which these two names never
                    // hit.
                    if (dbColumn == "sHdTicket")
                    {
                        colLoc = Localization.Subject;
                    }
                    else if (dbColumn == "mHdTicketNotice")
                    {
                        colLoc = Localization.Description;
                    }
                    ColumnDefinition definition = AddColumn(colLoc, dbColumn, SqlDbType.NVarChar, null,
                             ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    // The index is the column id plus 4096; for example, column id 12 gets index
                    // 4108.
                    definition.Index = (int)(item.iColumnId + 4096);                    
                }               
            }
            #endregion ClassViewData
        }

        /// <summary>
        /// Before choosing by column, TileColor and LibraryIconId are rewritten in rowData in place
        /// for any column, so later cells of the same row see the converted values.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);

            if (rowData["TileColor"] != null)
            {
                int color_int;
                // An integer colour becomes "#" plus its hex string. A value already converted,
                // such as "#1A2B3C", fails TryParse and stays as it is.
                if (int.TryParse(rowData["TileColor"]?.ToString(), out color_int))
                {
                    rowData["TileColor"] = "#" + ((int?)color_int).GetTileColorHexaString();
                }
            }

            if (rowData["LibraryIconId"] != null)
            {
                int sectionIconId;
                if (int.TryParse(rowData["LibraryIconId"]?.ToString(), out sectionIconId))
                {
                    // A numeric icon id is replaced by an icon URL carrying the section icon cache
                    // value as its timestamp; a URL left by an earlier call fails parsing and
                    // stays.
                    rowData["LibraryIconId"] = urlHelper.DefaultAction("Icon", "Section", new { Id = sectionIconId, timestamp = CacheParams.SectionIcons.Value });
                }
            }

            if (dbColumn == "sHdSection")
            {
                var result = new Dictionary<string, object>();
                // The string casts expect the converted values above. A null TileType defaults to
                // tile type 1.
                var service = new SectionTile
                {
                    tile = (string)rowData["LibraryIconId"],
                    color = (string)rowData["TileColor"],
                    isShortcut = false,
                    isRemoved = false,
                    tileType = rowData["TileType"] != null ? (int)rowData["TileType"] : 1,
                    name = (string)rowData["sHdSection"]
                };
                result.Add("section", service);

                return result;
            }
            else if (dbColumn == "Objects")
            {
                var result = new Dictionary<string, object>();
                // "text" is always added, even when null. "iconPath" is added only when there is
                // an object summary, and a null lintIconId passes through as an int?.
                result.Add("text", rowData["Objects"]);
                if (rowData["Objects"] != null)
                {                            
                    result.Add("iconPath", urlHelper.DefaultAction("Icon", "Object", new { Id = (int?)rowData["lintIconId"], timestamp = CacheParams.ObjectIcons.Value }));
                }
                result.Add("isGrayedOut", false);
                return result;
            }

            // Every other column falls back to the base grid's parameters.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }        

        public override string DefaultSortExpression()
		{
			return "Name ASC";
		}

		/// <summary>
		/// Runs the first select synchronously, then puts PersonId into AdditionalParameters on the
		/// response.
		/// </summary>
		public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
		{
			var initialSelect = new TicketTemplatesListSelectResponse(this, ctx, ServiceCatalogueUsed);
			initialSelect.Execute();
			initialSelect.AdditionalParameters["PersonId"] = PersonId.ToString();
			return initialSelect;
		}

		public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
		{
			return new TicketTemplatesListSelectResponse(model, this, ctx, ServiceCatalogueUsed);
		}

		/// <summary>
		/// Only the "select" callback is handled; a null model or any other callback name returns
		/// null.
		/// </summary>
		public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
		{
			CallbackResponse resp = null;
			if (model == null) return null;
			if (model.callback == "select")
			{
				resp = new TicketTemplatesListSelectResponse(model, this, ctx, ServiceCatalogueUsed);
				await resp.ExecuteAsync();
			}				
			return resp;
		}

		/// <summary>
		/// Builds and runs the grid's row query; the base class executes the query and parameters
		/// set up in FormatQuery.
		/// </summary>
		public class TicketTemplatesListSelectResponse: SelectCallbackResponse
		{
			public bool serviceCatalogueUsed;

			public TicketTemplatesListSelectResponse(TicketTemplatesListGrid grid, ControllerContext ctx, bool fromServiceCatalogue)
				: base(grid, ctx)
			{
				serviceCatalogueUsed = fromServiceCatalogue;
			}

			public TicketTemplatesListSelectResponse(CallbackModel model, TicketTemplatesListGrid grid, ControllerContext ctx, bool fromServiceCatalogue)
				: base(model, grid, ctx)
			{
				serviceCatalogueUsed = fromServiceCatalogue;
			}

			protected override void FormatQuery()
			{
				// The joins sit inside a derived table named templates, so the closing WHERE on
				// RemovedDate can apply after the optional person filter. The PIVOT turns each
				// template's column-value rows into one row with a column per sColumn, using
				// MAX(DefaultValue). A 'bit' column shows @yesString when its stored value is -1
				// and @noString otherwise. The Objects subquery takes each template's node with
				// the lowest id and adds a count suffix; a template with three nodes shows "Class
				// Name;...(+2)".
				_query = @"
					SELECT * FROM (
					SELECT
					tt.*,
					thds.LocalizedSection as sHdSection,
                    thds.LibraryIconId,
                    thds.TileColor,
                    thds.TileType,
					val.*,
					sla.sSla,
					account.sAccount,
					columnValueImpact.mColumnValue as ImpactText,
					columnValueUrgency.mColumnValue as UrgencyText,
                    O.Objects,
                    O.lintIconId
				FROM TicketTemplate tt LEFT JOIN vHdSectionLoc thds ON tt.HdSectionId = thds.iHdSectionId and thds.iHdSectionLocaleId=@localeId
					LEFT JOIN (
						SELECT ttcv.TicketTemplateId,
						CASE WHEN c.Type = 'bit'
						THEN CASE WHEN ttcv.DefaultValue = -1 THEN @yesString ELSE @noString end
						ELSE ttcv.DefaultValue end as DefaultValue,
						c.sColumn
						FROM TicketTemplateColumnValue ttcv
							join tColumn c ON c.iColumnId=ttcv.ColumnId
					) piv pivot
					(
						MAX(DefaultValue)
						FOR sColumn IN (" + GetListOfColumns() + @" )
					) val ON val.TicketTemplateId=tt.id
					LEFT JOIN tSla sla ON sla.iSlaId = val.liHdTicketSlaId
					LEFT JOIN tAccount account ON account.iAccountId = val.RelatedAccountId
					LEFT JOIN tColumnValue columnValueImpact ON columnValueImpact.iColumnValueId = val.Impact
					LEFT JOIN tColumnValue columnValueUrgency ON columnValueUrgency.iColumnValueId = val.Urgency
                    LEFT JOIN (select C.txtClass + ' ' + N.txtName + 
			                (case when TNMIN.cnt < 2 then '' else ';...(+' + CAST(TNMIN.cnt - 1 as nvarchar(8)) + ')' end) as Objects, TTN.TicketTemplateId, N.lintIconId
		                from 
			                (select min(id) id, count(id) cnt from TicketTemplateNode
			                group by TicketTemplateId) TNMIN
		                join TicketTemplateNode TTN on TNMIN.id = TTN.id
		                join tblNode N on TTN.NodeId = N.intNodeId
		                join vClass C on N.lintClassId = C.intClassId) O ON O.TicketTemplateId = tt.id";

                // The template's section must list the logged-in person as manager, operator or
                // solver. It must also appear in PersonId's SLA access, where the section has no
                // new-ticket URL or allows skipping the custom form.
                if (!((TicketTemplatesListGrid)_grid).SelectAllTemplates)
                {
                    _query +=
                    @"
					WHERE ((tt.HdSectionId IN (SELECT HdSectionId FROM HdSectionManager WHERE PersonId = @currentPersonId)) 
					OR (tt.HdSectionId IN (SELECT HdSectionId FROM vHdSectionOperator WHERE PersonId = @currentPersonId))
					OR (tt.HdSectionId IN (SELECT HdSectionId FROM HdSectionSolver WHERE PersonId = @currentPersonId)))
					AND (tt.HdSectionId IN(SELECT DISTINCT liSlaAccessHdSectionId FROM vSlaAccess VSA
					LEFT JOIN tHdSection THS ON VSA.liSlaAccessHdSectionId = THS.iHdSectionId
					WHERE VSA.liSlaAccessPersonId = @personId AND(THS.sHdSectionNewHdTicketUrl IS NULL OR THS.AllowSkipCustomForm = 1))) ";
                    // currentPersonId is the logged-in person, while personId is the grid's
                    // PersonId, so the two checks can concern different people.
                    _whereParameters.Add("currentPersonId", Infrastructure.PersonPrincipal.CurrentPersonId, DbType.Int32);
                    _whereParameters.Add("personId", ((TicketTemplatesListGrid)_grid).PersonId, DbType.Int32);
                }
                // Closes the derived table; this text always follows the optional WHERE above.
                _query += ") AS templates WHERE templates.RemovedDate IS NULL";
				// These parameters are added whether or not the person filter is used, because the
				// SELECT part always references them.
				_whereParameters.Add("localeId", Infrastructure.PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
				_whereParameters.Add("yesString", Localization.Yes, DbType.String);
				_whereParameters.Add("noString", Localization.No, DbType.String);
			}

            /// <summary>
            /// Builds the bracketed, comma-separated list for the PIVOT IN clause from ticket
            /// columns in tHdTicket or tHdTicketCust. It runs its own query each time FormatQuery
            /// runs.
            /// </summary>
            private string GetListOfColumns()
            {
                string listOfColumns = "";

                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    foreach (dynamic item in scope.Connection.Query(@"
			            SELECT DISTINCT 
			            	sColumn 
			            FROM TicketTemplateColumnValue ttcv LEFT JOIN tColumn tc ON ttcv.ColumnId = tc.iColumnId 
			            WHERE sTable = 'tHdTicket' OR sTable = 'tHdTicketCust' ", new { }, scope.Transaction)
                    )
                    {
                        // Doubling "]" keeps a column name inside its T-SQL bracket quoting; for
                        // example, a]b becomes [a]]b].
                        string columnName = ((string)item.sColumn)?.Replace("]", "]]");
                        if (listOfColumns == "")
                        {
                            listOfColumns += "[" + columnName + "]";
                        }
                        else
                        {
                            listOfColumns += ",[" + columnName + "]";
                        }
                    }
                    // The outer joins read val.liHdTicketSlaId, val.RelatedAccountId, val.Impact
                    // and val.Urgency, so all four must be pivot columns even when no template
                    // stores them. An empty result uses exactly these four.
                    if (listOfColumns == "")
                    {
                        listOfColumns = "[liHdTicketSlaId],[RelatedAccountId],[Impact],[Urgency]";
                    } else
                    {
                        // Missing ones are appended; for example, "[Impact],[sHdTicket]" becomes
                        // "[Impact],[sHdTicket],[liHdTicketSlaId],[RelatedAccountId],[Urgency]".
                        if (!listOfColumns.Contains("[liHdTicketSlaId]"))
                        {
                            listOfColumns += ",[liHdTicketSlaId]";
                        }
                        if (!listOfColumns.Contains("[RelatedAccountId]"))
                        {
                            listOfColumns += ",[RelatedAccountId]"; 
                        }
                        if (!listOfColumns.Contains("[Impact]"))
                        {
                            listOfColumns += ",[Impact]";
                        }
                        if (!listOfColumns.Contains("[Urgency]"))
                        {
                            listOfColumns += ",[Urgency]"; 
                        }
                    }
                }
                return listOfColumns;
            }
		}
	}
}

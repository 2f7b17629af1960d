/*
 * Builds the server-side model for a grid of ticket templates. It declares the fixed columns,
 * custom columns found in the database and hidden data columns, and it supplies row classes and
 * per-cell view data. Each constructor declares the columns, which queries the database for custom
 * columns, and then loads saved or default state. The dictionary constructor sets ObjectId and
 * ShowRemoved only after both of those steps. Select callbacks and the initial select both create
 * the nested response class, whose FormatQuery reads ObjectId and ShowRemoved from the grid to
 * shape its SQL and parameters. GetListOfColumns supplies the pivot column list that query needs,
 * and CustomViewParameters then turns each returned row's raw values into data for the cell
 * templates.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using EGridListHeaderDataFlag = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition.EGridListHeaderDataFlag;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.TicketTemplates
{
    /// <summary>
    /// Grid of ticket templates the current person can reach through sections they manage, operate
    /// or solve, narrowed to templates linked to one object when ObjectId is positive.
    /// </summary>
    public class TicketTemplatesGrid : WebGrid
    {
        /// <summary>
        /// Sloupce gridu
        /// </summary>
        public enum ColumnIds
        {
            /// <summary>
            /// Fixed ids count up from zero, so SolverGroup is 11; AddCustomColumns places custom
            /// columns at CustColsStartIndex plus their database column id, keeping them above
            /// every fixed id as long as that id is not negative.
            /// </summary>
            Name = 0,
            Description,
            LocalizedSection,
            RemovedDate,
            NextDate,
            Solver,
            CheckBoxSelect,
            sEmpty1,
            sEmpty2,
            Objects,
            Processes,
            SolverGroup,
            CustColsStartIndex = 1000
        }

        /// <summary>
        /// Nazev profilu, bude pouzit i jako jedinecny identifikator pro hlavni nastaveni a stav gridu
        /// </summary>
        public const string PROFILE_NAME = "Console\\TicketTemplateListCtrl";

        /// <summary>
        /// Id služby (UzelKStromu)
        /// </summary>
        public int ObjectId { get; set; }

        /// <summary>
        /// Default konstruktor
        /// </summary>
        public TicketTemplatesGrid()
            : base(PROFILE_NAME)
        {
            // ObjectId stays zero here, so FormatQuery adds no object join or filter unless a
            // later assignment, such as the one in the dictionary constructor, sets it.
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Konstruktor s ObjectId
        /// </summary>
        /// <param name="objectId"></param>
        public TicketTemplatesGrid(int objectId)
            : base(PROFILE_NAME)
        {
            // ObjectId is assigned before DeclareColumns and LoadState, whereas the dictionary
            // constructor sets it only after the parameterless constructor has finished both.
            ObjectId = objectId;
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Konstruktor s data poslanymi z frontendu jako parametr callbacku
        /// </summary>
        /// <param name="additionalData"></param>
        public TicketTemplatesGrid(Dictionary<string, string> additionalData)
            : this()
        {
            // Both keys are optional, and a missing key keeps the value from the parameterless
            // constructor; int.Parse and bool.Parse throw a FormatException on text that is not an
            // integer or a boolean literal.
            if (additionalData.ContainsKey("ObjectId"))
            {
                ObjectId = int.Parse(additionalData["ObjectId"]);
            }

            if (additionalData.ContainsKey("showRemoved"))
            {
                ShowRemoved = bool.Parse(additionalData["showRemoved"]);
            }
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            //defaultni sloupec a radeni
            string state = LoadDefaultStateFromDefaultProfile();
            // A null profile state falls back to the state string kept in the localized resources;
            // the cast on null picks the LoadState overload whose second parameter is a string.
            if (state == null)
            {
                state = Resources.Localization.TicketTemplates_DefaultState;
            }
            LoadState(GetStateString(state), (string)null);
        }

        /// <summary>
        /// Metoda jejim ucelem je nastavit webovou tridu podle vybraneho zaznamu. Tato metoda je volana v momente kdy se
        /// neprovadi callback, ale je vychozi vybran nejaky radek
        /// </summary>
        /// <param name="ctx"></param>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // Built without a callback model and run with the synchronous Execute, unlike
            // HandleCallbackAsync; ObjectId is added only after execution has filled the response,
            // and it is "0" for an unbound grid.
            TicketTemplateSelectResponse resp = new TicketTemplateSelectResponse(this, ctx);
            resp.Execute();
            //vratit i objectId, protoze timto se ridi k jakemu objektu se vztahuje detail ticketTemplatu a opraneni
            resp.AdditionalParameters["ObjectId"] = ObjectId.ToString();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            // Returns the response without executing it, so the caller has to run it.
            return new TicketTemplateSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Metoda pro zpracovani callbacku
        /// </summary>
        /// <param name="model"></param>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model yields null, and so does any callback name other than "select", because
            // resp is never assigned; callers must cope with a null response.
            if (model == null) return null;
            if (model.callback == "select")          //select
            {
                resp = new TicketTemplateSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Metoda vraci data pouzita pri renderovani bunek gridu v pohledu "View\Shared\EditorTemplates\GridViewFormat" a 
        /// v template pro den detailu tools ("View\Operator\Console\Details\Tools\_TicketTemplates.cshtml") z modelu  "TicketTemplatesGrid.cs"
        /// </summary>
        /// <param name="dbColumn">Jmeno sloupce</param>
        /// <param name="rowData">Cely radek a jeho data</param>
        /// <param name="ctx">Context</param>
        /// <returns>Slovnik parametru</returns>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var urlHelper = new UrlHelper(ctx.RequestContext);

            //ziskani hexa kodu barvy
            if (rowData["TileColor"] != null)
            {
                // A TileColor that parses as an integer is replaced in the row itself by a
                // '#'-prefixed hex string, so later reads, including the section tile, see a
                // string; values that do not parse are left as they are.
                if (int.TryParse(rowData["TileColor"]?.ToString(), out var tileInt))
                {
                    rowData["TileColor"] = '#' + API.Utils.StringExtensions.GetTileColorHexaString(tileInt);
                }
            }

            //uzivatel nebo skupina
            if (dbColumn == "Solver")
            {
                //portrait uzivatele
                return PortraitModel.GetPortraitCellData(rowData["SolverPersonId"], rowData["Solver"], rowData["SolverPortraitHash"], DisplayOptions.ShowTiles, true);
            }
            else if (dbColumn == "SolverGroup")
            {
                // Solver cells pass the person id, portrait hash and true, while group cells pass
                // no id or hash and false; both return before the icon conversion below, so those
                // calls never see a converted LibraryIconId.
                return PortraitModel.GetPortraitCellData(null, rowData["SolverGroup"], null, DisplayOptions.ShowTiles, false);
            }

            //ikony
            if (rowData["LibraryIconId"] != null)
            {
                // A numeric LibraryIconId is replaced in place by the URL of the Section Icon
                // action at the section icon size; this step must stay ahead of the
                // LocalizedSection branch, which casts the value to string.
                if (int.TryParse(rowData["LibraryIconId"]?.ToString(), out var iconId))
                {
                    rowData["LibraryIconId"] = urlHelper.DefaultAction("Icon", "Section", new { Id = iconId, iconSize = CacheParams.SectionIcons.Value });
                }
            }

            //sekce
            if (dbColumn == "LocalizedSection")
            {
                Dictionary<string, object> viewParameters = new Dictionary<string, object>();
                // The tile reads the converted icon URL and colour, marks the template removed
                // when RemovedDate is set, and uses tile type 1 when TileType is null.
                SectionTile resultData = new SectionTile
                {
                    tile = (string)rowData["LibraryIconId"],
                    color = (string)rowData["TileColor"],
                    isShortcut = false,
                    isRemoved = rowData["RemovedDate"] != null,
                    tileType = rowData["TileType"] != null ? (int)rowData["TileType"] : 1,
                    name = (string)rowData["LocalizedSection"]
                };

                viewParameters.Add("section", resultData);

                return viewParameters;
            }

            //funkce objektu
            if (dbColumn == "Objects")
            {
                // The query builds Objects from the template's lowest-id node as class and node
                // name, so a template with three nodes shows that node followed by ";...(+2)". The
                // text is always passed, even when null, and the icon path only when text exists.
                Dictionary<string, object> viewParameters = new Dictionary<string, object>();

                viewParameters.Add("text", rowData["Objects"]);

                if (rowData["Objects"] != null)
                {
                    viewParameters.Add("iconPath", urlHelper.DefaultAction("Icon", "Object", new { Id = (int?)rowData["lintIconId"], iconSize = CacheParams.ObjectIcons.Value }));
                }

                viewParameters.Add("isGrayedOut", rowData["RemovedDate"] != null);

                return viewParameters;
            }

            //nazev sablony tiketu
            if (dbColumn == "Name")
            {
                // Name cells need both the name and the hidden id data column, so those
                // declarations in DeclareColumns must stay.
                return new Dictionary<string, object>() { { "ticketTemplateName", (string)rowData["Name"] }, { "ticketTemplateId", (int)rowData["id"] } };
            }

            // Custom columns and any other column fall through to the base, and they receive the
            // row after the colour and icon values above have been rewritten.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Metoda pro dodatecne nastaveni parametru radku.
        /// </summary>
        /// <param name="rowData">Data radku</param>
        /// <param name="ctx">Pripadna doplnujici informace</param>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Active templates get an empty string; a removed template gets a class with a
            // trailing space, so further class names can be appended.
            string rowClass = "";

            //pokud šablona tiketu neni platna, bude šedivá
            if (rowData["RemovedDate"] != null)
            {
                rowClass += "grid-ticket-closed ";
            }

            return rowClass;
        }

        /// <summary>
        /// Metoda deklaruje jednotlive sloupce gridu.
        /// </summary>
        /// <returns>Sloupce gridu.</returns>
        public override void DeclareColumns()
        {
            // Columns are declared in this order; RemovedDate and NextDate lack the sortable flag,
            // and only SolverGroup allows filter variables.
            AddDbColumn(Localization.TicketTemplateName, ColumnIds.Name, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            AddDbColumn(Localization.TicketTemplateDescription, ColumnIds.Description, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            AddDbColumn(Localization.Service, ColumnIds.LocalizedSection, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/SectionCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            AddDbColumn(Localization.TicketTemplateRemoved, ColumnIds.RemovedDate, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfAlignRight, false, false, null);
            //datum pristiho planovani
            AddDbColumn(Localization.Planning, ColumnIds.NextDate, SqlDbType.DateTime, null, EGridListHeaderDataFlag.gccfAlignRight, false, false, null);
            AddDbColumn(Localization.Solver, ColumnIds.Solver, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            AddDbColumn(Localization.SolverGroup, ColumnIds.SolverGroup, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft | EGridListHeaderDataFlag.gccfAllowFilterVariables, false, false, null);

            //sloupec na vyber vice sablon ticketu
            AddCheckboxColumn<ColumnIds>(ColumnIds.CheckBoxSelect, (EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox));

            AddDbColumn(Localization.Objects, ColumnIds.Objects, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);
            // Processes is the lowest TicketType linked to the template through related ticket
            // rules, with " ..." appended when more than one is linked; the query returns it even
            // when this column is not declared.
            if (ActivationHelper.IsSDAdvancedWorkflowActivated)
                AddDbColumn(Localization.AutomaticRequestCreationInProcesses, ColumnIds.Processes, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false, null);

            /* Pridani vlastnich sloupcu */
            AddCustomColumns();

            //zarazeni sloupcu ktery nebude zobrazen
            AddDataColumn("id", true);
            // These hidden data columns feed CustomViewParameters and RowClass: RemovedDate drives
            // the greyed styling, LibraryIconId, TileColor and TileType build the section tile,
            // and Name with id builds the name cell.
            AddDataColumn("Name", false);
            AddDataColumn("Description", false);
            AddDataColumn("HdSectionId", false);
            AddDataColumn("RemovedDate", false);
            AddDataColumn("LibraryIconId", false);
            AddDataColumn("TileColor", false);
            AddDataColumn("TileType", false);

            //foreign keys
            AddDataColumn("lintIconId", false);
            // SolverPersonId and SolverPortraitHash come from the solver person join in
            // FormatQuery and lintIconId from the object subquery; the Solver and Objects cells
            // read them.
            AddDataColumn("SolverPersonId", false);
            AddDataColumn("SolverPortraitHash", false);
        }

        /// <summary>
        /// Metoda pridavajici vlastni sloupce gridu.
        /// </summary>
        protected void AddCustomColumns()
        {
            // Runs on every grid construction, because DeclareColumns calls it, and opens its own
            // connection scope to list each distinct column that any template gives a value for,
            // titled in the current person's locale.
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var query = @"SELECT DISTINCT tc.iColumnId, tc.sColumn, tc.LocalizedTitle 
                                FROM TicketTemplateColumnValue ttcv
                                JOIN vColumnLoc tc ON ttcv.ColumnId = tc.iColumnId AND tc.ColumnLocaleId = @iLocaleId";
                foreach (var res in scope.Connection.Query(query, new { iLocaleId = PersonPrincipal.CurrentPerson.LocaleId() }))
                {
                    var columnId = (int)(res.iColumnId); //tc.iColumnId
                    // Columns that tColumn.GetById does not return are skipped, so they get no
                    // grid column.
                    var dbCol = tColumn.GetById(columnId, false);
                    if (dbCol != null)
                    {
                        string sdbCol = (string)res.sColumn; //tc.sColumn
                        string title = (string)res.LocalizedTitle; //tc.LocalizedTitle

                        // Foreign key ids are swapped for the display columns sSla and sAccount,
                        // which FormatQuery joins in from the SLA and account tables using the
                        // pivoted ids.
                        if (sdbCol == "liHdTicketSlaId")
                        {
                            sdbCol = "sSla";
                        }
                        else if (sdbCol == "RelatedAccountId")
                        {
                            sdbCol = "sAccount";
                        }
                        
                        // The request name and description columns get fixed localized titles
                        // instead of the database title.
                        if (sdbCol == "sHdTicket")
                        {
                            title = Localization.RequestName;
                        }
                        else if (sdbCol == "mHdTicketNotice")
                        {
                            title = Localization.RequestDescription;
                        }
                        // Each custom column is sortable and left aligned, and takes its type from
                        // the tColumn record; for example, column id 7 gets index 1000 + 7 = 1007.
                        AddColumn(title, sdbCol, dbCol.DbType, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false).Index = (int)ColumnIds.CustColsStartIndex + columnId;
                    }
                }
            }
        }

        public override string DefaultSortExpression()
        {
            return "Name ASC";
        }

        /// <summary>
        /// Select response whose query depends on the owning grid's ObjectId and ShowRemoved; both
        /// constructors only pass their arguments to the base.
        /// </summary>
        public class TicketTemplateSelectResponse : SelectCallbackResponse
        {
            public TicketTemplateSelectResponse(TicketTemplatesGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            public TicketTemplateSelectResponse(CallbackModel model, TicketTemplatesGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // {0} is the bracketed list from GetListOfColumns used by the PIVOT, which turns
                // each template's localized default values into one column per listed name, with
                // MAX choosing when several exist. Bit values map to one of two localized strings
                // depending on whether DefaultValue is -1. {1} and {2} insert the node join and
                // its condition only when ObjectId is positive. The outer WHERE keeps removed
                // templates only when @showRemovedItems is 1.
                _query = string.Format(@"SELECT * FROM (
				    SELECT 
					    tt.*, 
					    thds.LocalizedSection, 
                        thds.LibraryIconId,
                        thds.TileColor,
                        thds.TileType,
					    val.*, 
					    sla.sSla,
					    account.sAccount,
					    solver.sPerson as Solver,
                        solver.iPersonId as SolverPersonId,
                        RSOLVERGROUP.sRole as SolverGroup,
                        solver.PersonPortraitHash as SolverPortraitHash,
                        O.Objects,
                        O.lintIconId,
	                    Processes = RS.TicketType + CASE WHEN RS.ProcessesCount > 1 THEN ' ...' ELSE '' END
					    FROM TicketTemplate tt 
                        ------ pouze navazane na urcity objekt --------- 
						{1} --------------------------------- 
                        LEFT JOIN vHdSectionLoc thds ON tt.HdSectionId = thds.iHdSectionId and thds.iHdSectionLocaleId = @iLocaleId
					    LEFT JOIN ( 
						    SELECT ttcv.TicketTemplateId, 
						    CASE WHEN ttcv.DataType = 'bit' THEN CASE WHEN ttcv.DefaultValue = -1 THEN YesStr.LocalizedString ELSE NoStr.LocalizedString END 
							    ELSE ttcv.LocalizedDefaultValue END as DefaultValue, 
						    c.sColumn
						    FROM vTicketTemplateColumnValueLoc ttcv 
							    JOIN tColumn c ON c.iColumnId=ttcv.ColumnId 
                                LEFT JOIN vStringLoc YesStr ON YesStr.iStringId = 62 and YesStr.StringLocaleId = @iLocaleId
                                LEFT JOIN vStringLoc NoStr ON NoStr.iStringId = 63 and NoStr.StringLocaleId = @iLocaleId
						    WHERE TicketTemplateColumnValueLocaleId = @iLocaleId 
						    ) piv PIVOT 
						    (MAX(DefaultValue) 
						    FOR sColumn IN ({0}) 
					    ) val ON val.TicketTemplateId=tt.id 
					    LEFT JOIN tSla sla ON sla.iSlaId = val.liHdTicketSlaId
					    LEFT JOIN tAccount account ON account.iAccountId = val.RelatedAccountId
					    LEFT JOIN tPerson solver ON tt.SolverId = solver.iPersonId
                        LEFT JOIN tRole AS RSOLVERGROUP ON tt.SolverGroupId = RSOLVERGROUP.iRoleId
                        LEFT JOIN (select C.txtClass + ' ' + N.txtName + 
			                        (case when TNMIN.cnt < 2 then '' else ';...(+' + CAST(TNMIN.cnt - 1 as nvarchar(8)) + ')' end) as Objects, TTN.TicketTemplateId, N.lintIconId
		                        from 
			                        (select min(id) id, count(id) cnt from TicketTemplateNode
			                        group by TicketTemplateId) TNMIN
		                        join TicketTemplateNode TTN on TNMIN.id = TTN.id
		                        join tblNode N on TTN.NodeId = N.intNodeId
		                        join vClass C on N.lintClassId = C.intClassId) O ON O.TicketTemplateId = tt.id
                        LEFT JOIN (SELECT RTR.TicketTemplateId, MIN(TT.TicketType) TicketType, COUNT(TT.TicketType) ProcessesCount 
				                FROM TicketType TT
                                JOIN TicketState TS ON TS.TicketTypeId = TT.id
				                JOIN RelatedTicketRule RTR ON TS.id = RTR.TicketStateId
				                GROUP BY RTR.TicketTemplateId) AS RS ON RS.TicketTemplateId = tt.id
					    WHERE
                        ------ pouze navazane na urcity objekt --------- 
						{2} --------------------------------- 
                        ((tt.HdSectionId IN (SELECT HdSectionId FROM HdSectionManager WHERE PersonId = @currentPersonId)) 
					        OR (tt.HdSectionId IN (SELECT HdSectionId FROM vHdSectionOperator WHERE PersonId = @currentPersonId))
                            OR (tt.HdSectionId IN (SELECT HdSectionId FROM HdSectionSolver WHERE PersonId = @currentPersonId)))
                    ) AS templates 
                    WHERE templates.RemovedDate IS NULL OR @showRemovedItems = 1 ", GetListOfColumns(),
     ((TicketTemplatesGrid)_grid).ObjectId > 0 ? "JOIN TicketTemplateNode TTNo on TTNo.TicketTemplateId = tt.id " : "",
     ((TicketTemplatesGrid)_grid).ObjectId > 0 ? "TTNo.NodeId = @objectId AND " : "");

                // These three parameters are bound in every case because the query text always
                // references them, and iLocaleId serves the section, column value and string
                // joins.
                _whereParameters.Add(("currentPersonId"), PersonPrincipal.CurrentPersonId, DbType.Int32);
                _whereParameters.Add(("showRemovedItems"), _grid.ShowRemoved, DbType.Boolean);
                _whereParameters.Add(("iLocaleId"), PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);

                // objectId is bound only under the same ObjectId > 0 test that inserts the {1} and
                // {2} fragments referencing it, so the text and the parameters always agree.
                if (((TicketTemplatesGrid)_grid).ObjectId > 0)
                {
                    _whereParameters.Add(("objectId"), ((TicketTemplatesGrid)_grid).ObjectId, DbType.Int32);
                }
            }

            protected string GetListOfColumns()
            {
                // Collects every distinct column that has a template value and belongs to
                // tHdTicket or tHdTicketCust, wrapping each name in brackets; for example, rows
                // Impact and sHdTicket give "[Impact],[sHdTicket]".
                string colsAdded = "";
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    var query = @"SELECT DISTINCT
			            sColumn
			            FROM TicketTemplateColumnValue ttcv LEFT JOIN tColumn tc ON ttcv.ColumnId = tc.iColumnId
			            WHERE sTable = 'tHdTicket' OR sTable = 'tHdTicketCust'";
                    foreach (var res in scope.Connection.Query(query))
                    {
                        if (colsAdded == "")
                        { 
                            colsAdded = "[" + (string)res.sColumn + "]";
                        }
                        else
                        {
                            colsAdded += ",[" + (string)res.sColumn + "]";
                        }
                    }
                    
                    // With no rows the list is exactly these four columns; otherwise each missing
                    // one is appended, so the example above becomes
                    // "[Impact],[sHdTicket],[liHdTicketSlaId],[RelatedAccountId],[Urgency]". The
                    // SLA and account joins read val.liHdTicketSlaId and val.RelatedAccountId,
                    // which exist only if they are in this list.
                    if (colsAdded == "")
                    {
                        //sloupce nove se zobrazi a vsechny nemuzou byt NULL
                        colsAdded = "[liHdTicketSlaId],[RelatedAccountId],[Impact],[Urgency]";
                    }
                    else
                    {
                        //nejprve prohledat sloupce z vyjmenovanych podminek a nasledne pridat do seznamu
                        if (!colsAdded.Contains("[liHdTicketSlaId]"))
                        {
                            colsAdded += ",[liHdTicketSlaId]";
                        }
                        if (!colsAdded.Contains("[RelatedAccountId]"))
                        {
                            colsAdded += ",[RelatedAccountId]";
                        }
                        if (!colsAdded.Contains("[Impact]"))
                        {
                            colsAdded += ",[Impact]";
                        }
                        if (!colsAdded.Contains("[Urgency]"))
                        {
                            colsAdded += ",[Urgency]";
                        }
                    }
                }
                return colsAdded;
            }
        }
    }
}

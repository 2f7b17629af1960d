/*
 * Lists service-desk tickets for the signed-in person in a web grid, or, in act mode, the log
 * entries of tickets, and turns each fetched row into cell and row data for the views. The
 * constructors set defaults and Mode. DeclareColumns then registers shown columns and hidden data
 * columns according to Mode, the person's roles and database properties, and LoadState applies a
 * saved view; a derived constructor has to keep that order. TicketsSelectResponse builds one SQL
 * select whose joins and columns depend on the same properties, fills its [$...$] marks through
 * ReplaceQueryMarks and binds the person, locale and marking parameters. For each row,
 * CustomViewParameters and RowClass read the hidden data columns to build icons, portraits, links
 * and CSS classes, while HandleCallbackAsync routes client callbacks by name to response objects
 * that run the query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using System.Web;
using System.Web.Mvc;
using Dapper;
using System.Collections;
using System.Threading.Tasks;

using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.API;
using Mimerex.API.Common;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Newtonsoft.Json;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets
{
    /// <summary>
    /// Grid of tickets that derived grids reuse by passing another profile name to the protected
    /// constructor and by overriding the hooks of TicketsSelectResponse. The grid name also
    /// switches the requester-only and node-related SQL in that response.
    /// </summary>
    public class TicketsGrid : WebGrid
    {
        public enum TicketMarkBehavior { 
            eTicketMarkBehaviorNone = 0,
            eTicketMarkBehaviorTODO = 1,
            eTicketMarkBehaviorAll = 2
        }

        /// <summary>
        /// Priorities by their order (tColumnValue.nOrder of the ticket's Priority).
        /// </summary>
        public enum Priority
        {
            /// <summary>
            /// Matched against the PriorityOrder data column in the Priority cell: LOW shows a
            /// clock, NORMAL a down arrow, HIGH an empty slot, VERY_HIGH an up arrow and CRITICAL
            /// an error icon. Any other order, including a missing one, yields an empty icon list.
            /// </summary>
            LOW = 1,
            NORMAL = 2,
            HIGH = 3,
            VERY_HIGH = 4,
            CRITICAL = 5
        }

        /// <summary>
        /// How the act detail shows a row of the ticket's log; the numbers are those of
        /// ActDetailModel.ActType.
        /// </summary>
        public enum ActViewMode
        {
            /// <summary>
            /// Each value is cast from the matching ActDetailModel.ActType and is sent as the type
            /// route value of the act link built for the sAct cell, together with the id of the
            /// related record that the log row carries. Because of the cast, the link type always
            /// agrees with that enum.
            /// </summary>
            HdTicketConsoleDocumentActCtrl = (int)ActDetailModel.ActType.Act,
            HdTicketConsoleApprovingAct = (int)ActDetailModel.ActType.ApprovalItem,
            HdTicketConsoleChangeAct = (int)ActDetailModel.ActType.TicketChange,
            HdTicketConsoleRelationAct = (int)ActDetailModel.ActType.RelationCreated,
            HdTicketConsoleRelationRemovedAct = (int)ActDetailModel.ActType.RelationRemoved,
            HdTicketConsoleSlaAlertAct = (int)ActDetailModel.ActType.SlaAlert,
            HdTicketConsoleTicketNodeAct = (int)ActDetailModel.ActType.TicketNodeCreated,
            HdTicketConsoleTicketNodeRemovedAct = (int)ActDetailModel.ActType.TicketNodeRemoved
        }

        /// <summary>
        /// Hides the base constant with new, and the public constructors pass it as the grid name.
        /// It matches neither name that TicketsSelectResponse checks, so the default grid gets no
        /// requester-only or node-related SQL.
        /// </summary>
        new public const string DEFAULT_PROFILE_NAME = "Console\\HdTicketListCtrl_AllRequest";

        /// <summary>
        /// Must be chosen before DeclareColumns runs. mAct declares log-entry columns and act data
        /// columns instead of the ticket icon, read and tag columns. mRelated adds the TrId data
        /// column. mCommunication is the only mode that never gets the selection checkbox. The
        /// relation type and section tile data columns are skipped only for mAct.
        /// </summary>
        public enum ViewMode
        {
            mAct = 0,
            mTicket = 1,
            mRelated = 2,
            mSearch = 3,
            mCommunication = 4
        };

        /// <summary>
        /// Identifiers handed to AddDbColumn. Each member name matches the alias the select gives
        /// that column and the dbColumn string CustomViewParameters compares, so keep the SQL
        /// alias, the string checks and the member name aligned when editing any of them.
        /// </summary>
        public enum ColumnIds
        {
            dHdTicket = 0,
            sEmpty24 = 1,
            sHdTicket = 2,
            mHdTicketNotice = 3,
            dHdTicketDeadline = 4,
            iHdTicketId = 5,
            sHdTicketIcon = 6,
            sHdTicketHdSection = 7,
            sEmpty2 = 8,
            sEmpty3 = 9,
            sEmpty4 = 10,
            sEmpty5 = 11,
            sEmpty6 = 12,
            sEmpty7 = 13,
            sEmpty8 = 14,
            sEmpty9 = 15,
            sEmpty10 = 16,
            sEmpty11 = 17,
            sEmpty12 = 18,
            sHdTicketSolverPerson = 19,
            sHdTicketSolverPersonPhone = 20,
            sHdTicketSolverPersonMobile = 21,
            sHdTicketSolverPersonEmail = 22,
            sHdTicketSolverPersonOffice = 23,
            sHdTicketSolverPersonDepartment = 24,
            dHdTicketResolved = 25,
            sEmpty20 = 26,
            TicketState = 27,
            sHdTicketGroup = 28,
            Priority = 29,
            sEmpty19 = 30,
            dHdTicketReceived = 31,
            sEmpty22 = 32,
            sHdTicketDeviceCode = 33,
            sActIcon = 34,
            dAct = 35,
            sActKind = 36,
            sAct = 37,
            mActNotice = 38,
            sActFrom = 39,
            sActTo = 40,
            sHdTicketUser = 41,
            sHdTicketUserEmail = 42,
            sHdTicketUserPhone = 43,
            mHdTicketUserContact = 44,
            sHdTicketUserMobile = 45,
            sHdTicketUserOffice = 46,
            sHdTicketUserDepartment = 47,
            sHdTicketUserWorkPosition = 48,
            sHdTicketUserCompany = 49,
            mHdTicketStartingActNotice = 50,
            sHdTicketRoom = 51,
            sHdTicketRoomFloor = 52,
            sHdTicketRoomKind = 53,
            sHdTicketBuilding = 54,
            nHdTicketWorkHours = 55,
            sEmpty23 = 56,
            Objects = 57,
            sEmpty26 = 58,
            sEmpty27 = 59,
            dHdTicketLastAct = 60,
            dHdTicketRemoved = 61,
            sHdTicketSla = 62,
            iHdTicketSolverOrder = 63,
            sEmpty18 = 64,
            nHdTicketTravelHours = 65,
            nHdTicketTravelKm = 66,
            nActWorkHoursRounded = 67,
            nActTravelHoursRounded = 68,
            nActTravelKmRounded = 69,
            bNoCharge = 70,
            sEmpty29 = 71,
            sEmpty30 = 72,
            sEmpty31 = 73,
            sEmpty32 = 74,
            sEmpty28 = 75,
            sHdTicketWaitingForEmail = 76,
            sEmpty13 = 77,
            sEmpty14 = 78,
            sEmpty15 = 79,
            NextAction = 80,
            NextActionDeadline = 81,
            sUserAccount = 82,
            sTopSection = 83,
            nWaitingForUserHours = 84,
            nWaitedForUserHours = 85,
            nOpenTimeHours = 86,
            nOpenTimeWithoutWaitingHours = 87,
            sEmpty16 = 88,
            sEmpty17 = 89,
            Process = 90,
            Impact = 91,
            Urgency = 92,
            ChildCount = 93,
            OpenChildCount = 94,
            RelationName = 95,
            RelationCount = 96,
            UserEmail2 = 97,
            UserPhone2 = 98,
            RelatedAccount = 99,
            FeedbackSolveSpeed = 100,
            FeedbackProfessionality = 101,
            FeedbackExpertise = 102,
            FeedbackComment = 103,
            Subscriber = 104,
            TimeForReopenByUserTo = 105,
            ClosedDate = 106,
            ToSolve = 107,
            ToApprove = 108,
            sEmpty109 = 109,
            LastReaction = 110,
            NextActionDeadlineHoursLeft = 111,
            TicketDisplayed = 112,
            PersonEventDisplayed = 113,
            InternalTarget = 114,
            InternalTargetDeadline = 115,
            bWaitingForUser = 116,
            sActToEmail = 117,
            sActCc = 118,
            sActFromWorkPosition = 119,
            mActFromContact = 120,
            sActFromOffice = 121,
            sActFromMobile = 122,
            sActFromDepartment = 123,
            sActFromCompany = 124,
            sActFromPhone = 125,
            CreatedbyPerson = 126,
            sActFromEmail = 127,
            FeedbackGeneral = 128,
            sEmpty25 = 129,
            cCheckBoxSelect = 130,
            showRelationsArrow = 131,
            relationParent = 132,
            SlaPausedTotal = 133,
            SlaPausedCurrent = 134,
            OpenedWithoutSlaPause = 135,
            StartingActKind = 136,
            UnreadTicketsCount = 137,
            TicketAlert = 138,
            TicketAlertSeverity = 139,
            TicketPersonOrRequestParticipant = 140,
            RequestParticipantName = 141,
            RequestedForName = 142,
            TicketTagTypeName = 143,
            TicketTagTypeColor = 144,
            TicketTagTypeId = 145,
            SolverGroup = 146
        }

        /// <summary>
        /// View mode of the grid. 
        /// </summary>
        public ViewMode Mode { get; protected set; }

        /// <summary>
        /// Compares the runtime type exactly, so row refresh is reported as supported only for a
        /// plain TicketsGrid and as unsupported for every derived grid that does not override this
        /// property.
        /// </summary>
        public override bool RefreshRowSupported
        {
            get { return GetType() == typeof(TicketsGrid); }
        }

        public override bool CheckOnlyRequester
        {
            get { return true; }
        }

        /// <summary>
        /// Base constructor, to allow children to create this kind of grid but with a different profile
        /// </summary>
        protected TicketsGrid(string name)
            : base(name)
        {
            // Mode starts as mTicket. DeclareColumns reads Mode, so a derived grid that wants
            // another mode must set it before it declares its columns.
            Mode = ViewMode.mTicket;
            AllowHighlight = true;
            AllowCompactMode = true;
            ViewOptions.AllowRelationsBrowsing = true;
            // A value above zero makes DeclareColumns add the UnreadTicketsCount window column as
            // the last data column; zero or less leaves it out.
            ViewOptions.AllowedUnreadTicketsCount = DbProperty.SD_WebApp_Requests_UnreadTicketsCount_MaxViews;

            //LoadState causes exception in constructor, because sorting is applied too soon
            //it has to be executed later in constructor of each child class 

            DisplayOptions = new TableDisplayOptions(
                                 TableViewSettings.GetDisplaySettings(FullName),
                                                        true,
                                                        true,
                                                        CurrentUserSettings.DetailHorizontal.Value,
                                                        false);

            // The same OptimizeGrids property also switches FormatQuery and ReplaceQueryMarks
            // between LEFT joins with an EXISTS access check and INNER joins, so the grid flag and
            // the query shape come from one source.
            OptimizeForUnknown = DbProperty.OptimizeGrids;
        }

        /// <summary>
        /// Constructor of selected work with tickets' profile(additionalData is not needed here)
        /// </summary>
        public TicketsGrid(Dictionary<string, string> additionalData)
            : this(additionalData, DEFAULT_PROFILE_NAME)
        {
            //columns
            DeclareColumns();

            //column group
            DisplayOptions = new TableDisplayOptions(TableViewSettings.GetDisplaySettings(FullName),
                                                                                 true,
                                                                                 true,
                                                                                 CurrentUserSettings.DetailHorizontal.Value,
                                                                                 false);
        }

        /// <summary>
        /// Default grid: the chained protected constructor sets defaults under the default profile
        /// name, then the columns are declared and the saved state is loaded, in that order.
        /// </summary>
        public TicketsGrid()
            : this(DEFAULT_PROFILE_NAME)
        {
            DeclareColumns();
            // LoadState runs here only after the whole constructor chain and DeclareColumns have
            // finished, which is the point the note in the protected constructor asks for.
            LoadState();
        }

        /// <summary>
        /// Ignores additionalData and only forwards the name, so the dictionary taken by the public
        /// overload has no effect on the grid.
        /// </summary>
        protected TicketsGrid(Dictionary<string, string> additionalData, string name)
            : this(name)
        {
        }

        /// <summary>
        /// Uses the stored default profile when there is one. Otherwise it falls back to a
        /// localized profile string chosen by role and substitutes the person variable before
        /// loading.
        /// </summary>
        public override void LoadDefaultState()
        {
            string profile = GetStateString(LoadDefaultStateFromDefaultProfile());
            if (profile == null)
            {
                // A person with any role in any section gets the full request profile; anyone else
                // gets the requester-only one.
                profile = PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole() ? GetStateString(Localization.Console_HdTicketListCtrl_AllRequest) : GetStateString(Localization.Console_HdTicketListCtrl_AllRequest_RequesterOnly);
                // Every %s in the fallback profile becomes @me. A stored default profile from the
                // first lookup is loaded without this substitution.
                profile = profile.Replace("%s", "@me");
            }
            LoadState(profile, null);
        }

        /// <summary>
        /// Class needs to be refreshed as well
        /// </summary>
        /// <param name="rowData"></param>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public override string RowClass(IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Builds a space-separated CSS class list. For iHdTicketId 42 it starts as
            // "iHdTicketId-42"; a null id gives just "iHdTicketId-" because concatenating null
            // adds nothing.
            string cls = "iHdTicketId-" + rowData["iHdTicketId"]?.ToString();
            // Only an explicit false marks the row unread. NULL, which the select returns when the
            // mark behavior leaves this ticket out, leaves the row unmarked.
            if (rowData["TicketDisplayed"] != null && !(bool)rowData["TicketDisplayed"])
                cls += " grid-ticket-unread ";
            // A row with a guid gets "guid-<value>", and a row fetched under a parent relation
            // gets "relation-row-<parent>"; for example, relationParent 7 adds " relation-row-7 ".
            // Empty values add nothing.
            if (!string.IsNullOrEmpty(rowData["guid"]?.ToString()))
                 cls = cls + " guid-" + rowData["guid"]?.ToString() + " ";
            if (!string.IsNullOrEmpty(rowData["relationParent"]?.ToString()))
                 cls = cls + " relation-row-" + rowData["relationParent"]?.ToString() + " ";

            // Closed or removed rows get only the closed class, because base.RowClass is consulted
            // just for open rows. Example: open unread ticket 42 yields "iHdTicketId-42
            // grid-ticket-unread" followed by spaces and the base classes.
            if (rowData["ClosedDate"] != null || rowData["dHdTicketRemoved"] != null)
                cls += " grid-ticket-closed ";
            else
                cls = cls + " " + base.RowClass(rowData, ctx);

            return cls;
        }

        /// <summary>
        /// Builds the data each custom cell view renders, chosen by the column name; columns
        /// without a case here get the base result. Some branches rewrite values in rowData itself,
        /// so later cells of the same row see the changed values.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper url = new UrlHelper(ctx.RequestContext);
            // bug HD-74971 :: types should not be in db - but if they are... i need to compare correct value
            int tileColor;
            // TileColor may arrive as a number in text. It is parsed and replaced in rowData by
            // "#" plus the result of GetTileColorHexaString. After that the value starts with '#',
            // TryParse fails, and a second pass over the same row leaves it unchanged.
            if (rowData["TileColor"] != null && Int32.TryParse(rowData["TileColor"]?.ToString(), out tileColor))
            {
                rowData["TileColor"] = "#" + ((int?)tileColor).GetTileColorHexaString();
            }

            // The section cell gets one SectionTile: the icon URL with the cached icon version,
            // the tile color set above, a removed flag when the ticket is closed or removed, and
            // the square tile type when TileType is NULL.
            if (dbColumn == "sHdTicketHdSection")
            {
                Dictionary<string, object> section = new Dictionary<string, object>();
                var flowSection = new SectionTile()
                {
                    tile = url.DefaultAction("Icon", "Section",
                        new { Id = rowData["SectionIconId"], v = CacheParams.SectionIcons.Value }
                    ),
                    color = (string)rowData["TileColor"],
                    isShortcut = false,
                    isRemoved = rowData["ClosedDate"] != null || rowData["dHdTicketRemoved"] != null,
                    tileType = rowData["TileType"] != null ? (int)rowData["TileType"] : (int)SectionTileType.TILE_SQUARE,
                    name = (string)rowData["sHdTicketHdSection"]
                };

                section.Add("section", flowSection);

                return section;
            }
            else if (dbColumn == "sActFrom")
            {
                // Portrait data for the act sender. liActFromPersonId and
                // ActPersonFromPortraitHash are declared as data columns only in mAct.
                return PortraitModel.GetPortraitCellData(rowData["liActFromPersonId"], rowData["sActFrom"], rowData["ActPersonFromPortraitHash"], DisplayOptions.ShowTiles);
            }

            else if (dbColumn == "sHdTicketUser")
            {
                return PortraitModel.GetPortraitCellData(rowData["liHdTicketUserPersonId"], rowData["sHdTicketUser"], rowData["PersonPortraitHash"], DisplayOptions.ShowTiles);
            }
            else if (dbColumn == "sHdTicketSolverPerson")
            {
                return PortraitModel.GetPortraitCellData(rowData["liHdTicketSolverPersonId"], rowData["sHdTicketSolverPerson"], rowData["SolverPortraitHash"], DisplayOptions.ShowTiles);
            }
            else if (dbColumn == "SolverGroup")
            {
                // A solver group has no person id or portrait hash, so only its name is passed,
                // along with an extra false argument that the person portrait calls do not pass.
                return PortraitModel.GetPortraitCellData(null, rowData["SolverGroup"], null, DisplayOptions.ShowTiles, false);
            }
            else if (dbColumn == "RequestedForName")
            {
                // The select returns the requested-for person's name unless that id is NULL or
                // equals the guest person its subquery picks; in those cases it falls back to the
                // requester name typed on the ticket.
                return PortraitModel.GetPortraitCellData(rowData["RequestedForPersonId"], rowData["RequestedForName"], rowData["RequestedForPersonPortraitHash"], DisplayOptions.ShowTiles);
            }            
            else if(dbColumn == "Objects")
            {
                // The select builds Objects as the class name, a space and the node name of the
                // ticket's lowest-id active node, then adds ";...(+n)" for the others; three nodes
                // give the suffix ";...(+2)". The icon URL is added only when that text exists, so
                // the view must handle a missing iconPath key.
                Dictionary<string, object> assets = new Dictionary<string, object>();
                assets.Add("text", rowData["Objects"]);
                if (rowData["Objects"] != null)
                    assets.Add("iconPath", url.DefaultAction("Icon", "Object", new { Id = (int?)rowData["lintIconId"], v = CacheParams.ObjectIcons.Value }));
                assets.Add("isGrayedOut", rowData["ClosedDate"] != null || rowData["dHdTicketRemoved"] != null);
                return assets;
            }
            else if (dbColumn == "sHdTicketIcon")
            {
                // Every branch fills exactly two slots. Each slot is a tuple of icon name, CSS
                // class and tooltip, and an all-null tuple is an empty slot, so the cell always
                // lays out two positions. The first slot shows deadline or SLA state; the second
                // shows removal, resolution, approval or solver state.
                Dictionary<string, object> flowStateIcon = new Dictionary<string, object>();
                List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>();
                if (rowData["dHdTicketRemoved"] != null)
                {
                    icons.Add(new Tuple<string, string, string>(null, null, null));
                    icons.Add(new Tuple<string, string, string>("Cancel", "fabric-icon__red", Localization.RemovedTicket));
                }
                else
                {
                    // The clock appears only for an unresolved ticket with no deadline whose SLA
                    // is not paused; the bool cast of IsSlaPaused runs only when both dates are
                    // NULL. A paused SLA gives the pause icon, and anything else gives an empty
                    // slot.
                    if (rowData["dHdTicketDeadline"] == null && rowData["dHdTicketResolved"] == null && !(bool)rowData["IsSlaPaused"])
                    {
                        icons.Add(new Tuple<string, string, string>("Clock", "fabric-icon__red", Localization.TicketHasNotSetTimeToSolve));
                    }
                    else if (rowData["IsSlaPaused"] as Boolean? == true)
                    {
                        icons.Add(new Tuple<string, string, string>("Pause", "fabric-icon__secondary", Localization.SLAIsStopedOnTicket));
                    }
                    else
                    {
                        icons.Add(new Tuple<string, string, string>(null, null, null));
                    }

                    // Second slot: a resolved ticket shows nothing once closed, the approval icon
                    // while ApprovalId is set, and otherwise the check mark. An unresolved ticket
                    // shows approval in progress, then a missing-solver warning, then nothing.
                    // Example: unresolved, no deadline, not paused, no approval and no solver
                    // gives (Clock, UserWarning).
                    if (rowData["dHdTicketResolved"] != null)
                    {
                        if (rowData["ClosedDate"] != null)
                            icons.Add(new Tuple<string, string, string>(null, null, null));
                        else if (rowData["ApprovalId"] != null) 
                            icons.Add(new Tuple<string, string, string>("Unknown", "fabric-icon__primary", Localization.ApprovingIsInProgress));
                        else
                            icons.Add(new Tuple<string, string, string>("CheckMark", "fabric-icon__green", Localization.SolvedTicket));
                    }
                    else if (rowData["ApprovalId"] != null)
                        icons.Add(new Tuple<string, string, string>("Unknown", "fabric-icon__primary", Localization.ApprovingIsInProgress));
                    else if (rowData["liHdTicketSolverPersonId"] == null)
                        icons.Add(new Tuple<string, string, string>("UserWarning", "fabric-icon__red", Localization.NoSolver));
                    else
                        icons.Add(new Tuple<string, string, string>(null, null, null));
                }

                // Icons only; the cell text is not shown.
                flowStateIcon.Add("showText", false);
                flowStateIcon.Add("icons", icons);

                return flowStateIcon;
            }
            else if (dbColumn == "Priority")
            {
                // Convert.ToInt32 turns a NULL PriorityOrder into 0, which matches no case and
                // leaves the list empty. showText keeps the localized priority name visible next
                // to any icon.
                Dictionary<string, object> flowPriority = new Dictionary<string, object>();
                List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>();
                switch (Convert.ToInt32(rowData["PriorityOrder"]))
                {
                    case (int)Priority.LOW: icons.Add(new Tuple<string, string, string>("Clock", "fabric-icon__secondary", null)); break;
                    case (int)Priority.NORMAL: icons.Add(new Tuple<string, string, string>("Down", "fabric-icon__primary", null)); break;
                    case (int)Priority.HIGH: icons.Add(new Tuple<string, string, string>(null, null, null)); break;
                    case (int)Priority.VERY_HIGH: icons.Add(new Tuple<string, string, string>("Up", "fabric-icon__red", null)); break;
                    case (int)Priority.CRITICAL: icons.Add(new Tuple<string, string, string>("Error", "fabric-icon__red", null)); break;
                }

                flowPriority.Add("showText", true);
                flowPriority.Add("icons", icons);
                return flowPriority;
            }
            else if (dbColumn == "NextActionDeadlineHoursLeft")
            {
                // Warns by the hours left to the next-action deadline. A paused SLA shows the
                // pause icon whatever the number, a missing number gives an empty slot, and
                // otherwise the 8-hour threshold below applies.
                Dictionary<string, object> nextActionDeadline = new Dictionary<string, object>();
                var icons = new List<Tuple<string, string, string>>();
                var leftHours = getDeadlineRemainingTimeDouble(rowData["NextActionDeadlineHoursLeft"]);

                if (rowData["IsSlaPaused"] as Boolean? == true)
                {
                    icons.Add(new Tuple<string, string, string>("Pause", "fabric-icon__secondary", Localization.SLAIsStopedOnTicket));
                }
                else if (!leftHours.HasValue)
                {
                    icons.Add(new Tuple<string, string, string>(null, null, null));
                }
                else
                {
                    // Example: -1.5 or exactly 0 gives the solid "deadline not met" icon; 5.5 or
                    // exactly 8 gives the warning whose tooltip is formatted with 8; 12 gives an
                    // empty slot.
                    var Hours = 8;
                    if (leftHours <= 0)
                        icons.Add(new Tuple<string, string, string>("WarningSolid", "alert-icon-high", Localization.DeadlineWasNotMet));
                    else if (leftHours <= Hours)
                        icons.Add(new Tuple<string, string, string>("Warning", "alert-icon-medium", String.Format(Localization.ThereIsLessThanXHoursToDeadline, Hours)));
                    else
                        icons.Add(new Tuple<string, string, string>(null, null, null));
                }

                // Replaces the raw number in rowData with its hours-and-minutes text, so the cell
                // shows the formatted value; NULL stays NULL. If this row is read again,
                // getDeadlineRemainingTimeDouble receives that string and parses the part before
                // the first colon.
                rowData["NextActionDeadlineHoursLeft"] = leftHours?.ToString().ToHoursAndMinutesFormat();

                nextActionDeadline.Add("showText", true);
                nextActionDeadline.Add("icons", icons);
                return nextActionDeadline;
            }
            else if (dbColumn == "sAct")
            {
                //Corect semantics over all types of grids [HD-97861]
                int type = 0;
                // Picks the first non-null related id in this order: act, approval item, ticket
                // change, relation (created, or removed when RelationRemoved is set), SLA alert,
                // ticket node. A node row counts as removed only when dAct equals
                // TicketNodeRemoved; with TicketNodeRemoved set and a different dAct, it is still
                // the creation entry.
                int value = 0;
                if (rowData["iActId"] != null)
                {
                    value = (int)rowData["iActId"];
                    type = (int)ActViewMode.HdTicketConsoleDocumentActCtrl;
                }
                else if (rowData["liActHdTicketApprovalItemId"] != null)
                {
                    value = (int)rowData["liActHdTicketApprovalItemId"];
                    type = (int)ActViewMode.HdTicketConsoleApprovingAct;
                }
                else if (rowData["TicketChangeId"] != null)
                {
                    value = (int)rowData["TicketChangeId"];
                    type = (int)ActViewMode.HdTicketConsoleChangeAct;
                }
                else if ((rowData["RelationId"] != null) && (rowData["RelationRemoved"] == null))
                {
                    value = (int)rowData["RelationId"];
                    type = (int)ActViewMode.HdTicketConsoleRelationAct;
                }
                else if ((rowData["RelationId"] != null) && (rowData["RelationRemoved"] != null))
                {
                    value = (int)rowData["RelationId"];
                    type = (int)ActViewMode.HdTicketConsoleRelationRemovedAct;
                }
                else if (rowData["SlaAlertId"] != null)
                {
                    value = (int)rowData["SlaAlertId"];
                    type = (int)ActViewMode.HdTicketConsoleSlaAlertAct;
                }
                else if (((rowData["TicketNodeId"] != null) && (rowData["TicketNodeRemoved"] == null)) || ((rowData["TicketNodeId"] != null) && (rowData["TicketNodeRemoved"] != null) && !rowData["dAct"].Equals(rowData["TicketNodeRemoved"])))
                {
                    value = (int)rowData["TicketNodeId"];
                    type = (int)ActViewMode.HdTicketConsoleTicketNodeAct;
                }
                else if ((rowData["TicketNodeId"] != null) && (rowData["TicketNodeRemoved"] != null) && rowData["dAct"].Equals(rowData["TicketNodeRemoved"]))
                {
                    value = (int)rowData["TicketNodeId"];
                    type = (int)ActViewMode.HdTicketConsoleTicketNodeRemovedAct;
                }

                // A link is returned only when an id was found and it is positive; otherwise the
                // empty dictionary leaves the cell without text or URL. Example: iActId 15 gives
                // the Act/Index URL with id 15 and the Act type value.
                if (value > 0 && type > 0)
                {
                    return new Dictionary<string, object>
                    {
                        { "text", (string)rowData["sAct"] },
                        { "url", url.DefaultAction("Index", "Act", new { id = value, type = type }) }
                    };
                }
                else
                {
                    return new Dictionary<string, object>();
                }
            }
            else if (dbColumn == "TicketAlert")
            {
                var flowTicketAlert = new Dictionary<string, object>();
                var icons = new List<Tuple<string, string, string>>();

                // The alert text is the localized template, with $1 replaced by Param1 when the
                // alert has one. Severities 1 and 3 both use the solid warning icon and are told
                // apart by the alert-icon-high and alert-icon-low classes. Any other or NULL
                // severity gives no icon, while the text is still shown.
                if (rowData["TicketAlertSeverityId"] != null)
                {
                    // keep in sync with .sbrt.LabelById<TicketAlertSeverity>
                    if ((int)rowData["TicketAlertSeverityId"] == 1) // important
                        icons.Add(new Tuple<string, string, string>("WarningSolid", "alert-icon-high", rowData["TicketAlert"].ToString()));
                    if ((int)rowData["TicketAlertSeverityId"] == 2) // warning
                        icons.Add(new Tuple<string, string, string>("Warning", "alert-icon-medium", rowData["TicketAlert"].ToString()));
                    if ((int)rowData["TicketAlertSeverityId"] == 3) // info
                        icons.Add(new Tuple<string, string, string>("WarningSolid", "alert-icon-low", rowData["TicketAlert"].ToString()));
                }

                flowTicketAlert.Add("showText", true);
                flowTicketAlert.Add("icons", icons);
                return flowTicketAlert;
            }
            else if(dbColumn == "TicketTagTypeName")
            {
                // Color and Name come from the person's own tag on the ticket, because the select
                // joins TicketTag on the current person; a ticket without a tag gives NULL for
                // both.
                return new Dictionary<string, object>
                {
                    { "Color", rowData["TicketTagTypeColor"] },
                    { "Name", rowData["TicketTagTypeName"] }
                };
            }
            else if (dbColumn == "RequestParticipantName")
            {
                string name = rowData["RequestParticipantName"]?.ToString();
                // The select fills RequestParticipantName only when the ticket has exactly one
                // participant. With a count above one, for example three, the cell shows the
                // localized "more than one" text in parentheses; with no participants the value is
                // an empty string.
                if ((int)(rowData["RequestParticipantCount"] ?? 0) > 1)
                {
                    name = String.Format("({0})", Localization.MoreThanOneRequestParticipant);
                }

                return new Dictionary<string, object>
                {
                    { "value", name ?? String.Empty }
                };
            }
            else if (dbColumn == "sHdTicket")
            {
                // Ticket name cell data comes from the shared relations helper, which is also told
                // whether relation browsing is on in the active view.
                return RelationsStaticModel.GetCustomViewParameters(rowData, ActiveView.RelationsBrowsing);
            }
            else if (dbColumn == "iHdTicketId")
            {
                // The ticket number links to the Index action under the route "Ticket/<id>"; for
                // example, id 42 gives DefaultAction("Index", "Ticket/42").
                int ticketId = (int)rowData["iHdTicketId"];

                return new Dictionary<string, object>
                {
                    { "text", ticketId.ToString() },
                    { "url", url.DefaultAction("Index", "Ticket/" + ticketId) }
                };
            }
            else
            {
                return base.CustomViewParameters(dbColumn, rowData, ctx);
            }
        }

        /// <summary>
        /// Registers shown columns with AddDbColumn (label, id, SQL type, optional cell view and
        /// flags) and hidden data columns with AddDataColumn, which the cell code reads from
        /// rowData. What gets added depends on Mode, the person's global and contact roles, whether
        /// the person is only a requester, and database properties. The data columns must stay in
        /// step with the aliases the select returns.
        /// </summary>
        public override void DeclareColumns()
        {
            // Work and travel hour columns, for acts and for tickets, appear only to holders of
            // the WorkTime global role.
            bool canSeeWorkTime = PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(tPerson.GlobalRoles.WorkTime);
            // Building and room columns follow this property. The selection checkbox that comes
            // next is added in every mode except mCommunication, and never for a person who is
            // only a requester.
            bool displayRooms = DbProperty.ServiceDesk_RoomOfTheBuilding;

            //checkbox column
            if (Mode == ViewMode.mTicket || Mode == ViewMode.mRelated || Mode == ViewMode.mSearch || Mode == ViewMode.mAct)
                if (!currentPersonOnlyUser)
                    AddCheckboxColumn(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox | ColumnDefinition.EGridListHeaderDataFlag.gccfDontDisplayInCompactMode);

            if (Mode == ViewMode.mAct)
            {
                var colIcon = AddDbColumn(Localization.Icons, ColumnIds.sActIcon, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                // The act icon column sorts by the act kind text instead of its own value.
                colIcon.OrderBy = "[sActKind]"; //sorting by type
                // Setting Flags replaces the flags passed to AddDbColumn, dropping left alignment
                // and adding the compact-mode exclusion.
                colIcon.Flags = ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfDontDisplayInCompactMode;
                AddDbColumn(Localization.Date, ColumnIds.dAct, SqlDbType.DateTime,
                    null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
                AddDbColumn(Localization.Kind, ColumnIds.sActKind, SqlDbType.NVarChar,
                    null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.Subject, ColumnIds.sAct, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/LinkCell.cshtml",
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfName);
                AddDbColumn(Localization.Record, ColumnIds.mActNotice, SqlDbType.NVarChar,
                    null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.From, ColumnIds.sActFrom, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml",
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables);
                AddDbColumn(Localization.To, ColumnIds.sActTo, SqlDbType.NVarChar,
                    null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables);
                AddDbColumn(Localization.Read, ColumnIds.PersonEventDisplayed, SqlDbType.Bit, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);


                if (canSeeWorkTime)
                {
                    AddDbColumn(Localization.WorkHours, ColumnIds.nActWorkHoursRounded, SqlDbType.Float,
                        null, ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);
                    AddDbColumn(Localization.TravelHours, ColumnIds.nActTravelHoursRounded, SqlDbType.Float,
                        null, ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);
                    AddDbColumn(Localization.TravelKm, ColumnIds.nActTravelKmRounded, SqlDbType.Float,
                        null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.DontCharge, ColumnIds.bNoCharge, SqlDbType.Bit,
                        null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                }
            }
            else
            {
                var iconColumn = AddDbColumn(Localization.Icons, ColumnIds.sHdTicketIcon, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                // Ticket icons sort by the iIconOrder rank the select computes and then by hours
                // left. In ascending order, overdue tickets (rank 1) come before tickets without a
                // solver (2 and 3), and resolved tickets (10 and 11) come near the end.
                iconColumn.OrderBy = "[iIconOrder],[NextActionDeadlineHoursLeft]";
                iconColumn.Flags = ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfDontDisplayInCompactMode;
                AddDbColumn(Localization.Read, ColumnIds.TicketDisplayed, SqlDbType.Bit,
                    null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

                var tagColumn = AddDbColumn(Localization.Tag2, ColumnIds.TicketTagTypeName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/TicketTagCell.cshtml",
                    ColumnDefinition.EGridListHeaderDataFlag.gccfDontDisplayInCompactMode);

                // Hidden columns the tag cell needs; they exist only outside mAct.
                AddDataColumn("TicketTagTypeColor");
                AddDataColumn("TicketTagTypeId");
                AddDataColumn("TicketTagTypeName");
            }

            AddDbColumn(Localization.State, ColumnIds.TicketState, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // RelatedAccount is the ticket's own related account when its ticket type has a
            // RelatedAccountId column. Otherwise, for a ticket with no requester person or a guest
            // or shared requester, it is the company typed on the ticket; in all other cases it is
            // the requester's account. NULL becomes an empty string.
            AddDbColumn(Localization.RelatedAccount, ColumnIds.RelatedAccount, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Deadline, ColumnIds.dHdTicketDeadline, SqlDbType.DateTime, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Service, ColumnIds.sHdTicketHdSection, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/SectionCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequestName, ColumnIds.sHdTicket, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/RelationsCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfDontDisplayInCompactMode | ColumnDefinition.EGridListHeaderDataFlag.gccfName);
            AddDbColumn(Localization.RequestNumber, ColumnIds.iHdTicketId, SqlDbType.Int, "~/Views/Shared/Grid/Cells/LinkCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight | ColumnDefinition.EGridListHeaderDataFlag.gccfDontDisplayInCompactMode);
            AddDbColumn(Localization.StartingActNotice, ColumnIds.mHdTicketStartingActNotice, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Objects, ColumnIds.Objects, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn(Localization.Resolved, ColumnIds.dHdTicketResolved, SqlDbType.DateTime,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Closed, ColumnIds.ClosedDate, SqlDbType.DateTime,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Removed, ColumnIds.dHdTicketRemoved, SqlDbType.DateTime,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Created, ColumnIds.dHdTicket, SqlDbType.DateTime,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
            AddDbColumn(Localization.Requester, ColumnIds.sHdTicketUser, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables);
            AddDbColumn(Localization.RequesterEmail, ColumnIds.sHdTicketUserEmail, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequesterPhone, ColumnIds.sHdTicketUserPhone, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequesterMobile, ColumnIds.sHdTicketUserMobile, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequesterOffice, ColumnIds.sHdTicketUserOffice, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequesterCompany, ColumnIds.sHdTicketUserCompany, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequesterDepartment, ColumnIds.sHdTicketUserDepartment, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequesterWorkPosition, ColumnIds.sHdTicketUserWorkPosition, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequesterContact, ColumnIds.mHdTicketUserContact, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Solver, ColumnIds.sHdTicketSolverPerson, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables);
             
            AddDbColumn(Localization.SolverGroup, ColumnIds.SolverGroup, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables);

            AddDbColumn(Localization.TicketStartingActKind, ColumnIds.StartingActKind, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Notification, ColumnIds.TicketAlert, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfDontDisplayInCompactMode);
            AddDbColumn(Localization.AlertSeverity, ColumnIds.TicketAlertSeverity, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequestParticipants, ColumnIds.RequestParticipantName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequestedForShort, ColumnIds.RequestedForName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            if (displayRooms)
            {
                AddDbColumn(Localization.Building, ColumnIds.sHdTicketBuilding, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.Room, ColumnIds.sHdTicketRoom, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.RoomFloor, ColumnIds.sHdTicketRoomFloor, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.RoomKind, ColumnIds.sHdTicketRoomKind, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            }
            AddDbColumn(Localization.ChildCount, ColumnIds.ChildCount, SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, true);
            AddDbColumn(Localization.OpenChildCount, ColumnIds.OpenChildCount, SqlDbType.Int, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, true);
            AddDbColumn(Localization.Organization, ColumnIds.sUserAccount, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // sTopSection is the localized section name up to the first '/'; for example, "A/B/C"
            // gives "A". A name without '/' is used whole.
            AddDbColumn(Localization.TopService, ColumnIds.sTopSection, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Process, ColumnIds.Process, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // Outside mAct, this adds the relation type column and the data columns of the ticket
            // name, message tag and section tile. CustomViewParameters reads TileColor, TileType
            // and SectionIconId for the section cell.
            if (Mode != ViewMode.mAct)
            {
                AddDbColumn(Localization.RelationType, ColumnIds.RelationName, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

                //relations platform datacolumns
                AddDataColumn("sHdTicketMessageTag").Flags = ColumnDefinition.EGridListHeaderDataFlag.gccfName | ColumnDefinition.EGridListHeaderDataFlag.gccfAlwaysFetch;
                AddDataColumn("sHdTicket").Flags = ColumnDefinition.EGridListHeaderDataFlag.gccfName | ColumnDefinition.EGridListHeaderDataFlag.gccfAlwaysFetch;
                AddDataColumn("TileColor").Type = SqlDbType.NVarChar;
                AddDataColumn("TileType").Type = SqlDbType.Bit;
                AddDataColumn("SectionIconId").Type = SqlDbType.NVarChar;
                AddDataColumn("sHdTicketUser"); 
            }

            // Portrait hashes for the requester and solver cells, added in every mode.
            AddDataColumn("PersonPortraitHash");
            AddDataColumn("SolverPortraitHash");

            AddDbColumn(Localization.RelationCount, ColumnIds.RelationCount, SqlDbType.Int, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight, true);
            AddDbColumn(Localization.RequesterPhone2, ColumnIds.UserPhone2, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RequesterEmail2, ColumnIds.UserEmail2, SqlDbType.NVarChar,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // ToSolve is 1 for an unresolved, not removed ticket that is unassigned while the
            // person is a section operator, is assigned to the person, or belongs to a solver
            // group the person is in and is unassigned or the person's. ToApprove is 1 when the
            // person is an approval authority of a ticket that has an ApprovalId.
            AddDbColumn(Localization.ToSolve, ColumnIds.ToSolve, SqlDbType.Bit,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.ToApprove, ColumnIds.ToApprove, SqlDbType.Bit,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // Subscriber is 1 when the person has a Subscriber row for the ticket.
            // TicketPersonOrRequestParticipant is 1 when the person is the requester or a request
            // participant.
            AddDbColumn(Localization.Subscription, ColumnIds.Subscriber, SqlDbType.Bit,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.TicketPersonOrRequestParticipant, ColumnIds.TicketPersonOrRequestParticipant, SqlDbType.Bit,
                null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            
            // The columns below, including all SLA timing, solver contact and act sender columns,
            // are left out for a person who is only a requester.
            if (!currentPersonOnlyUser)
            {
                // Sorted by the numeric PriorityOrder, not by the localized short text that is
                // shown.
                AddDbColumn(Localization.Priority, ColumnIds.Priority, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft).OrderBy = "PriorityOrder";
                AddDbColumn(Localization.Notes, ColumnIds.mHdTicketNotice, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, true);
                AddDbColumn(Localization.Group, ColumnIds.sHdTicketGroup, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.Received, ColumnIds.dHdTicketReceived, SqlDbType.DateTime, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
                AddDbColumn(Localization.SLA, ColumnIds.sHdTicketSla, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.LastAct, ColumnIds.dHdTicketLastAct, SqlDbType.DateTime, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
                // iHdTicketSolverOrderAux is 1 when the order is NULL, so an ascending sort lists
                // ordered tickets first (for example 1, 2, 5) and the NULLs after them.
                AddDbColumn(Localization.Order, ColumnIds.iHdTicketSolverOrder, SqlDbType.Int, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight).OrderBy = "iHdTicketSolverOrderAux,iHdTicketSolverOrder";
                AddDbColumn(Localization.FeedbackGeneral, ColumnIds.FeedbackGeneral, SqlDbType.Int, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.FeedbackExpertise, ColumnIds.FeedbackExpertise, SqlDbType.Int, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.FeedbackSolveSpeed, ColumnIds.FeedbackSolveSpeed, SqlDbType.Int, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.FeedbackProfessionality, ColumnIds.FeedbackProfessionality, SqlDbType.Int, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                // TimeForReopenByUserTo is the resolution date plus the section's reopen days; it
                // is NULL while the ticket is unresolved.
                AddDbColumn(Localization.TimeForReopenByUserTo, ColumnIds.TimeForReopenByUserTo, SqlDbType.DateTime, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
                AddDbColumn(Localization.FeedbackComment, ColumnIds.FeedbackComment, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.Impact, ColumnIds.Impact, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.Urgency, ColumnIds.Urgency, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.OpenTimeHours, ColumnIds.nOpenTimeHours, SqlDbType.Float, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight | ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);
                AddDbColumn(Localization.OpenTimeWithoutWaitingHours, ColumnIds.nOpenTimeWithoutWaitingHours, SqlDbType.Float, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight | ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);

                AddDbColumn(Localization.InternalTarget, ColumnIds.InternalTarget, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.InternalTargetDeadline, ColumnIds.InternalTargetDeadline, SqlDbType.DateTime, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
                AddDbColumn(Localization.NextAction, ColumnIds.NextAction, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.NextActionDeadline, ColumnIds.NextActionDeadline, SqlDbType.DateTime, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
                AddDbColumn(Localization.DeviceCode, ColumnIds.sHdTicketDeviceCode, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.WaitingForRequesterHours, ColumnIds.nWaitingForUserHours, SqlDbType.Float, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight | ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);
                AddDbColumn(Localization.WaitedForRequesterHours, ColumnIds.nWaitedForUserHours, SqlDbType.Float, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight | ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);
                AddDbColumn(Localization.WaitingForEmail, ColumnIds.sHdTicketWaitingForEmail, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

                if (Mode != ViewMode.mAct && canSeeWorkTime)
                {
                    AddDbColumn(Localization.WorkHours, ColumnIds.nHdTicketWorkHours, SqlDbType.Float, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight | ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);
                    AddDbColumn(Localization.TravelHours, ColumnIds.nHdTicketTravelHours, SqlDbType.Float, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight | ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);
                    AddDbColumn(Localization.TravelKm, ColumnIds.nHdTicketTravelKm, SqlDbType.Float, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight);
                }

                // The select computes this as HDT.SumOfAllOpeningHoursIntervalsToCurrentTarget
                // plus 24 times the days left in the current opening-hours interval, or the
                // negative difference to NextOpeningHoursStart once that has passed. For example,
                // 0.25 days left adds 6 hours. For the SLA target it adds paused hours when
                // SlaPause is set, and it is NULL when there is no next-action deadline.
                var NextActionDeadlineHoursLeftColumn = AddDbColumn(Localization.NextActionDeadlineHoursLeft, ColumnIds.NextActionDeadlineHoursLeft, SqlDbType.Float,
                    "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                // Flags are reassigned after creation, adding descending sort and
                // hours-and-minutes formatting. Sorting uses the raw alias with NULLs placed last.
                NextActionDeadlineHoursLeftColumn.Flags = ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfSortDesc | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft
                    | ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat;
                NextActionDeadlineHoursLeftColumn.OrderBy = "NextActionDeadlineHoursLeft";
                NextActionDeadlineHoursLeftColumn.OrderNullLast = true;

                AddDbColumn(Localization.SolverPhone, ColumnIds.sHdTicketSolverPersonPhone, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.SolverMobile, ColumnIds.sHdTicketSolverPersonMobile, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.SolverEmail, ColumnIds.sHdTicketSolverPersonEmail, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.SolverOffice, ColumnIds.sHdTicketSolverPersonOffice, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.SolverDepartment, ColumnIds.sHdTicketSolverPersonDepartment, SqlDbType.NVarChar, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

                // Act sender and recipient detail columns. This check sits inside the
                // non-requester block, so a requester never gets them, even in mAct.
                if (Mode == ViewMode.mAct)
                {
                    AddDbColumn(Localization.WaitingForUser, ColumnIds.bWaitingForUser, SqlDbType.Bit, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

                    AddDbColumn(Localization.ActToEmail, ColumnIds.sActToEmail, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.ActCc, ColumnIds.sActCc, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.ActFromEmail, ColumnIds.sActFromEmail, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.ActFromWorkPosition, ColumnIds.sActFromWorkPosition, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.ActFromContact, ColumnIds.mActFromContact, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.ActFromOffice, ColumnIds.sActFromOffice, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.ActFromMobile, ColumnIds.sActFromMobile, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.ActFromDepartment, ColumnIds.sActFromDepartment, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.ActFromCompany, ColumnIds.sActFromCompany, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.ActFromPhone, ColumnIds.sActFromPhone, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                    AddDbColumn(Localization.CreatedbyPerson, ColumnIds.CreatedbyPerson, SqlDbType.NVarChar, null,
                        ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft | ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables);
                }

                AddDbColumn(Localization.SlaPausedTotal, ColumnIds.SlaPausedTotal, SqlDbType.Float, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight | ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);
                AddDbColumn(Localization.SlaPausedCurrent, ColumnIds.SlaPausedCurrent, SqlDbType.Float, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight | ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);
                // OpenedWithoutSlaPause is open hours minus total SLA paused hours; for example,
                // 30 open and 6 paused gives 24.
                AddDbColumn(Localization.OpenedWithoutSlaPause, ColumnIds.OpenedWithoutSlaPause, SqlDbType.Float, null,
                    ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignRight | ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat);           
            }

            //Column definition
            AddDataColumn("iHdTicketId", Mode != ViewMode.mAct);
            // Hidden columns read by RowClass and by the icon, priority and portrait cells; they
            // are fetched in every mode.
            AddDataColumn("dHdTicketDeadline");
            AddDataColumn("dHdTicketRemoved");
            AddDataColumn("dHdTicketResolved");
            AddDataColumn("ClosedDate");
            AddDataColumn("ApprovalId");
            AddDataColumn("PriorityOrder");
            AddDataColumn("liHdTicketSolverPersonId");
            AddDataColumn("sHdTicketCustomWorkflowUrl");
            AddDataColumn("TicketDisplayed");
            AddDataColumn("TicketSolverOrSectionOperatorManagerSolver");
            AddDataColumn("SectionMainSolver");
            AddDataColumn("SectionSolver");
            // CanBeResolved is 1 for an unresolved ticket whose state has behavior id 3 or 11, and
            // 1 when the state may move to all states. Otherwise it is a count of reachable states
            // with behavior id 3: through the approval outcomes for an approval state, or through
            // state relations from this state.
            AddDataColumn("CanBeResolved");
            AddDataColumn("showRelationsArrow");
            AddDataColumn("relationLevel");
            AddDataColumn("relationParent");
            AddDataColumn("guid");
            AddDataColumn("lintIconId");
            AddDataColumn("TicketMarkBehavior");
            AddDataColumn("HaveAnySectionAnyRole");

            // The act ids that choose the link type of the sAct cell, and the sender portrait
            // data, are fetched only in mAct.
            if (Mode == ViewMode.mAct)
            {
                //relations platform datacolumns
                AddDataColumn("sActKind");
                AddDataColumn("liActKindId");
                AddDataColumn("liDocumentActId");
                AddDataColumn("dActRemoved");
                AddDataColumn("hasRightToSeeHTMLDiary");
                AddDataColumn("liActHdTicketApprovalItemId");
                AddDataColumn("iActId", true);
                AddDataColumn("TicketChangeId");
                AddDataColumn("RelationId");
                AddDataColumn("RelationRemoved");
                AddDataColumn("SlaAlertId");
                AddDataColumn("PersonEventDisplayed");
                AddDataColumn("liActFromPersonId");
                AddDataColumn("ActPersonFromPortraitHash");
                AddDataColumn("TicketNodeId");
                AddDataColumn("TicketNodeRemoved");
            }

            // TrId is fetched only in the related-tickets mode.
            if (Mode == ViewMode.mRelated)
            {
                //Column for relation nterface
                AddDataColumn("TrId");
            }

            //Custom columns
            if (!currentPersonOnlyUser)
            {
                // Ticket, section and SLA custom columns are for staff only. ReplaceQueryMarks
                // turns each prefix's join mark into a join only while one of its custom columns
                // is visible.
                AddCustomColumns("tHdTicketCust", PrefixTicket, string.Empty, string.Empty);
                AddCustomColumns("tHdSectionCust", PrefixSection, Localization.Service, string.Empty);
                AddCustomColumns("tSlaCust", PrefixSla, Localization.SLA, string.Empty);
            }
            //No custom columns for user 
            if (PersonPrincipal.CurrentPerson.IsContactsReader() ||
                PersonPrincipal.CurrentPerson.IsContactManager())
            {
                // Requester and solver custom columns both come from tPersonCust under different
                // prefixes, which select the CPUSER and CPSOLVER joins. Account custom columns
                // join through the requester's account.
                AddCustomColumns("tPersonCust", PrefixUser, Localization.Requester, string.Empty);
                AddCustomColumns("tAccountCust", PrefixUserAccount, Localization.Organization, string.Empty);
                AddCustomColumns("tPersonCust", PrefixSolver, Localization.Solver, string.Empty);
            }

            // Fetched in every mode for the deadline, alert, participant and requested-for cells.
            AddDataColumn("NextActionDeadlineHoursLeft");
            AddDataColumn("IsSlaPaused");
            AddDataColumn("TicketAlertSeverityId");
            AddDataColumn("TicketAlert");
            AddDataColumn("RequestParticipantCount");            
            AddDataColumn("liHdTicketUserPersonId");          
            AddDataColumn("RequestedForPersonId");
            AddDataColumn("RequestedForPersonPortraitHash");

            // note: this must be the last added data column -add it when uknown count views are loaded
            if (ViewOptions.AllowedUnreadTicketsCount > 0)
            {
                // Window functions over the whole result give every row the same unread count: the
                // rows with an id minus the rows whose TicketDisplayed is 1, with NULL counted as
                // read. Example: 10 rows, 3 with 0, 2 NULL and 5 with 1 give 10 - 7 = 3.
                AddDataColumn("UnreadTicketsCount").Expression = "count(iHdTicketId) over() - sum(cast(ISNULL(TicketDisplayed, 1) as int)) over()";
            }
        }

        /// <summary>
        /// The default order is ascending ticket number.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "iHdTicketId ASC";
        }

        /// <summary>
        /// Returns null for a null model or an unknown callback name. Otherwise it constructs the
        /// matching response, awaits its execution and returns it.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            switch (model.callback)
            {
                case "select":
                    {
                        // Constructing it with the model also saves the posted view settings
                        // through TableViewSettings.UpdateSettings before the select runs.
                        resp = new TicketsSelectResponse(model, this, ctx);
                        await resp.ExecuteAsync();
                        break;
                    }
                case "refreshRowOnly":
                    {
                        resp = new RefreshRowOnlyCallbackResponse(model, this, ctx);
                        await resp.ExecuteAsync();
                        break;
                    }
                case "expandRelations":
                    {
                        resp = new GetRelationsCallbackResponse(model, this, ctx);
                        await resp.ExecuteAsync();
                        break;
                    }
                case "unreadTicketsCount":
                    {
                        resp = new UnreadTicketsCountsCallbackResponse(model, this, ctx);
                        await resp.ExecuteAsync();
                        break;
                    }
                   
            }

            return resp;
        }

        /// <summary>
        /// Returns the select response without running it; the caller has to execute it.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            var resp = new TicketsSelectResponse(model, this, ctx);
            return resp;
        }

        /// <summary>
        /// Runs the select synchronously through the model-less constructor, so no posted settings
        /// are saved.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new TicketsSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Returns a double as is. For a string it parses the text before the first colon, or the
        /// whole text, with the current culture; "5:30" gives 5 and "-2:15" gives -2. NULL, other
        /// types and unparsable text give null.
        /// </summary>
        private double? getDeadlineRemainingTimeDouble(object leftHours)
        {
            if (leftHours is double)
                return (double)leftHours;

            if (leftHours is string)
            {
                var str = leftHours as string;
                var colonIndex = str.IndexOf(':');
                if (colonIndex < 0)
                    colonIndex = str.Length;
             
                if (double.TryParse(str.Substring(0,colonIndex), out double v))
                    return v;
            }
         
            
            return null;
        }

        /// <summary>
        /// Fills the query's marks. Relation marks go through RelationsStaticModel, which is told
        /// that browsing applies only when tiles are off or unset. Each custom-column join mark
        /// becomes a join when a custom column of that prefix is visible and is removed otherwise.
        /// The ticket custom join is LEFT under OptimizeGrids and INNER without it, and the INNER
        /// joins keep only tickets that have a matching custom row.
        /// </summary>
        public string ReplaceQueryMarks(string orig)
        {
            return RelationsStaticModel.ReplaceRelationsMarksInQuery(orig,
                ActiveView.RelationsBrowsing && (!DisplayOptions.ShowTiles.HasValue || !DisplayOptions.ShowTiles.Value),
                RelationsStaticModel.RelationsColumnsVisible(ActiveView))
                .Replace("[$tHdTicketCust_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixTicket) ? (DbProperty.OptimizeGrids ? "LEFT" : "INNER") + " JOIN tHdTicketCust AS CHDT WITH (NOLOCK) ON CHDT.liHdTicketId = HDT.iHdTicketId" : "")
                .Replace("[$tPersonCust_CPUSER_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixUser) ? "INNER JOIN tPersonCust AS CPUSER ON CPUSER.liPersonId = HDT.liHdTicketUserPersonId" : "")
                .Replace("[$tPersonCust_CPSOLVER_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixSolver) ? "LEFT JOIN tPersonCust AS CPSOLVER ON CPSOLVER.liPersonId = HDT.liHdTicketSolverPersonId" : "")
                .Replace("[$tAccountCust_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixUserAccount) ? "LEFT JOIN tAccountCust CUSERACCOUNT ON PUSER.liAccountId = CUSERACCOUNT.liAccountId" : "")
                .Replace("[$tHdSectionCust_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixSection) ? "INNER JOIN tHdSectionCust CSECTION ON HDS.iHdSectionId = CSECTION.liHdSectionId" : "")
                .Replace("[$tSlaCust_join$]", ActiveView.IsAnyCustomColumnVisible(PrefixSla) ? "INNER JOIN tSlaCust CSLA ON SLA.iSlaId = CSLA.liSlaId" : "")
                ;
        }

        /// <summary>
        /// returns selected entries
        /// </summary>
        public class TicketsSelectResponse : SelectCallbackResponse
        {
            public int? TicketId { get; set; }

            /// <summary>
            /// Subclass hook whose text is appended after the custom columns, directly after
            /// TicketTagTypeName, so non-empty text must begin with its own comma.
            /// </summary>
            protected virtual string GetAdditionalSelectColumns()
            {
                return "";
            }
            /// <summary>
            /// Subclass hook for the FROM source. Every join and condition refers to the alias HDT,
            /// so a replacement must keep that alias.
            /// </summary>
            protected virtual string GetFromPart()
            {
                return "tHdTicket AS HDT";
            }
            protected virtual string GetAdditionalFilters()
            {
                return "AND (((HDT.ClosedDate > DATEADD(MONTH, -@archiveMonths, GETUTCDATE())) OR HDT.ClosedDate IS NULL) OR (@archiveBit = 0))";
            }

            /// <summary>
            /// Initial select
            /// </summary>
            public TicketsSelectResponse(TicketsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            /// <summary>
            /// Normal select
            /// </summary>
            public TicketsSelectResponse(CallbackModel model, TicketsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {
                TableViewSettings.UpdateSettings(model, grid);
            }

            /// <summary>
            /// Assembles one select: the ticket columns and computed values, the custom and
            /// subclass columns, the FROM source, then the joins. With OptimizeGrids, the section,
            /// SLA, state and requester joins are LEFT, vHdTicket and the rights view are
            /// LEFT-joined near the end, and access is checked by EXISTS in WHERE. Without it,
            /// those are INNER joins at the start, and the rights join itself restricts rows to
            /// readable tickets. NextActionValue follows vHdTicket in both variants because its ON
            /// clause refers to it.
            /// </summary>
            protected override void FormatQuery()
            {
                // dHdTicketDeadline is NULL while the SLA is paused and is the shifted deadline
                // when SlaPause is set. iIconOrder ranks unresolved tickets: 12 when paused, 1
                // when the next deadline has passed, 2 without both deadline and solver, 3 without
                // a solver, 4 without a deadline, and 9 otherwise. Resolved tickets get 10 until
                // closed, then 11. Example: an unpaused ticket with a future deadline and no
                // solver ranks 3.
                _query = "select \r\n    HDT.iHdTicketId,\r\n\tHDT.sHdTicket,\r\n\tHDT.mHdTicketNotice,\r\n\tHDT.liHdTicketUserPersonId,\r\n\tHDT.dHdTicket,\r\n\t" +
                    "CASE WHEN vHdTicket.IsSlaPaused = 1 THEN NULL \r\n        WHEN vHdTicket.SlaPause = 1 THEN HDT.ShiftedDeadline\r\n\t\tELSE HDT.dHdTicketDeadline END AS dHdTicketDeadline,\r\n    " +
                "TSL.TicketState,\r\n\tHDT.sHdTicketGroup,\r\n\tHDT.liHdTicketSolverPersonId,\r\n\tHDT.dHdTicketReceived,\r\n\tHDT.dHdTicketResolved,\r\n    HDT.ClosedDate,\r\n\tHDT.dHdTicketRemoved,\r\n" +
                "\tHDT.sHdTicketDeviceCode,\r\n\tHDT.sHdTicketUser,\r\n\tHDT.sHdTicketUserEmail,\r\n\tHDT.UserEmail2,\r\n\tHDT.sHdTicketUserPhone,\r\n\tHDT.UserPhone2,\r\n\tHDT.sHdTicketUserMobile,\r\n\tHDT.sHdTicketUserOffice,\r\n" +
                "\tHDT.sHdTicketUserCompany," +
                "\tHDT.sHdTicketUserDepartment,\r\n\tHDT.sHdTicketUserWorkPosition,\r\n\tHDT.mHdTicketUserContact,\r\n    HDT.sHdTicketMessageTag,\r\n    HDT.sHdTicket sHdTicketForTiles,\r\n" +
                "\tPRI.ColumnValueShort [Priority],\r\n\tPRIO.nOrder PriorityOrder,\r\n\tHDT.iHdTicketSolverOrder,\r\n\tHDT.sHdTicketWaitingForEmail,\r\n\tHDT.ApprovalId,\r\n" +
                "    FG.ColumnValue AS FeedbackGeneral,\r\n    FSS.ColumnValue AS FeedbackSolveSpeed,\r\n\tFE.ColumnValue AS FeedbackExpertise,\r\n\tFP.ColumnValue AS FeedbackProfessionality,\r\n\tHDT.FeedbackComment,\r\n" +
                "    CASE WHEN @TicketMarkBehavior = 0 THEN NULL\r\n         WHEN @TicketMarkBehavior = 1 OR @TicketMarkBehavior is null THEN \r\n              CASE WHEN (HDT.dHdTicketRemoved is null and HDT.ApprovalId is null and HDT.dHdTicketResolved is null and \r\n                         ((rights.Operator = 1 and HDT.liHdTicketSolverPersonId is null) or HDT.liHdTicketSolverPersonId=@curPersonId\r\n                            or (HDT.liHdTicketSolverPersonId is null and HDT.SolverGroupRoleId is not null and exists(select top 1 1 from tRolePerson where liRolePersonPersonId = @curPersonId and liRolePersonRoleId = HDT.SolverGroupRoleId))\r\n                         ))\r\n                         OR AA.liApprovalAuthorityPersonId IS NOT NULL OR SBSCRBR.PersonId IS NOT NULL OR HDT.liHdTicketUserPersonId = @curPersonId \r\n                         OR EXISTS(SELECT TOP 1 PersonId FROM TicketRequestParticipant where TicketId = HDT.iHdTicketId and PersonId = @curPersonId) THEN ~ISNULL(PTD.EventsNotDisplayed,1)\r\n                   ELSE NULL\r\n              END\r\n         ELSE ~ISNULL(PTD.EventsNotDisplayed,1)\r\n    END AS TicketDisplayed,\r\n    TicketMarkBehavior = @TicketMarkBehavior,\r\n    HaveAnySectionAnyRole = @HaveAnySectionAnyRole,\r\n" +
                "\tcase when iHdTicketSolverOrder is null then 1 else 0 end as iHdTicketSolverOrderAux,\r\n" +
                "\tHDSL.HdSection AS sHdTicketHdSection,\r\n    HDS.LibraryIconId SectionIconId,\r\n    HDS.TileColor,\r\n    HDS.TileType,\r\n" +
                "\tHDS.sHdSectionHdTicketCustomWorkflowUrl AS sHdTicketCustomWorkflowUrl,\r\n" +
                "\tsTopSection =\r\n\t\tCASE WHEN CHARINDEX('/',HDSL.HdSection) >= 1 THEN\r\n\t\t\tLEFT(HDSL.HdSection, (CHARINDEX('/', HDSL.HdSection) - 1))\r\n\t\tELSE \r\n\t\t\tHDSL.HdSection\r\n\t\tEND,\r\n" +
                "\tSLAL.Sla AS sHdTicketSla,\r\n\tPUSER.sPerson AS sHdTicketUserPerson,\r\n    PUSER.PersonPortraitHash AS PersonPortraitHash,\r\n\tPUSER.sPersonPhone AS sHdTicketUserPersonPhone,\r\n" +
                "\tPUSER.sPersonMobile AS sHdTicketUserPersonMobile,\r\n\tPUSER.sPersonEmail AS sHdTicketUserPersonEmail,\r\n\tPUSER.sPersonOffice AS sHdTicketUserPersonOffice,\r\n" +
                "\tPUSER.sPersonDepartment AS sHdTicketUserPersonDepartment,\r\n\tPSOLVER.sPerson AS sHdTicketSolverPerson,\r\n    PSOLVER.PersonPortraitHash AS SolverPortraitHash,\r\n\t" +
                "PSOLVER.sPersonPhone AS sHdTicketSolverPersonPhone,\r\n\tPSOLVER.sPersonMobile AS sHdTicketSolverPersonMobile,\r\n" +
                "\tPSOLVER.sPersonEmail AS sHdTicketSolverPersonEmail,\r\n\tPSOLVER.sPersonOffice AS sHdTicketSolverPersonOffice,\r\n\tPSOLVER.sPersonDepartment AS sHdTicketSolverPersonDepartment,\r\n    RSOLVERGROUP.sRole AS SolverGroup,\r\n" +
                "\tASTART.mActNotice AS mHdTicketStartingActNotice,\r\n\tR.sRoom AS sHdTicketRoom,\r\n\tR.sRoomFloor AS sHdTicketRoomFloor,\r\n" +
                "\tR.sRoomKind AS sHdTicketRoomKind,\r\n\tB.sBuilding AS sHdTicketBuilding,\r\n\tWorkHours as nHdTicketWorkHours," +
                "\r\n\tTravelHours as nHdTicketTravelHours,\r\n\tTravelKm as nHdTicketTravelKm,\r\n\t" +
                "C.LocalizedText + ' ' + N.txtName + (case when TNMIN.cnt < 2 then '' else ';...(+' + CAST(TNMIN.cnt - 1 as nvarchar(8)) + ')' end) as Objects,\r\n" +
                "    N.lintIconId,\r\n\tUA.sAccount sUserAccount,\r\n    HDT.InternalTarget,\r\n    HDT.InternalTargetDeadline,\r\n" +
                "    NextAction = CASE WHEN vHdTicket.IsNextActionInternalTarget = 1 THEN HDT.InternalTarget ELSE NextActionValue.String END,\r\n" +
                "\tCASE WHEN vHdTicket.IsNextActionInternalTarget = 0 AND NextActionValue.String IS NULL THEN NULL\r\n         WHEN vHdTicket.IsNextActionInternalTarget = 1 THEN HDT.InternalTargetDeadline " +
                "ELSE CASE WHEN vHdTicket.IsSlaPaused = 1 THEN NULL \r\n" +
                "\t\t WHEN vHdTicket.SlaPause = 1 AND (SLA.nSlaReactionHours IS NULL OR HDT.FirstReactionActId IS NOT NULL) THEN HDT.ShiftedDeadline\r\n        WHEN vHdTicket.SlaPause = 1 AND (SLA.nSlaReactionHours IS NOT NULL OR HDT.FirstReactionActId IS NULL) THEN HDT.ShiftedFirstReactionDeadline\r\n\t\t " +
                "ELSE HDT.NextActionDeadline END END AS NextActionDeadline,\r\n\tROUND(nWaitingForUserHours, 2) AS nWaitingForUserHours,\r\n\tROUND(nWaitedForUserHours, 2) AS nWaitedForUserHours,\r\n\tROUND(nOpenTimeHours, 2) AS nOpenTimeHours,\r\n\tROUND(nOpenTimeWithoutWaitingHours, 2) AS nOpenTimeWithoutWaitingHours,\r\n\t'' AS sHdTicketIcon,\r\n" +
                "    CAST (CASE WHEN SBSCRBR.PersonId IS NULL THEN 0 ELSE 1 END AS BIT) Subscriber,\r\n" +
                "\tCASE \r\n" +
                "\t    WHEN HDT.dHdTicketResolved IS NULL\r\n" +
                "    THEN \r\n" +
                "\t    CASE\r\n" +
                "            WHEN vHdTicket.IsSlaPaused = 1\r\n" +
                "        THEN\r\n" +
                "            12\r\n" +
                "        ELSE\r\n" +
                "            CASE " +
                "\t        WHEN GETUTCDATE()>CASE WHEN vHdTicket.SlaPause = 1 AND (SLA.nSlaReactionHours IS NULL OR HDT.FirstReactionActId IS NOT NULL) THEN HDT.ShiftedDeadline ELSE HDT.NextActionDeadline END\r\n" +
                "\t        THEN \r\n" +
                "\t\t        1 \r\n" +
                "\t        ELSE \r\n" +
                "\t\t        CASE " +
                "\t\t        WHEN HDT.dHdTicketDeadline IS NULL AND HDT.liHdTicketSolverPersonId IS NULL \r\n" +
                "\t\t        THEN \r\n" +
                "\t\t\t        2 \r\n" +
                "\t\t        ELSE \r\n" +
                "\t\t\t        CASE " +
                "\t\t\t        WHEN HDT.liHdTicketSolverPersonId IS NULL " +
                "\t\t\t        THEN \r\n" +
                "\t\t\t\t        3 \r\n" +
                "\t\t\t        ELSE " +
                "\t\t\t\t        CASE \r\n" +
                "\t\t\t\t        WHEN HDT.dHdTicketDeadline IS NULL \r\n" +
                "\t\t\t\t        THEN \r\n" +
                "\t\t\t\t\t        4 \r\n" +
                "\t\t\t\t        ELSE \r\n" +
                "\t\t\t\t\t        9 \r\n" +
                "\t\t\t\t        END \r\n" +
                "\t\t\t        END \r\n" +
                "\t\t        END\r\n" +
                "\t        END\r\n" +
                "        END\r\n" +
                "    ELSE \r\n" +
                "\t    CASE \r\n" +
                "\t\t\tWHEN HDT.ClosedDate IS NULL\r\n" +
                "\t\tTHEN\r\n" +
                "\t\t\t10                           \r\n" +
                "\t\tELSE\r\n" +
                "\t\t\t11\r\n" +
                "\t\tEND\r\n" +
                "    END AS iIconOrder,\r\n" +
                "\tHDT.LastActionDate AS dHdTicketLastAct,\r\n" +
                "    TT.TicketType as Process,\r\n" +
                "\tcast(IMP.ColumnValue as nvarchar(32)) Impact,\r\n\tcast(URG.ColumnValue as nvarchar(32)) Urgency,\r\n" +
                "\t[$Relations_select$]\r\n" +
                "    null as RelationName,\r\n" +
                "\t[$Relations_browsing$]\r\n" +
                "\tCanBeResolved = CASE WHEN TS.TicketStateBehaviorId = 3 OR TS.TicketStateBehaviorId = 11\r\n" +
                "\t\tTHEN\r\n" +
                "\t\t\tCASE WHEN (HDT.dHdTicketResolved IS NULL)\r\n" +
                "\t\t\t\tTHEN 1\r\n" +
                "\t\t\t\tELSE 0\r\n" +
                "\t\t\tEND\r\n" +
                "\t\tELSE \r\n" +
                "\t\t\tCASE WHEN TS.TransitToAllStates = 1\r\n" +
                "\t\t\t\tTHEN 1\r\n" +
                "\t\t\t\tELSE\r\n" +
                "\t\t\t\t\tCASE WHEN TS.IsApprovalState = 1\r\n" +
                "\t\t\t\t\t\tTHEN \r\n" +
                "\t\t\t\t\t\t\t(SELECT COUNT(TS2.id) AS count \r\n" +
                "\t\t\t\t\t\t\t\tFROM TicketState TS2 \r\n" +
                "\t\t\t\t\t\t\t\tWHERE \r\n" +
                "\t\t\t\t\t\t\t\t\tTS2.id in (TS.OnApprovalStateId, TS.OnRejectedStateId, TS.OnCanceledStateId, TS.OnExpiredStateId) \r\n" +
                "\t\t\t\t\t\t\t\t\tAND TS2.TicketStateBehaviorId = 3 AND TS2.Removed IS NULL\r\n" +
                "\t\t\t\t\t\t\t)\r\n" +
                "\t\t\t\t\t\tELSE\r\n" +
                "\t\t\t\t\t\t\t(SELECT COUNT(TSR2.id) AS count \r\n" +
                "\t\t\t\t\t\t\t\tFROM TicketStateRelation TSR2 \r\n" +
                "\t\t\t\t\t\t\t\tWHERE \r\n" +
                "\t\t\t\t\t\t\t\t\tTSR2.BeginTicketStateId = TS.id \r\n" +
                "\t\t\t\t\t\t\t\t\tAND TSR2.EndTicketStateId = (SELECT TS3.id \r\n" +
                "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tFROM TicketState TS3 \r\n" +
                "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tWHERE \r\n" +
                "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tTS3.TicketTypeId = TS.TicketTypeId \r\n" +
                "\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\tAND TS3.TicketStateBehaviorId = 3 AND TS3.Removed IS NULL)\r\n" +
                "\t\t\t\t\t\t\t)\r\n" +
                "\t\t\t\t\t\tEND\r\n" +
                "\t\t\t\tEND\r\n" +
                "\tEND,\r\n" +
                "\tDATEADD(dd, HDS.nHdSectionUserReopenDays, HDT.dHdTicketResolved) as TimeForReopenByUserTo,\r\n" +
                "\tRelatedAccount = ISNULL((CASE WHEN EXISTS (SELECT id FROM TicketTypeColumn TTC INNER JOIN tColumn C ON C.iColumnId = TTC.ColumnId AND C.sColumn = 'RelatedAccountId' WHERE HDS.TicketTypeId = TTC.TicketTypeId)\r\n" +
                "\t\t\t\tTHEN TA.sAccount\r\n" +
                "\t\t\t\tELSE\t\t\t\t\t\t\t\t\t\r\n" +
                "\t\t\t\t\tCASE WHEN\r\n" +
                "\t\t\t\t\t\t\t(HDT.liHdTicketUserPersonId  IS NULL) OR (PUSER.bPersonGuest = 1) OR (PUSER.bPersonShared = 1)\t\t\t\t\t\t\t\t\t\t\t\t\r\n" +
                "\t\t\t\t\t\t\tTHEN HDT.sHdTicketUserCompany\r\n" +
                "\t\t\t\t\t\t\tELSE UA.sAccount\r\n" +
                "\t\t\t\t\tEND\r\n" +
                "\tEND),''),\r\n\t@curPersonId as iCurrentPersonId,\r\n    " +
                "cast(case when HDT.dHdTicketRemoved is null  \r\n" +
                "\t\tand HDT.dHdTicketResolved is null \r\n" +
                "\t\tand ((rights.Operator = 1 and HDT.liHdTicketSolverPersonId is null)\r\n\t\t\tor (HDT.liHdTicketSolverPersonId=@curPersonId) " +
                "\r\n            or (HDT.SolverGroupRoleId is not null \r\n" +
                "                and exists(\r\n" +
                "                    select top 1 1 from tRolePerson where liRolePersonPersonId = @curPersonId \r\n" +
                "                    and liRolePersonRoleId = HDT.SolverGroupRoleId\r\n" +
                "                )\r\n                " +
                "and (HDT.liHdTicketSolverPersonId is null or HDT.liHdTicketSolverPersonId=@curPersonId)\r\n            )" +
                "\r\n        ) " +
                "\r\n    then 1 else 0 end as bit) ToSolve, \r\n" +
                "    rights.Operator SectionMainSolver,\r\n" +
                "    cast(case WHEN (HDT.liHdTicketUserPersonId = @curPersonId OR TRP.PersonId IS NOT NULL) then 1 else 0 END as bit) TicketPersonOrRequestParticipant,\r\n" +
                "    RPP.sPerson as RequestParticipantName,\r\n" +
                "    RP.ParticipantCount as RequestParticipantCount,    \r\n" +
                "    rights.Solver SectionSolver,\r\n" +
                "    rights.SolverTeam TicketSolverOrSectionOperatorManagerSolver,                  \r\n" +
                "\tNextActionDeadlineHoursLeft = HDT.SumOfAllOpeningHoursIntervalsToCurrentTarget +\r\n\t\t" +
                "CASE WHEN vHdTicket.IsNextActionInternalTarget = 1\r\n\t\t\tTHEN " +
                "CAST(CASE WHEN GETUTCDATE() < ActualOpeningHoursEnd THEN ActualOpeningHoursEnd - GETUTCDATE()\r\n" +
                "\t\t\t\t\t\tWHEN GETUTCDATE() > NextOpeningHoursStart THEN NextOpeningHoursStart - GETUTCDATE()\r\n" +
                "\t\t\t\t\t\tELSE 0\r\n\t\t\t\t\tEND AS FLOAT) * 24.0\r\n" +
                "\t\t\tELSE CASE WHEN HDT.NextActionDeadline IS NOT NULL\r\n\t\t\t\t\tTHEN CAST(CASE WHEN GETUTCDATE() < ActualOpeningHoursEnd THEN ActualOpeningHoursEnd - GETUTCDATE()" +
                "\t\t\t\t\t\t\t\tWHEN GETUTCDATE() > NextOpeningHoursStart THEN NextOpeningHoursStart - GETUTCDATE()\r\n" +
                "\t\t\t\t\t\t\t\tELSE 0\t\r\n\t\t\t\t\t\t\tEND AS FLOAT) * 24.0 + " +
                "CASE WHEN SlaPause = 1 THEN ISNULL(HDT.SlaPausedHours,0) + ISNULL(SlaPausingHours,0) ELSE 0 END\r\n" +
                "\t\t\t\t\tELSE NULL\r\n\t\t\tEND\r\n\t\tEND,\r\n" +
                "    CAST (vHdTicket.IsSlaPaused AS BIT) IsSlaPaused,\r\n" +
                "    ToApprove = CAST(CASE WHEN AA.liApprovalAuthorityPersonId IS NULL THEN 0 ELSE 1 END as bit),\r\n" +
                "    vHdTicket.SlaPausingHours as SlaPausedCurrent,\r\n    vHdTicket.SlaPausedHours as SlaPausedTotal,\r\n" +
                "    vHdTicket.nOpenTimeHours - vHdTicket.SlaPausedHours as OpenedWithoutSlaPause,\r\n" +
                "    SAK.sActKind as StartingActKind,\r\n    " +
                "CASE WHEN TALE.Param1 IS NULL THEN TATL.MsgTemplateNoParams ELSE REPLACE(TATL.MsgTemplateParam1, '$1', TALE.Param1) END as TicketAlert,\r\n" +
                "    TALE.SeverityId TicketAlertSeverityId,\r\n" +
                "    TASL.TicketAlertSeverity,\r\n" +
                "    RFP.iPersonId as RequestedForPersonId,\r\n" +
                "    case when RequestedForPersonId != (SELECT TOP 1 iPersonId FROM tPerson WHERE bPersonGuest = 1) then RFP.sPerson else HDT.sHdTicketUser end as RequestedForName,\r\n" +
                "    RFP.PersonPortraitHash as RequestedForPersonPortraitHash,\r\n" +
                "    TTT.id as TicketTagTypeId,    \r\n" +
                "    TTT.Color as TicketTagTypeColor,\r\n" +
                "    TTTL.Name as TicketTagTypeName\r\n" +
                "\t" +
                SelectCustomColumns() + "\r\n" +
                "    " + GetAdditionalSelectColumns() + "\r\n" +
                "from \r\n" +
                "    " + GetFromPart() + "\r\n" +
                "    " + (DbProperty.OptimizeGrids ? @"
    LEFT JOIN tHdSection HDS on HDS.iHdSectionId=HDT.liHdTicketHdSectionId
	LEFT JOIN tSla SLA on SLA.iSlaId=HDT.liHdTicketSlaId
    LEFT JOIN TicketState TS on TS.id = HDT.TicketStateId
	LEFT JOIN tPerson AS PUSER ON PUSER.iPersonId=HDT.liHdTicketUserPersonId
    LEFT JOIN tPerson AS RFP ON RFP.iPersonId = HDT.RequestedForPersonId" : @"
    INNER JOIN vHdTicketPersonRead rights on rights.liHdTicketId=HDT.iHdTicketId and rights.liPersonId=@curPersonId
	INNER JOIN vHdTicket ON vHdTicket.liHdTicketId = HDT.iHdTicketId
	INNER JOIN tHdSection HDS on HDS.iHdSectionId=HDT.liHdTicketHdSectionId
	INNER JOIN tSla SLA on SLA.iSlaId=HDT.liHdTicketSlaId
    INNER JOIN TicketState TS on TS.id = HDT.TicketStateId
	INNER JOIN tPerson AS PUSER ON PUSER.iPersonId=HDT.liHdTicketUserPersonId
    INNER JOIN tPerson AS RFP ON RFP.iPersonId = HDT.RequestedForPersonId
    ") + @"
    [$tHdTicketCust_join$]	
	[$tPersonCust_CPUSER_join$]
	[$tHdSectionCust_join$]
	[$tSlaCust_join$]
	LEFT JOIN tPerson AS PSOLVER ON PSOLVER.iPersonId=HDT.liHdTicketSolverPersonId
    LEFT JOIN tRole AS RSOLVERGROUP ON RSOLVERGROUP.iRoleId=HDT.SolverGroupRoleId
	LEFT JOIN HdSectionLoc HDSL on HDSL.HdSectionId=HDS.iHdSectionId and HDSL.LocaleId=@iLocaleId
	LEFT JOIN SlaLoc SLAL on SLAL.SlaId=SLA.iSlaId and SLAL.LocaleId=@iLocaleId
	LEFT JOIN TicketTypeLoc TT on TT.TicketTypeId=HDS.TicketTypeId AND TT.LocaleId=@iLocaleId
	LEFT JOIN TicketStateLoc TSL on TSL.TicketStateId = HDT.TicketStateId and TSL.LocaleId = @iLocaleId
    LEFT JOIN Subscriber AS SBSCRBR ON SBSCRBR.TicketId = HDT.iHdTicketId AND SBSCRBR.PersonId = @curPersonId
	LEFT JOIN ColumnValueLoc PRI on PRI.ColumnValueId=HDT.Priority AND PRI.LocaleId=@iLocaleId
	LEFT JOIN tColumnValue PRIO on PRIO.iColumnValueId=HDT.Priority
	LEFT JOIN ColumnValueLoc IMP on IMP.ColumnValueId=HDT.Impact AND IMP.LocaleId=@iLocaleId
	LEFT JOIN ColumnValueLoc URG on URG.ColumnValueId=HDT.Urgency AND URG.LocaleId=@iLocaleId
    [$Relations_join$]
	LEFT JOIN TicketRequestParticipant TRP on TRP.TicketId = HDT.iHdTicketId and TRP.PersonId = @curPersonId
	LEFT JOIN vRequestParticipant RP on RP.TicketId = HDT.iHdTicketId
	LEFT JOIN tPerson RPP on RPP.iPersonId = RP.FirstParticipantPersonId and RP.ParticipantCount = 1
	[$tPersonCust_CPSOLVER_join$]
	LEFT JOIN tAccount UA ON UA.iAccountId = PUSER.liAccountId
    LEFT JOIN tAccount TA ON TA.iAccountId = HDT.RelatedAccountId
	[$tAccountCust_join$]
	LEFT JOIN tAct AS ASTART ON ASTART.iActId=HDT.liHdTicketStartingActId
    LEFT JOIN tActKind AS SAK ON ASTART.liActKindId = SAK.iActKindId
	LEFT JOIN tRoom AS R ON R.iRoomId=HDT.liHdTicketRoomId
	LEFT JOIN tBuilding AS B ON B.iBuildingId=R.liRoomBuildingId
    LEFT JOIN ColumnValueLoc FG ON HDT.FeedbackGeneral = FG.ColumnValueId AND FG.LocaleId=@iLocaleId
    LEFT JOIN ColumnValueLoc FSS ON HDT.FeedbackSolveSpeed = FSS.ColumnValueId AND FSS.LocaleId=@iLocaleId
    LEFT JOIN ColumnValueLoc FE ON HDT.FeedbackExpertise = FE.ColumnValueId AND FE.LocaleId=@iLocaleId
    LEFT JOIN ColumnValueLoc FP ON HDT.FeedbackProfessionality = FP.ColumnValueId AND FP.LocaleId=@iLocaleId
    LEFT JOIN PersonTicketDisplay AS PTD ON PTD.TicketId = HDT.iHdTicketId AND PTD.PersonId = @curPersonId    
	LEFT JOIN vApprovalAuthority AA ON NOT HDT.ApprovalId IS NULL AND AA.liApprovalAuthorityHdTicketId=HDT.iHdTicketId AND AA.liApprovalAuthorityPersonId=@curPersonId
    " +
      (DbProperty.OptimizeGrids ? string.Empty : @"
    LEFT JOIN StringLoc NextActionValue ON NextActionValue.StringId = vHdTicket.NextActionStringId AND NextActionValue.LocaleId=@iLocaleId
    ") + @"
    LEFT JOIN TicketAlert TALE ON TALE.id = HDT.TopTicketAlertId
    LEFT JOIN TicketAlertTypeLoc TATL ON TATL.TicketAlertTypeId = TALE.TicketAlertTypeId AND TATL.LocaleId=@iLocaleId
    LEFT JOIN TicketAlertSeverityLoc TASL ON TASL.TicketAlertSeverityId = TALE.SeverityId AND TASL.LocaleId=@iLocaleId
	LEFT JOIN tOpeningHours ON SLA.liOpeningHoursId = tOpeningHours.iOpeningHoursId
    LEFT JOIN TicketTag TAG ON TAG.TicketId = HDT.iHdTicketId and TAG.PersonId = @curPersonId
    LEFT JOIN TicketTagType TTT ON TTT.id = TAG.TicketTagTypeId
    LEFT JOIN TicketTagTypeLoc TTTL ON TTTL.TicketTagTypeId = TTT.id and TTTL.LocaleId = @iLocaleId
    LEFT JOIN (select min(id) id, TicketId, count(id) cnt from TicketNode where Removed is null group by TicketId) TNMIN ON TNMIN.TicketId = HDT.iHdTicketId
	LEFT JOIN TicketNode TNMIN2 on TNMIN.id = TNMIN2.id
	LEFT JOIN tblNode N on TNMIN2.NodeId = N.intNodeId
	LEFT JOIN vClassLoc C on N.lintClassId = C.lintClassId and C.ClassLocaleId = @iLocaleId
    " + RelatedToNodeGridJoin() + @"
    " + RequesterTicketsGridJoinParticipants() + @"
    " + (DbProperty.OptimizeGrids ? @"
    LEFT JOIN vHdTicket ON vHdTicket.liHdTicketId = HDT.iHdTicketId
    LEFT JOIN StringLoc NextActionValue ON NextActionValue.StringId = vHdTicket.NextActionStringId AND NextActionValue.LocaleId=@iLocaleId
    LEFT JOIN vHdTicketPersonRead rights on rights.liHdTicketId=HDT.iHdTicketId and rights.liPersonId=@curPersonId
    " : string.Empty) + @"
    WHERE " + (DbProperty.OptimizeGrids ? "EXISTS (SELECT 1 FROM vHdTicketPersonRead WHERE liHdTicketId=HDT.iHdTicketId AND liPersonId=@curPersonId) AND" : "") + @" 
    " + SpecificTicketGridCondition() + " " + RequesterTicketsGridCondition() + " " + RelatedToNodeGridCondition() + @"
    (HDT.dHdTicketRemoved IS NULL OR @showRemoved=1)     
    " + GetAdditionalFilters();

                // Marks are replaced only after the whole text is built, because the join block
                // text added above contains them; the cast requires _grid to be a TicketsGrid.
                _query = ((TicketsGrid)_grid).ReplaceQueryMarks(_query);

                // curPersonId drives the access, tag, subscription, display-state and participant
                // joins. iLocaleId picks every localized name. showRemoved lifts the
                // removed-ticket filter.
                _whereParameters.Add("curPersonId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                _whereParameters.Add("showRemoved", _grid.ShowRemoved, DbType.Boolean);
                _whereParameters.Add("iLocaleId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
                // The marking setting goes in as its enum number, and HaveAnySectionAnyRole is
                // echoed back as a column of every row.
                _whereParameters.Add("TicketMarkBehavior", (int)CurrentUserSettings.TicketMarkBehavior.Value, DbType.Int32);
                _whereParameters.Add("HaveAnySectionAnyRole", PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole(), DbType.Boolean);
                // The archive period for @archiveMonths is kept in a field rather than added to
                // _whereParameters here.
                _archiveMonths = DbProperty.ServiceDesk_RequestArchiveMonths;
            }

            private string SpecificTicketGridCondition()
            {
                if (!this.TicketId.HasValue)
                    return "";
                return "HDT.iHdTicketId = @ticketId AND";
            }

            private string RequesterTicketsGridCondition()
            {
                if (!_grid.Name.Equals("WebApp\\RequesterTicketsGrid"))
                    return "";
                return "(liHdTicketUserPersonId = @RequesterId OR TRPP.PersonId = @RequesterId) AND";
            }

            /// <summary>
            /// Adds the TRPP join that the requester condition uses. Both helpers test the same
            /// grid name and must stay paired, or the condition would refer to an alias that is
            /// never joined.
            /// </summary>
            private string RequesterTicketsGridJoinParticipants()
            {
                if (!_grid.Name.Equals("WebApp\\RequesterTicketsGrid"))
                    return "";
                return "LEFT JOIN TicketRequestParticipant TRPP on TRPP.TicketId = HDT.iHdTicketId AND TRPP.PersonId = @RequesterId";
            }

            private string RelatedToNodeGridCondition()
            {
                if (!_grid.Name.Equals("Console\\HdTicketListCtrl_TicketsRelatedToNode"))
                    return "";
                return "TN.NodeId = @ObjectId AND TN.Removed IS NULL AND";
            }

            private string RelatedToNodeGridJoin()
            {
                if (!_grid.Name.Equals("Console\\HdTicketListCtrl_TicketsRelatedToNode"))
                    return "";
                return "LEFT JOIN TicketNode TN on TN.TicketId = HDT.iHdTicketId";
            }
        }
    }
}

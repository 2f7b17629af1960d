/*
 * Builds the T-SQL text for a ticket grid that can show ticket relations. BaseQuery holds one
 * large select with a {0} slot for extra columns and several [$...$] markers.
 * ReplaceRelationsMarksInQuery swaps the relation markers for the fragment properties at the end
 * of the class. QueryForTable returns the base text with its markers left in. QueryForRows first
 * renames the browsing and join markers to their row variants, then resolves them with browsing
 * and relation columns both on. GetCustomViewParameters turns one result row into the parameters
 * of a relation view.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    /// <summary>
    /// Holds no instance state: every member is static and the fragments are get-only strings, so
    /// the same inputs always give the same query text.
    /// </summary>
    public class RelationsStaticModel
    {
        public static string QueryForRows(string selectCustomColumns)
        {
            // The inner Replace calls must run before ReplaceRelationsMarksInQuery, because they
            // send the markers to the rows fragment and to the join that keeps @iHdTicketId.
            // Passing true, true makes the count columns and the rel join always present, which
            // the rows select needs because it reads rel.RelationArrowCnt.
            return ReplaceRelationsMarksInQuery(BaseQuery(selectCustomColumns).Replace("[$Relations_browsing$]", "[$Relations_browsing_rows$]").Replace("[$Relations_join$]", "[$Relations_join_rows$]"), true, true);
        }

        /// <summary>
        /// True when any of ChildCount, RelationCount or OpenChildCount is visible, which are the
        /// three columns that _relationsSelectQuery adds.
        /// </summary>
        public static bool RelationsColumnsVisible(View view)
        {
            return view.IsColumnVisible("ChildCount") || view.IsColumnVisible("RelationCount") || view.IsColumnVisible("OpenChildCount");
        }

        /// <summary>
        /// The returned text still contains every [$...$] marker. ReplaceRelationsMarksInQuery
        /// resolves only the relation markers; the custom join markers such as
        /// [$tHdTicketCust_join$] are handled by no method in this class.
        /// </summary>
        public static string QueryForTable(string selectCustomColumns)
        {
            return BaseQuery(selectCustomColumns);
        }

        /// <summary>
        /// Works by plain string replacement, so a marker that is absent is simply skipped. Each
        /// fragment ends with a comma because BaseQuery places the markers ahead of further select
        /// columns. An empty replacement therefore leaves the column list valid.
        /// </summary>
        public static string ReplaceRelationsMarksInQuery(string query, bool? relationsBrowsing, bool relationsColumnsVisible)
        {
            // A null relationsBrowsing is treated as false.
            bool relationsBrowsingBool = relationsBrowsing.HasValue && relationsBrowsing.Value;

            // Replaced by an empty string when the relation columns are hidden, so ChildCount,
            // RelationCount and OpenChildCount are then absent from the result.
            query = query.Replace("[$Relations_select$]", relationsColumnsVisible ? _relationsSelectQuery : "");
            query = query.Replace("[$Relations_nullSelect$]", relationsColumnsVisible ? _relationsNullSelectQuery : "");
            // The rel join is needed whenever the count columns or the enabled browsing fragment
            // read from rel, and is dropped otherwise. Here the literal 0 replaces @iHdTicketId,
            // so RelationArrow is 1 for every relation unless one of its ticket ids is 0. For
            // example, a ticket with two visible relations gets RelationArrowCnt 2.
            query = query.Replace("[$Relations_join$]", relationsColumnsVisible || relationsBrowsingBool ? _relationsJoinQuery.Replace("@iHdTicketId", "0") : "");
            // Same join, but @iHdTicketId stays a parameter, so relations touching that ticket are
            // left out of RelationArrowCnt.
            query = query.Replace("[$Relations_join_rows$]", relationsColumnsVisible || relationsBrowsingBool ? _relationsJoinQuery : "");
            // These two markers are filled without any condition: the rows marker always gets the
            // parameter-driven fragment, and the null marker always gets the disabled one.
            query = query.Replace("[$Relations_browsing_rows$]", _relationsBrowsingRowsSelect);
            query = query.Replace("[$Relations_browsing_null$]", _relationsBrowsingDisabled);
            return query.Replace("[$Relations_browsing$]", relationsBrowsingBool ? _relationsBrowsingEnabled : _relationsBrowsingDisabled);
        }

        public static string BaseQuery(string selectCustomColumns)
        {
            // Rows come only from tickets the current person can read, through the inner join to
            // vHdTicketPersonRead. The @parentTicketId ticket is excluded, and removed tickets
            // appear only when @showRemoved=1. The tr subquery names the relation to @iHdTicketId
            // from whichever side the row's ticket stands on. Objects shows the first node and,
            // with 3 nodes, appends ";...(+2)". sTopSection keeps the text before the first '/',
            // so "IT/Network" gives "IT". Date differences cast to FLOAT count in days, hence *
            // 24.0 for hours. iIconOrder gives 12 when the SLA is paused and 1 when overdue.
            // Otherwise it gives 2 to 4 or 9 for open tickets, 10 for resolved and 11 for closed
            // ones.
            const string query = @"select 
    tr.Relation as RelationName,tr.TrId,
    HDT.iHdTicketId,
	HDT.sHdTicket,
	HDT.mHdTicketNotice,
	HDT.liHdTicketUserPersonId,
	HDT.dHdTicket,
    rights.Operator SectionMainSolver,
    cast(case WHEN (HDT.liHdTicketUserPersonId = @curPersonId OR TRP.PersonId IS NOT NULL) then 1 else 0 END as bit) TicketPersonOrRequestParticipant,
    RPP.sPerson as RequestParticipantName,
    RP.ParticipantCount as RequestParticipantCount,
    rights.Solver SectionSolver,
    rights.SolverTeam TicketSolverOrSectionOperatorManagerSolver,   
	CASE WHEN vHdTicket.IsSlaPaused = 1 THEN NULL 
        WHEN vHdTicket.SlaPause = 1 THEN HDT.ShiftedDeadline
		ELSE HDT.dHdTicketDeadline END AS dHdTicketDeadline,
	TSL.TicketState,
	HDT.sHdTicketGroup,
	HDT.liHdTicketSolverPersonId,
	HDT.dHdTicketReceived,
	HDT.dHdTicketResolved,
    HDT.ClosedDate,
	HDT.dHdTicketRemoved,
	HDT.sHdTicketDeviceCode,
	HDT.sHdTicketUser,
	HDT.sHdTicketUserEmail,
	HDT.UserEmail2,
	HDT.sHdTicketUserPhone,
	HDT.UserPhone2,
	HDT.sHdTicketUserMobile,
	HDT.sHdTicketUserOffice,
	HDT.sHdTicketUserCompany,
	HDT.sHdTicketUserDepartment,
	HDT.sHdTicketUserWorkPosition,
	HDT.mHdTicketUserContact,
	PRI.ColumnValueShort [Priority],
	PRIO.nOrder PriorityOrder,
	HDT.iHdTicketSolverOrder,
	HDT.sHdTicketWaitingForEmail,
	HDT.ApprovalId,
    FG.ColumnValue AS FeedbackGeneral,
    FSS.ColumnValue AS FeedbackSolveSpeed,
	FE.ColumnValue AS FeedbackExpertise,
	FP.ColumnValue AS FeedbackProfessionality,
	HDT.FeedbackComment,
	CASE WHEN @TicketMarkBehavior = 0 THEN NULL
         WHEN @TicketMarkBehavior = 1 OR @TicketMarkBehavior is null THEN 
              CASE WHEN (HDT.dHdTicketRemoved is null and HDT.ApprovalId is null and HDT.dHdTicketResolved is null and 
                         ((rights.Operator = 1 and HDT.liHdTicketSolverPersonId is null) or HDT.liHdTicketSolverPersonId=@curPersonId
                            or (HDT.liHdTicketSolverPersonId is null and HDT.SolverGroupRoleId is not null and exists(select top 1 1 from tRolePerson where liRolePersonPersonId = @curPersonId and liRolePersonRoleId = HDT.SolverGroupRoleId))
                         ))
                         OR AA.liApprovalAuthorityPersonId IS NOT NULL OR SBSCRBR.PersonId IS NOT NULL OR HDT.liHdTicketUserPersonId = @curPersonId 
						 OR TRP.PersonId IS NOT NULL THEN ~ISNULL(PTD.EventsNotDisplayed,1)
                   ELSE NULL
              END
         ELSE ~ISNULL(PTD.EventsNotDisplayed,1)
    END AS TicketDisplayed,
    TicketMarkBehavior = @TicketMarkBehavior,
    HaveAnySectionAnyRole = @HaveAnySectionAnyRole,
	case when iHdTicketSolverOrder is null then 1 else 0 end as iHdTicketSolverOrderAux,
	HDSL.HdSection AS sHdTicketHdSection,
    HDT.sHdTicketMessageTag,
    HDT.sHdTicket sHdTicketForTiles,
    HDS.LibraryIconId SectionIconId,
    HDS.TileColor,
    HDS.TileType,
	HDS.sHdSectionHdTicketCustomWorkflowUrl AS sHdTicketCustomWorkflowUrl,
	sTopSection =
		CASE WHEN CHARINDEX('/',HDSL.HdSection) >= 1 THEN
			LEFT(HDSL.HdSection, (CHARINDEX('/', HDSL.HdSection) - 1))
		ELSE 
			HDSL.HdSection
		END,
	SLAL.Sla AS sHdTicketSla,
	PUSER.sPerson AS sHdTicketUserPerson,
	PUSER.PersonPortraitHash AS PersonPortraitHash,
	PUSER.sPersonPhone AS sHdTicketUserPersonPhone,
	PUSER.sPersonMobile AS sHdTicketUserPersonMobile,
	PUSER.sPersonEmail AS sHdTicketUserPersonEmail,
	PUSER.sPersonOffice AS sHdTicketUserPersonOffice,
	PUSER.sPersonDepartment AS sHdTicketUserPersonDepartment,
	PSOLVER.sPerson AS sHdTicketSolverPerson,
    PSOLVER.PersonPortraitHash AS SolverPortraitHash,
	PSOLVER.sPersonPhone AS sHdTicketSolverPersonPhone,
	PSOLVER.sPersonMobile AS sHdTicketSolverPersonMobile,
	PSOLVER.sPersonEmail AS sHdTicketSolverPersonEmail,
	PSOLVER.sPersonOffice AS sHdTicketSolverPersonOffice,
	PSOLVER.sPersonDepartment AS sHdTicketSolverPersonDepartment,
    RSOLVERGROUP.sRole AS SolverGroup,
	ASTART.mActNotice AS mHdTicketStartingActNotice,
	R.sRoom AS sHdTicketRoom,
	R.sRoomFloor AS sHdTicketRoomFloor,
	R.sRoomKind AS sHdTicketRoomKind,
	B.sBuilding AS sHdTicketBuilding,
	WorkHours as nHdTicketWorkHours,
	TravelHours as nHdTicketTravelHours,
	TravelKm as nHdTicketTravelKm,
	C.LocalizedText + ' ' + N.txtName + (case when TNMIN.cnt < 2 then '' else ';...(+' + CAST(TNMIN.cnt - 1 as nvarchar(8)) + ')' end) as Objects,
    N.lintIconId,
	UA.sAccount sUserAccount,
    HDT.InternalTarget,
    HDT.InternalTargetDeadline,
	NextAction = CASE WHEN vHdTicket.IsNextActionInternalTarget = 1 THEN HDT.InternalTarget ELSE NextActionValue.String END,
	NextActionDeadlineHoursLeft = HDT.SumOfAllOpeningHoursIntervalsToCurrentTarget +
		CASE WHEN vHdTicket.IsNextActionInternalTarget = 1
			THEN CAST(CASE WHEN GETUTCDATE() < ActualOpeningHoursEnd THEN ActualOpeningHoursEnd - GETUTCDATE()
						WHEN GETUTCDATE() > NextOpeningHoursStart THEN NextOpeningHoursStart - GETUTCDATE()
						ELSE 0
					END AS FLOAT) * 24.0
			ELSE CASE WHEN HDT.NextActionDeadline IS NOT NULL
					THEN CAST(CASE WHEN GETUTCDATE() < ActualOpeningHoursEnd THEN ActualOpeningHoursEnd - GETUTCDATE()					
								WHEN GETUTCDATE() > NextOpeningHoursStart THEN NextOpeningHoursStart - GETUTCDATE()
								ELSE 0	
							END AS FLOAT) * 24.0 + CASE WHEN SlaPause = 1 THEN ISNULL(HDT.SlaPausedHours,0) + ISNULL(SlaPausingHours,0) ELSE 0 END
					ELSE NULL
			END
		END,
    CAST (vHdTicket.IsSlaPaused AS BIT) IsSlaPaused,
	CASE WHEN vHdTicket.IsNextActionInternalTarget = 0 AND NextActionValue.String IS NULL THEN NULL
         WHEN vHdTicket.IsNextActionInternalTarget = 1 THEN HDT.InternalTargetDeadline ELSE CASE WHEN vHdTicket.IsSlaPaused = 1 THEN NULL 
		 WHEN vHdTicket.SlaPause = 1 AND (SLA.nSlaReactionHours IS NULL OR HDT.FirstReactionActId IS NOT NULL) THEN HDT.ShiftedDeadline
         WHEN vHdTicket.SlaPause = 1 AND (SLA.nSlaReactionHours IS NOT NULL OR HDT.FirstReactionActId IS NULL) THEN HDT.ShiftedFirstReactionDeadline
		 ELSE HDT.NextActionDeadline END END AS NextActionDeadline,
	ROUND(nWaitingForUserHours, 2) AS nWaitingForUserHours,
	ROUND(nWaitedForUserHours, 2) AS nWaitedForUserHours,
	ROUND(nOpenTimeHours, 2) AS nOpenTimeHours,
	ROUND(nOpenTimeWithoutWaitingHours, 2) AS nOpenTimeWithoutWaitingHours,
	'' AS sHdTicketIcon,
    CAST (CASE WHEN SBSCRBR.PersonId IS NULL THEN 0 ELSE 1 END AS BIT) Subscriber,
    CAST (CASE WHEN rights.liPersonId IS NULL THEN 0 ELSE 1 END AS BIT) Reader,
	CASE 
	    WHEN HDT.dHdTicketResolved IS NULL
    THEN 
	    CASE
            WHEN vHdTicket.IsSlaPaused = 1
        THEN
            12
        ELSE
            CASE 
		        WHEN GETUTCDATE()>CASE WHEN vHdTicket.SlaPause = 1 AND (SLA.nSlaReactionHours IS NULL OR HDT.FirstReactionActId IS NOT NULL) THEN HDT.ShiftedDeadline ELSE HDT.NextActionDeadline END
		        THEN 
			        1 
	        ELSE 
		        CASE 
			        WHEN HDT.dHdTicketDeadline IS NULL AND HDT.liHdTicketSolverPersonId IS NULL 
		        THEN 
			        2 
		        ELSE 
			        CASE 
				        WHEN HDT.liHdTicketSolverPersonId IS NULL 
			        THEN 
				        3 
			        ELSE 
				        CASE 
					        WHEN HDT.dHdTicketDeadline IS NULL 
				        THEN 
					        4 
				        ELSE 
					        9 
				        END 
			        END 
		        END
	        END
        END
    ELSE 
	    CASE 
			WHEN HDT.ClosedDate IS NULL
		THEN
			10                           
		ELSE
			11
		END
    END AS iIconOrder,
	HDT.LastActionDate AS dHdTicketLastAct,
	TT.TicketType as Process,
	cast(IMP.ColumnValue as nvarchar(32)) Impact,
	cast(URG.ColumnValue as nvarchar(32)) Urgency,
	[$Relations_select$]
    [$Relations_browsing$]
	CanBeResolved = CASE WHEN TS.TicketStateBehaviorId = 3 OR TS.TicketStateBehaviorId = 11
		THEN
			CASE WHEN (HDT.dHdTicketResolved IS NULL)
				THEN 1
				ELSE 0
			END
		ELSE 
			CASE WHEN TS.TransitToAllStates = 1
				THEN 1
				ELSE
					CASE WHEN TS.IsApprovalState = 1
						THEN 
							(SELECT COUNT(TS2.id) AS count 
								FROM TicketState TS2 
								WHERE 
									TS2.id in (TS.OnApprovalStateId, TS.OnRejectedStateId, TS.OnCanceledStateId, TS.OnExpiredStateId) 
									AND TS2.TicketStateBehaviorId = 3 AND TS2.Removed IS NULL
							)
						ELSE
							(SELECT COUNT(TSR2.id) AS count 
								FROM TicketStateRelation TSR2 
								WHERE 
									TSR2.BeginTicketStateId = TS.id 
									AND TSR2.EndTicketStateId = (SELECT TS3.id 
																	FROM TicketState TS3 
																	WHERE 
																		TS3.TicketTypeId = TS.TicketTypeId 
																		AND TS3.TicketStateBehaviorId = 3 AND TS3.Removed IS NULL)
							)
					END
			END
	END,
	DATEADD(dd, HDS.nHdSectionUserReopenDays, HDT.dHdTicketResolved) as TimeForReopenByUserTo,
	RelatedAccount = ISNULL((CASE WHEN EXISTS (SELECT id FROM TicketTypeColumn TTC INNER JOIN tColumn C ON C.iColumnId = TTC.ColumnId AND C.sColumn = 'RelatedAccountId' WHERE HDS.TicketTypeId = TTC.TicketTypeId)
				THEN TA.sAccount
				ELSE				
					CASE WHEN
							(HDT.liHdTicketUserPersonId  IS NULL) OR (PUSER.bPersonGuest = 1) OR (PUSER.bPersonShared = 1)				
							THEN HDT.sHdTicketUserCompany
							ELSE UA.sAccount
					END
	END),''),
	@curPersonId as iCurrentPersonId,
cast(case when HDT.dHdTicketRemoved is null  
		and HDT.dHdTicketResolved is null 
		and ((rights.Operator = 1 and HDT.liHdTicketSolverPersonId is null)
			or (HDT.liHdTicketSolverPersonId=@curPersonId) 
            or (HDT.SolverGroupRoleId is not null and exists(select top 1 1 from tRolePerson where liRolePersonPersonId = @curPersonId and liRolePersonRoleId = HDT.SolverGroupRoleId))) then 1 else 0 end as bit) ToSolve,
    ToApprove = CAST(CASE WHEN AA.liApprovalAuthorityPersonId IS NULL THEN 0 ELSE 1 END as bit),
    vHdTicket.SlaPausingHours as SlaPausedCurrent,
    vHdTicket.SlaPausedHours as SlaPausedTotal,
    vHdTicket.nOpenTimeHours - vHdTicket.SlaPausedHours as OpenedWithoutSlaPause,
    SAK.sActKind as StartingActKind,
    CASE WHEN TALE.Param1 IS NULL THEN TATL.MsgTemplateNoParams ELSE REPLACE(TATL.MsgTemplateParam1, '$1', TALE.Param1) END as TicketAlert,
    TALE.SeverityId TicketAlertSeverityId,
    TASL.TicketAlertSeverity,
    RFP.iPersonId as RequestedForPersonId,
    case when RequestedForPersonId != (SELECT TOP 1 iPersonId FROM tPerson WHERE bPersonGuest = 1) then RFP.sPerson else HDT.sHdTicketUser end as RequestedForName,
    RFP.PersonPortraitHash as RequestedForPersonPortraitHash,
    TTT.Color as TicketTagTypeColor,
    TTTL.Name as TicketTagTypeName,
	TTT.id as TicketTagTypeId
    {0}
from 
    tHdTicket AS HDT
	INNER JOIN vHdTicketPersonRead rights on rights.liHdTicketId=HDT.iHdTicketId and rights.liPersonId=@curPersonId
	INNER JOIN vHdTicket ON vHdTicket.liHdTicketId = HDT.iHdTicketId
	INNER JOIN tHdSection HDS on HDS.iHdSectionId=HDT.liHdTicketHdSectionId
	INNER JOIN tSla SLA on SLA.iSlaId=HDT.liHdTicketSlaId
	INNER JOIN TicketState TS on TS.id = HDT.TicketStateId
	INNER JOIN tPerson AS PUSER ON PUSER.iPersonId=HDT.liHdTicketUserPersonId
    INNER JOIN tPerson AS RFP ON RFP.iPersonId = HDT.RequestedForPersonId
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
	LEFT JOIN StringLoc NextActionValue ON NextActionValue.StringId = vHdTicket.NextActionStringId AND NextActionValue.LocaleId=@iLocaleId
    LEFT JOIN TicketAlert TALE ON TALE.id = HDT.TopTicketAlertId
    LEFT JOIN TicketAlertTypeLoc TATL ON TATL.TicketAlertTypeId = TALE.TicketAlertTypeId AND TATL.LocaleId=@iLocaleId
    LEFT JOIN TicketAlertSeverityLoc TASL ON TASL.TicketAlertSeverityId = TALE.SeverityId AND TASL.LocaleId=@iLocaleId
	LEFT JOIN tOpeningHours ON SLA.liOpeningHoursId = tOpeningHours.iOpeningHoursId
	LEFT JOIN TicketTag TAG ON TAG.TicketId = HDT.iHdTicketId and TAG.PersonId = @curPersonId
    LEFT JOIN TicketTagType TTT ON TTT.id = TAG.TicketTagTypeId
    LEFT JOIN TicketTagTypeLoc TTTL ON TTTL.TicketTagTypeId = TTT.id and TTTL.LocaleId = @iLocaleId
    LEFT JOIN (
		select tr.id TrId, tr.EndHdTicketId TrTicketId, trt.LocalizedBeginName Relation from vTicketRelation tr
			join vTicketRelationTypeLoc trt on trt.id=tr.TicketRelationTypeId and trt.RelationTypeLocaleId = @iLocaleId
		where tr.BeginHdTicketId=@iHdTicketId
		union
		select tr.id TrId, tr.BeginHdTicketId, trt.LocalizedEndName from vTicketRelation tr
			join vTicketRelationTypeLoc trt on trt.id=tr.TicketRelationTypeId and trt.RelationTypeLocaleId = @iLocaleId
		where tr.EndHdTicketId=@iHdTicketId
	) tr on tr.TrTicketId=HDT.iHdTicketId
    LEFT JOIN (select min(id) id, TicketId, count(id) cnt from TicketNode where Removed is null group by TicketId) TNMIN ON TNMIN.TicketId = HDT.iHdTicketId
	LEFT JOIN TicketNode TNMIN2 on TNMIN.id = TNMIN2.id
	LEFT JOIN tblNode N on TNMIN2.NodeId = N.intNodeId
	LEFT JOIN vClassLoc C on N.lintClassId = C.lintClassId and C.ClassLocaleId = @iLocaleId
WHERE (HDT.dHdTicketRemoved IS NULL OR @showRemoved=1)
    and (HDT.iHdTicketId != @parentTicketId)
    AND (HDT.iHdTicketId IN (SELECT #t.id FROM #t))";

            // The text holds no other braces, so {0} is its only format item. The extra columns
            // follow TicketTagTypeId, which has no trailing comma, so selectCustomColumns must
            // begin with a comma, as in ", X.Col". An empty or null argument adds nothing.
            return string.Format(query, selectCustomColumns);
        }

        /// <summary>
        /// Each cast unboxes a row value and throws if the key is missing or the boxed type
        /// differs. Casting a null showRelationsArrow to int? gives null, and null &gt; 0 is false.
        /// So relationsBrowsing is true only for a positive count: RelationArrowCnt 3 gives true,
        /// while 0 or a missing rel row gives false.
        /// </summary>
        internal static Dictionary<string, object> GetCustomViewParameters(IDictionary<string, object> rowData, bool browsingEnabled)
        {
            return new Dictionary<string, object> {
                { "requestName", (string)rowData["sHdTicket"] },
                { "ticketId", (int)rowData["iHdTicketId"] },
                { "browsingEnabled", browsingEnabled },
                { "relationsBrowsing", (int?)rowData["showRelationsArrow"] > 0 },
                { "relationLevel", (int)rowData["relationLevel"] },
            };
        }

        private static string _relationsBrowsingEnabled { get; } = @"
rel.RelationArrowCnt as showRelationsArrow,
NEWID() as guid,
0 AS relationLevel,
null as relationParent,";

        /// <summary>
        /// Keeps the same four column names as the enabled fragment, so row readers such as
        /// GetCustomViewParameters find showRelationsArrow and relationLevel in either mode. It
        /// needs no rel join.
        /// </summary>
        private static string _relationsBrowsingDisabled { get; } = @"
0 AS showRelationsArrow,
null as guid,
0 AS relationLevel,
null as relationParent,";

        /// <summary>
        /// Child rows take their parent guid and level from parameters, and still get their own
        /// guid, so they can be expanded further.
        /// </summary>
        private static string _relationsBrowsingRowsSelect { get; } = @"
    rel.RelationArrowCnt  as showRelationsArrow,
    NEWID() as guid,
    @parentGuid as relationParent,
    @relationLevel as relationLevel,";

        /// <summary>
        /// All three counts come from the rel join and are NULL for a ticket with no counted
        /// relation, because rel is left-joined.
        /// </summary>
        private static string _relationsSelectQuery { get; } = @"rel.ChildCnt as ChildCount,
    rel.TotalCnt as RelationCount,
    rel.ChildUnresolvedCnt as OpenChildCount,";

        /// <summary>
        /// Keeps the three column names while reading nothing from rel. It is substituted only when
        /// the relation columns are visible, the same as the counting fragment.
        /// </summary>
        private static string _relationsNullSelectQuery { get; } = @"NULL AS ChildCount,
	NULL AS RelationCount,
	NULL AS OpenChildCount,";

        private static string _relationsJoinQuery { get; } = @"LEFT JOIN (
		select 
			relc.TicketId,
			sum(Child) ChildCnt,
			sum(ChildUnresolved) ChildUnresolvedCnt,
			sum(Total) TotalCnt,
            sum(RelationArrow) RelationArrowCnt 
		from (
				select 
					tr.EndHdTicketId TicketId,
					tr.BeginHdTicketId RelatedTicketId,
					0 Child,
					0 ChildUnresolved,
					1 Total,
				    case when tr.BeginHdTicketId = @iHdTicketId or tr.EndHdTicketId = @iHdTicketId  then 0 else 1 end RelationArrow
				from vTicketRelation tr
                    join tHdTicket bt on bt.iHdTicketId = tr.BeginHdTicketId and (bt.dHdTicketRemoved is null or @showRemoved=1)
				    join tHdTicket et on et.iHdTicketId = tr.EndHdTicketId and (et.dHdTicketRemoved is null or @showRemoved=1)

				union all

				select 
					tr.BeginHdTicketId TicketId,
					tr.EndHdTicketId RelatedTicketId,
					case when TicketRelationTypeId=2 then 1 else 0 end Child,
					case when TicketRelationTypeId=2 and t.dHdTicketResolved is null then 1 else 0 end ChildUnresolved,
					1 Total,
                    case when tr.BeginHdTicketId = @iHdTicketId or tr.EndHdTicketId = @iHdTicketId  then 0 else 1 end RelationArrow
				from vTicketRelation tr
					join tHdTicket t on t.iHdTicketId=tr.EndHdTicketId and (t.dHdTicketRemoved is null or @showRemoved=1)
					join tHdTicket tb on tb.iHdTicketId=tr.BeginHdTicketId and (tb.dHdTicketRemoved is null or @showRemoved=1)
			) relc
			join vHdTicketPersonRead r on r.liHdTicketId=relc.RelatedTicketId and r.liPersonId=@curPersonId
		group by relc.TicketId
) rel on rel.TicketId=HDT.iHdTicketId";
    }
}

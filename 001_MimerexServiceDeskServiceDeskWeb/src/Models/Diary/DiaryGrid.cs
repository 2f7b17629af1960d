/*
 * Loads and shows the service-desk diary: one row for each ticket act (event) the current person
 * may see, each row also carrying columns of its ticket. DiaryGrid sets up a TicketsGrid in act
 * mode, loads a saved or default state, and answers grid callbacks by creating a
 * DiarySelectResponse. That response's FormatQuery writes one SQL text, replaces its bracketed
 * marks and puts the person, locale and display settings into _whereParameters, which the base
 * response then uses. When rows are rendered, RowClass turns the read, closed and removed flags
 * into CSS classes, and CustomViewParameters turns the attachment and act-kind columns into icons.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Tickets;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Diary
{
    /// <summary>
    /// Grid over ticket acts rather than tickets. The constructors fix its mode and options; only
    /// the parameterless constructor also declares columns and loads the stored state.
    /// </summary>
    public class DiaryGrid : TicketsGrid
    {
        /// <summary>
        /// Select response that returns act rows joined to their ticket's columns; it changes only
        /// the query text and its parameters. Derived columns include CanBeResolved: states with
        /// behavior 3 or 11 give 1 while the ticket is unresolved, TransitToAllStates gives 1, an
        /// approval state counts its outcome states that have behavior 3, and any other state
        /// counts relations leading to its ticket type's behavior-3 state.
        /// NextActionDeadlineHoursLeft adds to the summed opening-hour intervals a datetime gap
        /// cast to FLOAT, which is in days, times 24; a gap of half a day adds 12 hours.
        /// </summary>
        public class DiarySelectResponse : TicketsSelectResponse
        {
            /// <summary>
            /// Used by InitialSelect, where no callback model exists, so no table view settings are
            /// updated.
            /// </summary>
            public DiarySelectResponse(DiaryGrid grid,  ControllerContext ctx) : base(grid,  ctx) { }
            /// <summary>
            /// Used for callbacks. After the base constructor has handled the model, the model and
            /// grid are passed to TableViewSettings.UpdateSettings, which the constructor above
            /// never calls.
            /// </summary>
            public DiarySelectResponse(CallbackModel model, DiaryGrid grid, ControllerContext ctx) : base(model, grid,  ctx)
            {
                TableViewSettings.UpdateSettings(model, grid);
            }
            #region protected
            /// <summary>
            /// Fills _query, resolves its marks, then binds the parameters. iIconOrder gives each
            /// ticket a code: unresolved with the SLA paused gives 12; past the shifted or
            /// next-action deadline gives 1; no deadline and no solver gives 2; no solver gives 3;
            /// no deadline gives 4; otherwise 9. Resolved tickets give 10, or 11 once ClosedDate is
            /// set. sTopSection keeps the localized section name up to its first slash: for
            /// "IT/Hardware", CHARINDEX returns 3 and LEFT takes 2 characters, giving "IT"; a name
            /// without a slash is kept whole.
            /// </summary>
            protected override void FormatQuery()
            {
                // Two SELECTs joined by UNION ALL. The first lists acts on tickets the person has
                // a vHdTicketPersonRead row for, further limited to acts they may see:
                // user-readable acts for requesters, acts from or to them, tickets they solve,
                // approval items, all acts for non-requester readers, acts of people they manage,
                // and the requester's acts for participants. The second lists acts from or to the
                // person on tickets with no rights row, with most ticket columns NULL. UNION ALL
                // matches columns by position, so a column added to one half needs a counterpart
                // at the same position in the other.
                _query = $@"SELECT 
	HDT.iHdTicketId,
	HDT.sHdTicket,
	HDT.mHdTicketNotice,
	HDT.liHdTicketUserPersonId,
	HDT.dHdTicket,
	CASE WHEN vHdTicket.IsSlaPaused = 1 THEN NULL 
		 WHEN vHdTicket.SlaPause = 1 THEN HDT.ShiftedDeadline
		 ELSE HDT.dHdTicketDeadline END AS dHdTicketDeadline,
	TSL.TicketState,
	HDT.sHdTicketGroup,
	HDT.liHdTicketSolverPersonId,
	HDT.dHdTicketReceived,
	HDT.dHdTicketResolved,
	HDT.ClosedDate,
	HDT.ClosedByPersonId,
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
    HDT.liHdTicketHdSectionId,
    HDT.liHdTicketUserPersonId as CompactModeIconPath,
    FG.ColumnValue AS FeedbackGeneral,
	FSS.ColumnValue AS FeedbackSolveSpeed,
	FE.ColumnValue AS FeedbackExpertise,
	FP.ColumnValue AS FeedbackProfessionality,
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
	HDT.FeedbackComment,
	case when iHdTicketSolverOrder is null then 1 else 0 end as iHdTicketSolverOrderAux,
	HDSL.HdSection AS sHdTicketHdSection,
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
	NextAction = CASE WHEN vHdTicket.IsNextActionInternalTarget = 1 THEN HDT.InternalTarget ELSE NextActionValue.String END,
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
	rights.OnlyReader Reader,
	TS.TicketStateBehaviorId,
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
	CASE WHEN TS.TicketStateBehaviorId = 3 THEN 1 ELSE 0 END AS bInResolvedState,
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
	rights.Operator SectionMainSolver,
    cast(case WHEN (HDT.liHdTicketUserPersonId = @curPersonId OR TRP.PersonId IS NOT NULL) then 1 else 0 END as bit) TicketPersonOrRequestParticipant,
    RPP.sPerson as RequestParticipantName,
    RP.ParticipantCount as RequestParticipantCount,
    rights.Solver SectionSolver,
    cast(case when rights.SolverTeam = 1 or HDT.liHdTicketSolverPersonId=@curPersonId then 1 else 0 end as bit) TicketSolverOrSectionOperatorManagerSolver,   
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
    CAST (SlaPause AS BIT) SlaPause,
    CAST (IsSlaPaused AS BIT) IsSlaPaused,
	InternalTarget,
	InternalTargetDeadline,
	ToApprove = CAST(CASE WHEN AA.liApprovalAuthorityPersonId IS NULL THEN 0 ELSE 1 END as bit)
	{SelectCustomColumns()},	-- custom columns
	A.iActId,
	CAST(ISNULL(PED.ActId,0)+ISNULL(PED2.TicketApprovalItemId,0)+ISNULL(A.RelationId,0)+(CASE WHEN A.liActFromPersonId=@curPersonId OR A.liActKindId = 11 THEN 1 ELSE 0 END) AS BIT) AS PersonEventDisplayed,
	A.liActKindId,
	A.dAct,
	A.sAct,
	A.liActFromPersonId,
	PFROM.PersonPortraitHash ActPersonFromPortraitHash, 
	A.liActToPersonId,
	A.liActHdTicketId,
	A.sActFrom,
	A.sActFromEmail,
	A.sActFromPhone,
	A.mActFromContact,
	A.sActFromMobile,
	A.sActFromOffice,
	A.sActFromDepartment,
	A.sActFromWorkPosition,
	A.sActFromCompany,
	A.sActTo,
	A.sActToEmail,
	A.nActWorkHours,
	A.dActRemoved,
	A.sActCc,
	A.sActAutoSubmitted,
	A.sActMessageId,
	A.sActXSpamLevel,
	A.sActXSpamStatus,
	A.nActTravelHours,
	A.nActTravelKm,
	A.bNoCharge,
    A.TicketChangeId,
    A.RelationId,
    A.TicketNodeId,
    A.SlaAlertId, 
	A.liActHdTicketApprovalItemId,
	A.bWaitingForUser,
    TR.Removed as RelationRemoved,
    TN.Removed as TicketNodeRemoved,
	A.mActNotice, 
	ROUND(A.nActWorkHours,2) AS nActWorkHoursRounded,
	ROUND(A.nActTravelHours,2) AS nActTravelHoursRounded,
	ROUND(A.nActTravelKm,2) AS nActTravelKmRounded,
	AK.sActKind,
	D.liDocumentActId,
	'' AS sActIcon,
	PCR.sPerson AS CreatedbyPerson,
	PTO.sPerson AS sActToPerson,
	1 as hasRightToSeeHTMLDiary,
    vHdTicket.SlaPausingHours as SlaPausedCurrent,
    vHdTicket.SlaPausedHours as SlaPausedTotal,
    vHdTicket.nOpenTimeHours - vHdTicket.SlaPausedHours as OpenedWithoutSlaPause,
    SAK.sActKind as StartingActKind,
    CASE WHEN TALE.Param1 IS NULL THEN TATL.MsgTemplateNoParams ELSE REPLACE(TATL.MsgTemplateParam1, '$1', TALE.Param1) END as TicketAlert,
    TALE.SeverityId TicketAlertSeverityId,
    TASL.TicketAlertSeverity,
    RFP.iPersonId as RequestedForPersonId,
    case when RequestedForPersonId != (SELECT TOP 1 iPersonId FROM tPerson WHERE bPersonGuest = 1) then RFP.sPerson else HDT.sHdTicketUser end as RequestedForName,
    RFP.PersonPortraitHash as RequestedForPersonPortraitHash
FROM tHdTicket AS HDT WITH(NOLOCK)
    INNER JOIN vHdTicketPersonRead rights on rights.liHdTicketId=HDT.iHdTicketId and rights.liPersonId=@curPersonId
    INNER JOIN vHdTicket WITH(NOLOCK) ON vHdTicket.liHdTicketId = HDT.iHdTicketId
    INNER JOIN tHdSection HDS on HDS.iHdSectionId=HDT.liHdTicketHdSectionId
	INNER JOIN tSla SLA on SLA.iSlaId=HDT.liHdTicketSlaId
	INNER JOIN TicketState TS on TS.id = HDT.TicketStateId
	INNER JOIN [$vAct_joins$] ON A.liActHdTicketId=HDT.iHdTicketId AND (A.ActLocaleId = @iLocaleId OR A.ActLocaleId IS NULL)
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
	LEFT JOIN TicketStateLoc TSL on TSL.TicketStateId = HDT.TicketStateId and TSL.LocaleId=@iLocaleId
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
	LEFT JOIN tAct AS ASTART WITH (NOLOCK) ON ASTART.iActId=HDT.liHdTicketStartingActId
    LEFT JOIN tActKind AS SAK ON ASTART.liActKindId = SAK.iActKindId
	LEFT JOIN tRoom AS R ON R.iRoomId=HDT.liHdTicketRoomId
	LEFT JOIN tBuilding AS B ON B.iBuildingId=R.liRoomBuildingId
	LEFT JOIN ColumnValueLoc FG ON HDT.FeedbackGeneral = FG.ColumnValueId AND FG.LocaleId=@iLocaleId
	LEFT JOIN ColumnValueLoc FSS ON HDT.FeedbackSolveSpeed = FSS.ColumnValueId AND FSS.LocaleId=@iLocaleId
    LEFT JOIN ColumnValueLoc FE ON HDT.FeedbackExpertise = FE.ColumnValueId AND FE.LocaleId=@iLocaleId
    LEFT JOIN ColumnValueLoc FP ON HDT.FeedbackProfessionality = FP.ColumnValueId AND FP.LocaleId=@iLocaleId
	LEFT JOIN PersonTicketDisplay AS PTD WITH(NOLOCK) ON PTD.TicketId = HDT.iHdTicketId AND PTD.PersonId = @curPersonId    
	LEFT JOIN vApprovalAuthority AA WITH(NOLOCK) ON NOT HDT.ApprovalId IS NULL AND AA.liApprovalAuthorityHdTicketId=HDT.iHdTicketId AND AA.liApprovalAuthorityPersonId=@curPersonId
	LEFT JOIN StringLoc NextActionValue ON NextActionValue.StringId = vHdTicket.NextActionStringId AND NextActionValue.LocaleId=@iLocaleId
	LEFT JOIN TicketAlert TALE ON TALE.id = HDT.TopTicketAlertId
    LEFT JOIN TicketAlertTypeLoc TATL WITH(NOLOCK) ON TATL.TicketAlertTypeId = TALE.TicketAlertTypeId AND TATL.LocaleId=@iLocaleId
    LEFT JOIN TicketAlertSeverityLoc TASL WITH(NOLOCK) ON TASL.TicketAlertSeverityId = TALE.SeverityId AND TASL.LocaleId=@iLocaleId
	LEFT JOIN tActKind AS AK ON AK.iActKindId=A.liActKindId
	LEFT JOIN tPerson AS PFROM ON PFROM.iPersonId=A.liActFromPersonId
	LEFT JOIN tPerson AS PTO ON PTO.iPersonId=A.liActToPersonId
	LEFT JOIN tPerson AS PCR ON PCR.iPersonId=A.CreatedByPersonId
	LEFT JOIN (SELECT DISTINCT liDocumentActId FROM tDocument WITH(NOLOCK) WHERE EmbededImage=0) AS D ON D.liDocumentActId=A.iActId
	LEFT JOIN (SELECT DISTINCT ActId, PersonId FROM PersonEventDisplay WITH(NOLOCK)) PED ON (PED.ActId = A.iActId) AND PED.PersonId = @curPersonId
	LEFT JOIN (SELECT DISTINCT TicketApprovalItemId, PersonId FROM PersonEventDisplay WITH(NOLOCK)) PED2 ON (PED2.TicketApprovalItemId = A.liActHdTicketApprovalItemId) AND PED2.PersonId = @curPersonId
	LEFT JOIN tOpeningHours ON SLA.liOpeningHoursId = tOpeningHours.iOpeningHoursId
    LEFT JOIN TicketRelation TR on A.RelationId = TR.id
    LEFT JOIN TicketNode TN ON A.TicketNodeId = TN.id
    LEFT JOIN (select min(id) id, TicketId, count(id) cnt from TicketNode where Removed is null group by TicketId) TNMIN ON TNMIN.TicketId = HDT.iHdTicketId
	LEFT JOIN TicketNode TNMIN2 on TNMIN.id = TNMIN2.id
	LEFT JOIN tblNode N on TNMIN2.NodeId = N.intNodeId
	LEFT JOIN vClassLoc C on N.lintClassId = C.lintClassId and C.ClassLocaleId = @iLocaleId
WHERE ((HDT.dHdTicketRemoved IS NULL AND A.dActRemoved IS NULL) OR @showRemovedItems=1)
    AND ((A.UserRead=1 AND rights.OnlyRequester = 1)
                OR (A.liActFromPersonId = @curPersonId AND (A.liActKindId != 9 OR A.RelationId IS NOT NULL)) 
                OR (A.liActToPersonId = @curPersonId)
                OR (HDT.liHdTicketSolverPersonId = @curPersonId)
                OR A.liActHdTicketApprovalItemId IS NOT NULL
                OR rights.OnlyRequester = 0				
				OR exists (select 1 from PersonManager where EmployeePersonId in (A.liActFromPersonId, A.liActToPersonId) and ManagerPersonId = @curPersonId)
				OR (TRP.PersonId IS NOT NULL AND HDT.liHdTicketUserPersonId IN (A.liActFromPersonId, A.liActToPersonId)))
	AND ((A.dAct > DATEADD(MONTH, -@archiveMonths, GETUTCDATE())) OR (@archiveBit = 0))


UNION ALL

SELECT 
	HDT.iHdTicketId,
	HDT.sHdTicket,
	NULL AS mHdTicketNotice,
	NULL AS liHdTicketUserPersonId,
	NULL AS dHdTicket,
	NULL AS dHdTicketDeadline,
	NULL AS TicketState,
	NULL AS sHdTicketGroup,
	NULL AS liHdTicketSolverPersonId,
	NULL AS dHdTicketReceived,
	NULL AS dHdTicketResolved,
	HDT.ClosedDate,
	NULL AS ClosedByPersonId,
	NULL AS dHdTicketRemoved,
	NULL AS sHdTicketDeviceCode,
	NULL AS sHdTicketUser,
	NULL AS sHdTicketUserEmail,
	NULL AS UserEmail2,
	NULL AS sHdTicketUserPhone,
	NULL AS UserPhone2,
	NULL AS sHdTicketUserMobile,
	NULL AS sHdTicketUserOffice,
	NULL AS sHdTicketUserCompany,
	NULL AS sHdTicketUserDepartment,
	NULL AS sHdTicketUserWorkPosition,
	NULL AS mHdTicketUserContact,
	NULL AS Priority,
	NULL AS PriorityOrder,
	NULL AS iHdTicketSolverOrder,
	NULL AS sHdTicketWaitingForEmail,
	NULL AS ApprovalId,
    NULL AS liHdTicketHdSectionId,
    NULL AS CompactModeIconPath,
    NULL AS FeedbackGeneral,
	NULL AS FeedbackSolveSpeed,
	NULL AS FeedbackExpertise,
	NULL AS FeedbackProfessionality,
	CASE WHEN @TicketMarkBehavior = 2 THEN ~ISNULL(PTD.EventsNotDisplayed,1)
         ELSE NULL
    END AS TicketDisplayed,
    NULL AS TicketMarkBehavior,
    NULL AS HaveAnySectionAnyRole,
	NULL AS FeedbackComment,
	case when iHdTicketSolverOrder is null then 1 else 0 end as iHdTicketSolverOrderAux,
	NULL AS sHdTicketHdSection,
    NULL AS SectionIconId,
    NULL AS TileColor,
    NULL AS TileType,
	NULL AS sHdTicketCustomWorkflowUrl,
	sTopSection =
		CASE WHEN CHARINDEX('/',HDSL.HdSection) >= 1 THEN
			LEFT(HDSL.HdSection, (CHARINDEX('/', HDSL.HdSection) - 1))
		ELSE 
			HDSL.HdSection
		END,
	NULL AS sHdTicketSla,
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
	NULL AS sHdTicketRoom,
	NULL AS sHdTicketRoomFloor,
	NULL AS sHdTicketRoomKind,
	NULL AS sHdTicketBuilding,
	NULL AS nHdTicketWorkHours,
	NULL AS nHdTicketTravelHours,
	NULL AS nHdTicketTravelKm,
    NULL AS Objects,
	NULL AS lintIconId,
	NULL AS sUserAccount,
	NULL AS NextAction,
	NULL AS NextActionDeadline,
	NULL AS nWaitingForUserHours,
	NULL AS nWaitedForUserHours,
	NULL AS nOpenTimeHours,
	NULL AS nOpenTimeWithoutWaitingHours,
	NULL AS sHdTicketIcon,
	CAST (CASE WHEN SBSCRBR.PersonId IS NULL THEN 0 ELSE 1 END AS BIT) Subscriber,
	CAST (CASE WHEN rights.liPersonId IS NULL THEN 0 ELSE 1 END AS BIT) Reader,
	TS.TicketStateBehaviorId,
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
	NULL AS dHdTicketLastAct,
	NULL AS Process,
	NULL AS Impact,
	NULL AS Urgency,
	[$Relations_nullSelect$]
	[$Relations_browsing_null$]
	NULL AS CanBeResolved,
	NULL AS bInResolvedState,
	NULL AS TimeForReopenByUserTo,
	NULL AS RelatedAccount,
	@curPersonId as iCurrentPersonId,
	CAST(0 AS BIT) as ToSolve,
	CAST(0 AS BIT) as SectionMainSolver,
	CAST(0 AS BIT) as TicketPersonOrRequestParticipant, 
	NULL as RequestParticipantName,
	CAST(0 AS BIT) as RequestParticipantCount, 
	CAST(0 AS BIT) as SectionSolver,
    CAST(0 AS BIT) as TicketSolverOrSectionOperatorManagerSolver,
	NULL AS NextActionDeadlineHoursLeft,
	NULL AS SlaPause,
	CAST(0 AS BIT) AS IsSlaPaused,
	NULL AS InternalTarget,	
	NULL AS InternalTargetDeadline,
	CAST(0 AS BIT) as ToApprove
    {SelectCustomColumns()},	-- custom columns
	A.iActId,
	CAST(ISNULL(PED.ActId,0)+ISNULL(PED2.TicketApprovalItemId,0)+ISNULL(A.RelationId,0)+(CASE WHEN A.liActFromPersonId=@curPersonId OR A.liActKindId = 11 THEN 1 ELSE 0 END) AS BIT) AS PersonEventDisplayed,
	A.liActKindId,
	A.dAct,
	A.sAct,
	A.liActFromPersonId,
	PFROM.PersonPortraitHash ActPersonFromPortraitHash, 
	A.liActToPersonId,
	A.liActHdTicketId,
	A.sActFrom,
	A.sActFromEmail,
	A.sActFromPhone,
	A.mActFromContact,
	A.sActFromMobile,
	A.sActFromOffice,
	A.sActFromDepartment,
	A.sActFromWorkPosition,
	A.sActFromCompany,
	A.sActTo,
	A.sActToEmail,
	A.nActWorkHours,
	A.dActRemoved,
	A.sActCc,
	A.sActAutoSubmitted,
	A.sActMessageId,
	A.sActXSpamLevel,
	A.sActXSpamStatus,
	A.nActTravelHours,
	A.nActTravelKm,
	A.bNoCharge,
    A.TicketChangeId,
    A.RelationId,
    A.TicketNodeId,
    A.SlaAlertId, 
	A.liActHdTicketApprovalItemId,
	A.bWaitingForUser,
    TR.Removed as RelationRemoved,
    TN.Removed as TicketNodeRemoved,
	NULL AS mActNotice,
	ROUND(A.nActWorkHours,2) AS nActWorkHoursRounded,
	ROUND(A.nActTravelHours,2) AS nActTravelHoursRounded,
	ROUND(A.nActTravelKm,2) AS nActTravelKmRounded,
	AK.sActKind,
	D.liDocumentActId,
	NULL AS sActIcon,
	PCR.sPerson AS CreatedbyPerson,
	PTO.sPerson AS sActToPerson,
	CAST(0 AS BIT) as hasRightToSeeHTMLDiary,
    NULL as SlaPausedCurrent,
    NULL as SlaPausedTotal,
    NULL as OpenedWithoutSlaPause,
    NULL as StartingActKind,
    NULL as TicketAlert,
    NULL as TicketAlertSeverityId,
    NULL as TicketAlertSeverity,
    NULL as RequestedForName,
    NULL as RequestedForPersonId,
    NULL as RequestedForPersonPortraitHash
FROM tHdTicket AS HDT WITH(NOLOCK)
    INNER JOIN vHdTicket WITH(NOLOCK) ON vHdTicket.liHdTicketId = HDT.iHdTicketId
    INNER JOIN tHdSection HDS on HDS.iHdSectionId=HDT.liHdTicketHdSectionId
	INNER JOIN TicketState TS on TS.id = HDT.TicketStateId
	INNER JOIN tAct AS ASTART WITH (NOLOCK) ON ASTART.iActId=HDT.liHdTicketStartingActId
	INNER JOIN [$vAct_joins$] ON A.liActHdTicketId=HDT.iHdTicketId AND (A.ActLocaleId = @iLocaleId OR A.ActLocaleId IS NULL)
	LEFT JOIN vHdTicketPersonRead rights on rights.liHdTicketId=HDT.iHdTicketId and rights.liPersonId=@curPersonId
	LEFT JOIN HdSectionLoc HDSL on HDSL.HdSectionId=HDS.iHdSectionId and HDSL.LocaleId=@iLocaleId
	LEFT JOIN tHdTicketCust AS CHDT WITH (NOLOCK) ON CHDT.liHdTicketId = 0
	LEFT JOIN tPersonCust AS CPUSER ON CPUSER.liPersonId = HDT.liHdTicketUserPersonId
	LEFT JOIN tPersonCust AS CPSOLVER ON CPSOLVER.liPersonId = HDT.liHdTicketSolverPersonId
	LEFT JOIN tPerson AS PUSER ON PUSER.iPersonId=HDT.liHdTicketUserPersonId
	LEFT JOIN tPerson AS PSOLVER ON PSOLVER.iPersonId=HDT.liHdTicketSolverPersonId
    LEFT JOIN tRole AS RSOLVERGROUP ON RSOLVERGROUP.iRoleId=HDT.SolverGroupRoleId
	LEFT JOIN Subscriber AS SBSCRBR ON SBSCRBR.TicketId = HDT.iHdTicketId AND SBSCRBR.PersonId = @curPersonId
	LEFT JOIN tAccountCust CUSERACCOUNT ON PUSER.liAccountId = 0
	LEFT JOIN tHdSectionCust CSECTION ON HDS.iHdSectionId = CSECTION.liHdSectionId
	LEFT JOIN tSlaCust CSLA ON CSLA.liSlaId = 0
	LEFT JOIN tSla AS SLA ON SLA.iSlaId=HDT.liHdTicketSlaId
	LEFT JOIN tActKind AS AK ON AK.iActKindId=A.liActKindId
	LEFT JOIN tPerson AS PFROM ON PFROM.iPersonId=A.liActFromPersonId
	LEFT JOIN tPerson AS PTO ON PTO.iPersonId=A.liActToPersonId
	LEFT JOIN tPerson AS PCR ON PCR.iPersonId=A.CreatedByPersonId
	LEFT JOIN (SELECT DISTINCT liDocumentActId FROM tDocument WHERE EmbededImage=0) AS D ON D.liDocumentActId=A.iActId
	LEFT JOIN PersonTicketDisplay AS PTD WITH(NOLOCK) ON PTD.TicketId = HDT.iHdTicketId AND PTD.PersonId=@curPersonId    
	LEFT JOIN (SELECT DISTINCT ActId, PersonId FROM PersonEventDisplay WITH(NOLOCK)) PED ON (PED.ActId = A.iActId) AND PED.PersonId = @curPersonId
	LEFT JOIN (SELECT DISTINCT TicketApprovalItemId, PersonId FROM PersonEventDisplay WITH(NOLOCK)) PED2 ON (PED2.TicketApprovalItemId = A.liActHdTicketApprovalItemId) AND PED2.PersonId = @curPersonId
    LEFT JOIN TicketRelation TR on A.RelationId = TR.id
    LEFT JOIN TicketNode TN ON A.TicketNodeId = TN.id
WHERE (((A.liActFromPersonId = @curPersonId AND (A.liActKindId != 9 OR A.RelationId IS NOT NULL)) 
        OR A.liActToPersonId = @curPersonId)
    AND rights.liPersonId IS NULL
)
AND ((HDT.dHdTicketRemoved IS NULL AND A.dActRemoved IS NULL) OR @showRemovedItems=1)
AND ((A.dAct > DATEADD(MONTH, -@archiveMonths, GETUTCDATE())) OR (@archiveBit = 0))";
                // Replaces the relation marks in both halves ([$Relations_select$],
                // [$Relations_join$], [$Relations_nullSelect$] and the browsing marks). Which
                // relation columns appear depends on the grid's ActiveView.
                _query = RelationsStaticModel.ReplaceRelationsMarksInQuery(_query, false, RelationsStaticModel.RelationsColumnsVisible(((DiaryGrid)_grid).ActiveView));
                // Passes the text, now free of relation marks, through the grid's own mark
                // replacement.
                _query = ((DiaryGrid)_grid).ReplaceQueryMarks(_query);
                // Only grids whose name is not PROFILE_NAME plus "_Search" get the plain act
                // source here; for that search profile this step leaves the mark untouched.
                if (_grid.Name != DiaryGrid.PROFILE_NAME + "_Search")
                {
                    // Replace changes every occurrence, so both halves read acts from the same
                    // NOLOCK vAct source under alias A.
                    _query = _query.Replace("[$vAct_joins$]", "vAct AS A WITH (NOLOCK)");
                }
                // The person id drives visibility in both halves: the rights join, the from/to
                // filters, the manager and participant checks, the ToSolve flag, and
                // PersonEventDisplayed, where an act the person sent counts as displayed.
                _whereParameters.Add("curPersonId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                // When ShowRemoved is true, removed tickets and removed acts pass the filter in
                // both halves. Otherwise both dHdTicketRemoved and dActRemoved must be NULL.
                _whereParameters.Add("showRemovedItems", _grid.ShowRemoved, DbType.Boolean);
                _whereParameters.Add("approvalPerson", Localization.ApprovalPerson, DbType.String);
                _whereParameters.Add("approvalDeadline", Localization.ApprovalDeadline, DbType.String);
                _whereParameters.Add("approvalDateFormat", 104, DbType.Int32);
                // The locale selects the localized names in every Loc join and keeps only acts
                // whose ActLocaleId matches it or is NULL.
                _whereParameters.Add("iLocaleId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
                // Value requires the setting to be set. For TicketDisplayed, 0 gives NULL. 1 gives
                // ~ISNULL(EventsNotDisplayed,1) only on open tickets the person handles and on
                // tickets they approve, subscribe to, requested or take part in. Any other value
                // gives it on every first-half row. Only 2 fills the column in the second half.
                // With no PersonTicketDisplay row, ISNULL yields 1 and ~1 gives 0.
                _whereParameters.Add("TicketMarkBehavior", CurrentUserSettings.TicketMarkBehavior.Value, DbType.Int32);
                // Returned unchanged as a column of every first-half row; the second half returns
                // NULL in its place.
                _whereParameters.Add("HaveAnySectionAnyRole", PersonPrincipal.CurrentPerson.HaveAnySectionAnyRole(), DbType.Boolean);
                // The archive month count is read inside a connection scope and kept in
                // _archiveMonths. The query keeps acts dated after that many months before now,
                // unless @archiveBit is 0.
                using (ConnectionScope.Get())
                    _archiveMonths = DbProperty.ServiceDesk_DiaryArchiveMonths;
            }
            #endregion
        }

        /// <summary>
        /// Profile name used by the parameterless constructor. FormatQuery also tests for this name
        /// plus "_Search" to tell the search variant apart.
        /// </summary>
        public const string PROFILE_NAME = "Console\\HdTicketListCtrl_Act";

        /// <summary>
        /// Sets act mode and turns off unread-ticket counting, relation browsing, compact mode and
        /// the table display options. It does not declare columns or load state.
        /// </summary>
        public DiaryGrid(string name) : base(name)
        {
            Mode = TicketsGrid.ViewMode.mAct;
            ViewOptions.AllowedUnreadTicketsCount = 0;
            ViewOptions.AllowRelationsBrowsing = false;
            AllowCompactMode = false;
            DisplayOptions = new TableDisplayOptions(false, false, false, false, false);
            OptimizeForUnknown = true;
        }
        /// <summary>
        /// Chains to the name constructor with PROFILE_NAME, so the options above are set before
        /// columns are declared and before the stored state is loaded.
        /// </summary>
        public DiaryGrid() : this(PROFILE_NAME)
        {
            DeclareColumns();
            LoadState();
        }
        /// <summary>
        /// The dictionary is ignored; this gets the full parameterless setup, including columns and
        /// stored state.
        /// </summary>
        public DiaryGrid(System.Collections.Generic.Dictionary<string, string> additionalData) : this() { }
        /// <summary>
        /// The dictionary is ignored. Because this chains to the name constructor, it neither
        /// declares columns nor loads state.
        /// </summary>
        public DiaryGrid(System.Collections.Generic.Dictionary<string, string> additionalData, string profileName) : this(profileName) { }

        /// <summary>
        /// Uses the default profile's state when there is one, otherwise the localized default from
        /// resources. Either string goes through GetStateString before LoadState.
        /// </summary>
        public override void LoadDefaultState()
        {
            string defaultState = LoadDefaultStateFromDefaultProfile();
            // A null result means the default profile supplied nothing, so the resource string
            // takes over.
            if (defaultState == null)
            {
                defaultState = Localization.DiaryGrid_DefaultState;
            }
            LoadState(GetStateString(defaultState));
        }

        /// <summary>
        /// Builds a response with no callback model and runs it synchronously, so the first render
        /// already holds rows. GetSelCallRes below returns its response without running it.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var selRes = new DiarySelectResponse(this, ctx);
            selRes.Execute();
            return selRes;
        }

        /// <summary>
        /// The response is built but not executed; the caller decides when it runs.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new DiarySelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback is handled, and it runs asynchronously. A null model or any
        /// other callback name returns null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new DiarySelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        /// <summary>
        /// Handles only the sActIcon column, which the query sends as an empty string in the first
        /// half and as NULL in the second. This method builds the icons for it. Every other column
        /// goes to the base grid.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var urlHelper = new UrlHelper(ctx.RequestContext);

            if (dbColumn == "sActIcon")
            {
                var parameters = new Dictionary<string, object>();
                var icons = new List<Tuple<string, string, string>>();

                // The first slot always exists: an attachment icon when the act has a document
                // that is not an embedded image, otherwise an all-null tuple. This keeps the kind
                // icon in the second position.
                if (rowData["liDocumentActId"] != null)
                    icons.Add(new Tuple<string, string, string>("Attach", "fabric-icon__secondary", null));
                else
                    icons.Add(new Tuple<string, string, string>(null, null, null));

                // Each tuple holds an icon name, a CSS colour class and a null third value. Kinds
                // 1 to 11 each add one icon; any other kind adds none, leaving a list with one
                // item. The cast needs liActKindId to be a non-null int.
                switch ((int)rowData["liActKindId"])
                {
                    case 1: icons.Add(new Tuple<string, string, string>("Mail", "fabric-icon__secondary", null)); break;
                    case 2: icons.Add(new Tuple<string, string, string>("Phone", "fabric-icon__primary", null)); break;
                    case 3: icons.Add(new Tuple<string, string, string>("Cafe", "fabric-icon__red", null)); break;
                    case 4: icons.Add(new Tuple<string, string, string>("EditMail", "fabric-icon__yellow", null)); break;
                    case 5: icons.Add(new Tuple<string, string, string>("Microphone", "fabric-icon__secondary", null)); break;
                    case 6: icons.Add(new Tuple<string, string, string>("PenWorkspace", "fabric-icon__secondary", null)); break;
                    case 7: icons.Add(new Tuple<string, string, string>("PageHeader", "fabric-icon__secondary", null)); break;
                    case 8: icons.Add(new Tuple<string, string, string>("QuickNote", "fabric-icon__green", null)); break;
                    case 9: icons.Add(new Tuple<string, string, string>("SyncOccurence", "fabric-icon__secondary", null)); break;
                    case 10: icons.Add(new Tuple<string, string, string>("Chat", "fabric-icon__primary", null)); break;
                    case 11: icons.Add(new Tuple<string, string, string>("Warning", "fabric-icon__secondary", null)); break;
                }

                // Text is switched off so the cell shows only the icons.
                parameters.Add("showText", false);
                parameters.Add("icons", icons);

                return parameters;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }
        /// <summary>
        /// The query always returns 0 or 1 for PersonEventDisplayed, because every term of its sum
        /// is wrapped in ISNULL or CASE and the cast to BIT turns any nonzero sum into 1. An act is
        /// therefore not unread when a PersonEventDisplay row exists for it or its approval item,
        /// it has a relation, the person sent it, or its kind is 11.
        /// </summary>
        private bool isUnRead(System.Collections.Generic.IDictionary<string, object> rowData)
        {
            return !((bool)rowData["PersonEventDisplayed"]);
        }

        /// <summary>
        /// Builds space-separated CSS classes for a row. Act 57, unread, on a closed ticket gives
        /// "iActId-57 grid-ticket-unread  grid-ticket-closed ". A row without iActId gets
        /// "grid-ticket-closed " when its ClosedDate is set, and "" otherwise.
        /// </summary>
        public override string RowClass(System.Collections.Generic.IDictionary<string, object> rowData, System.Web.Mvc.ControllerContext ctx)
        {
            string res = "";
            if (rowData["iActId"] != null)
            {
                res = string.Format("iActId-{0}", rowData["iActId"]);
                // The unread class depends only on PersonEventDisplayed, so it is the same in both
                // query halves.
                if (isUnRead(rowData))
                {
                    res += " grid-ticket-unread ";
                }
                // A removed act gets the same closed style as an act on a closed ticket.
                if (rowData["ClosedDate"] != null || rowData["dActRemoved"] != null)
                {
                    res += " grid-ticket-closed ";
                }
            }
            else if (rowData["ClosedDate"] != null)
            {
                res += "grid-ticket-closed ";
            }
            return res;
        }
    }
}

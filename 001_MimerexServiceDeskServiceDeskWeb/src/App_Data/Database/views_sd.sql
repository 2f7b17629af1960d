-- Views and procedures of the service desk area (see api_sd.sql) over tables of models.sql, which
-- loads after api_sd.sql. PostgreSQL as described at the top of schema.sql.

-- Values of list columns in every language: the translation of the value, else its own text.
CREATE VIEW vColumnValueLoc AS
SELECT V.*, L.iLocaleId AS ColumnValueLocaleId,
    COALESCE(T1.mLocalization, V.mColumnValue) AS LocalizedColumnValue, COALESCE(T2.mLocalization, V.ColumnValueShort) AS LocalizedColumnValueShort
FROM tColumnValue V CROSS JOIN tLocale L
LEFT JOIN tLocalization T1 ON T1.sTable = 'tColumnValue' AND T1.sAttribute = 'mColumnValue' AND T1.iRecordId = V.iColumnValueId AND T1.iLocaleId = L.iLocaleId
LEFT JOIN tLocalization T2 ON T2.sTable = 'tColumnValue' AND T2.sAttribute = 'ColumnValueShort' AND T2.iRecordId = V.iColumnValueId AND T2.iLocaleId = L.iLocaleId;

-- Parts of the new-request forms of the sections, with their names in every language.
CREATE VIEW vNewTicketFormSectionLoc AS
SELECT F.id, F.SectionId, F."order", F.Expand, L.iLocaleId AS LocaleId, COALESCE(T1.mLocalization, F.Name) AS Name
FROM NewTicketFormSection F CROSS JOIN tLocale L
LEFT JOIN tLocalization T1 ON T1.sTable = 'NewTicketFormSection' AND T1.sAttribute = 'Name' AND T1.iRecordId = F.id AND T1.iLocaleId = L.iLocaleId;

-- The values a request template fills in, in every language: a value of a list column as its
-- (localized) text, any other value as written; DataType is the column's type.
CREATE VIEW vTicketTemplateColumnValueLoc AS
SELECT V.*, C.Type AS DataType, L.iLocaleId AS TicketTemplateColumnValueLocaleId,
    COALESCE(CASE WHEN C.bUseColumnValue = 1 AND V.DefaultValue ~ '^[0-9]+$' THEN
        (SELECT COALESCE(T1.mLocalization, CV.mColumnValue) FROM tColumnValue CV
         LEFT JOIN tLocalization T1 ON T1.sTable = 'tColumnValue' AND T1.sAttribute = 'mColumnValue' AND T1.iRecordId = CV.iColumnValueId AND T1.iLocaleId = L.iLocaleId
         WHERE CV.iColumnValueId = V.DefaultValue::integer) END, V.DefaultValue) AS LocalizedDefaultValue
FROM TicketTemplateColumnValue V JOIN tColumn C ON C.iColumnId = V.ColumnId CROSS JOIN tLocale L;

-- How the sections draw licences: a section some guest may ask (by SLA) or that is marked so
-- draws solver licences (string 70), any other user licences (string 69), counted per person who
-- may ask it.
CREATE VIEW vSectionSolverLicence AS
SELECT S.iHdSectionId AS SectionId, 70 AS LicenceTypeId, TS.mString AS LicenceType, NULL::integer AS PersonCount
FROM tHdSection S LEFT JOIN tString TS ON TS.iStringId = 70
WHERE S.ForceUseSolverLicense = 1
    OR S.iHdSectionId IN (SELECT A.liSlaAccessHdSectionId FROM vSlaAccess A JOIN tPerson P ON P.iPersonId = A.liSlaAccessPersonId WHERE P.bPersonGuest = 1);

CREATE VIEW vSectionUserLicence AS
SELECT S.iHdSectionId AS SectionId, 69 AS LicenceTypeId, TS.mString AS LicenceType,
    (SELECT count(DISTINCT A.liSlaAccessPersonId) FROM vSlaAccess A WHERE A.liSlaAccessHdSectionId = S.iHdSectionId)::integer AS PersonCount
FROM tHdSection S LEFT JOIN tString TS ON TS.iStringId = 69
WHERE S.iHdSectionId NOT IN (SELECT SectionId FROM vSectionSolverLicence);

-- A ticket's log: its acts, and entries made of its decided approval items, its changes, its
-- relations and its linked objects (iActId null, the id of the entry set; ActLocaleId: the
-- language of an entry whose text is made here, one row per language).
CREATE VIEW vAct AS
SELECT A.iActId, A.liActHdTicketId, A.liActKindId, A.ActOperationId, A.ActMarkId, A.dAct, A.dActRemoved, A.sAct, A.mActNotice,
    A.liActFromPersonId, A.liActToPersonId, A.CreatedByPersonId, A.sActFrom, A.sActFromEmail, A.sActFromPhone, A.sActFromMobile,
    A.sActFromOffice, A.sActFromDepartment, A.sActFromCompany, A.sActFromWorkPosition, A.mActFromContact, A.sActTo, A.sActToEmail,
    A.sActCc, A.sActMessageId, A.sActXSpamStatus, A.sActXSpamLevel, A.sActAutoSubmitted, A.nActWorkHours, A.nActTravelHours,
    A.nActTravelKm, A.UserRead, A.bNoCharge, A.bWaitingForUser, A.liActHdTicketApprovalItemId,
    NULL::integer AS TicketChangeId, NULL::integer AS HdTicketApprovalId, NULL::integer AS RelationId, NULL::integer AS SlaAlertId,
    NULL::integer AS TicketNodeId, NULL::integer AS ActLocaleId
FROM tAct A
UNION ALL
-- a decided approval item: "<string 65>: <result>", from the approver (who canceled it, for a
-- canceled or expired one)
SELECT NULL, AP.liHdTicketApprovalHdTicketId, 9, 13, NULL, I.dHdTicketApprovalItem, NULL,
    (COALESCE(H.mLocalization, S.mString, '') || ': ' || R.LocalizedResult)::citext, I.mHdTicketApprovalItemNotes,
    P.iPersonId, NULL, NULL, P.sPerson, P.sPersonEmail, P.sPersonPhone, P.sPersonMobile, P.sPersonOffice, P.sPersonDepartment,
    AC.sAccount, P.sPersonWorkPosition, P.mPersonContact, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 0::smallint, 1::smallint, 0::smallint,
    I.iHdTicketApprovalItemId, NULL, AP.iHdTicketApprovalId, NULL, NULL, NULL, R.ApprovalItemResultLocaleId
FROM tHdTicketApprovalItem I
JOIN tHdTicketApproval AP ON AP.iHdTicketApprovalId = I.liHdTicketApprovalItemHdTicketApprovalId
JOIN vHdTicketApprovalItemResultLoc R ON R.iHdTicketApprovalItemResultId = I.liHdTicketApprovalItemHdTicketApprovalItemResultId
LEFT JOIN tPerson P ON P.iPersonId = CASE WHEN I.liHdTicketApprovalItemHdTicketApprovalItemResultId IN (4, 5)
    THEN COALESCE(I.CanceledPersonId, I.liHdTicketApprovalItemPersonId) ELSE I.liHdTicketApprovalItemPersonId END
LEFT JOIN tAccount AC ON AC.iAccountId = P.liAccountId
LEFT JOIN tString S ON S.iStringId = 65
LEFT JOIN tLocalization H ON H.sTable = 'tString' AND H.sAttribute = 'mString' AND H.iRecordId = 65 AND H.iLocaleId = R.ApprovalItemResultLocaleId
WHERE I.dHdTicketApprovalItem IS NOT NULL
UNION ALL
-- a change of the ticket: "<column>: <old> -> <new>", by who made it
SELECT NULL, C.TicketId, 9, NULL, NULL, C.Created, NULL,
    (COALESCE(CL.LocalizedTitle, C.ColumnName, '') || ': ' || COALESCE(C.ValueOld, C.ValueOldInt::text, '') || ' -> ' || COALESCE(C.ValueNew, C.ValueNewInt::text, ''))::citext, NULL,
    C.PersonId, NULL, C.PersonId, P.sPerson, P.sPersonEmail, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
    NULL, NULL, NULL, 0::smallint, 1::smallint, 0::smallint, NULL, C.id, NULL, NULL, NULL, NULL, L.iLocaleId
FROM TicketChange C CROSS JOIN tLocale L
LEFT JOIN vColumnLoc CL ON CL.sTable = C.TableName AND CL.sColumn = C.ColumnName AND CL.ColumnLocaleId = L.iLocaleId
LEFT JOIN tPerson P ON P.iPersonId = C.PersonId
UNION ALL
-- a relation, on each of its two tickets: "<name of the relation from this side>: <the other ticket>"
SELECT NULL, X.TicketId, 9, NULL, NULL, R.Created, R.Removed,
    (COALESCE(X.Name, '') || ': ' || COALESCE(O.sHdTicket, '') || COALESCE(' (' || O.sHdTicketMessageTag || ')', ''))::citext, NULL,
    R.CreatedByPersonId, NULL, R.CreatedByPersonId, P.sPerson, P.sPersonEmail, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
    NULL, NULL, NULL, NULL, NULL, 0::smallint, 1::smallint, 0::smallint, NULL, NULL, NULL, R.id, NULL, NULL, X.LocaleId
FROM TicketRelation R
JOIN vTicketRelationTypeLoc RT ON RT.id = R.TicketRelationTypeId
CROSS JOIN LATERAL (VALUES (R.BeginHdTicketId, R.EndHdTicketId, RT.LocalizedBeginName, RT.RelationTypeLocaleId),
                           (R.EndHdTicketId, R.BeginHdTicketId, RT.LocalizedEndName, RT.RelationTypeLocaleId)) X(TicketId, OtherId, Name, LocaleId)
LEFT JOIN tHdTicket O ON O.iHdTicketId = X.OtherId
LEFT JOIN tPerson P ON P.iPersonId = R.CreatedByPersonId
UNION ALL
-- an object linked to the ticket: its name
SELECT NULL, N.TicketId, 9, NULL, NULL, N.Created, N.Removed, O.txtName::citext, NULL,
    N.CreatedByPersonId, NULL, N.CreatedByPersonId, P.sPerson, P.sPersonEmail, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
    NULL, NULL, NULL, NULL, NULL, 0::smallint, 1::smallint, 0::smallint, NULL, NULL, NULL, NULL, NULL, N.id, NULL
FROM TicketNode N
LEFT JOIN tblNode O ON O.intNodeId = N.NodeId
LEFT JOIN tPerson P ON P.iPersonId = N.CreatedByPersonId;

-- spRequestCommunication: the log of a ticket (vAct) as a person reads it in his language, newest
-- first, from row number "start" on: by log mode (TicketLogMode: 2 Communication: the acts that are
-- not system events; 3 Important: the marked acts; 7 Attachments: the acts with files; 8 Client:
-- what the requester reads; 0 None: nothing; the other modes: all), around one act (actId), with
-- removed acts (includeRemoved), holding the searched text (query).
CREATE FUNCTION spRequestCommunication(id integer, includeRemoved boolean DEFAULT false, iPersonId integer DEFAULT NULL, start integer DEFAULT 0,
    actId integer DEFAULT NULL, logMode integer DEFAULT 1, localeId integer DEFAULT NULL, ftsConditions text DEFAULT NULL, query text DEFAULT NULL)
RETURNS SETOF vAct LANGUAGE sql STABLE AS $$
    SELECT (A).* FROM (
        SELECT A, row_number() OVER (ORDER BY A.dAct DESC, A.iActId DESC) AS n
        FROM vAct A
        WHERE A.liActHdTicketId = spRequestCommunication.id
            AND (A.ActLocaleId IS NULL OR A.ActLocaleId = COALESCE(localeId, (SELECT iDbLocaleId FROM tDb LIMIT 1)))
            AND (includeRemoved OR A.dActRemoved IS NULL)
            AND (spRequestCommunication.actId IS NULL OR A.iActId = spRequestCommunication.actId)
            AND (COALESCE(query, '') = '' OR A.sAct ILIKE '%' || query || '%' OR A.mActNotice ILIKE '%' || query || '%'
                OR A.sActFrom ILIKE '%' || query || '%' OR A.sActTo ILIKE '%' || query || '%')
            AND CASE logMode
                WHEN 0 THEN false
                WHEN 2 THEN A.iActId IS NOT NULL AND A.liActKindId <> 9
                WHEN 3 THEN A.ActMarkId = 1
                WHEN 7 THEN EXISTS (SELECT 1 FROM tDocument D WHERE D.liDocumentActId = A.iActId)
                WHEN 8 THEN A.UserRead = 1
                ELSE true END
    ) X
    WHERE X.n >= COALESCE(start, 0)
    ORDER BY X.n
$$;

-- Internal.spTicketInfo: a ticket as its detail page shows it to a person (AssigneePersonId) in his
-- language (PersonLocale): the ticket's columns, its section, process, state, SLA, solver, solver
-- group, priority and requester's account by name, its costs (the sums of its acts), its SLA state
-- (vHdTicket), next action (the internal target when it comes first), subscribers, request
-- participants, the person it is requested for, its top alert and the person's tag of it.
CREATE FUNCTION internal.spTicketInfo(HdTicketId integer, PersonLocale integer DEFAULT NULL, AssigneePersonId integer DEFAULT NULL)
RETURNS TABLE (iHdTicketId integer,
    ApprovalId integer,
    ClosedByPersonId integer,
    ClosedDate timestamp(3),
    CurrentSlaPauseStart timestamp(3),
    dHdTicket timestamp(3),
    dHdTicketDeadline timestamp(3),
    dHdTicketReceived timestamp(3),
    dHdTicketRemoved timestamp(3),
    dHdTicketResolved timestamp(3),
    FeedbackComment citext,
    FeedbackExpertise integer,
    FeedbackGeneral integer,
    FeedbackLinkId uuid,
    FeedbackProfessionality integer,
    FeedbackSolveSpeed integer,
    FirstReactionActId integer,
    FirstReactionDeadline timestamp(3),
    FirstReactionTriggeredByActId integer,
    FullTextSearch citext,
    iHdTicketSolverOrder integer,
    Impact integer,
    InternalTarget citext,
    InternalTargetDeadline timestamp(3),
    LastActionDate timestamp(3),
    liHdTicketHdSectionId integer,
    liHdTicketResolvedPersonId integer,
    liHdTicketRoomId integer,
    liHdTicketSlaId integer,
    liHdTicketSolverPersonId integer,
    liHdTicketStartingActId integer,
    liHdTicketUserPersonId integer,
    mHdTicketNotice citext,
    mHdTicketUserContact citext,
    NextActionDeadline timestamp(3),
    OriginalDeadline timestamp(3),
    RelatedAccountId integer,
    RequestedForPersonId integer,
    sHdTicket citext,
    sHdTicketDeviceCode citext,
    sHdTicketGroup citext,
    sHdTicketMessageTag citext,
    sHdTicketUser citext,
    sHdTicketUserCompany citext,
    sHdTicketUserDepartment citext,
    sHdTicketUserEmail citext,
    sHdTicketUserMobile citext,
    sHdTicketUserOffice citext,
    sHdTicketUserPhone citext,
    sHdTicketUserWorkPosition citext,
    sHdTicketWaitingForEmail citext,
    ShiftedDeadline timestamp(3),
    ShiftedFirstReactionDeadline timestamp(3),
    SlaPausedHours double precision,
    SolverGroupRoleId integer,
    SumOfAllOpeningHoursIntervalsToCurrentTarget double precision,
    TicketStateId integer,
    TopTicketAlertId integer,
    TravelHours double precision,
    TravelKm double precision,
    Urgency integer,
    UserEmail2 citext,
    UserPhone2 citext,
    WaitedForUserHours double precision,
    WaitingActId integer,
    WorkHours double precision,
    sHdSection citext, sHdSectionShort citext, mHdSectionDesc citext, sHdSectionUserShowFields citext, sHdSectionEmail citext,
    sHdTicketCustomWorkflowUrl citext, processOnTicket citext, TicketState citext, sHdTicketSolverPerson citext, SolverGroup citext,
    Priority citext, sHdTicketSla citext, iSlaId integer, sUserAccount citext, mHdTicketStartingActNotice citext,
    nHdTicketWorkHours double precision, nHdTicketTravelHours double precision, nHdTicketTravelKm double precision,
    SlaPause smallint, IsSlaPaused smallint, IsNextActionInternalTarget smallint, NextAction citext,
    DisplayCommandMoveToService smallint, DisplayCommandAssignToSolver smallint,
    FirstSubscriber citext, SubscribersCount integer, FirstRequestParticipant citext, RequestParticipantsCount integer,
    RequestedForName citext, RequestedForAzureAdObjectId citext, RequestedForAccountName citext,
    TicketAlertText citext, TicketAlertSeverityId integer, TicketTagTypeId integer, TicketTagColor citext, TicketTagName citext)
LANGUAGE sql STABLE AS $$
    SELECT T.iHdTicketId, T.ApprovalId, T.ClosedByPersonId, T.ClosedDate, T.CurrentSlaPauseStart, T.dHdTicket, T.dHdTicketDeadline, T.dHdTicketReceived, T.dHdTicketRemoved, T.dHdTicketResolved, T.FeedbackComment, T.FeedbackExpertise, T.FeedbackGeneral, T.FeedbackLinkId, T.FeedbackProfessionality, T.FeedbackSolveSpeed, T.FirstReactionActId, T.FirstReactionDeadline, T.FirstReactionTriggeredByActId, T.FullTextSearch, T.iHdTicketSolverOrder, T.Impact, T.InternalTarget, T.InternalTargetDeadline, T.LastActionDate, T.liHdTicketHdSectionId, T.liHdTicketResolvedPersonId, T.liHdTicketRoomId, T.liHdTicketSlaId, T.liHdTicketSolverPersonId, T.liHdTicketStartingActId, T.liHdTicketUserPersonId, T.mHdTicketNotice, T.mHdTicketUserContact, T.NextActionDeadline, T.OriginalDeadline, T.RelatedAccountId, T.RequestedForPersonId, T.sHdTicket, T.sHdTicketDeviceCode, T.sHdTicketGroup, T.sHdTicketMessageTag, T.sHdTicketUser, T.sHdTicketUserCompany, T.sHdTicketUserDepartment, T.sHdTicketUserEmail, T.sHdTicketUserMobile, T.sHdTicketUserOffice, T.sHdTicketUserPhone, T.sHdTicketUserWorkPosition, T.sHdTicketWaitingForEmail, T.ShiftedDeadline, T.ShiftedFirstReactionDeadline, T.SlaPausedHours, T.SolverGroupRoleId, T.SumOfAllOpeningHoursIntervalsToCurrentTarget, T.TicketStateId, T.TopTicketAlertId, T.TravelHours, T.TravelKm, T.Urgency, T.UserEmail2, T.UserPhone2, T.WaitedForUserHours, T.WaitingActId, T.WorkHours,
        S.LocalizedSection, S.LocalizedSectionShort, S.LocalizedSectionDesc, S.sHdSectionUserShowFields, S.sHdSectionEmail,
        S.sHdSectionHdTicketCustomWorkflowUrl, TT.LocalizedType, TS.LocalizedState, PS.sPerson, SG.sRole,
        PRI.LocalizedColumnValueShort, SL.LocalizedSla, SL.iSlaId, UA.sAccount, SA.mActNotice,
        COALESCE(C.WorkHours, 0), COALESCE(C.TravelHours, 0), COALESCE(C.TravelKm, 0),
        V.SlaPause, V.IsSlaPaused, V.IsNextActionInternalTarget, CASE WHEN V.IsNextActionInternalTarget = 1 THEN T.InternalTarget END,
        TS.DisplayCommandMoveToService, TS.DisplayCommandAssignToSolver,
        (SELECT P.sPerson FROM Subscriber X JOIN tPerson P ON P.iPersonId = X.PersonId WHERE X.TicketId = T.iHdTicketId ORDER BY X.id LIMIT 1),
        (SELECT count(*) FROM Subscriber X WHERE X.TicketId = T.iHdTicketId)::integer,
        (SELECT P.sPerson FROM TicketRequestParticipant X JOIN tPerson P ON P.iPersonId = X.PersonId WHERE X.TicketId = T.iHdTicketId ORDER BY P.sPerson LIMIT 1),
        (SELECT count(*) FROM TicketRequestParticipant X WHERE X.TicketId = T.iHdTicketId)::integer,
        RF.sPerson, RF.AzureAdObjectId, RFA.sAccount,
        CASE WHEN AL.Param1 IS NULL THEN ATL.MsgTemplateNoParams ELSE replace(ATL.MsgTemplateParam1, '$1', AL.Param1::text) END, AL.SeverityId,
        TG.TicketTagTypeId, TGT.Color, COALESCE(TGL.Name, TGT.Name)
    FROM tHdTicket T
    CROSS JOIN (SELECT COALESCE(PersonLocale, (SELECT iDbLocaleId FROM tDb LIMIT 1)) AS LocaleId) L
    JOIN vHdTicket V ON V.liHdTicketId = T.iHdTicketId
    LEFT JOIN vHdSectionLoc S ON S.iHdSectionId = T.liHdTicketHdSectionId AND S.iHdSectionLocaleId = L.LocaleId
    LEFT JOIN vTicketTypeLoc TT ON TT.id = S.TicketTypeId AND TT.TicketTypeLocaleId = L.LocaleId
    LEFT JOIN vTicketStateLoc TS ON TS.id = T.TicketStateId AND TS.TicketStateLocaleId = L.LocaleId
    LEFT JOIN vSlaLoc SL ON SL.iSlaId = T.liHdTicketSlaId AND SL.SlaLocaleId = L.LocaleId
    LEFT JOIN vColumnValueLoc PRI ON PRI.iColumnValueId = T.Priority AND PRI.ColumnValueLocaleId = L.LocaleId
    LEFT JOIN tPerson PS ON PS.iPersonId = T.liHdTicketSolverPersonId
    LEFT JOIN tRole SG ON SG.iRoleId = T.SolverGroupRoleId
    LEFT JOIN tPerson U ON U.iPersonId = T.liHdTicketUserPersonId
    LEFT JOIN tAccount UA ON UA.iAccountId = U.liAccountId
    LEFT JOIN tPerson RF ON RF.iPersonId = T.RequestedForPersonId
    LEFT JOIN tAccount RFA ON RFA.iAccountId = RF.liAccountId
    LEFT JOIN tAct SA ON SA.iActId = T.liHdTicketStartingActId
    LEFT JOIN (SELECT liActHdTicketId, sum(nActWorkHours) AS WorkHours, sum(nActTravelHours) AS TravelHours, sum(nActTravelKm) AS TravelKm
               FROM tAct WHERE dActRemoved IS NULL GROUP BY liActHdTicketId) C ON C.liActHdTicketId = T.iHdTicketId
    LEFT JOIN TicketAlert AL ON AL.id = T.TopTicketAlertId
    LEFT JOIN TicketAlertTypeLoc ATL ON ATL.TicketAlertTypeId = AL.TicketAlertTypeId AND ATL.LocaleId = L.LocaleId
    LEFT JOIN TicketTag TG ON TG.TicketId = T.iHdTicketId AND TG.PersonId = AssigneePersonId
    LEFT JOIN TicketTagType TGT ON TGT.id = TG.TicketTagTypeId
    LEFT JOIN TicketTagTypeLoc TGL ON TGL.TicketTagTypeId = TGT.id AND TGL.LocaleId = L.LocaleId
    WHERE T.iHdTicketId = spTicketInfo.HdTicketId
$$;

-- Internal.spRequestCustomColumns (CustomColumns of a request): the custom columns of the request's
-- process (TicketTypeColumn) that the person may see (no group, or a group of his), described in the
-- locale, each with the request's values (its tHdTicketCust row, which CustomColumns reads by the
-- column's name). The row type inherits tHdTicketCust so that the columns spCustomColumn_Add adds come
-- into it; the table holds no rows.
CREATE TABLE internal.RequestCustomColumn (
    bUseColumnValue smallint, iColumnId integer, mDescription citext, Multiline smallint, nOrder double precision,
    Removed timestamp(3), sColumn citext, sTable citext, sTitle citext, sType citext, nLength integer, Localize smallint,
    ColumnLocaleId integer, LocalizedTitle citext, LocalizedDescription citext, RoleId integer
) INHERITS (tHdTicketCust);

CREATE FUNCTION internal.spRequestCustomColumns(ID integer, columnLocaleId integer, personId integer)
RETURNS SETOF internal.RequestCustomColumn LANGUAGE sql STABLE AS $$
    SELECT (jsonb_populate_record(NULL::internal.RequestCustomColumn, COALESCE(to_jsonb(TC), '{}') || to_jsonb(C))).*
    FROM (
        SELECT CL.bUseColumnValue, CL.iColumnId, CL.mDescription, CL.Multiline, CL.nOrder, CL.Removed, CL.sColumn, CL.sTable, CL.sTitle,
            CL.Type AS sType, CL.MaxLength AS nLength, CL.Localize, CL.ColumnLocaleId, CL.LocalizedTitle, CL.LocalizedDescription, CL.RoleId
        FROM tHdTicket T
        JOIN tHdSection S ON S.iHdSectionId = T.liHdTicketHdSectionId
        JOIN TicketTypeColumn TTC ON TTC.TicketTypeId = S.TicketTypeId
        JOIN vColumnLoc CL ON CL.iColumnId = TTC.ColumnId
        WHERE T.iHdTicketId = spRequestCustomColumns.ID AND CL.sTable = 'tHdTicketCust' AND CL.Removed IS NULL
            AND CL.ColumnLocaleId = spRequestCustomColumns.columnLocaleId
            AND (CL.RoleId IS NULL OR CL.RoleId IN (SELECT iRoleId FROM tRole WHERE bRoleEveryone = 1)
                OR CL.RoleId IN (SELECT liRolePersonRoleId FROM tRolePerson WHERE liRolePersonPersonId = spRequestCustomColumns.personId))
    ) C
    LEFT JOIN tHdTicketCust TC ON TC.liHdTicketId = spRequestCustomColumns.ID
    ORDER BY C.nOrder
$$;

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

-- Tables and columns that the ticket API (src/Mimerex/API/SD) reads and writes.
-- PostgreSQL; unquoted names; bit columns as smallint.
CREATE TABLE IF NOT EXISTS tHdTicket (
    iHdTicketId serial PRIMARY KEY,
    sHdTicket varchar(255),
    liHdTicketHdSectionId int NOT NULL,
    liHdTicketUserPersonId int NOT NULL,
    RequestedForPersonId int NOT NULL,
    liHdTicketSlaId int NOT NULL DEFAULT 0,
    TicketStateId int NOT NULL,
    dHdTicket timestamp,
    dHdTicketReceived timestamp,
    dHdTicketDeadline timestamp,
    OriginalDeadline timestamp,
    dHdTicketResolved timestamp,
    liHdTicketResolvedPersonId int,
    ClosedDate timestamp,
    ClosedByPersonId int,
    dHdTicketRemoved timestamp,
    liHdTicketSolverPersonId int,
    SolverGroupRoleId int,
    liHdTicketStartingActId int,
    ApprovalId int,
    WaitingActId int,
    Priority int,
    Impact int NOT NULL DEFAULT 0,
    Urgency int NOT NULL DEFAULT 0,
    RelatedAccountId int,
    sHdTicketDeviceCode varchar(255),
    sHdTicketGroup varchar(255),
    mHdTicketNotice text,
    sHdTicketUser varchar(255),
    sHdTicketUserEmail varchar(255),
    sHdTicketUserPhone varchar(255),
    sHdTicketUserCompany varchar(255),
    sHdTicketMessageTag varchar(100),
    LastActionDate timestamp,
    WorkHours double precision,
    TravelHours double precision,
    TravelKm double precision,
    FeedbackLinkId uuid,
    FullTextSearch text
);

CREATE TABLE IF NOT EXISTS tAct (
    iActId serial PRIMARY KEY,
    liActHdTicketId int NOT NULL,
    sAct varchar(1000),
    mActNotice text,
    dAct timestamp NOT NULL,
    dActRemoved timestamp,
    liActKindId int NOT NULL,
    liActFromPersonId int,
    liActToPersonId int,
    sActTo text,
    sActCc text,
    sActMessageId varchar(1000),
    nActWorkHours double precision,
    nActTravelHours double precision,
    nActTravelKm double precision,
    bNoCharge smallint NOT NULL DEFAULT 0,
    UserRead smallint,
    bWaitingForUser smallint NOT NULL DEFAULT 0,
    ActMarkId int,
    ActOperationId int,
    CreatedByPersonId int
);

CREATE TABLE IF NOT EXISTS TicketChange (
    id serial PRIMARY KEY,
    TicketId int NOT NULL,
    PersonId int NOT NULL,
    Created timestamp NOT NULL,
    TableName varchar(128),
    ColumnName varchar(128),
    ColumnId int,
    ValueOld text,
    ValueNew text,
    ValueOldInt int,
    ValueNewInt int
);

CREATE TABLE IF NOT EXISTS TicketState (
    id serial PRIMARY KEY,
    TicketState varchar(255),
    TicketTypeId int,
    TicketStateBehaviorId int NOT NULL,
    TransitToAllStates smallint NOT NULL DEFAULT 0,
    "order" int NOT NULL DEFAULT 0,
    Removed timestamp
);

CREATE TABLE IF NOT EXISTS TicketStateRelation (
    id serial PRIMARY KEY,
    BeginTicketStateId int NOT NULL,
    EndTicketStateId int NOT NULL
);

CREATE TABLE IF NOT EXISTS TicketStateRequiredColumn (
    id serial PRIMARY KEY,
    TicketStateId int NOT NULL,
    ColumnId int NOT NULL
);

CREATE TABLE IF NOT EXISTS tColumn (
    iColumnId serial PRIMARY KEY,
    sTable varchar(128),
    sColumn varchar(128),
    sTitle varchar(255),
    Removed timestamp
);

CREATE TABLE IF NOT EXISTS tHdSection (
    iHdSectionId serial PRIMARY KEY,
    sHdSection varchar(255),
    TicketTypeId int,
    TicketNameTemplate varchar(255),
    sHdSectionMessageTagPrefix varchar(50),
    sHdSectionMessageTagSuffix varchar(50),
    CustomFeedbackUrl varchar(1000),
    dHdSectionRemoved timestamp
);

CREATE TABLE IF NOT EXISTS HdSectionSolver (
    HdSectionId int NOT NULL,
    PersonId int NOT NULL
);

CREATE TABLE IF NOT EXISTS TicketNode (
    TicketId int NOT NULL,
    NodeId int NOT NULL
);

CREATE TABLE IF NOT EXISTS TicketRelation (
    id serial PRIMARY KEY,
    ParentTicketId int NOT NULL,
    ChildTicketId int NOT NULL
);

CREATE TABLE IF NOT EXISTS tSla (
    iSlaId serial PRIMARY KEY,
    nSlaSolutionHours double precision
);

CREATE TABLE IF NOT EXISTS tHdTicketApproval (
    iHdTicketApprovalId serial PRIMARY KEY,
    liHdTicketApprovalHdTicketId int NOT NULL,
    liHdTicketApprovalApprovalSchemaId int,
    dHdTicketApproval timestamp,
    liHdTicketApprovalPersonId int,
    mHdTicketApprovalNotice text,
    ExpirationHours double precision
);

CREATE TABLE IF NOT EXISTS tHdTicketApprovalItem (
    iHdTicketApprovalItemId serial PRIMARY KEY,
    liHdTicketApprovalItemHdTicketApprovalId int NOT NULL,
    liHdTicketApprovalItemPersonId int,
    liHdTicketApprovalItemHdTicketApprovalItemResultId int NOT NULL,
    liHdTicketApprovalItemApprovalSchemaItemId int,
    dHdTicketApprovalItem timestamp,
    mHdTicketApprovalItemNotes text
);

CREATE TABLE IF NOT EXISTS SearchLog (
    id serial PRIMARY KEY,
    PersonId int,
    Query varchar(1000),
    TimeStamp timestamp NOT NULL
);

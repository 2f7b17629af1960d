-- The rows a first start needs (see schema.sql).

-- The database version that GarteMex.CheckDbVersion requires, and the database's language (LCID 1033, en-US).
INSERT INTO tDb (iDbVersion, Version, iDbLocaleId) VALUES (100, '112dev', 1033);

-- The administrator: login admin, password admin (stored as WebPerson.CalculateSha1 computes it:
-- SHA1 of the cp1250 bytes, upper-case hex); a person who signs in on the site (App = 0, WebPerson.AuthorizeUser).
INSERT INTO tPerson (sPerson, sPersonLogin, sPersonPswd)
VALUES ('Administrator', 'admin', 'D033E22AE348AEB5660FC2140AEC35850C4DA997');
-- He is a member of the system role of administrators (RoleBehavior.BehaviorId.Administrator = 2,
-- PersonRights.IsAdmin), which the administration's screens ask for.
INSERT INTO tRole (sRole, RoleBehaviorId) VALUES ('Administrators', 2);
INSERT INTO tRolePerson (liRolePersonRoleId, liRolePersonPersonId) VALUES (1, 1);

-- The guest: the requester of tickets from people who have no account (tPerson.GetGuest; the new-ticket
-- form compares the requester with him).
INSERT INTO tPerson (sPerson, bPersonGuest) VALUES ('Guest', 1);

-- The system person: the author of what the application does by itself (tPerson.GetSystemPerson; a new
-- ticket goes to its section's only solver in his name).
INSERT INTO tPerson (sPerson, bPersonSystem) VALUES ('System', 1);

-- The outgoing mail server: this machine (the Rebex stand-in keeps sent mail in SMTP_PICKUP_DIRECTORY).
INSERT INTO tSmtp (sSmtpAddress) VALUES ('localhost');

-- The web services of the custom applications and of the client applications' installers: their stand-ins on
-- this machine (stubs/customapps on CUSTOMAPPS_PORT 8701, stubs/assetwebservice on ASSETWEBSERVICE_PORT 8702).
INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ('CustomAppsWebService.Url', 'http://127.0.0.1:8701/'),
    ('AssetWebService.Url', 'http://127.0.0.1:8702/');

-- The language of the database (tDb.iDbLocaleId), in which the texts are shown.
INSERT INTO tLocale (iLocaleId, sLocale, sLangAbbr, bLocaleEnabled) VALUES (1033, 'English', 'en', 1);

-- Texts of tString that the grids show (StringLoc): 1 the default of a setting (UsersGrid,
-- SectionsGrid: "Default (<language>)"), 62 and 63 a yes/no value (TicketTemplatesGrid), 96-98
-- the kind of an account (UsersGrid: from a directory, local, an application's).
INSERT INTO tString (iStringId, mString) VALUES (1, 'Default'), (62, 'Yes'), (63, 'No'),
    (96, 'Directory account'), (97, 'Local account'), (98, 'Application account');
-- The texts of a forwarded ticket (ActNewModel, Forward ticket): 3 and 46 the captions of an act's To and Cc lines, 4
-- the message's text before the ticket's history, with the sender's signature ($$<signature>$$).
INSERT INTO tString (iStringId, mString) VALUES (3, 'To'), (46, 'Cc'), (4, E'$$<signature>$$\r\n');

-- The heading of an approver's decision in the ticket's diary (tString 65, "<heading>: <result>": vAct, SearchDiaryGrid).
INSERT INTO tString (iStringId, mString) VALUES (65, 'Approval');

-- The system relation types of tickets, ids 1-5 in this order: TicketRelationTypeBehaviorId is the low
-- four bits of TicketRelationType.SystemTicketRelationType (2 relates to, 3 parent/child, 4 precedes,
-- 5 blocks, 6 duplicates); id 2 is TicketRelationTypeEnum.Parent (RelationModel's default type).
INSERT INTO TicketRelationType (BeginName, EndName, Directional, MenuOrder, TicketRelationTypeBehaviorId) VALUES
    ('Relates to', 'Relates to', 0, 1, 2), ('Is parent of', 'Is child of', 1, 2, 3), ('Precedes', 'Follows', 1, 3, 4),
    ('Blocks', 'Is blocked by', 1, 4, 5), ('Is duplicated by', 'Duplicates', 1, 5, 6);

-- The ticket columns of the column dictionary that the code looks up by name (tColumn.GetByTableName):
-- the fixed fields of the new-ticket form (tHdSection.NewTicketTypeColumns), the deadline, solver and
-- requester, and the request templates' defaults (TicketTemplateModel: the description, the related
-- organization, the device code); '@' names a field that is no column of tHdTicket.
INSERT INTO tColumn (sTable, sColumn, sTitle, Type, nOrder, Multiline) VALUES
    ('tHdTicket', 'RequestedForPersonId', 'Requested for', 'user', 0, 0), ('tHdTicket', 'sHdTicket', 'Name', 'nvarchar', 1, 0),
    ('tHdTicket', '@Description', 'Description', 'nvarchar', 2, 1), ('tHdTicket', '@Attachments', 'Attachments', 'nvarchar', 3, 0),
    ('tHdTicket', 'liHdTicketSlaId', 'SLA', 'int', 4, 0), ('tHdTicket', 'dHdTicketDeadline', 'Deadline', 'datetime', 5, 0),
    ('tHdTicket', 'liHdTicketSolverPersonId', 'Solver', 'user', 6, 0), ('tHdTicket', 'liHdTicketUserPersonId', 'Requester', 'user', 7, 0),
    ('tHdTicket', 'mHdTicketNotice', 'Notes', 'nvarchar', 8, 1), ('tHdTicket', 'RelatedAccountId', 'Related organization', 'int', 9, 0),
    ('tHdTicket', 'sHdTicketDeviceCode', 'Device code', 'nvarchar', 10, 0);

-- The states a new process starts with (ProcessRepository.CreateDefaultStates copies the states without
-- a process): new, assigned, resolved and closed (TicketStateBehavior.BehaviorId 1, 2, 3, 11), at the orders
-- that bound a workflow's bands (WorkflowModel.Sort and IsThereStateBetweenResolvedAndClosed: New 1, Resolved
-- 1000, Closed 2000).
INSERT INTO TicketState (TicketState, TicketStateBehaviorId, "order") VALUES
    ('New', 1, 1), ('Assigned', 2, 2), ('Resolved', 3, 1000), ('Closed', 11, 2000);

-- The default process, id 1: a new top-level service gets it (SectionController: TicketTypeId = 1), and the
-- services of a removed process are moved to it (ProcessModel.DeleteProcess, useDefaultProcess). A system
-- process (TicketTypeBehaviorId other than 1, ProcessModel.GetProcessType), with its own copy of the states above.
INSERT INTO TicketType (id, TicketType, TicketTypeBehaviorId) VALUES (1, 'Request', 0);
SELECT setval(pg_get_serial_sequence('tickettype', 'id'), 1);
INSERT INTO TicketState (TicketState, TicketStateBehaviorId, "order", TicketTypeId)
    SELECT TicketState, TicketStateBehaviorId, "order", 1 FROM TicketState WHERE TicketTypeId IS NULL;

-- The special objects of the object tree, each a root of its system class (Models.Database.Class.ClassCode,
-- API.AM.Model.ObjectClass.Code): the site new objects go under by default (1), the recycle bin (2) and the
-- root of the object templates (3).
INSERT INTO tblClass (intClassId, txtClass) VALUES (1, 'Site'), (2, 'Recycle bin'), (3, 'Templates');
INSERT INTO tblDict (lintClassId, txtText) VALUES (1, 'Site'), (2, 'Recycle bin'), (3, 'Templates');
INSERT INTO tblNode (lintClassId, txtName) VALUES (1, 'Site'), (2, 'Recycle bin'), (3, 'Templates');
INSERT INTO tblNodeParent (lintNodeId, lintParentNodeId) SELECT intNodeId, intNodeId FROM tblNode; -- each object is its own ancestor too
-- The name of all classes (lintAllClassObjId 0): the class of an object right that names no class, which the
-- detail of a group or a user shows (GroupDetailModel, UserDetailsModel), and the class picker's choice of all classes
-- (tblDict.GetAllClassesSuggestion, id 0).
INSERT INTO tblDict (lintAllClassObjId, txtText) VALUES (0, 'All classes');
-- The classes by which computers are identified (ComputerIdentificationService: Class.ClassCode 5 computer, 8 hard
-- disk, 13 network card, 15 mainboard, 17 monitor); tblComputerIdClass keeps only classes that stand in tblClass.
INSERT INTO tblClass (intClassId, txtClass, bComputer) VALUES (5, 'Computer', 1), (8, 'Hard disk', 0), (13, 'Network card', 0),
    (15, 'Mainboard', 0), (17, 'Monitor', 0);
INSERT INTO tblDict (lintClassId, txtText) VALUES (5, 'Computer'), (8, 'Hard disk'), (13, 'Network card'), (15, 'Mainboard'), (17, 'Monitor');
-- The kinds of asset management documents (AMDocumentsTypeModel.DocumentTypes) with their names, which the document
-- form offers and the object's attachments and diary join, each with its numbering sequence (kind + 1,
-- AMDocumentRepository.GetDocumentTypes; 3 is the handover protocols'), none in use.
INSERT INTO tblDict (lintDocumentKindId, txtText) VALUES (1, 'Invoice'), (2, 'Transfer protocol'), (3, 'General document'),
    (4, 'Certificate'), (5, 'License agreement'), (6, 'Contract'), (7, 'Ticket');
INSERT INTO tblIdSeq (intIdSeqId, sName, NextNumber, bUse) VALUES (2, 'Invoice', '1', 0), (3, 'Transfer protocol', '1', 0),
    (4, 'General document', '1', 0), (5, 'Certificate', '1', 0), (6, 'License agreement', '1', 0), (7, 'Contract', '1', 0),
    (8, 'Ticket', '1', 0);
SELECT setval(pg_get_serial_sequence('tblidseq', 'intidseqid'), 8);
-- The titles of installations in an object's diary (lintInstallMsgId, ObjectDiaryGrid: 0 an installation detected, 1 one
-- recorded by a person, 2 an uninstallation detected, 3 one recorded by a person).
INSERT INTO tblDict (lintInstallMsgId, txtText) VALUES (0, 'Installation detected'), (1, 'Installation recorded'),
    (2, 'Uninstallation detected'), (3, 'Uninstallation recorded');

-- The settings a new collector server starts from (the [Default] row, ServerEditModel.SetValues) and the
-- server of the Mimerex service, which holds the detection and software library settings
-- (DetectionRepository, ServerRepository).
INSERT INTO Server (Hostname, "default", SchedDetTimeFrom, SchedDetTimeTo, SchedDetDayExc, SchedEvalTimeFrom, SchedEvalTimeTo, SchedEvalDayExc)
    VALUES ('DEFAULT', 1, 8, 16, 65, 18, 22, 65);
INSERT INTO Server (Hostname, IsMimerexService) VALUES ('MIMEREXSERVICE', 1);

-- The kinds of SCCM connections (SccmConnectionModel.SccmConnectionKind), which the list of connections joins.
INSERT INTO SccmConnectionKind (id, Name) VALUES (1, 'Administration service'), (2, 'Database');

-- SAM alerting (Models.SettingsAM.SamAlertRulesModel reads rules 1-3 with their message templates and the
-- one row of settings): the rules start off.
INSERT INTO SamAlertRule (id, Active) VALUES (1, 0), (2, 0), (3, 0);
INSERT INTO SamAlertConfig (CheckingDetectPeriod, SendTimeHour) VALUES (7, 8);
INSERT INTO tEmailTemplate (sNotificationKind, SamAlertRuleId, mSubject, mTextBody) VALUES
    ('SamAlert', 1, 'Computer not detected', 'A computer has not been detected.'),
    ('SamAlert', 2, 'Computer still not detected', 'A computer has still not been detected.'),
    ('SamAlert', 3, 'Computer not detected for long', 'A computer has not been detected for a long time.');
-- The texts of the web-based assigned asset check (Models.Database.StringTypes 76-78): the form, the
-- notification's subject and its body.
INSERT INTO tString (iStringId, mString) VALUES (76, 'Please confirm the assets assigned to you.'),
    (77, 'Check of your assigned assets'), (78, 'Please check the assets assigned to you.');
-- The messages of electronic handover forms (Models.SettingsAM.ElectronicHandoverFormsModel), one for each
-- TransferConfirmAlertRule.RuleType: the first message and the alerts of the recipient, the transferring
-- person, the team and the manager.
INSERT INTO tEmailTemplate (sNotificationKind, TransferConfirmAlertRuleId, mSubject, mTextBody) VALUES
    ('TransferConfirm', 1, 'Handover form to sign', 'Please sign the handover form.'),
    ('TransferConfirm', 2, 'Handover form not signed', 'You have not signed the handover form yet.'),
    ('TransferConfirm', 3, 'Handover form not signed', 'The recipient has not signed the handover form yet.'),
    ('TransferConfirm', 4, 'Handover form not signed', 'A handover form has not been signed yet.'),
    ('TransferConfirm', 5, 'Handover form not signed', 'A handover form of your subordinate has not been signed yet.');
-- The time zone of the people who have none of their own (DbProperty.DefaultTimeZone), an id of this
-- machine's time zones: the user form offers it first among the time zones.
INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ('DefaultTimeZone', 'UTC');
-- Whether an installation of an unclassified product is an error (DbProperty.NonClasProdStateWarn, the asset
-- settings), never set: the software grids (an object's Software tab, the software list) join this row, without it
-- they list nothing; unset, they still mark the installations of retired and rejected products.
INSERT INTO tProperty (sProperty) VALUES ('NonClasProdStateWarn');
-- The time zones offered (TimeZone: uid, an id of this machine's time zones, and its name): the default's
-- and a few others, so that the default time zone (Settings/LanguagesAndTimeZone) can be changed.
INSERT INTO TimeZone (uid, DisplayName) VALUES ('UTC', '(UTC) Coordinated Universal Time'),
    ('Europe/London', '(UTC+00:00) London'), ('Europe/Prague', '(UTC+01:00) Prague'), ('America/New_York', '(UTC-05:00) New York');

-- The ticket's impact, urgency and priority: list columns of tHdTicket whose values the ticket forms offer
-- (tHdTicket.GetImpactList, GetUrgencyList, GetPriorityList; a priority's text is its short text). Impact and
-- urgency default to their value of order 2 (tColumn.ImpactUrgencyDefault); a ticket's priority is the one
-- whose order is the impact's plus the urgency's minus 1 (TicketPriority.PriorityCalculator), so orders 1-5,
-- order 1 the highest; the default priority is the middle one (tColumn.PriorityDefault), marked sExtra1 = '1'
-- (TicketPriority.Default).
INSERT INTO tColumn (sTable, sColumn, sTitle, Type, bUseColumnValue) VALUES
    ('tHdTicket', 'Impact', 'Impact', 'int', 1), ('tHdTicket', 'Urgency', 'Urgency', 'int', 1), ('tHdTicket', 'Priority', 'Priority', 'int', 1);
INSERT INTO tColumnValue (liColumnId, nOrder, mColumnValue, ColumnValueShort, sExtra1)
SELECT C.iColumnId, V.nOrder, V.Name, V.Name, V.Extra
FROM tColumn C JOIN (VALUES ('Impact', 1, 'High', NULL), ('Impact', 2, 'Medium', NULL), ('Impact', 3, 'Low', NULL),
    ('Urgency', 1, 'High', NULL), ('Urgency', 2, 'Medium', NULL), ('Urgency', 3, 'Low', NULL),
    ('Priority', 1, 'Very high', NULL), ('Priority', 2, 'High', NULL), ('Priority', 3, 'Medium', '1'), ('Priority', 4, 'Low', NULL),
    ('Priority', 5, 'Very low', NULL)) V(ColumnName, nOrder, Name, Extra) ON C.sTable = 'tHdTicket' AND C.sColumn = V.ColumnName
ORDER BY C.iColumnId, V.nOrder;
-- The requester's feedback on a resolved ticket (tHdTicket.FeedbackGeneral): the choices of the feedback page,
-- by their order (FeedbackController: 1 satisfied, 4 unsatisfied).
INSERT INTO tColumn (sTable, sColumn, sTitle, Type, bUseColumnValue) VALUES ('tHdTicket', 'FeedbackGeneral', 'Satisfaction', 'int', 1);
INSERT INTO tColumnValue (liColumnId, nOrder, mColumnValue, ColumnValueShort)
SELECT iColumnId, V.nOrder, V.Name, V.Name FROM tColumn CROSS JOIN (VALUES (1, 'Satisfied'), (4, 'Unsatisfied')) V(nOrder, Name)
WHERE sTable = 'tHdTicket' AND sColumn = 'FeedbackGeneral';
-- The severities of SLA alerts (tSla.CreateDefaultRule gives 1 to the alert when a deadline has passed and 3 to
-- the one ahead of it; the SLA alert rule form offers them in the person's language).
INSERT INTO TicketAlertSeverity (id, TicketAlertSeverity) VALUES (1, 'Error'), (2, 'Warning'), (3, 'Information');
INSERT INTO TicketAlertSeverityLoc (LocaleId, TicketAlertSeverityId, TicketAlertSeverity) VALUES
    (1033, 1, 'Error'), (1033, 2, 'Warning'), (1033, 3, 'Information');
-- The receivers of SLA alerts, the ids of tString that an alert rule keeps (tSlaAlertRule.liToRoleStringId and
-- liInactiveRoleStringId, as the rule form offers them, EditSlaAlertRulesModel.AllRoles): the SLA's detail joins them
-- to its rules (SlaDetailsModel) and the list of its alert rules shows them; 29 the people and groups chosen.
INSERT INTO tString (iStringId, mString) VALUES (9, 'Main solvers'), (10, 'Managers'), (11, 'Ticket solver'), (12, 'Requester'),
    (13, 'Approvers'), (29, 'Other recipients'), (99, 'Solver group');
-- The kinds of time off that attendance counts by id (Models.AttendanceModel: 1 illness, 2 vacation,
-- 3 paid and 4 unpaid time off; a new time off is of kind 2); no screen makes them.
INSERT INTO tTimeOffKind (iTimeOffKindId, sTimeOffKind) VALUES (1, 'Illness'), (2, 'Vacation'), (3, 'Paid time off'), (4, 'Unpaid time off');

-- The detection methods of detection profiles (DetectProfileEditModel.DetectMethods): the ids 1-8 that its
-- query orders. The code names two of them: 3 is the shared-folder method (its SharePath settings,
-- ShowSharedFolderOptions and the property AM.DetectionMethods.SharedFolder.IsEnabled), and 8 is offered only
-- with the MEMC module (ActivationHelper.IsMemcActivated, ModuleInfo.ModuleId.Memc "MEMC"); the others are
-- named by their ids, as nothing in the code names them.
INSERT INTO DetectMethod (id, Name) VALUES (1, 'Detection method 1'), (2, 'Detection method 2'), (3, 'Shared folder'),
    (4, 'Detection method 4'), (5, 'Detection method 5'), (6, 'Detection method 6'), (7, 'Detection method 7'), (8, 'MEMC');
-- The warning of an installed product's state (tString 49, $1 the state), which the software grids show; the
-- product detail's objects tab joins it to every row, so without it the tab listed no object.
INSERT INTO tString (iStringId, mString) VALUES (49, 'The product is in the state $1.');

-- The diary's texts of an object's relations (ObjectDiaryGrid, which joins them to each relation made or removed): 90 the
-- kind of the record, 91 and 92 a relation made and removed ($1 the relation's name from this object's side, $2 the
-- other object).
INSERT INTO tString (iStringId, mString) VALUES (90, 'Relation'), (91, 'Relation added: $1 $2'), (92, 'Relation removed: $1 $2');

-- The types of products, ids 1-4 as the product form offers them (ProductEditViewModel.GetLicensingList); the product's
-- detail and its licences' products tab join them (tblDict, vProductType).
INSERT INTO tblProductType (intProductTypeId, txtProductType) VALUES (1, 'Commercial'), (2, 'Freeware'), (3, 'Shareware or trial'), (4, 'Unspecified');
INSERT INTO tblDict (lintProductTypeId, txtText) VALUES (1, 'Commercial'), (2, 'Freeware'), (3, 'Shareware or trial'), (4, 'Unspecified');

-- A product's audit (SamType), ids 1-3 as the product form offers them (ProductEditViewModel.GetAuditList: 1 yes, 2 no,
-- 3 notify by email); the licences list and the product's components tab join them to every product.
INSERT INTO SamType (id, Name) VALUES (1, 'Yes'), (2, 'No'), (3, 'Notify by email');

-- The types of relations between licences that the relation dialog offers (SoftwareLicenseRepository.GetSeparateRelationTypes):
-- one both ways and one directional.
INSERT INTO LicHistRelationType (BeginName, EndName, Directional) VALUES ('Relates to', 'Relates to', 0), ('Upgrades', 'Is upgraded by', 1);

-- The system property kinds by which assets are counted (intKindCode 11 inventory number, 102 registration number:
-- ObjectPrintRepository's asset rows of print reports and handover forms).
INSERT INTO tblKind (intKindCode, txtName, KindDataTypeId) VALUES (11, 'Inventory number', 1), (102, 'Registration number', 1);

-- The icon that the code keeps as id 1 (IconService updates only icons above 1): the first icon of a new database.
INSERT INTO tblIcon (txtDesc) VALUES ('Object');

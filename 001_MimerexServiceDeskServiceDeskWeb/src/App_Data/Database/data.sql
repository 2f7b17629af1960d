-- The rows a first start needs (see schema.sql).

-- The database version that GarteMex.CheckDbVersion requires, and the database's language (LCID 1033, en-US).
INSERT INTO tDb (iDbVersion, Version, iDbLocaleId) VALUES (100, '112dev', 1033);

-- The administrator: login admin, password admin (stored as WebPerson.CalculateSha1 computes it:
-- SHA1 of the cp1250 bytes, upper-case hex); a person who signs in on the site (App = 0, WebPerson.AuthorizeUser).
INSERT INTO tPerson (sPerson, sPersonLogin, sPersonPswd)
VALUES ('Administrator', 'admin', 'D033E22AE348AEB5660FC2140AEC35850C4DA997');

-- The outgoing mail server: this machine (the Rebex stand-in keeps sent mail in SMTP_PICKUP_DIRECTORY).
INSERT INTO tSmtp (sSmtpAddress) VALUES ('localhost');

-- The language of the database (tDb.iDbLocaleId), in which the texts are shown.
INSERT INTO tLocale (iLocaleId, sLocale, sLangAbbr, bLocaleEnabled) VALUES (1033, 'English', 'en', 1);

-- Texts of tString that the grids show (StringLoc): 1 the default of a setting (UsersGrid,
-- SectionsGrid: "Default (<language>)"), 62 and 63 a yes/no value (TicketTemplatesGrid), 96-98
-- the kind of an account (UsersGrid: from a directory, local, an application's).
INSERT INTO tString (iStringId, mString) VALUES (1, 'Default'), (62, 'Yes'), (63, 'No'),
    (96, 'Directory account'), (97, 'Local account'), (98, 'Application account');

-- The special objects of the object tree, each a root of its system class (Models.Database.Class.ClassCode,
-- API.AM.Model.ObjectClass.Code): the site new objects go under by default (1), the recycle bin (2) and the
-- root of the object templates (3).
INSERT INTO tblClass (intClassId, txtClass) VALUES (1, 'Site'), (2, 'Recycle bin'), (3, 'Templates');
INSERT INTO tblDict (lintClassId, txtText) VALUES (1, 'Site'), (2, 'Recycle bin'), (3, 'Templates');
INSERT INTO tblNode (lintClassId, txtName) VALUES (1, 'Site'), (2, 'Recycle bin'), (3, 'Templates');

-- The rows a first start needs (see schema.sql).

-- The database version that GarteMex.CheckDbVersion requires.
INSERT INTO tDb (iDbVersion, Version) VALUES (100, '112dev');

-- The administrator: login admin, password admin (stored as WebPerson.CalculateSha1 computes it:
-- SHA1 of the cp1250 bytes, upper-case hex). App = 1: an application account (WebPerson.AuthorizeApp).
INSERT INTO tPerson (sPerson, sPersonLogin, sPersonPswd, App)
VALUES ('Administrator', 'admin', 'D033E22AE348AEB5660FC2140AEC35850C4DA997', 1);

-- Tables that only the maker API's common code (Mimerex.API.Common) uses.
-- AuditLog: one row per Mimerex.API.Common.AuditLog.LogAuditRecord call.
CREATE TABLE IF NOT EXISTS AuditLog (
    id serial PRIMARY KEY,
    Created timestamp NOT NULL,
    MessageType integer NOT NULL,
    MessageTypeName varchar(100),
    Parameters text,
    PersonId integer,
    Login varchar(255),
    ApplicationName varchar(255),
    ComputerName varchar(255),
    IPAddress varchar(64),
    Organization varchar(255)
);

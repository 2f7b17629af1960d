-- SQL Server's catalog views and OBJECT_DEFINITION, which the code reads
-- (CustomItemRepository.ExistsColumnInAnyQueryView: the columns of the views of schema Query whose
-- text names a table), over PostgreSQL's catalog: object_id is the oid of a table or view (the
-- stand-in's OBJECT_ID gives the same number), names and text as citext (compared as T-SQL does).
CREATE SCHEMA IF NOT EXISTS sys;

CREATE VIEW sys.schemas AS
SELECT CAST(oid AS integer) AS schema_id, CAST(nspname AS citext) AS name FROM pg_namespace;

CREATE VIEW sys.objects AS
SELECT CAST(oid AS integer) AS object_id, CAST(relname AS citext) AS name, CAST(relnamespace AS integer) AS schema_id,
       CAST(CASE relkind WHEN 'v' THEN 'VIEW' ELSE 'USER_TABLE' END AS citext) AS type_desc
FROM pg_class WHERE relkind IN ('r', 'v');

CREATE VIEW sys.columns AS
SELECT CAST(attrelid AS integer) AS object_id, CAST(attname AS citext) AS name, CAST(attnum AS integer) AS column_id
FROM pg_attribute WHERE attnum > 0 AND NOT attisdropped;

CREATE FUNCTION object_definition(object_id integer) RETURNS citext AS $$
    SELECT CAST(pg_get_viewdef(object_id) AS citext)
$$ LANGUAGE sql STABLE;

-- The types of sys.dm_exec_describe_first_result_set's columns (the stand-in gives their system_type_id).
CREATE VIEW sys.types AS
SELECT CAST(name AS citext) AS name, id AS system_type_id, id AS user_type_id
FROM (VALUES ('uniqueidentifier', 36), ('time', 41), ('int', 56), ('real', 59), ('datetime', 61), ('float', 62),
    ('bit', 104), ('numeric', 108), ('bigint', 127), ('varbinary', 165), ('nvarchar', 231)) AS t (name, id);

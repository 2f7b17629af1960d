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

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

-- HASHBYTES('MD5', data) of SQL Server (WebTempStore: the content of a ticket's attachments).
CREATE FUNCTION hashbytes(algorithm text, data bytea) RETURNS bytea LANGUAGE sql IMMUTABLE STRICT AS $$
    SELECT CASE upper(algorithm) WHEN 'MD5' THEN decode(md5(data), 'hex') END
$$;

-- CONVERT(nvarchar, varbinary): the bytes read as UTF-16LE (a surrogate pair one character), which the
-- stand-in writes as utf16le_text(b) (PostgreSQL's convert_from has no UTF-16).
CREATE FUNCTION utf16le_text(b bytea) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS $$
    SELECT COALESCE(string_agg(CASE WHEN u BETWEEN 56320 AND 57343 THEN '' WHEN u BETWEEN 55296 AND 56319
        THEN chr(65536 + (u - 55296) * 1024 + next - 56320) ELSE chr(u) END, '' ORDER BY i), '')
    FROM (SELECT i, u, lead(u) OVER (ORDER BY i) AS next
          FROM (SELECT i, get_byte(b, i) + 256 * get_byte(b, i + 1) AS u FROM generate_series(0, length(b) - 2, 2) AS i) AS units) AS pairs
$$;

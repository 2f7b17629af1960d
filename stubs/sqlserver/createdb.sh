#!/bin/sh
# (Re)creates the PostgreSQL role and database behind the SQL Server stand-in from the schema files
# in 001_MimerexServiceDeskServiceDeskWeb/src/App_Data/Database (schema.sql, then the other *.sql files by name, then data.sql).
# Run as root on Debian with PostgreSQL running. Settings (defaults): SQLSERVER_DATABASE
# (mimerex), SQLSERVER_USER (mimerex), SQLSERVER_PASSWORD (mimerex), PGPORT (5432).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
SCHEMA=$HERE/../../001_MimerexServiceDeskServiceDeskWeb/src/App_Data/Database
DB=${SQLSERVER_DATABASE:-mimerex}
ROLE=${SQLSERVER_USER:-mimerex}
PASSWORD=${SQLSERVER_PASSWORD:-mimerex}
export PGPORT=${PGPORT:-5432}

admin() { PGOPTIONS=--client-min-messages=warning runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 -d postgres -c "$1"; }
admin "DROP DATABASE IF EXISTS \"$DB\" WITH (FORCE)"
admin "DO \$\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$ROLE') THEN CREATE ROLE \"$ROLE\"; END IF; END \$\$"
admin "ALTER ROLE \"$ROLE\" LOGIN PASSWORD '$PASSWORD'"
admin "CREATE DATABASE \"$DB\" OWNER \"$ROLE\""
# The deeply nested views (section rights, SLA access) make the planner's estimates large enough for
# the JIT compiler, which then spends seconds on a query that runs in milliseconds.
admin "ALTER DATABASE \"$DB\" SET jit = off"
for f in schema.sql $(cd "$SCHEMA" && ls *.sql | grep -v -x -e schema.sql -e data.sql) data.sql; do
    PGPASSWORD=$PASSWORD psql -X -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U "$ROLE" -d "$DB" -f "$SCHEMA/$f"
done
echo "database $DB created (role $ROLE)"

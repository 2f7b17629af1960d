#!/bin/sh
# Stops the SQL Server stand-in started by start.sh (PostgreSQL keeps running).
HERE=$(cd "$(dirname "$0")" && pwd)
PIDFILE=${SQLSERVER_PIDFILE:-$HERE/.run/server.pid}
[ -f "$PIDFILE" ] && kill "$(cat "$PIDFILE")" 2>/dev/null
rm -f "$PIDFILE"
exit 0

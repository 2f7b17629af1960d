#!/bin/sh
# Starts the SQL Server stand-in: starts PostgreSQL if it is down, (re)creates the database
# (createdb.sh), then runs server.py in the background on 127.0.0.1:$SQLSERVER_PORT (1433) and
# waits until the port answers. The PID goes to $SQLSERVER_PIDFILE (stubs/sqlserver/.run/server.pid),
# the log beside it; stop with: kill "$(cat stubs/sqlserver/.run/server.pid)".
# Run as root on Debian (packages postgresql, python3-sqlglot, python3-psycopg).
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
PORT=${SQLSERVER_PORT:-1433}
PIDFILE=${SQLSERVER_PIDFILE:-$HERE/.run/server.pid}
mkdir -p "$(dirname "$PIDFILE")"

# PostgreSQL: start the first cluster if it is not online
if ! pg_lsclusters -h | awk '{print $4}' | grep -q online; then
    set -- $(pg_lsclusters -h | head -n 1)
    pg_ctlcluster "$1" "$2" start
fi
"$HERE/createdb.sh"

# a stand-in started earlier by this script is stopped first
if [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then
    kill "$(cat "$PIDFILE")"
    sleep 1
fi
SQLSERVER_PORT=$PORT nohup /usr/bin/python3 "$HERE/server.py" "$PORT" >"${PIDFILE%.pid}.log" 2>&1 &
echo $! >"$PIDFILE"

i=0
until /usr/bin/python3 -c "import socket; socket.create_connection(('127.0.0.1', $PORT), 1).close()" 2>/dev/null; do
    i=$((i + 1))
    if [ $i -ge 50 ] || ! kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then
        echo "SQL Server stand-in did not start:" >&2
        cat "${PIDFILE%.pid}.log" >&2
        exit 1
    fi
    sleep 0.2
done
echo "SQL Server stand-in on 127.0.0.1:$PORT (pid $(cat "$PIDFILE"))"

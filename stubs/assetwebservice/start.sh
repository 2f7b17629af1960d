#!/bin/sh
# Starts the asset web service stand-in (server.py) in the background on 127.0.0.1:$ASSETWEBSERVICE_PORT (8702)
# and waits until the port answers. The PID goes to .run/server.pid beside this file, the log to .run/server.log;
# stop with stop.sh.
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
PORT=${ASSETWEBSERVICE_PORT:-8702}
mkdir -p "$HERE/.run"
"$HERE/stop.sh"
nohup /usr/bin/python3 "$HERE/server.py" "$PORT" >"$HERE/.run/server.log" 2>&1 &
echo $! >"$HERE/.run/server.pid"
i=0
until /usr/bin/python3 -c "import socket; socket.create_connection(('127.0.0.1', $PORT), 1).close()" 2>/dev/null; do
    i=$((i + 1))
    if [ $i -ge 50 ] || ! kill -0 "$(cat "$HERE/.run/server.pid")" 2>/dev/null; then
        echo "asset web service stand-in did not start:" >&2
        cat "$HERE/.run/server.log" >&2
        exit 1
    fi
    sleep 0.2
done
echo "asset web service stand-in on 127.0.0.1:$PORT (pid $(cat "$HERE/.run/server.pid"))"

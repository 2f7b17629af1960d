#!/bin/sh
# Stops the asset web service stand-in started by start.sh.
HERE=$(cd "$(dirname "$0")" && pwd)
[ -f "$HERE/.run/server.pid" ] && kill "$(cat "$HERE/.run/server.pid")" 2>/dev/null
rm -f "$HERE/.run/server.pid"
exit 0

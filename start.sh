#!/bin/bash
# Starts PostgreSQL and the SQL Server stand-in (stubs/sqlserver), then the site under Mono's FastCGI server
# behind nginx on 127.0.0.1:${SITE_PORT:-8080}. Stop with: ./start.sh stop
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${SITE_PORT:-8080}
fcgi_port=${FASTCGI_PORT:-9000}
run=${RUN_DIR:-$here/.run}
webroot=$here/001_MimerexServiceDeskServiceDeskWeb/src
mkdir -p "$run/tmp"
stop() {
    for f in nginx fastcgi; do
        [ -f "$run/$f.pid" ] && kill "$(cat "$run/$f.pid")" 2>/dev/null || true
        rm -f "$run/$f.pid"
    done
    for s in sqlserver customapps assetwebservice; do "$here/stubs/$s/stop.sh" || true; done
}
if [ "$1" = stop ]; then stop; exit 0; fi
stop
for s in sqlserver customapps assetwebservice; do "$here/stubs/$s/start.sh"; done
# The script libraries (jQuery, bootstrap, cytoscape) from npm, copied to src/Scripts (package.json).
(cd "$here/001_MimerexServiceDeskServiceDeskWeb" && npm install --no-audit --no-fund --no-package-lock >/dev/null)
export MONO_IOMAP=all TMPDIR="$run/tmp"
fastcgi-mono-server4 --applications=/:"$webroot" --socket=tcp:127.0.0.1:$fcgi_port > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx-master.pid;
error_log $run/nginx-error.log;
daemon off;
events { worker_connections 64; }
http {
    access_log $run/nginx-access.log;
    client_body_temp_path $run/tmp;
    fastcgi_temp_path $run/tmp;
    proxy_temp_path $run/tmp;
    uwsgi_temp_path $run/tmp;
    scgi_temp_path $run/tmp;
    client_max_body_size 100m;
    server {
        listen 127.0.0.1:$port;
        location ~ ^/(bin|obj|App_Data)(/|$) { return 404; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fcgi_port;
        }
        root $webroot;
    }
}
CONF
nginx -c "$run/nginx.conf" > "$run/nginx.log" 2>&1 &
echo $! > "$run/nginx.pid"
# The first request compiles the views (7-10 s): wait for an answer other than 502.
for i in $(seq 1 90); do
    code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/Account/Login" || true)
    if [ -n "$code" ] && [ "$code" != 000 ] && [ "$code" != 502 ]; then
        echo "site on http://127.0.0.1:$port/ (first answer: $code)"; exit 0
    fi
    sleep 1
done
echo "the site did not answer; see $run/fastcgi.log" >&2; exit 1

#!/bin/bash
# Starts the web site (004's Web API with 009's controllers in the same bin) on 127.0.0.1: Mono's ASP.NET
# under fastcgi-mono-server4 behind nginx, both in the background. `scripts/site.sh stop` stops it.
set -e
source "$(dirname "$0")/env.sh"
SITE="$BELNETIA_INSTALL/CaldaTec/Web/Belnetia"
RUN="$BELNETIA_INSTALL/run"
mkdir -p "$RUN"
if [ -f "$RUN/nginx.pid" ]; then nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null || true; fi
if [ -f "$RUN/fastcgi.pid" ]; then kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null || true; rm -f "$RUN/fastcgi.pid"; fi
[ "$1" = stop ] && exit 0
"$REPO/scripts/install.sh"
cat > "$RUN/nginx.conf" <<CONF
daemon on;
pid $RUN/nginx.pid;
error_log $RUN/nginx.log;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:$BELNETIA_SITE_PORT;
    root $SITE;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$BELNETIA_FASTCGI_PORT;
    }
  }
}
CONF
nohup fastcgi-mono-server4 --applications=/:"$SITE" --socket=tcp:127.0.0.1:$BELNETIA_FASTCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
for i in $(seq 100); do (echo > /dev/tcp/127.0.0.1/$BELNETIA_FASTCGI_PORT) 2>/dev/null && break; sleep 0.2; done
nginx -c "$RUN/nginx.conf"
echo "site on http://127.0.0.1:$BELNETIA_SITE_PORT/"

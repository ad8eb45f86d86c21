#!/bin/bash
# Builds and starts the metrics and notification server's stand-in (stubs/Metrics) on 127.0.0.1:$BELNETIA_METRICS_PORT:
# it stores posted metrics and error logs in $BELNETIA_METRICS_POSTS and serves the notifications of
# $BELNETIA_METRICS_DATA ({"Messages":[...]}, read again on every request). Runs until stopped (Ctrl-C).
set -e
source "$(dirname "$0")/env.sh"
cd "$REPO"
dotnet build -nologo -v q stubs/Metrics/Metrics.Stubs.csproj
[ -f "$BELNETIA_METRICS_DATA" ] || { mkdir -p "$(dirname "$BELNETIA_METRICS_DATA")"; echo '{"Messages":[]}' > "$BELNETIA_METRICS_DATA"; }
exec mono stubs/Metrics/bin/Debug/net48/Metrics.Stubs.exe "$BELNETIA_METRICS_PORT" "$BELNETIA_METRICS_DATA" "$BELNETIA_METRICS_POSTS"

#!/bin/bash
# Builds and starts the console API stand-in (stubs/Console) on 127.0.0.1:$BELNETIA_CONSOLE_PORT with the data file
# $BELNETIA_CONSOLE_DATA (accounts, sites, endpoints, threats; read again on every request). Runs until stopped (Ctrl-C).
set -e
source "$(dirname "$0")/env.sh"
cd "$REPO"
dotnet build -nologo -v q stubs/Console/Console.Stubs.csproj
[ -f "$BELNETIA_CONSOLE_DATA" ] || { mkdir -p "$(dirname "$BELNETIA_CONSOLE_DATA")"; echo '{"Accounts":[],"Sites":[],"Endpoints":[],"Threats":[]}' > "$BELNETIA_CONSOLE_DATA"; }
exec mono stubs/Console/bin/Debug/net48/Console.Stubs.exe "$BELNETIA_CONSOLE_PORT" "$BELNETIA_CONSOLE_DATA"

#!/bin/bash
# Runs the service-control console (002): servicecontrol.sh stop|start <name>[,<name>...]
set -e
source "$(dirname "$0")/env.sh"
dotnet build -nologo -v q "$REPO/GARDETOR.Setup.ServiceControler/GARDETOR.Setup.ServiceControler.csproj" >/dev/null
mkdir -p "$BELNETIA_SERVICES"
exec mono "$REPO/GARDETOR.Setup.ServiceControler/bin/Debug/net48/GARDETOR.Setup.ServiceControler.exe" "$@"

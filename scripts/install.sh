#!/bin/bash
# Builds the solution and lays out the install folder: the registry key that gives the install root,
# <root>/Common/config and <root>/Web/Belnetia/bin.
set -e
source "$(dirname "$0")/env.sh"
cd "$REPO"
dotnet build -nologo -v q Backend.slnx
ROOT="$BELNETIA_INSTALL/CaldaTec"
KEY="$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/services/kserver.exe"
mkdir -p "$KEY" "$ROOT/Common/config" "$ROOT/Web/Belnetia/bin"
printf '<values>\n<value name="ImagePath" type="string">%s\\Kserver.exe</value>\n</values>\n' "$BELNETIA_INSTALL" > "$KEY/values.xml"
cp 012_BelnetiaRMMQScheduler/config/*.xml "$ROOT/Common/config/"
for dll in 0*/bin/Debug/net48/*.dll; do cp "$dll" "$ROOT/Web/Belnetia/bin/"; done
echo "installed in $ROOT"

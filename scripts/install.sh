#!/bin/bash
# Builds the solution and lays out the install folder: the registry key that gives the install root,
# <root>/Common/config, the web site <root>/Web/Belnetia with its bin, the host's WebPages/install and
# DBinstall folders that ApplySchema reads, and the stand-in database (created once, empty of plug-in tables).
set -e
source "$(dirname "$0")/env.sh"
cd "$REPO"
dotnet build -nologo -v q Backend.slnx
ROOT="$BELNETIA_INSTALL/CaldaTec"
KEY="$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/services/kserver.exe"
mkdir -p "$KEY" "$ROOT/Common/config" "$ROOT/Web/Belnetia/bin" "$BELNETIA_INSTALL/WebPages"
printf '<values>\n<value name="ImagePath" type="string">%s\\Kserver.exe</value>\n</values>\n' "$BELNETIA_INSTALL" > "$KEY/values.xml"
cp Belnetia.RMM.QScheduler/config/*.xml Pridavex.Plugins.TelsaTia/config/*.config "$ROOT/Common/config/"
# The scheduler (012) runs from its own folder; its older logging library must not replace the site's.
for dll in */bin/Debug/net48/*.dll; do case "$dll" in Belnetia.RMM.QScheduler/*) ;; *) cp "$dll" "$ROOT/Web/Belnetia/bin/" ;; esac; done
# The message engine's stand-in (runner of the message consumers, scripts/consumer.sh) beside the plug-in's assemblies.
cp stubs/Hermes/bin/Debug/net48/Hermes.exe "$ROOT/Web/Belnetia/bin/"
# The data layer's settings, with the console API and the metrics server pointing at the stand-ins' ports.
sed -e "s#http://127.0.0.1:8210#http://127.0.0.1:$BELNETIA_CONSOLE_PORT#" -e "s#http://127.0.0.1:8310#http://127.0.0.1:$BELNETIA_METRICS_PORT#" Belnetia.Pridavex.Data/bin/Debug/net48/Belnetia.Pridavex.Data.dll.config \
    > "$ROOT/Web/Belnetia/bin/Belnetia.Pridavex.Data.dll.config"
cp Belnetia.Pridavex.Api/Global.asax Belnetia.Pridavex.Api/Web.config "$ROOT/Web/Belnetia/"
cp -r Belnetia.Pridavex.Web/Views "$ROOT/Web/Belnetia/"
cp -r Belnetia.Pridavex.Api/install "$BELNETIA_INSTALL/WebPages/"
cp -r Belnetia.Pridavex.Api/DBinstall "$BELNETIA_INSTALL/"
db() { echo "$BELNETIA_DB" | tr ';' '\n' | sed -n "s/^$1=//Ip" | head -1; }
export PGHOST="$(db Host)" PGPORT="$(db Port)" PGUSER="$(db Username)" PGPASSWORD="$(db Password)"
DB="$(db Database)"
if ! psql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname='$DB'" | grep -q 1; then
    createdb "$DB"
    PGOPTIONS="-c client_min_messages=warning" psql -q -v ON_ERROR_STOP=1 -d "$DB" -f stubs/sql/host_functions.sql -f stubs/sql/host.sql
fi
echo "installed in $BELNETIA_INSTALL"

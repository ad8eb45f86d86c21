# Settings shared by the start scripts, the tests and .ci/run. Source it; each value can be set beforehand.
REPO="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export BELNETIA_INSTALL="${BELNETIA_INSTALL:-$REPO/.install}"
# Mono's file-backed registry holds HKLM\SYSTEM\CurrentControlSet\Services\Kserver.exe\ImagePath.
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$BELNETIA_INSTALL/registry}"
# Lets the code's backslash paths work under Mono.
export MONO_IOMAP=all
# The service-control stand-in (002): one file per service, named after it and holding its status.
export BELNETIA_SERVICES="${BELNETIA_SERVICES:-$BELNETIA_INSTALL/services}"
# The web site's port on 127.0.0.1, and the port between nginx and the ASP.NET FastCGI server.
export BELNETIA_SITE_PORT="${BELNETIA_SITE_PORT:-8080}"
export BELNETIA_FASTCGI_PORT="${BELNETIA_FASTCGI_PORT:-9000}"
# The console API stand-in (stubs/Console) on 127.0.0.1: its port, and its data file of accounts, sites, endpoints and threats.
export BELNETIA_CONSOLE_PORT="${BELNETIA_CONSOLE_PORT:-8210}"
export BELNETIA_CONSOLE_DATA="${BELNETIA_CONSOLE_DATA:-$BELNETIA_INSTALL/console.json}"
# The metrics and notification server's stand-in (stubs/Metrics) on 127.0.0.1: its port, its data file of notifications,
# and the folder where it stores the metrics and error logs posted to it.
export BELNETIA_METRICS_PORT="${BELNETIA_METRICS_PORT:-8310}"
export BELNETIA_METRICS_DATA="${BELNETIA_METRICS_DATA:-$BELNETIA_INSTALL/notifications.json}"
export BELNETIA_METRICS_POSTS="${BELNETIA_METRICS_POSTS:-$BELNETIA_INSTALL/metrics}"
# The folder where the message engine's stand-in (Dispatcher.Send) records each dispatched alert as an XML file.
export BELNETIA_ALERTS="${BELNETIA_ALERTS:-$BELNETIA_INSTALL/alerts}"
# The stand-in database (PostgreSQL, Npgsql connection string) that every program and test uses.
export BELNETIA_DB="${BELNETIA_DB:-Host=127.0.0.1;Port=5432;Database=ksubscribers;Username=postgres;Password=postgres}"

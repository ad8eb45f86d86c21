#!/bin/bash
# Runs one message consumer (013) the way the host's message engine does, through its stand-in (stubs/Hermes):
#   scripts/consumer.sh belnetia.TelsaTia.<ClassName> ['<rows><kServerRow name="agentGuid" value=".."/></rows>']
# Prints "<endpoint>: True|False"; exits 0 when Process returned true, 1 when false, 2 on an error.
set -e
source "$(dirname "$0")/env.sh"
"$REPO/scripts/install.sh" >/dev/null
exec mono "$BELNETIA_INSTALL/CaldaTec/Web/Belnetia/bin/Hermes.exe" "$@"

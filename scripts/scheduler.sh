#!/bin/bash
# Starts the scheduler service (012) on the install folder; it runs until stopped (Ctrl-C).
set -e
source "$(dirname "$0")/env.sh"
"$REPO/scripts/install.sh"
exec mono "$REPO/Belnetia.RMM.QScheduler/Start/bin/Debug/net48/Belnetia.RMM.QScheduler.Start.exe"

#!/bin/bash
# Builds everything, lays out the install folder (the tests read it as the programs do) and runs all tests.
set -e
source "$(dirname "$0")/env.sh"
"$REPO/scripts/install.sh"
cd "$REPO"
dotnet test Backend.slnx "$@"

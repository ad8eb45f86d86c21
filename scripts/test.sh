#!/bin/bash
# Builds everything and runs all tests.
set -e
source "$(dirname "$0")/env.sh"
cd "$REPO"
dotnet test Backend.slnx "$@"

#!/usr/bin/env bash
# Starts NordaFen with the helper-service stand-in (stubs/backend) running beside it.
# Without a display, the program is shown on a virtual one (Xvfb :99).
set -euo pipefail
cd "$(dirname "$0")/.."
source tools/prepare.sh 99
dotnet run --project src/NordaFen.csproj -c Release -- "$@"

#!/usr/bin/env bash
# Starts NordaFen with the helper-service stand-in (stubs/backend) running beside it.
# Without a display, the program is shown on a virtual one (Xvfb :99).
set -euo pipefail
cd "$(dirname "$0")/.."
bash tools/deps.sh
pid=$(bash tools/backend.sh)
trap '[ -n "$pid" ] && kill "$pid" 2>/dev/null || true' EXIT
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1280x800x24 >/dev/null 2>&1 &
  xvfb=$!
  trap '[ -n "$pid" ] && kill "$pid" 2>/dev/null; kill "$xvfb" 2>/dev/null || true' EXIT
  export DISPLAY=:99
  sleep 1
fi
dotnet run --project src/NordaFen.csproj -c Release -- "$@"

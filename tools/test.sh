#!/usr/bin/env bash
# Builds NordaFen and runs its tests on a clean checkout, with the helper-service stand-in running.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tools/deps.sh
pid=$(bash tools/backend.sh)
trap '[ -n "$pid" ] && kill "$pid" 2>/dev/null || true' EXIT
dotnet test NordaFen.sln -c Release --logger "console;verbosity=normal" 2>&1 | tee /tmp/nordafen-test.log
# One plain closing line with the counts.
count() { { grep -oE "^\s+$1:\s+[0-9]+" /tmp/nordafen-test.log || true; } | { grep -oE "[0-9]+" || true; } | awk '{s+=$1} END {print s+0}'; }
passed=$(count Passed)
failed=$(count Failed)
echo "$passed passed, $failed failed"

#!/usr/bin/env bash
# Builds NordaFen and runs its tests on a clean checkout, with the helper-service stand-in running.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tools/deps.sh
pid=$(bash tools/backend.sh)
trap '[ -n "$pid" ] && kill "$pid" 2>/dev/null || true' EXIT
# The tests' players open libvlc's own video window, so they need an X display: a virtual one
# (Xvfb) when none is set.
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :98 -screen 0 1280x800x24 >/dev/null 2>&1 &
  xvfb=$!
  trap '[ -n "$pid" ] && kill "$pid" 2>/dev/null; kill "$xvfb" 2>/dev/null || true' EXIT
  export DISPLAY=:98
  sleep 1
fi
dotnet test NordaFen.sln -c Release --logger "console;verbosity=normal" 2>&1 | tee /tmp/nordafen-test.log
# One plain closing line with the counts.
count() { { grep -oE "^\s+$1:\s+[0-9]+" /tmp/nordafen-test.log || true; } | { grep -oE "[0-9]+" || true; } | awk '{s+=$1} END {print s+0}'; }
passed=$(count Passed)
failed=$(count Failed)
echo "$passed passed, $failed failed"

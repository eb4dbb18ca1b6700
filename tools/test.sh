#!/usr/bin/env bash
# Builds NordaFen and runs its tests on a clean checkout, with the helper-service stand-in running.
# The tests' players open libvlc's own video window, so they need an X display (Xvfb :98 if none).
set -euo pipefail
cd "$(dirname "$0")/.."
source tools/prepare.sh 98
dotnet test NordaFen.sln -c Release --logger "console;verbosity=normal" 2>&1 | tee /tmp/nordafen-test.log
# One plain closing line with the counts.
count() { { grep -oE "^\s+$1:\s+[0-9]+" /tmp/nordafen-test.log || true; } | { grep -oE "[0-9]+" || true; } | awk '{s+=$1} END {print s+0}'; }
passed=$(count Passed)
failed=$(count Failed)
echo "$passed passed, $failed failed"

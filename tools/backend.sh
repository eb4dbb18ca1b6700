#!/usr/bin/env bash
# Starts the helper-service stand-in (stubs/backend) on 127.0.0.1:8000 unless one already answers,
# and waits until it does. Prints the pid of the one it started (nothing if it reused one).
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
health() { python3 -c 'import urllib.request,sys; urllib.request.urlopen("http://127.0.0.1:8000/health", timeout=1)' 2>/dev/null; }
if health; then exit 0; fi
python3 "$here/stubs/backend/server.py" --port 8000 >/dev/null 2>&1 &
pid=$!
for _ in $(seq 1 50); do health && { echo "$pid"; exit 0; }; sleep 0.2; done
echo "helper-service stand-in did not start" >&2
kill "$pid" 2>/dev/null || true
exit 1

# Sourced by test.sh and start.sh with a display number: installs the Debian packages, starts the
# helper-service stand-in and, where no display is set, a virtual one (Xvfb); all that it started
# is stopped when the calling script exits.
bash tools/deps.sh
started=()
backend=$(bash tools/backend.sh)
[ -n "$backend" ] && started+=("$backend")
if [ -z "${DISPLAY:-}" ]; then
  Xvfb ":$1" -screen 0 1280x800x24 >/dev/null 2>&1 &
  started+=("$!")
  export DISPLAY=":$1"
  sleep 1
fi
trap 'kill "${started[@]}" 2>/dev/null || true' EXIT

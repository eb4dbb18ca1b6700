#!/usr/bin/env bash
# Installs the Debian packages that the program, its tests and the helper-service stand-in use,
# when they are missing: libvlc with its video outputs (playback), ffmpeg, pocketsphinx (+ en-us model), apertium (+ pairs),
# espeak-ng, and Xvfb for a screen where none is set.
set -euo pipefail
pkgs=(libvlc-dev libvlc5 vlc-plugin-base vlc-plugin-video-output ffmpeg espeak-ng pocketsphinx pocketsphinx-en-us
      apertium apertium-eng-spa apertium-fr-es apertium-es-pt apertium-spa-ita xvfb fonts-dejavu-core python3)
missing=()
for p in "${pkgs[@]}"; do
  dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  SUDO=""; [ "$(id -u)" -ne 0 ] && SUDO="sudo"
  $SUDO apt-get update -q
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -q --no-install-recommends "${missing[@]}"
fi

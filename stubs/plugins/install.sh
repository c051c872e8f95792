#!/usr/bin/env bash
# Stand-in for an installed VST3 plug-in: puts "Lucent Gain.vst3" in /usr/local/lib/vst3 (~/.vst3 when
# not root), folders PluginCatalog scans on Linux, for the stand-in plug-in host to run.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
folder=/usr/local/lib/vst3
[ "$(id -u)" = 0 ] || folder="$HOME/.vst3"
mkdir -p "$folder"
cp "$here/Lucent Gain.vst3" "$folder/"

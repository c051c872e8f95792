#!/usr/bin/env bash
# Installs the stand-ins that must sit at fixed places on this machine (see README, "Stand-ins").
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
for script in "$here"/*/install.sh; do
  [ -f "$script" ] && bash "$script"
done
exit 0

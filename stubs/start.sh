#!/usr/bin/env bash
# The app's start with its online services stood in for (README, Start): installs the stand-ins
# (stubs/install.sh), starts the stand-in program (stubs/servers, its proxy routing each service's
# host to its stand-in), the crash-report and update-feed stand-ins, then the app under Xvfb with
# HTTPS_PROXY/HTTP_PROXY at the proxy and the settings the code reads pointed at the stand-ins.
# Arguments go on to the app (e.g. -- --self-test). Everything started here is stopped when the app ends.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
bash "$here/install.sh"

work="$(mktemp -d)"
groups=()
trap 'for group in "${groups[@]}"; do kill -- "-$group" 2>/dev/null || true; done; rm -rf "$work"' EXIT

# name command...: starts it in a process group of its own and waits for the address it prints first.
start() {
  local name="$1"
  shift
  setsid "$@" >"$work/$name" &
  groups+=($!)
  until [ -s "$work/$name" ]; do
    kill -0 "$!" 2>/dev/null || { echo "stubs/start.sh: $name didn't start" >&2; exit 1; }
    sleep 0.2
  done
}

export LUCENT_LASTFM_API_KEY=stand-in-key LUCENT_LASTFM_SHARED_SECRET=stand-in-secret
export LUCENT_SPOTIFY_CLIENT_ID=stand-in-client
mkdir "$work/releases"
start servers dotnet run --project "$here/servers/Lucent.StandIns.csproj"
start crash-reports python3 "$here/crash-reports/sentry.py"
start update-feed python3 "$here/update-feed/feed.py" "$work/releases"

proxy="$(head -n 1 "$work/servers")"
export HTTPS_PROXY="$proxy" HTTP_PROXY="$proxy" NO_PROXY=127.0.0.1,localhost
export LUCENT_CRASH_DSN="$(head -n 1 "$work/crash-reports")" LUCENT_UPDATE_FEED="$(head -n 1 "$work/update-feed")"
echo "stubs/start.sh: stand-ins on $proxy; the browser stand-in logs to ${TMPDIR:-/tmp}/open-stand-in.log"
xvfb-run -a dotnet run --project "$here/../001_LucentMac/Lucent.Mac.csproj" "$@"

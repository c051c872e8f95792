#!/usr/bin/env bash
# Stand-in for the internet's certificate authorities, for the stand-in program of this folder:
# builds it, has it make its local certificate authority once, and puts that authority in the
# system's trust store (ca-certificates' update-ca-certificates), so .NET and the browser
# stand-in trust the certificates the proxy makes for each host. Run as root (stubs/install.sh).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

if ! command -v update-ca-certificates >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends ca-certificates >/dev/null
fi

ca="$(dotnet run --project "$here/Lucent.StandIns.csproj" -- --ca | tail -n 1)"
install -m 0644 "$ca" /usr/local/share/ca-certificates/lucent-stand-ins.crt
update-ca-certificates >/dev/null
echo "stubs/servers: stand-in certificate authority trusted"

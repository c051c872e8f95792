#!/usr/bin/env bash
# Stand-in for the macOS host: builds the C stand-ins in this folder with gcc and places each
# shared object at exactly the path the app's P/Invoke declarations name (/usr/lib/libobjc.A.dylib,
# /System/Library/Frameworks/<Name>.framework/<Name>, ...). Run as root (stubs/install.sh, from
# .ci/run and the README's start command); installs gcc, and libsndfile (AudioToolbox's decoder),
# with apt-get when they are missing.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"

if ! command -v gcc >/dev/null 2>&1 || [ ! -e /usr/include/sndfile.h ]; then
  if [ "$(id -u)" = 0 ] && command -v apt-get >/dev/null 2>&1; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq --no-install-recommends gcc libc6-dev libsndfile1 libsndfile1-dev >/dev/null
  else
    echo "stubs/macos: gcc and libsndfile1-dev are needed to build the macOS stand-in" >&2
    exit 1
  fi
fi

fw=/System/Library/Frameworks
cf="$fw/CoreFoundation.framework/CoreFoundation"
build="$(mktemp -d)"
trap 'rm -rf "$build"' EXIT

# name source target [extra link arguments...]
make_one() {
  local source="$1" target="$2"
  shift 2
  gcc -std=gnu11 -O2 -fPIC -shared -fvisibility=hidden -Wall -Wno-unused-function \
    -Wl,-soname,"$target" -o "$build/$(basename "$target")" "$here/$source" "$@" -lpthread
  mkdir -p "$(dirname "$target")"
  install -m 0755 "$build/$(basename "$target")" "$target"
}

# CoreFoundation first: the others that hand out CF objects load it by its path.
make_one CoreFoundation.c "$cf"
make_one libobjc.c /usr/lib/libobjc.A.dylib
make_one libSystem.c /usr/lib/libSystem.B.dylib
make_one AudioToolbox.c "$fw/AudioToolbox.framework/AudioToolbox" "$cf" -lm -lsndfile
make_one CoreAudio.c "$fw/CoreAudio.framework/CoreAudio" "$cf" -lm
make_one CoreGraphics.c "$fw/CoreGraphics.framework/CoreGraphics" "$cf"
make_one CoreMedia.c "$fw/CoreMedia.framework/CoreMedia" "$cf"
make_one CoreVideo.c "$fw/CoreVideo.framework/CoreVideo" "$cf"
make_one Security.c "$fw/Security.framework/Security" "$cf"
make_one CoreServices.c "$fw/CoreServices.framework/CoreServices" "$cf"
make_one IOKit.c "$fw/IOKit.framework/IOKit" "$cf"
make_one MediaPlayer.c "$fw/MediaPlayer.framework/MediaPlayer" "$cf" /usr/lib/libobjc.A.dylib

echo "stubs/macos: macOS host stand-in installed"

# The browser stand-in (open.py): macOS's /usr/bin/open, and the xdg-open that .NET's shell-execute
# starts on Linux for a web address.
install -m 0755 "$here/open.py" /usr/bin/open
mkdir -p /usr/local/bin
ln -sf /usr/bin/open /usr/local/bin/xdg-open
echo "stubs/macos: browser stand-in installed as open and xdg-open"

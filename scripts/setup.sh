#!/usr/bin/env bash
# Installs what a fresh Debian machine of this kind lacks to build, run and test both parts:
# Mono (the tray runs on it), Xvfb and xauth (windows without a display). Does nothing where they
# are present.
set -euo pipefail
missing=()
command -v mono >/dev/null 2>&1 && [ -d /usr/lib/mono/4.5 ] || missing+=(mono-complete)
command -v xvfb-run >/dev/null 2>&1 || missing+=(xvfb)
command -v xauth >/dev/null 2>&1 || missing+=(xauth)
if [ ${#missing[@]} -gt 0 ]; then
    echo "setup: installing ${missing[*]}"
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

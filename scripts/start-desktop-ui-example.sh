#!/usr/bin/env bash
# Starts the desktop UI library's example: no argument shows MainWindow; message, host, prompt or
# files opens that dialog too and prints the answer. Runs under Xvfb when no DISPLAY is set.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
project="$root/examples/DesktopUiExample/DesktopUiExample.csproj"
dotnet build "$project" -nologo -v q >/dev/null
dll="$root/examples/DesktopUiExample/bin/Debug/net10.0/DesktopUiExample.dll"
if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a dotnet "$dll" "$@"
fi
exec dotnet "$dll" "$@"

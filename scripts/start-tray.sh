#!/usr/bin/env bash
# Starts the tray the way a user would here: builds when needed, starts the server stand-in
# (stubs/Server) on https://localhost:5443, writes ConnectionInfo.json beside the tray's exe and runs
# the tray with mono, passing this script's arguments on. Under Xvfb when no DISPLAY is set. The
# server it started is stopped when the tray ends. Run files (certificate, server log, downloads)
# live in .run/.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
run="$root/.run"
host="https://localhost:5443"
tray_dir="$root/RemotelyAgentTray/bin/Debug/net48"
server_dll="$root/stubs/Server/bin/Debug/net10.0/Server.dll"
mkdir -p "$run/downloads"

bash "$root/scripts/setup.sh"

# Builds when an output is missing or a source is newer than it.
needs_build() {
    [ ! -f "$2" ] || [ -n "$(find "$1" -newer "$2" -type f \( -name '*.cs' -o -name '*.csproj' -o -name '*.html' \) -not -path '*/bin/*' -not -path '*/obj/*' | head -n 1)" ]
}
build() {
    dotnet build "$1" -nologo -v q >"$run/build.log" 2>&1 || { cat "$run/build.log"; exit 1; }
}
if needs_build "$root/RemotelyAgentTray" "$tray_dir/RemotelyAgentTray.exe" || needs_build "$root/stubs/WindowsHost" "$tray_dir/RemotelyAgentTray.exe"; then
    build "$root/RemotelyAgentTray/RemotelyAgentTray.csproj"
fi
if needs_build "$root/stubs/Server" "$server_dll"; then
    build "$root/stubs/Server/Server.csproj"
fi

# A local CA and a certificate for the name localhost (Mono refuses IP-address certificates); the
# CA is trusted for Mono with cert-sync.
if [ ! -f "$run/localhost.key" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ObdaDor Local CA" \
        -keyout "$run/ca.key" -out "$run/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$run/localhost.key" -out "$run/localhost.csr" 2>/dev/null
    printf 'subjectAltName=DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > "$run/localhost.ext"
    openssl x509 -req -in "$run/localhost.csr" -CA "$run/ca.crt" -CAkey "$run/ca.key" -CAcreateserial \
        -days 3650 -extfile "$run/localhost.ext" -out "$run/localhost.crt" 2>/dev/null
    cert-sync --quiet --user "$run/ca.crt"
fi

server_pid=""
if ! (exec 3<>/dev/tcp/127.0.0.1/5443) 2>/dev/null; then
    dotnet "$server_dll" --urls "$host" --contentRoot "$run" --Downloads "$run/downloads" \
        --Kestrel:Certificates:Default:Path="$run/localhost.crt" \
        --Kestrel:Certificates:Default:KeyPath="$run/localhost.key" >>"$run/server.log" 2>&1 &
    server_pid=$!
    trap '[ -n "$server_pid" ] && kill "$server_pid" 2>/dev/null' EXIT
    for _ in $(seq 1 50); do
        (exec 3<>/dev/tcp/127.0.0.1/5443) 2>/dev/null && break
        sleep 0.2
    done
    echo "server stand-in on $host (log: $run/server.log)"
fi

# The device keeps its DeviceID across runs.
info="$tray_dir/ConnectionInfo.json"
device_id="$(sed -n 's/.*"DeviceID":"\([^"]*\)".*/\1/p' "$info" 2>/dev/null || true)"
[ -n "$device_id" ] || device_id="$(cat /proc/sys/kernel/random/uuid)"
printf '{"Host":"%s","OrganizationID":"%s","DeviceID":"%s"}' "$host" "0b5d0d1e-0000-4000-8000-000000000001" "$device_id" > "$info"

export OBDADOR_API_HOST="$host"
export OBDADOR_LAN_BROADCAST="127.255.255.255"
if [ -z "${DISPLAY:-}" ]; then
    xvfb-run -a mono "$tray_dir/RemotelyAgentTray.exe" "$@"
else
    mono "$tray_dir/RemotelyAgentTray.exe" "$@"
fi

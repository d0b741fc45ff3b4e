#!/usr/bin/env bash
# Builds LandaTix, places the build in the install folder (App.InstallDir) as the installed copy and
# starts it there, with the update server stand-in (stubs/UpdateServer) serving
# stubs/UpdateServer/surum.json on 127.0.0.1. Under Mono the installer itself stops at the Windows
# shortcuts, so this places the installed copy instead.
set -e
[ -n "$DISPLAY" ] || exec xvfb-run -a -s "-screen 0 1400x900x24" "$0" "$@"
cd "$(dirname "$0")"
dotnet build -v q -nologo src/LandaTix.csproj
dotnet build -v q -nologo stubs/UpdateServer/UpdateServer.csproj
dir="${XDG_DATA_HOME:-$HOME/.local/share}/LandaTix"
mkdir -p "$dir"
cp src/bin/Debug/net48/* "$dir"
port=${LANDATIX_PORT:-8390}
log=$(mktemp)
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe "$port" "$PWD/stubs/UpdateServer/surum.json" > "$log" &
server=$!
trap 'kill $server; rm -f "$log"' EXIT
until [ -s "$log" ]; do sleep 0.2; done
export LANDATIX_URL="http://127.0.0.1:$port/" LANDATIX_PUBLIC_KEY="$(head -n 1 "$log")" MONO_IOMAP=all
cd "$dir"
mono "$dir/LandaTix.exe"
# A restart after a server update runs on in a new process; the server stays while any copy runs.
while pgrep -f "$dir/LandaTix.exe" > /dev/null; do sleep 1; done

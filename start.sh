#!/usr/bin/env bash
# Builds everything, publishes the game stand-in as 1.0.0 when the updates folder holds no release yet,
# serves that folder on loopback through the update-service stand-in and runs the launcher against it.
set -e
cd "$(dirname "$0")"
updates=${UPDATES:-updates}
port=${PORT:-8765}
dotnet build tests
server=stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe
if [ ! -f "$updates/__rrs-updates/portable.json" ]; then
    mono "$server" publish "$updates" stubs/Game/bin/Debug/net48/Game.exe 1.0.0
fi
mono "$server" serve "$updates" "$port" &
server_pid=$!
trap 'kill $server_pid' EXIT
export PORTABLE_UPDATE_ORIGIN="http://127.0.0.1:$port/"
export PORTABLE_UPDATE_SIGNING_MODULUS=$(mono "$server" modulus "$updates")
if [ -n "$DISPLAY" ]; then
    mono src/bin/Debug/net48/PortableUpdateLauncher.exe
else
    xvfb-run -a mono src/bin/Debug/net48/PortableUpdateLauncher.exe
fi

#!/usr/bin/env bash
# Stand-in UPS on a virtual serial line: a socat pty pair, the program's end at $UPS_PORT
# (default /tmp/ttyUPS0), the UPS simulator on the other end with this script's arguments (Name=value ...).
# Stops both on Ctrl+C or when either ends.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
port=${UPS_PORT:-/tmp/ttyUPS0}
dotnet build "$here/UpsSimulator" -v q -nologo >/dev/null
socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$port.ups" &
socat_pid=$!
while [ ! -e "$port.ups" ]; do sleep 0.1; done
dotnet "$here/UpsSimulator/bin/Debug/net10.0/UpsSimulator.dll" "$port.ups" "$@" &
ups_pid=$!
trap 'kill $socat_pid $ups_pid 2>/dev/null' EXIT INT TERM
echo "UPS port for the program: $port"
wait -n $socat_pid $ups_pid

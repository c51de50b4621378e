#!/usr/bin/env bash
# Runs the installer against the stand-ins: the web stand-in (server.py) on a free loopback port,
# reached through http_proxy, and a scratch copy of the phone file given, e.g. stubs/devices/mako.json.
# Usage: stubs/run.sh PHONE_FILE [SETTINGS_FILE]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
scratch=$(mktemp -d)
cp "$1" "$scratch/phone.json"
# Built first, so that NuGet's restore does not go through the web stand-in.
dotnet build "$here/../src" -v q -nologo >&2
python3 "$here/server.py" 0 >"$scratch/port" 2>"$scratch/server.log" &
server=$!
trap 'kill $server' EXIT
until [ -s "$scratch/port" ]; do sleep 0.1; done
export STANDIN_PHONE="$scratch/phone.json" http_proxy="http://127.0.0.1:$(cat "$scratch/port")"
dotnet run --no-build --project "$here/../src" -- "${2:-$here/installer.json}" 2>"$scratch/installer.log" || true
echo "Log: $scratch/installer.log"
echo "Phone: $STANDIN_PHONE"
cat "$STANDIN_PHONE"

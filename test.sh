#!/usr/bin/env bash
# Builds the program, its tests and the stand-ins, starts the stand-in server, and runs every test under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/credentials/libadvapi32.so stubs/credentials/advapi32.c
dotnet build stubs/EltavikDesk -v q -nologo
dotnet build tests -v q -nologo
export ZYRON_SERVER=http://127.0.0.1:${ZYRON_PORT:-5280} XDG_DATA_HOME=$(mktemp -d)
export LD_LIBRARY_PATH=$PWD/stubs/credentials${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
dotnet stubs/EltavikDesk/bin/Debug/net10.0/EltavikDesk.dll --urls "$ZYRON_SERVER" > "$XDG_DATA_HOME/server.log" & server=$!
trap 'kill $server' EXIT
for _ in $(seq 50); do curl -s -o /dev/null "$ZYRON_SERVER/control.ashx" && break; sleep 0.2; done
xvfb-run -a dotnet test tests --no-build -nologo

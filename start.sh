#!/usr/bin/env bash
# Builds and starts the stand-in server and Zyron against it; closing Zyron stops the server.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o stubs/credentials/libadvapi32.so stubs/credentials/advapi32.c
dotnet build stubs/EltavikDesk -v q -nologo
dotnet build src -v q -nologo
export ZYRON_SERVER=${ZYRON_SERVER:-http://127.0.0.1:5280}
export LD_LIBRARY_PATH=$PWD/stubs/credentials${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
dotnet stubs/EltavikDesk/bin/Debug/net10.0/EltavikDesk.dll --urls "$ZYRON_SERVER" & server=$!
trap 'kill $server' EXIT
for _ in $(seq 50); do curl -s -o /dev/null "$ZYRON_SERVER/control.ashx" && break; sleep 0.2; done
mono src/bin/Debug/net48/BrameRia.exe

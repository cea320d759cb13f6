#!/bin/bash
# Builds the program and the stand-ins, then, inside the stand-in network of stubs/net.sh, starts
# the API stand-in on 127.0.0.1:8080 with stubs/data, a ready stand-in TV on 10.77.0.20, one with
# developer mode off on 10.77.0.21, and the program pointed at that API on the current DISPLAY.
cd "$(dirname "$0")/.."
if [ -z "$STAND_IN_NET" ]; then
    dotnet build -v q -nologo DorvoTix.csproj && dotnet build -v q -nologo stubs || exit 1
    STAND_IN_NET=1 exec bash stubs/net.sh bash stubs/start.sh
fi
stub="mono stubs/bin/Debug/net48/Stubs.exe"
$stub api 8080 stubs/data/revendedores.json &
$stub tv 10.77.0.20 Sala 20_NIKEM_UHD UV3DD2BZVAXXX 1 10.77.0.1 &
$stub tv 10.77.0.21 Quarto 22_PONTUS_UHD KJ9GG6CRMIYYY 0 "" &
sleep 2
mono bin/Debug/net48/DorvoTix.exe --api=http://127.0.0.1:8080
kill $(jobs -p)

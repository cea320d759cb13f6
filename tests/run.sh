#!/bin/bash
# Builds the program, the stand-ins and the tests, then runs the tests inside the stand-in network
# (stubs/net.sh) under Xvfb, with a HOME of their own: Mono keeps the settings under $HOME/.mono.
cd "$(dirname "$0")/.."
dotnet build -v q -nologo tests || exit 1
runner=$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
HOME=$(mktemp -d) exec bash stubs/net.sh xvfb-run -a mono "$runner" tests/bin/Debug/net48/Tests.dll

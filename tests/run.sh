#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, sets up the stand-in host, and runs the tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
for project in AppUpdater.csproj stubs/UpdateServer/UpdateServer.csproj stubs/Rule/SampleRule.csproj stubs/Payload/Payload.csproj tests/AppUpdater.Tests/AppUpdater.Tests.csproj; do
    dotnet build "$project" -nologo -v q -clp:ErrorsOnly
done
stubs/windows-host.sh
export LD_LIBRARY_PATH="$PWD/bin"  # the native stand-ins, for the tests that host the program in-process
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/AppUpdater.Tests/bin/AppUpdater.Tests.dll -parallel none

#!/usr/bin/env bash
# Builds LandaTix, the update server stand-in and the tests, and runs the tests under mono on a
# virtual display.
set -e
cd "$(dirname "$0")"
dotnet build -v q -nologo tests/LandaTix.Tests/LandaTix.Tests.csproj
MONO_IOMAP=all xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/LandaTix.Tests/bin/Debug/net48/LandaTix.Tests.dll

#!/usr/bin/env bash
# Builds the whole solution and runs every test suite.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build EvmeVan.sln -c Release
dotnet test EvmeVan.sln -c Release --no-build
# The client (net48, Windows Forms) tests run under mono with xunit's console runner, under Xvfb
# since Windows Forms on mono needs a display.
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/EvmeVan.Client.Tests/bin/Release/net48/EvmeVan.Client.Tests.dll

#!/usr/bin/env bash
# Builds the whole solution and runs every test suite.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build EvmeVan.sln -c Release
dotnet test EvmeVan.sln -c Release --no-build

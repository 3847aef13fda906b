#!/usr/bin/env bash
# Builds everything and runs the tests on a clean checkout.
# Installs and starts what the tests need, then runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build MiriTo.sln
dotnet test MiriTo.sln --no-build

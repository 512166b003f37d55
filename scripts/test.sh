#!/usr/bin/env bash
# Builds everything and runs all tests (the tests start and stop the site and its stand-ins themselves).
set -euo pipefail
cd "$(dirname "$0")/.."
export LANG=en_US.UTF-8
dotnet build Inet.slnx -nologo -v quiet
dotnet test Inet.slnx --no-build -nologo

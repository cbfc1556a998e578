#!/usr/bin/env bash
# Builds the solution and runs every test (net48 under Mono, Windows Forms on a virtual display).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build ZvitShared.sln -nologo -v q
xvfb-run -a dotnet test ZvitShared.sln --no-build -nologo

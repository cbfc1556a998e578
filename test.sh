#!/usr/bin/env bash
# Builds the solution and runs every test (net48 under Mono, Windows Forms on a virtual display).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
# PostgreSQL for the database tests: start the cluster, make the role zvit and an empty database zvit_test, and the
# programs' database zvit (the editor example's configuration names it) when it is missing.
if command -v pg_ctlcluster >/dev/null; then
	pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
	pg() { su postgres -c "$1"; }
	pg "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='zvit'\"" | grep -q 1 || pg "psql -qc \"CREATE ROLE zvit LOGIN PASSWORD 'zvit'\""
	pg "dropdb --if-exists --force zvit_test && createdb -O zvit zvit_test"
	pg "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='zvit'\"" | grep -q 1 || pg "createdb -O zvit zvit"
fi
dotnet build ZvitShared.sln -nologo -v q
xvfb-run -a dotnet test ZvitShared.sln --no-build -nologo

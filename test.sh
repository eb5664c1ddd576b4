#!/usr/bin/env bash
# Builds everything, starts the SQL Server stand-in on a fresh data folder, runs the tests under Xvfb and stops it again.
set -eu
cd "$(dirname "$0")"
dotnet build stubs/SqlServer
dotnet build tests/BRIDARIX.Tests
data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --data "$data" &
server=$!
trap 'kill $server; rm -rf "$data"' EXIT
for i in $(seq 100); do (: < /dev/tcp/localhost/1433) 2>/dev/null && break; sleep 0.2; done
xvfb-run -a dotnet test tests/BRIDARIX.Tests --no-build
